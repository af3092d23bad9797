/*
 * Round-trip tests for the bundle files. A BundleInfo stored with a count per licence ID reads
 * back with the same cardinalities, and Activation returns the raw bytes of the activation file in
 * its folder.
 */
using System.Collections.Generic;
using System.IO;
using Ixdalin.Licensing.LicenseBundleInfo;
using Ixdalin.Licensing.Server;
using Xunit;

namespace Ixdalin.Licensing.Tests
{
    public class BundleFileTests
    {
        [Fact]
        public void BundleInfoWithAnApplicationTagThatIsNoXmlNameReadsBack()
        {
            using (var dir = new TempDir())
            {
                // The tag is given to both the store and the read; the test name says it is not an
                // XML name, and it still reads back.
                new BundleInfo(new Dictionary<string, long> { { "A", 2 }, { "B", 1 } }) { ApplicationTag = "5000_12345678" }
                    .Store(dir.Path);

                var info = new BundleInfo(Path.Combine(dir.Path, BundleInfo.BUNDLEINFO_FILENAME), "5000_12345678");

                Assert.Equal(2, info.GetCardinality("A"));
                Assert.Equal(1, info.GetCardinality("B"));
                // An ID that is not in the bundle reports -1, not 0.
                Assert.Equal(-1, info.GetCardinality("C"));
            }
        }

        [Fact]
        public void ActivationReadsTheActivationFileBesideTheBundleInfo()
        {
            using (var dir = new TempDir())
            {
                new BundleInfo(new Dictionary<string, long> { { "A", 1 } }) { ApplicationTag = "Tag" }.Store(dir.Path);
                File.WriteAllBytes(Path.Combine(dir.Path, "license.activation.info"), new byte[] { 7, 8, 9 });

                Assert.Equal(new byte[] { 7, 8, 9 }, new Activation(dir.Path).Bytes);
            }
        }
    }
}
