/*
 * Tests ImportFeatureManager, which writes licence bytes as license.lfd into the configured source
 * folder and then makes LicFileLoader reload. The cases are an absolute source path, a bare name
 * resolved under the loader's base path, refusal when the folder already exists or no source is
 * set, and Clone, which imports the license.lfd found in another folder.
 */
using System;
using System.IO;
using Ixdalin.Licensing.Server;
using Xunit;

namespace Ixdalin.Licensing.Tests
{
    public class ImportFeatureManagerTests
    {
        private static readonly byte[] LicenceBytes = { 1, 2, 3, 250 };

        [Fact]
        public void ImportWritesTheLicenceIntoTheSourceFolderAndReloads()
        {
            using (var dir = new TempDir())
            {
                var source = Path.Combine(dir.Path, "PID");
                // Captured before the import, so NotSame can show that the import replaced the
                // loaded list by reloading.
                var loadedBefore = LicFileLoader.Instance.ActivatedLicenses;
                ImportFeatureManager.Instance.LicenseSource = source;

                ImportFeatureManager.Instance.Import(LicenceBytes);

                Assert.Equal(LicenceBytes, File.ReadAllBytes(Path.Combine(source, "license.lfd")));
                Assert.NotNull(LicFileLoader.Instance.ActivatedLicenses);
                Assert.NotSame(loadedBefore, LicFileLoader.Instance.ActivatedLicenses);
            }

            // A source given as a name lies under the base path that the reload reads.
            var name = Guid.NewGuid().ToString("N");
            var imported = Path.Combine(LicFileLoader.Instance.GetBasePath(), name);
            ImportFeatureManager.Instance.LicenseSource = name;
            try
            {
                ImportFeatureManager.Instance.Import(LicenceBytes);
                Assert.Equal(LicenceBytes, File.ReadAllBytes(Path.Combine(imported, "license.lfd")));
            }
            finally
            {
                if (Directory.Exists(imported)) Directory.Delete(imported, true);
            }
        }

        [Fact]
        public void ImportIntoAnExistingSourceFolderFailsAndLeavesItAlone()
        {
            using (var dir = new TempDir())
            {
                // The temporary folder already exists, so storing there fails and the test expects
                // nothing to be written inside it.
                ImportFeatureManager.Instance.LicenseSource = dir.Path;

                var ex = Assert.Throws<Exception>(() => ImportFeatureManager.Instance.Import(LicenceBytes));

                Assert.Equal("Couldn't store new license.", ex.Message);
                Assert.Empty(Directory.GetFileSystemEntries(dir.Path));
            }
        }

        [Fact]
        public void ImportWithoutLicenseSourceIsRefused()
        {
            ImportFeatureManager.Instance.LicenseSource = null;

            var ex = Assert.Throws<Exception>(() => ImportFeatureManager.Instance.Import(LicenceBytes));

            Assert.Equal("Couldn't store new license.", ex.Message);
        }

        [Fact]
        public void CloneImportsTheLicenceOfAFolder()
        {
            using (var dir = new TempDir())
            {
                var original = dir.Write(Path.Combine("inactive", "license.lfd"), "licence");
                var source = Path.Combine(dir.Path, "PID");
                ImportFeatureManager.Instance.LicenseSource = source;

                ImportFeatureManager.Instance.Clone(Path.GetDirectoryName(original));

                Assert.Equal("licence", File.ReadAllText(Path.Combine(source, "license.lfd")));
                // No license.lfd lies directly in the temporary root, so Clone fails with
                // FileNotFoundException rather than the store message.
                Assert.Throws<FileNotFoundException>(() => ImportFeatureManager.Instance.Clone(dir.Path));
            }
        }
    }
}
