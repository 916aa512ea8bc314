/*
 * Code-behind for the main window, which takes the user from login through loading the account and
 * nodes to connecting through the core, and also runs settings, the support page, the tray icon
 * and self-update. At startup it loads settings, asks once for telemetry consent, resolves the API
 * base and restores a saved session. Password login and email-code login both end in
 * LoadAccountAndNodesAsync, which fetches the subscription, parses nodes and starts a background
 * delay-probe pass. The running core is tagged with a hash of the subscription text and the
 * routing mode. Probing, connecting and mode changes reuse the core when that tag matches and
 * restart it otherwise. The _busy flag, changed only through SetBusy, gates most handlers, and
 * node probes are cancelled and awaited before connecting.
 */
using Microsoft.Web.WebView2.Core;
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Wpf.Ui.Appearance;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Clipboard = System.Windows.Clipboard;
using Color = System.Windows.Media.Color;
using Cursors = System.Windows.Input.Cursors;
using Image = System.Windows.Controls.Image;
using MessageBox = System.Windows.MessageBox;
using Point = System.Windows.Point;

namespace ObreVan;

public partial class MainWindow
{
    private readonly SettingsStore _settings = new();
    private readonly RemoteConfigService _remote = new();
    private readonly XBoardClient _xboard = new();
    private readonly SubscriptionService _subscription = new();
    private readonly CoreManager _core = new();
    private readonly DornenoUpdateService _updateService = new();
    private readonly QualityTelemetry _quality = new();
    /// <summary>
    /// One timer drives both the login-code cooldown and the password-reset cooldown, one tick per
    /// second; the constructor's Tick handler counts both down.
    /// </summary>
    private readonly DispatcherTimer _emailCodeTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Empty until the remote config answers; every network action re-fetches it lazily when it is
    /// still blank.
    /// </summary>
    private string _apiBase = "";
    /// <summary>
    /// Auth data returned by login or restored from settings; LoadAccountAndNodesAsync refuses to
    /// run while it is blank.
    /// </summary>
    private string _authData = "";
    private AccountInfo? _account;
    /// <summary>
    /// Raw subscription text; it feeds both node parsing and DesiredCoreKey, so any change to it
    /// forces a core restart.
    /// </summary>
    private string _subscriptionYaml = "";
    private List<NodeInfo> _nodes = new();
    /// <summary>
    /// Read by nearly every handler to refuse overlapping operations; set only through SetBusy so
    /// button states stay in step.
    /// </summary>
    private bool _busy;
    private bool _emailCodeMode;
    private bool _recoveryMode;
    /// <summary>
    /// Seconds left before the reset code can be sent again; zero means the send button is allowed.
    /// </summary>
    private int _recoveryCooldown;
    private int _emailCodeCooldown;
    /// <summary>
    /// Last seen network type, swapped atomically in NetworkAddressChanged so only real transitions
    /// are reported.
    /// </summary>
    private string _lastNetworkType = "UNKNOWN";
    private bool _updatePromptOpen;
    /// <summary>
    /// False while code sets QualityCheck.IsChecked, so QualityCheck_Changed does not treat that as
    /// a user toggle.
    /// </summary>
    private bool _qualityUiReady;
    /// <summary>
    /// Cancels the current probe pass; AutoTestAllNodesAsync replaces it on each pass and clears it
    /// when its own pass ends.
    /// </summary>
    private System.Threading.CancellationTokenSource? _nodeTestCts;
    /// <summary>
    /// The latest probe pass, awaited by StopNodeTestsAsync and TestButton_Click; it starts as a
    /// completed task so awaiting it before any pass returns at once.
    /// </summary>
    private Task _nodeTestTask = Task.CompletedTask;
    /// <summary>
    /// DesiredCoreKey value for the config the core was last started with; it is blanked whenever
    /// the core is stopped, so an empty key never matches.
    /// </summary>
    private string _runningCoreKey = "";
    /// <summary>
    /// Set once the WebView2 core and its event handlers exist, so the handlers are attached only
    /// once.
    /// </summary>
    private bool _supportInitialized;
    private System.Windows.Forms.NotifyIcon? _tray;

    public MainWindow()
    {
        InitializeComponent();
        ApplicationThemeManager.Apply(this);
        // Both cooldowns are floored at zero and the timer stops only when both reach zero. For
        // example, with the email cooldown at 60 and the recovery cooldown at 0, the timer stops
        // after the 60th tick.
        _emailCodeTimer.Tick += (_, _) =>
        {
            _emailCodeCooldown = Math.Max(0, _emailCodeCooldown - 1);
            _recoveryCooldown = Math.Max(0, _recoveryCooldown - 1);
            UpdateEmailCodeButton();
            UpdateRecoverySendButton();
            if (_emailCodeCooldown == 0 && _recoveryCooldown == 0)
            {
                _emailCodeTimer.Stop();
            }
        };
    }

    /// <summary>
    /// Startup sequence. Settings must load before any control is filled from them. The API base is
    /// resolved before a saved session is restored. Any failure not handled inside lands in the
    /// outer catch and is shown on the login panel.
    /// </summary>
    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // Runs outside the try so window sizing happens even if later initialization throws; the
        // method catches its own errors.
        FitInitialWindowToScreen();
        try
        {
            AppPaths.Ensure();
            LoadLogo();
            SetupTray();
            _settings.Load();
            ApplyRoutingModeUi();
            EmailBox.Text = _settings.Current.Email;
            RememberCredentialsCheck.IsChecked = _settings.Current.RememberCredentials;
            PasswordBox.Password = _settings.GetRememberedPassword();
            MinimizeTrayCheck.IsChecked = _settings.Current.MinimizeToTray;
            StartupCheck.IsChecked = _settings.Current.StartWithWindows;
            // The guard flag is dropped around the assignment so the Changed handler does not call
            // SetEnabled or fire an event for a value that came from storage.
            _qualityUiReady = false;
            QualityCheck.IsChecked = _quality.IsEnabled;
            _qualityUiReady = true;
            _lastNetworkType = _quality.CurrentNetworkType();
            NetworkChange.NetworkAddressChanged += NetworkAddressChanged;
            // The consent prompt appears only until an answer is stored; both answers are stored,
            // and events are fired only after Yes.
            if (!_quality.ConsentAnswered)
            {
                bool enabled = MessageBox.Show(
                    "是否允许 DorneNo 匿名记录连接成功/失败、连接耗时、网络变化、崩溃和更新结果？\n\n不会记录访问的网站、域名、账号密码、邮箱、订阅 Token、订阅 UUID 或 VPN 流量内容。以后可以在“设置”里随时关闭。",
                    "帮助改进 DorneNo",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Information,
                    MessageBoxResult.Yes) == MessageBoxResult.Yes;
                _quality.SetConsent(enabled);
                _qualityUiReady = false;
                QualityCheck.IsChecked = enabled;
                _qualityUiReady = true;
                if (enabled)
                {
                    _quality.Fire("telemetry_enabled");
                    _quality.Fire("app_start");
                }
            }
            _apiBase = await _remote.GetApiBaseAsync();
            // Fire-and-forget: the update check runs alongside the session restore, and
            // CheckForUpdatesAsync catches its own errors.
            _ = CheckForUpdatesAsync(false);

            // A stored session skips the login form and goes straight to the main panel while the
            // account reloads.
            string auth = _settings.GetAuth();
            if (!string.IsNullOrWhiteSpace(auth))
            {
                LoginPanel.Visibility = Visibility.Collapsed;
                MainPanel.Visibility = Visibility.Visible;
                _authData = auth;
                StatusText.Text = "正在恢复登录并刷新节点…";
                try
                {
                    await LoadAccountAndNodesAsync();
                }
                catch (XBoardAuthException ex)
                {
                    Log.Write("restore session auth failed: " + ex);
                    _quality.Fire("session_restore_failure", null, _quality.CurrentNetworkType(), extra: new Dictionary<string, string> { ["stage"] = "startup" }, error: "AuthExpired");
                    _settings.ClearAuth();
                    MainPanel.Visibility = Visibility.Collapsed;
                    LoginPanel.Visibility = Visibility.Visible;
                    LoginStatusText.Text = "登录状态已失效，请重新登录";
                }
                catch (Exception ex)
                {
                    Log.Write("restore session network failed: " + ex);
                    _quality.Fire("session_restore_failure", null, _quality.CurrentNetworkType(), extra: new Dictionary<string, string> { ["stage"] = "startup_network" }, error: ex.GetType().Name);
                    MainPanel.Visibility = Visibility.Visible;
                    LoginPanel.Visibility = Visibility.Collapsed;
                    StatusText.Text = "网络暂时没有响应，登录状态已保留。请点“刷新”重试。";
                }
            }
        }
        catch (Exception ex)
        {
            Log.Write("startup: " + ex);
            LoginStatusText.Text = "启动初始化失败：" + ex.Message;
        }
    }

    /// <summary>
    /// Shrinks and centres the window so it fits the monitor's working area, which is reported in
    /// device pixels and is converted to WPF units by dividing by the DPI scale. For example, a
    /// 1920x1040 working area at scale 1.5 is 1280x693.3 units, giving limits of 1256x669.3. A
    /// 1400x800 window becomes 1256x669.3, with Left = (1280 - 1256) / 2 = 12.
    /// </summary>
    private void FitInitialWindowToScreen()
    {
        try
        {
            // A maximized or minimized window keeps its state-managed size.
            if (WindowState != WindowState.Normal)
                return;
            var screen = System.Windows.Forms.Screen.FromHandle(new WindowInteropHelper(this).Handle)
                .WorkingArea;
            DpiScale dpi = VisualTreeHelper.GetDpi(this);
            // A zero scale would divide by zero, so it falls back to 1.
            double dpiX = dpi.DpiScaleX > 0 ? dpi.DpiScaleX : 1;
            double dpiY = dpi.DpiScaleY > 0 ? dpi.DpiScaleY : 1;
            // The 24-unit margin keeps the window off the screen edges; Math.Max keeps each limit
            // at 1 or more on a tiny working area.
            double maxWidth = Math.Max(1, screen.Width / dpiX - 24);
            double maxHeight = Math.Max(1, screen.Height / dpiY - 24);
            // The minimums are lowered before the size, because WPF keeps the rendered size at or
            // above MinWidth and MinHeight and would otherwise hold the window larger than the
            // screen.
            MinWidth = Math.Min(MinWidth, maxWidth);
            MinHeight = Math.Min(MinHeight, maxHeight);
            Width = Math.Min(Width, maxWidth);
            Height = Math.Min(Height, maxHeight);
            Left = screen.Left / dpiX + (screen.Width / dpiX - Width) / 2;
            Top = screen.Top / dpiY + (screen.Height / dpiY - Height) / 2;
        }
        catch (Exception ex)
        {
            Log.Write("initial window sizing: " + ex.GetType().Name);
        }
    }

    /// <summary>
    /// Uses config/logo.png under AppPaths.Base when it exists, for both the header image and the
    /// window icon; otherwise it uses the drawn fallback icon. Errors are only logged.
    /// </summary>
    private void LoadLogo()
    {
        try
        {
            string logo = Path.Combine(AppPaths.Base, "config", "logo.png");
            if (File.Exists(logo))
            {
                var img = new BitmapImage();
                img.BeginInit();
                // OnLoad reads the whole file at EndInit, so the bitmap does not depend on the
                // file after loading.
                img.CacheOption = BitmapCacheOption.OnLoad;
                img.UriSource = new Uri(logo, UriKind.Absolute);
                img.EndInit();
                MainLogo.Source = img;
                Icon = img;
            }
            else
            {
                // The fallback Icon is disposed at the end of this block once the BitmapSource has
                // been built from its handle.
                using var fallback = CreateFallbackIcon();
                var source = Imaging.CreateBitmapSourceFromHIcon(
                    fallback.Handle,
                    Int32Rect.Empty,
                    BitmapSizeOptions.FromWidthAndHeight(64, 64));
                // Freezing makes the source read-only and lets it be shared as both the image
                // source and the window Icon.
                source.Freeze();
                MainLogo.Source = source;
                Icon = source;
            }
        }
        catch (Exception ex)
        {
            Log.Write("logo: " + ex.Message);
        }
    }

    /// <summary>
    /// Draws a 64x64 icon from shapes laid out on a 108-unit grid. The scale transform maps that
    /// grid to pixels, so 108 units become 64 pixels at a factor of about 0.593. The background is
    /// a rounded square built from four 26-unit corner arcs, and two closed four-segment Bezier
    /// shapes are filled on top.
    /// </summary>
    private static System.Drawing.Icon CreateFallbackIcon()
    {
        using var bitmap = new Bitmap(64, 64, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using var g = System.Drawing.Graphics.FromImage(bitmap);
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.Clear(System.Drawing.Color.Transparent);
        g.ScaleTransform(64f / 108f, 64f / 108f);

        using var cream = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(234, 244, 255));
        using var blue = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(47, 125, 255));
        using var background = new System.Drawing.Drawing2D.GraphicsPath();
        background.AddArc(4, 4, 26, 26, 180f, 90f);
        background.AddArc(78, 4, 26, 26, 270f, 90f);
        background.AddArc(78, 78, 26, 26, 0f, 90f);
        background.AddArc(4, 78, 26, 26, 90f, 90f);
        // CloseFigure joins the arcs with straight edges, which completes the rounded square.
        background.CloseFigure();
        g.FillPath(cream, background);

        using var upperFish = new System.Drawing.Drawing2D.GraphicsPath();
        upperFish.StartFigure();
        upperFish.AddBezier(25, 38, 40, 23, 56, 20, 76, 25);
        upperFish.AddBezier(76, 25, 66, 30, 60, 35, 54, 42);
        upperFish.AddBezier(54, 42, 45, 52, 36, 56, 21, 55);
        upperFish.AddBezier(21, 55, 21, 48, 23, 43, 25, 38);
        upperFish.CloseFigure();

        using var lowerFish = new System.Drawing.Drawing2D.GraphicsPath();
        lowerFish.StartFigure();
        lowerFish.AddBezier(40, 61, 52, 48, 65, 44, 85, 46);
        lowerFish.AddBezier(85, 46, 77, 50, 71, 55, 65, 62);
        lowerFish.AddBezier(65, 62, 56, 72, 46, 77, 30, 75);
        lowerFish.AddBezier(30, 75, 32, 70, 35, 65, 40, 61);
        lowerFish.CloseFigure();
        g.FillPath(blue, upperFish);
        g.FillPath(blue, lowerFish);

        // A clone is returned because the source bitmap is disposed when the method exits; the
        // clone owns a copy, so the handle from GetHicon is destroyed here.
        IntPtr hicon = bitmap.GetHicon();
        try { return (System.Drawing.Icon)System.Drawing.Icon.FromHandle(hicon).Clone(); }
        finally { DestroyIcon(hicon); }
    }

    /// <summary>
    /// Releases an icon handle created by Bitmap.GetHicon; CreateFallbackIcon calls it after
    /// cloning the icon.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(IntPtr handle);

    /// <summary>
    /// Creates the notification-area icon and its menu. Menu and double-click events arrive from
    /// WinForms, so each one is marshalled onto the WPF dispatcher before touching the window.
    /// Failures are logged and leave _tray null, which later code checks for.
    /// </summary>
    private void SetupTray()
    {
        try
        {
            var menu = new System.Windows.Forms.ContextMenuStrip();
            menu.Items.Add("打开 Dorneno.NET", null, (_, _) => Dispatcher.Invoke(ShowFromTray));
            // Disconnecting from the tray is skipped while another operation is busy, matching the
            // in-window buttons.
            menu.Items.Add("断开连接", null, (_, _) => Dispatcher.Invoke(async () => { if (!_busy) await DisconnectAsync(); }));
            menu.Items.Add("退出", null, (_, _) => Dispatcher.Invoke(Close));
            System.Drawing.Icon? trayIcon = null;
            try
            {
                string logo = Path.Combine(AppPaths.Base, "config", "logo.png");
                if (File.Exists(logo))
                {
                    using var bitmap = new System.Drawing.Bitmap(logo);
                    trayIcon = System.Drawing.Icon.FromHandle(bitmap.GetHicon());
                }
            }
            catch
            {
                // Fall back to a non-null default icon when the optional logo is unavailable.
            }
            // Covers both a missing logo file and a logo that failed to load in the empty catch
            // above.
            trayIcon ??= CreateFallbackIcon();
            _tray = new System.Windows.Forms.NotifyIcon
            {
                Text = "Dorneno.NET",
                Visible = true,
                Icon = trayIcon,
                ContextMenuStrip = menu
            };
            _tray.DoubleClick += (_, _) => Dispatcher.Invoke(ShowFromTray);
        }
        catch (Exception ex)
        {
            Log.Write("tray: " + ex.Message);
        }
    }

    /// <summary>
    /// Reverses Window_StateChanged: Show undoes Hide, and the state is reset from Minimized.
    /// </summary>
    private void ShowFromTray()
    {
        Show();
        WindowState = WindowState.Normal;
        Activate();
    }

    /// <summary>
    /// Switches between password and email-code login. Ignored while busy so fields do not change
    /// under a running login. The code box and status are cleared on every switch.
    /// </summary>
    private void ToggleEmailCodeLoginButton_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        _emailCodeMode = !_emailCodeMode;
        PasswordLoginFields.Visibility = _emailCodeMode ? Visibility.Collapsed : Visibility.Visible;
        EmailCodeFields.Visibility = _emailCodeMode ? Visibility.Visible : Visibility.Collapsed;
        ToggleEmailCodeLoginButton.Content = _emailCodeMode ? "返回密码登录" : "使用邮箱验证码登录";
        ForgotPasswordButton.Visibility = _emailCodeMode ? Visibility.Collapsed : Visibility.Visible;
        EmailCodeBox.Clear();
        LoginStatusText.Text = "";
        UpdateEmailCodeButton();
    }

    /// <summary>
    /// Shows the reset form by hiding both login field groups, the login button, the toggle and the
    /// forgot link. On exit, visibility is rebuilt from _emailCodeMode so the user returns to the
    /// login style they left. Recovery inputs are cleared only on exit, so a code typed before a
    /// resend survives.
    /// </summary>
    private void SetRecoveryMode(bool active)
    {
        _recoveryMode = active;
        PasswordLoginFields.Visibility = active || _emailCodeMode
            ? Visibility.Collapsed : Visibility.Visible;
        EmailCodeFields.Visibility = active || !_emailCodeMode
            ? Visibility.Collapsed : Visibility.Visible;
        PasswordRecoveryFields.Visibility = active
            ? Visibility.Visible : Visibility.Collapsed;
        LoginButton.Visibility = active ? Visibility.Collapsed : Visibility.Visible;
        ToggleEmailCodeLoginButton.Visibility = active
            ? Visibility.Collapsed : Visibility.Visible;
        ForgotPasswordButton.Visibility = active || _emailCodeMode
            ? Visibility.Collapsed : Visibility.Visible;
        if (!active)
        {
            RecoveryCodeBox.Clear();
            RecoveryPasswordBox.Clear();
            RecoveryConfirmBox.Clear();
        }
        LoginStatusText.Text = "";
        UpdateRecoverySendButton();
    }

    private void ForgotPasswordButton_Click(object sender, RoutedEventArgs e)
    {
        if (!_busy) SetRecoveryMode(true);
    }

    private void RecoveryBackButton_Click(object sender, RoutedEventArgs e)
    {
        if (!_busy) SetRecoveryMode(false);
    }

    /// <summary>
    /// While cooling down, the button is disabled and shows the remaining seconds; the timer Tick
    /// calls this once a second.
    /// </summary>
    private void UpdateRecoverySendButton()
    {
        RecoverySendButton.IsEnabled = !_busy && _recoveryCooldown == 0;
        RecoverySendButton.Content = _recoveryCooldown > 0
            ? _recoveryCooldown + " 秒" : "发送验证码";
    }

    /// <summary>
    /// Sends a reset code for the email typed on the login form. Validation is only an '@' check
    /// and a 254-character cap. The 60-second cooldown starts only after the server call succeeds,
    /// so a failed send can be retried at once.
    /// </summary>
    private async void RecoverySendButton_Click(object sender, RoutedEventArgs e)
    {
        if (_busy || _recoveryCooldown > 0) return;
        string email = EmailBox.Text.Trim();
        if (!email.Contains('@') || email.Length > 254)
        {
            LoginStatusText.Text = "请先填写正确的邮箱地址";
            return;
        }
        try
        {
            SetBusy(true, "正在发送找回密码验证码…");
            // The startup fetch may have failed or not finished yet, so the base is resolved again
            // here when still blank.
            if (string.IsNullOrWhiteSpace(_apiBase))
                _apiBase = await _remote.GetApiBaseAsync();
            await _xboard.SendPasswordResetCodeAsync(_apiBase, email);
            _recoveryCooldown = 60;
            // Starting a timer that is already running keeps it going, so this is harmless when
            // the other cooldown is counting too.
            _emailCodeTimer.Start();
            LoginStatusText.Text = "验证码已发送，请在 5 分钟内使用";
        }
        catch (Exception ex)
        {
            Log.Write("password reset send failed: " + ex.GetType().Name);
            LoginStatusText.Text = ex.Message;
        }
        finally
        {
            SetBusy(false);
            UpdateRecoverySendButton();
        }
    }

    /// <summary>
    /// Submits a password reset. Inputs are checked in order: email format, a code of exactly six
    /// ASCII digits, a new password of at least 8 characters, and a matching confirmation. The
    /// first failure sets the message.
    /// </summary>
    private async void RecoverySubmitButton_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        string email = EmailBox.Text.Trim();
        string code = RecoveryCodeBox.Text.Trim();
        string password = RecoveryPasswordBox.Password;
        if (!email.Contains('@') || email.Length > 254 || !Regex.IsMatch(code, "^[0-9]{6}$"))
        {
            LoginStatusText.Text = "请输入邮箱和 6 位验证码";
            return;
        }
        if (password.Length < 8)
        {
            LoginStatusText.Text = "新密码至少需要 8 位";
            return;
        }
        if (password != RecoveryConfirmBox.Password)
        {
            LoginStatusText.Text = "两次新密码输入不一致";
            return;
        }
        try
        {
            SetBusy(true, "正在重置密码…");
            if (string.IsNullOrWhiteSpace(_apiBase))
                _apiBase = await _remote.GetApiBaseAsync();
            await _xboard.ResetPasswordAsync(_apiBase, email, code, password);
            // After a reset the stored password is no longer valid, so the email is kept but the
            // remembered password is cleared and remembering is turned off.
            _settings.Current.Email = email;
            _settings.SetRememberedCredentials(email, "", false);
            RememberCredentialsCheck.IsChecked = false;
            PasswordBox.Clear();
            SetRecoveryMode(false);
            LoginStatusText.Text = "密码修改成功，请输入新密码登录";
        }
        catch (Exception ex)
        {
            Log.Write("password reset failed: " + ex.GetType().Name);
            LoginStatusText.Text = ex.Message;
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Same pattern as UpdateRecoverySendButton, for the login-code cooldown.
    /// </summary>
    private void UpdateEmailCodeButton()
    {
        EmailCodeSendButton.IsEnabled = !_busy && _emailCodeCooldown == 0;
        EmailCodeSendButton.Content = _emailCodeCooldown > 0
            ? _emailCodeCooldown + " 秒" : "发送验证码";
    }

    /// <summary>
    /// Requests a login code, then starts a 60-second cooldown shared with the same timer as
    /// password reset.
    /// </summary>
    private async void EmailCodeSendButton_Click(object sender, RoutedEventArgs e)
    {
        if (_busy || _emailCodeCooldown > 0) return;
        string email = EmailBox.Text.Trim();
        if (!email.Contains('@') || email.Length > 254)
        {
            LoginStatusText.Text = "请输入正确的邮箱";
            return;
        }
        try
        {
            SetBusy(true, "正在发送验证码…");
            if (string.IsNullOrWhiteSpace(_apiBase))
                _apiBase = await _remote.GetApiBaseAsync();
            await _xboard.SendLoginCodeAsync(_apiBase, email);
            _emailCodeCooldown = 60;
            _emailCodeTimer.Start();
            LoginStatusText.Text = "如果邮箱已注册，验证码已发送，请在 5 分钟内使用";
        }
        catch (Exception ex)
        {
            Log.Write("email code send failed: " + ex.GetType().Name);
            LoginStatusText.Text = ex.Message;
        }
        finally
        {
            SetBusy(false);
            UpdateEmailCodeButton();
        }
    }

    /// <summary>
    /// Logs in with either a password or a six-digit email code, depending on _emailCodeMode. Only
    /// the field for the active mode is required, so a leftover password does not matter in code
    /// mode.
    /// </summary>
    private async void LoginButton_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        var email = EmailBox.Text.Trim();
        var password = PasswordBox.Password;
        var code = EmailCodeBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(email) ||
            (_emailCodeMode
                ? !Regex.IsMatch(code, "^[0-9]{6}$")
                : string.IsNullOrWhiteSpace(password)))
        {
            LoginStatusText.Text = _emailCodeMode ? "请输入邮箱和 6 位验证码" : "请输入账号和密码";
            return;
        }

        try
        {
            SetBusy(true, "正在登录…");
            LoginStatusText.Text = "";
            if (string.IsNullOrWhiteSpace(_apiBase))
                _apiBase = await _remote.GetApiBaseAsync();
            // Both calls return the auth data that later account and subscription requests use.
            _authData = _emailCodeMode
                ? await _xboard.LoginWithCodeAsync(_apiBase, email, code)
                : await _xboard.LoginAsync(_apiBase, email, password);
            _settings.Current.Email = email;
            // A password is remembered only for password login with the box ticked; code login
            // always stores an empty password.
            _settings.SetRememberedCredentials(
                email,
                _emailCodeMode ? "" : password,
                !_emailCodeMode && RememberCredentialsCheck.IsChecked == true);
            // Persisted so Window_Loaded can restore the session on the next start.
            _settings.SetAuth(_authData);
            // The password box is cleared unless the user chose to remember it.
            if (_emailCodeMode || RememberCredentialsCheck.IsChecked != true)
                PasswordBox.Clear();
            EmailCodeBox.Clear();
            LoginPanel.Visibility = Visibility.Collapsed;
            MainPanel.Visibility = Visibility.Visible;
            await LoadAccountAndNodesAsync();
        }
        catch (Exception ex)
        {
            Log.Write("login: " + ex);
            // After a successful login the main panel is up, so a failed load is shown there.
            (MainPanel.Visibility == Visibility.Visible ? StatusText : LoginStatusText).Text = ex.Message;
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Fills the plan card from AccountCardText.Describe, which is given the possibly null overview
    /// and the current UTC time. A missing used percentage shows an empty bar at 0.4 opacity
    /// instead of a false 0%. Warnings switch text and bar to amber tones. The tooltip shows the
    /// local sync time or a pending message.
    /// </summary>
    private void RenderAccountSummary()
    {
        AccountOverview? overview = _account?.Overview;
        var now = DateTimeOffset.UtcNow;
        var summary = AccountCardText.Describe(overview, now);

        ExpireHintText.Text = summary.ExpiryValue;
        ExpireText.Text = summary.ExpiryDate;
        TrafficText.Text = summary.Used;
        TrafficTotalText.Text = summary.Total;
        TrafficUsedBar.Value = summary.UsedPercent ?? 0;
        TrafficUsedBar.Opacity = summary.UsedPercent.HasValue ? 1 : 0.4;
        TrafficResetText.Text = summary.Reset;
        TrafficCycleText.Text = summary.Cycle;

        var normal = (Brush)new BrushConverter().ConvertFromString("#25354D")!;
        var warning = (Brush)new BrushConverter().ConvertFromString("#B87821")!;
        ExpireHintText.Foreground = summary.ExpiryWarning ? warning : normal;
        TrafficText.Foreground = summary.TrafficWarning ? warning : normal;
        TrafficUsedBar.Foreground = (Brush)new BrushConverter().ConvertFromString(
            summary.TrafficWarning ? "#DBA04D" : "#4B91FF")!;
        AccountSummaryPanel.ToolTip = overview == null
            ? "套餐信息待同步"
            : "套餐数据同步于 " + overview.FetchedAt.LocalDateTime.ToString("yyyy-MM-dd HH:mm:ss");
    }

    /// <summary>
    /// Reloads the account, subscription and nodes, then starts a probe pass. The stage variable
    /// follows progress (account, subscription, parse) so a failure event records where it stopped.
    /// Exceptions are rethrown after telemetry so each caller shows them in its own way. Busy is
    /// cleared in finally on every path.
    /// </summary>
    private async Task LoadAccountAndNodesAsync()
    {
        if (string.IsNullOrWhiteSpace(_authData))
            throw new Exception("没有登录授权");
        var watch = Stopwatch.StartNew();
        var stage = "account";
        SetBusy(true, "正在读取账号信息…");
        try
        {
            // Probes of the old list are cancelled and awaited before the node list is replaced.
            // This throws TimeoutException if a pass does not end within 12 seconds.
            await StopNodeTestsAsync();
            _account = await _xboard.GetSubscribeAsync(_apiBase, _authData);
            AccountText.Text = string.IsNullOrWhiteSpace(_account.Email)
                ? _settings.Current.Email
                : _account.Email;
            RenderAccountSummary();
            if (string.IsNullOrWhiteSpace(_account.SubscribeUrl))
                throw new Exception("账号没有可用订阅地址");

            stage = "subscription";
            StatusText.Text = "正在读取节点…";
            _subscriptionYaml = await _xboard.FetchSubscriptionAsync(_account.SubscribeUrl);
            stage = "parse";
            _nodes = _subscription.ParseNodes(_subscriptionYaml);
            // Clearing ItemsSource first makes the ListBox rebind even if the same list instance
            // is assigned again.
            NodesList.ItemsSource = null;
            NodesList.ItemsSource = _nodes;
            NodeCountText.Text = $"{_nodes.Count} 个节点";
            DelayText.Text = "";
            NodeInfo? remembered = null;
            // The last node is matched by exact name; if the name is gone from the new list,
            // nothing is selected and a prompt is shown.
            if (!string.IsNullOrWhiteSpace(_settings.Current.LastNode))
                remembered = _nodes.FirstOrDefault(n => n.Name == _settings.Current.LastNode);
            if (remembered != null)
            {
                NodesList.SelectedItem = remembered;
                NodesList.ScrollIntoView(remembered);
            }
            else
            {
                NodesList.SelectedIndex = -1;
                NodeHintText.Text = "请选择一个节点";
                SelectedNodeText.Text = "请选择节点";
            }

            watch.Stop();
            _quality.Fire(
                "dashboard_load_success",
                watch.ElapsedMilliseconds,
                _quality.CurrentNetworkType(),
                extra: new Dictionary<string, string> { ["node_count"] = _nodes.Count.ToString() });
            StatusText.Text = $"节点已刷新：{_nodes.Count} 个 · 延迟正在后台更新";
            // Not awaited: probes run in the background, and StatusText says delays are still
            // updating.
            StartNodeTests();
        }
        catch (Exception ex)
        {
            watch.Stop();
            _quality.Fire(
                "dashboard_load_failure",
                watch.ElapsedMilliseconds,
                _quality.CurrentNetworkType(),
                error: ex.GetType().Name,
                extra: new Dictionary<string, string> { ["stage"] = stage });
            throw;
        }
        finally
        {
            SetBusy(false);
        }
    }

    private async void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        // Refresh is refused while connected, because the core and node list in use must not be
        // replaced.
        if (_busy || _core.IsConnected) return;
        try { await LoadAccountAndNodesAsync(); }
        catch (Exception ex)
        {
            Log.Write("refresh: " + ex);
            StatusText.Text = "刷新失败：" + ex.Message;
        }
    }

    /// <summary>
    /// Scrolls by a fixed 22 units per wheel notch of 120 delta, so scrolling does not jump by
    /// whole items. For example, Delta -240 moves the offset down 44, clamped to
    /// 0..ScrollableHeight. Marking the event handled stops the default scroll.
    /// </summary>
    private void NodesList_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        var scrollViewer = FindScrollViewer(NodesList);
        if (scrollViewer == null) return;
        double next = scrollViewer.VerticalOffset - e.Delta / 120.0 * 22;
        scrollViewer.ScrollToVerticalOffset(
            Math.Clamp(next, 0, scrollViewer.ScrollableHeight));
        e.Handled = true;
    }

    /// <summary>
    /// Depth-first search of the visual tree that returns the first ScrollViewer found, including
    /// the starting element itself, or null.
    /// </summary>
    private static ScrollViewer? FindScrollViewer(DependencyObject parent)
    {
        if (parent is ScrollViewer match) return match;
        int count = VisualTreeHelper.GetChildrenCount(parent);
        for (int i = 0; i < count; i++)
        {
            var found = FindScrollViewer(VisualTreeHelper.GetChild(parent, i));
            if (found != null) return found;
        }
        return null;
    }

    /// <summary>
    /// Updates the node labels and saves the selection right away, so LastNode survives a crash.
    /// The connection state is reset to not connected only when the core is neither connected nor
    /// in the middle of connecting.
    /// </summary>
    private void NodesList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (NodesList.SelectedItem is not NodeInfo node)
            return;
        SelectedNodeText.Text = node.Name;
        NodeHintText.Text = node.Name;
        DelayText.Text = node.DelayText;
        if (!_core.IsConnected && ConnectionStateText.Text != "正在连接…")
        {
            ConnectionStateText.Text = "未连接";
            ShowConnectionNotice("", false);
        }
        _settings.Current.LastNode = node.Name;
        _settings.Save();
    }

    private async void TestButton_Click(object sender, RoutedEventArgs e)
    {
        if (_busy || _core.IsConnected)
            return;
        try
        {
            // A manual retest restarts any in-flight automatic pass and only waits for
            // its own complete pass, so a repeated click can never stack another pass.
            StartNodeTests();
            await _nodeTestTask;
        }
        catch (Exception ex)
        {
            Log.Write("delay test: " + ex);
            StatusText.Text = "测速失败：" + ex.Message;
        }
    }

    /// <summary>
    /// Cancel on a source that has already been disposed throws ObjectDisposedException; any
    /// exception from Cancel is ignored.
    /// </summary>
    private void CancelNodeTests()
    {
        try { _nodeTestCts?.Cancel(); }
        catch { }
    }

    /// <summary>
    /// Stores the new pass so StopNodeTestsAsync and TestButton_Click can await it.
    /// </summary>
    private void StartNodeTests()
    {
        CancelNodeTests();
        _nodeTestTask = AutoTestAllNodesAsync();
    }

    /// <summary>
    /// Cancels probing and waits up to 12 seconds for the pass to end. Cancellation counts as a
    /// normal end. A timeout becomes a TimeoutException with a user-facing message, which
    /// ConnectButton_Click treats at the prepare stage as a refusal rather than a failed
    /// connection.
    /// </summary>
    private async Task StopNodeTestsAsync()
    {
        CancelNodeTests();
        try { await _nodeTestTask.WaitAsync(TimeSpan.FromSeconds(12)); }
        catch (OperationCanceledException) { }
        catch (TimeoutException)
        {
            Log.Write("node probe cancellation timeout; refusing overlapping core restart");
            throw new TimeoutException("节点检测正在结束，请稍后再点连接");
        }
    }

    /// <summary>
    /// Builds the core identity from the subscription text plus the routing mode, as an uppercase
    /// hex SHA-256 string of 64 characters. Equal inputs give equal keys, which lets probing and
    /// connecting share one core; changing either input forces a restart.
    /// </summary>
    private string DesiredCoreKey()
    {
        string material = _subscriptionYaml + "\nDORNENO-MODE=" + _settings.Current.RoutingMode;
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(material)));
    }

    /// <summary>
    /// Makes sure a core built from the current subscription and mode is running for delay probes.
    /// A matching key returns at once; otherwise the old core is stopped, its key blanked, and a
    /// fresh config is started with the probe token. The key is stored only after StartAsync
    /// returns, so a failed start leaves it empty and the next call tries again.
    /// </summary>
    private async Task EnsureCoreForTestingAsync(System.Threading.CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (string.IsNullOrWhiteSpace(_subscriptionYaml) || _nodes.Count == 0)
            throw new Exception("订阅尚未加载");
        string key = DesiredCoreKey();
        if (_core.IsRunning && string.Equals(_runningCoreKey, key, StringComparison.Ordinal))
            return;
        if (_core.IsRunning)
        {
            await _core.StopAsync();
            _runningCoreKey = "";
        }
        cancellationToken.ThrowIfCancellationRequested();
        string config = _subscription.BuildRuntimeConfig(
            _subscriptionYaml,
            _nodes,
            _settings.Current.RoutingMode);
        await _core.StartAsync(config, cancellationToken);
        _runningCoreKey = key;
    }


    /// <summary>
    /// An empty or whitespace message hides the hint; error messages use red and others grey.
    /// </summary>
    private void ShowConnectionNotice(string message, bool error = false)
    {
        ConnectionHintText.Text = message;
        ConnectionHintText.Visibility = string.IsNullOrWhiteSpace(message)
            ? Visibility.Collapsed
            : Visibility.Visible;
        ConnectionHintText.Foreground = new SolidColorBrush(error
            ? Color.FromRgb(181, 66, 66)
            : Color.FromRgb(102, 121, 148));
    }

    /// <summary>
    /// One background pass that measures each node's delay through the core. A previous pass is
    /// cancelled, and this pass creates its own token source and makes it current. When connected,
    /// the active node is skipped so its delay from verification is kept, and concurrency drops
    /// from 3 to 2. Results are written on the UI thread only if the pass was not cancelled.
    /// </summary>
    private async Task AutoTestAllNodesAsync()
    {
        // With no nodes it returns before creating a token source, leaving any previous source as
        // it is.
        if (_nodes.Count == 0)
            return;
        CancelNodeTests();
        var cts = new System.Threading.CancellationTokenSource();
        _nodeTestCts = cts;
        var token = cts.Token;

        try
        {
            await EnsureCoreForTestingAsync(token);
            token.ThrowIfCancellationRequested();
            // Disabled after the core is ready; the finally block restores it from the busy and
            // connected state.
            TestButton.IsEnabled = false;

            var connectedNode = _core.IsConnected && NodesList.SelectedItem is NodeInfo n ? n : null;
            var nodesToProbe = _nodes.Where(n => !ReferenceEquals(n, connectedNode)).ToArray();

            // The semaphore limits how many delay requests run at once.
            using var gate = new System.Threading.SemaphoreSlim(_core.IsConnected ? 2 : 3);
            int completed = 0;
            var workers = nodesToProbe.Select(async node =>
            {
                int probeDelay;
                // This wait is outside the inner try. Cancellation while a worker is still queued
                // ends that worker as cancelled, so WhenAll throws OperationCanceledException,
                // which the outer catch absorbs.
                await gate.WaitAsync(token).ConfigureAwait(false);
                try
                {
                    token.ThrowIfCancellationRequested();
                    int raw = await _core.TestDelayAsync(node.Name, 7000, token)
                        .ConfigureAwait(false);
                    // A result of zero or below, like any probe error other than cancellation, is
                    // stored as -1, the failure marker also set after a failed connection
                    // verification.
                    probeDelay = raw > 0 ? raw : -1;
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                catch
                {
                    probeDelay = -1;
                }
                finally
                {
                    gate.Release();
                }

                Interlocked.Increment(ref completed);
                if (token.IsCancellationRequested)
                    return;
                // ConfigureAwait(false) left the worker on a pool thread, so the NodeInfo update
                // is sent to the dispatcher and the token is checked again there, in case a newer
                // pass started meanwhile.
                await Dispatcher.InvokeAsync(() =>
                {
                    if (token.IsCancellationRequested) return;
                    node.DelayMs = probeDelay;
                });
            }).ToArray();

            await Task.WhenAll(workers);
            if (token.IsCancellationRequested)
                return;

            NodeCountText.Text = $"{_nodes.Count} 个节点";
            if (!_busy)
                StatusText.Text = "";
        }
        catch (OperationCanceledException)
        {
            // A newer selection/core request deliberately replaced this pass.
        }
        catch (Exception ex)
        {
            Log.Write("auto delay test: " + ex);
            if (!token.IsCancellationRequested)
            {
                await Dispatcher.InvokeAsync(() =>
                    StatusText.Text = "节点已加载，自动测速暂时失败；可直接连接或点“重测”。");
            }
        }
        finally
        {
            TestButton.IsEnabled = !_busy && !_core.IsConnected;
            // The source is disposed only if it is still the current one; a newer pass may have
            // replaced _nodeTestCts and owns that source.
            if (ReferenceEquals(_nodeTestCts, cts))
            {
                try { cts.Dispose(); }
                catch { }
                _nodeTestCts = null;
            }
        }
    }

    /// <summary>
    /// Toggles the connection; when already connected it disconnects. Connecting moves through the
    /// stages prepare, start_core, select_node, proxy_apply and verify_proxy. Each stage sends
    /// telemetry, and on failure the stage picks the message shown. On success the node list,
    /// refresh, test and mode controls stay disabled until disconnect.
    /// </summary>
    private async void ConnectButton_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        if (_core.IsConnected)
        {
            await DisconnectAsync();
            return;
        }
        if (NodesList.SelectedItem is not NodeInfo node)
        {
            ConnectionStateText.Text = "请选择节点";
            ShowConnectionNotice("请先在左边选择一个节点", true);
            return;
        }
        if (string.IsNullOrWhiteSpace(_subscriptionYaml))
        {
            ConnectionStateText.Text = "未连接";
            ShowConnectionNotice("节点尚未加载，请先点刷新", true);
            return;
        }

        // Records whether the node had a measured delay before connecting, so that delay can be
        // kept if verification returns none.
        bool wasGreen = node.DelayMs is > 0;

        var watch = Stopwatch.StartNew();
        var stage = "prepare";
        _quality.Fire(
            "vpn_connect_attempt",
            network: _quality.CurrentNetworkType(),
            mode: _settings.Current.RoutingMode.ToUpperInvariant());
        try
        {
            SetBusy(true, "正在连接…");
            ConnectionStateText.Text = "正在连接…";
            SelectedNodeText.Text = node.Name;
            ShowConnectionNotice("正在准备节点…");
            await StopNodeTestsAsync();

            string key = DesiredCoreKey();
            // Reuses a core already started by probing when its key matches, which saves a
            // restart; this choice is also reported as tested_core or fresh_core.
            bool reuse = _core.IsRunning && string.Equals(_runningCoreKey, key, StringComparison.Ordinal);
            stage = "start_core";
            var coreWatch = Stopwatch.StartNew();
            try
            {
                if (!reuse)
                {
                    ShowConnectionNotice("正在启动网络组件…");
                    // The old core is stopped and its key blanked before the start, so a failed
                    // start cannot leave a stale key paired with a stopped core.
                    await _core.StopAsync();
                    _runningCoreKey = "";
                    var config = _subscription.BuildRuntimeConfig(
                        _subscriptionYaml,
                        _nodes,
                        _settings.Current.RoutingMode);
                    await _core.StartAsync(config);
                    _runningCoreKey = key;
                }
                coreWatch.Stop();
                _quality.Fire(
                    reuse ? "core_reuse_success" : "core_start_success",
                    coreWatch.ElapsedMilliseconds,
                    _quality.CurrentNetworkType(),
                    _settings.Current.RoutingMode.ToUpperInvariant(),
                    extra: new Dictionary<string, string> { ["stage"] = "connect" });
            }
            catch (Exception coreEx)
            {
                coreWatch.Stop();
                _quality.Fire(
                    "core_start_failure",
                    coreWatch.ElapsedMilliseconds,
                    _quality.CurrentNetworkType(),
                    _settings.Current.RoutingMode.ToUpperInvariant(),
                    coreEx.GetType().Name,
                    extra: new Dictionary<string, string> { ["stage"] = "connect" });
                throw;
            }
            stage = "select_node";
            ShowConnectionNotice("正在连接所选节点…");
            try
            {
                await _core.ConnectAsync(node.Name);
                _quality.Fire(
                    "node_switch_success",
                    network: _quality.CurrentNetworkType(),
                    mode: _settings.Current.RoutingMode.ToUpperInvariant(),
                    extra: new Dictionary<string, string>
                    {
                        ["protocol"] = node.Type,
                        ["stage"] = "connect"
                    });
            }
            catch (Exception switchEx)
            {
                _quality.Fire(
                    "node_switch_failure",
                    network: _quality.CurrentNetworkType(),
                    mode: _settings.Current.RoutingMode.ToUpperInvariant(),
                    error: switchEx.GetType().Name,
                    extra: new Dictionary<string, string>
                    {
                        ["protocol"] = node.Type,
                        ["stage"] = "connect"
                    });
                throw;
            }
            stage = "proxy_apply";
            // A core that connected but did not set the Windows system proxy fails with
            // UnauthorizedAccessException, which maps to the permission message below.
            if (!_core.IsSystemProxyApplied())
                throw new System.UnauthorizedAccessException("Windows 系统代理没有生效");
            stage = "verify_proxy";
            ShowConnectionNotice("正在验证网络…");
            var probeWatch = Stopwatch.StartNew();
            ConnectionCheckResult verification = await ConnectionVerification.VerifyAsync(
                token => _core.ProbeProxyAsync(token),
                token => _core.ProbeSelectedNodeAsync(node.Name, token));
            // One retry only, and only while the core still reports connected: after a 350 ms
            // pause the node is selected again and both probes run once more.
            if (!verification.Success && _core.IsConnected)
            {
                _quality.Fire(
                    "vpn_connect_retry",
                    network: _quality.CurrentNetworkType(),
                    mode: _settings.Current.RoutingMode.ToUpperInvariant(),
                    extra: new Dictionary<string, string> { ["stage"] = "verify_proxy" });
                ShowConnectionNotice("首次检测未通过，正在重试…");
                await Task.Delay(350);
                await _core.SelectNodeAsync(node.Name);
                verification = await ConnectionVerification.VerifyAsync(
                    token => _core.ProbeProxyAsync(token),
                    token => _core.ProbeSelectedNodeAsync(node.Name, token));
            }
            probeWatch.Stop();
            // Verification must pass, and the core must still be connected with the system proxy
            // set, at the moment of the check.
            bool verified = verification.Success &&
                _core.IsConnected && _core.IsSystemProxyApplied();
            _quality.Fire(
                verified ? "proxy_probe_success" : "proxy_probe_failure",
                probeWatch.ElapsedMilliseconds,
                _quality.CurrentNetworkType(),
                _settings.Current.RoutingMode.ToUpperInvariant(),
                verified ? null : "NoProbeEndpoint",
                new Dictionary<string, string>
                {
                    ["protocol"] = node.Type,
                    ["stage"] = verification.SelectedNodeFallback
                        ? "native_node_fallback" : "connect"
                });
            if (!verified)
                throw new TimeoutException("代理或所选节点的联网检测没有通过");
            // The delay shown is the measured one when positive, else the earlier positive delay,
            // else 1. For example, if verification returns 0 and the node showed 180 ms before, it
            // keeps 180; with no earlier delay it shows 1.
            node.DelayMs = verification.NodeDelayMs > 0
                ? verification.NodeDelayMs
                : (wasGreen && node.DelayMs is > 0 ? node.DelayMs : 1);
            ConnectionStateText.Text = "已连接";
            SelectedNodeText.Text = node.Name;
            ConnectButton.Background = new SolidColorBrush(Color.FromRgb(42, 61, 85));
            ShowConnectionNotice("", false);
            NodeHintText.Text = "已连接 · 更换节点前请先断开";
            DelayText.Text = node.DelayText;
            NodesList.IsEnabled = false;
            RefreshNodesButton.IsEnabled = false;
            TestButton.IsEnabled = false;
            SmartModeButton.IsEnabled = false;
            GlobalModeButton.IsEnabled = false;
            StatusText.Text = "";
            watch.Stop();
            _quality.Fire(
                "vpn_connect_success",
                watch.ElapsedMilliseconds,
                _quality.CurrentNetworkType(),
                _settings.Current.RoutingMode.ToUpperInvariant(),
                extra: new Dictionary<string, string>
                {
                    ["protocol"] = node.Type,
                    ["stage"] = reuse ? "tested_core" : "fresh_core"
                });
            // Probes the other nodes in the background with the lower concurrency used while
            // connected.
            StartNodeTests();
        }
        catch (Exception ex)
        {
            watch.Stop();
            _quality.Fire(
                "vpn_connect_failure",
                watch.ElapsedMilliseconds,
                _quality.CurrentNetworkType(),
                _settings.Current.RoutingMode.ToUpperInvariant(),
                ex.GetType().Name,
                new Dictionary<string, string> { ["protocol"] = node.Type, ["stage"] = stage });
            Log.Write("connect stage=" + stage + ": " + ex);
            // A pre-flight refusal, including a node-detection cancellation timeout, is
            // not a failed proxy attempt. Leave the current core running and retryable.
            if (!(stage == "prepare" && ex is TimeoutException))
            {
                try { await _core.StopAsync(); }
                catch (Exception stopEx)
                { Log.Write("connect rollback: " + stopEx.GetType().Name); }
                _runningCoreKey = "";
            }
            // Only a node that reached the core but failed the network check is marked as failed;
            // earlier stage failures keep its previous delay.
            if (stage == "verify_proxy")
                node.DelayMs = -1;
            ConnectionStateText.Text = "连接失败";
            ConnectButton.Background = new SolidColorBrush(Color.FromRgb(47, 125, 255));
            // The order matters: a proxy-permission error is matched first, and a TimeoutException
            // is matched only when the stage is none of the later ones, so a verification timeout
            // reads as the node being unreachable.
            string message = ex is System.UnauthorizedAccessException ? "Windows 无法启用系统代理，请检查权限"
                : stage == "verify_proxy" ? "当前节点暂时无法联网，请换一个节点重试"
                : stage == "select_node" ? "节点切换失败，请刷新节点后重试"
                : stage == "start_core" ? "网络组件启动失败，请重新连接"
                : ex is TimeoutException ? "节点检测未结束，请稍后再试"
                : "连接失败，请稍后重试";
            ShowConnectionNotice(message, true);
            NodeHintText.Text = node.Name;
            DelayText.Text = node.DelayText;
            NodesList.IsEnabled = true;
            RefreshNodesButton.IsEnabled = true;
            TestButton.IsEnabled = true;
            SmartModeButton.IsEnabled = true;
            GlobalModeButton.IsEnabled = true;
            StatusText.Text = "";
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Stops probing and the core, then resets the connection UI. Each failure is logged and
    /// skipped, so the UI always returns to a usable, disconnected state. The disconnect event is
    /// sent only if the core was connected before the stop.
    /// </summary>
    private async Task DisconnectAsync()
    {
        bool wasConnected = _core.IsConnected;
        try { await StopNodeTestsAsync(); }
        catch (Exception probeEx)
        { Log.Write("disconnect probe cancellation: " + probeEx.GetType().Name); }
        try
        {
            SetBusy(true, "正在断开连接…");
            await _core.StopAsync();
            _runningCoreKey = "";
        }
        catch (Exception ex) { Log.Write("disconnect: " + ex); }
        if (wasConnected)
        {
            _quality.Fire(
                "vpn_disconnect",
                network: _quality.CurrentNetworkType(),
                mode: _settings.Current.RoutingMode.ToUpperInvariant(),
                extra: new Dictionary<string, string> { ["stage"] = "core_stopped" });
        }
        ConnectionStateText.Text = "未连接";
        ConnectButton.Background = new SolidColorBrush(Color.FromRgb(47, 125, 255));
        ShowConnectionNotice("", false);
        var selectedForDisconnect = NodesList.SelectedItem as NodeInfo;
        NodeHintText.Text = selectedForDisconnect?.Name ?? "请选择一个节点";
        DelayText.Text = selectedForDisconnect?.DelayText ?? "";
        NodesList.IsEnabled = true;
        RefreshNodesButton.IsEnabled = true;
        TestButton.IsEnabled = true;
        SmartModeButton.IsEnabled = true;
        GlobalModeButton.IsEnabled = true;
        StatusText.Text = "";
        SetBusy(false);
    }

    /// <summary>
    /// Normalizes the stored mode: only "global", compared case-insensitively, stays global, and
    /// anything else, including empty, becomes "smart". The value is written back without saving,
    /// then both mode buttons and the description texts are restyled to match.
    /// </summary>
    private void ApplyRoutingModeUi()
    {
        string mode = string.Equals(_settings.Current.RoutingMode, "global", StringComparison.OrdinalIgnoreCase)
            ? "global"
            : "smart";
        _settings.Current.RoutingMode = mode;
        bool smart = mode == "smart";

        SmartModeButton.Background = new SolidColorBrush(
            smart ? Color.FromRgb(255, 255, 255) : Color.FromRgb(233, 240, 250));
        SmartModeButton.Foreground = new SolidColorBrush(
            smart ? Color.FromRgb(57, 127, 250) : Color.FromRgb(133, 152, 179));
        GlobalModeButton.Background = new SolidColorBrush(
            smart ? Color.FromRgb(233, 240, 250) : Color.FromRgb(255, 255, 255));
        GlobalModeButton.Foreground = new SolidColorBrush(
            smart ? Color.FromRgb(133, 152, 179) : Color.FromRgb(57, 127, 250));

        if (smart)
        {
            ModeStateText.Text = "智能模式（推荐）";
            ModeDescriptionText.Text = "国内直连 · 海外走 VPN";
            ModeHelpText.Text = "适合日常一直开着，国内应用不会绕远路";
        }
        else
        {
            ModeStateText.Text = "全局模式";
            ModeDescriptionText.Text = "全部走 VPN";
            ModeHelpText.Text = "浏览器和大多数软件都通过当前节点";
        }
    }

    private async void SmartModeButton_Click(object sender, RoutedEventArgs e)
    {
        await ChangeRoutingModeAsync("smart");
    }

    private async void GlobalModeButton_Click(object sender, RoutedEventArgs e)
    {
        await ChangeRoutingModeAsync("global");
    }

    /// <summary>
    /// Switches routing mode while disconnected. The same mode only refreshes the UI. A new mode is
    /// saved at once. If a subscription is loaded, the core is rebuilt with the new config and
    /// probes restart; otherwise the next core start picks up the mode through DesiredCoreKey.
    /// </summary>
    private async Task ChangeRoutingModeAsync(string mode)
    {
        if (_busy || _core.IsConnected)
            return;
        string normalized = string.Equals(mode, "global", StringComparison.OrdinalIgnoreCase)
            ? "global"
            : "smart";
        if (string.Equals(_settings.Current.RoutingMode, normalized, StringComparison.OrdinalIgnoreCase))
        {
            ApplyRoutingModeUi();
            return;
        }

        _settings.Current.RoutingMode = normalized;
        _settings.Save();
        ApplyRoutingModeUi();

        if (string.IsNullOrWhiteSpace(_subscriptionYaml) || _nodes.Count == 0)
            return;

        try
        {
            SetBusy(true, normalized == "smart" ? "正在切换智能模式…" : "正在切换全局模式…");
            await StopNodeTestsAsync();
            await _core.StopAsync();
            _runningCoreKey = "";
            string config = _subscription.BuildRuntimeConfig(
                _subscriptionYaml,
                _nodes,
                _settings.Current.RoutingMode);
            await _core.StartAsync(config);
            // The key is computed after the start, from the new mode, so later probing and
            // connecting reuse this core.
            _runningCoreKey = DesiredCoreKey();
            StatusText.Text = "";
            StartNodeTests();
        }
        catch (Exception ex)
        {
            Log.Write("routing mode: " + ex);
            StatusText.Text = "模式切换失败：" + ex.Message;
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Closes the overlay panels, disconnects, then wipes the session: stored auth, subscription
    /// text and nodes. The login form returns to password mode and is refilled only if credentials
    /// are remembered. Unlike other handlers, it does not check _busy.
    /// </summary>
    private async void LogoutButton_Click(object sender, RoutedEventArgs e)
    {
        SupportPanel.Visibility = Visibility.Collapsed;
        SettingsPanel.Visibility = Visibility.Collapsed;
        await DisconnectAsync();
        _settings.ClearAuth();
        _authData = "";
        _subscriptionYaml = "";
        _nodes.Clear();
        NodesList.ItemsSource = null;
        MainPanel.Visibility = Visibility.Collapsed;
        LoginPanel.Visibility = Visibility.Visible;
        _emailCodeMode = false;
        PasswordLoginFields.Visibility = Visibility.Visible;
        EmailCodeFields.Visibility = Visibility.Collapsed;
        ToggleEmailCodeLoginButton.Content = "使用邮箱验证码登录";
        EmailCodeBox.Clear();
        if (_settings.Current.RememberCredentials)
        {
            EmailBox.Text = _settings.Current.Email;
            PasswordBox.Password = _settings.GetRememberedPassword();
            RememberCredentialsCheck.IsChecked = true;
        }
        else
        {
            EmailBox.Text = "";
            PasswordBox.Clear();
            RememberCredentialsCheck.IsChecked = false;
        }
        LoginStatusText.Text = "";
    }

    private void OfficialButton_Click(object sender, RoutedEventArgs e)
    {
        OpenExternal(_remote.OfficialUrl, "官方网站");
    }

    private void RenewButton_Click(object sender, RoutedEventArgs e)
    {
        OpenExternal(_remote.RenewUrl, "会员续费");
    }

    private async void SupportButton_Click(object sender, RoutedEventArgs e)
    {
        SettingsPanel.Visibility = Visibility.Collapsed;
        SupportPanel.Visibility = Visibility.Visible;
        await EnsureSupportWebViewAsync();
    }

    private void SupportCloseButton_Click(object sender, RoutedEventArgs e)
    {
        SupportPanel.Visibility = Visibility.Collapsed;
    }

    private async void SupportReloadButton_Click(object sender, RoutedEventArgs e)
    {
        if (SupportWebView.CoreWebView2 != null)
        {
            SupportLoadingPanel.Visibility = Visibility.Visible;
            SupportProgress.Visibility = Visibility.Visible;
            SupportFallbackButton.Visibility = Visibility.Collapsed;
            SupportStatusText.Text = "正在刷新在线客服…";
            SupportWebView.CoreWebView2.Reload();
        }
        else
        {
            await EnsureSupportWebViewAsync();
        }
    }

    private void SupportOpenBrowserButton_Click(object sender, RoutedEventArgs e)
    {
        OpenExternal(_remote.SupportUrl, "在线客服");
    }

    /// <summary>
    /// Sets up the embedded support page once, with its own user-data folder under AppPaths.Data.
    /// ConfigureAwait(true) keeps each continuation on the UI thread, since the code after it
    /// touches controls. Missing WebView2 runtime and other errors both switch to the fallback
    /// panel with the browser button.
    /// </summary>
    private async Task EnsureSupportWebViewAsync()
    {
        if (_supportInitialized && SupportWebView.CoreWebView2 != null)
        {
            SupportWebView.Visibility = Visibility.Visible;
            SupportLoadingPanel.Visibility = Visibility.Collapsed;
            return;
        }

        SupportWebView.Visibility = Visibility.Collapsed;
        SupportLoadingPanel.Visibility = Visibility.Visible;
        SupportProgress.Visibility = Visibility.Visible;
        SupportFallbackButton.Visibility = Visibility.Collapsed;
        SupportStatusText.Text = "正在连接 DorneNo 在线客服…";

        try
        {
            string userData = Path.Combine(AppPaths.Data, "webview2-support");
            Directory.CreateDirectory(userData);
            var environment = await CoreWebView2Environment.CreateAsync(
                null,
                userData,
                null).ConfigureAwait(true);

            await SupportWebView.EnsureCoreWebView2Async(environment).ConfigureAwait(true);
            var core = SupportWebView.CoreWebView2;
            if (core == null)
            {
                throw new Exception("WebView2 初始化失败");
            }
            // Dev tools, the context menu, the status bar and zoom are turned off for the embedded
            // page.
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.AreDefaultContextMenusEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.IsZoomControlEnabled = false;
            core.NavigationCompleted += SupportWebView_NavigationCompleted;
            core.NewWindowRequested += SupportWebView_NewWindowRequested;
            core.ProcessFailed += SupportWebView_ProcessFailed;
            _supportInitialized = true;
            SupportWebView.Source = new Uri(_remote.SupportUrl, UriKind.Absolute);
        }
        catch (WebView2RuntimeNotFoundException)
        {
            ShowSupportFallback("电脑缺少 Microsoft Edge WebView2 Runtime，暂时无法在客户端内打开客服。");
        }
        catch (Exception ex)
        {
            Log.Write("support webview: " + ex);
            ShowSupportFallback("在线客服加载失败：" + ex.Message);
        }
    }

    private void SupportWebView_NavigationCompleted(
        object? sender,
        CoreWebView2NavigationCompletedEventArgs e)
    {
        if (e.IsSuccess)
        {
            SupportLoadingPanel.Visibility = Visibility.Collapsed;
            SupportWebView.Visibility = Visibility.Visible;
        }
        else
        {
            ShowSupportFallback($"在线客服加载失败（{e.WebErrorStatus}）");
        }
    }

    /// <summary>
    /// Popups never open inside the app. Only absolute http or https links are passed to the
    /// default browser; other schemes are dropped.
    /// </summary>
    private void SupportWebView_NewWindowRequested(
        object? sender,
        CoreWebView2NewWindowRequestedEventArgs e)
    {
        e.Handled = true;
        if (!string.IsNullOrWhiteSpace(e.Uri) &&
            Uri.TryCreate(e.Uri, UriKind.Absolute, out var target) &&
            (target.Scheme == Uri.UriSchemeHttp || target.Scheme == Uri.UriSchemeHttps))
        {
            OpenExternal(target.AbsoluteUri, "链接");
        }
    }

    private void SupportWebView_ProcessFailed(
        object? sender,
        CoreWebView2ProcessFailedEventArgs e)
    {
        Log.Write("support webview process failed: " + e.ProcessFailedKind);
        ShowSupportFallback("在线客服页面运行异常，可以刷新或使用浏览器打开。");
    }

    private void ShowSupportFallback(string message)
    {
        SupportWebView.Visibility = Visibility.Collapsed;
        SupportLoadingPanel.Visibility = Visibility.Visible;
        SupportProgress.Visibility = Visibility.Collapsed;
        SupportStatusText.Text = message;
        SupportFallbackButton.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// With UseShellExecute the URL opens in the system's default handler. A blank URL and launch
    /// errors both end as a message in StatusText.
    /// </summary>
    private void OpenExternal(string? url, string action)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(url))
                throw new Exception("没有配置地址");
            Process.Start(new ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            StatusText.Text = action + "打开失败：" + ex.Message;
        }
    }

    private async void CheckUpdateButton_Click(object sender, RoutedEventArgs e)
    {
        await CheckForUpdatesAsync(true);
    }

    /// <summary>
    /// _updatePromptOpen stops overlapping checks, for example the startup check and a manual check
    /// at the same time. It is set before the fetch and cleared in finally on every path.
    /// </summary>
    private async Task CheckForUpdatesAsync(bool manual)
    {
        if (_updatePromptOpen)
            return;
        _updatePromptOpen = true;
        try
        {
            // Only a manual check shows progress and the up-to-date box; a startup check with no
            // update stays silent.
            if (manual)
                SetUpdateStatus("正在检查 Dorneno 更新…");
            var manifest = await _updateService.CheckAsync(_remote.UpdateManifestUrl);
            if (manifest == null)
            {
                if (manual)
                {
                    SetUpdateStatus("");
                    MessageBox.Show(
                        "当前已经是最新版本 v" + DornenoUpdateService.CurrentVersion + "。",
                        "Dorneno 更新",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
                return;
            }

            _quality.Fire(
                "update_found",
                null,
                null,
                null,
                null,
                new Dictionary<string, string>
                {
                    ["target_version"] = manifest.Version,
                    ["target_build"] = manifest.Build.ToString()
                });
            // At most six notes are listed, so nine notes show the first six; no notes gives a
            // generic line.
            var notes = manifest.Notes.Count == 0
                ? "本次包含稳定性与体验优化。"
                : string.Join(Environment.NewLine,
                    manifest.Notes.Take(6).Select(note => "• " + note));
            // When a direct patch applies, both the patch size and the full-package size are
            // shown; otherwise the full size is shown only if it is known, meaning above zero.
            var directPatch = _updateService.GetApplicablePatch(manifest);
            var sizeText = directPatch != null
                ? $"\n\n增量补丁：{DornenoUpdateService.FormatBytes(directPatch.Size)}\n完整包：{DornenoUpdateService.FormatBytes(manifest.Size)}（补丁失败时自动备用）"
                : manifest.Size > 0
                    ? "\n\n更新大小：" + DornenoUpdateService.FormatBytes(manifest.Size)
                    : "";
            string body = $"发现 Dorneno 新版本 v{manifest.Version}\n\n{notes}{sizeText}\n\n更新完成后 Dorneno 会自动重新启动。";
            // A forced update offers only OK and then installs; an optional one installs only on
            // Yes.
            if (manifest.Force)
            {
                MessageBox.Show(
                    body + "\n\n这是必须更新的版本，点击确定开始更新。",
                    "Dorneno 需要更新",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                await DownloadAndInstallUpdateAsync(manifest);
                return;
            }

            var result = MessageBox.Show(
                body + "\n\n现在更新吗？",
                "Dorneno 有新版本",
                MessageBoxButton.YesNo,
                MessageBoxImage.Information,
                MessageBoxResult.Yes);
            if (result == MessageBoxResult.Yes)
                await DownloadAndInstallUpdateAsync(manifest);
        }
        catch (Exception ex)
        {
            Log.Write("update ui: " + ex);
            SetUpdateStatus("");
            MessageBox.Show(
                "更新失败：\n" + ex.Message,
                "Dorneno 更新",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            _updatePromptOpen = false;
        }
    }

    /// <summary>
    /// Downloads the update with progress shown in the status text. It sends download and install
    /// events, launches the updater, stops the core, hides the tray icon and shuts the app down. A
    /// download or launch failure is reported and rethrown, and CheckForUpdatesAsync shows it.
    /// </summary>
    private async Task DownloadAndInstallUpdateAsync(WindowsUpdateManifest manifest)
    {
        SetUpdateStatus("正在准备 Dorneno v" + manifest.Version + "…");
        // Progress<int> posts each report to the context it was created on, here the UI thread, so
        // SetUpdateStatus can touch controls.
        var progress = new Progress<int>(value =>
            SetUpdateStatus($"正在下载 Dorneno v{manifest.Version}… {value}%"));
        try
        {
            var downloaded = await _updateService.DownloadAsync(manifest, progress);
            _quality.Fire(
                "update_download_success",
                null,
                null,
                null,
                null,
                new Dictionary<string, string>
                {
                    ["target_version"] = manifest.Version,
                    ["target_build"] = manifest.Build.ToString(),
                    ["update_type"] = downloaded.IsPatch ? "patch" : "full"
                });
            SetUpdateStatus(downloaded.IsPatch ? "补丁下载完成，正在自动更新…" : "完整更新包下载完成，正在自动安装…");
            _quality.Fire(
                "update_install_started",
                null,
                null,
                null,
                null,
                new Dictionary<string, string>
                {
                    ["target_version"] = manifest.Version,
                    ["target_build"] = manifest.Build.ToString()
                });
            _updateService.LaunchUpdater(downloaded, manifest);
            try { _core.Stop(); } catch { }
            if (_tray != null)
                _tray.Visible = false;
            System.Windows.Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            _quality.Fire(
                "update_download_failure",
                null,
                null,
                null,
                ex.GetType().Name,
                new Dictionary<string, string>
                {
                    ["target_version"] = manifest.Version,
                    ["target_build"] = manifest.Build.ToString()
                });
            throw;
        }
    }

    /// <summary>
    /// Writes to whichever status line is visible, the main panel's or the login panel's.
    /// </summary>
    private void SetUpdateStatus(string text)
    {
        if (MainPanel.Visibility == Visibility.Visible)
            StatusText.Text = text;
        else
            LoginStatusText.Text = text;
    }

    /// <summary>
    /// Toggles the settings panel. The minimize-to-tray choice is read from its checkbox and saved
    /// only when the panel closes; the startup and telemetry boxes save on change.
    /// </summary>
    private void SettingsButton_Click(object sender, RoutedEventArgs e)
    {
        SupportPanel.Visibility = Visibility.Collapsed;
        if (SettingsPanel.Visibility == Visibility.Visible)
        {
            _settings.Current.MinimizeToTray = MinimizeTrayCheck.IsChecked == true;
            _settings.Save();
            SettingsPanel.Visibility = Visibility.Collapsed;
        }
        else
        {
            SettingsPanel.Visibility = Visibility.Visible;
        }
    }

    private void StartupCheck_Changed(object sender, RoutedEventArgs e)
    {
        // Changes raised before the window reports IsLoaded are ignored.
        if (!IsLoaded)
            return;
        try
        {
            bool enabled = StartupCheck.IsChecked == true;
            StartupManager.Set(enabled);
            _settings.Current.StartWithWindows = enabled;
            _settings.Save();
        }
        catch (Exception ex)
        {
            StatusText.Text = "开机启动设置失败：" + ex.Message;
        }
    }

    /// <summary>
    /// Applies telemetry opt-in changes made by the user; the _qualityUiReady flag filters out
    /// changes made by code.
    /// </summary>
    private void QualityCheck_Changed(object sender, RoutedEventArgs e)
    {
        if (!_qualityUiReady)
            return;
        bool enabled = QualityCheck.IsChecked == true;
        _quality.SetEnabled(enabled);
        if (enabled)
            _quality.Fire("telemetry_enabled");
    }

    private void NetworkAddressChanged(object? sender, EventArgs e)
    {
        string nextNetwork = _quality.CurrentNetworkType();
        // Events come on thread-pool threads; the swap lets only one of them see a given change.
        string previousNetwork = System.Threading.Interlocked.Exchange(ref _lastNetworkType, nextNetwork);
        // The comparison is case-insensitive, and an unchanged type sends no event.
        if (string.Equals(nextNetwork, previousNetwork, StringComparison.OrdinalIgnoreCase))
            return;
        _quality.Fire(
            "network_change",
            network: nextNetwork,
            mode: _settings.Current.RoutingMode.ToUpperInvariant(),
            extra: new Dictionary<string, string>
            {
                ["from_network"] = previousNetwork,
                ["to_network"] = nextNetwork
            });
    }

    /// <summary>
    /// Ensure runs first so the logs folder exists before Explorer is asked to open it; failures
    /// are ignored.
    /// </summary>
    private void OpenLogsButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            AppPaths.Ensure();
            Process.Start(new ProcessStartInfo
            {
                FileName = AppPaths.Logs,
                UseShellExecute = true
            });
        }
        catch { }
    }

    /// <summary>
    /// With minimize-to-tray on, minimizing hides the window completely and shows an 800 ms
    /// balloon; ShowFromTray brings it back.
    /// </summary>
    private void Window_StateChanged(object? sender, EventArgs e)
    {
        if (WindowState == WindowState.Minimized && _settings.Current.MinimizeToTray)
        {
            Hide();
            _tray?.ShowBalloonTip(
                800,
                "Dorneno.NET",
                "客户端仍在后台运行",
                System.Windows.Forms.ToolTipIcon.Info);
        }
    }

    /// <summary>
    /// Releases what outlives the window. NetworkChange is static, so its handler must be removed.
    /// Each later cleanup is wrapped on its own so one failure does not skip the rest, and the
    /// finally runs them even if stopping the timer throws.
    /// </summary>
    private void Window_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        try
        {
            _emailCodeTimer.Stop();
        }
        finally
        {
            NetworkChange.NetworkAddressChanged -= NetworkAddressChanged;
            try { _core.Stop(); } catch { }
            try { SupportWebView.Dispose(); } catch { }
            if (_tray != null)
            {
                _tray.Visible = false;
                _tray.Dispose();
                _tray = null;
            }
        }
    }

    /// <summary>
    /// The only place _busy changes, and it enables or disables every action control together. The
    /// two send buttons also respect their cooldowns. Node-list, refresh, test and mode controls
    /// are touched only while disconnected, because a live connection keeps them disabled whatever
    /// busy says. A non-blank status goes to the visible panel.
    /// </summary>
    private void SetBusy(bool busy, string? status = null)
    {
        _busy = busy;
        LoginButton.IsEnabled = !busy;
        ToggleEmailCodeLoginButton.IsEnabled = !busy;
        ForgotPasswordButton.IsEnabled = !busy;
        RecoveryBackButton.IsEnabled = !busy;
        RecoverySubmitButton.IsEnabled = !busy;
        UpdateEmailCodeButton();
        UpdateRecoverySendButton();
        ConnectButton.IsEnabled = !busy;
        if (!_core.IsConnected)
        {
            NodesList.IsEnabled = !busy;
            RefreshNodesButton.IsEnabled = !busy;
            TestButton.IsEnabled = !busy;
            SmartModeButton.IsEnabled = !busy;
            GlobalModeButton.IsEnabled = !busy;
        }
        if (!string.IsNullOrWhiteSpace(status))
        {
            if (MainPanel.Visibility == Visibility.Visible)
                StatusText.Text = status;
            else
                LoginStatusText.Text = status;
        }
    }
}
