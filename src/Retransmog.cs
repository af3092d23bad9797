/*
 * Decrypts an input stream with Rijndael, using the static rijnKey and rijnVec, and returns the
 * plaintext in a rewound MemoryStream. Those two statics must be set before Execute is called. A
 * second path in Execute builds an RSA provider from rsaKeyXml. That path also calls
 * BuildRsaParameters, which fills an RSAParameters struct from the instance fields and from
 * Helper.
 */
namespace Ixdalin.Licensing.Server {
    public sealed class Retransmog {
        private byte[] rsaQ;
        private byte[] rsaInverseQ;
        private byte[] rsaDP;
        private byte[] rsaP;
        private byte[] rsaModulus;
        private static string textPart1;
        private static string textPart2;
        private static string textPart3;
        private static string textPart4;
        private static string textPart5;
        private static string textPart6;
        private static string textPart7;
        private static string rsaKeyXml;
        public static byte[] rijnKey;
        public static byte[] rijnVec;
        public System.IO.Stream Execute(System.IO.Stream inStream) {
            System.IO.MemoryStream o = new System.IO.MemoryStream();
            bool rsaEncrypted;
            rsaEncrypted = false;
            System.Security.Cryptography.Rijndael rijndael;
            rijndael = System.Security.Cryptography.Rijndael.Create();
            System.Security.Cryptography.ICryptoTransform bn;
            // Rijndael.Create defaults to CBC mode with PKCS7 padding, so the input must have been
            // encrypted with the same key, IV and mode.
            bn = rijndael.CreateDecryptor(rijnKey, rijnVec);
            System.Security.Cryptography.CryptoStream bo;
            bo = new System.Security.Cryptography.CryptoStream(o, bn, System.Security.Cryptography.CryptoStreamMode.Write);
            byte[] bp;
            // The buffer is sized from inStream.Length, so the stream must support Length. The
            // input is then read from its current position in a single Read call.
            bp = new byte[inStream.Length];
            inStream.Read(bp, 0, bp.Length);
            bo.Write(bp, 0, bp.Length);
            // FlushFinalBlock decrypts the last block and removes its padding; without it the tail
            // of the plaintext would never reach o.
            bo.FlushFinalBlock();
            // Rewinds so the caller reads the plaintext from the start. The CryptoStream is left
            // open, because disposing it would also close o.
            o.Position = 0;
            if (rsaEncrypted) {
                System.Security.Cryptography.RSACryptoServiceProvider rsa;
                rsa = new System.Security.Cryptography.RSACryptoServiceProvider();
                System.Security.Cryptography.RSAParameters rsaParameters;
                rsaParameters = default(System.Security.Cryptography.RSAParameters);
                BuildRsaParameters(ref rsaParameters);
                rsa.FromXmlString(rsaKeyXml);
                System.Text.UnicodeEncoding encoding;
                encoding = new System.Text.UnicodeEncoding();
                byte[] bv;
                bv = new byte[inStream.Length];
                inStream.Read(bv, 0, (int)inStream.Length);
                char[] bw;
                bw = new char[bv.Length];
                // Each byte is widened to one char, and UnicodeEncoding then writes two bytes per
                // char, so an input byte 0x41 becomes 0x41 0x00 in the data passed to Decrypt.
                for (int cc = 0; cc < bw.Length; cc++) {
                    bw[cc] = (char)bv[cc];
                }
                string bx;
                bx = new string(bw);
                byte[] by;
                by = encoding.GetBytes(bx);
                byte[] bz;
                // Passing false selects PKCS#1 v1.5 padding rather than OAEP.
                bz = rsa.Decrypt(by, false);
                o.Write(bz, 0, bz.Length);
            }
            return o;
        }
        private System.Security.Cryptography.RSAParameters BuildRsaParameters(ref System.Security.Cryptography.RSAParameters parameters) {
            parameters.P = rsaP;
            parameters.Q = rsaQ;
            parameters.DP = rsaDP;
            // DQ and Exponent come from fresh Helper instances, so they hold whatever k5 and k7
            // contain on a new Helper.
            parameters.DQ = new Helper().k5;
            parameters.InverseQ = rsaInverseQ;
            parameters.Modulus = rsaModulus;
            parameters.Exponent = new Helper().k7;
            System.Security.Cryptography.RSAParameters result;
            // RSAParameters is a struct, so result is a copy that keeps the unmapped rsaInverseQ.
            // Only the ref parameter receives the mapped bytes below.
            result = parameters;
            byte[] mapped;
            mapped = new byte[rsaInverseQ.Length];
            for (int i = 0; i < mapped.Length; i++) {
                // Each byte value indexes ByteMap.Table, so Table must be a byte array long enough
                // for the largest byte present; for example, a byte of 3 becomes Table[3].
                mapped[i] = ((byte[])ByteMap.Table)[(int)rsaInverseQ[i]];
            }
            parameters.InverseQ = mapped;
            return result;
        }
        private class ByteMap {
            internal static object Table;
        }
    }
}
