using ObdavoCommon.Core;
using ObdavoCommon.Managers;
using WelnoVan.Core;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;

namespace WelnoVan
{
    public partial class MainWindow : Window
    {
        private TaskCompletionSource<int> _dialogTaskSource;
        private bool _isStoreOpen;
        private bool _hasLoadedStoreCatalog;
        private string _binaryPatchPathCLI;
        public string BinaryPatchPathCLI { get => _binaryPatchPathCLI; set => _binaryPatchPathCLI = value; }
        #region LauncherCore

        public MainWindow()
        {
            InitializeComponent();
            WelnoVan.Core.CleanHelper.RegisterFileAssociation(LauncherCore.CurrentExePath);

            // Vincular eventos UI de LauncherCore con el MainWindow
            LauncherCore.OnUIRequest = RefreshUI;
            LauncherCore.OnDialog = (msg, title, type, extraArgs) => ShowDialog(msg, title, type, extraArgs);

            // Asignar versión del launcher y cargar los juegos soportados
            LauncherCore.Version = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "v0.0.0.0";
            LauncherCore.InitializeGames();

            // Cambiar estado de UI por cargar los datos de los juegos disponibles
            TxtLauncherVersion.Text = $"Launcher: v{LauncherCore.Version}";
            RefreshGameTabsButtons();

            // Comprobar y actualizar la sesion en obdavo.com
            _ = Dispatcher.InvokeAsync(async () => await ValidateAndRefreshSessionAsync(), System.Windows.Threading.DispatcherPriority.Background);

            // Borrar carpetas temporales residuales
            WelnoVan.Core.CleanHelper.CleanupCache(LauncherCore.CurrentExePath);
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);

            // Ejecutar chequeos cuando la ventana ya fue renderizada y tiene sus medidas
            _ = Dispatcher.InvokeAsync(async () =>
            {
                // Bloquear interfaz durante proceso de chequeo del Launcher y Juego
                LockGamesLibrary();

                // Forzando LC a buscar links disponibles para las actualizaciones de LC --> Reinicia proceso cuando se completa
                await UpdateHelper.CheckForSelfUpdates(LauncherCore.CurrentExePath);

                // Aplicar un cambio debido a la updates de un binarios (si tiene el argumento necesario) --> IGNORAR SI SE ESTA ACTUALIZANDO EL LAUNCHER
                if (!string.IsNullOrEmpty(this.BinaryPatchPathCLI))
                {
                    await BinaryPatchMgr.Install(this.BinaryPatchPathCLI);
                }

                // Desbloquear ventana principal
                UnlockGamesLibrary();
            }, System.Windows.Threading.DispatcherPriority.Background);
        }

        #endregion

        #region Eventos de Usuario UI

        private void BtnMenuLogin_Click(object sender, RoutedEventArgs e)
        {
            PopupUserActions.IsOpen = false;
            LoginOverlay.Visibility = Visibility.Visible;
        }

        private async void BtnLoginSubmit_Click(object sender, RoutedEventArgs e)
        {
            string username = TxtLoginUser.Text.Trim();
            string password = TxtLoginPassword.Password;

            if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
            {
                await LauncherCore.ShowDialog("Por favor, introduce tu usuario y contraseña.", "Error");
                return;
            }

            try
            {
                using var client = new HttpClient();
                var payload = new { username, password };
                var jsonContent = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");

                var response = await client.PostAsync("https://obdavo.com/api/v1/auth/login/", jsonContent);
                var jsonResponse = await response.Content.ReadAsStringAsync();

                if (response.IsSuccessStatusCode)
                {
                    using var doc = JsonDocument.Parse(jsonResponse);
                    var root = doc.RootElement;

                    var accessToken = root.GetProperty("access").GetString() ?? "";
                    var refreshToken = root.GetProperty("refresh").GetString() ?? "";
                    var displayName = root.GetProperty("display_name").GetString() ?? "USUARIO";

                    RegistryManager.SaveTokens(accessToken, refreshToken);

                    SetLoggedInUI(displayName);
                    TxtLoginUser.Clear();
                    TxtLoginPassword.Clear();
                    LoginOverlay.Visibility = Visibility.Collapsed;
                }
                else
                {
                    string error = "Credenciales incorrectas o cuenta no validada.";
                    try
                    {
                        using var errDoc = JsonDocument.Parse(jsonResponse);
                        var errRoot = errDoc.RootElement;
                        if (errRoot.TryGetProperty("error", out var errProp))
                        {
                            error = errProp.GetString() ?? error;
                        }
                    }
                    catch { }
                    await LauncherCore.ShowDialog(error, "Error");
                }
            }
            catch (Exception ex)
            {
                await LauncherCore.ShowDialog("No se pudo conectar con el servidor: " + ex.Message, "Error");
            }
        }

        private async void BtnRegisterSubmit_Click(object sender, RoutedEventArgs e)
        {
            // Abrir la página de registro del sitio web
            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = LauncherConfig.OfficialWebsiteURL + "/register/",
                    UseShellExecute = true
                };
                Process.Start(psi);
                LoginOverlay.Visibility = Visibility.Collapsed;

                await LauncherCore.ShowDialog($"Se ha abierto la página de registro en tu navegador de internet.\n\nCrea y valida tu cuenta y luego podrás iniciar sesión.", "Información");
            }
            catch (Exception ex)
            {
                await LauncherCore.ShowDialog("No se pudo abrir el navegador:\n" + ex.Message, "Error");
            }
        }
        private void BtnLoginCancel_Click(object sender, RoutedEventArgs e)
        {
            LoginOverlay.Visibility = Visibility.Collapsed;
        }

        private async void BtnMenuPanel_Click(object sender, RoutedEventArgs e)
        {
            PopupUserActions.IsOpen = false;
            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = LauncherConfig.OfficialWebsiteURL,
                    UseShellExecute = true
                };
                Process.Start(psi);
            }
            catch (Exception ex)
            {
                await LauncherCore.ShowDialog("No se pudo abrir el navegador:\n" + ex.Message, "Error");
            }
        }

        private async void BtnMenuSalir_Click(object sender, RoutedEventArgs e)
        {
            PopupUserActions.IsOpen = false;
            ShowLibrary();
            LauncherCore.IsAuthenticated = false;
            var (accessToken, refreshToken) = RegistryManager.GetTokens();

            if (!string.IsNullOrEmpty(refreshToken))
            {
                try
                {
                    using var client = new HttpClient();
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

                    var payload = new { refresh = refreshToken };
                    var jsonContent = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
                    await client.PostAsync("https://obdavo.com/api/v1/auth/launcher/logout/", jsonContent);
                }
                catch (Exception) { }
            }

            // Mostrar pantalla para iniciar sesion nuevamente
            SetLoggedOutUI();
        }

        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed) DragMove();
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Application.Current.Shutdown();
        }

        private async void BtnStore_Click(object sender, RoutedEventArgs e)
        {
            if (_isStoreOpen)
            {
                ShowLibrary();
                return;
            }

            // Verificar y actualizar la sesión con obdavo.com
            Cursor = Cursors.Wait;

            bool isValid = false;
            try
            {
                isValid = await ValidateAndRefreshSessionAsync();
            }
            finally
            {
                Cursor = Cursors.Arrow;
            }

            if (isValid)
            {
                ShowStore();

                if (!_hasLoadedStoreCatalog)
                {
                    await StoreContent.RefreshCatalogAsync();
                    _hasLoadedStoreCatalog = true;
                }
            }
            else
            {
                LoginOverlay.Visibility = Visibility.Visible;
            }
        }

        private async void BtnReloadStore_Click(object sender, RoutedEventArgs e)
        {
            if (!_isStoreOpen)
            {
                return;
            }

            BtnReloadStore.IsEnabled = false;
            Cursor = Cursors.Wait;

            try
            {
                await StoreContent.RefreshCatalogAsync();
                _hasLoadedStoreCatalog = true;
            }
            finally
            {
                BtnReloadStore.IsEnabled = true;
                Cursor = Cursors.Arrow;
            }
        }

        private void ShowStore()
        {
            _isStoreOpen = true;
            PopupHiddenGames.IsOpen = false;
            ImgBackground.Visibility = Visibility.Collapsed;
            LibraryGradientOverlay.Visibility = Visibility.Collapsed;
            ImgLogo.Visibility = Visibility.Collapsed;
            LibraryContent.Visibility = Visibility.Collapsed;
            StoreContent.Visibility = Visibility.Visible;
            BtnHiddenGames.Visibility = Visibility.Collapsed;
            BtnStore.Content = "←";
            BtnStore.ToolTip = "Volver a la biblioteca";
            BtnStore.RenderTransform = new TranslateTransform(0, -1);
            BtnReloadStore.Visibility = Visibility.Visible;
            BtnReloadStore.RenderTransform = new TranslateTransform(0, -1);
            StoreTitleContainer.Visibility = Visibility.Visible;
        }

        private void ShowLibrary()
        {
            _isStoreOpen = false;
            StoreContent.Visibility = Visibility.Collapsed;
            ImgBackground.Visibility = Visibility.Visible;
            LibraryGradientOverlay.Visibility = Visibility.Visible;
            ImgLogo.Visibility = Visibility.Visible;
            LibraryContent.Visibility = Visibility.Visible;
            BtnHiddenGames.Visibility = Visibility.Visible;
            BtnStore.Content = "🛒";
            BtnStore.ToolTip = "Tienda";
            BtnStore.RenderTransform = Transform.Identity;
            BtnReloadStore.Visibility = Visibility.Collapsed;
            BtnReloadStore.IsEnabled = true;
            BtnReloadStore.RenderTransform = Transform.Identity;
            StoreTitleContainer.Visibility = Visibility.Collapsed;
        }

        private void BtnHiddenGames_Click(object sender, RoutedEventArgs e)
        {
            PopupHiddenGames.IsOpen = !PopupHiddenGames.IsOpen;
        }

        private async void BtnHideGame_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button && button.Tag is GameManager game)
            {
                // Prevenir ocultar el juego cuando solo queda 1 juego visible
                if (LauncherCore.SupportedGames.FindAll(g => !g.IsHidden).Count > 1)
                {
                    game.IsHidden = true;
                    RegistryManager.Games.Visibility.Save(game.GameId, true);
                    game.Ordering = DateTime.UtcNow;
                    RegistryManager.Games.Ordering.Save(game.GameId, game.Ordering);
                    RefreshGameTabsButtons();

                    // Si el juego que se ocultó es el juego actual, forzar uno visible
                    if (LauncherCore.GetActiveGame() == game)
                    {
                        var nextVisible = LauncherCore.SupportedGames.Find(g => !g.IsHidden);
                        if (nextVisible != null)
                        {
                            LauncherCore.SetActiveGame(nextVisible);
                            RefreshUI(LauncherCore.GameUIAction.UpdateSelectedGameUI);
                        }
                    }
                }
                else
                {
                    await LauncherCore.ShowDialog("Siempre debe haber al menos un juego visible.", "Advertencia");
                }
            }
        }

        private async void BtnShowGame_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button && button.Tag is GameManager game)
            {
                ShowGame(game);
            }
        }

        private async void GameTabButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Border border && border.Tag is GameManager game)
            {
                // Asignar el juego seleccionado de la pestaña
                LauncherCore.SetActiveGame(game);
                UpdateSelectedGameUI();
            }
        }

        private async void TxtFolderPath_MouseDown(object sender, MouseButtonEventArgs e)
        {
            SelectGameFolder();
        }

        private async void BtnAction_Click(object sender, RoutedEventArgs e)
        {
            // Elegir juego activo
            GameManager game = LauncherCore.GetActiveGame();

            if (LauncherCore.IsReadyToPlay) // Si puede iniciarse el juego...
            {
                bool showLoginOverlay = false;
                GameLaunchResult? launchResult = null;

                IsEnabled = false;
                LauncherCore.TriggerUI(LauncherCore.GameUIAction.UpdateActionStatus, false, "INICIANDO");

                // Desactivar interfaz
                Cursor = Cursors.Wait;

                try
                {
                    bool mustCheckSession = game.RequiresAuthentication
                        && !await ValidateAndRefreshSessionAsync();
                    if (mustCheckSession)
                    {
                        showLoginOverlay = true;
                    }
                    else
                    {
                        // Iniciar el juego
                        launchResult = await game.LaunchAsync();
                    }
                }
                catch (Exception ex)
                {
                    launchResult = GameLaunchResult.Failure(
                        GameLaunchStatus.LaunchFailed,
                        "No se pudo iniciar el juego: " + ex.Message);
                }
                finally
                {
                    IsEnabled = true;
                    LauncherCore.TriggerUI(LauncherCore.GameUIAction.UpdateActionStatus, true, "JUGAR");

                    // Restaurar interfaz
                    Cursor = Cursors.Arrow;
                }

                if (showLoginOverlay)
                {
                    LoginOverlay.Visibility = Visibility.Visible;
                }
                else if (launchResult?.Succeeded == true)
                {
                    WindowState = WindowState.Minimized;
                }
                else
                {
                    await LauncherCore.ShowDialog(
                        launchResult?.Message ?? "No se pudo iniciar el juego.",
                        game.GameDisplayName);
                }
            }
            else // Si se requiere actualizar el juego, elegir la ruta, enviar al navegador
            {
                var buttonContent = BtnAction.Content?.ToString() ?? "NAVEGADOR";
                switch (buttonContent)
                {
                    case "ACTUALIZAR":
                        if (string.IsNullOrEmpty(game.GamePath)) break;

                        // Ejecuta el proceso de actualización del juego
                        LockGamesLibrary(); // Bloquear interfaz
                        UpdateStatusText("Cerrando instancias residuales del juego...");
                        UpdateActionStatus(false, "ACTUALIZANDO");
                        WelnoVan.Core.CleanHelper.KillJunkProccess(game.ExecutablePath); // Cerar instancias viejas
                        await UpdateHelper.AutoUpdateGame(LauncherCore.CurrentExePath);
                        UnlockGamesLibrary(); // Desbloquear interfaz
                        break;

                    case "BUSCAR":
                        // Selecciona la ruta del juego
                        SelectGameFolder();
                        break;

                    case "REINTENTAR":
                        await LauncherCore.ShowDialog("La funcion REINTENTAR se implementará próximamente...", "WelnoVan");
                        break;

                    default:
                        try
                        {
                            var psi = new ProcessStartInfo
                            {
                                FileName = LauncherConfig.OfficialWebsiteURL,
                                UseShellExecute = true
                            };
                            Process.Start(psi);
                        }
                        catch (Exception ex)
                        {
                            await LauncherCore.ShowDialog("No se pudo abrir el navegador:\n" + ex.Message, "WelnoVan");
                        }
                        break;
                }
            }
        }
        #endregion

        #region Métodos de DIÁLOGO
        private Task<int> ShowDialog(string message, string title, LauncherCore.DialogType type, object? extraArgs)
        {
            TxtDlgTitle.Text = title;
            TxtDlgMessage.Text = message;
            TxtDlgTitle.Foreground = new SolidColorBrush(type == LauncherCore.DialogType.Normal ? Colors.White : Colors.DarkOrange);

            PnlDlgNotify.Visibility = Visibility.Collapsed;
            PnlDlgConfirm.Visibility = Visibility.Collapsed;
            PnlDlgCharacterSelect.Visibility = Visibility.Collapsed;

            switch (type) // Cambia la interfaz del dialogo en tiempo de ejecución
            {
                case LauncherCore.DialogType.Normal:
                    PnlDlgNotify.Visibility = Visibility.Visible;
                    break;
                case LauncherCore.DialogType.Confirm:
                    PnlDlgConfirm.Visibility = Visibility.Visible;
                    break;
                case LauncherCore.DialogType.CharacterSelection:
                    PnlDlgCharacterSelect.Visibility = Visibility.Visible;
                    // Intentar obtener los datos que espera el launcher
                    if (extraArgs is List<LauncherCore.CharacterOption> charList)
                    {
                        CboDlgCharacters.ItemsSource = charList;
                        if (charList.Count > 0)
                        {
                            CboDlgCharacters.SelectedIndex = 0;
                        }
                    }
                    else
                    {
                        // Si no se envía ningún dato, cancelar el dialogo
                        return Task.FromResult(0);
                    }
                    break;
            }

            DlgOverlay.Visibility = Visibility.Visible;
            _dialogTaskSource = new TaskCompletionSource<int>();
            return _dialogTaskSource.Task;
        }

        private void BtnDlgAccept_Click(object sender, RoutedEventArgs e)
        {
            DlgOverlay.Visibility = Visibility.Collapsed;
            _dialogTaskSource?.TrySetResult(1);
        }

        private void BtnDlgYes_Click(object sender, RoutedEventArgs e)
        {
            DlgOverlay.Visibility = Visibility.Collapsed;
            _dialogTaskSource?.TrySetResult(1);
        }

        private void BtnDlgNo_Click(object sender, RoutedEventArgs e)
        {
            DlgOverlay.Visibility = Visibility.Collapsed;
            _dialogTaskSource?.TrySetResult(0);
        }

        private void BtnDlgCharBuy_Click(object sender, RoutedEventArgs e)
        {
            DlgOverlay.Visibility = Visibility.Collapsed;
            if (CboDlgCharacters.SelectedValue is int selectedId)
            {
                _dialogTaskSource?.SetResult(selectedId);
            }
            else
            {
                _dialogTaskSource?.SetResult(0);
            }
        }

        private void BtnDlgCharCancel_Click(object sender, RoutedEventArgs e)
        {
            DlgOverlay.Visibility = Visibility.Collapsed;
            _dialogTaskSource?.SetResult(0);
        }
        #endregion

        #region Métodos de REFRESCO
        private void RefreshGameTabsButtons()
        {
            // 1) Obtener datos de visibilidad y orden
            var sorted = LauncherCore.SupportedGames
                .Select((game, index) => new { Game = game, Index = index })
                .OrderBy(item => item.Game.Ordering) // Ordenar por día más antiguo al más nuevo
                .ThenBy(item => item.Index)
                .ToList();

            var visibleGames = sorted.Where(item => !item.Game.IsHidden).Select(item => item.Game).ToList();
            var hiddenGames = sorted.Where(item => item.Game.IsHidden).Select(item => item.Game).ToList();

            // 2) Asignar itemSources
            ListVisibleGames.ItemsSource = visibleGames;
            ListHiddenGames.ItemsSource = hiddenGames;

            if (hiddenGames.Count == 0) // Si no hay juegos ocultos, ocultar el botón "Ocultos"
            {
                BtnHiddenGames.Visibility = Visibility.Collapsed;
                TopButtonsContainer.Width = 110;
                PopupHiddenGames.IsOpen = false; // Esto evita que el popup quede abierto y flotando
            }
            else // Sino, desplazar botones hacia la izquierda, mostrar el botón
            {
                BtnHiddenGames.Visibility = Visibility.Visible;
                TopButtonsContainer.Width = 150;
            }
        }

        private void RefreshUI(LauncherCore.GameUIAction action, object? arg1 = null, object? arg2 = null)
        {
            // Invocar método en el hilo principal
            Dispatcher.BeginInvoke(() =>
            {
                switch (action)
                {
                    case LauncherCore.GameUIAction.StartingCheckForGameUpdates:
                        StartingCheckForGameUpdates();
                        break;

                    case LauncherCore.GameUIAction.GameFolderNotSelected:
                        GameFolderNotSelected();
                        break;

                    case LauncherCore.GameUIAction.UpdateSelectedGameUI:
                        if (arg1 is bool checkForUpdates) UpdateSelectedGameUI(checkForUpdates);
                        else UpdateSelectedGameUI(true);
                        break;

                    case LauncherCore.GameUIAction.UpdateStatusText:
                        if (arg1 is string text) UpdateStatusText(text);
                        break;

                    case LauncherCore.GameUIAction.LockGamesLibrary:
                        LockGamesLibrary();
                        break;

                    case LauncherCore.GameUIAction.UnlockGamesLibrary:
                        UnlockGamesLibrary();
                        break;

                    case LauncherCore.GameUIAction.UpdateProgress:
                        if (arg1 is int downloadPrg && arg2 is int installPrg) UpdateProgress(downloadPrg, installPrg);
                        break;

                    case LauncherCore.GameUIAction.UpdateActionStatus:
                        if (arg1 is bool isEnabled && arg2 is string actionText) UpdateActionStatus(isEnabled, actionText);
                        break;

                    case LauncherCore.GameUIAction.ShowGame:
                        if (arg1 is GameManager game && arg2 is bool checkForTextures) ShowGame(game, checkForTextures);
                        else if (arg1 is GameManager game2) ShowGame(game2, true);
                        break;
                }
            });
        }

        private void StartingCheckForGameUpdates()
        {
            // Cero en todas las barras y mostrar estado
            UpdateProgress(0, 0);
            UpdateActionStatus(false, "COMPROBANDO");
            UpdateStatusText("Comprobando si hay actualizaciones del juego...");
            TxtLocalVersion.Text = $"Juego: v{LauncherCore.GetActiveGame().GetVersion()}";

            // Evitar ejecutar un juego sin antes verificar
            LauncherCore.IsReadyToPlay = false;

            // Bloquear panel
            LockGamesLibrary();
        }

        private void GameFolderNotSelected()
        {
            UpdateProgress(0, 0);
            UpdateActionStatus(true, "BUSCAR");
            UpdateStatusText($"Juego no configurado, presiona BUSCAR para elegir la carpeta.");
            TxtLocalVersion.Text = $"Juego: Desconocido.";
            TxtFolderPath.Text = $"Ruta: No seleccionada.";
            LauncherCore.IsReadyToPlay = false;

            // Desbloquear panel
            UnlockGamesLibrary();
        }

        private void UpdateProgress(int dProgress, int iProgress)
        {
            DownloadProgressBar.Value = dProgress;
            InstallProgressBar.Value = iProgress;
        }

        private void UpdateActionStatus(bool isEnabled, string actionText)
        {
            BtnAction.IsEnabled = isEnabled;
            BtnAction.Content = actionText;
        }

        private void UpdateStatusText(string sText)
        {
            TxtStatus.Text = sText;
        }

        private void LockGamesLibrary()
        {
            BtnClose.IsEnabled = false;
            BtnStore.IsEnabled = false;
            BtnHiddenGames.IsEnabled = false;
            ScrollVisibleGames.IsEnabled = false;
            TxtFolderPath.IsEnabled = false;
        }

        private void UnlockGamesLibrary()
        {
            BtnClose.IsEnabled = true;
            BtnStore.IsEnabled = true;
            BtnHiddenGames.IsEnabled = true;
            ScrollVisibleGames.IsEnabled = true;
            TxtFolderPath.IsEnabled = true;
        }

        private async void UpdateSelectedGameUI(bool checkForUpdates = true)
        {
            // Elegir juego activo
            GameManager game = LauncherCore.GetActiveGame();

            // Forzar actualización inmediata de los colores de desgaste de pestañas
            CollectionViewSource.GetDefaultView(ListVisibleGames.ItemsSource)?.Refresh();

            // Actualizar textos de título
            TxtGameTitle.Text = game.GameDisplayName;

            // Actualizar las imágenes de logo y fondo
            try
            {
                if (!string.IsNullOrEmpty(game.LogoAssetPath))
                {
                    var logoBitmap = new BitmapImage();
                    logoBitmap.BeginInit();
                    logoBitmap.UriSource = new Uri(game.LogoAssetPath);
                    logoBitmap.CacheOption = BitmapCacheOption.OnLoad;
                    logoBitmap.EndInit();

                    ImgLogo.Source = logoBitmap;
                }
                else
                {
                    ImgLogo.Source = new BitmapImage(new Uri(LauncherConfig.DefaultLogoImg));
                }
            }
            catch
            {
                ImgLogo.Source = new BitmapImage(new Uri(LauncherConfig.DefaultLogoImg));
            }

            try
            {
                if (!string.IsNullOrEmpty(game.BackgroundAssetPath))
                {
                    var backBitmap = new BitmapImage();
                    backBitmap.BeginInit();
                    backBitmap.UriSource = new Uri(game.BackgroundAssetPath);
                    backBitmap.CacheOption = BitmapCacheOption.OnLoad;
                    backBitmap.EndInit();

                    ImgBackground.Source = backBitmap;
                }
                else
                {
                    ImgBackground.Source = new BitmapImage(new Uri(LauncherConfig.DefaultBackgroundImg));
                }
            }
            catch
            {
                ImgBackground.Source = new BitmapImage(new Uri(LauncherConfig.DefaultBackgroundImg));
            }

            // Obtener versión local y de obdavo.com
            if (string.IsNullOrEmpty(game.GamePath))
            {
                GameFolderNotSelected();
                return;
            }
            else
            {
                TxtLocalVersion.Text = $"Juego: v{game.GetVersion()}";
                TxtFolderPath.Text = $"Ruta: {game.GamePath}";
            }

            // Comprobar si hay actualizaciones disponibles
            if (checkForUpdates)
            {
                StartingCheckForGameUpdates();
                await UpdateHelper.CheckForGameUpdates();
                UnlockGamesLibrary();
            }
        }

        private async void ShowGame(GameManager game, bool checkForUpdates = true)
        {
            PopupHiddenGames.IsOpen = false;

            if (game.IsHidden)
            {
                // El timestamp maestro solo avanza cuando se pasa de Hidden a Visible
                // Esto garantiza que al volver a mostrarse, aparezca al final de la lista (último mostrado)
                game.Ordering = DateTime.UtcNow;
                RegistryManager.Games.Ordering.Save(game.GameId, game.Ordering);
            }

            game.IsHidden = false;
            RegistryManager.Games.Visibility.Save(game.GameId, false);
            RefreshGameTabsButtons();

            LauncherCore.SetActiveGame(game);
            UpdateSelectedGameUI(checkForUpdates);
        }

        private async void SelectGameFolder()
        {
            // Elegir juego activo
            GameManager game = LauncherCore.GetActiveGame();

            // Guardar primero que existe la carpeta
            bool pathExists = !string.IsNullOrEmpty(game.GamePath) && Directory.Exists(game.GamePath);

            var openFileDialog = new OpenFolderDialog
            {
                Title = $"{game.GameDisplayName}: Selecciona la {(pathExists ? "nueva " : "")}carpeta del juego",
                InitialDirectory = pathExists ? game.GamePath : "C:\\"
            };

            if (openFileDialog.ShowDialog() == true)
            {
                string originalPath = game.GamePath;

                // Probar si existe el juego en la carpeta elegida
                game.GamePath = openFileDialog.FolderName;
                if (game.Validate()) // Si se encuentra el juego
                {
                    RegistryManager.Games.Path.Save(game.GameId, game.GamePath);
                    UpdateSelectedGameUI();
                }
                else // Sino, se restablece la ruta original
                {
                    game.GamePath = originalPath;
                    await LauncherCore.ShowDialog("El juego no se encuentra en la carpeta elegida.", game.GameDisplayName);
                }
            }
        }
        #endregion

        #region Métodos de Usuario e Inicio de Sesión

        private async Task<bool> ValidateAndRefreshSessionAsync()
        {
            var (accessToken, refreshToken) = RegistryManager.GetTokens();

            if (string.IsNullOrEmpty(refreshToken))
            {
                LauncherCore.IsAuthenticated = false;
                SetLoggedOutUI();
                return false;
            }

            // Se evita verificar la sesión del usuario con cada inicio/apertura de la tienda
            int currentMinutes = (int)DateTime.UtcNow.Subtract(DateTime.UnixEpoch).TotalMinutes;
            if (LauncherCore.IsAuthenticated && (currentMinutes - LauncherCore.LastAuthValidationTime) < LauncherConfig.AuthValidationThresholdMinutes)
            {
                return true;
            }

            using var client = new HttpClient();

            // Validar perfil del usuario con el accessToken
            string? displayName = null;
            if (!string.IsNullOrEmpty(accessToken))
            {
                displayName = await GetUserProfileAsync(client, accessToken);
            }

            // Fallback: Intentar con el Refresh Token
            bool isServerUnreachable = false;
            if (displayName == null)
            {
                try
                {
                    var payload = new { refresh = refreshToken };
                    var jsonContent = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
                    var response = await client.PostAsync("https://obdavo.com/api/v1/auth/refresh/", jsonContent);

                    if (response.IsSuccessStatusCode)
                    {
                        var respStr = await response.Content.ReadAsStringAsync();
                        using var doc = JsonDocument.Parse(respStr);

                        var newAccess = doc.RootElement.GetProperty("access").GetString() ?? "";
                        var newRefresh = doc.RootElement.GetProperty("refresh").GetString() ?? "";

                        // Guarda el nuevo token de acceso en el registro
                        RegistryManager.SaveTokens(newAccess, newRefresh);

                        // Intentar obtener el perfil con el nuevo token de acceso
                        displayName = await GetUserProfileAsync(client, newAccess);
                    }
                }
                catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { isServerUnreachable = true; }
                catch (Exception) { }
            }

            if (displayName != null)
            {
                LauncherCore.IsAuthenticated = true;
                LauncherCore.LastAuthValidationTime = currentMinutes;
                SetLoggedInUI(displayName);
                return true;
            }

            // Falla en la validación o no existe sesión activa
            LauncherCore.IsAuthenticated = false;
            LauncherCore.LastAuthValidationTime = 0;
            if (isServerUnreachable) return false; // Sin conexión con obdavo.com: se conservan los tokens para validarlos más tarde
            SetLoggedOutUI();
            return false;
        }

        private static async Task<string?> GetUserProfileAsync(HttpClient client, string accessToken)
        {
            try
            {
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                var jsonContent = new StringContent("{}", Encoding.UTF8, "application/json");
                var response = await client.PostAsync("https://obdavo.com/api/v1/auth/profile/", jsonContent);

                if (response.IsSuccessStatusCode)
                {
                    var profileResponse = await response.Content.ReadAsStringAsync();
                    using var docProfile = JsonDocument.Parse(profileResponse);
                    return docProfile.RootElement.GetProperty("display_name").GetString();
                }
            }

            catch (Exception) { }
            return null;
        }

        private void SetLoggedInUI(string name)
        {
            if (BtnProfileHeader.Template.FindName("TxtProfileUser", BtnProfileHeader) is TextBlock textBlock)
            {
                textBlock.Text = name.ToUpper();
            }
            BtnMenuLogin.Visibility = Visibility.Collapsed;
            BtnMenuPanel.Visibility = Visibility.Visible;
            BtnMenuSalir.Visibility = Visibility.Visible;
        }

        private void SetLoggedOutUI()
        {
            ShowLibrary();

            if (BtnProfileHeader.Template.FindName("TxtProfileUser", BtnProfileHeader) is TextBlock textBlock)
            {
                textBlock.Text = "INICIAR SESIÓN";
            }
            BtnMenuLogin.Visibility = Visibility.Visible;
            BtnMenuPanel.Visibility = Visibility.Collapsed;
            BtnMenuSalir.Visibility = Visibility.Collapsed;
            RegistryManager.ClearTokens();
        }
        #endregion
    }
}
