/*
 * Gets a presigned upload link for one file from the configured provider. It reads the provider
 * address and the API key, and it ends the process if either one is blank. It then posts the
 * machine name, user name, registration key and storage key to the upload endpoint, with the API
 * key in a header. A non-success status becomes an exception, and a 401 or 403 becomes
 * UnauthorizedAccessException. On success it returns the link together with the same link stripped
 * of its query as the item URL.
 */
namespace FenmeZo.Application.FileProviders.AWS.S3FileProvider.BusinessLogic;

using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using FenmeZo.Application.FileProviders.AWS.S3FileProvider.Models;
using FenmeZo.Application.FileProviders.Core;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

// This service handles requesting a pre-signed URL from the S3 upload API for a given file information.
public class S3PresignedUrlService
{
    private readonly IConfiguration _configuration;
    private readonly IHttpClientFactory _httpClientFactory;
    /// <summary>
    /// The logger uses the S3FileUploader category, not this class.
    /// </summary>
    private readonly ILogger<S3FileUploader> _logger;
    private readonly ErrorReasonParser _errorReasonParser;

    public S3PresignedUrlService(IConfiguration configuration, IHttpClientFactory httpClientFactory, ILogger<S3FileUploader> logger, ErrorReasonParser errorReasonParser)
    {
        _configuration = configuration;
        _httpClientFactory = httpClientFactory;
        _logger = logger;
        _errorReasonParser = errorReasonParser;
    }

    public async Task<PresignedUrlData> GetS3PresignedUrl(FileInformation fileInfo, string privateKey)
    {
        // S3 presigned URL provider address.
        var presignedUrlProvider = _configuration.GetValueOrEnvironment(Constants.Configuration.S3PresignedUrlProvider);

        // API key for calling /upload. Distinct from `privateKey`, which is
        // forwarded in the payload as the registration key.
        var apiKey = _configuration.GetValueOrEnvironment(Constants.Configuration.RegistrationApiKey);

        // Validate required configuration — exit immediately if a required value is missing.
        if (string.IsNullOrWhiteSpace(presignedUrlProvider))
        {
            _logger.LogError("S3PresignedUrlProvider is not configured in appsettings.json or environment variables. The upload process cannot proceed. The application will close.");
            // Environment.Exit ends the whole process, so the method never returns and no
            // exception reaches the caller.
            Environment.Exit(1);
        }

        if (string.IsNullOrWhiteSpace(apiKey))
        {
            _logger.LogError("RegistrationApiKey is not configured in appsettings.json or environment variables. The upload process cannot proceed. The application will close.");
            Environment.Exit(1);
        }

        // A new client is made on each call and disposed in the finally block, so the base address
        // and header set below apply to this request only.
        var httpClient = _httpClientFactory.CreateClient();
        try
        {
            // new Uri throws UriFormatException when the configured address is not an absolute
            // URI.
            httpClient.BaseAddress = new Uri(presignedUrlProvider);

            // FileName carries the full storage key from FileService, not the bare file name.
            var payload = new S3PayloadDto
            {
                MachineName = Environment.MachineName.Trim(),
                Username = Environment.UserName.Trim(),
                RegistrationKey = privateKey ?? string.Empty,
                FileName = fileInfo.FileKey?.Trim() ?? string.Empty
            };

            httpClient.DefaultRequestHeaders.Add(Constants.UrlParameters.ApiKeyHeader, apiKey);
            var response = await httpClient.PostAsync(Constants.UrlParameters.S3UriRequest, JsonContent.Create(payload));
            if (!response.IsSuccessStatusCode)
            {
                // The error body is read before the status is checked, so both exception types
                // carry the reason.
                var errorContent = await _errorReasonParser.FromJsonAsync(response);
                if (response.StatusCode == HttpStatusCode.Unauthorized || response.StatusCode == HttpStatusCode.Forbidden)
                {
                    throw new UnauthorizedAccessException($"Unauthorized access when requesting the presigned URL. Status code: {response.StatusCode}, reason: {errorContent}");
                }

                throw new Exception($"Failed to get the presigned URL. Status code: {response.StatusCode}, reason: {errorContent}");
            }

            var jsonString = await response.Content.ReadAsStringAsync();
            // A missing body or a null ConnectionString becomes an empty string, and new Uri then
            // throws UriFormatException below.
            var presignedUrl = JsonSerializer.Deserialize<PresignedUrlDto>(jsonString)?.ConnectionString ?? "";

            return new PresignedUrlData
            {
                PresignedUrl = presignedUrl,
                S3ItemUrl = new Uri(presignedUrl).GetLeftPart(UriPartial.Path)
            };
        }
        finally
        {
            httpClient.Dispose();
        }
    }
}
