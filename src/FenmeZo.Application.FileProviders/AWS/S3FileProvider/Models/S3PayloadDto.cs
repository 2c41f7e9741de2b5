/*
 * Groups a machine name, user name, registration key and file name, all as strings.
 */
namespace FenmeZo.Application.FileProviders.AWS.S3FileProvider.Models;

public class S3PayloadDto
{
    public string MachineName { get; set; }
    public string Username { get; set; }
    public string RegistrationKey { get; set; }
    public string FileName { get; set; }
}
