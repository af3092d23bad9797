/*
 * Gathers licence features and activation states during one load and then publishes them to
 * SupportedFeatureService, replacing its previous settings. The order the tests follow is
 * EmptyCaches, MemorizeActivationStates for each bundle, Execute for each licence document, then
 * MergeAndPropagate. FeatureService must be set before MergeAndPropagate runs; passAccessorTo
 * creates a merger, has the service hand it the accessor, and attaches the merger to a
 * LicFileLoader.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml;

namespace Ixdalin.Licensing.Server
{
    /// <summary>
    /// Collects the features and activation states of the licences that LicFileLoader loads and
    /// hands them to SupportedFeatureService through its PrivateAccessor.
    /// </summary>
    internal class LicenseFileMerger
    {
        /// <summary>
        /// There is one dictionary per feature type, keyed by feature name, so a name used with two
        /// types lands in both.
        /// </summary>
        private readonly Dictionary<string, bool> capabilities = new Dictionary<string, bool>();
        private readonly Dictionary<string, long> quantities = new Dictionary<string, long>();
        private readonly Dictionary<string, Version> versions = new Dictionary<string, Version>();
        private readonly Dictionary<string, string> strings = new Dictionary<string, string>();
        /// <summary>
        /// Holds every ActivationInfo memorized, across all bundles, in the order it was added.
        /// </summary>
        private readonly ArrayList licenseStatus = new ArrayList();
        private readonly Dictionary<string, IEnumerable<ActivationInfo>> bundlePath2ActivationInfos =
            new Dictionary<string, IEnumerable<ActivationInfo>>();

        internal SupportedFeatureService.PrivateAccessor FeatureService { private get; set; }

        internal static void passAccessorTo(LicFileLoader loader)
        {
            var merger = new LicenseFileMerger();
            SupportedFeatureService.Instance.passAccessorTo(merger);
            loader.Merger = merger;
        }

        /// <summary>
        /// Forgets what was collected, and the offsets the duplication check has seen, so a
        /// bundle loaded again is not taken for a duplicate of itself.
        /// </summary>
        internal void EmptyCaches()
        {
            capabilities.Clear();
            quantities.Clear();
            versions.Clear();
            strings.Clear();
            licenseStatus.Clear();
            bundlePath2ActivationInfos.Clear();
            DuplicationChecker.Instance.ClearCache();
        }

        internal void MemorizeActivationStates(string bundlePath, IEnumerable<ActivationInfo> infos)
        {
            // The sequence is copied once, so the same list is both stored for the bundle path and
            // appended to the flat list. Memorizing a path again replaces its map entry but
            // appends its infos a second time.
            var infoList = new List<ActivationInfo>(infos);
            bundlePath2ActivationInfos[bundlePath] = infoList;
            licenseStatus.AddRange(infoList);
        }

        /// <summary>
        /// Adds the features of a licence activated count times: capabilities are or-ed,
        /// quantities added, the highest version and the last string kept.
        /// </summary>
        internal void Execute(XmlDocument licDom, long count)
        {
            foreach (XmlElement feature in licDom.GetElementsByTagName("Feature"))
            {
                var name = feature.GetAttribute("name");
                var value = feature.GetAttribute("value");
                // Features with any other type attribute are skipped; bool.Parse, long.Parse and
                // new Version throw on values they cannot parse.
                switch (feature.GetAttribute("type"))
                {
                    case "bool":
                        bool isAvailable;
                        // A name seen for the first time starts at false, because TryGetValue
                        // leaves the default value.
                        capabilities.TryGetValue(name, out isAvailable);
                        capabilities[name] = isAvailable | bool.Parse(value);
                        break;
                    case "quantity":
                        long quantity;
                        quantities.TryGetValue(name, out quantity);
                        // Example: Seats 2 with count 3, then Seats 5 with count 1, gives 0 + 2*3
                        // + 5*1 = 11.
                        quantities[name] = quantity + long.Parse(value) * count;
                        break;
                    case "version":
                        Version known;
                        var version = new Version(value);
                        // Versions compare numerically, so 1.10 replaces 1.2.
                        if (!versions.TryGetValue(name, out known) || known < version)
                            versions[name] = version;
                        break;
                    case "string":
                        strings[name] = value;
                        break;
                }
            }
        }

        internal void MergeAndPropagate()
        {
            FeatureService.ClearSettings();
            foreach (var feature in capabilities)
                FeatureService.SetFeature(feature.Key, feature.Value);
            foreach (var feature in quantities)
                FeatureService.SetFeature(feature.Key, feature.Value);
            foreach (var feature in versions)
                FeatureService.SetFeature(feature.Key, feature.Value);
            foreach (var feature in strings)
                FeatureService.SetFeature(feature.Key, feature.Value);
            // A copy is passed, so a later EmptyCaches does not clear the status list the service
            // now holds.
            FeatureService.SetLicenseStatus(new ArrayList(licenseStatus));
            FeatureService.SetBundlePath2ActivationInfos(bundlePath2ActivationInfos);
        }
    }
}
