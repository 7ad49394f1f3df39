using ObdavoCommon.Core;
using WelnoVan.Core;
using Xunit;

namespace WelnoVan.Tests
{
    public class GameTests : LauncherTest
    {
        [Fact]
        public async Task LaunchStartsTheGameExecutable()
        {
            var missing = await LauncherCore.GetActiveGame().LaunchAsync();
            Assert.False(missing.Succeeded);
            Assert.Contains("Game.exe", missing.Message);

            string marker = Path.Combine(Root, "started");
            File.WriteAllText(Game.ExecutablePath, $"#!/bin/sh\ntouch '{marker}'\n");
            File.SetUnixFileMode(Game.ExecutablePath, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

            Assert.True((await LauncherCore.GetActiveGame().LaunchAsync()).Succeeded);
            for (int i = 0; i < 50 && !File.Exists(marker); i++) await Task.Delay(100);
            Assert.True(File.Exists(marker));
        }

        [Fact]
        public void CleanupCacheDeletesTheOldLauncherAndKeepsAPendingDownload()
        {
            string exePath = Path.Combine(Root, "WelnoVan.exe");
            string cacheDir = Path.Combine(Root, ".WelnoVanCache");
            Directory.CreateDirectory(cacheDir);
            File.WriteAllText(Path.Combine(cacheDir, "WelnoVan.exe.old"), "");
            File.WriteAllText(Path.Combine(cacheDir, "welnovan_v1-v2.lbp"), "");

            CleanHelper.CleanupCache(exePath);
            Assert.Equal(new[] { Path.Combine(cacheDir, "welnovan_v1-v2.lbp") }, Directory.GetFileSystemEntries(cacheDir));

            File.Delete(Path.Combine(cacheDir, "welnovan_v1-v2.lbp"));
            File.WriteAllText(Path.Combine(cacheDir, "WelnoVan.exe.old"), "");
            CleanHelper.CleanupCache(exePath);
            Assert.False(Directory.Exists(cacheDir));
        }
    }
}
