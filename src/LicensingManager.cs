using System.Management;
using System.Security.Cryptography;
using Ixdalin.Licensing.LicenseBundleInfo;

namespace Ixdalin.Licensing.Server
{
    internal class LicensingManager
    {

        internal static ILicensedFeatureChecker GetLicensedFeatureChecker()
        {
            // The cast succeeds only if the shared instance implements ILicensedFeatureChecker;
            // otherwise it throws InvalidCastException.
            return (ILicensedFeatureChecker)SupportedFeatureService.Instance;
        }

        internal static IActivationManager GetActivationManager()
        {
            return (IActivationManager)ActivationManager.Instance;
        }

        public LicensingManager()
        {
        }
    }
}
