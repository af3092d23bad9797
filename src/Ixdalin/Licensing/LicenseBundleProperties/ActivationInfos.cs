using Ixdalin.Licensing.Server;

namespace Ixdalin.Licensing.LicenseBundleProperties
{
    /// <summary>
    /// One licence to activate: its ID, the count it is activated for, its type and the folder
    /// that holds its licence file.
    /// </summary>
    public class ActivationInfos
    {
        public string ID { get; set; }

        public long Factor { get; set; }

        public LicenseType Type { get; set; }

        public string Location { get; set; }
    }
}
