/*
 * Supplies file-system helpers for watched folders: recursive listing that skips the persistent
 * log and any Rejected folder, retried reads into memory, and batch moves that recreate each
 * file's folder, relative to the files' shared root, under a destination. Paths are normalized to
 * the primary separator before use. Reads and moves go through RetryHelper, which returns the last
 * exception instead of throwing.
 */
using FenmeZo.Application.FileProviders.Core;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace FenmeZo
{
    public class FileHelpers : IFileHelpers
    {
        public const string PersistentLogFileName = "PersistentLog.txt";
        public const string RejectedFolderName = "Rejected";
        static readonly Action<ILogger, string, Exception> LogMoveError =
            LoggerMessage.Define<string>(LogLevel.Error, 0, "FileHelpers - MoveFilesAsync: Filename ({file})");

        /// <summary>
        /// Only the lower-cased extension counts, so 'Scan.PDF' gives application/pdf, while no
        /// extension or an unlisted one gives application/octet-stream. Some extensions share a
        /// type, such as .heif with .heic.
        /// </summary>
        public static string GetContentType(string filename)
        {
            var ext = Path.GetExtension(filename).ToLower();
            switch (ext)
            {
                case ".pdf": return "application/pdf";
                case ".doc": return "application/msword";
                case ".docx": return "application/msword";
                case ".rtf": return "application/rtf";
                case ".xls": return "application/vnd.ms-excel";
                case ".xlsx": return "application/vnd.ms-excel";
                case ".zip": return "application/zip";
                case ".bmp": return "image/bmp";
                case ".gif": return "image/gif";
                case ".heic": return "image/heic";
                case ".heif": return "image/heic";
                case ".jpeg": return "image/jpeg";
                case ".jpg": return "image/jpeg";
                case ".svg": return "image/svg+xml";
                case ".tif": return "image/tiff";
                case ".tiff": return "image/tiff";
                case ".txt": return "text/plain";
                default: return "application/octet-stream";
            }
        }

        /// <summary>
        /// Returns the header name X-File-Attributes with a JSON object as its value, e.g.
        /// {"streamName":"a.pdf","contentType":"application/pdf"}.
        /// </summary>
        public static KeyValuePair<string, string> GetFileAttributes(string streamName, string contentType)
        {
            var metadata = new Dictionary<string, string>
            {
                { "streamName", streamName },
                { "contentType", contentType }
            };

            return new KeyValuePair<string, string>("X-File-Attributes", JsonConvert.SerializeObject(metadata));
        }

        public IEnumerable<FileRecord> GetAllFiles(string directory, string filter)
        {
            var filesPath = FixPath(directory);
            // Searches all subfolders and drops a file if its full path contains the persistent
            // log name anywhere as a substring, or if any path segment equals Rejected, ignoring
            // case.
            var files = Directory.EnumerateFiles(filesPath, filter, SearchOption.AllDirectories)
                .Where(f => !f.Contains(PersistentLogFileName) && !IsExcludedPath(f));

            // FileWatchedPath keeps the directory as passed in rather than the normalized form
            // used for the search, and the query runs lazily when enumerated.
            return files.Select(f => new FileRecord { FilePath = f, FileWatchedPath = directory });
        }

        private static bool IsExcludedPath(string filePath)
        {
            // Splits on both separator characters, so 'C:\in\rejected\x.pdf' and
            // 'C:/in/Rejected/x.pdf' are both excluded, while a folder such as 'Rejected2' is not.
            return filePath.Split([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar])
                .Any(segment => segment.Equals(RejectedFolderName, StringComparison.OrdinalIgnoreCase));
        }

        public async Task<Stream> GetStream(string fullFilePath)
        {
            Stream file = null;
            fullFilePath = FixPath(fullFilePath);

            // The whole file is read into a MemoryStream, so the returned stream does not hold the
            // file open, and a read that throws is retried up to five times with growing delays.
            var exception = await RetryHelper<Task>.Retry(() =>
            {
                file = new MemoryStream(File.ReadAllBytes(fullFilePath));
                return Task.CompletedTask;
            });

            // file stays null only when every attempt threw, in which case the last caught
            // exception is rethrown.
            return file == null ? throw exception : file;
        }

        public async Task MoveFilesAsync(IEnumerable<string> filesToMove,
                                   string destinationDirectory,
                                   Func<string, string> renameFunc = null,
                                   ILogger logger = null)
        {
            if (renameFunc == null)
                renameFunc = KeepSameFilename;

            var files = filesToMove.ToList();
            if (!files.Any())
                return;

            // The deepest directory shared by all source files, compared case-insensitively; when
            // it is non-empty, each file's path below it is recreated under destinationDirectory.
            var commonRoot = GetCommonPath(files);
            var useCommonRoot = commonRoot.Length > 0;

            foreach (var file in files)
            {
                var newFile = FixPath(file);
                var newFileName = renameFunc(Path.GetFileName(newFile));// Just the filename
                // Replaces every character that is invalid in file names with an underscore, e.g.
                // on Windows 'a|b.pdf' becomes 'a_b.pdf'.
                newFileName = string.Join("_", newFileName.Split(Path.GetInvalidFileNameChars()));
                var fullDestFilePath = "";
                if (useCommonRoot)
                { 
                    // For example, sources 'C:\w\a\x.txt' and 'C:\w\b\y.txt' share 'C:\w', so
                    // x.txt goes to '<destination>\a\x.txt'. A lone source's root is its own
                    // folder, so that file lands directly in the destination.
                    var destinationFile = newFile.Replace(commonRoot, destinationDirectory);
                    var destination = Path.GetDirectoryName(destinationFile);
                    fullDestFilePath = Path.Combine(destination, newFileName);
                }
                else
                {
                    fullDestFilePath = Path.Combine(destinationDirectory, newFileName);

                }
                fullDestFilePath = FixPath(fullDestFilePath);

                // operationFailed is cleared only inside the inner callback once File.Move
                // returns, so it decides whether a failure is logged, not the returned exceptions.
                var operationFailed = true;
                Exception moveException = null;
                var exception = await RetryHelper<Task>.Retry(async () =>
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(fullDestFilePath));

                    if (File.Exists(fullDestFilePath)) // Create a new destination filename if destination file already exists, to allow file to be transported as if it was a new file.
                        fullDestFilePath = CreateNewDestinationFilename(fullDestFilePath);

                    moveException = await RetryHelper<Task>.Retry(() =>
                    {
                        File.Move(newFile, fullDestFilePath);
                        operationFailed = false;
                        return Task.CompletedTask;
                    });
                });

                if (operationFailed && logger != null)
                    LogMoveError(logger, newFile, exception ?? moveException);
            }
        }

        private string KeepSameFilename(string filename)
        {
            return filename;
        }

        /// <summary>
        /// Keeps the folder and extension and appends an underscore and the current tick count,
        /// e.g. 'report.pdf' becomes 'report_&lt;ticks&gt;.pdf'.
        /// </summary>
        private static string CreateNewDestinationFilename(string destinationFileName)
        {
            var path = FixPath(destinationFileName);
            var directory = Path.GetDirectoryName(path);

            var newFilename = Path.GetFileNameWithoutExtension(path) + "_" + DateTime.Now.Ticks; // Append ticks (number of 100-nanosecond intervals since 1/1/0001 12:00am) to filename
            var filenameWithExt = Path.ChangeExtension(newFilename, Path.GetExtension(path));

            return Path.Combine(directory, filenameWithExt);
        }

        /// <summary>
        /// Compares directory segments case-insensitively, shrinking the shared length at each
        /// file's first mismatch or at its own depth. For 'C:\w\a\x.txt' and 'C:\w\b\y.txt' the
        /// segments [C:, w, a] and [C:, w, b] give length 2 and the result 'C:\w'. Bare file names
        /// give an empty string.
        /// </summary>
        private string GetCommonPath(List<string> files)
        {
            var splitDir = SplitPath(files.First(), int.MaxValue);
            var commonLength = splitDir.Length;

            foreach (var file in files)
            {
                if (commonLength < 0) break;

                var tempDir = SplitPath(file, commonLength);
                commonLength = Math.Min(tempDir.Length, commonLength);
                for (int i = 0; i < commonLength; i++)
                {
                    if (string.Compare(splitDir[i], tempDir[i], true) != 0)
                    {
                        commonLength = i;
                        break;
                    }
                }
            }

            if (commonLength >= 0)
                return string.Join(Path.DirectorySeparatorChar, splitDir, 0, commonLength);

            return string.Empty;
        }

        private static string[] SplitPath(string filename, int maxSplitCount)
        {
            var path = FixPath(filename);
            var directory = Path.GetDirectoryName(path);
            var splitDir = directory.Split(Path.DirectorySeparatorChar, maxSplitCount, StringSplitOptions.None);
            return splitDir;
        }

        /// <summary>
        /// Any exception from File.Delete is swallowed, so callers get no signal when a delete
        /// fails.
        /// </summary>
        public void DeleteFile(string filename)
        {
            try
            {
                var path = FixPath(filename);
                File.Delete(path);
            }
            catch
            {
            }
        }

        public bool FileExists(string filename)
        {
            var path = FixPath(filename);
            return File.Exists(path);
        }

        /// <summary>
        /// Turns alternate separators into the primary one, e.g. on Windows 'C:/in/a.pdf' becomes
        /// 'C:\in\a.pdf'; where both are the same character the path is unchanged.
        /// </summary>
        private static string FixPath(string filename)
        {
            return filename.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
        }

        /// <summary>
        /// logFilePath is a folder. The log file inside it is created if missing, and the message
        /// is appended as one line, opening and closing the file on each call.
        /// </summary>
        public void WriteToPersistedLogfile(string logMessage, string logFilePath)
        {
            string fullPath = Path.Combine(logFilePath, PersistentLogFileName);
            if (!File.Exists(fullPath))
            {
                File.Create(fullPath).Close();
            }
            using (var w = File.AppendText(Path.Combine(logFilePath, PersistentLogFileName)))
            {
                w.WriteLine(logMessage);
            }
        }
    }
}
