/*
 * Tests the upload path end to end through the host, and also in parts. The parts are
 * FileService's key and type rules, moving files, retries, refused link requests and reading the
 * expiry from a presigned link. In the end-to-end test the fake server answers link requests with
 * a JSON link and accepts every PUT.
 */
using System.Net;
using System.Text.Json;
using FenmeZo.Application.FileProviders.AWS.S3FileProvider.BusinessLogic;
using FenmeZo.Application.FileProviders.AWS.S3FileProvider.Models;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace FenmeZo.Tests;

public class UploadTests
{
    /// <summary>
    /// Keys start with four, two and two digits, then 36 hex digits or dashes, and after that the
    /// file's path below its watch root.
    /// </summary>
    private const string KeyPattern = @"^\d{4}/\d{2}/\d{2}/[0-9a-f-]{36}/";

    [Fact]
    public async Task WatchedFilesAreUploadedAndRemoved_AnUnlistedTypeGoesToRejectedWithALogLine()
    {
        var watchDirectory = Directory.CreateTempSubdirectory("fenmezo-watch-").FullName;
        // Sits in a subfolder and has an uppercase extension, to show that the key keeps the
        // relative path and that the type is still found.
        var report = Path.Combine(watchDirectory, "sub", "REPORT.PDF");
        var tool = Path.Combine(watchDirectory, "tool.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(report)!);
        File.WriteAllText(report, "report");
        File.WriteAllText(tool, "tool");
        var linkRequests = new List<string>();
        var uploads = new List<string>();
        using var host = TestHost.Build(request =>
        {
            if (request.Method == HttpMethod.Put)
            {
                // Records the path, content type and body of each PUT, so one line shows where a
                // file went, as what type and with what bytes.
                uploads.Add($"{request.RequestUri!.AbsolutePath} {request.Content!.Headers.ContentType} {request.Content.ReadAsStringAsync().Result}");
                return new HttpResponseMessage(HttpStatusCode.OK);
            }

            // Every other request is a link request, and the fileName in its JSON body is the key
            // the link is built on.
            var fileName = JsonDocument.Parse(request.Content!.ReadAsStringAsync().Result).RootElement.GetProperty("fileName").GetString()!;
            linkRequests.Add($"{request.RequestUri} {fileName}");
            // The link's path ends in the key, so the later PUT path can be matched against the
            // key pattern.
            return TestHost.Answer($$"""{"ConnectionString":"https://storage.test/uploads/{{fileName}}?X-Amz-Expires=900"}""");
        }, ("WatchDirectoryPath", watchDirectory), ("S3PresignedUrlProvider", "https://links.test"), ("RegistrationApiKey", "api-key-1"));

        await host.StartAsync();
        // The test relies on the started host to pick up both files by itself, and allows 20 s for
        // that.
        await TestHost.WaitUntil(() => !File.Exists(report) && File.Exists(Path.Combine(watchDirectory, "Rejected", "tool.exe")), 20);
        await host.StopAsync();

        // Exactly one link request is made, because FileService refuses tool.exe before any link
        // is asked for.
        Assert.Matches(KeyPattern + "sub/REPORT.PDF$", Assert.Single(linkRequests).Replace("https://links.test/upload ", ""));
        Assert.Matches("^/uploads/" + KeyPattern[1..] + "sub/REPORT.PDF application/pdf report$", Assert.Single(uploads));
        // FileService's NotSupportedException message reaches the persistent log through
        // FileWatcher's general catch.
        Assert.Matches(@"tool\.exe - File extension '\.exe' is not supported", File.ReadAllText(Path.Combine(watchDirectory, FileHelpers.PersistentLogFileName)));
    }

    [Fact]
    public void FileServiceTakesTheFirstMatchingWatchRoot_AndRefusesMissingOutsideAndUnlistedFiles()
    {
        var watchDirectory = Directory.CreateTempSubdirectory("fenmezo-files-").FullName;
        var text = Path.Combine(watchDirectory, "notes.Txt");
        var binary = Path.Combine(watchDirectory, "tool.exe");
        File.WriteAllText(text, "notes");
        File.WriteAllText(binary, "tool");

        // Watch roots are separated by ';'. The first root does not hold the file, so the key is
        // built below the second.
        var info = new FileService(text, $"/elsewhere;{watchDirectory}").GetFileInfo();

        Assert.Matches(KeyPattern + "notes.Txt$", info.FileKey);
        // Name and extension keep their case, and .Txt still maps to text/plain.
        Assert.Equal(("notes.Txt", ".Txt", "text/plain"), (info.FileName, info.FileExtension, info.ContentType));
        Assert.Throws<FileNotFoundException>(() => new FileService(Path.Combine(watchDirectory, "gone.pdf"), watchDirectory).GetFileInfo());
        // A file that is outside every watch root gives an ArgumentException.
        Assert.Throws<ArgumentException>(() => new FileService(text, "/elsewhere").GetFileInfo());
        Assert.Throws<NotSupportedException>(() => new FileService(binary, watchDirectory).GetFileInfo());
    }

    [Fact]
    public async Task MovedFilesKeepTheirFoldersBelowTheirCommonRoot_AndARetryThatSucceedsLaterReportsNoError()
    {
        var root = Directory.CreateTempSubdirectory("fenmezo-move-").FullName;
        string[] files = [Path.Combine(root, "in", "a", "x.pdf"), Path.Combine(root, "in", "b", "y.pdf")];
        foreach (var file in files)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllText(file, "x");
        }

        // Both files lie below root/in, so that part becomes out while the a and b folders stay.
        await new FileHelpers().MoveFilesAsync(files, Path.Combine(root, "out"));
        var attempts = 0;

        Assert.True(File.Exists(Path.Combine(root, "out", "a", "x.pdf")) && File.Exists(Path.Combine(root, "out", "b", "y.pdf")));
        // The first attempt throws IOException and the second succeeds; Retry then returns null,
        // so the earlier failure is not reported.
        Assert.Null(await RetryHelper<Task>.Retry(() => ++attempts == 1 ? throw new IOException("locked") : Task.CompletedTask));
    }

    /// <summary>
    /// A 403 with a JSON reason becomes UnauthorizedAccessException, which FileWatcher logs while
    /// keeping the file. A 500 with a plain body becomes a general Exception, which moves the file
    /// to Rejected.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.Forbidden, """{"reason":"key revoked"}""", typeof(UnauthorizedAccessException), "key revoked")]
    [InlineData(HttpStatusCode.InternalServerError, "storage down", typeof(Exception), "storage down")]
    public async Task ARefusedLinkRequestThrowsWithTheServersReason(HttpStatusCode status, string body, Type expected, string reason)
    {
        using var host = TestHost.Build(_ => TestHost.Answer(body, status),
            ("S3PresignedUrlProvider", "https://links.test"), ("RegistrationApiKey", "api-key-1"));
        var service = host.Services.GetRequiredService<S3PresignedUrlService>();

        var exception = await Assert.ThrowsAnyAsync<Exception>(() => service.GetS3PresignedUrl(new FileInformation { FileKey = "a/b.pdf" }, "private-key-1"));

        Assert.Equal(expected, exception.GetType());
        // Either way, the message ends with ErrorReasonParser's result: the JSON reason, or else
        // the raw body.
        Assert.EndsWith($"reason: {reason}", exception.Message);
    }

    /// <summary>
    /// A relative link, or an X-Amz-Expires value that is not a positive number (including 0),
    /// gives no expiry.
    /// </summary>
    [Theory]
    [InlineData("uploads/a.pdf?X-Amz-Expires=900")]
    [InlineData("https://storage.test/uploads/a.pdf?X-Amz-Expires=soon")]
    [InlineData("https://storage.test/uploads/a.pdf?X-Amz-Expires=0")]
    public void PresignedUrlExpiryIsNullForARelativeLinkOrAnExpiryThatIsNoPositiveNumber(string link)
    {
        Assert.Null(PresignedUrlExpiryParser.GetExpiry(link));
    }
}
