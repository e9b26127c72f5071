/*
 * Starts the application. It applies the theme and render settings, hooks the global exception
 * handlers and starts migrating the history database on the thread pool. While that runs, it
 * builds a container of singletons and creates and shows the main window. The main view model is
 * asked for its first page only after the migration finishes; if migration fails, an error box is
 * shown and the app exits with code 1. Finally, an audit entry and the collected timing trace are
 * written in the background.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Threading;

using Microsoft.Extensions.DependencyInjection;

using Platform.App.Services;
using Platform.App.ViewModels;
using Platform.Data;
using Platform.Security;
using Platform.Windows;

namespace Platform.App;

/// <summary>Composition root. The database is migrated on a background thread while the main window is
/// created and shown.</summary>
public partial class App : Application
{
    private ServiceProvider? _services;
    /// <summary>
    /// Filled by Mark during OnStartup and written to startup.log once all marks are taken.
    /// </summary>
    private readonly List<string> _trace = new();
    private static readonly Stopwatch Clock = Stopwatch.StartNew();
    /// <summary>
    /// Each entry right-aligns elapsed milliseconds to six characters, for example "   153 ms
    /// services built", measured from when App's static Clock was initialised.
    /// </summary>
    private void Mark(string what) => _trace.Add($"{Clock.ElapsedMilliseconds,6} ms  {what}");

    /// <summary>
    /// async void so the window is shown before migration completes; the code after the await
    /// resumes on the UI dispatcher.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        if (Environment.GetEnvironmentVariable("WIP_THEME") == "none")
            ThemeMode = ThemeMode.None;
        // Before any window exists.
        RenderSettings.Apply();
        base.OnStartup(e);
        // Registered before any service or window is constructed, so failures from that point on
        // reach a handler.
        DispatcherUnhandledException += OnUnhandled;
        AppDomain.CurrentDomain.UnhandledException += (_, a) => { if (a.ExceptionObject is Exception x) ErrorLog.Write("AppDomain", x); };
        // SetObserved marks the faulted task's exception as handled after it is logged.
        TaskScheduler.UnobservedTaskException += (_, a) => { ErrorLog.Write("Task", a.Exception); a.SetObserved(); };

        Mark("OnStartup");
        var db = new Database(Path.Combine(AppInfo.DataDirectory, "history.db"));
        var dbReady = Task.Run(db.Migrate);

        var services = new ServiceCollection();
        services.AddSingleton(db);
        services.AddSingleton<HistoryStore>();
        services.AddSingleton<UninstallerStore>();
        services.AddSingleton<SharedState>();
        services.AddSingleton<SystemInventoryCollector>();
        services.AddSingleton<EventLogCollector>();
        services.AddSingleton<DeviceCollector>();
        services.AddSingleton<SecurityCollector>();
        services.AddSingleton<UpdateCollector>();
        services.AddSingleton<HealthAssessmentService>();
        services.AddSingleton<ApplicationDiscoveryService>();
        // Resolves MainViewModel only on first Value, so a service taking the Lazy does not build
        // the main view model while being constructed itself.
        services.AddSingleton(p => new Lazy<MainViewModel>(p.GetRequiredService<MainViewModel>));
        services.AddSingleton<OverviewViewModel>();
        services.AddSingleton<DoctorViewModel>();
        // Loaded immediately on the UI thread, before the provider exists, and registered as a
        // ready instance.
        services.AddSingleton(SecuritySettings.Load(AppInfo.DataDirectory));
        services.AddSingleton<SecurityPageViewModel>();
        services.AddSingleton<SoftwareViewModel>();
        services.AddSingleton<UninstallerViewModel>();
        services.AddSingleton<DiskViewModel>();
        services.AddSingleton<MonitorViewModel>();
        services.AddSingleton<BrokerClient>();
        services.AddSingleton<RepairViewModel>();
        services.AddSingleton<RegistryViewModel>();
        services.AddSingleton<PerformanceViewModel>();
        services.AddSingleton<PreparationViewModel>();
        services.AddSingleton<HistoryViewModel>();
        services.AddSingleton<SettingsViewModel>();
        services.AddSingleton<MainViewModel>();
        services.AddSingleton<MainWindow>();
        _services = services.BuildServiceProvider();
        Mark("services built");

        var main = _services.GetRequiredService<MainWindow>();
        Mark("window created");
        MainWindow = main;
        main.Show();
        Mark("window shown");

        try { await dbReady; }
        catch (Exception ex) { MessageBox.Show("The history database could not be opened: " + ex.Message, AppInfo.ProductName, MessageBoxButton.OK, MessageBoxImage.Error); Shutdown(1); return; }
        Mark("database ready");

        var mainViewModel = _services.GetRequiredService<MainViewModel>();
        // The first page may be named on the command line after --page.
        var first = e.Args.SkipWhile(a => !a.Equals("--page", StringComparison.OrdinalIgnoreCase)).Skip(1).FirstOrDefault();
        mainViewModel.Start(first);
        Mark("first page requested");

        // Off the critical path.
        _ = Task.Run(() =>
        {
            try { _services.GetRequiredService<HistoryStore>().Audit("User", "AppStarted", new { version = AppInfo.Version }); }
            catch (Exception ex) { ErrorLog.Write("Audit", ex); }
            try { File.WriteAllLines(Path.Combine(AppInfo.DataDirectory, "startup.log"), _trace); } catch (IOException) { }
        });
    }

    private void OnUnhandled(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        var log = ErrorLog.Write("UI", e.Exception);
        // An empty path from ErrorLog.Write means nothing was saved, and the location line is left
        // out.
        var where = log.Length > 0 ? "\n\nDetails were saved to:\n" + log : "";
        if (MessageBox.Show("Something went wrong: " + e.Exception.Message + where + "\n\nCopy the details to the clipboard?",
                AppInfo.ProductName, MessageBoxButton.YesNo, MessageBoxImage.Error, MessageBoxResult.No) == MessageBoxResult.Yes)
        {
            // Another process holding the clipboard makes SetText throw; the copy is then silently
            // skipped.
            try { Clipboard.SetText(e.Exception.ToString()); } catch (System.Runtime.InteropServices.ExternalException) { }
        }
        e.Handled = true; // keep the window alive
    }

    /// <summary>
    /// _services is still null if startup ended before the container was built.
    /// </summary>
    protected override void OnExit(ExitEventArgs e) { _services?.Dispose(); base.OnExit(e); }
}
