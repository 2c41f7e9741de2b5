/*
 * Reads a setting from configuration, and from the environment variable of the same name when the
 * configured value is blank.
 */
namespace FenmeZo.Application.FileProviders.Core;

using Microsoft.Extensions.Configuration;

public static class ConfigurationExtensions
{
    public static string GetValueOrEnvironment(this IConfiguration configuration, string key)
    {
        var value = configuration[key];
        return string.IsNullOrWhiteSpace(value) ? Environment.GetEnvironmentVariable(key) : value;
    }
}
