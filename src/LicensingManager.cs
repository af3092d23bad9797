/*
 * Returns the shared Instance of SupportedFeatureService as the feature checker and of
 * ActivationManager as the activation manager.
 */
namespace Ixdalin.Licensing.Server
{
    internal class LicensingManager
    {

        internal static ILicensedFeatureChecker GetLicensedFeatureChecker()
        {
            return SupportedFeatureService.Instance;
        }

        internal static IActivationManager GetActivationManager()
        {
            return ActivationManager.Instance;
        }

        public LicensingManager()
        {
        }
    }
}
