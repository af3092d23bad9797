namespace Ixdalin.Licensing.Server
{
    /// <summary>
    /// The kind of a licence. The licence files, the bundles and the feature service name the
    /// same kinds differently, so several names share one value.
    /// </summary>
    public enum LicenseType
    {
        ltUNDEF = 0,
        ltDLT,
        ltSPC,
        ltTIMER,
        ltFORCED,
        Rental,
        RentalFixed,
        Mixed,
        LT_CUSTOMER,
        LT_PROJECT,

        Base = ltSPC,
        Basic = Base,
        Enabled = Base,
        FeatureSupport = Base,
        FEATURELICENSE = Base,

        Demo = ltTIMER,
        Disabled = Demo,

        Expansion = Rental,
        Metered = Rental,

        Upgrade = RentalFixed,
        Bundled = RentalFixed
    }
}
