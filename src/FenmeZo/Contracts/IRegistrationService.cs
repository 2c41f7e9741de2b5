/*
 * Server calls that fetch a new registration private key or uninstall using one.
 */
using System.Threading.Tasks;

namespace FenmeZo.Contracts
{
    public interface IRegistrationService
    {
        Task<string> GetRegistrationPrivateKey();
        Task<bool> Uninstall(string key);
    }
}
