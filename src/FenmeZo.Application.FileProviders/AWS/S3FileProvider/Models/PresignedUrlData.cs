/*
 * Holds the link a file is PUT to and the logged item URL.
 */
namespace FenmeZo.Application.FileProviders.AWS.S3FileProvider.Models;

public class PresignedUrlData
{
    public string PresignedUrl { get; set; }
    public string S3ItemUrl { get; set; }
}
