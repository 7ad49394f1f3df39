using ObdavoCommon.Managers;

namespace ObdavoCommon.Models
{
    public record ValidationResult(int Code, string Message, GameManager? Game, LbpManifest? Manifest = null);

    public static class PatchError
    {
        public const int Success = 0;
    }
}
