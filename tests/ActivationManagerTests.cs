/*
 * Tests ActivationManager against temporary repositories. They cover which folders count as
 * available licences, which settings each operation needs and its exact exception messages, and
 * that refused or stopped activations leave the repository untouched. They also check how
 * deactivation rewrites a bundle and how a bundle whose licence cannot be read is reported. Each
 * test configures the shared singleton through Manager.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Ixdalin.Licensing.LicenseBundleInfo;
using Ixdalin.Licensing.LicenseBundleProperties;
using Ixdalin.Licensing.Server;
using Xunit;

namespace Ixdalin.Licensing.Tests
{
    public class ActivationManagerTests
    {
        private const string Tag = "5000_12345678";

        /// <summary>
        /// ActivationManager.Instance is shared by every test, so all three settings are set here
        /// each time rather than inherited from a previous test.
        /// </summary>
        private static ActivationManager Manager(string repository, string source = "PID", string tag = Tag)
        {
            var manager = ActivationManager.Instance;
            manager.RepositoryPath = repository;
            manager.LicenseSource = source;
            manager.ApplicationTag = tag;
            return manager;
        }

        private static ActivationInfos Info(string id, LicenseType type, string location)
        {
            return new ActivationInfos { ID = id, Factor = 1, Type = type, Location = location };
        }

        [Fact]
        public void AvailableLicensesListsEachLicenceFolderOfTheSource()
        {
            using (var dir = new TempDir())
            {
                // Only folders under the configured source, PID, are listed, so the licence under
                // Other must not appear. The file contents cannot be read as licences, so every
                // entry is expected to be ltUNDEF.
                dir.Write(Path.Combine("PID", "A", "license.lfd"), "unreadable");
                dir.Write(Path.Combine("PID", "B", "license.lfd"), "unreadable");
                dir.Write(Path.Combine("Other", "C", "license.lfd"), "unreadable");

                var licenses = Manager(dir.Path).AvailableLicenses;

                Assert.Equal(2, licenses.Count);
                Assert.All(licenses, l => Assert.Equal(LicenseType.ltUNDEF, l.licenseType));
                // A null source makes the same property throw instead of returning an empty list.
                var ex = Assert.Throws<Exception>(() => Manager(dir.Path, source: null).AvailableLicenses);
                Assert.Equal("licenseSourceNotSet", ex.Message);
            }
        }

        /// <summary>
        /// Each row leaves one setting null or empty. A null tag is reported with the "is empty"
        /// message, and an empty source gives the same message as a null one.
        /// </summary>
        [Theory]
        [InlineData(null, "PID", Tag, "repositoryPathNotSet")]
        [InlineData("repo", "", Tag, "licenseSourceNotSet")]
        [InlineData("repo", "PID", null, "applicationTag is empty, Activation failed!")]
        public void ActivateNeedsItsSettings(string repository, string source, string tag, string message)
        {
            var ex = Assert.Throws<Exception>(
                () => Manager(repository, source, tag).Activate(new byte[20], new List<ActivationInfos>()));

            Assert.Equal(message, ex.Message);
        }

        [Fact]
        public void ActivateRefusesAListWithoutBaseOrInternalLicenceAndLeavesTheRepository()
        {
            using (var dir = new TempDir())
            {
                // Write returns the file path, so its directory is the licence folder passed as
                // Location.
                var location = Path.GetDirectoryName(dir.Write(Path.Combine("PID", "A", "license.lfd"), "x"));
                // The snapshot is compared at the end to show that the refused calls wrote
                // nothing.
                var before = dir.Snapshot();
                var manager = Manager(dir.Path);

                // A grouped key decodes as the same key without dashes and reaches the check.
                var empty = Assert.Throws<Exception>(() => manager.Activate("AB12-CD34", new List<ActivationInfos>()));
                // A list holding only an ltDLT licence is refused with the same message as an
                // empty list, so that type alone does not satisfy the check.
                var dltOnly = Assert.Throws<Exception>(() => manager.Activate(new byte[20],
                    new List<ActivationInfos> { Info("A", LicenseType.ltDLT, location) }));

                Assert.Equal("avLicenseNotPresent", empty.Message);
                Assert.Equal("avLicenseNotPresent", dltOnly.Message);
                Assert.Equal(before, dir.Snapshot());
            }
        }

        [Fact]
        public void ActivateOfABaseLicenceStopsAtTheFingerprintAndLeavesTheRepository()
        {
            using (var dir = new TempDir())
            {
                var location = Path.GetDirectoryName(dir.Write(Path.Combine("PID", "A", "license.lfd"), "x"));
                var before = dir.Snapshot();

                // An ltSPC licence gets past the licence check, and the NotSupportedException
                // shows the call stops at the fingerprint step before anything is written.
                Assert.Throws<NotSupportedException>(() => Manager(dir.Path).Activate(new byte[20],
                    new List<ActivationInfos> { Info("A", LicenseType.ltSPC, location) }));

                Assert.Equal(before, dir.Snapshot());
            }
        }

        [Fact]
        public void DeactivateRemovesTheLicenceFromItsBundleAndSkipsOtherFolders()
        {
            using (var dir = new TempDir())
            {
                // The GUID-named folder and the PID folder receive identical licences and bundle
                // info, so only the folder choice can explain why one is changed and the other is
                // not.
                var bundle = Path.Combine(dir.Path, Guid.NewGuid().ToString());
                var notABundle = Path.Combine(dir.Path, "PID");
                foreach (var folder in new[] { bundle, notABundle })
                {
                    dir.Write(Path.Combine(folder, "A", "license.lfd"), "unreadable");
                    dir.Write(Path.Combine(folder, "B", "license.lfd"), "unreadable");
                    // B gets a count of 3 so the rewritten bundle info can be shown to keep B's
                    // count while dropping A.
                    new BundleInfo(new Dictionary<string, long> { { "A", 1 }, { "B", 3 } }) { ApplicationTag = Tag }
                        .Store(folder);
                }

                Manager(dir.Path).DeactivateLicense("A");

                var info = new BundleInfo(Path.Combine(bundle, BundleInfo.BUNDLEINFO_FILENAME), Tag);
                Assert.False(Directory.Exists(Path.Combine(bundle, "A")));
                Assert.True(Directory.Exists(Path.Combine(bundle, "B")));
                Assert.Equal(new[] { new KeyValuePair<string, long>("B", 3) }, info.GetBundleInfoList());
                Assert.True(Directory.Exists(Path.Combine(notABundle, "A")));
                // Deactivation checks its settings too, and an empty source gives the same message
                // as a null one.
                Assert.Equal("repositoryPathNotSet",
                    Assert.Throws<Exception>(() => Manager(null).DeactivateLicense("A")).Message);
                Assert.Equal("licenseSourceNotSet",
                    Assert.Throws<Exception>(() => Manager(dir.Path, "").DeactivateLicense("A")).Message);
            }
        }

        [Theory]
        [InlineData(null, "PID", Tag, "Please initialize the SupportedFeatureService instance's Repository, LicenseSource or ApplicationTag settings first.")]
        [InlineData("repo", null, Tag, "Either initialize Repository or LicenseSource field instead of both.")]
        [InlineData("repo", "PID", "", "Either initialize Repository or LicenseSource or ApplicationTag.")]
        public void LoadingLicencesNeedsTheSettings(string repository, string source, string tag, string message)
        {
            var ex = Assert.Throws<Exception>(() => Manager(repository, source, tag).PendingValidateActivatedLicenses);

            Assert.Equal(message, ex.Message);
        }

        [Fact]
        public void ABundleWhoseLicenceCannotBeReadYieldsNoStatusAndNoFeature()
        {
            using (var dir = new TempDir())
            {
                var bundle = Path.Combine(dir.Path, Guid.NewGuid().ToString());
                dir.Write(Path.Combine(bundle, "A", "license.lfd"), "unreadable");
                // An activation file is placed beside the bundle info so the bundle is complete
                // apart from its unreadable licence.
                dir.Write(Path.Combine(bundle, "license.activation.info"), "key");
                new BundleInfo(new Dictionary<string, long> { { "A", 1 } }) { ApplicationTag = Tag }
                    .Store(bundle);
                // A feature is loaded beforehand, so the empty feature list shows that this load
                // cleared what an earlier load had set.
                SupportedFeatureServiceTests.Load(new ActivationInfo[0],
                    (SupportedFeatureServiceTests.Licence(("Old", "bool", "true")), 1));

                var licenses = Manager(dir.Path).PendingValidateActivatedLicenses;

                Assert.Empty(licenses);
                Assert.Empty(SupportedFeatureService.Instance.GetLicensedFeatures());
                // A reload reads each licence file again instead of keeping its first definition.
                var licence = Path.Combine(bundle, "A", "license.lfd");
                // The cache is keyed by the full path of the licence file, and NotSame compares
                // the entries from the two loads.
                var first = BundleFactory.FullPathLicFiles2ValidityCache[licence];
                Assert.NotNull(first);
                Assert.Empty(Manager(dir.Path).PendingValidateActivatedLicenses);
                Assert.NotSame(first, BundleFactory.FullPathLicFiles2ValidityCache[licence]);
            }
        }
    }
}
