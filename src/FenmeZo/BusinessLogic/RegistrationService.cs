/*
 * Talks to the registration server over HTTP. A POST to /register obtains a private key for this
 * machine and user, and a DELETE to /register with that key as a query parameter undoes the
 * registration. The endpoint and API key are read once in the constructor, while NorrorixUrl is
 * read on each registration attempt. Each request runs inside RetryHelper.RetryAsync with a count
 * of 3 and a failure handler. The registration handler logs and stops the host application; the
 * uninstall handler only logs, and Uninstall reports false so the caller can carry on with local
 * cleanup.
 */
using FenmeZo.Application.FileProviders.Core;
using FenmeZo.Contracts;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;

namespace FenmeZo.BusinessLogic
{
    public class RegistrationService : IRegistrationService
    {
        private readonly IHostApplicationLifetime _hostApplicationLifetime;
        private readonly IHttpClientFactory _httpClientFactory;
        private readonly IConfiguration _configuration;
        private readonly IFenmeZoLogger _fenmeZoLogger;
        private readonly string _registrationEndpoint;
        private readonly string _registrationApiKey;

        public RegistrationService(
            IHostApplicationLifetime hostApplicationLifetime,
            IHttpClientFactory httpClientFactory,
            IConfiguration configuration,
            IFenmeZoLogger fenmeZoLogger)
        {
            _hostApplicationLifetime = hostApplicationLifetime;
            _httpClientFactory = httpClientFactory;
            _configuration = configuration;
            _fenmeZoLogger = fenmeZoLogger;
            // The endpoint and API key are not validated here; a missing value is reported only
            // when a request is attempted.
            _registrationEndpoint = configuration.GetValueOrEnvironment("RegistrationUrl");
            _registrationApiKey = configuration.GetValueOrEnvironment("RegistrationApiKey");
        }

        public async Task<string> GetRegistrationPrivateKey()
        {
            var privateKey = await RetryHelper<string>.RetryAsync(async () =>
            {
                _fenmeZoLogger.Log("Requesting registration private key from server");
                var norrorixUrl = _configuration.GetValueOrEnvironment("NorrorixUrl");

                // This throws inside the retried lambda, so missing settings reach RetryHelper as
                // an exception, just like a failed request.
                ThrowIfMissingSettings(
                    "Registration cannot proceed. The application will close.",
                    ("RegistrationUrl", _registrationEndpoint),
                    ("RegistrationApiKey", _registrationApiKey),
                    ("NorrorixUrl", norrorixUrl)
                );

                using var httpClient = _httpClientFactory.CreateClient();
                // new Uri throws for a relative or malformed RegistrationUrl, and that exception
                // also occurs inside the retried lambda.
                httpClient.BaseAddress = new Uri(_registrationEndpoint);

                // norrorixUrl has already passed the blank check, so the empty-string fallback
                // does not apply once that check succeeds.
                var requestBody = new Dictionary<string, string>
                {
                    { "machineName", Environment.MachineName.Trim() },
                    { "userName", Environment.UserName.Trim() },
                    { "norrorixUrl", norrorixUrl?.Trim() ?? "" }
                };

                // Each client comes fresh from the factory, so the header is normally absent and
                // gets added; the check stops the key from being added twice if the factory's
                // default configuration already supplies it.
                if (!httpClient.DefaultRequestHeaders.TryGetValues("api-key", out var values) || !values.Contains(_registrationApiKey))
                {
                    httpClient.DefaultRequestHeaders.TryAddWithoutValidation("api-key", _registrationApiKey);
                }

                var response = await httpClient.PostAsync("/register", JsonContent.Create(requestBody));
                if (!response.IsSuccessStatusCode)
                {
                    throw new Exception($"Failed to register with server. Status code: {response.StatusCode}");
                }

                var registrationResultAsString = await response.Content.ReadAsStringAsync();
                var registrationResultAsObject = JsonSerializer.Deserialize<RegistrationResultDto>(registrationResultAsString);
                // Deserializes with default serializer options, which match property names
                // case-sensitively. A JSON null body throws here, while an object without the key
                // property yields a null key.
                return registrationResultAsObject is not null ? registrationResultAsObject.PrivateKey : throw new Exception("Failed to deserialize registration response. Registration cannot proceed.");
            }, 3, ex =>
            {
                _fenmeZoLogger.Log(ex.Message);
                _hostApplicationLifetime.StopApplication();
            });

            return privateKey;
        }

        public async Task<bool> Uninstall(string key)
        {
            try
            {
                var success = await RetryHelper<bool>.RetryAsync(async () =>
                {
                    _fenmeZoLogger.Log("Requesting uninstall");

                    ThrowIfMissingSettings(
                        "Uninstall cannot proceed.",
                        ("RegistrationUrl", _registrationEndpoint),
                        ("RegistrationApiKey", _registrationApiKey)
                    );

                    using var httpClient = _httpClientFactory.CreateClient();
                    httpClient.BaseAddress = new Uri(_registrationEndpoint);

                    var queryString = new Dictionary<string, string> { { "registrationKey", key } };

                    // Builds a path of the form /register?registrationKey=..., with QueryHelpers
                    // URL-encoding the key so characters such as + or / survive.
                    var query = QueryHelpers.AddQueryString("/register", queryString);

                    if (!httpClient.DefaultRequestHeaders.TryGetValues("api-key", out var values) || !values.Contains(_registrationApiKey))
                    {
                        httpClient.DefaultRequestHeaders.TryAddWithoutValidation("api-key", _registrationApiKey);
                    }

                    var response = await httpClient.DeleteAsync(query);
                    // Returns true on a success status; any other status throws, so RetryHelper
                    // sees a failure instead of a false result.
                    return response.IsSuccessStatusCode ? response.IsSuccessStatusCode : throw new Exception($"Failed to uninstall. Status code: {response.StatusCode}");
                }, 3, ex =>
                {
                    _fenmeZoLogger.Log(ex.Message);
                });

                return success;
            }
            catch (Exception ex)
            {
                // Catches whatever RetryHelper lets escape, so callers get false instead of an
                // exception.
                _fenmeZoLogger.Log($"Error contacting registration service during uninstall: {ex.Message}. Continuing with local uninstall.");
                return false;
            }
        }

        private void ThrowIfMissingSettings(string failureMessage, params (string Name, string Value)[] settings)
        {
            // Collects every blank setting before throwing, so one message names them all; for
            // example, a missing RegistrationUrl and NorrorixUrl give "RegistrationUrl,
            // NorrorixUrl not configured. ...".
            var missing = settings.Where(setting => string.IsNullOrWhiteSpace(setting.Value)).Select(setting => setting.Name).ToList();
            if (missing.Count > 0)
            {
                throw new Exception($"{string.Join(", ", missing)} not configured. {failureMessage}");
            }
        }
    }
}
