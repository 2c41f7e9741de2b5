/*
 * Runs the updater against a fake bucket that reports a newer version. It then checks that the
 * downloaded three-byte installer, which has no readable signature, is rejected, logged and
 * deleted.
 */
using System.Net;
using Microsoft.Extensions.DependencyInjection;

namespace FenmeZo.Tests;

public class UpdaterTests
{
    [Fact]
    public async Task ANewerInstallerIsDownloaded_RejectedBySignatureCheck_AndDeleted()
    {
        var downloadPath = Path.Combine(TestHost.DataFolder, @"Bellania\FenmeZo\Installer\BellaniaFileAgentSetup.msi");
        var logPath = Path.Combine(TestHost.DataFolder, "Bellania", "Logs", "FenmeZo.log");
        var downloaded = false;
        using var host = TestHost.Build(request =>
        {
            // A request with the ?tagging query gets the version tag and a version id header; any
            // other request is taken as the download.
            if (request.RequestUri!.Query == "?tagging")
            {
                var tagging = TestHost.Answer("""
                    <Tagging xmlns="http://s3.amazonaws.com/doc/2006-03-01/"><TagSet><Tag><Key>version</Key><Value>999.0.0</Value></Tag></TagSet></Tagging>
                    """);
                tagging.Headers.Add("x-amz-version-id", "version-7");
                return tagging;
            }

            // The download must ask for the exact object version that the tagging answer gave.
            downloaded = request.RequestUri.ToString() == "https://installers.test/FenmeZoSetup.msi?versionId=version-7";
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent([1, 2, 3]) };
        }, ("UpdaterBucketUrl", "https://installers.test"));

        host.Services.GetRequiredService<Updater.Updater>().Start(12);
        // The updater works in the background, so the test waits up to 60 s for the rejection line
        // in the log.
        await TestHost.WaitUntil(() => File.Exists(logPath) && File.ReadAllText(logPath).Contains("failed signature verification"), 60);

        Assert.True(downloaded);
        Assert.Contains("Downloaded installer rejected, signature could not be read", File.ReadAllText(logPath));
        Assert.False(File.Exists(downloadPath));
    }
}
