/*
 * Acts as the WPF application object: it loads saved settings, builds the theme service, the main
 * view model and the main window, and shows that window. When the window closes, it writes the
 * view model's state, the theme preference and the window's placement back into settings. Settings
 * must load before the theme preference and view model options are applied, and placement is
 * applied before the window is shown. Unhandled dispatcher exceptions are appended to a
 * size-capped log beside the settings file, and a warning is shown for each new message.
 */
using System.IO;
using System.Windows;
using PortWho.Windows.Services;
using PortWho.Desktop.Services;
using PortWho.Desktop.Settings;
using PortWho.Presentation.Inspection;
using PortWho.Presentation.Services;
using PortWho.Presentation.ViewModels;

namespace PortWho.Desktop;

public partial class App : Application
{
    private DesktopSettings _settings = DesktopSettings.Default;

    /// <summary>
    /// 256 × 1024 = 262,144 bytes. The check happens before appending, so the file can pass this
    /// size by one entry before it is deleted.
    /// </summary>
    private const long MaximumErrorLogBytes = 256 * 1024;

    private ThemeService _theme;
    private MainViewModel _viewModel;
    private SettingsStore _settingsStore;
    private string _lastErrorShown;

    /// <summary>
    /// When set, OnStartup stops right after the base call, so only the application resources load.
    /// OnExit uses null-conditional calls because the view model and theme are then never created.
    /// </summary>
    internal static bool ResourcesOnly { get; set; }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        if (ResourcesOnly)
        {
            return;
        }

        DispatcherUnhandledException += OnDispatcherUnhandledException;

        _settingsStore = new SettingsStore(SettingsStore.DefaultPath);
        _settings = _settingsStore.Load();
        _theme = new ThemeService(Resources, Dispatcher);

        // The preference is set before Start so that the saved theme is the first one applied.
        _theme.SetPreference(_settings.Theme);
        _theme.Start();

        var clock = TimeProvider.System;

        _viewModel = new MainViewModel(
            new EndpointSource(new WindowsNetworkEndpointProvider(), () => new WindowsSnapshotInspector(), clock),
            new CachingSignatureVerifier(new WindowsSignatureVerifier()),
            new WpfClipboardService(),
            new WpfFileSaveService(() => MainWindow),
            new WindowsShellService(),
            new WindowsAppEnvironment(),
            clock);
        // A saved interval may match no offered option, so the nearest one is chosen instead.
        _viewModel.AutoRefreshOption = ClosestOption(_viewModel.AutoRefreshOptions, _settings.AutoRefreshSeconds);
        _viewModel.AutoRefreshEnabled = _settings.AutoRefresh;
        _viewModel.RestrictedNoticeDismissed = _settings.RestrictedNoticeDismissed;

        var window = new MainWindow(
            _viewModel,
            _theme,
            StartupOptions.Parse(e.Args),
            _settings.DetailsPaneWidth);

        ApplyPlacement(window, _settings.Window);
        // Saving on Closing reads the placement and pane width while the window still exists.
        window.Closing += (_, _) => SaveSettings(window);
        MainWindow = window;
        window.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _viewModel?.Dispose();
        _theme?.Dispose();
        base.OnExit(e);
    }

    /// <summary>
    /// With options of 5, 15 and 60 seconds and a saved value of 20, the differences are 15, 5 and
    /// 40, so 15 seconds wins. On a tie, MinBy keeps the earlier option.
    /// </summary>
    internal static AutoRefreshOption ClosestOption(IReadOnlyList<AutoRefreshOption> options, int seconds)
    {
        return options
                   .MinBy(option => Math.Abs(option.Interval.TotalSeconds - seconds))
               ?? options[0];
    }

    internal static void ApplyPlacement(Window window, WindowPlacement placement)
    {
        ArgumentNullException.ThrowIfNull(window);

        if (placement is not null)
        {
            WindowPlacements.RestoreWhenCreated(window, placement);
            return;
        }

        // Without a saved placement, the size is capped to a share of the work area but never
        // below the minimums. For example, Width 1400 on a 1280-wide area gives min(1400, 1177.6)
        // = 1177.6.
        var area = SystemParameters.WorkArea;
        window.Width = Math.Max(window.MinWidth, Math.Min(window.Width, area.Width * 0.92));
        window.Height = Math.Max(window.MinHeight, Math.Min(window.Height, area.Height * 0.9));
        window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
    }

    private void SaveSettings(MainWindow window)
    {
        // Both are null when startup stopped early, so nothing is saved then.
        if (_settingsStore is null || _viewModel is null)
        {
            return;
        }

        // The with expression copies the record and keeps any field not listed. The previous
        // placement is kept when Read returns null.
        _settings = _settings with
        {
            Theme = _theme?.Preference ?? ThemePreference.Auto,
            AutoRefresh = _viewModel.AutoRefreshEnabled,
            AutoRefreshSeconds = (int)_viewModel.AutoRefreshOption.Interval.TotalSeconds,
            RestrictedNoticeDismissed = _viewModel.RestrictedNoticeDismissed,
            DetailsPaneWidth = window.DetailsPaneWidth,
            Window = WindowPlacements.Read(window) ?? _settings.Window
        };

        _settingsStore.Save(_settings);
    }

    private void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        // Every occurrence is logged. The dialog is skipped only when the message equals the last
        // one shown, so alternating errors each show again.
        var logPath = WriteErrorLog(e.Exception);

        // A single failure should never tear the whole application down.
        e.Handled = true;
        if (_lastErrorShown == e.Exception.Message)
        {
            return;
        }

        _lastErrorShown = e.Exception.Message;
        var message = new System.Text.StringBuilder()
            .AppendLine("PortWho ran into an unexpected problem and recovered.")
            .AppendLine()
            .AppendLine(e.Exception.Message)
            .AppendLine()
            .Append(logPath is null ? "The details could not be saved." : $"Details were saved to:\n{logPath}")
            .ToString();

        MessageBox.Show(MainWindow, message, "PortWho", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    private static string WriteErrorLog(Exception exception)
    {
        try
        {
            var path = Path.Combine(
                Path.GetDirectoryName(SettingsStore.DefaultPath),
                "error.log");

            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Returning null makes the notice say the details could not be saved.
            if (!SettingsStore.IsSafeToWrite(path))
            {
                return null;
            }

            // Bounded, so a persistent failure cannot fill someone's disk.
            if (File.Exists(path) && new FileInfo(path).Length > MaximumErrorLogBytes)
            {
                // The whole file is dropped, not trimmed, so earlier entries are lost once the cap
                // is passed.
                File.Delete(path);
            }

            File.AppendAllText(
                path,
                $"[{DateTimeOffset.Now:O}] PortWho {BuildInfo.Current.Version}{Environment.NewLine}{exception}{Environment.NewLine}{Environment.NewLine}");

            return path;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            // Giving up on the log must never become its own unhandled exception.
            return null;
        }
    }
}
