namespace Ixdalin.Licensing.LicenseBundleProperties
{
    /// <summary>
    /// The result of checking an activation key against the licences it should activate.
    /// </summary>
    public enum ActivationManagerValidity
    {
        avActivationKeyAccepted,
        avLicenseNotPresent,
        avPackageDoesNotMatchActivationInfo
    }
}
