using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using ObdavoCommon.Managers;

namespace ObdavoCommon.Core
{
    public static class LauncherCore
    {
        public enum DialogType { Normal, Confirm, CharacterSelection }

        public enum GameUIAction
        {
            StartingCheckForGameUpdates,
            GameFolderNotSelected,
            UpdateSelectedGameUI,
            UpdateStatusText,
            LockGamesLibrary,
            UnlockGamesLibrary,
            UpdateProgress,
            UpdateActionStatus,
            ShowGame
        }

        public class CharacterOption
        {
            public int Id { get; set; }
            public string Name { get; set; } = "";
        }

        private static GameManager activeGame = null!;

        public static string CurrentExePath { get; } = Environment.ProcessPath ?? "";
        public static string Version { get; set; } = "0.0.0.0";
        public static List<GameManager> SupportedGames { get; } = new List<GameManager>();
        public static bool IsReadyToPlay { get; set; }
        public static bool IsAuthenticated { get; set; }
        public static int LastAuthValidationTime { get; set; }

        // La interfaz asigna estos delegados para recibir los cambios de estado y mostrar los diálogos
        public static Action<GameUIAction, object?, object?>? OnUIRequest { get; set; }
        public static Func<string, string, DialogType, object?, Task<int>>? OnDialog { get; set; }

        public static void TriggerUI(GameUIAction action, object? arg1 = null, object? arg2 = null)
        {
            OnUIRequest?.Invoke(action, arg1, arg2);
        }

        public static Task<int> ShowDialog(string message, string title, DialogType type = DialogType.Normal, object? extraArgs = null)
        {
            return OnDialog?.Invoke(message, title, type, extraArgs) ?? Task.FromResult(0);
        }

        public static GameManager GetActiveGame() => activeGame;

        public static void SetActiveGame(GameManager game) => activeGame = game;

        public static void InitializeGames()
        {
            // Cargar los juegos soportados desde games.json, junto al ejecutable
            string gamesFile = Path.Combine(AppContext.BaseDirectory, "games.json");
            SupportedGames.AddRange(JsonSerializer.Deserialize<List<GameManager>>(File.ReadAllText(gamesFile)) ?? new List<GameManager>());

            // Restaurar la carpeta, la visibilidad y el orden guardados de cada juego
            foreach (var game in SupportedGames)
            {
                game.GamePath = RegistryManager.Games.Path.Load(game.GameId);
                game.IsHidden = RegistryManager.Games.Visibility.Load(game.GameId);
                game.Ordering = RegistryManager.Games.Ordering.Load(game.GameId);
            }

            // Activar el primer juego visible en el orden de las pestañas (OrderBy conserva el orden del archivo) y mostrarlo
            SetActiveGame(SupportedGames.OrderBy(g => g.Ordering).First(g => !g.IsHidden));
            TriggerUI(GameUIAction.UpdateSelectedGameUI);
        }

        public static async Task<bool> ExcludeFolderWD(string path)
        {
            try
            {
                // Agregar la exclusión en Windows Defender con PowerShell elevado (solicita permiso de administrador)
                var psi = new ProcessStartInfo
                {
                    FileName = "powershell.exe",
                    Arguments = $"-NoProfile -NonInteractive -Command \"Add-MpPreference -ExclusionPath '{path.Replace("'", "''")}'\"",
                    UseShellExecute = true,
                    Verb = "runas",
                    WindowStyle = ProcessWindowStyle.Hidden
                };

                using var process = Process.Start(psi);
                if (process == null) return false;

                await process.WaitForExitAsync();
                return process.ExitCode == 0;
            }
            catch
            {
                return false;
            }
        }
    }
}
