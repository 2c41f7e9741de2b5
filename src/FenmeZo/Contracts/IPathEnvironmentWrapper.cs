/*
 * Supplies the file path where the encrypted registration key is stored.
 */
namespace FenmeZo.Contracts
{
    public interface IPathEnvironmentWrapper
    {
        string GetPrivateKeyFilePath();
    }
}
