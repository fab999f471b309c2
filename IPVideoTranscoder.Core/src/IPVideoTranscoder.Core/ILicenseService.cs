/*
 * Declares licensing operations: registration state, status queries, trial sign-up with contact
 * details, trial email verification by id and code, key activation and a system signature.
 */
using IPVideoTranscoder.Models;

namespace IPVideoTranscoder.Core;

public interface ILicenseService
{
    bool IsRegistered { get; }

    Task<LicenseStatus> GetStatusAsync(CancellationToken cancellationToken = default);

    Task<TrialRegistrationResult> RegisterTrialAsync(
        string name,
        string company,
        string email,
        string country,
        string countryCode,
        string mobileNumber,
        CancellationToken cancellationToken = default);

    Task<string> VerifyTrialEmailAsync(string verificationId, string code, CancellationToken cancellationToken = default);

    /// <summary>
    /// Activation reports only success or failure, as a bool.
    /// </summary>
    Task<bool> ActivateAsync(string licenseKey, CancellationToken cancellationToken = default);

    Task<string> GetSystemSignatureAsync();
}
