namespace Ixdalin.Licensing.FeatureSupportInterface
{
    /// <summary>
    /// Imports new licence files into the licence source folder.
    /// </summary>
    public interface IImportFeatureManager
    {
        string LicenseSource { get; set; }

        void Import(byte[] license);

        void Clone(string clonelingLocation);
    }
}
