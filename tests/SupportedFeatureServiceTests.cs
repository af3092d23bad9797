/*
 * Checks what SupportedFeatureService reports after a merger publishes its results. The tests
 * cover merged features of each type, replacement on a second load, expiry dates and states in the
 * status list, the filters of GetLicenseStatus and GetLicenseStatus2, the base-package check, and
 * the duplicate cache being reset by a loader reload. Load runs one whole merge cycle on a new
 * merger, so each call replaces what the shared service held before.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using Ixdalin.Licensing.Server;
using Ixdalin.Licensing.Utility;
using Xunit;
using State = Ixdalin.Licensing.Server.ActivationInfo.ActivationState;

namespace Ixdalin.Licensing.Tests
{
    /// <summary>
    /// Licence files cannot be read without key material, so these tests feed the merger the
    /// activation states and licence documents the way LicFileLoader.Load does.
    /// </summary>
    public class SupportedFeatureServiceTests
    {
        private static SupportedFeatureService Service => SupportedFeatureService.Instance;

        internal static XmlDocument Licence(params (string name, string type, string value)[] features)
        {
            var dom = new XmlDocument();
            // Values are placed between single quotes in the XML text, so a value must not itself
            // contain one.
            dom.LoadXml("<Package>" + string.Concat(features.Select(f =>
                $"<Feature name='{f.name}' type='{f.type}' value='{f.value}'/>")) + "</Package>");
            return dom;
        }

        internal static void Load(ActivationInfo[] infos, params (XmlDocument dom, long count)[] licences)
        {
            var merger = new LicenseFileMerger();
            // The accessor is handed over before MergeAndPropagate, which needs it; EmptyCaches
            // also clears the duplication checker.
            Service.passAccessorTo(merger);
            merger.EmptyCaches();
            // Every info goes under the single bundle path "bundle", which the replacement test
            // asserts as the only key.
            merger.MemorizeActivationStates("bundle", infos);
            foreach (var licence in licences)
                merger.Execute(licence.dom, licence.count);
            merger.MergeAndPropagate();
        }

        private static ActivationInfo Info(string id, LicenseType type, State state = State.KeyMatching,
            long expiry = 0, long count = 1)
        {
            // The same expiry is passed to both date parameters. The status tests show that an
            // expiry of 0 is reported as no end date.
            return new ActivationInfo(type, "name " + id, state, expiry, expiry, id, "path " + id, count);
        }

        private static string[] Ids(System.Collections.ArrayList statuses)
        {
            return statuses.Cast<LicenseStatus>().Select(s => s.ID).ToArray();
        }

        [Fact]
        public void FeaturesOfAllKindsAreMergedOverLicencesWithTheirCounts()
        {
            // Traced: Print is true or false, giving true; Export is only ever false; Seats is 2*3
            // + 5*1 = 11; Core 1.10 beats 1.2; Edition keeps the last value, Pro. The five
            // distinct names give five features.
            Load(new ActivationInfo[0],
                (Licence(("Print", "bool", "true"), ("Seats", "quantity", "2"), ("Core", "version", "1.2"),
                    ("Edition", "string", "Standard")), 3),
                (Licence(("Print", "bool", "false"), ("Export", "bool", "false"), ("Seats", "quantity", "5"),
                    ("Core", "version", "1.10"), ("Edition", "string", "Pro")), 1));

            Assert.True(Service.IsFeatureLicensed("Print"));
            Assert.False(Service.IsFeatureLicensed("Export"));
            Assert.Equal(11, Service.GetLicensedQuantityForFeature("Seats"));
            Assert.Equal(new Version(1, 10), Service.GetLicensedVersionStampForFeature("Core"));
            Assert.Equal("Pro", Service.GetLicensedStringForFeature("Edition"));
            Assert.Equal(5, Service.GetLicensedFeatures().Count);
        }

        [Fact]
        public void ASecondLoadReplacesTheFirst()
        {
            Load(new[] { Info("A", LicenseType.Base) }, (Licence(("Print", "bool", "true")), 1));

            // The second Load clears the service's settings, so Print from the first load is gone
            // and only B is listed.
            Load(new[] { Info("B", LicenseType.Base) }, (Licence(("Seats", "quantity", "4")), 1));

            Assert.False(Service.IsFeatureLicensed("Print"));
            Assert.Equal(4, Service.GetLicensedQuantityForFeature("Seats"));
            Assert.Equal(new[] { "B" }, Ids(Service.GetLicenseStatus()));
            Assert.Equal(new[] { "bundle" }, Service.BundlePath2ActivationInfos.Keys);
        }

        [Fact]
        public void LicenseStatusReportsAKeyWithoutEndDateAsNeverEnding()
        {
            Load(new[] { Info("A", LicenseType.Base), Info("B", LicenseType.Demo, State.KeyMismatch, 42) });

            var statuses = Service.GetLicenseStatus().Cast<LicenseStatus>().ToArray();

            // With expiry 0, the unfiltered GetLicenseStatus reports DateTime.MaxValue, while
            // GetLicenseStatus(0) reports DateConverter.DateLimit for the same licence. A matching
            // key gives licStatus 0; a mismatch gives the numeric value of KeyMismatch.
            Assert.Equal(DateTime.MaxValue, statuses[0].expiryDate);
            Assert.Equal(0, statuses[0].licStatus);
            Assert.Equal(DateConverter.Convert(42), statuses[1].expiryDate);
            Assert.Equal((long)State.KeyMismatch, statuses[1].licStatus);
            Assert.Equal(DateConverter.DateLimit, ((LicenseStatus)Service.GetLicenseStatus(0)[0]).expiryDate);
        }

        [Fact]
        public void LicenseStatusFiltersSelectTheLicenceKinds()
        {
            Load(new[]
            {
                Info("base", LicenseType.Base), Info("fixed", LicenseType.RentalFixed, count: 3),
                Info("rental", LicenseType.Rental), Info("demo", LicenseType.Demo, expiry: -7)
            });

            // Filter 2 selects fixed, rental and demo, filter 1 selects base and demo, and 0
            // returns all four. GetLicenseStatus2 selects exactly one kind for each value from 1
            // to 4 and nothing for 5.
            Assert.Equal(new[] { "fixed", "rental", "demo" }, Ids(Service.GetLicenseStatus(2)));
            Assert.Equal(new[] { "base", "demo" }, Ids(Service.GetLicenseStatus(1)));
            Assert.Equal(4, Service.GetLicenseStatus(0).Count);
            Assert.Equal(new[] { "base" }, Ids(Service.GetLicenseStatus2(1)));
            Assert.Equal(new[] { "fixed" }, Ids(Service.GetLicenseStatus2(2)));
            Assert.Equal(new[] { "rental" }, Ids(Service.GetLicenseStatus2(3)));
            Assert.Equal(new[] { "demo" }, Ids(Service.GetLicenseStatus2(4)));
            Assert.Empty(Service.GetLicenseStatus2(5));
            // The count of 3 given to the fixed licence is reported as Count, and the demo's
            // expiry of -7 comes out as licStatus 7.
            Assert.Equal(3, ((LicenseStatus)Service.GetLicenseStatus2(2)[0]).Count);
            Assert.Equal(7, ((LicenseStatus)Service.GetLicenseStatus2(4)[0]).licStatus);
        }

        [Fact]
        public void OnlyABaseLicenceWithAMatchingKeyAndNoPastEndDateIsActive()
        {
            Load(new[] { Info("A", LicenseType.Base) });
            Assert.True(Service.IsAnyBasePackageActive());

            // With an expiry offset of 1 the base licence no longer counts as active, and the demo
            // does not stand in for it.
            Load(new[] { Info("A", LicenseType.Base, expiry: 1), Info("B", LicenseType.Demo) });
            Assert.False(Service.IsAnyBasePackageActive());

            // A missing key makes a base licence inactive even without an end date.
            Load(new[] { Info("A", LicenseType.Base, State.KeyMissing) });
            Assert.False(Service.IsAnyBasePackageActive());
        }

        [Fact]
        public void AfterAReloadTheSameBundleIsNoIrregularDuplicate()
        {
            using (var dir = new TempDir())
            {
                var checker = DuplicationChecker.Instance;
                // The first call records the pair; the second confirms it is now treated as a
                // duplicate.
                checker.IsIrregularDuplicate(LicenseType.Enabled, "1#A", 12);
                Assert.True(checker.IsIrregularDuplicate(LicenseType.Enabled, "1#A", 12));

                // Reloading, even from an empty folder, clears the checker's cache, so the same
                // pair counts as first seen again.
                LicFileLoader.Instance.Load(dir.Path);

                Assert.False(checker.IsIrregularDuplicate(LicenseType.Enabled, "1#A", 12));
            }
        }
    }
}
