/*
 * Checks a patch package on disk and then drives its installation. Validate reads a four-character
 * header, then a length-prefixed encrypted manifest, which it decrypts and deserializes. It checks
 * the manifest against the launcher's major version and the supported games, and returns a numeric
 * code with the game and manifest when they are known. Install calls Validate. For code 6, and for
 * code 5 on a clean install, it loops asking the user for a folder, saving the choice to the
 * registry and validating again on each pass. A successful package then goes to
 * UpdateHelper.ProcessPackage, with the games library UI locked for the duration.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using ObdavoCommon.Core;
using ObdavoCommon.Managers;
using ObdavoCommon.Models;
using Microsoft.Win32;

namespace WelnoVan.Core
{
    /// <summary>
    /// Holds no state of its own; both methods work from the given package path and from shared
    /// LauncherCore state such as SupportedGames and each game's GamePath.
    /// </summary>
    public static class BinaryPatchMgr
    {
        /// <summary>
        /// Valida un instalador LBP1.
        /// Devuelve el código de resultado (Result), el mensaje de estado (Message),
        /// la instancia de GameManager del juego dueño del Patch, solo si se encontró, en caso contrario null,
        /// y el Manifiesto de actualización con el detalle de las versiones a aplicar y la lista de archivos a actualizar.
        /// Códigos de resultado (Result):
        ///   0 = Válido y listo para aplicar.
        ///   1 = Archivo inexistente.
        ///   2 = Formato incorrecto o corrupto.
        ///   3 = El paquete fue creado para otra generación de esta aplicación o no se pudo validar la versión requerida.
        ///   4 = El paquete no pertenece a ningún juego soportado.
        ///   5 = El Id del juego en el paquete coincide, pero la versión local no coincide exactamente con VersionFrom, sus archivos están corruptos, o bien ha intentando ejecutar una actualización en la carpeta limpia de un juego nuevo.
        ///   6 = El id del juego en el paquete coincide, pero aún no se ha configurado a que carpeta pertenece. (El usuario puede intentar configurarla para reintentar).
        ///   7 = Excepción grave o fallo de procesamiento.
        /// </summary>
        public static ValidationResult Validate(string path)
        {
            // Any exception from reading, decryption or deserialization, including a file too
            // short for the length field, becomes code 7 with the exception message and no game or
            // manifest.
            try
            {
                if (!File.Exists(path))
                    return new ValidationResult(1, "El archivo no existe.", null);

                // FileShare.Read lets other readers open the package during validation, and both
                // the stream and the reader are disposed when the method returns.
                using var fileStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                using var reader = new BinaryReader(fileStream);

                // A file shorter than four characters yields a shorter string, so it also fails
                // here with code 2.
                if (new string(reader.ReadChars(4)) != "LBP1")
                    return new ValidationResult(2, "Formato no soportado.", null);

                // After the header comes a 32-bit little-endian length and then that many
                // encrypted manifest bytes; nothing after them is read here, and Install later
                // passes the whole path to UpdateHelper.ProcessPackage.
                int manifestLength = reader.ReadInt32();
                var encryptedBytes = reader.ReadBytes(manifestLength);

                string jsonString = CryptoService.DecryptString(encryptedBytes);

                // A JSON literal null deserializes to null and is turned into an exception, which
                // the catch maps to code 7.
                LbpManifest manifest = JsonSerializer.Deserialize<LbpManifest>(jsonString)
                    ?? throw new Exception("La matriz de traducción está corrupta.");

                if (System.Version.TryParse(LauncherCore.Version, out var currentVer) &&
                    System.Version.TryParse(manifest.MinLauncherVer, out var packVer))
                {
                    if (currentVer.Major != packVer.Major)
                        return new ValidationResult(3, $"El paquete que ha abierto fue creado para otra generación de esta aplicación [v{packVer.Major}.x], actualmente tienes la [v{currentVer}].", null, manifest);
                }
                else
                {
                    return new ValidationResult(3, "No se pudo validar la versión de la aplicación requerida por el paquete.", null, manifest);
                }

                // Find returns the first game whose GameId equals the manifest's GameID, or null
                // when none does.
                var game = LauncherCore.SupportedGames.Find(g => g.GameId == manifest.GameID);

                if (game == null)
                {
                    return new ValidationResult(4, "El paquete no pertenece a ningun juego soportado.", null, manifest);
                }
                else if (string.IsNullOrEmpty(game.GamePath) || !Directory.Exists(game.GamePath))
                {
                    // An unset path, or one whose directory no longer exists, gives code 6 with
                    // the game attached, and Install treats that as a cue to ask for a folder.
                    return new ValidationResult(6, $"El paquete pertenece a un juego que no tienes configurado.", game, manifest);
                }
                else if (manifest.VersionFrom.Equals("0.0.0.0") && Directory.GetFileSystemEntries(game.GamePath).Length == 0)
                {
                    return new ValidationResult(PatchError.Success, "OK", game, manifest);
                }
                else if (game.Validate() && game.GetVersion() == manifest.VersionFrom)
                {
                    // For an update the game's own check must pass and its version string must
                    // equal VersionFrom exactly, so 1.2.0 does not match 1.2.0.0.
                    return new ValidationResult(PatchError.Success, "OK", game, manifest);
                }

                // Reached on a version mismatch, a failed game check, or a clean install whose
                // folder is not empty.
                return new ValidationResult(5, $"No puedes instalar este paquete en la carpeta de {game.GameDisplayName} que tienes configurada actualmente.", game, manifest);
            }
            catch (Exception ex)
            {
                return new ValidationResult(7, ex.Message, null);
            }
        }

        public static async Task Install(string path)
        {
            // Locked before the first dialog and unlocked after every outcome at the end of the
            // method.
            LauncherCore.TriggerUI(LauncherCore.GameUIAction.LockGamesLibrary);

            ValidationResult result = Validate(path);

            bool isCanceledByUser = false;
            string messageTitle = $"Error: {result.Code}";
            string messageText = result.Message ?? "";
            bool isMessageChanged = false;
            // Code 5 for a clean-install package means the configured folder was not empty, which
            // can be recovered by picking another folder, unlike code 5 for an update.
            bool isCleanInstallAndFolderInvalid = result.Code == 5 && result.Manifest.VersionFrom.Equals("0.0.0.0");

            // These prompts replace result.Message, so isMessageChanged records that the text must
            // be restored if the loop later ends in a different error.
            if ((result.Code == 6 || isCleanInstallAndFolderInvalid) && result.Game != null)
            {
                messageTitle = result.Manifest.VersionFrom == "0.0.0.0" ? "Instalar juego" : "Actualizar juego";
                if (isCleanInstallAndFolderInvalid)
                {
                    messageText = $"{result.Message}\n\n" + "¿Deseas elegir una carpeta limpia para instalarlo?";
                }
                else
                {
                    messageText = result.Manifest.VersionFrom == "0.0.0.0" ?
                        $"El paquete contiene el juego {result.Game.GameDisplayName}.\n\n¿Deseas seleccionar una carpeta para instalarlo?" :
                        $"El paquete contiene una actualización para {result.Game.GameDisplayName} v{result.Manifest.VersionFrom}.\n\n¿Deseas ubicar el juego para actualizarlo?";
                }
                isMessageChanged = true;

                // Each pass asks, lets the user pick a folder and validates again at the bottom;
                // continue skips that step and asks again with the updated messageText.
                while ((result.Code == 6 || isCleanInstallAndFolderInvalid) && result.Game != null)
                {
                    // A positive result from a confirm dialog is taken as acceptance.
                    if (await LauncherCore.ShowDialog(messageText, messageTitle, LauncherCore.DialogType.Confirm) > 0)
                    {
                        var folderDialog = new OpenFolderDialog
                        {
                            Title = result.Manifest.VersionFrom == "0.0.0.0" ? $"{result.Game.GameDisplayName}: Selecciona la carpeta para instalar el juego" : $"{result.Game.GameDisplayName}: Selecciona la carpeta que contiene la v{result.Manifest.VersionFrom} del juego",
                            InitialDirectory = AppDomain.CurrentDomain.BaseDirectory
                        };

                        if (folderDialog.ShowDialog() == true)
                        {
                            var selectedPath = folderDialog.FolderName;
                            if (result.Manifest.VersionFrom == "0.0.0.0")
                            {
                                // A non-empty chosen folder gets a subfolder named after GameId,
                                // while an empty or missing one is used as is; picking a Games
                                // folder that already has content targets Games\<GameId>.
                                if (Directory.Exists(selectedPath) && Directory.GetFileSystemEntries(selectedPath).Length != 0)
                                {
                                    try
                                    {
                                        selectedPath = Path.Combine(selectedPath, result.Game.GameId);
                                        if (!Directory.Exists(selectedPath))
                                        {
                                            Directory.CreateDirectory(selectedPath);
                                        }
                                        else if (Directory.GetFileSystemEntries(selectedPath).Length != 0)
                                        {
                                            messageText = $"El paquete contiene el juego {result.Game.GameDisplayName}\nDebe instalarse en una carpeta limpia.\n\n¿Deseas seleccionar otra carpeta para instalarlo?";
                                            continue;
                                        }
                                    }
                                    catch
                                    {
                                        // Any failure creating or listing the subfolder is
                                        // reported as needing a clean folder, and the prompt
                                        // repeats.
                                        messageText = $"El paquete contiene el juego {result.Game.GameDisplayName}\nDebe instalarse en una carpeta limpia.\n\n¿Deseas seleccionar otra carpeta para instalarlo?";
                                        continue;
                                    }
                                }

                                // The chosen path is stored both on the game and in the registry
                                // before validating again.
                                result.Game.GamePath = selectedPath;
                                RegistryManager.Games.Path.Save(result.Game.GameId, result.Game.GamePath);
                                // Clearing the flag means a later code 5 ends the loop and is
                                // shown as an error, while a code 6 (for instance from a folder
                                // that does not exist) still loops.
                                if (isCleanInstallAndFolderInvalid)
                                {
                                    isCleanInstallAndFolderInvalid = false;
                                }
                            }
                            else
                            {
                                // The previous path is kept so that a folder failing the game
                                // check or holding another version can be rejected without
                                // changing the configured path.
                                string originalPath = result.Game.GamePath;
                                result.Game.GamePath = selectedPath;
                                if (!result.Game.Validate())
                                {
                                    result.Game.GamePath = originalPath;
                                    messageText = $"No se encuentra a {result.Game.GameDisplayName} v{result.Manifest.VersionFrom} en:\n{selectedPath}\n\n¿Deseas buscar la carpeta nuevamente?";
                                    continue;
                                }

                                var newVersion = result.Game.GetVersion();

                                if (newVersion != result.Manifest.VersionFrom)
                                {
                                    result.Game.GamePath = originalPath;
                                    messageText = $"La carpeta elegida contiene la v{newVersion}, pero este paquete es para la v{result.Manifest.VersionFrom}.\n\n¿Deseas intentar buscar la carpeta correcta de nuevo?";
                                    continue;
                                }
                                else
                                {
                                    // Only the registry is written here because GamePath already
                                    // holds selectedPath from the check above.
                                    RegistryManager.Games.Path.Save(result.Game.GameId, selectedPath);
                                }
                            }
                        }
                        else
                        {
                            // Cancelling the folder picker, like declining the prompt, leaves the
                            // loop with isCanceledByUser set, which suppresses the error dialog
                            // afterwards.
                            isCanceledByUser = true;
                            break;
                        }
                    }
                    else
                    {
                        isCanceledByUser = true;
                        break;
                    }

                    // Validation uses the newly set GamePath, so an accepted folder normally
                    // yields code 0 and ends the loop.
                    result = Validate(path);
                }
            }

            if (result.Code == PatchError.Success)
            {
                // A success result lacking its game or manifest is reported as code -1, and
                // nothing is installed.
                if (result.Game == null || result.Manifest == null)
                {
                    await LauncherCore.ShowDialog($"Algo salió mal al validar el paquete.", $"Error: -1", LauncherCore.DialogType.Normal);
                }
                else
                {
                    // Hidden games get a ShowGame action; other games are made the active game and
                    // the selected-game view is refreshed.
                    if (result.Game.IsHidden)
                        LauncherCore.TriggerUI(LauncherCore.GameUIAction.ShowGame, result.Game, false);
                    else
                    {
                        LauncherCore.SetActiveGame(result.Game);
                        LauncherCore.TriggerUI(LauncherCore.GameUIAction.UpdateSelectedGameUI, false);
                    }

                    string messageExclude = $"Para evitar errores de {(result.Manifest.VersionFrom.Equals("0.0.0.0") ? "instalación" : "actualización")} del juego se recomienda excluir la carpeta de instalación en su antivirus.\n" +
                            "Si utiliza Microsoft Windows Deffender podemos revisar y aplicar la exclusión automáticamente, en este caso se le solicitará permiso de administrador.\n\n¿Desea que revisemos el estado de la exclusión?";
                    // Neither declining nor a false result from ExcludeFolderWD stops the process;
                    // only the latter shows a notice.
                    if (await LauncherCore.ShowDialog(messageExclude, "Excluir del antivirus", LauncherCore.DialogType.Confirm) > 0)
                    {
                        if (!await LauncherCore.ExcludeFolderWD(result.Game.GamePath))
                        {
                            await LauncherCore.ShowDialog($"No se pudo verificar o aplicar la exclusión de la carpeta del juego en su antivirus.\n\nLa {(result.Manifest.VersionFrom.Equals("0.0.0.0") ? "instalación" : "actualización")} continuará de todos modos.", "Excluir del antivirus", LauncherCore.DialogType.Normal);
                        }
                    }

                    // CleanHelper.KillJunkProccess is given the game's executable path before the
                    // package is processed along with the launcher's own executable path.
                    CleanHelper.KillJunkProccess(result.Game.ExecutablePath);
                    await UpdateHelper.ProcessPackage(path, result.Manifest, LauncherCore.CurrentExePath);
                }
            }
            else if (!isCanceledByUser)
            {
                // When the loop replaced the messages, the final error shows the latest Validate
                // result instead of the prompt text.
                if (isMessageChanged)
                {
                    messageTitle = $"Error: {result.Code}";
                    messageText = result.Message ?? "";
                }

                await LauncherCore.ShowDialog(messageText, messageTitle, LauncherCore.DialogType.Normal);
            }

            // Both actions run after success, error and cancellation alike.
            LauncherCore.TriggerUI(LauncherCore.GameUIAction.UnlockGamesLibrary);
            LauncherCore.TriggerUI(LauncherCore.GameUIAction.UpdateSelectedGameUI);
        }
    }
}
