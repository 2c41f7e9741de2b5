/*
 * Start registers when no key is stored; Uninstall deregisters and removes the key.
 */
using System.Threading.Tasks;

namespace FenmeZo.Contracts
{
    public interface IRegistration
    {
        Task Start();
        Task Uninstall();
    }
}
