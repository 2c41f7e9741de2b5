/*
 * Registers the HTTP client factory plus single shared instances of the Authenticode verifier and
 * the Updater that uses it.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.Extensions.DependencyInjection;

namespace Updater;

[ExcludeFromCodeCoverage]
public static class DependencyInjection
{
    public static void Configure(IServiceCollection services)
    {
        services.AddHttpClient();
        services.AddSingleton<IInstallerSignatureVerifier, AuthenticodeSignatureVerifier>();
        services.AddSingleton<Updater>();
    }
}
