/*
 * Periodically checks an S3-style bucket for a newer installer, downloads it, verifies its
 * signature and hands installation to a batch script before stopping the host. Start sets a timer
 * whose callback runs CheckForUpdatesCore. That method reads the installer object's tagging XML
 * and version id, compares the tagged version with the entry assembly's, downloads that exact
 * object version and passes it to VerifyMsiSignature. Only a trusted file reaches StartUpdate,
 * which writes and launches the script, after which the application is stopped.
 */
using System.Diagnostics;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Updater;

public class Updater
{
    private int _checkIntervalInHours;
    private Timer? _timer;
    private readonly IHostApplicationLifetime _hostApplicationLifetime;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<Updater> _logger;
    private readonly IInstallerSignatureVerifier _signatureVerifier;
    private static readonly Regex SemanticVersionPattern = new(@"^\d+\.\d+\.\d+$", RegexOptions.Compiled);
    private const string BucketUrlConfigKey = "UpdaterBucketUrl";
    private const string DefaultBucketUrl = "https://installers.example";
    private const string InstallerKey = "FenmeZoSetup.msi";
    private const string VersionTagKey = "version";
    private readonly string _bucketUrl;

    public Updater(IHostApplicationLifetime hostApplicationLifetime,
        IHttpClientFactory httpClientFactory,
        ILogger<Updater> logger,
        IInstallerSignatureVerifier signatureVerifier,
        IConfiguration configuration)
    {
        _hostApplicationLifetime = hostApplicationLifetime;
        _httpClientFactory = httpClientFactory;
        _logger = logger;
        _signatureVerifier = signatureVerifier;
        _bucketUrl = ResolveBucketUrl(configuration);
    }

    private string ResolveBucketUrl(IConfiguration configuration)
    {
        var value = configuration[BucketUrlConfigKey];
        if (string.IsNullOrWhiteSpace(value))
        {
            value = Environment.GetEnvironmentVariable(BucketUrlConfigKey);
        }

        if (string.IsNullOrWhiteSpace(value))
        {
            return DefaultBucketUrl;
        }

        if (Uri.TryCreate(value, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps)
        {
            return value;
        }

        _logger.LogWarning("{ConfigKey} must be an https URL, got {Value}, falling back to default",
            BucketUrlConfigKey, value);
        return DefaultBucketUrl;
    }

    /// <summary>
    /// The first check runs after 30 seconds, then once per interval. The field keeps the Timer
    /// reachable, and an interval of zero makes it fire only once.
    /// </summary>
    public void Start(int checkIntervalInHours)
    {
        _checkIntervalInHours = checkIntervalInHours;
        _timer = new Timer(CheckForUpdates, null, TimeSpan.FromSeconds(30), TimeSpan.FromHours(_checkIntervalInHours));
    }

    /// <summary>
    /// This is an async void timer callback, where an escaping exception would take down the
    /// process, so every exception is logged here instead.
    /// </summary>
    private async void CheckForUpdates(object? state)
    {
        try
        {
            await CheckForUpdatesCore();
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Unhandled error while checking for updates");
        }
    }

    private async Task CheckForUpdatesCore()
    {
        using var client = _httpClientFactory.CreateClient();
        // Request paths start with a slash, so they replace any path in the configured URL and
        // keep only its host.
        client.BaseAddress = new Uri(_bucketUrl);

        var tagResponse = await client.GetAsync($"/{InstallerKey}?tagging");
        if (!tagResponse.IsSuccessStatusCode)
        {
            _logger.LogWarning("Failed to read installer tagging from bucket, status {StatusCode}, skipping update check",
                tagResponse.StatusCode);
            return;
        }

        string? versionId = tagResponse.Headers.TryGetValues("x-amz-version-id", out var values)
            ? values.FirstOrDefault()
            : null;
        // The literal text "null" counts as no version id, which stops the check below.
        if (versionId == "null")
        {
            versionId = null;
        }

        var xml = await tagResponse.Content.ReadAsStringAsync();
        using var reader = new StringReader(xml);
        var serializer = new XmlSerializer(typeof(TaggingResult));
        var tagging = serializer.Deserialize(reader) as TaggingResult;
        // Takes the first tag keyed exactly "version"; if there is no such tag, this stays null.
        string? latestVersionTag = tagging?.TagSet.FirstOrDefault(t => t.Key == VersionTagKey)?.Value;

        if (latestVersionTag is null || versionId is null)
        {
            _logger.LogWarning("Version tag or object version id missing from bucket response, skipping update");
            return;
        }

        if (!SemanticVersionPattern.IsMatch(latestVersionTag) || !Version.TryParse(latestVersionTag, out Version? latestVersionNumber))
        {
            _logger.LogWarning("Publicly available installer version is invalid, {Tag}, skipping update", latestVersionTag);
            return;
        }

        var currentVersion = Assembly.GetEntryAssembly()?.GetName().Version;
        if (!(currentVersion is not null && latestVersionNumber > currentVersion))
        {
            _logger.LogInformation("Installed version {CurrentVersion} is already up to date with latest available {LatestVersion}",
                currentVersion, latestVersionNumber);
            return;
        }

        _logger.LogInformation("Update available: {LatestVersion} > {CurrentVersion}, downloading installer",
            latestVersionNumber, currentVersion);
        // Downloads the object version whose tags were just read, so the file matches that tag
        // even if the object is replaced meanwhile.
        var msiResponse = await client.GetAsync($"/{InstallerKey}?versionId={versionId}");

        var tempMsiPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            @"Bellania\FenmeZo\Installer\BellaniaFileAgentSetup.msi");
        Directory.CreateDirectory(Path.GetDirectoryName(tempMsiPath)!);

        // The stream is closed when this block ends, before the verifier opens the file.
        await using (var fileStream = new FileStream(tempMsiPath, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            await msiResponse.Content.CopyToAsync(fileStream);
        }

        if (!VerifyMsiSignature(tempMsiPath))
        {
            _logger.LogWarning("Downloaded installer failed signature verification, skipping update");
            // The host keeps running, and the timer retries at the next interval.
            File.Delete(tempMsiPath);
            return;
        }
        if (Environment.ProcessPath is null)
        {
            _logger.LogWarning("Could not resolve current process path, skipping update");
            return;
        }

        _logger.LogInformation("Installer verified, stopping service to apply update {LatestVersion}", latestVersionNumber);
        // The script starts before StopApplication and waits for the process to exit before
        // installing.
        StartUpdate(tempMsiPath, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Bellania\FenmeZo\Installer\update.bat"));
        _hostApplicationLifetime.StopApplication();
    }

    /// <summary>
    /// Logs at error level when an exception was caught and at warning level for a plain rejection,
    /// then returns only IsTrusted.
    /// </summary>
    private bool VerifyMsiSignature(string msiPath)
    {
        var result = _signatureVerifier.Verify(msiPath);
        if (result.Failure is not null)
        {
            _logger.LogError(result.Failure, "Downloaded installer rejected, {Reason}", result.Reason);
        }
        else if (!result.IsTrusted)
        {
            _logger.LogWarning("Downloaded installer rejected, {Reason}", result.Reason);
        }

        return result.IsTrusted;
    }

    /// <summary>
    /// The script polls for the application's process once a second and force-kills it after 30
    /// polls. It then runs msiexec silently, without a restart and with a verbose log, and deletes
    /// itself. The script is hashed before and after writing, and it is launched only if the two
    /// hashes match.
    /// </summary>
    public void StartUpdate(string msiPath, string updateScriptPath)
    {
        var installerLogPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Bellania\FenmeZo\Installer\ApplicationUpdate.log");
        string scriptContent =
            $"""

            @echo off
            set TIMEOUT_COUNTER=0
            set MAX_TIMEOUT=30

            :WAIT_FOR_CLOSE
            tasklist /FI "IMAGENAME eq FenmeZo.exe" 2>NUL | find /I /N "FenmeZo.exe">NUL
            if "%ERRORLEVEL%"=="0" (
                set /A TIMEOUT_COUNTER+=1
                if %TIMEOUT_COUNTER% GEQ %MAX_TIMEOUT% goto FORCE_CLOSE
                timeout /t 1 /nobreak >NUL
                goto WAIT_FOR_CLOSE
            )
            goto CONTINUE

            :FORCE_CLOSE
            taskkill /IM "FenmeZo.exe" /F >NUL 2>&1

            :CONTINUE
            msiexec.exe /i "{msiPath}" /qn /norestart /l*v "{installerLogPath}"
            del "%~f0"
            """;

        byte[] expectedChecksum;
        using (var sha256 = SHA256.Create())
        {
            // Hashes the UTF-8 bytes. File.WriteAllText writes UTF-8 without a byte order mark, so
            // an unchanged file hashes the same.
            expectedChecksum = sha256.ComputeHash(Encoding.UTF8.GetBytes(scriptContent));
        }

        Directory.CreateDirectory(Path.GetDirectoryName(updateScriptPath)!);
        File.WriteAllText(updateScriptPath, scriptContent);

        byte[] writtenChecksum;
        using (var sha256 = SHA256.Create())
        using (var stream = File.OpenRead(updateScriptPath))
        {
            writtenChecksum = sha256.ComputeHash(stream);
        }

        // A mismatch throws to the timer callback's catch before anything runs, so StopApplication
        // is never reached.
        if (!expectedChecksum.SequenceEqual(writtenChecksum))
        {
            throw new InvalidOperationException("Update script file has been modified or corrupted.");
        }

        // Started hidden and not awaited; the installer runs once this process exits or is killed.
        Process.Start(new ProcessStartInfo
        {
            WindowStyle = ProcessWindowStyle.Hidden,
            FileName = updateScriptPath,
            UseShellExecute = false,
            CreateNoWindow = true
        });
    }
}
