/*
 * Keeps the registration private key in a file, encrypted with ASP.NET Core Data Protection, at a
 * path read once from IPathEnvironmentWrapper in the constructor. SavePrivateKey protects the key
 * and then writes it; GetPrivateKey reads the file and unprotects it with the same "Registration"
 * purpose. DeletePrivateKey removes the file. None of the three lets an exception escape: read and
 * delete failures are only logged, with reads returning null, while a save failure also stops the
 * host application.
 */
using FenmeZo.Application.FileProviders.Core;
using FenmeZo.Contracts;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using System;
using System.IO;
using System.Threading.Tasks;

namespace FenmeZo.BusinessLogic
{
    public class RegistrationPrivateKeyService : IRegistrationPrivateKeyService
    {
        private readonly IHostApplicationLifetime _hostApplicationLifetime;
        private readonly IDataProtectionProvider _dataProtectionProvider;
        private readonly IDataProtector _protector;
        private readonly IFenmeZoLogger _fenmeZoLogger;
        private readonly string _privateKeyFilePath;

        public RegistrationPrivateKeyService(
            IHostApplicationLifetime hostApplicationLifetime,
            IDataProtectionProvider dataProtectionProvider,
            IFenmeZoLogger fenmeZoLogger,
            IPathEnvironmentWrapper pathEnvironmentWrapper)
        {
            _hostApplicationLifetime = hostApplicationLifetime;
            _dataProtectionProvider = dataProtectionProvider;
            _fenmeZoLogger = fenmeZoLogger;
            // The purpose string isolates this protector, so data protected under another purpose
            // or key ring fails to unprotect, and GetPrivateKey then returns null.
            _protector = _dataProtectionProvider.CreateProtector("Registration");
            _privateKeyFilePath = pathEnvironmentWrapper.GetPrivateKeyFilePath();
        }

        public async Task SavePrivateKey(string privateKey)
        {
            try
            {
                _fenmeZoLogger.Log("Saving registration private key");
                var encryptedPrivateKey = _protector.Protect(privateKey);
                // Creates the parent folder on first save; FileMode.Create below truncates an
                // existing file, so a new key replaces the old one.
                Directory.CreateDirectory(Path.GetDirectoryName(_privateKeyFilePath));
                using var fs = new FileStream(_privateKeyFilePath, FileMode.Create);
                using var writer = new StreamWriter(fs);
                await writer.WriteAsync(encryptedPrivateKey);
                await writer.FlushAsync();
                _fenmeZoLogger.Log("Registration private key saved");
            }
            catch (Exception ex)
            {
                _fenmeZoLogger.Log($"Error saving registration private key: {ex.Message}");
                // A key that cannot be persisted ends the process instead of leaving it running
                // unregistered; the method itself still completes normally.
                _hostApplicationLifetime.StopApplication();
            }
        }

        public async Task<string> GetPrivateKey()
        {
            try
            {
                if (File.Exists(_privateKeyFilePath))
                {
                    using var fs = new FileStream(_privateKeyFilePath, FileMode.Open, FileAccess.Read);
                    using var reader = new StreamReader(fs);
                    var encryptedPrivateKey = await reader.ReadToEndAsync();
                    // Unprotect throws on altered or foreign data; the catch below turns that into
                    // a null result, the same as a missing file.
                    var privateKey = _protector.Unprotect(encryptedPrivateKey);
                    return privateKey;
                }

                return null;
            }
            catch (Exception ex)
            {
                _fenmeZoLogger.Log($"Error retrieving registration private key: {ex.Message}");
                return null;
            }
        }

        public void DeletePrivateKey()
        {
            try
            {
                if (File.Exists(_privateKeyFilePath))
                {
                    File.Delete(_privateKeyFilePath);
                    _fenmeZoLogger.Log("Registration private key deleted");
                }
            }
            catch (Exception ex)
            {
                _fenmeZoLogger.Log($"Error deleting registration private key: {ex.Message}");
            }
        }
    }
}
