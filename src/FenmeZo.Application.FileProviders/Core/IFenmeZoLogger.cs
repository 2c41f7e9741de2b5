/*
 * Takes plain message lines, which FenmeZoLogger writes as information logs.
 */
namespace FenmeZo.Application.FileProviders.Core;

public interface IFenmeZoLogger
{
    void Log(string message);
}
