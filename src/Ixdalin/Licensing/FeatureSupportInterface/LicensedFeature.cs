namespace Ixdalin.Licensing.FeatureSupportInterface
{
    /// <summary>
    /// A licensed feature and its value: a flag, a quantity, a version or a string.
    /// </summary>
    public class LicensedFeature
    {
        public string FeatureName { get; set; }

        public object FeatureValue { get; set; }
    }
}
