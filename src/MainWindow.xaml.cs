/*
 * Hosts a WebView2 map page in a borderless window, keeps it on one allowed host and recovers when
 * the connection drops. The constructor restores saved bounds, starts WebView2 setup without
 * waiting for it, creates the tray icon and subscribes to network changes; _webViewReady gates
 * later uses of CoreWebView2. Loading starts at the primary URL, and a failed load switches once
 * to the fallback port. If that also fails, the page is marked failed until the network returns,
 * which retries the primary. Closing saves the window bounds, detaches the static network handler
 * and disposes the tray icon.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Web.WebView2.Core;

namespace FenroVia
{
    public partial class MainWindow : System.Windows.Window
    {
        /// <summary>
        /// Matched case-insensitively by IsAllowedHost; the permission, navigation, resource and
        /// new-window handlers all use it.
        /// </summary>
        private static readonly string[] AllowedHosts = { "maps.example" };
        /// <summary>
        /// Searched only when the standard runtime lookup throws WebView2RuntimeNotFoundException.
        /// </summary>
        private static readonly string[] FallbackBrowserExecutableFolders =
        {
            @"C:\Windows\System32\Microsoft-Edge-WebView",
            @"C:\Program Files (x86)\Microsoft\EdgeWebView\Application",
            @"C:\Program Files\Microsoft\EdgeWebView\Application",
        };

        // Primary + fallback so a stale 502 on port 443 does not block the app — we try :5050 automatically.
        private const string MAP_URL_PRIMARY = "https://maps.example/";
        private const string MAP_URL_FALLBACK = "https://maps.example:5050/";
        private const int NetworkRestoreDelayMs = 2000;
        /// <summary>
        /// Set only after settings, handlers and the cache clear have all succeeded; it stays false
        /// if initialization throws.
        /// </summary>
        private bool _webViewReady;
        /// <summary>
        /// True only after the fallback URL has also failed; any successful navigation clears it.
        /// </summary>
        private bool _navFailed;
        /// <summary>
        /// Once set, it stays set after a fallback success, so later failures do not retry the
        /// primary until a network restore finds _navFailed true.
        /// </summary>
        private bool _usingFallback;
        private const bool DevToolsEnabled = false;
        private TrayIcon? _tray;

        public MainWindow()
        {
            InitializeComponent();
            RestoreWindowBounds();
            // An async void call, so the constructor continues at its first await without waiting
            // for WebView2.
            InitWebView();
            _tray = new TrayIcon(this);
            StateChanged += (_, _) => UpdateMaxRestoreIcon();
            Closing += OnWindowClosing;
            NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;
        }

        // ============================================================
        // WebView2 setup
        // ============================================================
        private async void InitWebView()
        {
            try
            {
                // Use %APPDATA%\FenroVia for the user data folder so the app works
                // on locked-down machines where the exe running directory is read-only.
                var userDataDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "FenroVia");
                var env = await CreateWebView2EnvironmentWithFallback(userDataDir);
                await webView.EnsureCoreWebView2Async(env);

                var wv2 = webView.CoreWebView2;
                var s = wv2.Settings;
                s.IsStatusBarEnabled = false;
                s.AreDefaultContextMenusEnabled = false;
                s.IsZoomControlEnabled = true;
                s.IsWebMessageEnabled = false;
                s.AreDevToolsEnabled = DevToolsEnabled;
                s.IsGeneralAutofillEnabled = false;
                s.IsPasswordAutosaveEnabled = false;

                wv2.PermissionRequested += OnPermissionRequested;
                wv2.NavigationCompleted += OnNavigationCompleted;
                wv2.NavigationStarting += OnNavigationStarting;
                wv2.WebResourceRequested += OnWebResourceRequested;
                // The "*" filter with all contexts sends every request through
                // OnWebResourceRequested, which itself narrows to the allowed host.
                wv2.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
                wv2.NewWindowRequested += OnNewWindowRequested;
                wv2.ServerCertificateErrorDetected += (_, eArgs) =>
                {
                    // Any certificate error cancels the request without a prompt, so an invalid
                    // certificate on either URL ends as a failed navigation.
                    eArgs.Action = CoreWebView2ServerCertificateErrorAction.Cancel;
                };

                // The disk cache is cleared before the first navigation, and the ready flag is set
                // only after this.
                await ClearWebCacheAsync();
                _webViewReady = true;
                // If the primary host is unreachable, OnNavigationCompleted will navigate to the fallback.
                webView.CoreWebView2.Navigate(MAP_URL_PRIMARY);
            }
            catch (Exception ex)
            {
                Logger.Error("InitWebView: " + ex);
                tbStatus.Text = "// ошибка WebView2: " + ex.Message;
                // Reached on any setup failure, not only a missing runtime, so the download prompt
                // appears for every error.
                ShowWebView2MissingMessage();
            }
        }

        /// <summary>
        /// Creates the WebView2 environment; if no runtime is found the usual way,
        /// tries the known install folders of <c>msedgewebview2.exe</c>.
        /// </summary>
        private static async Task<CoreWebView2Environment> CreateWebView2EnvironmentWithFallback(string userDataDir)
        {
            try
            {
                // Standard runtime discovery first, using the shared user data folder.
                return await CoreWebView2Environment.CreateAsync(userDataFolder: userDataDir);
            }
            catch (WebView2RuntimeNotFoundException ex)
            {
                Logger.Info($"CreateAsync(null) failed ({ex.Message}) — trying explicit fallback paths");

                foreach (var root in FallbackBrowserExecutableFolders)
                {
                    string? resolved = null;
                    // Takes either the root itself when it holds the executable, or the first
                    // matching subfolder in descending name order.
                    if (File.Exists(Path.Combine(root, "msedgewebview2.exe")))
                        resolved = root;
                    else if (Directory.Exists(root))
                        resolved = Directory.GetDirectories(root)
                            .OrderByDescending(d => d)
                            .FirstOrDefault(d => File.Exists(Path.Combine(d, "msedgewebview2.exe")));

                    if (resolved == null)
                        continue;

                    try
                    {
                        Logger.Info($"Trying WebView2 browserExecutableFolder: {resolved}");
                        return await CoreWebView2Environment.CreateAsync(
                            browserExecutableFolder: resolved,
                            userDataFolder: userDataDir);
                    }
                    catch (Exception innerEx)
                    {
                        Logger.Info($"Fallback path {resolved} failed: {innerEx.Message}");
                    }
                }

                // If no fallback folder works, the original not-found exception is rethrown to
                // InitWebView.
                throw;
            }
        }

        private void OnPermissionRequested(object? sender, CoreWebView2PermissionRequestedEventArgs e)
        {
            try
            {
                // A URI that fails to parse falls into the catch and is denied as well.
                var uri = new Uri(e.Uri);
                if (!IsAllowedHost(uri.Host))
                {
                    e.State = CoreWebView2PermissionState.Deny;
                    return;
                }
            }
            catch
            {
                e.State = CoreWebView2PermissionState.Deny;
                return;
            }
            // Our host: leave the decision to the default handling.
            e.State = CoreWebView2PermissionState.Default;
        }

        private static bool IsAllowedHost(string host)
        {
            foreach (var allowed in AllowedHosts)
                if (string.Equals(host, allowed, StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }

        private void OnNavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
        {
            // Controlled navigation only: allow our host over TLS, open anything else externally.
            bool sameOrigin = false;
            try
            {
                var uri = new Uri(e.Uri);
                if ((uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp)
                    && IsAllowedHost(uri.Host))
                {
                    // Plain http to the allowed host leaves sameOrigin false, so the check below
                    // cancels it without opening it externally.
                    sameOrigin = uri.Scheme == Uri.UriSchemeHttps;
                }
                else if (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp)
                {
                    e.Cancel = true;
                    // Foreign http(s) links open in the default browser through the shell, while
                    // the view itself stays put.
                    Process.Start(new ProcessStartInfo { FileName = uri.ToString(), UseShellExecute = true });
                }
                else
                {
                    e.Cancel = true; // block javascript:, data:, file:, ftp:, etc.
                }
            }
            catch
            {
                e.Cancel = true;
            }

            // Net rule: only https to an allowed host proceeds; every other case ends cancelled.
            if (!sameOrigin && !e.Cancel)
                e.Cancel = true;

            Dispatcher.Invoke(() => tbStatus.Text = e.Cancel ? "// ссылка отклонена" : "// загрузка...");
        }

        private void OnNavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            // A navigation canceled in OnNavigationStarting completes as a failure; the current page stays.
            if (!e.IsSuccess && e.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled)
                return;
            if (!e.IsSuccess)
                Logger.Warn($"Navigation failed · status={e.HttpStatusCode} err={e.WebErrorStatus} fallback={_usingFallback}");

            Dispatcher.Invoke(() =>
            {
                if (e.IsSuccess)
                {
                    _navFailed = false;
                    // Shows whichever base URL is in use, not the exact page address.
                    tbStatus.Text = "// " + (_usingFallback ? MAP_URL_FALLBACK : MAP_URL_PRIMARY);
                    tbStatus.Foreground = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(0x4A, 0x5C, 0x50));
                }
                else
                {
                    // First failure: the primary fails, so the view switches to the fallback.
                    // Second failure: the fallback fails, so _navFailed is set and the status
                    // turns red until the network restore handler retries.
                    if (!_usingFallback)
                    {
                        _usingFallback = true;
                        tbStatus.Text = "// основной адрес недоступен · пробуем резервный порт...";
                        webView.CoreWebView2.Navigate(MAP_URL_FALLBACK);
                    }
                    else
                    {
                        _navFailed = true;
                        tbStatus.Text = "// нет соединения · восстанавливаем...";
                        tbStatus.Foreground = new System.Windows.Media.SolidColorBrush(
                            System.Windows.Media.Color.FromRgb(0xE6, 0x39, 0x46));
                    }
                }
            });
        }

        // ============================================================
        // Resource interception — no-cache for documents, stylesheets and scripts from our host.
        private void OnWebResourceRequested(object? sender, CoreWebView2WebResourceRequestedEventArgs e)
        {
            try
            {
                var uri = new Uri(e.Request.Uri);
                if (!IsAllowedHost(uri.Host)) return;
                // Only these three contexts get no-cache headers; images and other resources keep
                // normal caching.
                if (e.ResourceContext is CoreWebView2WebResourceContext.Document
                    or CoreWebView2WebResourceContext.Stylesheet
                    or CoreWebView2WebResourceContext.Script)
                {
                    e.Request.Headers.SetHeader("Cache-Control", "no-cache");
                    e.Request.Headers.SetHeader("Pragma", "no-cache");
                }
            }
            catch { }
        }

        // ============================================================
        // Network recovery — reload the map when connectivity returns.
        private void OnNetworkAvailabilityChanged(object? sender, NetworkAvailabilityEventArgs e)
        {
            // Events for lost connectivity and events before setup finishes are ignored.
            if (!e.IsAvailable || !_webViewReady) return;

            // Give the network stack a moment to settle before reloading (DNS, TCP, VPN reconnect).
            Task.Delay(NetworkRestoreDelayMs).ContinueWith(_ =>
                Dispatcher.Invoke(() =>
                {
                    // Checked again because the flag may have changed during the delay.
                    if (!_webViewReady) return;
                    Logger.Info("Network restored — reloading page");
                    tbStatus.Text = "// сеть восстановлена · загружаем...";
                    // After a hard failure, the view resets to the primary URL and reloads;
                    // otherwise the page stays loaded and is only sent a browser 'online' event.
                    if (_navFailed)
                    {
                        _usingFallback = false;
                        webView.CoreWebView2.Navigate(MAP_URL_PRIMARY);
                    }
                    else
                    {
                        _ = webView.CoreWebView2.ExecuteScriptAsync("window.dispatchEvent(new Event('online'));");
                    }
                }));
        }

        // ============================================================
        // Disk cache clear on startup — user data folder retained.
        private async Task ClearWebCacheAsync()
        {
            try
            {
                // Only the disk cache is cleared; cookies and other stored data in the user data
                // folder are kept.
                await webView.CoreWebView2.Profile.ClearBrowsingDataAsync(
                    CoreWebView2BrowsingDataKinds.DiskCache);
            }
            catch (Exception ex)
            {
                Logger.Warn("Clear web cache failed: " + ex.Message);
            }
        }

        private void OnNewWindowRequested(object? sender, CoreWebView2NewWindowRequestedEventArgs e)
        {
            // Always marked handled, so no popup window is created even when the view is not ready
            // or the URI is rejected.
            e.Handled = true; // Never spawn new browser windows from the map.
            if (!_webViewReady) return;
            try
            {
                var uri = new Uri(e.Uri);
                // Https links on the allowed host open in place; other http(s) links open
                // externally, and anything else is dropped silently.
                if (uri.Scheme == Uri.UriSchemeHttps && IsAllowedHost(uri.Host))
                    webView.CoreWebView2.Navigate(e.Uri);
                else if (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp)
                    Process.Start(new ProcessStartInfo { FileName = uri.ToString(), UseShellExecute = true });
            }
            catch { }
        }

        // ============================================================
        // Keyboard
        // ============================================================
        protected override void OnKeyDown(System.Windows.Input.KeyEventArgs e)
        {
            base.OnKeyDown(e);
            switch (e.Key)
            {
                case System.Windows.Input.Key.F5:
                    // CoreWebView2 is not usable before setup completes, hence the ready check.
                    if (_webViewReady) webView.CoreWebView2.Reload();
                    break;
                case System.Windows.Input.Key.F11:
                    ToggleFullscreen();
                    break;
            }
        }

        // ============================================================
        // Titlebar / window controls
        // ============================================================
        private void Titlebar_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (e.ChangedButton != System.Windows.Input.MouseButton.Left) return;
            // A double-click toggles maximize instead of starting a drag; DragMove is reached only
            // while the left button is down.
            if (e.ClickCount == 2) { ToggleMaximize(); return; }
            DragMove();
        }

        private void BtnMinimize_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
        private void BtnMaxRestore_Click(object sender, RoutedEventArgs e) => ToggleMaximize();
        private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

        private void ToggleMaximize()
        {
            WindowState = (WindowState == WindowState.Maximized) ? WindowState.Normal : WindowState.Maximized;
        }

        private void ToggleFullscreen()
        {
            // The exit branch runs only when the window is both maximized and borderless;
            // otherwise F11 just maximizes.
            if (WindowState == WindowState.Maximized && WindowStyle == WindowStyle.None)
            {
                // Already in fullscreen → exit fullscreen
                WindowStyle = WindowStyle.None;
                WindowState = WindowState.Normal;
            }
            else
            {
                // Enter fullscreen
                WindowState = WindowState.Maximized;
            }
        }

        private void UpdateMaxRestoreIcon()
        {
            // The button content must be a TextBlock or the cast throws; the glyph switches to the
            // restore symbol while maximized.
            if (btnMaxRestore != null)
                ((System.Windows.Controls.TextBlock)btnMaxRestore.Content).Text = (WindowState == WindowState.Maximized) ? "❐" : "□";
        }

        private static string BoundsFile => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "FenroVia", "window.cfg");

        private void RestoreWindowBounds()
        {
            try
            {
                if (!File.Exists(BoundsFile)) return;
                var parts = File.ReadAllText(BoundsFile).Split(',');
                // The expected text is "left,top,width,height,state" in invariant culture, for
                // example "100,50,1280,800,Maximized"; shorter or unparsable content leaves the
                // XAML defaults.
                if (parts.Length < 5) return;

                var culture = System.Globalization.CultureInfo.InvariantCulture;
                if (!double.TryParse(parts[0], System.Globalization.NumberStyles.Float, culture, out double left)) return;
                if (!double.TryParse(parts[1], System.Globalization.NumberStyles.Float, culture, out double top)) return;
                if (!double.TryParse(parts[2], System.Globalization.NumberStyles.Float, culture, out double width)) return;
                if (!double.TryParse(parts[3], System.Globalization.NumberStyles.Float, culture, out double height)) return;

                // Only the size is range-checked: 320–16384 wide and 240–16384 high; position is
                // applied as stored.
                if (width < 320 || width > 16384 || height < 240 || height > 16384)
                    return;

                Left = left; Top = top; Width = width; Height = height;
                // Only "Maximized" is restored; a saved "Minimized" or "Normal" opens in the
                // normal state.
                if (parts[4].Trim() == "Maximized")
                    WindowState = WindowState.Maximized;
            }
            catch (Exception) { }
        }

        private void SaveWindowBounds()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(BoundsFile)!);
                // RestoreBounds gives the normal-state rectangle even while maximized, so a
                // restore puts back the un-maximized size and then maximizes.
                var rb = this.RestoreBounds;
                var culture = System.Globalization.CultureInfo.InvariantCulture;
                File.WriteAllText(BoundsFile,
                    string.Format(culture, "{0},{1},{2},{3},{4}",
                        rb.Left, rb.Top, rb.Width, rb.Height,
                        WindowState.ToString()));
            }
            catch (Exception) { }
        }

        private void OnWindowClosing(object? sender, CancelEventArgs e)
        {
            SaveWindowBounds();
            // NetworkChange is a static event, so unsubscribing stops it from calling into this
            // window after close.
            NetworkChange.NetworkAvailabilityChanged -= OnNetworkAvailabilityChanged;
            // TrayIcon also disposes itself on Closed; both paths run its guarded Dispose.
            try { _tray?.Dispose(); } catch { }
            _tray = null;
        }

        // ============================================================
        // Missing runtime prompt
        // ============================================================
        private void ShowWebView2MissingMessage()
        {
            var result = System.Windows.MessageBox.Show(
                "Требуется Microsoft Edge WebView2 Runtime.\n\nСкачать сейчас?",
                "ВАРЯГ Maps — установите WebView2",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Warning);
            // Only a Yes answer opens the download page in the default browser.
            if (result == System.Windows.MessageBoxResult.Yes)
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = "https://developer.microsoft.com/ru-ru/microsoft-edge/webview2/",
                    UseShellExecute = true
                });
            }
        }
    }
}
