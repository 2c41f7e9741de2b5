/*
 * Registers the program's services as singletons, along with data protection and support for an
 * HTTP client factory.
 */
using System.Diagnostics.CodeAnalysis;
using FenmeZo.Application.FileProviders.AWS.S3FileProvider;
using FenmeZo.Application.FileProviders.AWS.S3FileProvider.BusinessLogic;
using FenmeZo.Application.FileProviders.Core;
using FenmeZo.BusinessLogic;
using FenmeZo.Contracts;
using Microsoft.AspNetCore.DataProtection;

namespace FenmeZo;

[ExcludeFromCodeCoverage]
public static class DependencyInjection
{
    public static void Configure(IServiceCollection services, IConfiguration configuration)
    {
        services.AddDataProtection();
        // S3FileUploader takes its HttpClient from this factory, and the tests replace the
        // factory's handler with one that answers inside the test.
        services.AddHttpClient();
        services.AddSingleton<IPathEnvironmentWrapper, PathEnvironmentWrapper>();
        services.AddSingleton<IFenmeZoLogger, FenmeZoLogger>();
        services.AddSingleton<IRegistrationPrivateKeyService, RegistrationPrivateKeyService>();
        services.AddSingleton<IRegistrationService, RegistrationService>();
        services.AddSingleton<IRegistration, Registration>();
        services.AddSingleton<IFileHelpers, FileHelpers>();
        services.AddSingleton<ErrorReasonParser>();
        services.AddSingleton<S3PresignedUrlService>();
        services.AddSingleton<S3FileUploader>();
        services.AddSingleton<FileWatcher>();
        // Both interfaces resolve through the concrete registration, so they share one instance.
        // The watch paths added through IWatcher are then the ones the scheduled runs read;
        // registering FileWatcher again per interface would create separate watchers.
        services.AddSingleton<IWatcher>(provider => provider.GetRequiredService<FileWatcher>());
        services.AddSingleton<IScheduledTask>(provider => provider.GetRequiredService<FileWatcher>());
    }
}
