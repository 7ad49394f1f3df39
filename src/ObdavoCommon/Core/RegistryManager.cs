using System;
using Microsoft.Win32;

namespace ObdavoCommon.Core
{
    public static class RegistryManager
    {
        internal const string RootKey = @"Software\WelnoVan";

        public static void SaveTokens(string accessToken, string refreshToken)
        {
            using var key = Registry.CurrentUser.CreateSubKey(RootKey);
            key.SetValue("AccessToken", accessToken);
            key.SetValue("RefreshToken", refreshToken);
        }

        public static (string accessToken, string refreshToken) GetTokens()
        {
            using var key = Registry.CurrentUser.OpenSubKey(RootKey);
            return (key?.GetValue("AccessToken") as string ?? "", key?.GetValue("RefreshToken") as string ?? "");
        }

        public static void ClearTokens()
        {
            using var key = Registry.CurrentUser.CreateSubKey(RootKey);
            key.DeleteValue("AccessToken", false);
            key.DeleteValue("RefreshToken", false);
        }

        // Cada juego guarda sus datos en HKCU\Software\WelnoVan\Games\<GameId>
        public static class Games
        {
            private static object? Read(string gameId, string name)
            {
                using var key = Registry.CurrentUser.OpenSubKey($@"{RootKey}\Games\{gameId}");
                return key?.GetValue(name);
            }

            private static void Write(string gameId, string name, object value, RegistryValueKind kind)
            {
                using var key = Registry.CurrentUser.CreateSubKey($@"{RootKey}\Games\{gameId}");
                key.SetValue(name, value, kind);
            }

            public static class Path
            {
                public static void Save(string gameId, string path) => Write(gameId, "Path", path, RegistryValueKind.String);
                public static string Load(string gameId) => Read(gameId, "Path") as string ?? "";
            }

            public static class Visibility
            {
                public static void Save(string gameId, bool isHidden) => Write(gameId, "Hidden", isHidden ? 1 : 0, RegistryValueKind.DWord);
                public static bool Load(string gameId) => Read(gameId, "Hidden") is int hidden && hidden != 0;
            }

            public static class Ordering
            {
                public static void Save(string gameId, DateTime ordering) => Write(gameId, "Ordering", ordering.ToBinary(), RegistryValueKind.QWord);
                public static DateTime Load(string gameId) => Read(gameId, "Ordering") is long binary ? DateTime.FromBinary(binary) : DateTime.MinValue;
            }
        }
    }
}
