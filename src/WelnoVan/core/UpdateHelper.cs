/*
 * Keeps the launcher executable and the active game's files in step with versions published as
 * JSON by update servers. The launcher check compares its own assembly version with the server's
 * and, after the user confirms, downloads a replacement, swaps the executable in place and
 * restarts. The game check builds a chain of patch jumps from the local version toward the latest
 * one and stores it in a shared queue. A later call to AutoUpdateGame uses that queue, downloading
 * each package and handing it to ProcessPackage, which streams the package's compressed payload
 * into the game folder. Progress and errors go to LauncherCore UI triggers and dialogs; of the
 * public methods, only ProcessPackage returns a result, a success flag.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Windows;

using ObdavoCommon.Managers;
using ObdavoCommon.Models;
using ObdavoCommon.Core;
using ObdavoCommon.Helpers;

namespace WelnoVan.Core
{
    public static class UpdateHelper
    {
        /// <summary>
        /// One client is reused by every request in this class; no timeout is set here, so its
        /// default applies.
        /// </summary>
        private static readonly HttpClient httpClient = new HttpClient();
        /// <summary>
        /// Holds the route produced by the last CheckForGameUpdates for AutoUpdateGame to walk.
        /// Each check reassigns or clears it, so AutoUpdateGame works from whatever the most recent
        /// check left, which is an empty list at startup.
        /// </summary>
        private static List<PatchJump> patchQueue = new List<PatchJump>();

        /// <summary>
        /// Reads latest_version and download_url from the launcher update server. Any exception
        /// from the network, JSON parsing, or file and registry work is swallowed with no UI
        /// feedback, so a failed check leaves the launcher as it is.
        /// </summary>
        public static async Task CheckForSelfUpdates(string currentExePath)
        {
            try
            {
                string remoteJsonData = await httpClient.GetStringAsync(LauncherConfig.UpdateServerURL);
                using var doc = JsonDocument.Parse(remoteJsonData);
                JsonElement root = doc.RootElement;

                if (root.TryGetProperty("latest_version", out var latestElement))
                {
                    string remoteLauncherVersion = latestElement.GetString() ?? "0.0.0.0";
                    string localLauncherVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "0.0.0.0";

                    // This is plain string inequality, not version ordering. A lower server
                    // version also prompts an update, and so does the same version written with a
                    // different number of parts, such as 1.2 against 1.2.0.0.
                    if (localLauncherVersion != remoteLauncherVersion)
                    {
                        if (root.TryGetProperty("download_url", out var dUrl))
                        {
                            string downloadUrlLauncher = dUrl.GetString() ?? "";
                            if (!string.IsNullOrEmpty(downloadUrlLauncher))
                            {
                                // Check pending download status
                                var pending = DownloadManager.CheckPendingDownload();
                                // A launcher download recorded for a different version than the
                                // server now offers is stale. Its file and the registry record are
                                // removed before the prompt; a pending record for the same version
                                // is left alone.
                                bool isOldPending = false;
                                if (pending != null && pending.Type == "Launcher" && pending.Version != remoteLauncherVersion)
                                {
                                    isOldPending = true;
                                }

                                if (isOldPending && pending != null)
                                {
                                    if (File.Exists(pending.Path)) File.Delete(pending.Path);
                                    // Passing false means no exception when the key is already
                                    // gone. Every value and subkey under that key is removed, not
                                    // only the launcher's entry.
                                    Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(@"Software\WelnoVan\DownloadManager", false);
                                }

                                // A positive dialog result counts as acceptance. Zero or a
                                // negative value declines, and nothing more happens until the next
                                // check.
                                int result = await LauncherCore.ShowDialog(
                                    $"¡Tu aplicación está desactualizada!\n\n" +
                                    $" - Tu versión actual: v{localLauncherVersion}\n" +
                                    $" - Versión del servidor: v{remoteLauncherVersion}\n\n" +
                                    "¿Deseas instalar la nueva versión ahora?",
                                    "WelnoVan",
                                    LauncherCore.DialogType.Confirm,
                                    null);

                                if (result > 0)
                                {
                                    await AutoUpdateSelf(downloadUrlLauncher, remoteLauncherVersion, currentExePath);
                                }
                            }
                        }
                    }
                    else
                    {
                        // The launcher already matches the server, so any launcher download still
                        // recorded is obsolete and its file and registry record are cleared.
                        var pending = DownloadManager.CheckPendingDownload();
                        if (pending != null && pending.Type == "Launcher")
                        {
                            if (File.Exists(pending.Path)) File.Delete(pending.Path);
                            Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(@"Software\WelnoVan\DownloadManager", false);
                        }
                    }
                }
            }
            catch { /* fail silent */ }
        }

        /// <summary>
        /// Downloads the new launcher into a hidden cache folder beside the executable, swaps it in
        /// and restarts. For Games/App.exe the cache folder is Games/.AppCache, the download goes
        /// to .AppCache/App.exe, and the running file is parked as .AppCache/App.exe.old. Every
        /// failure ends in the catch below, which re-enables Play and shows the message.
        /// </summary>
        public static async Task AutoUpdateSelf(
            string downloadURL,
            string newVersion,
            string currentExePath
        )
        {
            try
            {
                string exeName = Path.GetFileName(currentExePath);
                string currentName = Path.GetFileNameWithoutExtension(currentExePath);
                string currentFolder = Path.GetDirectoryName(currentExePath) ?? Directory.GetCurrentDirectory();

                string parentCacheDir = Path.Combine(currentFolder, "." + currentName + "Cache");
                if (!Directory.Exists(parentCacheDir))
                {
                    DirectoryInfo di = Directory.CreateDirectory(parentCacheDir);
                    // The Hidden attribute is set only when the folder is first created; a folder
                    // that already exists keeps its attributes.
                    di.Attributes = FileAttributes.Hidden | FileAttributes.Directory;
                }

                string oldExePath = Path.Combine(parentCacheDir, exeName + ".old");
                string tempExePath = Path.Combine(parentCacheDir, exeName ?? "");

                // Any .old copy left by an earlier update is removed up front; the same check
                // repeats just before the swap.
                if (File.Exists(oldExePath)) File.Delete(oldExePath);

                LauncherCore.TriggerUI(LauncherCore.GameUIAction.UpdateStatusText, "Conectando al servidor del launcher...");
                LauncherCore.TriggerUI(LauncherCore.GameUIAction.UpdateProgress, 0, 0);
                LauncherCore.TriggerUI(LauncherCore.GameUIAction.UpdateActionStatus, false, "ACTUALIZANDO");
                // Play stays disabled while the update runs; the catch block turns it back on.
                LauncherCore.IsReadyToPlay = false;

                // The type Launcher and the version passed here are the same values
                // CheckForSelfUpdates tests on pending downloads.
                bool success = await DownloadManager.ProcessDownload("Launcher", "System", downloadURL, tempExePath, newVersion);

                if (success)
                {
                    LauncherCore.TriggerUI(LauncherCore.GameUIAction.UpdateStatusText, "Actualizando el launcher...");
                    LauncherCore.TriggerUI(LauncherCore.GameUIAction.UpdateProgress, 100, 50);

                    if (File.Exists(oldExePath)) File.Delete(oldExePath);
                    // The running executable is renamed out of the way rather than overwritten,
                    // and the download then takes its name. If that second move fails, the
                    // original is moved back and the error is rethrown to the catch.
                    File.Move(currentExePath, oldExePath);
                    try { File.Move(tempExePath, currentExePath); }
                    catch { File.Move(oldExePath, currentExePath); throw; } // Restaurar el launcher actual

                    LauncherCore.TriggerUI(LauncherCore.GameUIAction.UpdateStatusText, "Reiniciando el launcher para actualizar...");
                    LauncherCore.TriggerUI(LauncherCore.GameUIAction.UpdateProgress, 100, 100);

                    var processStartInfo = new ProcessStartInfo
                    {
                        FileName = currentExePath,
                        UseShellExecute = true,
                        WorkingDirectory = currentFolder
                    };

                    // The new copy is started through the shell from the launcher's folder. A null
                    // process is turned into an error.
                    Process updatedProcess = Process.Start(processStartInfo) ?? throw new Exception("No se pudo iniciar la nueva instancia del Launcher.");

                    try
                    {
                        // WaitForInputIdle blocks, so it runs on a pool thread. It waits up to
                        // 30000 ms for the new instance to reach an idle message loop, and only
                        // then does this instance exit.
                        bool inputIdle = await Task.Run(() => updatedProcess.WaitForInputIdle(30000));
                        if (!inputIdle)
                        {
                            throw new Exception("La nueva instancia del Launcher no estuvo disponible dentro del tiempo esperado.");
                        }

                        // Environment.Exit runs on the WPF dispatcher thread and ends this process
                        // with code 0 while the new instance keeps running.
                        Application.Current.Dispatcher.Invoke(() => Environment.Exit(0));
                    }
                    finally
                    {
                        updatedProcess?.Dispose();
                    }
                }
                else
                {
                    throw new Exception("Error al descargar la nueva versión.");
                }
            }
            catch (Exception ex)
            {
                // Clearing progress and re-enabling Play keeps the current version usable after a
                // failed update.
                LauncherCore.TriggerUI(LauncherCore.GameUIAction.UpdateProgress, 0, 0);
                LauncherCore.TriggerUI(LauncherCore.GameUIAction.UpdateActionStatus, true, "JUGAR");
                LauncherCore.IsReadyToPlay = true;
                await LauncherCore.ShowDialog("Detalles:\n" + ex.Message, "Error al actualizar", LauncherCore.DialogType.Normal, null);
            }
        }

        /// <summary>
        /// Compares the active game's local version with latest_version from the game's own update
        /// server. It sets the UI and patchQueue to one of four outcomes: up to date, updates
        /// available, no route (manual download), or server unreachable. A game with no path
        /// configured is skipped with no UI change.
        /// </summary>
        public static async Task CheckForGameUpdates()
        {
            var activeGame = LauncherCore.GetActiveGame();
            if (string.IsNullOrEmpty(activeGame.GamePath)) return;

            try
            {
                string localGameClientVersion = activeGame.GetVersion();
                string url = activeGame.UpdateServerURL;
                string remoteJsonData = await httpClient.GetStringAsync(url);

                using (JsonDocument doc = JsonDocument.Parse(remoteJsonData))
                {
                    JsonElement root = doc.RootElement;
                    // GetProperty throws when latest_version is absent, and the catch reports that
                    // as an unreachable server. A JSON null becomes 0.0.0.0.
                    string latestRemoteClientVersion = root.GetProperty("latest_version").GetString() ?? "0.0.0.0";

                    // This is an exact string match. Any difference, including a local version
                    // newer than the server's, goes on to route building.
                    if (localGameClientVersion == latestRemoteClientVersion)
                    {
                        patchQueue.Clear();
                        LauncherCore.TriggerUI(LauncherCore.GameUIAction.UpdateStatusText, "El juego está actualizado. ¡Listo para jugar!");
                        LauncherCore.TriggerUI(LauncherCore.GameUIAction.UpdateProgress, 100, 100);
                        LauncherCore.TriggerUI(LauncherCore.GameUIAction.UpdateActionStatus, true, "JUGAR");
                        LauncherCore.IsReadyToPlay = true;
                        return;
                    }

                    var patchesArray = root.GetProperty("patches");
                    // The new route replaces the shared queue. AutoUpdateGame reads it later, when
                    // the user presses the action button.
                    patchQueue = GenerateUpdateRoute(patchesArray, localGameClientVersion, latestRemoteClientVersion);
                    LauncherCore.TriggerUI(LauncherCore.GameUIAction.UpdateProgress, 0, 0);
                    LauncherCore.IsReadyToPlay = false;

                    // With two jumps the message reads "Hay 2 actualizaciones disponibles [v1.2]",
                    // and one jump uses the singular form. A lone REDIRECT entry also counts as
                    // one update here.
                    if (patchQueue.Count > 0)
                    {
                        int totalSteps = patchQueue.Count;
                        string statusMessage = totalSteps == 1
                            ? $"Hay una actualización disponible [v{latestRemoteClientVersion}]. Presiona ACTUALIZAR."
                            : $"Hay {totalSteps} actualizaciones disponibles [v{latestRemoteClientVersion}]. Presiona ACTUALIZAR.";

                        LauncherCore.TriggerUI(LauncherCore.GameUIAction.UpdateStatusText, statusMessage);
                        LauncherCore.TriggerUI(LauncherCore.GameUIAction.UpdateActionStatus, true, "ACTUALIZAR");
                    }
                    else
                    {
                        // An empty route means the chain of patches never reaches the server
                        // version. Play stays disabled and the button switches to the browse
                        // action.
                        patchQueue.Clear();
                        LauncherCore.TriggerUI(LauncherCore.GameUIAction.UpdateStatusText, $"Tu juego no es compatible, descarga manualmente la [v{latestRemoteClientVersion}] desde la página.");
                        LauncherCore.TriggerUI(LauncherCore.GameUIAction.UpdateActionStatus, true, "NAVEGAR");
                    }
                }
            }
            catch (Exception)
            {
                // When the server or its JSON cannot be read, the game is left playable at its
                // current version.
                LauncherCore.TriggerUI(LauncherCore.GameUIAction.UpdateStatusText, "No se pudo conectar al servidor de actualizaciones.");
                LauncherCore.TriggerUI(LauncherCore.GameUIAction.UpdateActionStatus, true, "JUGAR");
                LauncherCore.IsReadyToPlay = true;
            }
        }

        /// <summary>
        /// Applies patchQueue in order. currentExePath is used only to place the package cache
        /// beside the launcher and to pass on to ProcessPackage.
        /// </summary>
        public static async Task AutoUpdateGame(string currentExePath)
        {
            var game = LauncherCore.GetActiveGame();
            if (string.IsNullOrEmpty(game.GamePath)) return;

            // GenerateUpdateRoute adds a REDIRECT only as the very first jump and stops right
            // after it, so a redirect route is always exactly this single entry. Its URL is opened
            // in the default browser instead of downloading anything.
            if (patchQueue.Count == 1 && patchQueue[0].Type == "REDIRECT")
            {
                Process.Start(new ProcessStartInfo { FileName = patchQueue[0].DownloadUrl, UseShellExecute = true });
                LauncherCore.TriggerUI(LauncherCore.GameUIAction.UpdateStatusText, "Se ha abierto el enlace de descarga en el navegador.");
                LauncherCore.TriggerUI(LauncherCore.GameUIAction.UpdateActionStatus, true, "ACTUALIZAR");
                return;
            }

            string currentFolder = Path.GetDirectoryName(currentExePath) ?? Directory.GetCurrentDirectory();
            string currentName = Path.GetFileNameWithoutExtension(currentExePath);
            string parentCacheDir = Path.Combine(currentFolder, "." + currentName + "Cache");

            if (!Directory.Exists(parentCacheDir))
            {
                Directory.CreateDirectory(parentCacheDir);
                // This is the same hidden .NameCache folder that AutoUpdateSelf uses; here Hidden
                // is added to the folder's existing attributes.
                File.SetAttributes(parentCacheDir, File.GetAttributes(parentCacheDir) | FileAttributes.Hidden);
            }

            try
            {
                int totalUpdates = patchQueue.Count;
                int currentStep = 0;

                foreach (var patch in patchQueue)
                {
                    currentStep++;
                    // With three jumps, the second step's messages start with "[2/3] "; a single
                    // jump gets no tag.
                    string batchTag = totalUpdates == 1 ? "" : $"[{currentStep}/{totalUpdates}] ";

                    LauncherCore.TriggerUI(LauncherCore.GameUIAction.UpdateStatusText, batchTag + "Conectando con el servidor de descargas...");
                    LauncherCore.TriggerUI(LauncherCore.GameUIAction.UpdateProgress, 0, 0);
                    LauncherCore.TriggerUI(LauncherCore.GameUIAction.UpdateActionStatus, false, "DESCARGANDO");
                    LauncherCore.IsReadyToPlay = false;

                    // For game id g1 and a jump from 1.0 to 1.1, the package is cached as
                    // g1_v1.0-v1.1.lbp.
                    string localLbpPath = Path.Combine(parentCacheDir, $"{game.GameId}_v{patch.VersionFrom}-v{patch.VersionTo}.lbp");
                    // The download's return value is not checked; Validate on the next line
                    // decides whether the file can be used.
                    await DownloadManager.ProcessDownload("Game", game.GameId, patch.DownloadUrl, localLbpPath, patch.VersionTo);

                    // A package that fails validation or has no manifest aborts the remaining
                    // jumps through the catch.
                    var result = BinaryPatchMgr.Validate(localLbpPath);
                    if (result.Code != PatchError.Success || result.Manifest == null)
                    {
                        throw new Exception($"Error {result.Code}: {result.Message}");
                    }

                    // Si falla la instalación de un paso no se aplican los siguientes (ProcessPackage ya mostró el error)
                    if (!await ProcessPackage(localLbpPath, result.Manifest, currentExePath)) return;

                    // A package is deleted only after it has been applied. When a later step
                    // fails, the earlier packages are already gone and their changes remain.
                    if (File.Exists(localLbpPath))
                    {
                        File.Delete(localLbpPath);
                    }
                }

                // After every jump succeeds, the selected game's UI is refreshed; the queue itself
                // is not cleared here.
                LauncherCore.TriggerUI(LauncherCore.GameUIAction.UpdateSelectedGameUI, null, null);
            }
            catch (Exception ex)
            {
                // The cache folder is removed only when it is empty, so a downloaded package that
                // failed later in the process stays in it.
                if (Directory.Exists(parentCacheDir) && Directory.GetFileSystemEntries(parentCacheDir).Length == 0)
                {
                    Directory.Delete(parentCacheDir, true);
                }

                LauncherCore.TriggerUI(LauncherCore.GameUIAction.UpdateProgress, 0, 0);
                LauncherCore.TriggerUI(LauncherCore.GameUIAction.UpdateActionStatus, true, "REINTENTAR");
                await LauncherCore.ShowDialog("Detalles:\n" + ex.Message, "Error al descargar el paquete", LauncherCore.DialogType.Normal, null);
            }
        }

        /// <summary>
        /// Installs one validated .lbp into the active game folder. The file holds 4 leading bytes,
        /// a 4-byte manifest length, the manifest, and then one gzip stream in which the add and
        /// patch payloads follow each other in manifest order; delete actions have no payload. It
        /// returns false without any UI when the game folder is missing, and false after an error
        /// dialog when any step throws.
        /// </summary>
        public static async Task<bool> ProcessPackage(string lbpFilePath, LbpManifest manifest, string currentExePath)
        {
            var game = LauncherCore.GetActiveGame();
            if (string.IsNullOrEmpty(game.GamePath) || !Directory.Exists(game.GamePath)) return false;

            try
            {
                LauncherCore.TriggerUI(LauncherCore.GameUIAction.UpdateStatusText, "Desempaquetando e instalando ficheros...");
                LauncherCore.TriggerUI(LauncherCore.GameUIAction.UpdateProgress, 0, 0);
                LauncherCore.TriggerUI(LauncherCore.GameUIAction.UpdateActionStatus, false, "PROCESANDO");
                LauncherCore.IsReadyToPlay = false;

                // The progress denominator is the sum of FinalSize over add and patch actions.
                // Example: an add of 300 bytes, a patch with FinalSize 700 and a delete give 1000,
                // so finishing the add shows 30%.
                long totalFinalBytes = 0;
                foreach (var act in manifest.Actions)
                {
                    totalFinalBytes += (act.Action == "delete" ? 0 : act.FinalSize);
                }

                string totalSizeString = FormatHelper.FormatFileSize(totalFinalBytes);
                long bytesWrittenSoFar = 0;

                using (var fs = new FileStream(lbpFilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // leaveOpen is true so that disposing the reader does not close fs, which the
                    // GZipStream still needs. The length is read as a little-endian Int32 at
                    // offset 4, and fs is left at 8 + length, the first compressed byte.
                    using (var reader = new BinaryReader(fs, System.Text.Encoding.UTF8, true))
                    {
                        fs.Seek(4, SeekOrigin.Begin);
                        int manifestLength = reader.ReadInt32();
                        fs.Seek(8 + manifestLength, SeekOrigin.Begin);
                    }

                    int installationPercent = 0;

                    // All actions share one decompressor, so each action must read exactly its own
                    // Size bytes, and the order of manifest.Actions must match the order of the
                    // payloads in the stream.
                    using (var decompressor = new GZipStream(fs, CompressionMode.Decompress))
                    {
                        foreach (var action in manifest.Actions)
                        {
                            string absoluteFilePath = Path.Combine(game.GamePath, action.Path);
                            string? actualDirPath = Path.GetDirectoryName(absoluteFilePath);

                            // Parent folders are created for every action, deletes included.
                            if (!string.IsNullOrEmpty(actualDirPath) && !Directory.Exists(actualDirPath))
                            {
                                Directory.CreateDirectory(actualDirPath);
                            }

                            string fileName = Path.GetFileName(absoluteFilePath);

                            if (action.Action == "delete")
                            {
                                // A delete shows the overall progress so far without adding to it.
                                double percentDec = totalFinalBytes > 0 ? (double)bytesWrittenSoFar / totalFinalBytes : 0.0;
                                installationPercent = (int)(percentDec * 100);
                                LauncherCore.TriggerUI(LauncherCore.GameUIAction.UpdateStatusText, $"Eliminando: {fileName} ... {installationPercent}%");
                                LauncherCore.TriggerUI(LauncherCore.GameUIAction.UpdateProgress, 100, installationPercent);

                                if (File.Exists(absoluteFilePath))
                                {
                                    File.Delete(absoluteFilePath);
                                }
                            }
                            else if (action.Action == "add")
                            {
                                if (File.Exists(absoluteFilePath)) File.Delete(absoluteFilePath);

                                using (var os = new FileStream(absoluteFilePath, FileMode.Create, FileAccess.Write, FileShare.None))
                                {
                                    byte[] buffer = new byte[8192];
                                    int read;
                                    long totalReadForThisFile = 0;

                                    // Each read is capped at the bytes still owed to this file, so
                                    // the next payload is not consumed. If the stream ends first,
                                    // the loop stops and the file is left shorter than Size, with
                                    // no error.
                                    while (totalReadForThisFile < action.Size && (read = await decompressor.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, action.Size - totalReadForThisFile)))) > 0)
                                    {
                                        await os.WriteAsync(buffer.AsMemory(0, read));
                                        totalReadForThisFile += read;

                                        long totalWrittenNow = bytesWrittenSoFar + totalReadForThisFile;
                                        double percentDec = totalFinalBytes > 0 ? (double)totalWrittenNow / totalFinalBytes : 0.0;
                                        installationPercent = (int)(percentDec * 100);

                                        string writtenSizeString = FormatHelper.FormatFileSize(totalWrittenNow);
                                        LauncherCore.TriggerUI(LauncherCore.GameUIAction.UpdateStatusText, $"Agregando: {fileName} ({writtenSizeString} / {totalSizeString})");
                                        LauncherCore.TriggerUI(LauncherCore.GameUIAction.UpdateProgress, 100, installationPercent);
                                    }
                                }

                                // Progress advances by FinalSize rather than by the bytes read, so
                                // the running total lines up with totalFinalBytes.
                                bytesWrittenSoFar += action.FinalSize;
                            }
                            else if (action.Action == "patch")
                            {
                                // The delta is extracted beside the target as name.delta and the
                                // patched result is built as name.tmp; leftovers from an earlier
                                // attempt are deleted first.
                                string deltaFilePath = absoluteFilePath + ".delta";
                                string tempFilePath = absoluteFilePath + ".tmp";

                                if (File.Exists(deltaFilePath)) File.Delete(deltaFilePath);
                                if (File.Exists(tempFilePath)) File.Delete(tempFilePath);

                                using (var os = new FileStream(deltaFilePath, FileMode.Create, FileAccess.Write, FileShare.None))
                                {
                                    byte[] buffer = new byte[8192];
                                    int read;
                                    long totalReadForThisFile = 0;

                                    while (totalReadForThisFile < action.Size && (read = await decompressor.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, action.Size - totalReadForThisFile)))) > 0)
                                    {
                                        await os.WriteAsync(buffer.AsMemory(0, read));
                                        totalReadForThisFile += read;

                                        // During extraction, the first progress value tracks this
                                        // delta alone (4096 of 8192 bytes gives 50), while the
                                        // overall value stays at the last installationPercent.
                                        int extractProgress = Math.Min((int)((action.Size > 0 ? (double)totalReadForThisFile / action.Size : 0.0) * 100), 100);
                                        string readSizeString = FormatHelper.FormatFileSize(totalReadForThisFile);
                                        string totalActionSize = FormatHelper.FormatFileSize(action.Size);
                                        LauncherCore.TriggerUI(LauncherCore.GameUIAction.UpdateStatusText, $"Desempaquetando: {Path.GetFileName(action.Source)} ({readSizeString} / {totalActionSize})");
                                        LauncherCore.TriggerUI(LauncherCore.GameUIAction.UpdateProgress, extractProgress, installationPercent);
                                    }
                                }

                                // The patch is applied only when both the target and the extracted
                                // delta exist. Otherwise nothing is changed, the .delta file stays
                                // on disk, and the step still counts toward progress.
                                if (File.Exists(absoluteFilePath) && File.Exists(deltaFilePath))
                                {
                                    var patchTask = Task.Run(() =>
                                    {
                                        ObdavoCommon.Core.DeltaService.ApplyBinaryPatch(absoluteFilePath, deltaFilePath, tempFilePath);
                                    });

                                    // ApplyBinaryPatch runs on a pool thread while this loop polls
                                    // every 250 ms, using the growing size of the .tmp file as the
                                    // bytes written. Any error reading that size counts as 0, and
                                    // the percent is capped at 100.
                                    while (!patchTask.IsCompleted)
                                    {
                                        long tempBytes = 0;
                                        if (File.Exists(tempFilePath))
                                        {
                                            try { tempBytes = new FileInfo(tempFilePath).Length; } catch { }
                                        }

                                        long totalWrittenNow = bytesWrittenSoFar + tempBytes;
                                        double percentDec = totalFinalBytes > 0 ? (double)totalWrittenNow / totalFinalBytes : 0.0;
                                        installationPercent = Math.Min((int)(percentDec * 100), 100);

                                        string writtenSizeString = FormatHelper.FormatFileSize(totalWrittenNow);
                                        LauncherCore.TriggerUI(LauncherCore.GameUIAction.UpdateStatusText, $"Actualizando: {fileName} ({writtenSizeString} / {totalSizeString})");
                                        LauncherCore.TriggerUI(LauncherCore.GameUIAction.UpdateProgress, 100, installationPercent);

                                        await Task.Delay(250);
                                    }

                                    // Awaiting the finished task rethrows any exception from
                                    // ApplyBinaryPatch into the catch below, before the delta is
                                    // deleted or the original is replaced.
                                    await patchTask;
                                    if (File.Exists(deltaFilePath))
                                    {
                                        File.Delete(deltaFilePath);
                                    }

                                    if (File.Exists(tempFilePath))
                                    {
                                        // The .tmp file replaces the original with overwrite, so
                                        // the target changes only once the whole new file exists.
                                        File.Move(tempFilePath, absoluteFilePath, true);
                                    }
                                }

                                bytesWrittenSoFar += action.FinalSize;
                            }
                        }
                    }
                }

                // IsReadyToPlay is not changed on success; the button is left disabled with the
                // FINALIZANDO label.
                LauncherCore.TriggerUI(LauncherCore.GameUIAction.UpdateActionStatus, false, "FINALIZANDO");
                LauncherCore.TriggerUI(LauncherCore.GameUIAction.UpdateStatusText, "Instalación completada correctamente.");
                LauncherCore.TriggerUI(LauncherCore.GameUIAction.UpdateProgress, 100, 100);
                GC.Collect();
                GC.WaitForPendingFinalizers();
                return true;
            }
            catch (Exception ex)
            {
                // A failure leaves the actions already applied in place, with no rollback, and
                // keeps Play disabled until a retry.
                LauncherCore.TriggerUI(LauncherCore.GameUIAction.UpdateActionStatus, true, "REINTENTAR");
                LauncherCore.TriggerUI(LauncherCore.GameUIAction.UpdateProgress, 0, 0);
                LauncherCore.IsReadyToPlay = false;
                await LauncherCore.ShowDialog("Detalles:\n" + ex.Message, "Error al procesar el paquete", LauncherCore.DialogType.Normal, null);
                return false;
            }
        }

        /// <summary>
        /// Follows version_from to version_to links starting from the local version. Each pass
        /// takes the first array entry whose version_from equals the current version, so among
        /// duplicates the earlier entry wins. The walk ends on reaching remoteVersion, when no
        /// entry matches, or at a REDIRECT.
        /// </summary>
        private static List<PatchJump> GenerateUpdateRoute(JsonElement patchesArray, string localVersion, string remoteVersion)
        {
            var route = new List<PatchJump>();
            string currentVersionTarget = localVersion;

            bool foundNext = true;
            bool reachedRedirect = false;

            // Example: with local 1.0, remote 1.2, and entries 1.0→1.1 and 1.1→1.2, the route has
            // two jumps. If the 1.1 entry is a REDIRECT instead, the route is only 1.0→1.1, and
            // the redirect shows up on a later check that starts from 1.1.
            while (currentVersionTarget != remoteVersion && foundNext)
            {
                foundNext = false;
                foreach (var item in patchesArray.EnumerateArray())
                {
                    string vFrom = item.GetProperty("version_from").GetString() ?? "";
                    if (vFrom == currentVersionTarget)
                    {
                        // GetProperty throws if type, version_to or download_url is missing, and
                        // the exception reaches the catch in CheckForGameUpdates. The INSTALL
                        // fallback applies only to a JSON null type.
                        string pType = item.GetProperty("type").GetString() ?? "INSTALL";

                        // A redirect reached after at least one jump is not added; the route stops
                        // at the version before it and is kept.
                        if (pType == "REDIRECT" && route.Count > 0)
                        {
                            reachedRedirect = true;
                            foundNext = false;
                            break;
                        }

                        var jump = new PatchJump
                        {
                            VersionFrom = vFrom,
                            VersionTo = item.GetProperty("version_to").GetString() ?? "",
                            DownloadUrl = item.GetProperty("download_url").GetString() ?? "",
                            Type = pType
                        };
                        route.Add(jump);
                        currentVersionTarget = jump.VersionTo;
                        foundNext = true;

                        // A redirect as the first jump is added alone and ends the walk.
                        if (pType == "REDIRECT")
                        {
                            reachedRedirect = true;
                            foundNext = false;
                            break;
                        }
                        break;
                    }
                }
            }

            // A chain that neither reaches the server version nor stops at a redirect is
            // discarded. The result is the empty route that CheckForGameUpdates reports as
            // incompatible, and a local version with no outgoing entry gives the same result.
            if (currentVersionTarget != remoteVersion && !reachedRedirect)
            {
                route.Clear();
            }

            return route;
        }
    }
}
