/*
 * Unit tests for small rules: DuplicationChecker's detection of repeated type IDs and offsets, the
 * bundled type-ID string built from count and ID pairs, ChessBoard's result for a key that fits no
 * offset, hex decoding and DateConverter's day arithmetic.
 */
using System.Collections.Generic;
using Ixdalin.Licensing.Server;
using Ixdalin.Licensing.Utility;
using Xunit;

namespace Ixdalin.Licensing.Tests
{
    public class RuleTests
    {
        [Fact]
        public void DuplicationCheckerFlagsARepeatedOffsetExceptForCustomerAndProjectLicences()
        {
            var checker = DuplicationChecker.Instance;
            // The checker is a singleton, so its cache is cleared first; the first time a type ID
            // and offset are seen is never a duplicate.
            checker.ClearCache();

            Assert.False(checker.IsIrregularDuplicate(LicenseType.Enabled, "1#A", 5));
            Assert.True(checker.IsIrregularDuplicate(LicenseType.Enabled, "1#A", 5));
            // Only the same ID with the same offset repeats; a new offset or a new ID counts as
            // first seen. Customer and project types are not flagged even for pairs already seen.
            Assert.False(checker.IsIrregularDuplicate(LicenseType.Enabled, "1#A", 6));
            Assert.False(checker.IsIrregularDuplicate(LicenseType.Enabled, "1#B", 5));
            Assert.False(checker.IsIrregularDuplicate(LicenseType.LT_CUSTOMER, "1#A", 5));
            Assert.False(checker.IsIrregularDuplicate(LicenseType.LT_PROJECT, "1#A", 6));
        }

        [Fact]
        public void BundledTypeIdsStringJoinsCountsAndIdsAndSkipsEmptyEntries()
        {
            var pairs = new List<KeyValuePair<string, long>>
            {
                new KeyValuePair<string, long>("B", 2), new KeyValuePair<string, long>(null, 3),
                new KeyValuePair<string, long>("C", 0), new KeyValuePair<string, long>("A", 1)
            };

            // Entries with a null ID or a count of 0 are dropped; the rest keep their order as
            // count#ID joined by semicolons, so B comes before A.
            Assert.Equal("2#B;1#A", LicenseBundle.BuildBundledTypeIdsString(pairs));
            Assert.Equal("", LicenseBundle.BuildBundledTypeIdsString(new KeyValuePair<string, long>[0]));
        }

        [Fact]
        public void CheckActivationRefusesAKeyThatFitsNoOffset()
        {
            var offset = new ChessBoard().CheckActivation(new byte[20], "1#A", LicenseType.FeatureSupport,
                new byte[16]);

            // MAX_DATE_OFFSET is returned as the no-match result.
            Assert.Equal(ChessBoard.MAX_DATE_OFFSET, offset);
        }

        [Fact]
        public void HexStringToByteArrayDecodesDigitPairs()
        {
            // Upper- and lower-case hex digits decode alike.
            Assert.Equal(new byte[] { 0xAB, 0x12, 0xcd, 0x00 }, "AB12cd00".HexStringToByteArray());
        }

        [Fact]
        public void DateConverterCountsDaysAndGivesTheLimitForNoEndDate()
        {
            Assert.Equal(DateConverter.DateLimit, DateConverter.Convert(0));
            // Convert turns a day offset into a date, so offsets 10 and 3 lie 7 days apart; offset
            // 0 maps to DateLimit.
            Assert.Equal(7, (DateConverter.Convert(10) - DateConverter.Convert(3)).TotalDays);
            Assert.True(DateConverter.Convert(ChessBoard.MAX_DATE_OFFSET - 1) < DateConverter.DateLimit);
        }
    }
}
