/*
 * A file's path and the watched root its Rejected folder uses.
 */
namespace FenmeZo.Application.FileProviders.Core;

public class FileRecord
{
    public string FilePath { get; set; }
    public string FileWatchedPath { get; set; }
}
