/*
 * Uploads one file: builds its storage key and content type with FileService, gets a presigned
 * link for it with the registration key, then PUTs the file's bytes to that link. A non-success
 * status becomes an exception.
 */
namespace FenmeZo.Application.FileProviders.AWS.S3FileProvider;

using System.Net.Http.Headers;
using FenmeZo.Application.FileProviders.AWS.S3FileProvider.BusinessLogic;
using FenmeZo.Application.FileProviders.Core;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

public class S3FileUploader(
    IConfiguration configuration,
    IHttpClientFactory httpClientFactory,
    IRegistrationPrivateKeyService registrationPrivateKeyService,
    S3PresignedUrlService presignedUrlService,
    ILogger<S3FileUploader> logger)
{
    public async Task UploadAsync(string filePath, Stream content)
    {
        var fileInfo = new FileService(filePath, configuration.GetValueOrEnvironment(Constants.Configuration.WatchDirectoryPath)).GetFileInfo();
        var privateKey = await registrationPrivateKeyService.GetPrivateKey();
        var presignedUrl = await presignedUrlService.GetS3PresignedUrl(fileInfo, privateKey);

        using var httpClient = httpClientFactory.CreateClient();
        using var body = new StreamContent(content);
        body.Headers.ContentType = new MediaTypeHeaderValue(fileInfo.ContentType);
        var response = await httpClient.PutAsync(presignedUrl.PresignedUrl, body);
        if (!response.IsSuccessStatusCode)
        {
            throw new Exception($"Failed to upload the file. Status code: {response.StatusCode}");
        }

        logger.LogInformation("Uploaded {S3ItemUrl}, presigned link valid for {Expiry}",
            presignedUrl.S3ItemUrl, PresignedUrlExpiryParser.GetExpiry(presignedUrl.PresignedUrl));
    }
}
