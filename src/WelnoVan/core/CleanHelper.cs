using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace WelnoVan.Core
{
    public static class CleanHelper
    {
        // Asociar los paquetes .lbp al launcher para el usuario actual
        public static void RegisterFileAssociation(string exePath)
        {
            using (var extensionKey = Registry.CurrentUser.CreateSubKey(@"Software\Classes\.lbp"))
            {
                extensionKey.SetValue("", "WelnoVan.lbp");
            }

            using (var commandKey = Registry.CurrentUser.CreateSubKey(@"Software\Classes\WelnoVan.lbp\shell\open\command"))
            {
                commandKey.SetValue("", $"\"{exePath}\" \"%1\"");
            }
        }

        // Borrar el launcher .old que dejó una autoactualización; una descarga pendiente se conserva para reanudarla
        public static void CleanupCache(string exePath)
        {
            string currentFolder = Path.GetDirectoryName(exePath) ?? Directory.GetCurrentDirectory();
            string parentCacheDir = Path.Combine(currentFolder, "." + Path.GetFileNameWithoutExtension(exePath) + "Cache");
            string oldExePath = Path.Combine(parentCacheDir, Path.GetFileName(exePath) + ".old");

            try
            {
                if (File.Exists(oldExePath)) File.Delete(oldExePath);

                if (Directory.Exists(parentCacheDir) && Directory.GetFileSystemEntries(parentCacheDir).Length == 0)
                {
                    Directory.Delete(parentCacheDir);
                }
            }
            catch { /* La instancia anterior aún puede estar cerrándose, se limpiará en el próximo inicio */ }
        }

        // Cerrar las instancias del ejecutable que sigan abiertas
        public static void KillJunkProccess(string executablePath)
        {
            string fullPath = Path.GetFullPath(executablePath);

            foreach (var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(fullPath)))
            {
                try
                {
                    if (string.Equals(process.MainModule?.FileName, fullPath, StringComparison.OrdinalIgnoreCase))
                    {
                        process.Kill();
                        process.WaitForExit();
                    }
                }
                catch { /* Sin acceso al proceso o ya finalizado */ }
                finally
                {
                    process.Dispose();
                }
            }
        }
    }
}
