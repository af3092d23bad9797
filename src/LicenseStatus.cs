using System;

namespace Ixdalin.Licensing.Server
{
    /// <summary>
    /// The state of one licence as reported to the host.
    /// </summary>
    public class LicenseStatus
    {
        public string ID;
        public string licenseName;
        public LicenseType licenseType;
        public string location;
        public long licStatus;
        public DateTime expiryDate;
        public long Count;
    }
}
