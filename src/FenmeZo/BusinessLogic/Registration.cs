/*
 * Registers this installation once and can undo it. Start asks the registration service for a
 * private key only when GetPrivateKey returns nothing, then saves it. Uninstall reads the stored
 * key, asks the server to deregister with it, logs any failure, and deletes the local key whatever
 * the server reported.
 */
namespace FenmeZo.BusinessLogic
{
    using System;
    using System.Threading.Tasks;
    using Application.FileProviders.Core;
    using Contracts;

    public class Registration(
        IRegistrationPrivateKeyService registrationPrivateKeyService,
        IRegistrationService registrationService,
        IFenmeZoLogger fenmeZoLogger
        ) : IRegistration
    {
        public async Task Start()
        {
            var result = await registrationPrivateKeyService.GetPrivateKey();
            // GetPrivateKey returns null both when no file exists and when reading or decrypting
            // fails, so an unreadable key file also leads to a fresh registration, whose save
            // overwrites that file.
            if (!string.IsNullOrWhiteSpace(result))
            {
                return;
            }

            var key = await registrationService.GetRegistrationPrivateKey();
            await registrationPrivateKeyService.SavePrivateKey(key);
        }

        public async Task Uninstall()
        {
            var privateKey = await registrationPrivateKeyService.GetPrivateKey();
            if (string.IsNullOrWhiteSpace(privateKey))
            {
                return;
            }

            bool serverUninstallSucceeded;
            // RegistrationService.Uninstall already catches its own errors and returns false; this
            // catch handles exceptions from any other IRegistrationService implementation.
            try
            {
                serverUninstallSucceeded = await registrationService.Uninstall(privateKey);
            }
            catch (Exception ex)
            {
                fenmeZoLogger.Log($"Unexpected error contacting registration service during uninstall: {ex.Message}. Continuing with local uninstall.");
                serverUninstallSucceeded = false;
            }

            if (!serverUninstallSucceeded)
            {
                fenmeZoLogger.Log("Server-side uninstall did not complete successfully; proceeding to remove local registration file anyway.");
            }

            // Runs after both server success and failure, so the local key is removed even when
            // the server may still hold the registration.
            registrationPrivateKeyService.DeletePrivateKey();
        }
    }
}
