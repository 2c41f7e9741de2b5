/*
 * Supplies the host builder callbacks used by Program: configuration sources, NLog logging and
 * service registration. Each callback appends start and finish lines to the same startup log file
 * that Program writes. On failure each one logs the exception and rethrows, so the host build
 * fails and Program records the error as fatal and returns 1.
 */
using FenmeZo.Application.FileProviders.AWS.S3FileProvider;
using FenmeZo.Application.FileProviders.Core;
using FenmeZo.BusinessLogic;
using FenmeZo.Contracts;
using NLog.Extensions.Logging;
using Updater;
using System.Diagnostics.CodeAnalysis;

namespace FenmeZo
{
    [ExcludeFromCodeCoverage]
    public static class Startup
    {
        internal static void ConfigureServices(IServiceCollection services, IConfiguration configuration)
        {
            // Relies on Program having already created the Logs folder, since the append here does
            // not create it.
            var startupLog = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Bellania", "Logs", "FenmeZo-Startup.log");

            try
            {
                File.AppendAllText(startupLog, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} - ConfigureServices starting\n");

                // Registers Worker as a hosted service before the project's and the updater's
                // registrations, which must supply everything Worker's constructor requests, such
                // as IWatcher and the scheduled tasks.
                services.AddHostedService<Worker>();
                DependencyInjection.Configure(services, configuration);
                Updater.DependencyInjection.Configure(services);

                File.AppendAllText(startupLog, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} - ConfigureServices completed successfully\n");
            }
            catch (Exception ex)
            {
                File.AppendAllText(startupLog, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} - ConfigureServices ERROR: {ex}\n");
                throw;
            }
        }

        /// <summary>
        /// Adds appsettings.json with optional set, so a missing file does not stop startup, and
        /// with reload on change, so edits are picked up while the service runs.
        /// </summary>
        internal static void AppConfiguration(IConfigurationBuilder config)
        {
            var startupLog = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Bellania", "Logs", "FenmeZo-Startup.log");

            try
            {
                File.AppendAllText(startupLog, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} - AppConfiguration starting\n");

                // SECURITY: Ensure appsettings.json is the highest priority configuration source.
                // Add it last so its values win over environment variables or user-secrets that might
                // be present on the machine. This prevents tampering with the environment from
                // bypassing the packaged configuration.
                config.AddJsonFile("appsettings.json", optional: true, reloadOnChange: true);
                File.AppendAllText(startupLog, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} - Added appsettings as highest priority source\n");
                
                File.AppendAllText(startupLog, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} - AppConfiguration completed\n");
            }
            catch (Exception ex)
            {
                File.AppendAllText(startupLog, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} - AppConfiguration ERROR: {ex}\n");
                throw;
            }
        }

        internal static void ConfigureLogging(HostBuilderContext context, ILoggingBuilder builder)
        {
            var startupLog = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Bellania", "Logs", "FenmeZo-Startup.log");

            try
            {
                File.AppendAllText(startupLog, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} - ConfigureLogging starting\n");
                
                // NLog takes its settings from the Logging configuration section, which by this
                // point already includes the appsettings.json source added in AppConfiguration.
                builder.AddNLog(context.Configuration.GetSection("Logging"));
                
                File.AppendAllText(startupLog, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} - ConfigureLogging completed\n");
            }
            catch (Exception ex)
            {
                File.AppendAllText(startupLog, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} - ConfigureLogging ERROR: {ex}\n");
                throw;
            }
        }
    }
}
