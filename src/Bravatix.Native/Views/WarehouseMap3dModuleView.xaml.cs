/*
 * Shows a 3D warehouse model in an embedded WebView2 browser, and lets the user tap a rack to see
 * that rack's products, which come from the API. It also lets the user save a camera angle for
 * each rack. On load, racks are fetched first, then the viewer page is served from a local folder
 * through a virtual host name. The page talks back through posted JSON messages ("loaded",
 * "error", "pick", "pickMiss"), which drive the product panel and the save bar. Saved camera
 * angles live in a case-insensitive dictionary keyed by rack code. That dictionary is mirrored to
 * a JSON file on disk and pushed into the page with script calls once the page reports it is
 * ready.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using Bravatix.Native.Models;

namespace Bravatix.Native.Views
{
    public partial class WarehouseMap3dModuleView : IClosableModule
    {
        private const string VirtualHost = "bravatix.warehouse";

        private bool _initialized;
        /// <summary>
        /// Set only when the page posts "loaded"; saving a camera and showing the save bar both
        /// wait for it.
        /// </summary>
        private bool _viewerReady;
        /// <summary>
        /// Cleaned rack code of the last pick; it stays set when the panel closes with keepActive,
        /// so the save bar can still target it.
        /// </summary>
        private string? _activeRackKey;
        private bool _panelOpen;
        private bool _hasSavedCamera;

        private List<WarehouseRackDto> _racks = new();
        /// <summary>
        /// Rack code to camera JSON (an object with at least "target" and "orbit"); keys compare
        /// ignoring case, so "r-a1" and "R-A1" share one entry.
        /// </summary>
        private readonly Dictionary<string, JsonObject> _savedCameras = new(StringComparer.OrdinalIgnoreCase);
        private System.Windows.Threading.DispatcherTimer? _toastTimer;

        public WarehouseMap3dModuleView()
        {
            InitializeComponent();
            // Cameras are read in the constructor so they are in memory before the page can ask
            // for them.
            LoadSavedCamerasFromDisk();
            Loaded += OnLoadedAsync;
        }

        private async void OnLoadedAsync(object sender, RoutedEventArgs e)
        {
            // Loaded can fire again when the view is re-attached to the tree, and this guard keeps
            // the viewer from being created twice.
            if (!_initialized)
            {
                _initialized = true;
                // Racks load before the viewer, so picks can already resolve to API racks; if the
                // fetch fails, _racks stays empty and every pick shows the "not in the 2D plan"
                // message.
                await LoadRacksAsync();
                await InitViewerAsync();
            }
        }

        private async Task LoadRacksAsync()
        {
            try
            {
                var building = await App.Api.GetWarehouseMapBuildingAsync();
                // A null Racks list becomes empty, so later lookups never meet a null collection.
                _racks = building.Racks ?? new List<WarehouseRackDto>();
            }
            catch (Exception ex)
            {
                ShowToast("Gagal muat produk rak: " + ex.Message);
            }
        }

        private async Task InitViewerAsync()
        {
            try
            {
                var assetsDir = ResolveAssetsDir();
                // Looks for viewer.html again after ResolveAssetsDir, and shows the error overlay
                // when no candidate folder holds it.
                if (string.IsNullOrEmpty(assetsDir) || !File.Exists(Path.Combine(assetsDir, "viewer.html")))
                {
                    ShowError("File 3D Map tidak ditemukan (Assets/warehouse).");
                    return;
                }

                // A dedicated user-data folder keeps this viewer's browser profile (cache,
                // storage) apart from other WebView2 instances.
                var userData = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Bravatix", "WebView2", "warehouse-map-3d");
                Directory.CreateDirectory(userData);

                var env = await CoreWebView2Environment.CreateAsync(null, userData);
                await MapView.EnsureCoreWebView2Async(env);

                var core = MapView.CoreWebView2!;
                core.Settings.AreDefaultContextMenusEnabled = false;
                core.Settings.IsStatusBarEnabled = false;
                core.Settings.AreDevToolsEnabled = false;
                // Serves files from assetsDir under the virtual host, so relative asset requests
                // in viewer.html resolve to that folder.
                core.SetVirtualHostNameToFolderMapping(
                    VirtualHost,
                    assetsDir,
                    CoreWebView2HostResourceAccessKind.Allow);

                // The handler and the bridge script are set up before Navigate, so the first
                // document already has BravatixBridge and its messages are caught.
                core.WebMessageReceived += OnWebMessageReceived;

                // Defines window.BravatixBridge.onEvent only if the page has none; it stringifies
                // non-string payloads and posts them to the host, and the catch keeps the call
                // from throwing when chrome.webview is missing.
                await core.AddScriptToExecuteOnDocumentCreatedAsync(
                    "window.BravatixBridge = window.BravatixBridge || {" +
                    "onEvent: function(json) { try { if (window.chrome && window.chrome.webview) { window.chrome.webview.postMessage(typeof json === 'string' ? json : JSON.stringify(json)); } } catch (_) {} }" +
                    "};");

                core.Navigate($"https://{VirtualHost}/viewer.html");
            }
            catch (Exception ex)
            {
                ShowError("Gagal membuka 3D Map. Pastikan Microsoft Edge WebView2 Runtime terpasang.\n" + ex.Message);
            }
        }

        private async void OnWebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            try
            {
                // The message is read as a string, and an empty or whitespace-only message is
                // dropped.
                var json = e.TryGetWebMessageAsString();
                if (string.IsNullOrWhiteSpace(json)) return;

                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                var type = root.TryGetProperty("type", out var typeEl) ? typeEl.GetString() : null;

                switch (type)
                {
                    case "loaded":
                        // "loaded" hides the boot overlay, marks the viewer ready and pushes all
                        // saved angles into the page.
                        BootOverlay.Visibility = Visibility.Collapsed;
                        _viewerReady = true;
                        await InjectSavedViewsAsync();
                        break;
                    case "error":
                        // Uses the page's message when one is given, and a fixed fallback text
                        // when the property is missing or null.
                        var msg = root.TryGetProperty("message", out var m) ? m.GetString() : "Gagal muat model 3D";
                        ShowError(msg ?? "Gagal muat model 3D");
                        break;
                    case "pick":
                        var label = root.TryGetProperty("label", out var l) ? l.GetString() : null;
                        var nodeName = root.TryGetProperty("nodeName", out var n) ? n.GetString() : null;
                        OnPickRack(label, nodeName);
                        break;
                    case "pickMiss":
                        // A tap on empty space closes the panel but keeps the active rack, so the
                        // save bar then appears for it.
                        if (_panelOpen)
                            CloseProductPanel(keepActive: true);
                        break;
                }
            }
            catch { }
        }

        private void OnPickRack(string? label, string? nodeName)
        {
            // Prefers the cleaned label and falls back to the cleaned node name; a pick whose
            // label and node name both clean to nothing is ignored.
            var code = CleanRackCode(label).IfBlank(CleanRackCode(nodeName));
            if (string.IsNullOrWhiteSpace(code)) return;
            _activeRackKey = code;

            var rack = ResolveApiRack(code);
            // A saved angle counts if it is stored under either the picked code or the API rack's
            // own code.
            _hasSavedCamera = _savedCameras.ContainsKey(code)
                || (rack?.Code != null && _savedCameras.ContainsKey(rack.Code));

            OpenProductPanel(code, rack);
            UpdateSaveUi();
        }

        private void OpenProductPanel(string code, WarehouseRackDto? rack)
        {
            _panelOpen = true;
            PanelCol.Width = new GridLength(360);
            ProductPanel.Visibility = Visibility.Visible;
            SaveBar.Visibility = Visibility.Collapsed;

            // The title prefers the API rack code and falls back to the code cleaned from the
            // pick.
            var rackName = !string.IsNullOrWhiteSpace(rack?.Code) ? rack.Code : code;

            PanelTitle.Text = rackName;
            PanelSubtitle.Text = !string.IsNullOrWhiteSpace(rack?.Name) ? rack.Name : "Ketuk rak di model untuk melihat produk.";
            CameraHint.Text = _hasSavedCamera
                ? $"Sudut kamera untuk {rackName} sudah tersimpan."
                : $"Atur kamera menghadap rak, lalu ketuk Simpan sudut sekarang.";

            ProductList.Children.Clear();
            // A null rack means neither the code nor the name of any API rack matched after
            // normalising.
            if (rack == null)
            {
                ProductCountText.Text = "";
                ProductList.Children.Add(InfoText($"Rak \"{rackName}\" belum ada di denah 2D (atau kodenya beda). Samakan kode rak di denah dengan nama di SketchUp supaya produk muncul."));
            }
            else if (rack.Products.Count == 0)
            {
                ProductCountText.Text = "0 produk";
                ProductList.Children.Add(InfoText("Belum ada produk di rak ini."));
            }
            else
            {
                ProductCountText.Text = $"{rack.Products.Count} produk";
                foreach (var p in rack.Products)
                {
                    ProductList.Children.Add(BuildProductCard(p));
                }
            }

            UpdateSaveUi();
        }

        private void CloseProductPanel(bool keepActive)
        {
            _panelOpen = false;
            ProductPanel.Visibility = Visibility.Collapsed;
            PanelCol.Width = new GridLength(0);
            if (!keepActive)
                _activeRackKey = null;
            UpdateSaveUi();
        }

        private void OnClosePanelClick(object sender, RoutedEventArgs e)
        {
            CloseProductPanel(keepActive: true);
        }

        public void CloseFromHeader()
        {
            if (Window.GetWindow(this) is MainWindow mw)
                mw.GoHome();
        }

        private async void OnSaveCameraClick(object sender, RoutedEventArgs e)
        {
            // Saving needs an active rack, a ready page and a live CoreWebView2; otherwise the
            // click does nothing.
            if (string.IsNullOrWhiteSpace(_activeRackKey) || !_viewerReady || MapView.CoreWebView2 == null) return;

            // Both save buttons stay disabled while the script round trip runs, and the finally
            // block turns them back on on every path.
            BtnSaveCamera.IsEnabled = false;
            BtnSaveCameraBar.IsEnabled = false;
            try
            {
                // The page's captureCamera result is stringified in the page; the script returns
                // null on any error, so a page failure shows up as "null" and not as an exception
                // here.
                var result = await MapView.CoreWebView2.ExecuteScriptAsync(
                    "(function(){try{return JSON.stringify(window.captureCamera());}catch(e){return null;}})()");

                // ExecuteScriptAsync returns JSON, so a returned string arrives quoted and
                // escaped, and it must be unwrapped back into the raw camera JSON before parsing.
                var json = UnwrapJsString(result);
                if (string.IsNullOrWhiteSpace(json) || json == "null")
                {
                    ShowToast("Gagal baca kamera. Coba lagi.");
                    return;
                }

                using var doc = JsonDocument.Parse(json);
                // An angle is accepted only with both "target" and "orbit", the same rule used
                // when loading from disk.
                if (!doc.RootElement.TryGetProperty("target", out _) ||
                    !doc.RootElement.TryGetProperty("orbit", out _))
                {
                    ShowToast("Data sudut tidak valid.");
                    return;
                }

                var obj = JsonNode.Parse(json) as JsonObject;
                if (obj == null)
                {
                    ShowToast("Data sudut tidak valid.");
                    return;
                }
                // Stored under the cleaned pick code, which can differ from the API rack code.
                _savedCameras[_activeRackKey] = obj;
                PersistSavedCameras();

                // Serialising the key produces a quoted, escaped JS string literal, so codes
                // holding quotes or backslashes don't break the script.
                var viewKeyLiteral = JsonSerializer.Serialize(_activeRackKey);
                // The page's setSavedView is called only if it exists; the camera JSON is inserted
                // as an object literal.
                await RunJsAsync($"window.setSavedView && window.setSavedView({viewKeyLiteral}, {json});");

                _hasSavedCamera = true;
                UpdateSaveUi();
                CameraHint.Text = $"Sudut kamera untuk {_activeRackKey} sudah tersimpan.";
                ShowToast($"Sudut {_activeRackKey} disimpan. Klik kode di menu Rak untuk coba.");
            }
            catch (Exception ex)
            {
                ShowToast("Gagal simpan sudut: " + ex.Message);
            }
            finally
            {
                BtnSaveCamera.IsEnabled = true;
                BtnSaveCameraBar.IsEnabled = true;
            }
        }

        private async void OnClearCameraClick(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(_activeRackKey)) return;
            var key = _activeRackKey;

            _savedCameras.Remove(key);
            // Removes any key left that equals the active key ignoring case, so no saved angle for
            // that rack stays in the dictionary or the file.
            foreach (var matchKey in _savedCameras.Keys.Where(k => k.Equals(key, StringComparison.OrdinalIgnoreCase)).ToList())
                _savedCameras.Remove(matchKey);
            PersistSavedCameras();

            await RunJsAsync($"window.clearSavedView && window.clearSavedView({JsonSerializer.Serialize(key)});");

            _hasSavedCamera = false;
            UpdateSaveUi();
            CameraHint.Text = "Atur kamera menghadap rak, lalu ketuk Simpan sudut sekarang.";
            ShowToast($"Sudut {key} dihapus.");
        }

        private void UpdateSaveUi()
        {
            // The save bar shows only for an active rack on a ready page, and only while the
            // product panel is closed.
            var showBar = !string.IsNullOrWhiteSpace(_activeRackKey) && _viewerReady;
            SaveBar.Visibility = showBar && !_panelOpen ? Visibility.Visible : Visibility.Collapsed;
            if (showBar)
            {
                SaveBarHint.Text = _hasSavedCamera
                    ? $"Sudut {_activeRackKey} sudah tersimpan. Atur ulang lalu simpan lagi bila perlu."
                    : $"Atur kamera menghadap rak {_activeRackKey}, lalu simpan sudut.";
            }

            BtnClearCamera.Visibility = _hasSavedCamera ? Visibility.Visible : Visibility.Collapsed;
            BtnClearCameraBar.Visibility = _hasSavedCamera ? Visibility.Visible : Visibility.Collapsed;
            BtnSaveCamera.Content = _hasSavedCamera ? "Simpan ulang sudut" : "Simpan sudut sekarang";
            BtnSaveCameraBar.Content = _hasSavedCamera
                ? $"Simpan ulang {_activeRackKey}"
                : $"Simpan sudut {_activeRackKey}";
        }

        private WarehouseRackDto? ResolveApiRack(string code)
        {
            var key = NormalizeCode(code);
            // Matches on the normalised code first and falls back to the normalised name; for
            // example, a pick cleaned to "rak a1" normalises to "RAK-A1" and matches an API rack
            // coded "RAK_A1".
            return _racks.FirstOrNull(r => NormalizeCode(r.Code) == key)
                ?? _racks.FirstOrNull(r => r.Name != null && NormalizeCode(r.Name) == key);
        }

        private async Task InjectSavedViewsAsync()
        {
            if (_savedCameras.Count == 0 || MapView.CoreWebView2 == null) return;
            var map = new JsonObject();
            // Each saved view is deep-cloned because a JsonNode can have only one parent, and the
            // stored objects may already belong to the root parsed from disk.
            foreach (var (key, view) in _savedCameras)
                map[key] = view.DeepClone();

            // Every saved angle goes to the page in one call, as a single object keyed by rack
            // code.
            var script = "window.setSavedViews && window.setSavedViews(" + map.ToJsonString() + ");";
            await RunJsAsync(script);
        }

        private async Task RunJsAsync(string script)
        {
            if (MapView.CoreWebView2 == null) return;
            // Script failures are ignored, so a missing or broken page function never interrupts
            // the caller.
            try { await MapView.CoreWebView2.ExecuteScriptAsync(script); }
            catch { }
        }

        private System.Windows.UIElement BuildProductCard(WarehouseRackProductDto p)
        {
            var card = new System.Windows.Controls.Border
            {
                Background = System.Windows.Media.Brushes.White,
                BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(226, 232, 240)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(10),
                Margin = new Thickness(0, 0, 0, 8),
            };

            var row = new System.Windows.Controls.DockPanel();
            var thumbnail = new System.Windows.Controls.Border
            {
                Width = 56,
                Height = 56,
                CornerRadius = new CornerRadius(8),
                Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(241, 245, 249)),
                Margin = new Thickness(0, 0, 10, 0),
                ClipToBounds = true,
            };
            System.Windows.Controls.DockPanel.SetDock(thumbnail, System.Windows.Controls.Dock.Left);
            // Only absolute URLs are loaded as images; relative or malformed values, and failures
            // while building the bitmap, get the placeholder icon.
            if (!string.IsNullOrWhiteSpace(p.ImageUrl) && Uri.TryCreate(p.ImageUrl, UriKind.Absolute, out var imageUri))
            {
                try
                {
                    thumbnail.Child = new System.Windows.Controls.Image
                    {
                        Stretch = System.Windows.Media.Stretch.UniformToFill,
                        Source = new System.Windows.Media.Imaging.BitmapImage(imageUri),
                    };
                }
                catch
                {
                    thumbnail.Child = PlaceholderIcon();
                }
            }
            else
            {
                thumbnail.Child = PlaceholderIcon();
            }

            var info = new System.Windows.Controls.StackPanel { VerticalAlignment = VerticalAlignment.Center };
            info.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = string.IsNullOrWhiteSpace(p.Name) ? "Produk" : p.Name,
                FontWeight = FontWeights.SemiBold,
                FontSize = 13,
                Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(17, 24, 39)),
                TextWrapping = TextWrapping.Wrap,
            });
            var metaBits = new List<string>();
            if (!string.IsNullOrWhiteSpace(p.Sku)) metaBits.Add(p.Sku!);
            if (!string.IsNullOrWhiteSpace(p.Barcode)) metaBits.Add(p.Barcode!);
            // SKU and barcode are added only when present, and stock always is; for example, SKU
            // "A-1", no barcode and stock 2.456 gives "A-1, Stok 2.46", and a stock of 3 shows as
            // "Stok 3".
            metaBits.Add($"Stok {p.Stock:0.##}");
            info.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = string.Join(", ", metaBits),
                FontSize = 11,
                Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(100, 116, 139)),
                Margin = new Thickness(0, 2, 0, 0),
                TextWrapping = TextWrapping.Wrap,
            });

            row.Children.Add(thumbnail);
            row.Children.Add(info);
            card.Child = row;
            return card;
        }

        private static System.Windows.Controls.TextBlock PlaceholderIcon() => new()
        {
            Text = "🖼",
            FontSize = 20,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Opacity = 0.45,
        };

        private static System.Windows.Controls.TextBlock InfoText(string text) => new()
        {
            Text = text,
            FontSize = 13,
            Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(100, 116, 139)),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(4, 4, 4, 8),
        };

        private void ShowError(string message)
        {
            // Errors reuse the boot overlay, which covers the viewer, and replace its text.
            BootOverlay.Visibility = Visibility.Visible;
            BootText.Text = message;
        }

        private void ShowToast(string message)
        {
            ToastText.Text = message;
            ToastBanner.Visibility = Visibility.Visible;
            // A new toast stops the previous timer, so an older timer cannot hide a newer message
            // early; each toast hides after 3.5 seconds.
            _toastTimer?.Stop();
            _toastTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(3.5),
            };
            _toastTimer.Tick += (_, _) =>
            {
                _toastTimer.Stop();
                ToastBanner.Visibility = Visibility.Collapsed;
            };
            _toastTimer.Start();
        }

        /// <summary>Strip SketchUp internal names (Geom3D_, Component#1_, _1735337848).</summary>
        private static string CleanRackCode(string? raw)
        {
            // Works through these steps in order; for example, "Geom3D_Geom3D_Component#2_RAK
            // A1_42" loses both prefixes, then the component prefix gives "RAK A1_42", then the
            // trailing "_42" goes, leaving "RAK A1". Any final underscore-plus-digits is stripped,
            // so "R_01" becomes "R".
            if (string.IsNullOrWhiteSpace(raw)) return string.Empty;
            var code = raw.Trim();
            while (code.StartsWith("Geom3D_", StringComparison.OrdinalIgnoreCase))
                code = code[7..];
            var compMatch = System.Text.RegularExpressions.Regex.Match(
                code, @"^Component#\d+_(.+)$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (compMatch.Success)
                code = compMatch.Groups[1].Value;
            code = System.Text.RegularExpressions.Regex.Replace(code, @"_\d+$", "");
            return code.Trim();
        }

        private static string NormalizeCode(string? raw)
        {
            // Upper-cases the cleaned code and turns each run of spaces or underscores into one
            // dash; for example, "rak  a1" and "RAK_A1" both become "RAK-A1".
            var cleaned = CleanRackCode(raw).ToUpperInvariant();
            return System.Text.RegularExpressions.Regex.Replace(cleaned, @"[\s_]+", "-");
        }

        private static string UnwrapJsString(string? raw)
        {
            // Returns null for an empty result or the JS null literal; callers check with
            // IsNullOrWhiteSpace.
            if (string.IsNullOrWhiteSpace(raw) || raw == "null") return null!;
            raw = raw.Trim();
            if (raw.StartsWith('"') && raw.EndsWith('"'))
            {
                // A quoted value is decoded as a JSON string, which turns escapes such as \" back
                // into plain characters; if decoding fails, only the outer quotes are trimmed.
                try { return JsonSerializer.Deserialize<string>(raw)!; }
                catch { return raw.Trim('"'); }
            }
            return raw;
        }

        private static string CamerasFilePath()
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Bravatix");
            // Creates the folder on each call, so both reading and writing can assume it exists.
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "warehouse-map-3d-cameras.json");
        }

        private void LoadSavedCamerasFromDisk()
        {
            try
            {
                var path = CamerasFilePath();
                if (!File.Exists(path)) return;
                var txt = File.ReadAllText(path);
                // The file must hold one JSON object; any other root is ignored, and read or parse
                // errors leave the dictionary empty.
                if (JsonNode.Parse(txt) is not JsonObject root) return;
                foreach (var kv in root)
                {
                    if (kv.Value is not JsonObject obj) continue;
                    // Entries that are not objects, or that lack "target" or "orbit", are skipped.
                    if (obj["target"] == null || obj["orbit"] == null) continue;
                    _savedCameras[kv.Key] = obj;
                }
            }
            catch { }
        }

        private void PersistSavedCameras()
        {
            try
            {
                var root = new JsonObject();
                foreach (var kv in _savedCameras)
                    root[kv.Key] = kv.Value.DeepClone();
                // Rewrites the whole file on every change as indented JSON; write errors are
                // ignored, so the in-memory angles stay even when saving to disk fails.
                File.WriteAllText(CamerasFilePath(), root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            }
            catch { }
        }

        private static string? ResolveAssetsDir()
        {
            var baseDir = AppContext.BaseDirectory;
            // Candidates are tried in order: Assets/warehouse next to the executable, then
            // warehouse, then Assets/warehouse three levels above the base directory. The first
            // folder holding viewer.html wins.
            var candidates = new[]
            {
                Path.Combine(baseDir, "Assets", "warehouse"),
                Path.Combine(baseDir, "warehouse"),
                Path.GetFullPath(Path.Combine(baseDir, "..", "..", "..", "Assets", "warehouse")),
            };
            foreach (var dir in candidates)
            {
                if (Directory.Exists(dir) && File.Exists(Path.Combine(dir, "viewer.html")))
                    return dir;
            }
            return null;
        }
    }

    internal static class ViewExtensions
    {
        /// <summary>
        /// Returns the fallback when the value is null, empty or whitespace.
        /// </summary>
        public static string IfBlank(this string? value, string fallback) =>
            string.IsNullOrWhiteSpace(value) ? fallback : value;

        /// <summary>
        /// FirstOrDefault limited to reference types, so a miss always gives null, which lets
        /// ResolveApiRack chain lookups with ??.
        /// </summary>
        public static T? FirstOrNull<T>(this IEnumerable<T> source, Func<T, bool> predicate) where T : class =>
            source.FirstOrDefault(predicate);
    }
}
