/*
 * Starts the WinUI app, builds its service container and gates startup on the local database. The
 * constructor writes progress lines to a startup log under local app data, hooks an exception
 * logger, loads the XAML and stores the built provider in the static Services property. OnLaunched
 * then shows the main window and waits for database initialization on a background thread. If that
 * fails, it shows a blocking dialog and closes the window; otherwise it loads custom exclusions
 * into the safety engine and starts license setup and automatic maintenance without awaiting them.
 * GetService reads the static provider, so it only works once the constructor has assigned
 * Services.
 */
using System.IO;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.UI.Xaml;
using StoragePilot.App.Services;
using StoragePilot.App.ViewModels;
using StoragePilot.Cleanup;
using StoragePilot.Core.Interfaces;
using StoragePilot.Developer;
using StoragePilot.FileSystem;
using StoragePilot.Infrastructure.Data;
using StoragePilot.Infrastructure.Services;
using StoragePilot.Infrastructure.Repositories;
using StoragePilot.Scanner;
using StoragePilot.Scanner.Insights;
using StoragePilot.Windows;

namespace StoragePilot.App;

public partial class App : Application
{
    /// <summary>
    /// Holds the launched window so the Closed handler and activation work on the same instance
    /// that is also published through MainWindow.
    /// </summary>
    private Window? _window;

    /// <summary>
    /// Stays null until OnLaunched has created the window.
    /// </summary>
    public static MainWindow? MainWindow { get; private set; }
    /// <summary>
    /// Assigned in the constructor; any GetService call before that hits this null value.
    /// </summary>
    public static IServiceProvider Services { get; private set; } = null!;

    public App()
    {
        var appData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "StoragePilot");
        // The directory must exist before the first AppendAllText call, and OnLaunched builds the
        // same log path without creating the directory, so it depends on this step.
        Directory.CreateDirectory(appData);
        // Early startup logging (absolute path)
        var logFile = Path.Combine(appData, "startup.log");
        File.AppendAllText(logFile, $"[{DateTime.UtcNow}] App constructor starting\n");

        // Register global exception handler early to capture initialization errors
        UnhandledException += (s, e) =>
        {
            // The handler only logs and leaves Handled unset, so the exception keeps its default
            // effect after being written down.
            File.AppendAllText(logFile, $"[{DateTime.UtcNow}] App.UnhandledException: {e.Message}\n{e.Exception}\n");
        };

        // Each failure is logged and then rethrown, so a failed constructor still aborts startup
        // rather than leaving Services unset silently.
        try
        {
            InitializeComponent();
            File.AppendAllText(logFile, $"[{DateTime.UtcNow}] InitializeComponent finished\n");
            Services = ConfigureServices();
            File.AppendAllText(logFile, $"[{DateTime.UtcNow}] ConfigureServices finished\n");
        }
        catch (Exception ex)
        {
            File.AppendAllText(logFile, $"[{DateTime.UtcNow}] App constructor exception: {ex}\n");
            throw;
        }
    }

    // Configure DI
    private static IServiceProvider ConfigureServices()
    {
        var services = new ServiceCollection();

        services.AddLogging(builder =>
        {
            builder.AddConsole();
            builder.AddDebug();
            builder.SetMinimumLevel(LogLevel.Information);
        });

        // ConfigureServices creates its own data directory because it does not rely on the
        // constructor having already done so.
        var appData = Path.Combine(WindowsKnownFolders.GetLocalAppDataPath(), "StoragePilot");
        Directory.CreateDirectory(appData);
        var dbPath = Path.Combine(appData, "storagepilot.db");

        // A singleton factory lets each singleton consumer create short-lived contexts on demand
        // instead of sharing one long-lived context against the SQLite file.
        services.AddDbContextFactory<StoragePilotDbContext>(options =>
            options.UseSqlite($"Data Source={dbPath}"), ServiceLifetime.Singleton);

        services.AddSingleton<IDatabaseMigrationService, DatabaseMigrationService>();
        services.AddSingleton<FolderPickerService>();

        services.AddSingleton<IFileSystemTraversalService, FileSystemTraversalService>();
        services.AddSingleton<ISafetyEngine, SafetyEngine>();
        services.AddSingleton<IDriveScanner, DriveScanner>();
        services.AddSingleton<DirectoryScanner>();
        // Both interfaces forward to the single DirectoryScanner instance; registering each with
        // its own implementation type would create separate scanner instances.
        services.AddSingleton<IDirectoryScanner>(sp => sp.GetRequiredService<DirectoryScanner>());
        services.AddSingleton<IFileScanner>(sp => sp.GetRequiredService<DirectoryScanner>());
        services.AddSingleton<ILargeFileAnalyzer, Scanner.LargeFileScanner>();
        services.AddSingleton<IDuplicateDetector, DuplicateDetector>();

        services.AddSingleton<IInstalledAppsProvider, StoragePilot.Windows.InstalledAppsProvider>();
        // The factory hands the insights service exactly these two dependencies, resolved from the
        // container.
        services.AddSingleton<IStorageInsightsService>(sp =>
            new Scanner.Insights.StorageInsightsService(
                sp.GetRequiredService<IFileSystemTraversalService>(),
                sp.GetRequiredService<IInstalledAppsProvider>()));
        services.AddSingleton<ICleanableLocationPolicy>(_ => new Scanner.Insights.KnownCacheLocationPolicy());
        services.AddSingleton<IAppUninstaller, StoragePilot.Windows.AppUninstaller>();

        // Registering several implementations under one interface means resolving
        // IEnumerable<ICleanupProvider> yields all seven in this order, while resolving a single
        // ICleanupProvider returns only the last one.
        services.AddSingleton<ICleanupProvider, UserTempCleanupProvider>();
        services.AddSingleton<ICleanupProvider, WindowsTempCleanupProvider>();
        services.AddSingleton<ICleanupProvider, RecycleBinCleanupProvider>();
        services.AddSingleton<ICleanupProvider, BrowserCacheCleanupProvider>();
        services.AddSingleton<ICleanupProvider, WindowsCacheCleanupProvider>();
        services.AddSingleton<ICleanupProvider, SystemLogCleanupProvider>();
        services.AddSingleton<ICleanupProvider, KnownCacheCleanupProvider>();
        // The concrete QuarantineService is registered under its own type, separately from
        // IQuarantineService, which resolves to RetentionAwareQuarantineService.
        services.AddSingleton<Infrastructure.Services.QuarantineService>();
        services.AddSingleton<IQuarantineService, RetentionAwareQuarantineService>();
        services.AddSingleton<IRecoveryWorkflowService, RecoveryWorkflowService>();
        services.AddSingleton<IDuplicateRemovalService, DuplicateRemovalService>();
        services.AddSingleton<ICleanupEngine, CleanupEngine>();

        // The six analyzers follow the same multi-registration rule as the cleanup providers.
        services.AddSingleton<IDeveloperAnalyzer, NodeJsAnalyzer>();
        services.AddSingleton<IDeveloperAnalyzer, DotNetAnalyzer>();
        services.AddSingleton<IDeveloperAnalyzer, RustCargoAnalyzer>();
        services.AddSingleton<IDeveloperAnalyzer, PythonAnalyzer>();
        services.AddSingleton<IDeveloperAnalyzer, GradleMavenAnalyzer>();
        services.AddSingleton<IDeveloperAnalyzer, DockerWslAnalyzer>();

        services.AddSingleton<IBrandService, BrandService>();
        services.AddSingleton<IAuditLedgerService, AuditLedgerService>();
        services.AddSingleton<IScanRepository, ScanRepository>();
        services.AddSingleton<ICleanupHistoryRepository, CleanupHistoryRepository>();
        services.AddSingleton<IRecommendationEngine, RecommendationEngine>();
        services.AddSingleton<ISettingsService, SettingsService>();
        services.AddSingleton<StoragePilot.Core.Interfaces.ILicenseTokenVerifier, SignedLicenseTokenVerifier>();
        services.AddSingleton<StoragePilot.Core.Interfaces.ILicenseService, LicenseService>();

        services.AddSingleton<AutomaticMaintenanceService>();

        // View models are singletons, so every resolve gets the same instance and its state lasts
        // for the app's lifetime.
        services.AddSingleton<DashboardViewModel>();
        services.AddSingleton<DriveAnalyzerViewModel>();
        services.AddSingleton<SpaceInsightsViewModel>();
        services.AddSingleton<LargeFilesViewModel>();
        services.AddSingleton<CleanupViewModel>();
        services.AddSingleton<DeveloperViewModel>();
        services.AddSingleton<DuplicatesViewModel>();
        services.AddSingleton<RecoveryViewModel>();
        services.AddSingleton<SettingsViewModel>();
        services.AddSingleton<MaintenanceSettingsViewModel>();
        services.AddSingleton<LicenseSettingsViewModel>();

        // Singletons are built lazily on their first resolve, not here.
        return services.BuildServiceProvider();
    }

    /// <summary>
    /// GetRequiredService throws InvalidOperationException for a type that was never registered.
    /// </summary>
    public static T GetService<T>() where T : class
        => Services.GetRequiredService<T>();

    /// <summary>
    /// OnLaunched is async void, so an exception rethrown by the catch goes to the UI
    /// synchronization context rather than to a caller.
    /// </summary>
    protected override async void OnLaunched(LaunchActivatedEventArgs args)
    {
        var appData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "StoragePilot");
        var logFile = Path.Combine(appData, "startup.log");
        try
        {
            File.AppendAllText(logFile, $"[{DateTime.UtcNow}] OnLaunched entered\n");
            var mw = new MainWindow();
            _window = mw;
            MainWindow = mw;

            // These are resolved here so the Closed handler can capture the maintenance instance.
            var maintenance = GetService<AutomaticMaintenanceService>();
            var licenseService = GetService<StoragePilot.Core.Interfaces.ILicenseService>();

            // If user closes window, stop maintenance gracefully
            _window.Closed += async (s, e) =>
            {
                File.AppendAllText(logFile, $"[{DateTime.UtcNow}] MainWindow Closed event fired!\n");
                await maintenance.StopAsync();
            };

            File.AppendAllText(logFile, $"[{DateTime.UtcNow}] MainWindow created\n");
            // The window is activated before database setup so that a failure dialog has a visible
            // window to attach to.
            _window.Activate();
            File.AppendAllText(logFile, $"[{DateTime.UtcNow}] MainWindow activated successfully\n");

            var databaseService = GetService<StoragePilot.Core.Interfaces.IDatabaseMigrationService>();
            // Task.Run keeps the migration work off the UI thread, and ConfigureAwait(true)
            // resumes on it, which the later window and dialog calls need.
            var databaseResult = await Task.Run(() => databaseService.InitializeAsync()).ConfigureAwait(true);
            File.AppendAllText(
                logFile,
                $"[{DateTime.UtcNow}] Database startup gate: success={databaseResult.IsSuccess}; " +
                $"legacyBaseline={databaseResult.LegacyDatabaseBaselined}; message={databaseResult.Message}\n");

            // On failure, nothing else starts: no exclusions, license check or maintenance.
            if (!databaseResult.IsSuccess)
            {
                await ShowDatabaseStartupFailureAsync(mw, databaseResult);
                mw.Close();
                return;
            }

            var safetyEngine = GetService<ISafetyEngine>();
            // Exclusions are registered before maintenance starts, so its first run already sees
            // them.
            foreach (var exclusion in await GetService<ISettingsService>().GetCustomExclusionsAsync())
            {
                safetyEngine.RegisterCustomExclusion(exclusion);
            }

            // Both tasks are discarded. InitializeLicenseAsync catches its own errors, but a fault
            // from StartAsync goes unobserved.
            _ = InitializeLicenseAsync(licenseService, logFile);
            _ = maintenance.StartAsync(); // Fire and forget start
        }
        catch (Exception ex)
        {
            File.AppendAllText(logFile, $"[{DateTime.UtcNow}] OnLaunched exception: {ex}\n");
            throw;
        }
    }

    private static async Task ShowDatabaseStartupFailureAsync(
        MainWindow window,
        StoragePilot.Core.Models.DatabaseInitializationResult result)
    {
        // The recovery note is appended only when a path was reported; otherwise it adds an empty
        // string.
        var recoveryCopy = string.IsNullOrWhiteSpace(result.RecoveryCopyPath)
            ? string.Empty
            : $"\n\nA recovery copy was preserved at:\n{result.RecoveryCopyPath}";

        // If the root element has not loaded yet, it has no XamlRoot. The code waits for Loaded,
        // and the handler unsubscribes itself so it completes the task only once.
        if (window.Content is FrameworkElement { XamlRoot: null } rootElement)
        {
            var tcs = new TaskCompletionSource();
            void OnLoaded(object sender, RoutedEventArgs e)
            {
                rootElement.Loaded -= OnLoaded;
                tcs.TrySetResult();
            }
            rootElement.Loaded += OnLoaded;
            await tcs.Task;
        }

        // If the content is missing or never got a XamlRoot, no dialog can be shown, so the method
        // returns and the caller closes the window anyway.
        if (window.Content?.XamlRoot is null)
        {
            return;
        }

        var dialog = new Microsoft.UI.Xaml.Controls.ContentDialog
        {
            XamlRoot = window.Content.XamlRoot,
            Title = "Storage data needs attention",
            Content = result.Message + recoveryCopy
                + "\n\nStoragePilot will close without resetting or overwriting your local data.",
            CloseButtonText = "Close StoragePilot",
            DefaultButton = Microsoft.UI.Xaml.Controls.ContentDialogButton.Close
        };

        // The dialog has only a close button, so its result is ignored.
        _ = await dialog.ShowAsync();
    }

    private static async Task InitializeLicenseAsync(
        StoragePilot.Core.Interfaces.ILicenseService licenseService,
        string logFile)
    {
        // Every exception is caught and only its message is logged, so a license failure never
        // stops the app.
        try
        {
            await licenseService.InitializeAsync();
            File.AppendAllText(
                logFile,
                $"[{DateTime.UtcNow}] License initialization finished with state {licenseService.CurrentState}\n");
        }
        catch (Exception ex)
        {
            File.AppendAllText(
                logFile,
                $"[{DateTime.UtcNow}] License initialization failed: {ex.Message}\n");
        }
    }
}
