/*
 * Writes the messages of the registration classes to the host's logging.
 */
namespace FenmeZo.Application.FileProviders.Core;

using Microsoft.Extensions.Logging;

public class FenmeZoLogger(ILogger<FenmeZoLogger> logger) : IFenmeZoLogger
{
    public void Log(string message)
    {
        logger.LogInformation("{Message}", message);
    }
}
