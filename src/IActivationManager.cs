/*
 * Declares what a host uses on a licence repository: repository path, licence source and
 * application tag settings, listings of available and pending activated licences, activation with
 * a text or byte key, deactivation by licence ID and validity checks. Program and the tests reach
 * it through the ActivationManager singleton.
 */
using System.Collections.Generic;
using Ixdalin.Licensing.LicenseBundleProperties;

namespace Ixdalin.Licensing.Server
{
    /// <summary>
    /// Activates, deactivates and lists the licences of a repository.
    /// </summary>
    public interface IActivationManager
    {
        string RepositoryPath { get; set; }

        string LicenseSource { get; set; }

        string ApplicationTag { get; set; }

        string ComputerSignature { get; }

        List<LicenseStatus> AvailableLicenses { get; }

        List<LicenseStatus> PendingValidateActivatedLicenses { get; }

        void Activate(string activationKey, List<ActivationInfos> licenseActivationInformation);

        bool Activate(byte[] activationKey, List<ActivationInfos> licenseActivationInformation);

        void DeactivateLicense(string licenseId);

        bool IsValid(byte[] activationKey, string licenseID, string location);

        ActivationManagerValidity GetValidity(byte[] activationKey,
            List<ActivationInfos> licenseActivationInformation);
    }
}
