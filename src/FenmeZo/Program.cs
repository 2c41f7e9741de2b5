/*
 * Entry point that records each startup step in a per-user startup log, lets only one
 * non-uninstall process run through a named mutex, and then builds the host. An '--uninstall'
 * first argument runs the registration's uninstall and exits without starting anything. Otherwise
 * registration and the updater start before the host blocks in Run until shutdown. Returns 0 on a
 * normal exit or when another instance holds the mutex, and 1 after logging any exception.
 */
using System.Diagnostics.CodeAnalysis;
using FenmeZo.Contracts;
using Updater;

namespace FenmeZo;

[ExcludeFromCodeCoverage]
public static class Program
{
    private const string SingleInstanceMutexName = "Bellania.FenmeZo.SingleInstance";

    public static int Main(string[] args)
    {
        var startupLog = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Bellania", "Logs", "FenmeZo-Startup.log");

        Mutex? instanceMutex = null;
        var hasMutex = false;

        try
        {
            var logDir = Path.GetDirectoryName(startupLog);
            // The log folder must exist before the first append, since File.AppendAllText creates
            // the file but not its folders.
            if (!string.IsNullOrEmpty(logDir)) Directory.CreateDirectory(logDir);

            File.AppendAllText(startupLog, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} - Application starting...\n");
            File.AppendAllText(startupLog, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} - Args: {string.Join(" ", args)}\n");
            File.AppendAllText(startupLog,
                $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} - Current Directory: {Directory.GetCurrentDirectory()}\n");
            File.AppendAllText(startupLog,
                $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} - User: {Environment.UserName}\n");

            var isUninstall = args.Length > 0 && args[0] == "--uninstall";

            if (!isUninstall)
            {
                // Ensure only one instance of the service runs at a time
                instanceMutex = new Mutex(true, SingleInstanceMutexName, out var mutexCreated);
                // mutexCreated is true only when this call created the mutex and so owns it, and
                // hasMutex carries that to the release in finally.
                hasMutex = mutexCreated;
                if (!mutexCreated)
                {
                    File.AppendAllText(startupLog,
                        $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} - Another instance is already running, exiting.\n");
                    return 0;
                }
            }

            var host = CreateHostBuilder(args).Build();
            var registration = host.Services.GetService<IRegistration>();

            if (isUninstall)
            {
                // Wait blocks Main until the uninstall completes, so the process does not return
                // before it finishes.
                if (registration != null) registration.Uninstall().Wait();
                return 0;
            }

            if (registration != null) registration.Start();

            var updater = host.Services.GetRequiredService<Updater.Updater>();
            updater.Start(12 * 1);

            host.Run();

            File.AppendAllText(startupLog, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} - Application stopped normally\n");
            return 0;
        }
        catch (Exception ex)
        {
            File.AppendAllText(startupLog, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} - FATAL ERROR: {ex}\n");
            return 1;
        }
        finally
        {
            // ReleaseMutex is called only when this process owns the mutex, since releasing an
            // unowned mutex throws, while Dispose runs in every case.
            if (hasMutex) instanceMutex?.ReleaseMutex();
            instanceMutex?.Dispose();
        }
    }

    public static IHostBuilder CreateHostBuilder(string[] args)
    {
        // Setting the content root to the executable's folder makes relative files such as
        // appsettings.json resolve there, whatever the current directory is.
        return Host.CreateDefaultBuilder(args)
            .UseContentRoot(AppContext.BaseDirectory)
            .ConfigureAppConfiguration(Startup.AppConfiguration)
            .ConfigureLogging(Startup.ConfigureLogging)
            .ConfigureServices((context, services) => { Startup.ConfigureServices(services, context.Configuration); });
    }
}
