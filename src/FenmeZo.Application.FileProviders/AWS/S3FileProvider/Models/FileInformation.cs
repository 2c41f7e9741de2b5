/*
 * Holds what FileService derives for an upload: name, extension, storage key, content type.
 */
namespace FenmeZo.Application.FileProviders.AWS.S3FileProvider.Models;

public class FileInformation
{
    public string FileName { get; set; }
    public string FileExtension { get; set; }
    public string FileKey { get; set; }
    public string ContentType { get; set; }
}
