/*
 * Holds one process-wide store of licensed feature values and licence status records, which other
 * code fills in and callers query. Feature values sit in four hashtables split by kind (on/off
 * flags, quantities, version stamps and strings), beside a list of activation records and a map
 * from bundle path to activation records. LoadLicenseFiles checks that repository path, licence
 * source and application tag are set, resets the bundle factory's validity cache and the loader's
 * activated licences when that cache holds entries, and then has the loader read the repository.
 * The feature tables and status list are filled through private setters, which a LicenseFileMerger
 * reaches via the PrivateAccessor that passAccessorTo gives it. Readers take the lock on this
 * instance, and a feature that is absent yields a default value rather than an error.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using Ixdalin.Licensing.FeatureSupportInterface;
using System.Runtime.Remoting;
using System.Runtime.CompilerServices;
using Ixdalin.Licensing.Utility;

namespace Ixdalin.Licensing.Server
{
	/// <summary>
	/// Deriving from MarshalByRefObject makes remoting clients work on a proxy to this instance
	/// rather than a serialized copy, so they see the same tables the merger fills.
	/// </summary>
	public sealed class SupportedFeatureService : MarshalByRefObject, ILicensedFeatureChecker
	{
        private string fApplicationTag;
        private string fRepositoryPath;
        private string fLicenseSource;

        /// <summary>
        /// Maps feature name to a boxed bool; a name with no entry reads as not licensed.
        /// </summary>
        private Hashtable f_GFCapabilities;
        /// <summary>
        /// Maps feature name to a boxed long; only SetFeature(string, long) writes here, which
        /// keeps the unboxing cast in the getter valid.
        /// </summary>
        private Hashtable f_GLicensedWithQuantity;
        /// <summary>
        /// Maps feature name to a Version; absent names read as 0.0.0.0.
        /// </summary>
        private Hashtable f_GLicensedWithVersionStamp;
        private Hashtable f_GLicensedStringValue;
        /// <summary>
        /// List of ActivationInfo records; SetLicenseStatus swaps the whole reference, so a reader
        /// holding a clone keeps its own snapshot.
        /// </summary>
        private ArrayList f_GLicenseStatus;

        /// <summary>
        /// The constructor assigns a new dictionary again, replacing this one before the instance
        /// is ever handed out.
        /// </summary>
        private Dictionary<string, IEnumerable<ActivationInfo>> f_BundlePath2ActivationInfos = new Dictionary<string, IEnumerable<ActivationInfo>>();

		/// <summary>
		/// Built once during type initialization; the constructor is private, so this is the only
		/// instance this class creates.
		/// </summary>
		private static readonly SupportedFeatureService Instance_ = new SupportedFeatureService();
		

        internal Dictionary<string, IEnumerable<ActivationInfo>> BundlePath2ActivationInfos
        {
            get { return f_BundlePath2ActivationInfos; }
            set { f_BundlePath2ActivationInfos = value; }
        }

        /// <summary>
        /// Hands out the live list, not a copy; ClearSettings empties it through this property.
        /// </summary>
        internal ArrayList LicenseStatus
        {
            get { return f_GLicenseStatus; }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private SupportedFeatureService()
		{
            f_GFCapabilities = new Hashtable();
            f_GLicensedWithQuantity = new Hashtable();
            f_GLicensedWithVersionStamp = new Hashtable();
            f_GLicensedStringValue = new Hashtable();
            f_GLicenseStatus = new ArrayList();
            BundlePath2ActivationInfos = new Dictionary<string, IEnumerable<ActivationInfo>>();
		}

		public static SupportedFeatureService Instance
		{
			get { return Instance_; }
		}

        public string ApplicationTag
        {
            get { return fApplicationTag; }
            set { fApplicationTag = value; }
        }

        public string RepositoryPath
        {
            get { return fRepositoryPath; }
            set { fRepositoryPath = value; }
        }

        public string LicenseSource
        {
            get { return fLicenseSource; }
            set { fLicenseSource = value; }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LoadLicenseFiles()
        {
            // The three settings are checked in this order, and the first one that is null or
            // empty throws before the loader is touched.
            if (string.IsNullOrEmpty(RepositoryPath))
            {
                throw new Exception("Please initialize the SupportedFeatureService instance's Repository, LicenseSource or ApplicationTag settings first.");
            }

            if (string.IsNullOrEmpty(LicenseSource))
            {
                throw new Exception("Either initialize Repository or LicenseSource field instead of both.");
            }

            if (string.IsNullOrEmpty(ApplicationTag))
            {
                throw new Exception("Either initialize Repository or LicenseSource or ApplicationTag.");
            }


            try
            {
                // Cached validity results and activated licences from the last load are cleared
                // first so the next Load judges each file again.
                // The loader's LicFilePath2ValidityCache hands out a copy, so the factory's own
                // cache is read and cleared.
                if (BundleFactory.FullPathLicFiles2ValidityCache.Count > 0)
                {
                    BundleFactory.FullPathLicFiles2ValidityCache.Clear();
                    LicFileLoader.Instance.ActivatedLicenses.Clear();
                }

                // The tag is handed to the loader before Load is called with the repository path.
                LicFileLoader.Instance.ApplicationTag = ApplicationTag;

                LicFileLoader.Instance.Load(RepositoryPath);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
		public bool IsFeatureLicensed(string featureName)
		{
            lock (this)
            {
                // The Hashtable indexer gives null for a missing key, so an unknown feature
                // returns false instead of throwing.
                object isLic = f_GFCapabilities[featureName];
                return isLic == null ? false : (bool)isLic;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public long GetLicensedQuantityForFeature(string featureName)
        {
            lock (this)
            {
                object value = f_GLicensedWithQuantity[featureName];
                // Unboxing needs the stored value to be exactly a long; a missing feature gives 0.
                return value == null ? 0 : (long)value;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Version GetLicensedVersionStampForFeature(string featureName)
        {
            lock (this)
            {
                object value = f_GLicensedWithVersionStamp[featureName];
                return value == null ? new Version(0, 0, 0, 0) : (Version)value;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetLicensedStringForFeature(string featureName)
        {
            lock (this)
            {
                object value = f_GLicensedStringValue[featureName];
                // A missing feature gives the empty string; a stored value is returned through
                // ToString.
                return value == null ? "" : value.ToString();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public ArrayList GetLicensedFeatures()
        {
            // One LicensedFeature per entry in each table, in the order flags, quantities, version
            // stamps, strings; a name set in two tables appears twice, and order within a table
            // follows Hashtable enumeration, which is unspecified.
            ArrayList allFeature = new ArrayList();
            lock (this)
            {
                foreach (DictionaryEntry de in f_GFCapabilities)
                {
                    allFeature.Add(new LicensedFeature() { FeatureName = (string)de.Key, FeatureValue = de.Value });
                }
                foreach (DictionaryEntry de in f_GLicensedWithQuantity)
                {
                    allFeature.Add(new LicensedFeature() { FeatureName = (string)de.Key, FeatureValue = de.Value });
                }
                foreach (DictionaryEntry de in f_GLicensedWithVersionStamp)
                {
                    allFeature.Add(new LicensedFeature() { FeatureName = (string)de.Key, FeatureValue = de.Value });
                }
                foreach (DictionaryEntry de in f_GLicensedStringValue)
                {
                    allFeature.Add(new LicensedFeature() { FeatureName = (string)de.Key, FeatureValue = de.Value });
                }
            }
            return allFeature;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public ArrayList GetLicenseStatus()
        {
            // Maps each ActivationInfo to a LicenseStatus; an expiry that converts to
            // DateConverter.DateLimit is reported as DateTime.MaxValue instead.
            ArrayList licStats = new ArrayList();
            LicenseStatus licStat;
            foreach (ActivationInfo info in LicenseStatus)
            {
                licStat = new LicenseStatus();
                licStat.licenseName = info.LicenseName;
                licStat.location = info.LicensePath;
                licStat.ID = info.LicenseId;
                licStat.licStatus = GetLicStatus(info.ActiState, info.Expiry);
				licStat.expiryDate = DateConverter.Convert(info.Expiry);
                if (licStat.expiryDate == DateConverter.DateLimit)
                    licStat.expiryDate = DateTime.MaxValue;
                licStats.Add(licStat);
            }
            return licStats;
            
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public ArrayList GetLicenseStatus(int type)
        {
            ArrayList licStats = new ArrayList();

            IEnumerator statusEnum = null;
            ArrayList localStatus = null;

            lock (this)
            {
                // Cloning under the lock lets the loop run on a snapshot, so a concurrent
                // SetLicenseStatus or ClearSettings does not disturb the enumeration; the clone is
                // shallow, so the ActivationInfo objects are shared.
                localStatus = (ArrayList)this.LicenseStatus.Clone();
            }

            statusEnum = localStatus.GetEnumerator();

            LicenseStatus licStat;

            while (statusEnum.MoveNext())
            {
                ActivationInfo info = (ActivationInfo)statusEnum.Current;

                // Type 2 drops Base records, type 1 drops Rental and RentalFixed records, and any
                // other value keeps every record.
                if (2 == type)
                {
                    if (LicenseType.Base == info.LicType)
                        continue;
  
                }
                else if (1 == type)
                {
                    if (LicenseType.RentalFixed == info.LicType || LicenseType.Rental == info.LicType)
                        continue;
                }

                licStat = new LicenseStatus();
                licStat.licenseName = info.LicenseName;
                licStat.location = info.LicensePath;
                licStat.ID = info.LicenseId;
                licStat.licStatus = GetLicStatus(info.ActiState, info.Expiry);
                // The converted expiry is used as is, without the DateLimit to MaxValue mapping of
                // the parameterless overload.
                licStat.expiryDate = DateConverter.Convert(info.Expiry);

                licStats.Add(licStat);
            }
            EnumerateActivationInfos(localStatus);
            return licStats;

        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public ArrayList GetLicenseStatus2(int type)
        {
            ArrayList licStats = new ArrayList();

            IEnumerator statusEnum = null;
            ArrayList localStatus = null;

            lock (this)
            {
                // Same snapshot under the lock as in GetLicenseStatus(int).
                localStatus = (ArrayList)this.LicenseStatus.Clone();
            }

            statusEnum = localStatus.GetEnumerator();

            LicenseStatus licStat;

            while (statusEnum.MoveNext())
            {
                ActivationInfo info = (ActivationInfo)statusEnum.Current;
                
                // Each type keeps exactly one licence type: 1 Base, 2 RentalFixed, 3 Rental, 4
                // Demo; any other value skips every record and returns an empty list. The numbers
                // do not mean the same as in GetLicenseStatus(int).
                switch (type)
                {
                    case 1:
                        if (LicenseType.Base != info.LicType) continue;
                        break;
                    case 2:
                        if (LicenseType.RentalFixed != info.LicType) continue;
                        break;
                    case 3:
                        if (LicenseType.Rental != info.LicType) continue;
                        break;
                    case 4:
                        if (LicenseType.Demo != info.LicType) continue;
                        break;
                  default:
                        continue;
                }

                licStat = new LicenseStatus();
                licStat.licenseName = info.LicenseName;
                licStat.location = info.LicensePath;
                licStat.ID = info.LicenseId;
                licStat.licStatus = GetLicStatus(info.ActiState, info.Expiry);
                // This variant reports Count and sets no expiry date.
                licStat.Count = info.Count;
                licStats.Add(licStat);
            }
            EnumerateActivationInfos(localStatus);
            return licStats;

        }


        /// <summary>
        /// For a KeyMatching record the status carries the expiry with its sign dropped; for any
        /// other state it is the state's numeric enum value. For example, KeyMatching with expiry
        /// -500 gives 500, while a non-matching state gives its enum number whatever the expiry.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static long GetLicStatus(ActivationInfo.ActivationState state, long expiry)
        {
            if (state == ActivationInfo.ActivationState.KeyMatching)
            {
                return Math.Abs(expiry);
            }
            return (long)state;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void EnumerateActivationInfos(ArrayList statusList)
        {
            IEnumerator infos = statusList.GetEnumerator();
            while (infos.MoveNext())
            {
                ActivationInfo info = (ActivationInfo)infos.Current;
            }
        }

        
        /// <summary>
        /// Works on a snapshot and stops at the first Base record that is in KeyMatching state and
        /// either has expiry 0 or an expiry that converts to a moment after DateTime.Now; with no
        /// such record, or an empty list, it returns false.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsAnyBasePackageActive()
        {
            ArrayList localStatus = null;
            

            lock (this)
            {
                localStatus = (ArrayList)this.LicenseStatus.Clone();
            }

            IEnumerator statusEnum = localStatus.GetEnumerator();
            DateTime localTimeOfEvaluation = new DateTime();
            bool isAnyBaseLicActive = false;

            while (statusEnum.MoveNext())
            {
                ActivationInfo info = (ActivationInfo)statusEnum.Current;
                if (info.LicType == LicenseType.Base)
                {
                    bool accessActivation = (info.ActiState == ActivationInfo.ActivationState.KeyMatching);
                    if (accessActivation)
                    {
                        // Expiry 0 counts as active without any date check.
                        bool demoLicense = (info.Expiry == 0);
                        if (demoLicense)
                        {
                            isAnyBaseLicActive = true;
                            break;
                        }
                        // The sign of Expiry is dropped before conversion, so N and -N give the
                        // same date.
                        localTimeOfEvaluation = DateConverter.Convert(Math.Abs(info.Expiry));
                        // DateTime.Now is local time, so the comparison assumes the converted date
                        // is local too; an expiry exactly equal to now counts as not active.
                        bool accessTime = DateTime.Now < localTimeOfEvaluation;
                        if (accessTime)
                        {
                            isAnyBaseLicActive = true;
                            break;
                        }
                    }
                }
            }
            return isAnyBaseLicActive;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ClearSettings()
        {
            // All six collections are emptied inside one lock, so readers that take the same lock
            // see either the old data or none of it.
            lock (this)
            {
                f_BundlePath2ActivationInfos.Clear();
                f_GFCapabilities.Clear();
                f_GLicensedWithQuantity.Clear();
                f_GLicensedWithVersionStamp.Clear();
                f_GLicensedStringValue.Clear();
                LicenseStatus.Clear();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SetFeature(string featureName, bool isAvailable)
        {
            lock (this)
            {
                // The indexer adds or overwrites, so setting a name twice keeps the last value;
                // the same name in the other three tables is left alone.
                f_GFCapabilities[featureName] = isAvailable;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SetFeature(string featureName, long cardinality)
        {
            lock (this)
            {
                f_GLicensedWithQuantity[featureName] = cardinality;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SetFeature(string featureName, Version value)
        {
            lock (this)
            {
                f_GLicensedWithVersionStamp[featureName] = value;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SetFeature(string featureName, string value)
        {
            lock (this)
            {
                f_GLicensedStringValue[featureName] = value;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SetLicenseStatus(ArrayList licStat)
        {
            lock (this)
            {
                // The caller's list itself becomes the live status list, so later changes the
                // caller makes to that list are seen by readers.
                f_GLicenseStatus = licStat;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SetBundlePath2ActivationInfos(Dictionary<string, IEnumerable<ActivationInfo>> bundlePath2ActivationInfos)
        {
            lock (this)
            {
                // Goes through the internal property; the lock guards only the reference swap, not
                // later use of the dictionary.
                BundlePath2ActivationInfos = bundlePath2ActivationInfos;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal void passAccessorTo(LicenseFileMerger merger)
        {
            // A new accessor is built on each call, and each one writes to this same instance.
            merger.FeatureService = new PrivateAccessor(this);
        }

        /// <summary>
        /// Public nested type with an internal constructor, so only this assembly creates one;
        /// being nested, it can call the outer class's private setters and forwards each call to
        /// them unchanged.
        /// </summary>
        public sealed class PrivateAccessor
        {
            /// <summary>
            /// The service that every call is forwarded to; set once in the constructor.
            /// </summary>
            private SupportedFeatureService m_Outer;

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal PrivateAccessor(SupportedFeatureService service)
            {
                m_Outer = service;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public void SetFeature(string featureName, long cardinality)
            {
                m_Outer.SetFeature(featureName, cardinality);
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public void SetFeature(string featureName, bool isAvailable)
            {
                m_Outer.SetFeature(featureName, isAvailable);
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public void SetFeature(string featureName, Version value)
            {
                m_Outer.SetFeature(featureName, value);
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public void SetFeature(string featureName, string value)
            {
                m_Outer.SetFeature(featureName, value);
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public void SetLicenseStatus(ArrayList licStat)
            {
                // Passes the list reference straight through; the outer service then holds the
                // caller's list as its live status list.
                m_Outer.SetLicenseStatus(licStat);
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public void SetBundlePath2ActivationInfos(Dictionary<string, IEnumerable<ActivationInfo>> b2As)
            {
                m_Outer.SetBundlePath2ActivationInfos(b2As);
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public void ClearSettings()
            {
                // Empties every table and list of the outer service under its lock, for example
                // before a merger fills them again.
                m_Outer.ClearSettings();
            }
        }
	}
}
