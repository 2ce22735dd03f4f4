/*
 * Sets up the WPF application: it picks the SQLite connection string, registers the database
 * contexts, view models, dialogs and helpers in a dependency-injection container, and routes
 * logging through NLog. The constructor builds the container and hooks the global exception and
 * exit handlers. On startup the database schema is migrated, the main view model is created and
 * the main window is shown. The crash handlers log memory and thread counts, and can open a
 * prefilled error report in the browser.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using NTFSPermissionsAuditor.Core;
using NTFSPermissionsAuditor.Database;
using NTFSPermissionsAuditor.Dialogs;
using NTFSPermissionsAuditor.Export;
using NTFSPermissionsAuditor.Utils;
using NTFSPermissionsAuditor.ViewModels;
using NLog;
using NLog.Extensions.Logging;
using Syncfusion.Licensing;
using Logger = NLog.Logger;

namespace NTFSPermissionsAuditor {

    public partial class App : Application {

        /// <summary>
        /// Global service locator, assigned once in the constructor; it stays null until the
        /// container is built.
        /// </summary>
        public static ServiceProvider? ServiceProvider { get; private set; }
        /// <summary>
        /// Holds the full SQLite connection string (a "Data Source=..." string, not a bare path)
        /// chosen in ConfigureServices.
        /// </summary>
        public static string? DbLocation;
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The container is built before the exception handlers are attached, so a failure while
        /// configuring services is not seen by those handlers.
        /// </summary>
        public App() {
            SyncfusionLicenseProvider.RegisterLicense("YOUR-SYNCFUSION-LICENSE-KEY");

            // settings.json is read from the current working directory and is optional, so a
            // missing file leaves config empty rather than throwing.
            var config = new ConfigurationBuilder()
                .SetBasePath(Directory.GetCurrentDirectory())
                .AddJsonFile("settings.json", optional: true, reloadOnChange: true)
                .Build();

            var services = new ServiceCollection();
            ConfigureServices(services, config);
            ServiceProvider = services.BuildServiceProvider();

            // Global exception handlers for crash reporting
            DispatcherUnhandledException += App_DispatcherUnhandledException;
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;
            this.Exit += Application_Exit;
            AppDomain.CurrentDomain.ProcessExit += CurrentDomain_ProcessExit;
        }

        private void ConfigureServices(IServiceCollection services, IConfiguration? config)
        {
            // A userSettings.json in the local app data folder takes precedence; when it exists,
            // the connection string comes only from that file and settings.json is ignored for it.
            string userSettingsPath = Path.Combine(VersionUtils.GetLocalAppDataFolder(), "userSettings.json");
            if (!File.Exists(userSettingsPath))
            {
                // %APPDATA% in the configured string is replaced with the local app data folder;
                // with no setting, the default "Data Source=%APPDATA%\ntfspa.db" becomes "Data
                // Source=<that folder>\ntfspa.db".
                if (config != null && config.GetConnectionString("SqliteConnection") != null)
                    DbLocation = config.GetConnectionString("SqliteConnection").Replace("%APPDATA%", VersionUtils.GetLocalAppDataFolder());
                else
                    DbLocation = "Data Source=%APPDATA%\\ntfspa.db".Replace("%APPDATA%", VersionUtils.GetLocalAppDataFolder());
            }
            else
            {
                var userConfig = new ConfigurationBuilder().AddJsonFile(userSettingsPath, optional: true, reloadOnChange: true).Build();
                DbLocation = userConfig.GetConnectionString("SqliteConnection");
            }

            // Configure SQLite Database
            services.AddDbContext<SQLiteDbContext>(options =>
                options.UseSqlite(DbLocation),
                ServiceLifetime.Scoped,
                ServiceLifetime.Scoped);
            // Both contexts share one connection string, and each option lambda reads the static
            // DbLocation whenever a context's options are built.
            services.AddDbContext<ReadonlySQLiteDBContext>(options =>
                options.UseSqlite(DbLocation),
                ServiceLifetime.Scoped,
                ServiceLifetime.Scoped);

            // ViewModels
            services.AddSingleton<MainViewModel>();
            // Singleton view models keep one shared state for the whole run, while the transient
            // Profile and Report view models are created fresh on each resolve.
            services.AddSingleton<HomeViewModel>();
            services.AddSingleton<SettingsViewModel>();
            services.AddSingleton<TaskListViewModel>();
            services.AddSingleton<FilterListViewModel>();
            services.AddSingleton<HistoryViewModel>();
            services.AddTransient<ProfileViewModel>();
            services.AddTransient<ReportViewModel>();

            // Dialog ViewModels
            services.AddSingleton<IDialogFacade, DialogFacade>();
            services.AddSingleton<DirectoryViewModel>();
            services.AddSingleton<FilterManagerViewModel>();
            services.AddSingleton<TaskDialogViewModel>();
            services.AddSingleton<YesNoQuestionDialogViewModel>();
            services.AddSingleton<CustomizeEmailDialogViewModel>();
            services.AddSingleton<UpdateDialogViewModel>();
            services.AddSingleton<RegisterLicenseDialogViewModel>();
            services.AddSingleton<ColumnSettingsViewModel>();
            services.AddSingleton<ExcludeItemsViewModel>();
            services.AddSingleton<ExcludePrincipalViewModel>();

            // Main Application
            services.AddSingleton<MainWindow>();
            services.AddSingleton<UserSettingsHelper>();
            services.AddTransient<Generator>();
            services.AddTransient<ExportGenerator>();
            services.AddTransient<PrincipalViewGenerator>();
            services.AddTransient<ReportComparator>();
            services.AddSingleton<LicenseHelper>();
            services.AddSingleton<DBHelper>();

            // Add logging
            services.AddLogging(loggingBuilder =>
            {
                // Default providers are removed so that log output goes only through NLog, at
                // Debug level and above.
                loggingBuilder.ClearProviders();
                loggingBuilder.SetMinimumLevel(Microsoft.Extensions.Logging.LogLevel.Debug);
                loggingBuilder.AddNLog(config);
            });

            if (LogManager.Configuration == null)
            {
                // With no NLog configuration loaded, logging is suspended and the static Logger
                // calls write nothing.
                LogManager.SuspendLogging();
            }
        }

        private void Application_Startup(object sender, StartupEventArgs e) {
            // create or update the database schema before the first query
            ServiceProvider?.GetRequiredService<SQLiteDbContext>().Database.Migrate();
            // Forces the singleton MainViewModel to be built before the window is resolved.
            ServiceProvider?.GetRequiredService<MainViewModel>();

            var mw = ServiceProvider?.GetService<MainWindow>();
            if(mw != null) mw.Show();
        }

        private void App_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            LogSystemMetrics();
            Logger.Error(e.Exception, "Unhandled UI exception");
            if (MessageBox.Show("An unexpected error occurred and the application needs to close.\n\nWould you like to send an error report? It will open in your browser so you can review it before sending.", "Unexpected Error", MessageBoxButton.YesNo, MessageBoxImage.Error) == MessageBoxResult.Yes)
            {
                OpenErrorReport(e.Exception);
            }
            // Leaving Handled false lets the exception continue after logging and the optional
            // report, so the application still terminates.
            e.Handled = false;
        }

        private static void OpenErrorReport(Exception ex)
        {
            // Any failure while building the message or launching the browser is swallowed, so the
            // crash handler cannot throw a second exception.
            try
            {
                string msg = ex.GetType().Name + ": " + ex.Message;
                // Only the first stack-trace line is kept, and Trim removes the trailing '\r' left
                // by splitting on '\n'.
                var firstFrame = ex.StackTrace?.Split('\n').FirstOrDefault()?.Trim();
                if (!string.IsNullOrEmpty(firstFrame)) msg += " | " + firstFrame;
                // Truncation happens before escaping, so the escaped query value can still be
                // longer than 600 characters.
                if (msg.Length > 600) msg = msg.Substring(0, 600);

                string url = "https://errors.example/report-error.php?app=NTFS-Permissions-Auditor-2024&version=" + Uri.EscapeDataString(VersionUtils.GetCurrentVersionNumber()) + "&error=" + Uri.EscapeDataString(msg);
                // UseShellExecute hands the URL to the default browser.
                Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
            }
            catch { }
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            LogSystemMetrics();
            // ExceptionObject need not be an Exception; in that case it is only logged and the
            // user gets no prompt.
            if (e.ExceptionObject is Exception ex)
            {
                Logger.Error(ex, "Unhandled non-UI exception");
                if (MessageBox.Show("An unexpected error occurred and the application needs to close.\n\nWould you like to send an error report? It will open in your browser so you can review it before sending.", "Unexpected Error", MessageBoxButton.YesNo, MessageBoxImage.Error) == MessageBoxResult.Yes)
                {
                    OpenErrorReport(ex);
                }
            }
            else
            {
                Logger.Error("Unhandled non-UI exception: {0}", e.ExceptionObject);
            }
        }

        private void TaskScheduler_UnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            LogSystemMetrics();
            Logger.Error(e.Exception, "Unobserved task exception");
            // Marks the exception as observed once it is logged; unlike the other handlers, this
            // one shows no prompt and does not close the app.
            e.SetObserved();
        }

        private void Application_Exit(object sender, ExitEventArgs e)
        {
            Logger.Info("Application is exiting with code {0}", e.ApplicationExitCode);
            // Flushes and closes NLog targets on Application.Exit, which comes before the
            // process-exit event below.
            LogManager.Shutdown();
        }

        private void CurrentDomain_ProcessExit(object? sender, EventArgs e)
        {
            Logger.Info("Process is exiting");
        }

        private void LogSystemMetrics()
        {
            Process currentProcess = Process.GetCurrentProcess();
            // Integer division truncates; for example, 157,286,400 bytes is logged as 150 MB.
            Logger.Info("Process Memory Usage: {0} MB", currentProcess.PrivateMemorySize64 / 1024 / 1024);
            Logger.Info("Thread Count: {0}", currentProcess.Threads.Count);
        }
    }
}
