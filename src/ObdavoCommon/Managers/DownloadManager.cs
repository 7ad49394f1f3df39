using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Microsoft.Win32;
using ObdavoCommon.Core;
using ObdavoCommon.Helpers;

namespace ObdavoCommon.Managers
{
    public record PendingDownload(string Type, string Id, string Version, string Path);

    public static class DownloadManager
    {
        // La descarga en curso se guarda aquí hasta completarse, para reanudarla si se interrumpe
        private const string PendingKey = RegistryManager.RootKey + @"\DownloadManager";
        private static readonly HttpClient httpClient = new HttpClient();

        public static PendingDownload? CheckPendingDownload()
        {
            using var key = Registry.CurrentUser.OpenSubKey(PendingKey);
            if (key?.GetValue("Path") is not string path) return null;

            return new PendingDownload(key.GetValue("Type") as string ?? "", key.GetValue("Id") as string ?? "", key.GetValue("Version") as string ?? "", path);
        }

        public static async Task<bool> ProcessDownload(string type, string id, string url, string destinationPath, string version)
        {
            try
            {
                // Reanudar el archivo parcial solo si pertenece a la misma descarga pendiente
                var pending = CheckPendingDownload();
                long received = pending == new PendingDownload(type, id, version, destinationPath) && File.Exists(destinationPath)
                    ? new FileInfo(destinationPath).Length
                    : 0;

                using (var key = Registry.CurrentUser.CreateSubKey(PendingKey))
                {
                    key.SetValue("Type", type);
                    key.SetValue("Id", id);
                    key.SetValue("Version", version);
                    key.SetValue("Path", destinationPath);
                }

                using var request = new HttpRequestMessage(HttpMethod.Get, url);
                if (received > 0) request.Headers.Range = new RangeHeaderValue(received, null);

                using var response = await httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
                response.EnsureSuccessStatusCode();
                if (response.StatusCode != HttpStatusCode.PartialContent) received = 0; // El servidor envía el archivo completo

                long total = received + (response.Content.Headers.ContentLength ?? 0);
                string totalSizeString = FormatHelper.FormatFileSize(total);

                using (var input = await response.Content.ReadAsStreamAsync())
                using (var output = new FileStream(destinationPath, received > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    byte[] buffer = new byte[81920];
                    int read;
                    while ((read = await input.ReadAsync(buffer)) > 0)
                    {
                        await output.WriteAsync(buffer.AsMemory(0, read));
                        received += read;

                        int downloadPercent = total > 0 ? (int)(received * 100 / total) : 0;
                        LauncherCore.TriggerUI(LauncherCore.GameUIAction.UpdateStatusText, $"Descargando: {FormatHelper.FormatFileSize(received)} / {totalSizeString}");
                        LauncherCore.TriggerUI(LauncherCore.GameUIAction.UpdateProgress, downloadPercent, 0);
                    }
                }

                Registry.CurrentUser.DeleteSubKeyTree(PendingKey, false);
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
