using ObdavoCommon.Core;
using ObdavoCommon.Managers;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)] // Las pruebas comparten el estado estático de LauncherCore

namespace WelnoVan.Tests
{
    // Une un juego a LauncherCore como lo hace MainWindow y registra lo que se pide a la interfaz
    public abstract class LauncherTest : IDisposable
    {
        protected readonly string Root = Directory.CreateTempSubdirectory("welnovan").FullName;
        protected readonly GameManager Game;
        protected readonly List<string> StatusTexts = new List<string>();
        protected readonly List<string> ActionTexts = new List<string>();
        protected readonly List<string> DialogTitles = new List<string>();

        protected LauncherTest()
        {
            Game = new GameManager { GameId = "welnovan", GameDisplayName = "WelnoVan", ExecutableName = "Game.exe", GamePath = Path.Combine(Root, "game") };
            Directory.CreateDirectory(Game.GamePath);

            LauncherCore.Version = "1.0.0.0";
            LauncherCore.SupportedGames.Clear();
            LauncherCore.SupportedGames.Add(Game);
            LauncherCore.SetActiveGame(Game);
            LauncherCore.OnUIRequest = (action, arg1, arg2) =>
            {
                if (action == LauncherCore.GameUIAction.UpdateStatusText) StatusTexts.Add((string)arg1!);
                if (action == LauncherCore.GameUIAction.UpdateActionStatus) ActionTexts.Add((string)arg2!);
            };
            LauncherCore.OnDialog = (message, title, type, extraArgs) =>
            {
                DialogTitles.Add(title);
                return Task.FromResult(0);
            };
        }

        // Copia de un ensamblado .NET como ejecutable del juego: FileVersionInfo lee su versión 1.0.0.0
        protected void InstallGameExecutable() => File.Copy(typeof(LauncherCore).Assembly.Location, Game.ExecutablePath, true);

        public void Dispose() => Directory.Delete(Root, true);
    }
}
