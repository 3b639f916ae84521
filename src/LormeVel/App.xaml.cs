/*
 * Acts as the WPF application object and routes open requests into a queue that is drained on the
 * dispatcher. Requests come from its own command line and from other processes through the
 * InstanceBroker. The queue drain reuses the last active window or creates a new one. With
 * QuickStart on, the app stays alive without windows and keeps a hidden pre-built window ready.
 * "--background" starts in that mode and "--stop-background" ends it when idle. The class also
 * swaps the light or dark resource dictionary, refreshes commercial state every six hours, deletes
 * registered project folders when the last window closes, and handles full exit and language
 * restarts.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;
using PdfSharp.Fonts;

namespace LormeVel;

public partial class App : Application
{
    private readonly InstanceBroker _broker;
    private readonly string[] _args;
    private readonly List<MainWindow> _windows = [];
    /// <summary>
    /// Target for the next request; set on every Activated event and, when it closes, replaced by
    /// the last remaining window in _windows.
    /// </summary>
    private MainWindow? _lastActive;
    /// <summary>
    /// Hidden window already built with Prepare() while the app has no windows; CreateWindow takes
    /// it instead of constructing a new one.
    /// </summary>
    private MainWindow? _prepared;
    private readonly Queue<string[]> _requests = new();
    private bool _exiting;
    private bool _draining;
    internal UserPreferences Preferences { get; private set; } = UserPreferences.Load();
    private readonly HashSet<string> _projectFolders = new(StringComparer.OrdinalIgnoreCase);
    private bool _themeApplied;
    internal CommercialServices Commercial { get; } = new();
    /// <summary>
    /// In test builds the Pro flag comes from preferences instead of the licence.
    /// </summary>
    internal bool IsPro => CommercialServices.TestBuild
        ? Preferences.TestPro
        : Commercial.IsLicensed;
    private DispatcherTimer? _commercialTimer;
    private bool _commercialBusy;
    internal bool IsDark { get; private set; }
    public App() : this(new(), Array.Empty<string>())
    {
    }

    internal App(InstanceBroker broker, string[] args)
    {
        _broker = broker;
        _args = args;
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Background mode requires "--background" as the only argument; without QuickStart there
        // is nothing to keep warm, so the process exits at once.
        bool background = _args.Length == 1 && _args[0] == "--background";
        if (background && !Preferences.QuickStart)
        {
            Shutdown();
            return;
        }
        GlobalFontSettings.FontResolver = new InstalledFontResolver();
        ApplyTheme();
        Commercial.Load();
        _commercialTimer = new(DispatcherPriority.Background) { Interval = TimeSpan.FromHours(6) };
        _commercialTimer.Tick += async (_, _) => await CheckCommercialAsync();
        _commercialTimer.Start();
        // Runs the first commercial check once the dispatcher is idle instead of waiting six hours
        // for the first timer tick.
        _ = Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(async () => await CheckCommercialAsync()));
        SystemEvents.UserPreferenceChanged += WindowsThemeChanged;
        // The broker callback hops onto the dispatcher, so queue and window state are only touched
        // on the UI thread; the broker gets AcceptRequest's bool back as a task.
        _broker.Listen(args => Dispatcher.InvokeAsync(() => AcceptRequest(args)).Task);
        if (!background)
            AcceptRequest(_args);
        else
            ScheduleWarmWindow();
    }

    /// <summary>
    /// Returns false to reject a request: while exiting, on a stop request while any window, queued
    /// request or drain exists, or when 128 requests are already queued. A stop sets _exiting
    /// immediately and shuts down 350 ms later.
    /// </summary>
    private bool AcceptRequest(string[] args)
    {
        if (_exiting) return false;
        if (args.Length == 1 && args[0] == "--stop-background")
        {
            if (_windows.Count != 0 || _requests.Count != 0 || _draining) return false;
            _exiting = true;
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(350) };
            timer.Tick += (_, _) => { timer.Stop(); Shutdown(); };
            timer.Start();
            return true;
        }
        if (args.Length == 1 && args[0] == "--background") return true;
        if (_requests.Count >= 128) return false;
        _requests.Enqueue(args);
        // Every enqueue posts a drain; extra posts return at the _draining guard, and a drain in
        // progress picks up new items in its loop.
        _ = Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(DrainRequests));
        return true;
    }

    /// <summary>
    /// The await inside the loop yields to the dispatcher, so more requests can arrive meanwhile;
    /// _draining keeps a second drain from starting alongside.
    /// </summary>
    private async void DrainRequests()
    {
        if (_draining || _exiting) return;
        _draining = true;
        try
        {
            while (!_exiting && _requests.TryDequeue(out var args))
            {
                var window = _lastActive;
                // For example, if the first queued request leaves the last window busy, the second
                // request gets a fresh window.
                if (window is null || window.IsBusy || !window.IsEnabled) window = CreateWindow();
                else Reveal(window);
                // An empty argument list only shows or creates a window.
                if (args.Length == 0) continue;
                try { await window.OpenFilesAsync(args, false); }
                catch (Exception ex) { DesignDialog.Show(window, ex.Message, "Datei öffnen", MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK, "Statisch exportieren"); }
            }
        }
        finally
        {
            _draining = false;
        }
    }
    private static void Reveal(MainWindow window)
    {
        if (!window.IsVisible) window.Show();
        if (window.WindowState == WindowState.Minimized) SystemCommands.RestoreWindow(window);
        window.Activate();
    }

    internal MainWindow CreateWindow()
    {
        var window = _prepared ?? new MainWindow();
        _prepared = null;
        _windows.Add(window);
        window.Activated += (_, _) => _lastActive = window;
        // When the last window closes, folders are deleted first. The app then shuts down to
        // install a queued update, or shuts down when QuickStart is off or an exit is in progress
        // with nothing queued. Otherwise it keeps running and schedules a warm window.
        window.Closed += (_, _) =>
        {
            _windows.Remove(window);
            if (ReferenceEquals(_lastActive, window)) _lastActive = _windows.LastOrDefault();
            if (_windows.Count == 0)
            {
                CleanProjectFolders();
                if (!_exiting && !_draining && _requests.Count == 0
                    && Preferences.AutoUpdate && Preferences.InstallOnExit
                    && Commercial.QueueInstall())
                {
                    _exiting = true;
                    Shutdown();
                }
                else if ((!Preferences.QuickStart || _exiting) && _requests.Count == 0)
                {
                    Shutdown();
                }
                else ScheduleWarmWindow();
            }
        };
        _lastActive = window;
        MainWindow = window;
        window.Prepare();
        window.RefreshPreferences();
        // Re-reads the system dark setting for each new window; ApplyTheme does nothing when the
        // result is unchanged.
        if (Preferences.Theme == "windows") ApplyTheme();
        Reveal(window);
        return window;
    }
    private void ScheduleWarmWindow() => _ = Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() =>
    {
        // Conditions are checked again at idle time because windows or an exit may have appeared
        // since scheduling.
        if (_exiting || !Preferences.QuickStart || _windows.Count != 0 || _prepared != null) return;
        _prepared = new MainWindow();
        _prepared.Prepare();
    }));

    internal void RetainProjectFolders(IEnumerable<string> paths)
    {
        foreach (var path in paths) _projectFolders.Add(path);
    }

    /// <summary>
    /// Deletion errors are ignored and the set is cleared anyway, so a failed folder is not
    /// retried.
    /// </summary>
    private void CleanProjectFolders()
    {
        foreach (var folder in _projectFolders)
        {
            try { Directory.Delete(folder, recursive: true); }
            catch { }
        }
        _projectFolders.Clear();
    }

    internal void SetPreferences(UserPreferences preferences)
    {
        // Saved before being swapped in, so a failing Save leaves the current preferences active.
        preferences.Save();
        Preferences = preferences;
        ApplyTheme();
        foreach (var window in _windows.ToArray()) window.RefreshPreferences();
    }

    private async Task CheckCommercialAsync()
    {
        if (_commercialBusy || _exiting) return;
        _commercialBusy = true;
        try
        {
            try { await Commercial.RefreshAsync(); } catch (Exception) { }
            if (Preferences.AutoUpdate && !CommercialServices.TestBuild)
            {
                try { await Commercial.CheckUpdateAsync(); }
                catch (Exception) { }
            }
        }
        finally { _commercialBusy = false; }
    }

    internal string[] GetLanguageRestartFiles()
    {
        if (_draining || _requests.Count != 0 || _exiting) throw new InvalidOperationException(L.T("Bitte warten, bis alle Dokumente geöffnet sind."));
        var files = _windows.SelectMany(w => w.GetLanguageRestartFiles()).ToArray();
        const int maxRestartBytes = 26_000;
        // Each path is estimated at two bytes per character plus four. For example, 100 paths of
        // 120 characters give 100 × 244 = 24,400 bytes, which is allowed; 107 such paths give
        // 26,108, which exceeds the cap.
        if (files.Length > 256 || files.Sum(f => f.Length * 2L + 4) > maxRestartBytes)
            throw new InvalidOperationException(L.T("Bitte einige Dokumente schließen, bevor die Sprache gewechselt wird."));
        return files;
    }

    internal void RestartForLanguage(string[] files)
    {
        // _exiting blocks new requests and the install branch in the Closed handler. If a window
        // stays open after Close, the restart is abandoned and _exiting is cleared.
        _exiting = true;
        CommercialServices.CancelPending();
        foreach (var window in _windows.ToArray())
        {
            window.Close();
            if (_windows.Contains(window)) { _exiting = false; return; }
        }
        Program.RestartFiles = files;
        if (!Dispatcher.HasShutdownStarted) Shutdown();
    }

    internal void ExitCompletely(bool install = false)
    {
        // An explicit install aborts the exit when it cannot be queued; otherwise queuing follows
        // the install-on-exit preferences and its result is ignored.
        if (install && !Commercial.QueueInstall())
            return;
        if (!install && Preferences.AutoUpdate && Preferences.InstallOnExit)
            Commercial.QueueInstall();
        _exiting = true;
        foreach (var window in _windows.ToArray())
        {
            window.Close();
            // A cancelled close also cancels any pending install queued above.
            if (_windows.Contains(window)) { _exiting = false; CommercialServices.CancelPending(); return; }
        }
        _requests.Clear();
        if (!Dispatcher.HasShutdownStarted) Shutdown();
    }

    private void WindowsThemeChanged(object sender, UserPreferenceChangedEventArgs e) => RefreshWindowsTheme();

    internal void RefreshWindowsTheme()
    {
        // SystemEvents may raise this on another thread, so the theme check is posted to the
        // dispatcher.
        if (!Dispatcher.HasShutdownStarted)
            Dispatcher.BeginInvoke(() => { if (Preferences.Theme == "windows") ApplyTheme(); });
    }

    private void ApplyTheme()
    {
        // && binds tighter than ||, so dark means "dark", or "windows" with the system in dark
        // mode.
        bool dark = Preferences.Theme == "dark" || Preferences.Theme == "windows"
            && UserPreferences.WindowsDark();
        if (_themeApplied && IsDark == dark) return;
        _themeApplied = true;
        IsDark = dark;
        // Replaces the first merged dictionary in place, which must be the theme dictionary.
        Resources.MergedDictionaries[0] = new()
        {
            Source = new(dark ? "pack://application:,,,/Design/Dark.xaml" : "pack://application:,,,/Design/Light.xaml")
        };
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _commercialTimer?.Stop();
        SystemEvents.UserPreferenceChanged -= WindowsThemeChanged;
        // Also cleans up when shutdown happens without the last window closing.
        CleanProjectFolders();
        base.OnExit(e);
    }
}
