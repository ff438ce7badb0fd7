/*
 * Boots a single-instance tray dictation app. A named mutex turns away second launches, a
 * singleton service container is built, and the saved UI language and theme are applied. Then
 * either the main window and tray icon or an onboarding sign-in window appears.
 * WireAuthenticatedServices sets up each signed-in session; its tail, run once per process,
 * connects hotkey press and release to recording, pastes engine results, records stats and drives
 * the overlay. Losing auth goes through HandleSignOut, which tears the session down and reopens
 * onboarding, with _servicesWired and _handlersWired keeping repeated calls from doubling work.
 */
using System;
using System.Globalization;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using AutoUpdaterDotNET;
using H.NotifyIcon;
using Microsoft.Extensions.DependencyInjection;
using Lanvatro.Services;
using Lanvatro.Views;
using Lanvatro.Resources;

namespace Lanvatro;

public partial class App : Application
{
    /// <summary>
    /// Kept in a static field for the process lifetime so the named mutex stays held until OnExit
    /// disposes it; while held, a new launch gets createdNew false.
    /// </summary>
    private static Mutex? _mutex;
    private TaskbarIcon? _trayIcon;
    /// <summary>
    /// Set only after SetupTrayIcon has attached its handlers and menu; HandleSignOut clears it
    /// together with the icon, and HasTrayIcon reports it.
    /// </summary>
    private bool _trayIconReady;
    private DictationOverlayWindow? _overlay;
    /// <summary>
    /// True from a WireAuthenticatedServices run until the next HandleSignOut, so session setup and
    /// teardown each happen once per sign-in.
    /// </summary>
    private bool _servicesWired;
    /// <summary>
    /// Never reset, so event subscriptions, the reconnect loop, the updater and the overlay are
    /// created at most once per process.
    /// </summary>
    private bool _handlersWired;

    /// <summary>
    /// Assigned once in OnStartup; a duplicate launch returns before that, which is why OnExit
    /// checks it for null.
    /// </summary>
    public static IServiceProvider Services { get; private set; } = null!;

    public bool HasTrayIcon => _trayIconReady;

    protected override void OnStartup(StartupEventArgs e)
    {
        // With initiallyOwned true, the first process owns the mutex at once; createdNew comes
        // back false when another process already created it.
        _mutex = new Mutex(true, "LanvatroDesktopApp", out var createdNew);
        if (!createdNew)
        {
            MessageBox.Show(Strings.App_AlreadyRunning, Strings.MainWindow_AppName, MessageBoxButton.OK);
            Current.Shutdown();
            // Returning before base.OnStartup and the container setup means the duplicate process
            // builds no services and opens no windows.
            return;
        }

        base.OnStartup(e);

        // DI setup
        var services = new ServiceCollection();
        // Every registration is a singleton, so each GetRequiredService call here returns the same
        // instance, and the handlers below share state such as engine.State.
        services.AddSingleton<SettingsService>();
        services.AddSingleton<DatabaseService>();
        services.AddSingleton<ApiClient>();
        services.AddSingleton<LanvatroWebSocket>();
        services.AddSingleton<AudioRecorder>();
        services.AddSingleton<LanvatroEngine>();
        services.AddSingleton<AuthManager>();
        services.AddSingleton<HotKeyManager>();
        services.AddSingleton<PasteManager>();
        services.AddSingleton<SyncManager>();
        services.AddSingleton<StatsSyncManager>();
        services.AddSingleton<UpdateService>();
        Services = services.BuildServiceProvider();

        // Apply saved UI language at startup so the entire XAML tree
        // resolves the right .resx culture on first paint.
        var earlySettings = Services.GetRequiredService<SettingsService>();
        var savedLang = earlySettings.Settings.UILanguage;
        // Any other stored value, null included, falls back to English, so CultureInfo is only
        // ever built from one of the two names.
        if (savedLang != "en" && savedLang != "uk") savedLang = "en"; // whitelist
        var uiCulture = new System.Globalization.CultureInfo(savedLang);
        System.Threading.Thread.CurrentThread.CurrentUICulture = uiCulture;
        // Setting the default as well as the current thread makes threads created later resolve
        // resources in the same culture.
        System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = uiCulture;

        // Apply saved theme before creating any windows
        ThemeManager.ApplyTheme(ThemeManager.ParseTheme(earlySettings.Settings.Theme));

        var auth = Services.GetRequiredService<AuthManager>();

        // Authenticated: show main window and tray icon right away.
        // Otherwise show the onboarding window until sign-in succeeds.
        if (auth.IsAuthenticated)
        {
            // Order matters: SetupTrayIcon takes the icon from the MainWindow instance, so calling
            // it first would return without an icon.
            ShowMainWindow();
            SetupTrayIcon();
        }
        else
        {
            var onboarding = new OnboardingView();
            var splash = new Window
            {
                Title = Strings.MainWindow_AppName,
                Width = 480,
                Height = 400,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                Background = Brushes.Transparent,
                Content = onboarding,
                ResizeMode = ResizeMode.NoResize
            };
            // The new main window is shown before the splash closes, so a window stays open
            // throughout the switch.
            onboarding.OnAuthSuccess += () =>
            {
                splash.Hide();
                ShowMainWindow();
                SetupTrayIcon();
                splash.Close();
                WireAuthenticatedServices();
            };
            splash.Show();
        }

        // Runs after the branch so the signed-in path wires services once the main window exists;
        // the signed-out path defers it to OnAuthSuccess.
        if (auth.IsAuthenticated)
            WireAuthenticatedServices();

        auth.OnAuthLost += () =>
        {
            // The event may be raised off the UI thread, so HandleSignOut is marshalled onto it,
            // where windows can be created and closed.
            Dispatcher.Invoke(() => HandleSignOut());
        };
    }

    private void HandleSignOut()
    {
        // OnAuthLost can fire more than once for one loss (both syncs answered 401); only the
        // first finds the services wired, so one sign-in window opens.
        if (!_servicesWired) return;
        // Session pieces are dropped first (Pro flag, hotkey hook, socket, overlay), then a new
        // sign-in window opens, and only then is the old main window closed and its tray icon
        // released.
        var engine = Services.GetRequiredService<LanvatroEngine>();
        engine.IsProUser = false;
        Services.GetRequiredService<HotKeyManager>().Uninstall();
        Services.GetRequiredService<LanvatroWebSocket>().Disconnect();
        _overlay?.HideOverlay();
        // Cleared so the next sign-in connects, installs the hook and syncs again.
        _servicesWired = false;

        // Kept in a local so the old main window can still be closed after the sign-in window has
        // been created.
        var mainWin = MainWindow;

        // Show the onboarding window again until the user signs back in
        var onboarding = new OnboardingView();
        var splash = new Window
        {
            Title = Strings.MainWindow_AppName,
            Width = 480,
            Height = 400,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            Background = Brushes.Transparent,
            Content = onboarding,
            ResizeMode = ResizeMode.NoResize
        };
        onboarding.OnAuthSuccess += () =>
        {
            splash.Hide();
            ShowMainWindow();
            SetupTrayIcon();
            splash.Close();
            WireAuthenticatedServices();
        };
        splash.Show();

        // The flag is set before Close so MainWindow sees it while closing.
        if (mainWin is MainWindow mw)
            mw.ForceClose = true;
        mainWin?.Close();

        // Reset tray icon
        _trayIcon?.Dispose();
        _trayIcon       = null;
        _trayIconReady  = false;
    }

    private void ShowMainWindow()
    {
        // Each call builds a fresh window and view model; assigning MainWindow is what
        // SetupTrayIcon and ShowOrFocusMainWindow later read.
        var window = new MainWindow();
        window.DataContext = new Lanvatro.ViewModels.MainViewModel();
        window.Show();
        MainWindow = window;
    }

    private void WireAuthenticatedServices()
    {
        // Both the startup path and each sign-in call this; HandleSignOut clears the flag, so what
        // follows up to the handlers runs once per sign-in.
        if (_servicesWired) return;
        _servicesWired = true;

        var auth     = Services.GetRequiredService<AuthManager>();
        var db       = Services.GetRequiredService<DatabaseService>();

        // Prune local transcription cache on startup (7-day retention)
        db.PruneOldTranscriptions(7);

        var wsService = Services.GetRequiredService<LanvatroWebSocket>();
        var engine    = Services.GetRequiredService<LanvatroEngine>();
        // The informational version may carry a "+metadata" suffix; splitting keeps the part
        // before it, so "1.4.2+abc123" becomes "1.4.2", and a missing attribute gives "0.0.0".
        var rawVersion = Assembly.GetExecutingAssembly()
            .GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion.Split('+')[0] ?? "0.0.0";
        wsService.Configure("windows", rawVersion);

        // Fetch plan after successful auth, updating in-memory state only.
        var apiClient = Services.GetRequiredService<ApiClient>();
        // Runs off the UI thread without being awaited; only the exact string "pro" turns Pro on,
        // and any other plan sets it false.
        _ = Task.Run(async () =>
        {
            try
            {
                var plan = await apiClient.FetchPlanAsync();
                engine.IsProUser = plan == "pro";
            }
            catch { /* fallback — fails closed (isProUser = false) */ }
        });

        // Wire hotkey manager
        var hotkeyManager = Services.GetRequiredService<HotKeyManager>();
        // Installed on every sign-in because HandleSignOut uninstalls it.
        hotkeyManager.Install();

        // Load saved hotkey
        var settings = Services.GetRequiredService<SettingsService>();
        var savedModifiers = settings.Settings.HotkeyModifiers ?? "";
        // For example "Ctrl+Shift" yields Control|Shift; an unknown name adds None and so is
        // ignored, and an empty setting leaves None.
        var modNames = savedModifiers.Split('+', StringSplitOptions.RemoveEmptyEntries);
        var mods = ModifierKeys.None;
        foreach (var m in modNames)
        {
            mods |= m.Trim() switch
            {
                "Ctrl" => ModifierKeys.Control,
                "Shift" => ModifierKeys.Shift,
                "Alt" => ModifierKeys.Alt,
                "Win" => ModifierKeys.Windows,
                _ => ModifierKeys.None
            };
        }
        // If the saved key name doesn't parse as a Key, no hotkey is set from settings.
        if (Enum.TryParse(settings.Settings.HotkeyKey, out Key key))
            hotkeyManager.SetHotKey(mods, key, settings.Settings.HotkeyMode);

        // Sync dictionary and snippets on authentication
        var syncManager = Services.GetRequiredService<SyncManager>();
        // Both syncs start at once and are not awaited, so sign-in isn't held up by them.
        _ = syncManager.SyncDictionaryAsync();
        _ = syncManager.SyncSnippetsAsync();

        // Start WebSocket for real-time plan tier updates
        _ = wsService.ConnectAsync(auth.SessionToken);

        // Event handlers, the reconnect loop, the updater and the overlay are set up once per
        // process and stay through sign-out, so no sign-in subscribes them a second time.
        if (_handlersWired) return;
        _handlersWired = true;

        // The update handler is marshalled onto the UI thread.
        wsService.OnUpdateAvailable += (version, url) =>
        {
            var updateSvc = Services.GetRequiredService<UpdateService>();
            Dispatcher.Invoke(() => updateSvc.HandleUpdateAvailable(version, url));
        };
        // Started once with no cancellation, so it keeps running across sign-outs for the life of
        // the process.
        _ = wsService.ReconnectLoopAsync(System.Threading.CancellationToken.None);

        // Wire result -> paste
        var paste = Services.GetRequiredService<PasteManager>();
        var statsSync = Services.GetRequiredService<StatsSyncManager>();
        // From Idle, the focused window is captured before recording starts, so the paste returns
        // to the app that had focus at press time. While Recording, a press stops only in toggle
        // or double_tap mode, since hold mode stops on release. Any other state ignores the press.
        hotkeyManager.HotKeyPressed += () =>
        {
            Dispatcher.Invoke(() =>
            {
                var mode = settings.Settings.HotkeyMode;
                if (engine.State == Models.LanvatroState.Idle)
                {
                    paste.CaptureTargetWindow();
                    engine.StartRecording();
                }
                else if (engine.State == Models.LanvatroState.Recording)
                {
                    if (mode == "toggle" || mode == "double_tap")
                        _ = engine.StopAndProcessAsync();
                }
            });
        };
        // Only hold mode stops on release; in the other modes, releasing the key does nothing.
        hotkeyManager.HotKeyReleased += () =>
        {
            Dispatcher.Invoke(() =>
            {
                if (engine.State == Models.LanvatroState.Recording &&
                    settings.Settings.HotkeyMode == "hold")
                    _ = engine.StopAndProcessAsync();
            });
        };
        // The paste runs on whichever thread raises ResultReady; only the stats work is queued to
        // the UI thread.
        engine.ResultReady += text =>
        {
            // Capture synchronously — LastRecordingDurationMs is reset at the next StartRecording
            var durationMs = engine.LastRecordingDurationMs;

            // Paste stays synchronous
            try { paste.PasteText(text, settings.Settings.PasteMethod); }
            catch { /* paste failure is non-fatal */ }

            // Stats accumulation runs on the UI thread
            _ = Dispatcher.BeginInvoke(() =>
            {
                // Only spaces split words: "  hello  world " trims to "hello  world", and dropping
                // the empty entries leaves 2. Tabs and newlines don't separate words.
                var wordCount = string.IsNullOrWhiteSpace(text)
                    ? 0
                    : text.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries).Length;

                // A zero duration skips adding a stat, but the flush below still runs.
                if (durationMs > 0)
                    statsSync.AddStat(wordCount, durationMs);

                // Started without awaiting, so the UI thread isn't held by the flush.
                statsSync.FlushAsync();
            });
        };

        // Configure auto-updater
        AutoUpdater.RunUpdateAsAdmin = false;
        AutoUpdater.ShowRemindLaterButton = true;
        AutoUpdater.ShowSkipButton = false;
        AutoUpdater.ReportErrors = false;
        AutoUpdater.Mandatory = false;
        // These static settings have to be in place before AutoUpdater.Start below.
        AutoUpdater.HttpUserAgent = "Lanvatro-Windows";

        // Handle camelCase update JSON from the backend
        AutoUpdater.ParseUpdateInfoEvent += ParseUpdateInfoJson;

        // Force TLS 1.2/1.3
        System.Net.ServicePointManager.SecurityProtocol =
            System.Net.SecurityProtocolType.Tls12 | System.Net.SecurityProtocolType.Tls13;

        // Check for updates on startup
        AutoUpdater.Start("https://dictation-updates.example/v1/updates/windows");

        // UpdateService: mark the first alert, then start the service
        var updateService = Services.GetRequiredService<UpdateService>();
        // Only the first alert is marked; later UpdateAvailable events return at once.
        updateService.UpdateAvailable += () =>
        {
            if (!updateService.IsFirstAlert) return;
            Current.Dispatcher.Invoke(() => updateService.MarkAlerted());
        };
        // The handler is attached before Start so an event raised during Start isn't missed.
        updateService.Start();

        // Wire dictation overlay
        _overlay = new DictationOverlayWindow();
        // BeginInvoke queues the work without blocking the engine's thread. Recording and
        // Processing both show the overlay for that state, Idle hides it, and any other state
        // leaves it as it is.
        engine.StateChanged += state => Dispatcher.BeginInvoke(() =>
        {
            switch (state)
            {
                case Models.LanvatroState.Recording:    _overlay.ShowForState(state); break;
                case Models.LanvatroState.Processing:   _overlay.ShowForState(state); break;
                case Models.LanvatroState.Idle:         _overlay.HideOverlay();         break;
                default: break;
            }
        });
        var recorder = Services.GetRequiredService<AudioRecorder>();
        // Levels are dropped once recording has ended, since queued callbacks can run after the
        // state has moved on to Processing.
        recorder.AudioLevelChanged += level => Dispatcher.BeginInvoke(() =>
        {
            if (engine.State == Models.LanvatroState.Recording)
                _overlay.UpdateAudioLevel(level);
        });
    }

    /// <summary>
    /// Returns with _trayIconReady false if MainWindow isn't a MainWindow or reading its icon
    /// throws. Handlers are added on each call, but HandleSignOut disposes the old icon, so they
    /// don't pile up on one instance.
    /// </summary>
    private void SetupTrayIcon()
    {
        // Use the tray icon instance declared in MainWindow's XAML.
        try
        {
            if (MainWindow is MainWindow mw)
                _trayIcon = mw.TrayIcon;
            else
                return;
        }
        catch (Exception)
        {
            _trayIcon = null;
            return;
        }

        _trayIcon.TrayMouseDoubleClick += (_, _) => { ShowOrFocusMainWindow(); };
        _trayIcon.TrayLeftMouseUp += (_, _) => { ShowOrFocusMainWindow(); };

        var contextMenu = new System.Windows.Controls.ContextMenu();
        var openItem = new System.Windows.Controls.MenuItem { Header = Strings.App_Open };
        openItem.Click += (_, _) => { ShowOrFocusMainWindow(); };
        contextMenu.Items.Add(openItem);
        contextMenu.Items.Add(new System.Windows.Controls.Separator());
        var quitItem = new System.Windows.Controls.MenuItem { Header = Strings.App_Quit };
        // The icon is disposed before shutdown so it leaves the tray first.
        quitItem.Click += (_, _) => { _trayIcon?.Dispose(); Application.Current.Shutdown(); };
        contextMenu.Items.Add(quitItem);

        _trayIcon.ContextMenu = contextMenu;
        _trayIconReady = true;
    }

    /// <summary>
    /// Restores a hidden or minimized window, then brings it to the front.
    /// </summary>
    private void ShowOrFocusMainWindow()
    {
        if (MainWindow == null) return;
        if (!MainWindow.IsVisible)
            MainWindow.Show();
        MainWindow.WindowState = WindowState.Normal;
        MainWindow.Activate();
        MainWindow.Focus();
    }

    /// <summary>Parses the backend's camelCase JSON format into AutoUpdater's expected PascalCase format.</summary>
    private static void ParseUpdateInfoJson(ParseUpdateInfoEventArgs args)
    {
        // GetProperty throws when "version" or "url" is missing, so both are required. "changelog"
        // is optional, "mandatory" counts only with a nested "value", and a checksum is set only
        // when both "value" and "hashingAlgorithm" are present.
        using var doc   = System.Text.Json.JsonDocument.Parse(args.RemoteData);
        var       root  = doc.RootElement;

        var info = new UpdateInfoEventArgs
        {
            CurrentVersion = root.GetProperty("version").GetString(),
            DownloadURL    = root.GetProperty("url").GetString()
        };

        if (root.TryGetProperty("changelog", out var changelog))
            info.ChangelogURL = changelog.GetString();

        if (root.TryGetProperty("mandatory", out var mandatory) &&
            mandatory.TryGetProperty("value", out var mandatoryVal))
        {
            info.Mandatory = new Mandatory { Value = mandatoryVal.GetBoolean() };
        }

        if (root.TryGetProperty("checksum", out var checksum) &&
            checksum.TryGetProperty("value", out var csVal) &&
            checksum.TryGetProperty("hashingAlgorithm", out var csAlgo))
        {
            info.CheckSum = new CheckSum
            {
                Value            = csVal.GetString(),
                HashingAlgorithm = csAlgo.GetString()
            };
        }

        args.UpdateInfo = info;
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // A second launch shuts down before Services is built and has nothing to dispose.
        if (Services == null) { base.OnExit(e); return; }
        // Windows and the tray icon go first, then the services, with the mutex released last.
        _overlay?.Close();
        _trayIcon?.Dispose();
        Services.GetRequiredService<HotKeyManager>().Dispose();
        Services.GetRequiredService<LanvatroWebSocket>().Dispose();
        Services.GetRequiredService<DatabaseService>().Dispose();
        Services.GetRequiredService<ApiClient>().Dispose();
        Services.GetRequiredService<StatsSyncManager>().Dispose();
        _mutex?.Dispose();
        base.OnExit(e);
    }
}
