using System;
using System.Collections;

namespace Ixdalin.Licensing.Server
{
    /// <summary>
    /// Answers which features the loaded licences grant and in which state the licences are.
    /// </summary>
    public interface ILicensedFeatureChecker
    {
        bool IsFeatureLicensed(string featureName);

        long GetLicensedQuantityForFeature(string featureName);

        Version GetLicensedVersionStampForFeature(string featureName);

        string GetLicensedStringForFeature(string featureName);

        ArrayList GetLicensedFeatures();

        ArrayList GetLicenseStatus();

        ArrayList GetLicenseStatus(int type);

        ArrayList GetLicenseStatus2(int type);

        bool IsAnyBasePackageActive();
    }
}
