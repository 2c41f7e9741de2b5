/*
 * Keeps the registration key across restarts until DeletePrivateKey makes GetPrivateKey return
 * null.
 */
namespace FenmeZo.Application.FileProviders.Core;

public interface IRegistrationPrivateKeyService
{
    Task SavePrivateKey(string privateKey);
    Task<string> GetPrivateKey();
    void DeletePrivateKey();
}
