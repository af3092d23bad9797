/*
 * Checks DSA signatures on XML elements. It rebuilds DSA key parameters from public static fields,
 * serializes the element as UTF-8, hashes it with SHA-1 and verifies the signature against that
 * hash. CreateDsaParams supplies the parameters and ConvertSig turns a Base64 signature into bytes
 * for KeyMatches.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using Ixdalin.Licensing.Server;

namespace Ixdalin.Licensing.Server {
    public class Sigma {
        public static byte[] dsaG;
        public static byte[] dsaJ;
        public static byte[] dsaP;
        public static byte[] dsaQ;
        public static byte[] dsaX;
        public static byte[] dsaY;
        public static int dsaCounter;
        public static byte[] dsaSeed;
        public DSAParameters CreateDsaParams(bool includePrivateKey) {
            System.Security.Cryptography.DSAParameters parameters;
            parameters = default(System.Security.Cryptography.DSAParameters);
            parameters.G = dsaG;
            parameters.J = dsaJ;
            parameters.P = dsaP;
            parameters.Q = dsaQ;
            parameters.Seed = dsaSeed;
            parameters.Y = dsaY;
            parameters.Counter = dsaCounter;
            // Only signing needs X; passing false yields public-only parameters, which are enough
            // for verification.
            if (includePrivateKey) {
                parameters.X = dsaX;
            }
            return parameters;
        }
        internal byte[] ConvertSig(string base64String) {
            // Throws FormatException when the input is not valid Base64.
            return (System.Convert.FromBase64String(base64String));
        }
        internal bool KeyMatches(XmlElement pckgeOrUpgrade, byte[] sig, DSAParameters dsaParams) {
            System.IO.MemoryStream stream;
            stream = new System.IO.MemoryStream();
            System.Xml.XmlTextWriter xmlTW;
            xmlTW = new System.Xml.XmlTextWriter(stream, System.Text.Encoding.UTF8);
            // The first serialization only measures the length, so the second pass can write into
            // an array of exactly that size.
            pckgeOrUpgrade.WriteTo(xmlTW);
            xmlTW.Flush();
            long length;
            length = xmlTW.BaseStream.Length;
            byte[] buffer;
            buffer = new byte[length];
            stream.Close();
            // A MemoryStream over a fixed array cannot grow, so buffer receives the serialized
            // bytes directly through this wrapper.
            stream = new System.IO.MemoryStream(buffer);
            xmlTW = new System.Xml.XmlTextWriter(stream, System.Text.Encoding.UTF8);
            pckgeOrUpgrade.WriteTo(xmlTW);
            xmlTW.Flush();
            stream.Read(buffer, 0, (int)stream.Length);
            SHA1 hash;
            hash = ((System.Security.Cryptography.SHA1)(SHA1.Create()));
            byte[] computedHash;
            // The hash covers these exact serialized bytes. Any difference in whitespace,
            // attribute order or encoding from what was signed makes verification fail.
            computedHash = (hash.ComputeHash(buffer));
            DSACryptoServiceProvider deformatter;
            deformatter = new System.Security.Cryptography.DSACryptoServiceProvider();
            deformatter.ImportParameters(dsaParams);
            DSASignatureDeformatter signatureDeformatter;
            signatureDeformatter = new System.Security.Cryptography.DSASignatureDeformatter(deformatter);
            bool retval;
            // Returns false on a mismatch; the DSA signature is checked against the 20-byte SHA-1
            // hash.
            retval = signatureDeformatter.VerifySignature(computedHash, sig);
            return retval;
        }
        public Sigma() {
        }
    }
}
