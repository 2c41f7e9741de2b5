using System.Collections.Concurrent;
using FenmeZo.Application.FileProviders.AWS.S3FileProvider;
using FenmeZo.Application.FileProviders.Core;

namespace FenmeZo;

/// <summary>
/// Watches the configured directories, subfolders included, and as a scheduled task uploads the
/// files of each directory that changed since the last run, or of every directory when watching
/// starts. An uploaded file is deleted; a file that fails goes to Rejected with a line in the
/// directory's persistent log, but one that the link server refuses (401, 403) stays to be tried
/// again.
/// </summary>
public class FileWatcher(IFileHelpers fileHelpers, S3FileUploader uploader, ILogger<FileWatcher> logger) : IWatcher, IScheduledTask
{
    private readonly List<FileSystemWatcher> watchers = [];
    private readonly ConcurrentDictionary<string, bool> changedDirectories = new();
    private volatile bool isRunning;

    public bool IsRunning => isRunning;

    public void SetWatchPath(string path)
    {
        Dispose();
        AddWatchPath(path);
    }

    public void AddWatchPath(string path)
    {
        var watcher = new FileSystemWatcher(path) { IncludeSubdirectories = true };
        watcher.Created += (_, _) => changedDirectories[path] = true;
        watcher.Changed += (_, _) => changedDirectories[path] = true;
        watcher.Renamed += (_, _) => changedDirectories[path] = true;
        watchers.Add(watcher);
    }

    public void Start()
    {
        foreach (var watcher in watchers)
        {
            changedDirectories[watcher.Path] = true;
            watcher.EnableRaisingEvents = true;
        }
    }

    public async Task ExecuteAsync(CancellationToken cancellationToken)
    {
        isRunning = true;
        try
        {
            foreach (var directory in changedDirectories.Keys)
            {
                changedDirectories.TryRemove(directory, out _);
                foreach (var file in fileHelpers.GetAllFiles(directory, "*"))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    await UploadAsync(file);
                }
            }
        }
        finally
        {
            isRunning = false;
        }
    }

    private async Task UploadAsync(FileRecord file)
    {
        try
        {
            await using var stream = await fileHelpers.GetStream(file.FilePath);
            await uploader.UploadAsync(file.FilePath, stream);
            fileHelpers.DeleteFile(file.FilePath);
        }
        catch (UnauthorizedAccessException ex)
        {
            logger.LogError("Upload of {File} refused, it stays to be tried again: {Reason}", file.FilePath, ex.Message);
        }
        catch (Exception ex)
        {
            logger.LogError("Upload of {File} failed, moving it to {Folder}: {Reason}", file.FilePath, FileHelpers.RejectedFolderName, ex.Message);
            await fileHelpers.MoveFilesAsync([file.FilePath], Path.Combine(file.FileWatchedPath, FileHelpers.RejectedFolderName), logger: logger);
            fileHelpers.WriteToPersistedLogfile($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} - {file.FilePath} - {ex.Message}", file.FileWatchedPath);
        }
    }

    public void Dispose()
    {
        watchers.ForEach(watcher => watcher.Dispose());
        watchers.Clear();
    }
}
