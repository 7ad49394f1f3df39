/*
 * A store page that loads a catalog and a games list from a web API, filters catalog items by
 * category, and starts purchases and downloads. RefreshCatalogAsync fetches and deserializes the
 * catalog, PopulateCategoryFilter rebuilds the combo box options from it, and ApplyCategoryFilter
 * binds the matching items. Buy buttons call SendCheckoutRequest, which posts the product code
 * with the stored access token and opens the returned payment URL. When the server asks for a
 * character instead, it shows a picker and posts again. Install buttons request a download address
 * without following redirects and open the redirect target.
 */
using ObdavoCommon.Core;
using WelnoVan.Core;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace WelnoVan
{
    public partial class StoreView : UserControl
    {
        /// <summary>
        /// Marker values for the two synthetic options, compared against
        /// CategoryFilterOption.Value; a real category with the same text would be treated as the
        /// marker.
        /// </summary>
        private const string AllCategoriesFilter = "__all_categories__";
        private const string UncategorizedFilter = "__uncategorized__";
        /// <summary>
        /// Shared by the whole class; SendCheckoutRequest sets its default Authorization header, so
        /// later catalog requests on this client also carry the token.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient();
        /// <summary>
        /// Case-insensitive matching lets lower-case JSON keys such as catalog or sku bind to the
        /// PascalCase properties.
        /// </summary>
        private static readonly JsonSerializerOptions _jsonOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        };

        /// <summary>
        /// A call made while a refresh is running returns at once and is not queued.
        /// </summary>
        private bool _isRefreshing;
        private List<StoreItem> _catalogItems = new List<StoreItem>();

        public StoreView()
        {
            InitializeComponent();
        }

        public async Task RefreshCatalogAsync()
        {
            if (_isRefreshing)
                return;

            _isRefreshing = true;
            SpinLoader.Visibility = Visibility.Visible;
            CatalogContainer.Visibility = Visibility.Hidden;

            try
            {
                var responseAsString = await _httpClient.GetStringAsync("https://obdavo.com/api/v1/store/catalog/");
                var catalogResponse = JsonSerializer.Deserialize<CatalogResponse>(responseAsString, _jsonOptions);
                if (catalogResponse != null)
                {
                    if (catalogResponse.Catalog != null)
                    {
                        // A null Catalog in the reply leaves the previous items and filter
                        // untouched; Games is handled separately.
                        _catalogItems = catalogResponse.Catalog;
                        PopulateCategoryFilter();
                        ApplyCategoryFilter();
                    }

                    if (catalogResponse.Games != null)
                        GamesItemsControl.ItemsSource = catalogResponse.Games;
                }
            }
            catch (Exception)
            {
                // Network and parse errors are swallowed, and the finally block still hides the
                // spinner and shows whatever was bound before.
                return;
            }
            finally
            {
                SpinLoader.Visibility = Visibility.Hidden;
                CatalogContainer.Visibility = Visibility.Visible;
                _isRefreshing = false;
            }
        }

        private void PopulateCategoryFilter()
        {
            // The current option's Value is remembered so it can be selected again after the
            // options are rebuilt.
            var selectedFilter = (CategoryFilterComboBox.SelectedItem as CategoryFilterOption)?.Value;
            // Categories are trimmed, blanks dropped, and case-only duplicates merged, keeping the
            // first spelling, so " Packs", "packs" and "Packs " become one option "Packs".
            var categories = _catalogItems
                .Select(item => item.Category?.Trim())
                .Where(category => !string.IsNullOrEmpty(category))
                .Distinct(StringComparer.CurrentCultureIgnoreCase)
                .OrderBy(category => category, StringComparer.CurrentCultureIgnoreCase)
                .ToList();

            // Detaching the handler keeps the clearing and refilling from triggering
            // ApplyCategoryFilter; RefreshCatalogAsync calls it once afterwards.
            CategoryFilterComboBox.SelectionChanged -= CategoryFilterComboBox_SelectionChanged;
            CategoryFilterComboBox.Items.Clear();
            CategoryFilterComboBox.Items.Add(new CategoryFilterOption(AllCategoriesFilter, "Todas las categorías"));

            foreach (var category in categories.OfType<string>())
                CategoryFilterComboBox.Items.Add(new CategoryFilterOption(category, category));

            // The uncategorized option appears only if some item's category is null, empty or
            // whitespace.
            if (_catalogItems.Any(item => string.IsNullOrWhiteSpace(item.Category)))
                CategoryFilterComboBox.Items.Add(new CategoryFilterOption(UncategorizedFilter, "Sin categoría"));

            // Finds the option whose Value equals the previous one; if that category is gone or
            // nothing was selected, index 0, all categories, is used.
            var selectedIndex = CategoryFilterComboBox.Items
                .Cast<CategoryFilterOption>()
                .Select((option, index) => new { option.Value, index })
                .FirstOrDefault(item => item.Value == selectedFilter)?.index ?? 0;

            CategoryFilterComboBox.SelectedIndex = selectedIndex;
            CategoryFilterComboBox.SelectionChanged += CategoryFilterComboBox_SelectionChanged;
        }

        private void CategoryFilterComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ApplyCategoryFilter();
        }

        private void ApplyCategoryFilter()
        {
            // With no selected option every item is shown.
            if (CategoryFilterComboBox.SelectedItem is not CategoryFilterOption selectedFilter)
            {
                StoreItemsControl.ItemsSource = _catalogItems;
                return;
            }

            // Named categories match after trimming and ignoring case, the same way the options
            // were built.
            IEnumerable<StoreItem> filteredItems = selectedFilter.Value switch
            {
                AllCategoriesFilter => _catalogItems,
                UncategorizedFilter => _catalogItems.Where(item => string.IsNullOrWhiteSpace(item.Category)).ToList(),
                _ => _catalogItems.Where(item => string.Equals(item.Category?.Trim(), selectedFilter.Value, StringComparison.CurrentCultureIgnoreCase)).ToList()
            };

            StoreItemsControl.ItemsSource = filteredItems;
        }

        /// <summary>
        /// Exceptions from the checkout are caught here, and the button stays disabled until the
        /// request and any dialogs finish.
        /// </summary>
        private async void BtnBuyItem_Click(object sender, RoutedEventArgs e)
        {
            // The product code comes from the button's Tag, and clicks on buttons whose Tag is not
            // a string do nothing.
            if (sender is Button btn && btn.Tag is string productId)
            {
                btn.IsEnabled = false;
                try
                {
                    await SendCheckoutRequest(productId);
                }
                catch
                {
                    await LauncherCore.ShowDialog("La tienda no está disponible en este momento, intenta más tarde.", "WelnoVan | Tienda", LauncherCore.DialogType.Normal);
                }
                finally
                {
                    btn.IsEnabled = true;
                }
            }
        }

        /// <summary>
        /// Posts the sku, with character_guid only when characterGuid is positive, and acts on the
        /// JSON reply.
        /// </summary>
        private static async Task SendCheckoutRequest(string sku, int characterGuid = 0)
        {
            var tokens = RegistryManager.GetTokens();
            var accessToken = tokens.Item1;
            _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

            // Sku "abc" sends {"sku":"abc"}, and with characterGuid 7 it sends
            // {"sku":"abc","character_guid":7}.
            var checkoutRequestBody = characterGuid > 0 ? new { sku, character_guid = characterGuid } : (object)new { sku };
            var jsonContent = new StringContent(
                JsonSerializer.Serialize(checkoutRequestBody),
                Encoding.UTF8,
                "application/json"
            );

            var response = await _httpClient.PostAsync("https://obdavo.com/api/v1/store/checkout/", jsonContent);

            if (response.IsSuccessStatusCode)
            {
                var responseString = await response.Content.ReadAsStringAsync();
                using var doc = JsonDocument.Parse(responseString);

                // A checkout_url is opened through the shell, which hands a web address to the
                // default browser; an empty URL is ignored.
                if (doc.RootElement.TryGetProperty("checkout_url", out var paymentUrlElement))
                {
                    var url = paymentUrlElement.GetString() ?? "";
                    if (!string.IsNullOrEmpty(url))
                    {
                        Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
                    }
                }
                else if (doc.RootElement.TryGetProperty("characters", out var charactersElement) && doc.RootElement.TryGetProperty("message", out var messageElement))
                {
                    // A reply carrying both characters and message needs a character choice; a
                    // positive id from the dialog is posted again through a recursive call, while
                    // an empty list or a non-positive result ends silently.
                    var msgStr = messageElement.GetString() ?? "Seleccione un personaje.";
                    var charOptions = JsonSerializer.Deserialize<List<LauncherCore.CharacterOption>>(charactersElement.GetRawText(), _jsonOptions);
                    if (charOptions != null && charOptions.Count > 0)
                    {
                        var selectedGuid = await LauncherCore.ShowDialog(msgStr, "WelnoVan | Tienda", LauncherCore.DialogType.CharacterSelection, charOptions);
                        if (selectedGuid > 0)
                        {
                            await SendCheckoutRequest(sku, selectedGuid);
                        }
                    }
                }
                else
                {
                    await LauncherCore.ShowDialog("La tienda ha enviado una respuesta desconocida.", "WelnoVan | Tienda", LauncherCore.DialogType.Normal);
                }
            }
            else
            {
                await LauncherCore.ShowDialog("La tienda no está disponible en este momento, intenta más tarde.", "WelnoVan | Tienda", LauncherCore.DialogType.Normal);
            }
        }

        /// <summary>
        /// Unlike checkout, this uses its own client with AllowAutoRedirect off, so a 301 or 302
        /// comes back as is and its Location header can be read.
        /// </summary>
        private async void BtnInstallGame_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is string sku)
            {
                try
                {
                    if (!string.IsNullOrEmpty(sku))
                    {
                        var tokens = RegistryManager.GetTokens();
                        var accessToken = tokens.Item1;
                        var handler = new HttpClientHandler { AllowAutoRedirect = false };
                        using var client = new HttpClient(handler);
                        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

                        var downloadUrl = $"https://obdavo.com/api/v1/store/catalog/{sku}/download/";
                        // ResponseHeadersRead makes the call return as soon as the headers arrive,
                        // without buffering a body.
                        var response = await client.GetAsync(downloadUrl, HttpCompletionOption.ResponseHeadersRead);

                        // Only Found (302) and Moved (301) are acted on; any other status,
                        // including success, and any exception end without a message.
                        if (response.StatusCode == HttpStatusCode.Found || response.StatusCode == HttpStatusCode.Moved)
                        {
                            var redirectUri = response.Headers.Location;
                            if (redirectUri != null)
                            {
                                Process.Start(new ProcessStartInfo { FileName = redirectUri.ToString(), UseShellExecute = true });
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    return;
                }
            }
        }
    }

    /// <summary>
    /// ToString returns Label, so the combo box shows the label while Value drives filtering.
    /// </summary>
    internal sealed record CategoryFilterOption(string Value, string Label)
    {
        public override string ToString()
        {
            return Label;
        }
    }

    public class StoreItem
    {
        public string Sku { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public double Price { get; set; }
        public string? Category { get; set; }
        /// <summary>
        /// Items with a price of exactly 0 take their icon from a per-sku folder in the
        /// ObdavoCommon assembly, and priced items from this app's Store images; sku X at 4.99 maps
        /// to Images/Store/X.png.
        /// </summary>
        public string LocalIconPath => Price == 0
            ? $"pack://application:,,,/ObdavoCommon;component/Images/{Sku}/Icon.png"
            : $"pack://application:,,,/WelnoVan;component/Images/Store/{Sku}.png";
    }

    /// <summary>
    /// Both lists default to empty, but a JSON null overwrites them, which RefreshCatalogAsync
    /// checks before binding.
    /// </summary>
    public class CatalogResponse
    {
        public List<StoreItem> Catalog { get; set; } = new List<StoreItem>();
        public List<StoreItem> Games { get; set; } = new List<StoreItem>();
    }
}
