/*
 * Builds the full path of a registration data file stored beneath the current user's local
 * application data folder.
 */
using FenmeZo.Contracts;

namespace FenmeZo.BusinessLogic
{
    public class PathEnvironmentWrapper : IPathEnvironmentWrapper
    {
        public string GetPrivateKeyFilePath()
        {
            return Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData) + "\\Bellania\\Data\\registration.dat";
        }
    }
}
