namespace ObdavoCommon.Models
{
    public class PatchJump
    {
        public string VersionFrom { get; set; } = "";
        public string VersionTo { get; set; } = "";
        public string DownloadUrl { get; set; } = "";
        public string Type { get; set; } = "";
    }
}
