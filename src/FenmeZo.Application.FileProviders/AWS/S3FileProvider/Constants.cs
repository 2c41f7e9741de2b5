/*
 * Holds the configuration key names read when requesting a presigned link, plus the header name
 * and endpoint path used on that request.
 */
namespace FenmeZo.Application.FileProviders.AWS.S3FileProvider;

public static class Constants
{
    public static class Configuration
    {
        public const string WatchDirectoryPath = "WatchDirectoryPath";

        // S3 presigned URL provider address, read from configuration
        public const string S3PresignedUrlProvider = "S3PresignedUrlProvider";

        // API authentication key for /upload calls
        public const string RegistrationApiKey = "RegistrationApiKey";
    }

    public static class UrlParameters
    {
        public const string ApiKeyHeader = "api-key";
        /// <summary>
        /// This is a root-relative path, so it replaces any path segment in the configured provider
        /// address.
        /// </summary>
        public const string S3UriRequest = "/upload";
    }
}
