using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using Ixdalin.Licensing.LicenseBundleProperties;
using Ixdalin.Licensing.Utility;
using System.IO;
using Ixdalin.Licensing.LicenseBundleInfo;
using System.Security.Cryptography;
using System.Xml;

// ReSharper disable CheckNamespace
namespace Ixdalin.Licensing.Server
// ReSharper restore CheckNamespace
{
    /// <summary>
    /// Validate license requested and the provided activation key.
    /// </summary>
    public class ActivationManager : MarshalByRefObject, IActivationManager
    {
        #region Fields and Properties
        /// <summary>
        /// The absolute path to the root of the Repository.
        /// If this root is not set an Exception will be thrown.
        /// </summary>
        /// <value>
        /// Examples: <br/>
        /// "C:\\Program Files (x86)\\Vendor\\PID\\Data" <br/>
        /// "C:\Program Files (x86)\Vendor\PID\Data"
        /// </value>
        public string RepositoryPath { get; set; }

        /// <summary>
        /// The selector of the new license to be activated.
        /// </summary>
        /// <value>
        /// Examples: <br/>
        /// "PID" <br/>
        /// "VCD"
        /// </value>
        public string LicenseSource { get; set; }

        /// <summary>
        /// "Corp. ID" + "Data Model" <br/>
        /// Used to include all licenses identified by the Application Tag.
        /// </summary>
        /// <value>
        /// Examples: <br/>
        /// "5000_12345678"
        /// </value>
        public string ApplicationTag { get; set; }

        /// <summary>
        /// Creates a fingerprint of the computer, which is based on the hardware used.
        /// </summary>
        public string ComputerSignature
        {
            get { return GetComputerSignature(); }
        }

        #endregion
        #region Import from C++ implementation of PID
        private readonly Retransmog myRetransmog = new Retransmog();

        /// <summary>
        /// Creates fingerprint of computer, which is based on the hardware used.
        /// </summary>
        /// <returns>A string containing the hex encoded fingerprint.</returns>
        public static string GetComputerSignature()
        {
            var tp = TokenProvider.Instance;
            var token = tp.GetToken();

            var sb = new StringBuilder(token.Length * 2);
            foreach (var c in token)
                sb.Append(Convert.ToInt32(c).ToString("X2"));

            // Each character is written as at least two hex digits, and characters above 0xFF
            // produce more than two, so the length is not always twice the token length. For
            // example, a token "AB" gives "4142".
            return sb.ToString().ToUpper();
        }



        /// <summary>
        /// Activates a given License.
        /// </summary>
        /// <param name="activationKey">
        /// The activation represented as hex string without leading 0x.
        /// </param>
        /// <param name="licenseActivationInformation">List of Pairs:
        /// LicenseStringId and License Count</param>
        public void Activate(string activationKey,
            List<ActivationInfos> licenseActivationInformation)
        {
            // Dashes are removed so that grouped keys such as "AB12-CD34" decode the same way as
            // "AB12CD34".
            var key = activationKey.Replace("-", "").HexStringToByteArray();
            Activate(key, licenseActivationInformation);
        }

        /// <summary>
        /// Activates a given License.
        /// </summary>
        /// <param name="activationKey">
        /// The activation key in byte array coding.
        /// </param>
        /// <param name="licenseActivationInformation">List of Pairs:
        /// LicenseStringId and License Count</param>
        public bool Activate(byte[] activationKey,
            List<ActivationInfos> licenseActivationInformation)
        {
            if (string.IsNullOrEmpty(RepositoryPath))
                throw new Exception("repositoryPathNotSet");

            if (string.IsNullOrEmpty(LicenseSource))
                throw new Exception("licenseSourceNotSet");

            if (string.IsNullOrEmpty(ApplicationTag))
                throw new Exception("applicationTag is empty, Activation failed!");

            // Validation runs before anything touches the file system, so a rejected key leaves
            // the repository unchanged. The enum name becomes the exception message.
            var valid = GetValidity(activationKey, licenseActivationInformation);
            if (valid != ActivationManagerValidity.avActivationKeyAccepted)
            {
                var ex = valid.ToString();
                throw new Exception(ex);
            }

            // Directory
            var licDir = FileSystemHelper.CreateLicDir(RepositoryPath, true);
            // A null directory means no bundle folder could be created. In that case nothing is
            // written and the method reports failure instead of throwing.
            if (licDir == null)
                return false;

            // Copy license files
            var bundledTypeIds = new Dictionary<string, long>(licenseActivationInformation.Count);
            foreach (var activationInfo in licenseActivationInformation)
            {
                // The indexer is used so that a duplicate ID keeps the last Factor instead of
                // throwing. The directory copy still runs once for every entry.
                bundledTypeIds[activationInfo.ID] = activationInfo.Factor;
                FileSystemHelper.CopyLicDirStructure(
                    activationInfo.Location, licDir);
            }

            // Create license bundle file
            var bundleInfo = new BundleInfo(bundledTypeIds);
            bundleInfo.ApplicationTag = ApplicationTag;
            bundleInfo.Store(licDir);

            // Write activation file
            var activationPath = Path.Combine(licDir, LicFileLoader.actiFileName);
            FileSystemHelper.WriteOutputFile(activationPath, activationKey);

            // The repository is reloaded only after the bundle file and activation file are both
            // written, so the loader sees a complete bundle. The loader reads the bundle info
            // under this manager's application tag.
            LicFileLoader.Instance.ApplicationTag = ApplicationTag;
            LicFileLoader.Instance.Load(RepositoryPath);

            return true;
        }

        /// <summary>
        /// Deactivates a given License.
        /// </summary>
        /// <param name="licenseId">The license ID to deactivate</param>
        public void DeactivateLicense(string licenseId)
        {
            if (string.IsNullOrEmpty(RepositoryPath))
                throw new Exception("repositoryPathNotSet");

            if (string.IsNullOrEmpty(LicenseSource))
                throw new Exception("licenseSourceNotSet");

            var bundleDirs = Directory.GetDirectories(RepositoryPath);
            foreach (var bundlePath in bundleDirs)
            {
                // Only folders whose last path segment looks like a GUID are treated as bundle
                // folders. Other folders in the repository are skipped.
                if (!IsGuidFolder(bundlePath))
                    continue;

                var infoPath = Path.Combine(bundlePath,
                    LicFileLoader.bundleFileName);

                if (!File.Exists(infoPath))
                    continue;

                var bundleInfo = new BundleInfo(infoPath, ApplicationTag);
                var bundledTypeIds = bundleInfo.GetBundleInfoList();

                foreach (var bundledTypeId in bundledTypeIds)
                {
                    // The bundled key is compared as a string with an exact, case-sensitive match
                    // on the ID.
                    var deleteIt = (bundledTypeId.Key.ToString() == licenseId);
                    if (!deleteIt)
                        continue;

                    var licenseInfoFile = Path.Combine(
                        Path.Combine(bundlePath, bundledTypeId.Key),
                        LicFileLoader.licFileName);

                    var valid = ReadLicenseStatus(licenseInfoFile);
                    // ReadLicenseStatus returns null only when the file has no matching entry
                    // point. A missing or unreadable file yields an empty status instead, which
                    // then falls through to deletion.
                    if (valid == null)
                        continue;

                    // For a DLT license the whole bundle folder is removed, not just the one
                    // license. Because the loop continues over the bundle's ID list afterwards,
                    // later IDs may point into the deleted folder.
                    if (valid.licenseType == LicenseType.ltDLT)
                    {
                        Directory.Delete(bundlePath, true);
                        continue;
                    }

                    // For other license types only this license's subfolder is removed, and then
                    // the entry is dropped from the bundle info.
                    Directory.Delete(Path.Combine(bundlePath, bundledTypeId.Key), true);
                    bundleInfo.DeleteLicenseFromBundle(licenseId);
                }
            }
        }

        /// <summary>
        /// Returns all available Licenses as a List
        /// </summary>
        public List<LicenseStatus> AvailableLicenses
        {
            get
            {
                var availableLicenses = new List<LicenseStatus>();

                if (string.IsNullOrEmpty(LicenseSource))
                    throw new Exception("licenseSourceNotSet");

                // Read all directories we find
                var repoDirs = Directory.GetDirectories(
                    Path.Combine(RepositoryPath, LicenseSource));

                foreach (var repoDir in repoDirs)
                {
                    var infoPath = Path.Combine(repoDir, LicFileLoader.licFileName);
                    {
                        var licenseStatus = ReadLicenseStatus(infoPath);

                        if (licenseStatus != null)
                            availableLicenses.Add(licenseStatus);
                    }
                }
                return availableLicenses;
            }
        }

        /// <summary>
        /// Tests whether the given activation key is valid for a license file
        /// with the given license id (license GUID) and the given license 
        /// directory (licensing repository)
        /// </summary>
        /// <param name="activationKey">The activation key to test</param>
        /// <param name="licenseID">The license ID which should be activated</param>
        /// <param name="location">The directory where the license file is located</param>
        /// <returns></returns>
        public bool IsValid(byte[] activationKey, string licenseID, string location)
        {
            if (string.IsNullOrEmpty(licenseID))
            {
                return false;
            }
            var timestampIn = new ChessBoard();
            var token = TokenProvider.Instance.GetToken();
            ArrayList activationInfoList;

            // The shared status list is cloned under the lock so that the enumeration below runs
            // on a stable copy.
            lock (this)
            {
                activationInfoList = (ArrayList)SupportedFeatureService.Instance.LicenseStatus.Clone();
            }

            var activationInfoEnumerator = activationInfoList.GetEnumerator();
            try
            {
                while (activationInfoEnumerator.MoveNext())
                {
                    var activationInfo = (ActivationInfo)activationInfoEnumerator.Current;
                    // Only the first entry whose LicensePath equals the given location is checked,
                    // and its result is returned at once. The licenseID argument is used only for
                    // the emptiness check above.
                    if (!location.Equals(activationInfo.LicensePath))
                    {
                        continue;
                    }
                    var timestampOut = timestampIn.CheckActivation(activationKey,
                        activationInfo.LicenseId, activationInfo.LicType, token);
                    if (timestampOut >= ChessBoard.MAX_DATE_OFFSET)
                    {
                        return false;
                    }
                    // A key that fits is still refused when the same license with the same expiry
                    // is already active elsewhere, so one key cannot activate a second location.
                    return !IsKeyUsedAtOtherLocation(activationInfo.LicenseId,
                        timestampOut,
                        location,
                        activationInfoList);
                }
            }
            finally
            {
                var activationInfoEnum = activationInfoEnumerator as IDisposable;
                if (activationInfoEnum != null)
                {
                    activationInfoEnum.Dispose();
                }
            }
            return false;
        }

        /// <summary>
        /// Checks whether the last part of the given path has the format of a GUID.
        /// </summary>
        private bool IsGuidFolder(string location)
        {
            var separatorIndex = location.LastIndexOf(Path.DirectorySeparatorChar);
            if (separatorIndex >= 0)
                location = location.Substring(separatorIndex + 1);

            // A GUID in "D" format has 36 characters and five dash-separated groups. Only the
            // length and the dash count are checked, not whether the digits are hex.
            if (location.Length != Guid.Empty.ToString().Length)
                return false;

            return location.Split(new[] { '-' }).Length == 5;
        }

        /// <summary>
        /// The availables licenses for the registered provider.
        /// Therefore the licenses must be loaded.
        /// </summary>
        public List<LicenseStatus> PendingValidateActivatedLicenses
        {
            get
            {
                var licenseStatus = new List<LicenseStatus>();

                var s = SupportedFeatureService.Instance;
                s.ApplicationTag = ApplicationTag;
                s.RepositoryPath = RepositoryPath;
                s.LicenseSource = LicenseSource;
                // The service is given this manager's settings and reloads the license files on
                // every read of this property, so each call costs a full repository load.
                s.LoadLicenseFiles();

                var availableLicenses = s.GetLicenseStatus();

                foreach (LicenseStatus license in availableLicenses)
                {
                    licenseStatus.Add(license);
                }
                return licenseStatus;
            }
        }
        /// <summary>
        /// Check if a given an activation key is applicable for one of
        /// the given licenses.
        /// </summary>
        /// <param name="activationKey">The activation key to check.</param>
        /// <param name="licenseActivationInformation">List of pairs:
        /// LicenseStringId and License Count</param>
        /// <returns>The validity.</returns>
        public ActivationManagerValidity GetValidity(
            byte[] activationKey,
            List<ActivationInfos> licenseActivationInformation)
        {
            // Sorting by ID is done in place on the caller's list, so the caller sees the
            // reordered list afterwards. The order matters because the bundle string built from
            // these pairs must match what the key was generated for, and that string follows list
            // order.
            licenseActivationInformation.Sort(ValidationInfoComparison);

            var bundledTypeIds =
                new List<KeyValuePair<string, long>>(licenseActivationInformation.Count);

            var containsBaseLicense = false;
            var containsInternalLicense = false;

            foreach (var activationInfo in licenseActivationInformation)
            {
                bundledTypeIds.Add(
                    new KeyValuePair<string, long>(activationInfo.ID, activationInfo.Factor));

                switch (activationInfo.Type)
                {
                    case LicenseType.ltSPC:
                    case LicenseType.ltUNDEF:
                        containsBaseLicense = true;
                        break;
                    case LicenseType.ltTIMER:
                    case LicenseType.ltFORCED:
                        containsInternalLicense = true;
                        break;
                }
            }

            // The bundle's key type comes from the mix of entries. Base plus internal gives
            // ltUNDEF, base alone gives ltDLT and internal alone gives ltTIMER. A list with
            // neither kind, including an empty list, is rejected before any key check.
            LicenseType type;
            if (containsBaseLicense)
            {
                if (containsInternalLicense)
                    type = LicenseType.ltUNDEF;
                else
                    type = LicenseType.ltDLT;
            }
            else if (containsInternalLicense)
            {
                type = LicenseType.ltTIMER;
            }
            else
            {
                return ActivationManagerValidity.avLicenseNotPresent;
            }

            var bundleInfoString = LicenseBundle.BuildBundledTypeIdsString(bundledTypeIds);
            var token = TokenProvider.Instance.GetToken();
            var chessboard = new ChessBoard();
            var valid = chessboard.CheckActivation(activationKey,
                                              bundleInfoString,
                                              type,
                                              token);

            // CheckActivation signals a key that does not fit by returning a value at or above
            // MAX_DATE_OFFSET. Anything below that is treated as the expiry encoded in the key and
            // is passed on to the package comparison.
            if (valid >= ChessBoard.MAX_DATE_OFFSET)
            {
                return ActivationManagerValidity.avLicenseNotPresent;
            }

            // A true result means an already loaded bundle has the same entries, counts and
            // expiry, so the key is already in use. That maps to
            // avPackageDoesNotMatchActivationInfo, not to acceptance.
            return ComparePackageWithActivationInfo(type, valid, licenseActivationInformation)
                ? ActivationManagerValidity.avPackageDoesNotMatchActivationInfo
                : ActivationManagerValidity.avActivationKeyAccepted;
        }

        /// <summary>
        /// Reads the license status from the given license file.
        /// </summary>
        private LicenseStatus ReadLicenseStatus(string licenseFilePath)
        {
            var localLicenseStatus = new LicenseStatus();
            try
            {
                if (File.Exists(licenseFilePath))
                {
                    // Entry points are searched in the order DLT, SPC, TIMER, and the first match
                    // wins. ApplicationTag is inserted into the XPath unescaped, so a tag
                    // containing an apostrophe breaks the query.
                    var licenseType = LicenseType.ltDLT;
                    var xmlEntryPoints = OpenLicFile(licenseFilePath);
                    var typeStringBuilder = new StringBuilder();
                    typeStringBuilder.AppendFormat("//{0}[(@repositoryPath='{1}' and @licenseType='{2}')]",
                                                "EntryPoint",
                                                this.ApplicationTag,
                                                "DLT");
                    var foundXmlEntryPoint = xmlEntryPoints.SelectSingleNode(typeStringBuilder.ToString());

                    if (foundXmlEntryPoint != null)
                    {
                        licenseType = LicenseType.ltDLT;
                    }
                    else
                    {
                        typeStringBuilder.Length = 0;
                        typeStringBuilder.AppendFormat("//{0}[(@repositoryPath='{1}' and @licenseType='{2}')]",
                            "EntryPoint",
                            this.ApplicationTag,
                            "SPC");
                        foundXmlEntryPoint = xmlEntryPoints.SelectSingleNode(typeStringBuilder.ToString());
                        if (foundXmlEntryPoint != null)
                        {
                            licenseType = LicenseType.ltSPC;
                        }
                        else
                        {
                            typeStringBuilder.Length = 0;
                            typeStringBuilder.AppendFormat("//{0}[(@repositoryPath='{1}' and @licenseType='{2}')]",
                                "EntryPoint",
                                this.ApplicationTag,
                                "TIMER");
                            foundXmlEntryPoint = xmlEntryPoints.SelectSingleNode(typeStringBuilder.ToString());
                            if (foundXmlEntryPoint != null)
                            {
                                licenseType = LicenseType.ltTIMER;
                            }
                        }
                    }

                    // If no entry point matches this application tag, the result is null. This is
                    // distinct from the empty status that is returned for a missing file.
                    if (foundXmlEntryPoint == null)
                        return null;

                    var nameAttribute = foundXmlEntryPoint.Attributes["name"];
                    var guidAttribute = foundXmlEntryPoint.Attributes["guid"];

                    localLicenseStatus.ID = guidAttribute.Value;
                    localLicenseStatus.licenseName = nameAttribute.Value;
                    localLicenseStatus.licenseType = licenseType;
                }
            }
            catch (Exception)
            {
            }
            return localLicenseStatus;
        }

        /// <summary>
        /// Opens and decodes a license file.
        /// </summary>
        private XmlDocument OpenLicFile(string filename)
        {
            XmlDocument localXmlDocument = null;
            var fs = new FileStream(filename, FileMode.Open, FileAccess.Read);
            try
            {
                Stream stream = null;
                try
                {
                    // License files are stored encoded, and Retransmog turns the file stream into
                    // a readable XML stream.
                    stream = this.myRetransmog.Execute(fs);
                    if (!stream.CanRead)
                    {
                        localXmlDocument = null;
                    }
                    else
                    {
                        localXmlDocument = new XmlDocument();
                        // Setting the resolver to null keeps the loaded file from pulling in
                        // external entities or DTDs.
                        localXmlDocument.XmlResolver = null;
                        localXmlDocument.Load(stream);
                    }
                }
                catch (XmlException)
                {
                }
                catch (CryptographicException)
                {
                }
                finally
                {
                    if (stream != null)
                        stream.Close();
                }
            }
            finally
            {
                if (fs != null)
                    fs.Close();
            }
            return localXmlDocument;
        }

        /// <summary>
        /// Tests whether the activation key of the given license is already
        /// accepted for the same license at another location.
        /// </summary>
        private bool IsKeyUsedAtOtherLocation(string licId,
            long expiryTimestamp,
            string location,
            ArrayList allInfos)
        {
            foreach (ActivationInfo info in allInfos)
            {
                if (!licId.Equals(info.LicenseId))
                {
                    continue;
                }

                if (location.Equals(info.LicensePath))
                {
                    continue;
                }

                // Only TIMER and SPC licenses count toward reuse at another location.
                if ((info.LicType != LicenseType.ltTIMER) &&
                    (info.LicType != LicenseType.ltSPC))
                {
                    continue;
                }

                // An entry counts as already using the key only if its key matched, including when
                // it has since expired.
                if ((info.ActiState != ActivationInfo.ActivationState.KeyMatching) &&
                    (info.ActiState != ActivationInfo.ActivationState.KeyExpired))
                {
                    continue;
                }

                if (expiryTimestamp.Equals(info.Expiry))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Checks whether an already loaded license bundle matches the given
        /// activation infos and expiry.
        /// </summary>
        private bool ComparePackageWithActivationInfo(LicenseType licType,
            long expiry, List<ActivationInfos> activationInfos)
        {
            Dictionary<string, IEnumerable<ActivationInfo>> bundlePath2ActivationInfos;
            lock (this)
            {
                bundlePath2ActivationInfos = new Dictionary<string, IEnumerable<ActivationInfo>>(
                    SupportedFeatureService.Instance.BundlePath2ActivationInfos);
            }

            foreach (var bundleActivationInfos in bundlePath2ActivationInfos.Values)
            {
                var bundleActivationInfoList = new List<ActivationInfo>(bundleActivationInfos);
                // Bundles are compared by entry count first, so a bundle that only partly overlaps
                // the request never matches.
                if (bundleActivationInfoList.Count == activationInfos.Count &&
                    AllActivationInfosMatch(activationInfos, bundleActivationInfoList, expiry))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Tests whether every activation info of a bundle matches one of the given infos.
        /// </summary>
        private bool AllActivationInfosMatch(List<ActivationInfos> activationInfos,
            List<ActivationInfo> bundleActivationInfos, long expiry)
        {
            foreach (var bundleActivationInfo in bundleActivationInfos)
            {
                if (!IsActivationInfoMatching(activationInfos, bundleActivationInfo, expiry))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Tests whether the given activation info matches one of the given infos.
        /// </summary>
        private bool IsActivationInfoMatching(List<ActivationInfos> activationInfos,
            ActivationInfo activationInfo, long expiry)
        {
            foreach (var availableInfo in activationInfos)
            {
                if (availableInfo.ID.Equals(activationInfo.LicenseId) &&
                    activationInfo.ExpiryRaw == expiry &&
                    availableInfo.Factor == activationInfo.Count &&
                    activationInfo.ActiState != ActivationInfo.ActivationState.KeyMissing &&
                    activationInfo.ActiState != ActivationInfo.ActivationState.KeyMismatch)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Singleton implementation.
        /// </summary>
        public static ActivationManager Instance { get; private set; }

        static ActivationManager()
        {
            Instance = new ActivationManager();
        }

        private ActivationManager()
        {
        }

        /// <summary>
        /// New singleton to be stored in PID singleton storage.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            // never expire due the services lifetime
            return null;
        }

        /// <summary>
        /// Compares two ValidationInfos.
        /// </summary>
        /// <param name="v1">First one</param>
        /// <param name="v2">Second one.</param>
        public int ValidationInfoComparison(ActivationInfos v1, ActivationInfos v2)
        {
            // This is an ordinal-aware comparison that depends on culture. It throws if either ID
            // is null.
            return v1.ID.CompareTo(v2.ID);
        }

        #endregion

        private class LicenseKeyEntry
        {
            public LicenseKeyEntry(string licenseId, long expiry, bool isActive, long count)
            {
                LicenseId = licenseId;
                Expiry = expiry;
                IsActive = isActive;
                Count = count;
            }

            public string LicenseId { get; private set; }

            public long Expiry { get; set; }

            public bool IsActive { get; set; }

            public long Count { get; private set; }
        }
    }
}
