/*
 * Runs one saved task from the command line and returns its result as the process exit code. It
 * reads the task id, points NLog at a debug file or silences it, and takes the SQLite connection
 * string from the user's or the default settings file. It then builds a small service container
 * around SQLiteDbContext and the export and comparison services. The database is migrated before
 * CmdViewModel.DoTaskAsync runs.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using NLog;
using NLog.Extensions.Logging;
using NTFSPermissionsAuditor.Core;
using NTFSPermissionsAuditor.Database;
using NTFSPermissionsAuditor.Export;
using NTFSPermissionsAuditor.Utils;
using NTFSPermissionsAuditor.ViewModels;

namespace NTFSPermissionsAuditorCmd
{
    /// <summary>
    /// The program that scheduled tasks run: NTFSPermissionsAuditorCmd -t &lt;taskId&gt; [-d]
    /// </summary>
    public static class Program
    {
        public static async Task<int> Main(string[] args)
        {
            // For "-t 5 -d", IndexOf gives 0 and args[1] parses to 5. Either "-t" as the last
            // argument or an id that is not a number leads to the usage message.
            int t = Array.IndexOf(args, "-t");
            if (t < 0 || t + 1 >= args.Length || !int.TryParse(args[t + 1], out int taskId))
            {
                Console.WriteLine("Usage: NTFSPermissionsAuditorCmd -t <taskId> [-d]");
                return 1;
            }
            bool debug = args.Contains("-d");
            // With -d, NLog writes Debug and above to NTFSPermissionsAuditorCmd.log in the folder
            // VersionUtils.GetLocalAppDataFolder returns. Without -d, logging is suspended if no
            // NLog configuration is loaded.
            if (debug)
                LogManager.Setup().LoadConfiguration(c => c.ForLogger().FilterMinLevel(NLog.LogLevel.Debug)
                    .WriteToFile(Path.Combine(VersionUtils.GetLocalAppDataFolder(), "NTFSPermissionsAuditorCmd.log")));
            else if (LogManager.Configuration == null)
                LogManager.SuspendLogging();

            // The database as the window program finds it (App.ConfigureServices)
            string dbLocation;
            string userSettingsPath = Path.Combine(VersionUtils.GetLocalAppDataFolder(), "userSettings.json");
            // A connection string from userSettings.json is used as stored. Only the settings.json
            // value or the built-in default gets %APPDATA% replaced.
            if (File.Exists(userSettingsPath))
                dbLocation = new ConfigurationBuilder().AddJsonFile(userSettingsPath, optional: true).Build().GetConnectionString("SqliteConnection");
            else
                dbLocation = (new ConfigurationBuilder().SetBasePath(Directory.GetCurrentDirectory()).AddJsonFile("settings.json", optional: true).Build()
                    .GetConnectionString("SqliteConnection") ?? "Data Source=%APPDATA%\\ntfspa.db").Replace("%APPDATA%", VersionUtils.GetLocalAppDataFolder());

            var services = new ServiceCollection();
            services.AddDbContext<SQLiteDbContext>(options => options.UseSqlite(dbLocation));
            services.AddSingleton<UserSettingsHelper>();
            services.AddTransient<ExportGenerator>();
            services.AddTransient<PrincipalViewGenerator>();
            services.AddTransient<ReportComparator>();
            services.AddTransient<CmdViewModel>();
            services.AddLogging(loggingBuilder =>
            {
                loggingBuilder.ClearProviders();
                loggingBuilder.SetMinimumLevel(debug ? Microsoft.Extensions.Logging.LogLevel.Debug : Microsoft.Extensions.Logging.LogLevel.Information);
                loggingBuilder.AddNLog();
            });
            using ServiceProvider provider = services.BuildServiceProvider();
            // Pending migrations, such as the one that adds the SharePermissions table, are
            // applied before the task reads or writes the database.
            provider.GetRequiredService<SQLiteDbContext>().Database.Migrate();

            // The provider is disposed only after this await finishes. The int from DoTaskAsync
            // becomes the exit code.
            return await provider.GetRequiredService<CmdViewModel>().DoTaskAsync(taskId, dbLocation, null);
        }
    }
}
