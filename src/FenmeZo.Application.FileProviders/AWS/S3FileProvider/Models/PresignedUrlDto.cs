/*
 * Carries one ConnectionString, the field the tests' link server answers with.
 */
namespace FenmeZo.Application.FileProviders.AWS.S3FileProvider.Models;

public class PresignedUrlDto
{
    public string ConnectionString { get; set; }
}
