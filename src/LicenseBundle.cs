/*
 * Groups the license definitions that share one activation key and derives a single activation
 * value and duplicate flag for them, computed lazily and cached. Validate builds a sorted
 * "count#typeId" list, works out the bundle's combined license type, and passes both, with the
 * activation bytes and a provider token, to ChessBoard.CheckActivation. It then asks
 * DuplicationChecker about the absolute result. ActivationValue and IsDuplicate re-run Validate
 * while the bundle is marked invalid, so calling Invalidate makes the next read recompute.
 * IsActive, GetActivationState and GetActivationInfos all read through those two properties.
 */
using Ixdalin.Licensing.LicenseBundleInfo;
using System;
using System.Collections.Generic;
using System.Text;

namespace Ixdalin.Licensing.Server
{
    internal class LicenseBundle
    {
        private IActivation activation;
        private List<LicenseDefinition> licenseDefinitions;
        private IBundleInfo bundleInfo;
        /// <summary>
        /// Int64.MaxValue can never be below ChessBoard.MAX_DATE_OFFSET, so this unset value counts
        /// as not active.
        /// </summary>
        private long activationValue;
        private bool isDuplicate;
        private bool isInvalid;
        /// <summary>
        /// Version.Equals also compares build and revision, so a definition version of "4.9.0" does
        /// not match "4.9".
        /// </summary>
        private readonly Version expectedVersion;

        internal LicenseBundle(IActivation activation, List<LicenseDefinition> licDefs, IBundleInfo bundleInfo)
        {
            activationValue = Int64.MaxValue;
            isDuplicate = false;
            // Starting as invalid makes the first read of ActivationValue or IsDuplicate run
            // Validate.
            isInvalid = true;
            expectedVersion = new Version(4, 9);
            this.activation = activation;
            licenseDefinitions = licDefs;
            this.bundleInfo = bundleInfo;
        }

        /// <summary>
        /// Adding a definition leaves the cached values in place; call Invalidate afterwards so the
        /// next read recomputes them.
        /// </summary>
        internal void AddLicenseDefinition(LicenseDefinition licDef)
        {
            licenseDefinitions.Add(licDef);
        }

        internal void Invalidate()
        {
            isInvalid = true;
        }

        internal void Validate()
        {
            if (!isInvalid)
            {
                return;
            }

            string bundledTypeIds = BuildBundledTypeIds();
            ChessBoard cb = new ChessBoard();
            byte[] token = (byte[])TokenProvider.Instance.GetToken();
            LicenseType licType = GetBundleLicenseType();
            activationValue = cb.CheckActivation((byte[])activation.Bytes, bundledTypeIds, licType, token);
            isDuplicate = DuplicationChecker.Instance.IsIrregularDuplicate(licType, bundledTypeIds, Math.Abs(activationValue));
            // Cleared only after both checks return, so if either throws, the bundle stays invalid
            // and the next read retries.
            isInvalid = false;
        }

        /// <summary>
        /// Returns false at the first definition whose version fails to parse, whose LicDom is
        /// null, whose IsMani is true, or whose version is not exactly 4.9. An empty list yields
        /// true.
        /// </summary>
        internal bool AllDefinitionsValid()
        {
            foreach (LicenseDefinition current in licenseDefinitions)
            {
                Version version;
                try
                {
                    version = new Version((string)current.GetLicVersion());
                }
                catch (Exception)
                {
                    return false;
                }
                if (current.LicDom == null || current.IsMani() || !expectedVersion.Equals(version))
                {
                    return false;
                }
            }
            return true;
        }

        internal long ActivationValue
        {
            get
            {
                if (isInvalid)
                {
                    Validate();
                }
                return activationValue;
            }
        }

        internal bool IsDuplicate
        {
            get
            {
                if (isInvalid)
                {
                    Validate();
                }
                return isDuplicate;
            }
        }

        /// <summary>
        /// Active means 0 &lt;= ActivationValue &lt; MAX_DATE_OFFSET and the bundle is not a
        /// duplicate.
        /// </summary>
        internal bool IsActive()
        {
            bool belowMaximum = ActivationValue < ChessBoard.MAX_DATE_OFFSET;
            bool negative = ActivationValue < 0L;
            if (!belowMaximum || negative)
            {
                return false;
            }
            return !IsDuplicate;
        }

        /// <summary>
        /// Returns a copy, so callers cannot add to or remove from the bundle's own list.
        /// </summary>
        internal IEnumerable<LicenseDefinition> GetLicenseDefinitions()
        {
            return new List<LicenseDefinition>(licenseDefinitions);
        }

        /// <summary>
        /// The iterator body, including the state lookup, runs only when enumeration starts, so it
        /// reflects the bundle at that moment.
        /// </summary>
        internal IEnumerable<ActivationInfo> GetActivationInfos()
        {
            ActivationInfo.ActivationState state = GetActivationState();
            foreach (LicenseDefinition definition in new List<LicenseDefinition>(licenseDefinitions))
            {
                long activatedValue;
                // Only definitions that are neither Metered nor Bundled, in a bundle that is not
                // Mixed, get the activation value; all others report 0. For example, a bundle of
                // one Enabled and one Metered definition is Mixed, so both report 0.
                if (definition.LicType != LicenseType.Metered && definition.LicType != LicenseType.Bundled && GetBundleLicenseType() != LicenseType.Mixed)
                {
                    activatedValue = Math.Abs(ActivationValue);
                }
                else
                {
                    activatedValue = 0L;
                }
                long cardinality = GetCardinality(definition.GetLicenseTypeId());
                yield return new ActivationInfo(definition.LicType, definition.GetLicenseName(), state, activatedValue, Math.Abs(ActivationValue), definition.GetLicenseTypeId(), definition.PathName, cardinality);
            }
        }

        internal long GetCardinality(string id)
        {
            return bundleInfo.GetCardinality(id);
        }

        /// <summary>
        /// Checks run in order: missing key bytes first, then an out-of-range value, then
        /// duplication.
        /// </summary>
        private ActivationInfo.ActivationState GetActivationState()
        {
            if (activation.Bytes == null)
            {
                return ActivationInfo.ActivationState.KeyMissing;
            }
            if (ActivationValue >= ChessBoard.MAX_DATE_OFFSET)
            {
                return ActivationInfo.ActivationState.KeyMismatch;
            }
            if (IsDuplicate)
            {
                return ActivationInfo.ActivationState.KeyMismatch;
            }
            return ActivationInfo.ActivationState.KeyMatching;
        }

        /// <summary>
        /// Enabled or Disabled together with Metered or Bundled gives Mixed, and Enabled or
        /// Disabled alone gives Enabled. Otherwise Metered wins over Bundled. An empty list, a null
        /// list (whose NullReferenceException is caught) or any other exception gives Metered.
        /// </summary>
        private LicenseType GetBundleLicenseType()
        {
            try
            {
                bool flag = false;
                bool flag2 = false;
                bool flag3 = false;
                foreach (LicenseDefinition definition in licenseDefinitions)
                {
                    if (definition != null && (definition.LicType == LicenseType.Enabled || definition.LicType == LicenseType.Disabled))
                    {
                        flag = true;
                    }
                    if (definition != null && definition.LicType == LicenseType.Metered)
                    {
                        flag2 = true;
                    }
                    if (definition != null && definition.LicType == LicenseType.Bundled)
                    {
                        flag3 = true;
                    }
                }
                if (flag)
                {
                    if (flag2 | flag3)
                    {
                        return LicenseType.Mixed;
                    }
                    return LicenseType.Enabled;
                }
                if (flag2)
                {
                    return LicenseType.Metered;
                }
                if (flag3)
                {
                    return LicenseType.Bundled;
                }
            }
            catch (Exception)
            {
            }
            return LicenseType.Metered;
        }

        private string BuildBundledTypeIds()
        {
            if (licenseDefinitions == null)
            {
                return null;
            }

            List<LicenseDefinition> list = new List<LicenseDefinition>(licenseDefinitions);
            // Sorting by type id makes the string the same for the same set of definitions,
            // whatever order they were added in.
            list.Sort(new LicenseDefinitionComparer());
            List<KeyValuePair<string, long>> source = new List<KeyValuePair<string, long>>(list.Count);
            foreach (LicenseDefinition current in list)
            {
                string typeId = (string)current.GetLicenseTypeId();
                long cardinality = GetCardinality(typeId);
                source.Add(new KeyValuePair<string, long>(typeId, cardinality));
            }
            return BuildBundledTypeIdsString(source);
        }

        /// <summary>
        /// For the pairs (A,2), (B,0), (C,1), B is skipped because its count is below 1, giving
        /// "2#A;1#C". Pairs with null keys are also skipped. Trim drops the trailing ';', and empty
        /// input returns "".
        /// </summary>
        internal static string BuildBundledTypeIdsString(IEnumerable<KeyValuePair<string, long>> typeIdCountPairList)
        {
            StringBuilder builder = new StringBuilder();
            foreach (KeyValuePair<string, long> pair in typeIdCountPairList)
            {
                if (pair.Key == null)
                {
                    continue;
                }
                long num = pair.Value;
                if (num < 1)
                {
                    continue;
                }
                builder.Append(num.ToString());
                builder.Append('#');
                builder.Append(pair.Key);
                builder.Append(';');
            }
            return builder.ToString().Trim(new char[] { ';' });
        }

        private class LicenseDefinitionComparer : IComparer<LicenseDefinition>
        {
            public int Compare(LicenseDefinition x, LicenseDefinition y)
            {
                if (x == null)
                {
                    if (y == null)
                    {
                        return 0;
                    }
                    return -1;
                }
                if (y == null)
                {
                    return -1;
                }
                // string.CompareTo uses culture-sensitive comparison, so the sort order, and with
                // it the built id string, can vary with the current culture.
                return ((string)x.GetLicenseTypeId()).CompareTo((string)y.GetLicenseTypeId());
            }
        }
    }
}
