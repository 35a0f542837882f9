/*
 * Builds and runs the generic host for the SMEV integration. Configuration comes from
 * appsettings.json in the executable's folder, and Serilog is set up either from its configuration
 * section or from built-in sinks. As a Windows service, SmevServiceLifetime becomes the host
 * lifetime and drives its own AppService from the service start and stop callbacks; otherwise
 * AppService is a hosted service under the console lifetime. The log and error folders come from a
 * separate SmevConfig instance bound while logging is configured.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Logging;
using Serilog;
using Serilog.Events;
using Serilog.Extensions.Logging;
using Smev.Server;
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.ServiceProcess;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Serilog.Settings.Configuration;
using Serilog.Sinks.SystemConsole.Themes;

namespace SMEVService
{
    /// <summary>
    /// Приложение интеграции с СМЭВ.
    /// </summary>
    public class Application
    {
        /// <summary>
        /// Точка входа в программу.
        /// </summary>
        /// <param name="args">Аргументы командной строки.</param>
        /// <returns>Задача ожидания.</returns>
        public static async Task Main(string[] args)
        {
            // The executable's folder is the base for appsettings.json and for relative log
            // folders, so these files are found regardless of the current working directory.
            string assemblyLocation = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            SmevConfig smevConfig = new SmevConfig();

            IHostBuilder builder = Host.CreateDefaultBuilder(args)
                .ConfigureAppConfiguration((hostingContext, config) =>
                {
                    // задаем конфигурационные файлы
                    config.SetBasePath(assemblyLocation)
                    .AddJsonFile("appsettings.json", optional: true, reloadOnChange: true);
                })
                .ConfigureServices((hostContext, services) =>
                {
                    ServiceProvider.Configure(services);

                    // устанавливаем сервисы
                    if (WindowsServiceHelpers.IsWindowsService())
                    {
                        // Only one AppService runs in either branch. In service mode it is not
                        // registered as a hosted service, because SmevServiceLifetime constructs
                        // and starts it.
                        services.AddSingleton<IHostLifetime, SmevServiceLifetime>();
                    }
                    else
                    {
                        services.AddSingleton<IHostedService, AppService>();
                    }

                    services.AddLogging(loggingBuilder =>
                    {
                        // With no logger passed, Serilog's static Log.Logger is used, which is the
                        // one assigned in ConfigureLogging below. dispose: true flushes and
                        // disposes it when the logger provider is disposed.
                        loggingBuilder.AddSerilog(dispose: true);
                    });

                    // Supplies the IOptions<SmevConfig> injected into AppService and
                    // SmevServiceLifetime.
                    services.AddOptions<SmevConfig>().Bind(hostContext.Configuration.GetSection("SmevConfig"));
                })
                .ConfigureLogging((hostingContext, logging) =>
                {
                    IConfigurationSection serilogSection = hostingContext.Configuration.GetSection("Serilog");

                    // A second configuration root over the same file binds the local smevConfig,
                    // which is read only for the log and error folder names.
                    IConfigurationRoot configSmev = new ConfigurationBuilder()
                        .SetBasePath(assemblyLocation)
                        .AddJsonFile("appsettings.json", optional: true, reloadOnChange: true)
                        .Build();

                    // задаем конфигурацию платформы
                    configSmev.GetSection("SmevConfig").Bind(smevConfig);

                    LoggerConfiguration logConfig = new LoggerConfiguration();

                    // An empty or missing path falls back to a folder under the executable's
                    // folder. An absolute path replaces assemblyLocation, because Path.Combine
                    // drops the parts before a rooted one.
                    var logPath = string.IsNullOrEmpty(smevConfig.LogPath) ? "Logs" : smevConfig.LogPath;
                    var errorsPath = string.IsNullOrEmpty(smevConfig.ErrorsPath) ? "Errors" : smevConfig.ErrorsPath;

                    string strMessage;
                    // When the Serilog section exists, it alone defines the sinks and levels, and
                    // none of the default sinks below are added.
                    if (serilogSection.Exists())
                    {
                        logConfig.ReadFrom.Configuration(configSmev, sectionName: "Serilog");
                        strMessage = "Для логирования используется конфигурационный файл.";
                    }
                    else
                    {
                        logConfig.ReadFrom.Configuration(configSmev);

                        // All default sinks sit behind one asynchronous wrapper, so log calls
                        // queue events instead of waiting for file, console or event log writes.
                        logConfig.WriteTo.Async(conf =>
                        {
                            // Events are grouped by calendar day, so each day gets its own file,
                            // e.g. Logs/Log_20240305.log. With a limit of one mapped sink, the
                            // previous day's sink is closed when a new day starts.
                            conf.Map(le => new DateTime(le.Timestamp.Year, le.Timestamp.Month, le.Timestamp.Day), (day, wt) =>
                            {
                                // Each file is capped at 1 GiB (1073741824 bytes), and only the
                                // seven newest files are kept.
                                wt.File(Path.Combine(assemblyLocation, logPath, @"Log_.log"),
                                    rollingInterval: RollingInterval.Day,
                                    outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{Level:t4}] {Message:j}{NewLine}",
                                    restrictedToMinimumLevel: LogEventLevel.Verbose,
                                    fileSizeLimitBytes: 1073741824, retainedFileCountLimit: 7);
                            }, sinkMapCountLimit: 1);

                            // В консоль всегда пишем все.
                            conf.Console(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}",
                                theme: ConsoleTheme.None);

                            // A second daily file collects only Error and Fatal events, with the
                            // same size and retention limits.
                            conf.File(Path.Combine(assemblyLocation, errorsPath, "Errors_.log"), rollingInterval: RollingInterval.Day,
                                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{Level:t4}] {Message:j}{NewLine}",
                                restrictedToMinimumLevel: LogEventLevel.Error, fileSizeLimitBytes: 1073741824,
                                retainedFileCountLimit: 7);

                            conf.EventLog("SMEVService App", manageEventSource: true, outputTemplate: "{Message}{NewLine}{Exception}");
                        });
                        strMessage = "Для логирования используются настройки по-умолчанию.";
                    }

                    // Применение конфигурации.
                    Log.Logger = logConfig.CreateLogger();
                    Log.Information(strMessage);
                });

            if (!WindowsServiceHelpers.IsWindowsService())
            {
                // Outside a service, the console lifetime stops the host on Ctrl+C or process
                // termination.
                builder.UseConsoleLifetime();
            }

            IHost host = builder.Build();

            await host.RunAsync();
        }
    }
}
