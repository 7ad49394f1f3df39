using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace ObdavoCommon.Managers
{
    public class GameManager
    {
        // Datos del juego leídos de games.json
        public string GameId { get; set; } = "";
        public string GameDisplayName { get; set; } = "";
        public string ExecutableName { get; set; } = "";
        public string UpdateServerURL { get; set; } = "";
        public bool RequiresAuthentication { get; set; }
        public string LogoAssetPath { get; set; } = "";
        public string BackgroundAssetPath { get; set; } = "";

        // Datos del usuario guardados en el registro
        public string GamePath { get; set; } = "";
        public bool IsHidden { get; set; }
        public DateTime Ordering { get; set; }

        public string ExecutablePath => Path.Combine(GamePath, ExecutableName);

        public bool Validate() => !string.IsNullOrEmpty(GamePath) && File.Exists(ExecutablePath);

        public string GetVersion()
        {
            if (!Validate()) return "0.0.0.0";

            var info = FileVersionInfo.GetVersionInfo(ExecutablePath);
            return $"{info.FileMajorPart}.{info.FileMinorPart}.{info.FileBuildPart}.{info.FilePrivatePart}";
        }

        public async Task<GameLaunchResult> LaunchAsync()
        {
            if (!Validate())
            {
                return GameLaunchResult.Failure(GameLaunchStatus.ExecutableNotFound, $"No se encontró {ExecutableName} en la carpeta del juego.");
            }

            await Task.Run(() => Process.Start(new ProcessStartInfo { FileName = ExecutablePath, WorkingDirectory = GamePath })?.Dispose());
            return GameLaunchResult.Success();
        }
    }

    public enum GameLaunchStatus { Started, ExecutableNotFound, LaunchFailed }

    public sealed record GameLaunchResult(GameLaunchStatus Status, string Message)
    {
        public bool Succeeded => Status == GameLaunchStatus.Started;

        public static GameLaunchResult Success() => new GameLaunchResult(GameLaunchStatus.Started, "");

        public static GameLaunchResult Failure(GameLaunchStatus status, string message) => new GameLaunchResult(status, message);
    }
}
