/*
 * Builds the upload metadata for one file: its name, its extension, a unique storage key and a
 * content type. The constructor takes the file path and a semicolon-separated list of watch roots.
 * GetFileInfo first checks that the file exists. It then cuts the first matching root off the path
 * and puts a UTC date segment and a fresh GUID in front of what is left. Last, it maps the
 * extension to a content type, which throws for any extension not in the list.
 */
namespace FenmeZo.Application.FileProviders.AWS.S3FileProvider.BusinessLogic
{
    using System;
    using System.IO;
    using System.Linq;
    using FenmeZo.Application.FileProviders.AWS.S3FileProvider.Models;

    /// <summary>
    /// Provides file metadata and content type resolution for file upload operations.
    /// Generates S3-compatible file keys in the format: yyyy/MM/dd/guid/filename
    /// </summary>
    public class FileService
    {
        /// <summary>
        /// Full path of the file; AssertFileExists rejects it when it is null, empty or missing on
        /// disk.
        /// </summary>
        private readonly string _filePath;
        /// <summary>
        /// Semicolon-separated watch roots. When this is null, no root can match and
        /// GetFileNameAndPath throws ArgumentException.
        /// </summary>
        private readonly string _directoryWatchPath;

        public FileService(string filePath, string directoryWatchPath)
        {
            _filePath = filePath;
            _directoryWatchPath = directoryWatchPath;
        }

        /// <summary>
        /// Generates and returns file metadata including S3-compatible file key.
        /// File key format: {yyyy/MM/dd}/{guid}/{relative/path/to/file.ext}
        /// </summary>
        /// <returns>FileInformation object with file name, extension, S3 key, and content type</returns>
        /// <exception cref="FileNotFoundException">Thrown when the file does not exist</exception>
        /// <exception cref="ArgumentException">Thrown when the file path is invalid or not in a watch directory</exception>
        public FileInformation GetFileInfo()
        {
            AssertFileExists();

            var relativePath = GetFileNameAndPath();
            var datePath = DateTime.UtcNow.ToString("yyyy/MM/dd");
            // A new GUID on every call means that two calls for the same file, even on the same
            // day, produce different keys.
            var guid = Guid.NewGuid();
            // For example, relative path "Data/a.pdf" gives "<date>/<guid>/Data/a.pdf".
            var fileKey = $"{datePath}/{guid}/{relativePath}";

            // The extension keeps its leading dot and its case, and GetContentType compares
            // without regard to case, so ".PDF" maps like ".pdf".
            var fileExtension = Path.GetExtension(_filePath);
            var fileName = Path.GetFileName(_filePath);

            return new FileInformation
            {
                FileName = fileName,
                FileExtension = fileExtension,
                FileKey = fileKey,
                ContentType = GetContentType(fileExtension)
            };
        }

        /// <summary>
        /// Extracts the relative file path from the watch directory to preserve directory structure in S3.
        /// </summary>
        /// <returns>Forward-slash-separated relative path (e.g., "Data/Reports/file.xlsx")</returns>
        private string GetFileNameAndPath()
        {
            // Takes the first root, in list order, that the file path lies under, without regard to
            // case, so when roots are nested the one listed first wins.
            var directoryPath = _directoryWatchPath
                                    ?.Split(';')
                                    .FirstOrDefault(dp => _filePath.StartsWith(dp.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                                ?? string.Empty;

            if (!string.IsNullOrEmpty(directoryPath))
            {
                // For example, root "C:\Watch" and file "C:\Watch\Data\a.pdf" give "\Data\a.pdf",
                // then "Data\a.pdf" after the trim, then "Data/a.pdf".
                return _filePath
                    .Substring(directoryPath.Length)
                    .TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                    .Replace("\\", "/");
            }

            // Reached when the watch list is null or when no root prefixes the path.
            throw new ArgumentException("File path does not belongs to any of the configured watch directory paths", nameof(_filePath));
        }

        /// <summary>
        /// Runs before any key is built, so a bad path fails before a GUID or date is produced.
        /// </summary>
        private void AssertFileExists()
        {
            if (string.IsNullOrEmpty(_filePath))
            {
                throw new ArgumentException("File path cannot be null or empty", nameof(_filePath));
            }

            if (!File.Exists(_filePath))
            {
                throw new FileNotFoundException($"File not found: {_filePath}");
            }
        }

        /// <summary>
        /// Maps file extensions to appropriate Content-Type headers for S3 upload.
        /// </summary>
        /// <param name="extension">File extension including the leading dot (e.g., ".pdf")</param>
        /// <returns>MIME type string for the content type header</returns>
        /// <exception cref="NotSupportedException">Thrown when the file extension is not supported</exception>
        private string GetContentType(string extension)
        {
            // An empty or unlisted extension throws NotSupportedException, so GetFileInfo returns
            // nothing for that file; ".heif" maps to "image/heic" as written.
            return extension.ToLowerInvariant() switch
            {
                ".pdf" => "application/pdf",
                ".doc" => "application/msword",
                ".docx" => "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
                ".rtf" => "application/rtf",
                ".xls" => "application/vnd.ms-excel",
                ".xlsx" => "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
                ".zip" => "application/zip",
                ".bmp" => "image/bmp",
                ".gif" => "image/gif",
                ".heic" => "image/heic",
                ".heif" => "image/heic",
                ".jpeg" => "image/jpeg",
                ".jpg" => "image/jpeg",
                ".png" => "image/png",
                ".svg" => "image/svg+xml",
                ".tif" => "image/tiff",
                ".tiff" => "image/tiff",
                ".txt" => "text/plain",
                _ => throw new NotSupportedException($"File extension '{extension}' is not supported")
            };
        }
    }
}
