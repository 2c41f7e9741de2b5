/*
 * Builds the program's host for tests with in-memory settings, and every HTTP request is answered
 * by a function the test supplies. Application data lives in a temporary folder shared by all
 * tests, so the tests run one at a time.
 */
using System.Net;
using System.Runtime.CompilerServices;
using System.Text;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FenmeZo.Tests;

/// <summary>
/// Builds FenmeZo's host as Program does, with the given settings, and with every HTTP request
/// answered inside the test. LocalApplicationData points at a folder of the test run.
/// </summary>
internal static class TestHost
{
    /// <summary>
    /// Created once per test run and kept for the whole run.
    /// </summary>
    public static readonly string DataFolder = Directory.CreateTempSubdirectory("fenmezo-tests-").FullName;

    /// <summary>
    /// Runs when the test assembly loads, before any host is built, so every path derived from
    /// local application data on Linux lands in the temporary folder.
    /// </summary>
    [ModuleInitializer]
    internal static void UseTestDataFolder()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataFolder);
        Directory.CreateDirectory(Path.Combine(DataFolder, "Bellania", "Logs"));
    }

    /// <summary>
    /// The in-memory settings are added after Program's own sources, so they override the same
    /// keys. ConfigureHttpClientDefaults swaps the primary handler of every factory-made client, so
    /// no request leaves the process.
    /// </summary>
    public static IHost Build(Func<HttpRequestMessage, HttpResponseMessage> answer, params (string Key, string Value)[] settings)
    {
        return Program.CreateHostBuilder([])
            .ConfigureAppConfiguration(config => config.AddInMemoryCollection(
                settings.Select(setting => new KeyValuePair<string, string?>(setting.Key, setting.Value))))
            .ConfigureServices(services => services.ConfigureHttpClientDefaults(client =>
                client.ConfigurePrimaryHttpMessageHandler(() => new AnsweringHandler(answer))))
            .Build();
    }

    public static HttpResponseMessage Answer(string body, HttpStatusCode status = HttpStatusCode.OK) =>
        new(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") };

    public static async Task WaitUntil(Func<bool> condition, int seconds)
    {
        // Polls every 100 ms, at most seconds × 10 times. For example, 20 gives up to 200 checks,
        // and a final assert then fails the test if the condition still does not hold.
        for (var waited = 0; !condition() && waited < seconds * 10; waited++)
        {
            await Task.Delay(100);
        }

        Assert.True(condition(), $"not reached within {seconds} s");
    }

    private sealed class AnsweringHandler(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(answer(request));
    }
}
