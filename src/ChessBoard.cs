/*
 * Verifies an activation by brute force: for each offset from 0 up to MAX_DATE_OFFSET it hashes
 * typeId, then the offset's decimal text, then tokenList with SHA-1, and stops at the first digest
 * equal to the expected key. CheckActivation treats a found, nonzero offset on a FeatureSupport
 * license as a date. It negates the offset if that date has passed and otherwise records it in
 * CapturedChessmenBox. IsIrregularDuplicate passes its arguments to the DuplicationChecker
 * singleton, and the static one-line helpers each wrap a single framework call.
 */
using System;
using System.Security.Cryptography;
using Ixdalin.Licensing.Utility;

namespace Ixdalin.Licensing.Server
{
    public class ChessBoard
    {
        /// <summary>
        /// Exclusive upper bound of the offset search, set to 32767 by the static constructor;
        /// SearchForActivation returns exactly this value when no offset matches.
        /// </summary>
        internal static readonly int MAX_DATE_OFFSET;

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public ChessBoard()
        {
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static ChessBoard()
        {
            MAX_DATE_OFFSET = (int)Int16.MaxValue;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal long CheckActivation(byte[] key, String typeId, LicenseType licType, byte[] tokenList)
        {
            // The result is 0 to 32766 on a match and 32767 when nothing matched.
            long offset = this.SearchForActivation(key, typeId, tokenList);

            // Only a match above zero on a FeatureSupport license gets the date check; offset 0,
            // the no-match value 32767 and matches for other license types are returned unchanged.
            if (offset < MAX_DATE_OFFSET && offset != 0L && licType == LicenseType.FeatureSupport)
            {
                DateTime date = ChessBoard.ConvertOffsetToDate(offset);
                bool expired = ChessBoard.IsLater(ChessBoard.GetCurrentTime(), date);
                if (expired)
                {
                    // A negative result marks an expired activation: an offset of 500 whose
                    // converted date lies before now comes back as -500.
                    offset *= -1L;
                }
                else
                {
                    // Only unexpired feature-support offsets are added to the shared box.
                    ChessBoard.CapturePiece(offset);
                }
            }

            return offset;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal bool IsIrregularDuplicate(LicenseType licType, String typeId, long offset)
        {
            return ChessBoard.CheckIrregularDuplicate(ChessBoard.GetDuplicationChecker(), licType, typeId, offset);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private long SearchForActivation(byte[] expectedHash, String typeId, byte[] tokenList)
        {
            // One SHA1 instance is reused for every attempt in the loop.
            SHA1 sha = (SHA1)ChessBoard.CreateSha1();
            String key = null;
            byte[] array = null;
            byte[] array2 = null;
            byte[] hashBytes = null;
            bool flag = false;
            long dateOffset = 0L;
            // When no offset matches, the loop computes 32767 hashes before giving up.
            while (dateOffset < ChessBoard.MAX_DATE_OFFSET)
            {
                // Example: typeId "AB" with offset 12 gives the text "AB12"; its encoded bytes are
                // followed by all of tokenList before hashing.
                key = (string)ChessBoard.ConcatStrings(typeId, dateOffset.ToString());
                // Encoding.Default differs between runtimes and platforms, so for a typeId with
                // non-ASCII characters these bytes, and whether they match, depend on it.
                array = (byte[])ChessBoard.GetBytes(ChessBoard.GetDefaultEncoding(), key);
                array2 = new byte[array.Length + tokenList.Length];
                ChessBoard.CopyArray(array, array2, 0);
                ChessBoard.CopyArray(tokenList, array2, array.Length);

                hashBytes = (byte[])ChessBoard.ComputeHash(sha, array2);
                flag = this.AreEqual(hashBytes, expectedHash);
                if (flag)
                {
                    // Breaking leaves dateOffset at the matching value, so the lowest matching
                    // offset wins.
                    break;
                }

                dateOffset += 1L;
            }

            return dateOffset;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private bool AreEqual(byte[] first, byte[] second)
        {
            // A null or different-length digest never matches; this includes a null expected key.
            if (first == null || second == null || first.Length != second.Length)
            {
                return false;
            }

            bool result = true;
            for (int num = 0; num < first.Length; num++)
            {
                // Every byte is compared without stopping at the first difference, so the loop's
                // work depends only on the length.
                result &= (first[num] == second[num]);
            }

            return result;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static DateTime ConvertOffsetToDate(long date) => DateConverter.Convert(date);
        /// <summary>
        /// Local time, so expiry is judged against the machine's local clock.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static DateTime GetCurrentTime() => DateTime.Now;
        /// <summary>
        /// Strictly later: in CheckActivation, a date equal to the current time does not count as
        /// expired.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static bool IsLater(DateTime first, DateTime second) => first > second;
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static void CapturePiece(long piece) => CapturedChessmenBox.AddCapturedPiece(piece);
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static object GetDuplicationChecker() => DuplicationChecker.Instance;
        /// <summary>
        /// Casts the checker and typeId back to their concrete types; passing any other type throws
        /// InvalidCastException.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static bool CheckIrregularDuplicate(object checker, LicenseType licType, object typeId, long offset) => ((DuplicationChecker)checker).IsIrregularDuplicate(licType, (string)typeId, offset);
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static object CreateSha1() => SHA1.Create();
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static object ConcatStrings(object first, object second) => string.Concat((string)first, (string)second);
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static object GetDefaultEncoding() => System.Text.Encoding.Default;
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static object GetBytes(object encoding, object text) => ((System.Text.Encoding)encoding).GetBytes((string)text);
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static void CopyArray(object source, object destination, int index) => ((System.Array)source).CopyTo((System.Array)destination, index);
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static object ComputeHash(object algorithm, object data) => ((HashAlgorithm)algorithm).ComputeHash((byte[])data);
    }
}
