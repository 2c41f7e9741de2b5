/*
 * Declares file-system helpers for listing files as FileRecord items by directory and filter,
 * opening streams, and moving files with optional renaming and logging. It also covers deleting
 * files, checking whether they exist, and writing messages to a persisted log file.
 */
using FenmeZo.Application.FileProviders.Core;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace FenmeZo
{
    public interface IFileHelpers
    {
        IEnumerable<FileRecord> GetAllFiles(string directory, string filter);

        Task<Stream> GetStream(string fullFilePath);

        Task MoveFilesAsync(IEnumerable<string> filesToMove, string destinationDirectory, Func<string, string> renameFunc = null, ILogger logger = null);

        void DeleteFile(string filename);

        bool FileExists(string filename);

        void WriteToPersistedLogfile(string logMessage, string logFilePath);
    }
}
