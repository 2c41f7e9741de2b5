/*
 * Outcome of a signature check: the verdict, a readable reason and any caught exception.
 */
namespace Updater;

public sealed record SignatureVerificationResult(
    bool IsTrusted,
    string Reason,
    Exception? Failure = null);
