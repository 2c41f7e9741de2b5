/*
 * Runs registration through the real host against a fake server. The first start posts once and
 * saves the key, and a later start reuses that key. Uninstall deletes the key on the server and
 * locally, whatever the server answers.
 */
using System.Net;
using FenmeZo.Application.FileProviders.Core;
using FenmeZo.Contracts;
using Microsoft.Extensions.DependencyInjection;

namespace FenmeZo.Tests;

public class RegistrationTests
{
    /// <summary>
    /// The settings both tests pass. The register requests go to paths below RegistrationUrl, with
    /// RegistrationApiKey sent as the api-key header.
    /// </summary>
    private static readonly (string, string)[] Settings =
        [("RegistrationUrl", "https://registration.test"), ("RegistrationApiKey", "api-key-1"), ("NorrorixUrl", "https://norrorix.test")];

    [Fact]
    public async Task FirstStartRegistersAndSavesTheKey_ALaterStartDoesNotRegisterAgain()
    {
        var requests = new List<string>();
        HttpResponseMessage Register(HttpRequestMessage request)
        {
            requests.Add($"{request.Method} {request.RequestUri} {request.Headers.GetValues("api-key").Single()}");
            return TestHost.Answer("""{"PrivateKey":"private-key-1"}""");
        }

        using (var firstStart = TestHost.Build(Register, Settings))
        {
            // Deleting first makes this a first start even when an earlier test left a key in the
            // shared data folder.
            firstStart.Services.GetRequiredService<IRegistrationPrivateKeyService>().DeletePrivateKey();
            await firstStart.Services.GetRequiredService<IRegistration>().Start();
        }

        using var laterStart = TestHost.Build(Register, Settings);
        await laterStart.Services.GetRequiredService<IRegistration>().Start();

        // A single request shows that the second host found the saved key and did not register
        // again.
        Assert.Equal(["POST https://registration.test/register api-key-1"], requests);
        Assert.Equal("private-key-1", await laterStart.Services.GetRequiredService<IRegistrationPrivateKeyService>().GetPrivateKey());
    }

    [Theory]
    [InlineData(HttpStatusCode.NoContent)]
    [InlineData(HttpStatusCode.InternalServerError)]
    public async Task UninstallTellsTheServerAndRemovesTheKey_EvenWhenTheServerFails(HttpStatusCode serverStatus)
    {
        var requests = new List<string>();
        using var host = TestHost.Build(request =>
        {
            requests.Add($"{request.Method} {request.RequestUri}");
            return TestHost.Answer("", serverStatus);
        }, Settings);
        var keys = host.Services.GetRequiredService<IRegistrationPrivateKeyService>();
        // The second save has to replace the first, so the DELETE must name private-key-2 exactly.
        await keys.SavePrivateKey("private-key-of-an-earlier-and-longer-registration");
        await keys.SavePrivateKey("private-key-2");

        await host.Services.GetRequiredService<IRegistration>().Uninstall();

        Assert.Contains("DELETE https://registration.test/register?registrationKey=private-key-2", requests);
        // Both status codes reach this point: a server error on the DELETE must not keep the key.
        Assert.Null(await keys.GetPrivateKey());
    }
}
