using System.Collections.Generic;

namespace ObdavoCommon.Models
{
    public class LbpManifest
    {
        public string GameID { get; set; } = "";
        public string MinLauncherVer { get; set; } = "";
        public string VersionFrom { get; set; } = "";
        public List<LbpAction> Actions { get; set; } = new List<LbpAction>();
    }

    public class LbpAction
    {
        public string Action { get; set; } = "";   // "add" | "delete" | "patch"
        public string Path { get; set; } = "";
        public long Size { get; set; }             // Bytes en el contenido gzip del paquete
        public long FinalSize { get; set; }        // Tamaño del archivo resultante
        public string Source { get; set; } = "";
    }
}
