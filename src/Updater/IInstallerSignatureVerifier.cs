/*
 * The check the Updater calls to accept or reject a downloaded installer file.
 */
namespace Updater;

public interface IInstallerSignatureVerifier
{
    SignatureVerificationResult Verify(string installerPath);
}
