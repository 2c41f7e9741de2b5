/*
 * Hosted service that sets up the file watcher from a semicolon-separated list of folders at
 * start, then polls the scheduled tasks every five seconds until stopped. StartAsync configures
 * and starts the watcher before the base start launches ExecuteAsync, so watching is in place
 * before the first task pass. Each pass runs due tasks one after another, and certain HTTP
 * failures stop the whole application. StopAsync disposes the watcher before the base stop cancels
 * the loop and waits for it.
 */
using System.Diagnostics.CodeAnalysis;
using FenmeZo.Application.FileProviders.Core;

namespace FenmeZo;

[ExcludeFromCodeCoverage]
public class Worker : BackgroundService
{
    private readonly IHostApplicationLifetime applicationLifetime;
    private readonly ILogger<Worker> logger;
    /// <summary>
    /// Built once in the constructor, and each pass asks every wrapper whether it should run.
    /// </summary>
    private readonly List<ScheduledTaskWrapper> taskWrappers;
    private readonly IWatcher fileWatcher;
    private readonly IConfiguration configuration;

    public Worker(
        IHostApplicationLifetime applicationLifetime,
        ILogger<Worker> logger,
        IEnumerable<IScheduledTask> scheduledTasks,
        IWatcher fileWatcher,
        IConfiguration configuration)
    {
        var startupLog = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Bellania", "Logs", "FenmeZo-Startup.log");

        // Constructor failures are appended to the startup log and rethrown, so host startup fails
        // and Program records the error.
        try
        {
            File.AppendAllText(startupLog, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} - Worker constructor starting\n");

            this.applicationLifetime = applicationLifetime;
            this.logger = logger;
            this.fileWatcher = fileWatcher;
            this.configuration = configuration;
            taskWrappers = scheduledTasks.Select(st => new ScheduledTaskWrapper(st)).ToList();
            File.AppendAllText(startupLog, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} - Worker constructor completed. Task count: {taskWrappers.Count}\n");
        }
        catch (Exception ex)
        {
            File.AppendAllText(startupLog, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} - Worker constructor ERROR: {ex}\n");
            throw;
        }
    }

    public override async Task StartAsync(CancellationToken cancellationToken)
    {
        logger.LogInformation("=== SERVICE STARTING ===");
        logger.LogInformation("Service start initiated at {Time}", DateTime.Now);
        logger.LogInformation("Current user: {User}", Environment.UserName);
        logger.LogInformation("Current directory: {Dir}", Directory.GetCurrentDirectory());

        var watchDirectories = configuration.GetValueOrEnvironment("WatchDirectoryPath");
        logger.LogInformation("Watch directory from config: {WatchDirectory}", watchDirectories ?? "NULL");

        // Also log the Norrorix URL to verify config is loading
        var norrorixUrl = configuration.GetValueOrEnvironment("NorrorixUrl");
        logger.LogInformation("Norrorix URL from config: {NorrorixUrl}", norrorixUrl ?? "NULL");

        if (string.IsNullOrEmpty(watchDirectories))
        {
            logger.LogWarning("WatchDirectoryPath is not configured in appsettings.json or environment variables. File watching is disabled.");
        }
        else
        {
            // Entries are trimmed, blanks are dropped and exact duplicates are removed before the
            // first 15 are kept, e.g. ' C:\in ; ;C:\in;D:\out' yields C:\in and D:\out. Distinct
            // compares case-sensitively, so 'C:\In' and 'C:\in' both count.
            var directories = watchDirectories.Split(';', StringSplitOptions.RemoveEmptyEntries)
                .Select(d => d.Trim())
                .Where(d => !string.IsNullOrWhiteSpace(d))
                .Distinct()
                .Take(15) // Max 15 watch directories
                .ToList();

            logger.LogInformation("Found {Count} watch directories to monitor", directories.Count);

            // The first folder replaces the watcher's path and later folders are added to it. The
            // flag clears only after SetWatchPath succeeds, so if creating or setting the first
            // folder throws, the next folder is tried with SetWatchPath.
            var isFirstWatchDirectory = true;
            foreach (var watchDirectory in directories)
            {
                try
                {
                    if (!Directory.Exists(watchDirectory))
                    {
                        logger.LogInformation("Watch directory does not exist, creating: {WatchDirectory}", watchDirectory);
                        Directory.CreateDirectory(watchDirectory);
                        logger.LogInformation("✓ Watch directory created successfully");
                    }

                    logger.LogInformation("Attempting to start file watcher for directory: {WatchDirectory}", watchDirectory);
                    if (isFirstWatchDirectory)
                    {
                        fileWatcher.SetWatchPath(watchDirectory);
                        isFirstWatchDirectory = false;
                    }
                    else
                    {
                        fileWatcher.AddWatchPath(watchDirectory);
                    }
                    logger.LogInformation("✓ File watcher started successfully for directory: {WatchDirectory}", watchDirectory);
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "✗ Failed to start file watcher for directory: {WatchDirectory}", watchDirectory);
                    // Continue with other directories instead of failing startup
                }
            }

            // Start is called even when every folder above failed, because errors for single
            // folders are only logged.
            fileWatcher.Start();
        }


        logger.LogInformation("=== SERVICE STARTED SUCCESSFULLY ===");
        // The base start launches ExecuteAsync in the background.
        await base.StartAsync(cancellationToken);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        logger.LogInformation("ExecuteAsync loop started");

        // Errors from a pass are logged and the loop continues, and the delay honours
        // stoppingToken, so stopping ends the wait early.
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // Run scheduled tasks
                await ExecuteScheduledTasks(stoppingToken);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error in ExecuteAsync loop");
            }

            await Task.Delay(TimeSpan.FromSeconds(5), stoppingToken);
        }

        logger.LogInformation("ExecuteAsync loop ended");
    }

    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        logger.LogInformation("=== SERVICE STOPPING ===");

        // Stop file watchers
        try
        {
            // The watcher is disposed before the base stop signals cancellation and waits for
            // ExecuteAsync.
            fileWatcher.Dispose();
            logger.LogInformation("File watcher stopped");
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error stopping file watcher");
        }

        await base.StopAsync(cancellationToken);
        logger.LogInformation("=== SERVICE STOPPED ===");
    }

    private async Task ExecuteScheduledTasks(CancellationToken cancellationToken)
    {
        var taskFactory = new TaskFactory(TaskScheduler.Current);
        // Only wrappers whose ShouldRun returns true at this moment run in this pass.
        var tasksToExecute = taskWrappers
            .Where(tw => tw.ShouldRun())
            .ToList();

        foreach (var taskToExecute in tasksToExecute)
        {
            // StartNew with an async lambda yields a Task<Task>. Unwrap gives the inner task, so
            // the await waits for the scheduled task to finish and due tasks run one after
            // another, not in parallel.
            await taskFactory.StartNew(async () =>
            {
                try
                {
                    await taskToExecute.ExecuteAsync(cancellationToken);
                }
                catch (HttpRequestException ex)
                {
                    logger.LogError(ex.Message);
                    var message = ex.Message.ToLower();
                    // The message is lower-cased first, so 'Invalid_Client' also matches. On a
                    // match the application is told to stop and the exception is rethrown,
                    // reaching the catch in ExecuteAsync and skipping the remaining due tasks of
                    // this pass, while other HTTP errors are only logged.
                    if (message.Contains("invalid_client") || message.Contains("bad_request"))
                    {
                        applicationLifetime.StopApplication();
                        throw;
                    }
                }
                catch (Exception ex)
                {
                    // Any other failure is logged by its message only, and the next due task runs.
                    logger.LogError(ex.Message);
                }
            }, cancellationToken).Unwrap();
        }
    }
}
