/*
 * Checks a file's Authenticode signature with the Windows trust API, then requires the signing
 * certificate's subject name to match an expected signer. VerifyAuthenticodeSignature marshals the
 * trust structures into unmanaged memory and calls WinVerifyTrust twice, first to verify and then
 * to close its state. Only a zero status reaches the name check. Exceptions become untrusted
 * results instead of propagating.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace Updater;

internal sealed class AuthenticodeSignatureVerifier : IInstallerSignatureVerifier
{
    // Microsoft's identifier for the generic Authenticode driver, "WINTRUST_ACTION_GENERIC_VERIFY_V2".
    private static readonly Guid GenericVerifyActionId =
        new("00AAC56B-CD44-11D0-8CC2-00C04FC295EE");

    private const uint NoUserInterface = 0x2;
    private const uint RevokeWholeChain = 0x1;
    private const uint VerifyFileChoice = 0x1;
    private const uint StateActionVerify = 0x1;
    private const uint StateActionClose = 0x2;
    private const uint CheckChainExcludingRoot = 0x80;
    /// <summary>
    /// Zero is the trusted status; any other value is a failure code for Describe.
    /// </summary>
    private const int Trusted = 0;
    private const string BellaniaSignerName = "Bellania SC, LLC";

    private readonly string _expectedSignerName;

    public AuthenticodeSignatureVerifier() : this(BellaniaSignerName)
    {
    }

    /// <summary>
    /// Takes the signer name to demand; the public constructor supplies the built-in default.
    /// </summary>
    internal AuthenticodeSignatureVerifier(string expectedSignerName)
    {
        _expectedSignerName = expectedSignerName;
    }

    public SignatureVerificationResult Verify(string installerPath)
    {
        try
        {
            var trustResult = VerifyAuthenticodeSignature(installerPath);
            if (trustResult != Trusted)
            {
                // The reason pairs text with the code, so 0x800B0101 yields "signing certificate
                // expired (0x800B0101)".
                return new SignatureVerificationResult(false, $"{Describe(trustResult)} (0x{trustResult:X8})");
            }

            // The certificate is read only after the trust check has passed. CreateFromSignedFile
            // returns the older X509Certificate, so its raw bytes are reloaded as an
            // X509Certificate2 to reach GetNameInfo.
            using var signingCertificate = X509Certificate.CreateFromSignedFile(installerPath);
            using var certificate = X509CertificateLoader.LoadCertificate(signingCertificate.GetRawCertData());
            var signerName = certificate.GetNameInfo(X509NameType.SimpleName, forIssuer: false);

            // Compares the subject's simple name ordinally, ignoring case, so a different casing
            // of the expected name still passes.
            return string.Equals(signerName, _expectedSignerName, StringComparison.OrdinalIgnoreCase)
                ? new SignatureVerificationResult(true, $"signed by {signerName}")
                : new SignatureVerificationResult(false, $"signed by '{signerName}' instead of '{_expectedSignerName}'");
        }
        catch (Exception exception)
        {
            // Any exception from marshaling, the native call or certificate loading ends here and
            // is kept in Failure for logging. This includes a missing wintrust.dll when not on
            // Windows.
            return new SignatureVerificationResult(false, $"signature could not be read - {exception.Message}", exception);
        }
    }

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int WinVerifyTrust(nint window, ref Guid actionId, nint trustData);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustFileInfo
    {
        public uint StructSize;
        [MarshalAs(UnmanagedType.LPWStr)] public string? FilePath;
        public nint FileHandle;
        public nint KnownSubject;
    }

    /// <summary>
    /// Copied field by field into unmanaged memory, so the field order must follow the native
    /// layout. The verify call writes StateData, which the close call needs.
    /// </summary>
    private struct WinTrustData
    {
        public uint StructSize;
        public nint PolicyCallbackData;
        public nint SubjectInterfacePackageClientData;
        public uint UserInterfaceChoice;
        public uint RevocationChecks;
        public uint UnionChoice;
        public nint FileInfoPointer;
        public uint StateAction;
        public nint StateData;
        public nint UrlReference;
        public uint ProviderFlags;
        public uint UserInterfaceContext;
        public nint SignatureSettings;
    }

    private static int VerifyAuthenticodeSignature(string filePath)
    {
        var action = GenericVerifyActionId;
        var fileInfoSize = Marshal.SizeOf<WinTrustFileInfo>();
        var trustDataSize = Marshal.SizeOf<WinTrustData>();
        var fileInfoPointer = Marshal.AllocHGlobal(fileInfoSize);
        var trustDataPointer = Marshal.AllocHGlobal(trustDataSize);

        try
        {
            var fileInfo = new WinTrustFileInfo
            {
                StructSize = (uint)fileInfoSize,
                FilePath = filePath,
                FileHandle = nint.Zero,
                KnownSubject = nint.Zero
            };
            Marshal.StructureToPtr(fileInfo, fileInfoPointer, false);

            var trustData = new WinTrustData
            {
                StructSize = (uint)trustDataSize,
                UserInterfaceChoice = NoUserInterface,
                RevocationChecks = RevokeWholeChain,
                UnionChoice = VerifyFileChoice,
                FileInfoPointer = fileInfoPointer,
                StateAction = StateActionVerify,
                ProviderFlags = CheckChainExcludingRoot
            };
            Marshal.StructureToPtr(trustData, trustDataPointer, false);

            try
            {
                return WinVerifyTrust(nint.Zero, ref action, trustDataPointer);
            }
            finally
            {
                // Close must run even after a failed verify, and it needs the StateData the verify
                // call wrote into unmanaged memory. The block is therefore read back instead of
                // reusing the local copy, whose StateData is still zero.
                var releaseData = Marshal.PtrToStructure<WinTrustData>(trustDataPointer);
                releaseData.StateAction = StateActionClose;
                Marshal.StructureToPtr(releaseData, trustDataPointer, false);
                // Its status is ignored; the method returns the verify result.
                WinVerifyTrust(nint.Zero, ref action, trustDataPointer);
            }
        }
        finally
        {
            // DestroyStructure frees the native copy of FilePath. The trust data holds no such
            // fields, so FreeHGlobal alone releases it.
            Marshal.DestroyStructure<WinTrustFileInfo>(fileInfoPointer);
            Marshal.FreeHGlobal(fileInfoPointer);
            Marshal.FreeHGlobal(trustDataPointer);
        }
    }

    /// <summary>
    /// Covers the statuses this verifier expects; other codes get a generic label, and the caller
    /// still appends the hex value.
    /// </summary>
    private static string Describe(int trustResult) => trustResult switch
    {
        0 => "trusted",
        unchecked((int)0x800b0101) => "signing certificate expired",
        unchecked((int)0x800b0109) => "chain does not end in a trusted root",
        unchecked((int)0x800b010c) => "signing certificate revoked",
        unchecked((int)0x80096010) => "file does not match its signature",
        unchecked((int)0x800b0100) => "no signature present",
        unchecked((int)0x800b0003) => "file is not in a recognized signed format",
        unchecked((int)0x80092003) => "file could not be read",
        unchecked((int)0x800b010e) => "revocation status could not be checked",
        _ => "unrecognized WinVerifyTrust status"
    };
}
