using System.IO;
using System.Text.Json;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using System.Windows;
using LandaLio.Core;

namespace LandaLio;

public partial class MainWindow : Window
{
    private string? _currentFilePath;
    private string? _lastOutputPath;
    private TelegramAuthService? _auth;

    private const string HardcodedBotToken = "YOUR_TELEGRAM_BOT_TOKEN";

    public MainWindow()
    {
        InitializeComponent();
        Loaded += MainWindow_Loaded;

        try
        {
            string iconPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "app.ico");
            if (!File.Exists(iconPath))
            {
                iconPath = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "app.ico"));
            }
            if (File.Exists(iconPath))
            {
                Icon = new System.Windows.Media.Imaging.BitmapImage(new Uri(iconPath, UriKind.Absolute));
            }
        }
        catch { }
    }

    private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        try
        {
            await MainWebView.EnsureCoreWebView2Async(null);

            MainWebView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
            MainWebView.CoreWebView2.Settings.AreDevToolsEnabled = false;
            MainWebView.CoreWebView2.Settings.IsSwipeNavigationEnabled = false;
            // Drops on the browser control are disabled so files reach the window's drag handlers
            // instead of the page navigating to them.
            MainWebView.AllowDrop = false;
            AllowDrop = true;

            MainWebView.CoreWebView2.WebMessageReceived += CoreWebView2_WebMessageReceived;

            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            string uiPath = Path.Combine(baseDir, "UI", "index.html");
            
            if (!File.Exists(uiPath))
            {
                uiPath = Path.GetFullPath(Path.Combine(baseDir, "..", "..", "..", "UI", "index.html"));
            }

            if (File.Exists(uiPath))
            {
                MainWebView.CoreWebView2.Navigate(uiPath);
            }
            else
            {
                MessageBox.Show("UI file not found:\n" + uiPath, "Startup Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Wait for page to load, then init auth
            MainWebView.CoreWebView2.NavigationCompleted += (_, _) =>
            {
                InitializeAuth();
            };
        }
        catch (Exception ex)
        {
            MessageBox.Show($"WebView2の初期化に失敗:\n{ex.Message}", "WebView2 Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    // ==================== AUTH ====================

    private async void InitializeAuth()
    {
        // A reload of the page starts this again, so the service it replaces stops polling.
        _auth?.Dispose();
        _auth = new TelegramAuthService();

        // Service events may be raised off the UI thread, so each is marshalled through the
        // dispatcher before touching the page.
        _auth.OnAuthenticated += user =>
        {
            Dispatcher.Invoke(() => OnAuthSuccess(user));
        };

        _auth.OnStatusUpdate += msg =>
        {
            Dispatcher.Invoke(() => SendWebMessage(new { type = "auth_status", message = msg }));
        };

        _auth.OnError += err =>
        {
            Dispatcher.Invoke(() => SendWebMessage(new { type = "auth_error", message = err }));
        };

        // === HARDCODED TOKEN SETUP ===
        if (!_auth.TryLoadConfig())
        {
            // 設定が読み込めない場合、埋め込み Token を使用
            bool success = await _auth.SaveConfigAsync(HardcodedBotToken, null);
            if (!success)
            {
                // 失敗時はUIにエラーを通知
                SendWebMessage(new { type = "auth_error", message = "Bot APIへの接続に失敗しました。インターネット接続を確認してください。" });
                return;
            }
        }

        // Check for previously saved auth
        if (_auth.TryLoadSavedAuth() && _auth.AuthenticatedUser != null)
        {
            OnAuthSuccess(_auth.AuthenticatedUser);
        }
        else
        {
            ShowAuthScreen();
        }
    }

    private void ShowAuthScreen()
    {
        if (_auth == null) return;
        var token = _auth.GenerateSessionToken();
        var deepLink = _auth.GetDeepLink();
        var botUsername = _auth.Config?.BotUsername ?? "";

        SendWebMessage(new { type = "show_auth", token, deepLink, botUsername });
        // Polling starts only after the link is posted and is stopped again in OnAuthSuccess.
        _auth.StartPolling();
    }

    private void OnAuthSuccess(TelegramUser user)
    {
        _auth?.StopPolling();
        SendWebMessage(new
        {
            type = "auth_success",
            username = user.DisplayName,
            rank = user.Username ?? "",
            id = user.Id,
        });
    }

    // ==================== WEBVIEW MESSAGES ====================

    private void CoreWebView2_WebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        try
        {
            var node = System.Text.Json.Nodes.JsonNode.Parse(e.WebMessageAsJson);
            if (node == null) return;

            // A missing or unknown type matches no case and is ignored.
            var type = node["type"]?.GetValue<string>();

            switch (type)
            {
                case "save_config":
                    HandleSaveConfig(node);
                    break;

                case "retry_auth":
                    ShowAuthScreen();
                    break;

                case "logout":
                    HandleLogout();
                    break;

                case "select_file":
                    OpenFileDialogSelect();
                    break;

                case "execute_method":
                    var path = node["filePath"]?.GetValue<string>();
                    // Missing fields fall back to multiplier 10 and content type "anime"; an empty
                    // path runs nothing.
                    int multi = node["multiplier"]?.GetValue<int>() ?? 10;
                    string cType = node["contentType"]?.GetValue<string>() ?? "anime";
                    if (!string.IsNullOrEmpty(path))
                        ExecuteMethod(path, multi, cType);
                    break;

                case "open_folder":
                    // A path sent by the page wins over the last output, and Explorer opens only
                    // if that file exists.
                    string outP = node["path"]?.GetValue<string>() ?? _lastOutputPath ?? "";
                    if (!string.IsNullOrEmpty(outP) && File.Exists(outP))
                        System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + outP + "\"");
                    break;

                case "open_tiktok":
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = "https://www.tiktok.com/upload?lang=en", UseShellExecute = true });
                    break;
            }
        }
        catch (Exception ex)
        {
            SendWebMessage(new { type = "error", message = ex.Message });
        }
    }

    private async void HandleSaveConfig(System.Text.Json.Nodes.JsonNode node)
    {
        var token = node["botToken"]?.GetValue<string>();

        if (string.IsNullOrWhiteSpace(token))
        {
            SendWebMessage(new { type = "setup_error", message = "Bot tokenを入力してください。" });
            return;
        }

        var ids = node["allowedIds"]?.GetValue<string>();
        long[]? allowedIds = null;
        if (!string.IsNullOrWhiteSpace(ids))
        {
            // Ids are comma separated; entries that are not whole numbers are dropped, and if none
            // parse the list stays null.
            var parts = ids.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            var parsed = new List<long>();
            foreach (var p in parts)
            {
                if (long.TryParse(p, out var id)) parsed.Add(id);
            }
            if (parsed.Count > 0) allowedIds = parsed.ToArray();
        }

        SendWebMessage(new { type = "setup_saving" });

        var success = await _auth!.SaveConfigAsync(token, allowedIds);
        if (!success)
            return;

        // Now show auth screen
        ShowAuthScreen();
    }

    private void HandleLogout()
    {
        _auth?.Logout();
        ShowAuthScreen();
    }

    // ==================== FILE HANDLERS ====================

    private void OpenFileDialogSelect()
    {
        var dlg = new OpenFileDialog
        {
            Title = "Select Source Video for SOLDEDEX METHOD",
            Filter = "MP4 Video (*.mp4)|*.mp4|All Files (*.*)|*.*",
            Multiselect = false
        };

        if (dlg.ShowDialog(this) == true)
        {
            LoadVideoFile(dlg.FileName);
        }
    }

    private void LoadVideoFile(string path)
    {
        try
        {
            var info = new FileInfo(path);
            if (!info.Exists) return;

            _currentFilePath = info.FullName;

            // The whole file is read into memory because the box search works on a byte array from
            // offset 0.
            byte[] bytes = File.ReadAllBytes(info.FullName);
            var (moovPos, moovSize, _) = Mp4Parser.FindBox(bytes, "moov", 0);

        // These defaults are shown when any box is missing; zero frames is reported as "Unknown"
        // and zero duration as 00:00.
        double frameRate = 60.0;
        int originalFrames = 0;
        double durationSeconds = 0.0;

        if (moovPos.HasValue && moovSize.HasValue)
        {
            // The "vide" handler type picks the video track rather than audio or other tracks.
            byte[] videoHandler = System.Text.Encoding.Latin1.GetBytes("vide");
            var (trakPos, trakSize, _) = Mp4Parser.FindTrackByHandler(bytes, moovPos.Value, (int)moovSize.Value, videoHandler);

            if (trakPos.HasValue && trakSize.HasValue)
            {
                // The 8 skips the trak header (size and type) so the search starts at its
                // children; trakEnd is the exclusive end of the box.
                int trakStart = trakPos.Value + 8;
                int trakEnd = trakPos.Value + (int)trakSize.Value;

                // The stbl box, whose children hold stsz and stts.
                var (stblPos, stblSize, _) = Mp4Parser.FindBoxPath(
                    bytes, new[] { "mdia", "minf", "stbl" }, trakStart, trakEnd);

                if (stblPos.HasValue && stblSize.HasValue)
                {
                    int stblStart = stblPos.Value + 8;
                    int stblEnd = stblPos.Value + (int)stblSize.Value;

                    var (stszPos, _, _) = Mp4Parser.FindBox(bytes, "stsz", stblStart, stblEnd);
                    var (sttsPos, _, _) = Mp4Parser.FindBox(bytes, "stts", stblStart, stblEnd);

                    if (stszPos.HasValue)
                    {
                        // Each stsz entry is one sample, so the entry count is taken as the frame
                        // count.
                        originalFrames = Mp4Parser.ParseStsz(bytes, stszPos.Value).Count;
                    }

                    if (sttsPos.HasValue)
                    {
                        var stts = Mp4Parser.ParseStts(bytes, sttsPos.Value);
                        if (stts.Count > 0)
                        {
                            var (mdhdPos, _, _) = Mp4Parser.FindBoxPath(
                                bytes, new[] { "mdia", "mdhd" }, trakStart, trakEnd);
                            if (mdhdPos.HasValue)
                            {
                                // Offsets assume the version 0 mdhd layout: 8-byte box header, 4
                                // bytes version/flags, 4 creation, 4 modification, then the 32-bit
                                // timescale at 20 and the duration at 24.
                                uint timescale = Mp4Parser.ReadU32(bytes, mdhdPos.Value + 20);
                                uint durationTicks = Mp4Parser.ReadU32(bytes, mdhdPos.Value + 24);
                                // Duration is ticks over timescale, e.g. 2,700,000 ticks at 90,000
                                // per second gives 30 s.
                                durationSeconds = (double)durationTicks / timescale;
                                // Frame rate comes from the first stts run's sample delta only,
                                // e.g. timescale 90,000 with delta 1,500 gives 60 fps.
                                frameRate = (double)timescale / stts[0].delta;
                            }
                        }
                    }
                }
            }
        }

            TimeSpan ts = TimeSpan.FromSeconds(durationSeconds);
            // Hours appear only from one hour up, so 75 s shows as "01:15".
            string durStr = ts.TotalHours >= 1.0 ? ts.ToString(@"hh\:mm\:ss") : ts.ToString(@"mm\:ss");

            var metadata = new
            {
                name = info.Name,
                size = $"{info.Length / (1024.0 * 1024.0):F2} MB",
                duration = durStr,
                frameRate = $"{frameRate:F2} FPS",
                originalFrames = originalFrames > 0 ? $"{originalFrames:N0}" : "Unknown",
                fullPath = info.FullName
            };

            SendWebMessage(new { type = "file_selected", data = metadata });
        }
        catch (Exception ex)
        {
            SendWebMessage(new { type = "error", message = "ファイルの読み込みに失敗: " + ex.Message });
        }
    }

    private void ExecuteMethod(string inputPath, int multiplier, string contentType)
    {
        Task.Run(() =>
        {
            try
            {
                string dir = Path.GetDirectoryName(inputPath) ?? "";
                string fileName = Path.GetFileNameWithoutExtension(inputPath);
                // Output goes beside the input with a fixed suffix, so repeated runs target the
                // same file name.
                string outputPath = Path.Combine(dir, fileName + "_soldedex_master.mp4");
                _lastOutputPath = outputPath;

                string licenseKey = "YOUR_LICENSE_KEY";

                // The progress callback runs on the worker thread, so every update is dispatched
                // to the UI thread.
                var stats = SoldedexEngine.Transform(inputPath, outputPath, multiplier, licenseKey, true, (statusText, fraction) =>
                {
                    Dispatcher.Invoke(() => SendWebMessage(new { type = "progress", status = statusText, fraction }));
                });

                Dispatcher.Invoke(() =>
                {
                    SendWebMessage(new
                    {
                        type = "complete",
                        data = new
                        {
                            input = stats.InputPath,
                            output = stats.OutputPath,
                            inputSize = stats.InputSize,
                            outputSize = stats.OutputSize,
                            deltaSize = stats.SizeDelta,
                            originalFrames = stats.OriginalFrames,
                            declaredFrames = stats.DeclaredFrames,
                            ghostFrames = stats.GhostFrames,
                            multiplier = stats.Multiplier,
                            fps = stats.Fps,
                            duration = stats.DurationSeconds,
                            qualityPassed = stats.QualityGuardPassed,
                            details = stats.Details
                        }
                    });
                });
            }
            catch (Exception ex)
            {
                Dispatcher.Invoke(() => SendWebMessage(new { type = "error", message = ex.Message }));
            }
        });
    }

    private void SendWebMessage(object obj)
    {
        // Messages sent before the browser core exists are dropped, not queued.
        if (MainWebView?.CoreWebView2 != null)
        {
            string json = JsonSerializer.Serialize(obj);
            MainWebView.CoreWebView2.PostWebMessageAsJson(json);
        }
    }

    private void Window_DragOver(object sender, DragEventArgs e)
    {
        if (e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            var files = e.Data.GetData(DataFormats.FileDrop) as string[];
            // Only the first dropped file is checked, and only its extension, case-insensitively.
            if (files != null && files.Length > 0 && Path.GetExtension(files[0]).Equals(".mp4", StringComparison.OrdinalIgnoreCase))
            {
                e.Effects = DragDropEffects.Copy;
                e.Handled = true;
                SendWebMessage(new { type = "dragover_start" });
                return;
            }
        }
        e.Effects = DragDropEffects.None;
        e.Handled = true;
    }

    private void Window_DragLeave(object sender, DragEventArgs e)
    {
        SendWebMessage(new { type = "dragover_end" });
    }

    private void Window_Drop(object sender, DragEventArgs e)
    {
        SendWebMessage(new { type = "dragover_end" });
        // Drops are ignored until a user is authenticated; the highlight is cleared first either
        // way.
        if (_auth?.IsAuthenticated != true) return;
        
        if (e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            var files = e.Data.GetData(DataFormats.FileDrop) as string[];
            if (files != null && files.Length > 0)
            {
                var f = files[0];
                if (Path.GetExtension(f).Equals(".mp4", StringComparison.OrdinalIgnoreCase))
                {
                    LoadVideoFile(f);
                    e.Handled = true;
                }
            }
        }
    }
}
