/*
 * Builds a 16-byte machine token by reading one named property from all WMI instances of a primary
 * class. If that gives no value or a rejected first value, it tries a fallback class, and then the
 * property of one specific management object. The collected values are sorted, joined and hashed
 * with MD5. Class and property names are stored as byte arrays of indexes into a patched character
 * table built from a string-table entry. One shared instance is exposed through Instance, and the
 * MarshalByRefObject base lets callers in other application domains use it by reference.
 */
namespace Ixdalin.Licensing.Server
{
#region
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using System.Management;
    using System.Security.Cryptography;
    using System.Text;
#endregion

    public sealed class TokenProvider : MarshalByRefObject, ITokenProvider
    {
        /// <summary>
        /// Each byte is an index into the table built by DecodeName, so a byte beyond that table's
        /// length makes decoding throw.
        /// </summary>
        private static byte[] encodedAuxiliaryName;

        private static byte[] encodedPrimaryClass;

        private static byte[] encodedPropertyName;

        private static byte[] encodedFallbackClass;

        internal static string host;

        /// <summary>
        /// Created once when the type initializes; with the constructor private, Instance is the
        /// only way to reach it.
        /// </summary>
        private static TokenProvider instance = new TokenProvider();

        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private TokenProvider()
        {
        }

        public static TokenProvider Instance
        {
            [System.Runtime.CompilerServices.MethodImpl(
                System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get
            {
                return instance;
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private bool IsValidToken(string pToken)
        {
            // The prefix list is rebuilt on every call.
            List<string> invalidPrefixes
                = new List<string>
                    {
                        StringTable.Get(26460),
                        StringTable.Get(26478),
                        StringTable.Get(26490),
                        StringTable.Get(26536),
                        StringTable.Get(26568)
                    };

            if( string.IsNullOrEmpty(pToken) )
            {
                return false;
            }

            if( pToken.Trim().Length == 0 )
            {
                return false;
            }

            // This exact comparison is case-sensitive, unlike the prefix test below, which
            // upper-cases the token first.
            if( pToken == StringTable.Get(26592) )
            {
                return false;
            }

            // FirstOrDefault yields null when no prefix matches, so an empty match means the token
            // is accepted.
            string match
                = invalidPrefixes
                      .Where(o => pToken.ToUpperInvariant().StartsWith(o))
                      .Select(o => o)
                      .FirstOrDefault();

            return string.IsNullOrEmpty(match);
        }

        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public byte[] GetToken()
        {
            TokenTracer tokenTracer = new TokenTracer();

            // Only the first value decides whether to fall back; further values from the same
            // query are kept without checking.
            ArrayList values = QueryPropertyValues(new string(DecodeName(encodedPropertyName)),
                                                   new string(DecodeName(encodedPrimaryClass)));

            if( values.Count == 0
                || !IsValidToken(Convert.ToString(values[0])) )
            {
                values = QueryPropertyValues(new string(DecodeName(encodedPropertyName)),
                                             new string(DecodeName(encodedFallbackClass)));

                if( values.Count == 0
                    || !IsValidToken(Convert.ToString(values[0])) )
                {
                    // The fallback list is kept and this value is appended, so an empty list ends
                    // with just this value, while a rejected first value stays in the list and
                    // still feeds the hash.
                    ManagementObject managementObject
                        = new ManagementObject(StringTable.Get(26598));
                    managementObject.Get();
                    values.Add(managementObject[StringTable.Get(26664)]);
                }
            }

            // Dumped before and after sorting so the trace shows both orders.
            tokenTracer.DumpTokenList(values);
            // Sorting makes the hash independent of the order in which WMI returns instances;
            // elements that cannot be compared with each other make Sort throw.
            values.Sort();
            tokenTracer.DumpTokenList(values);

            // Example: values "B","A" sort to "A","B", join to "AB", and its ASCII bytes hash to
            // 16 bytes; non-ASCII characters become '?' before hashing.
            string mToken = JoinTokens(values);
            byte[] tokenBytes = Encoding.ASCII.GetBytes(mToken);
            MD5 md5 = new MD5CryptoServiceProvider();
            byte[] hash = md5.ComputeHash(tokenBytes);
            return hash;
        }

        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private ArrayList QueryPropertyValues(string propertyName, string className)
        {
            // Collects every non-null value whose property name equals propertyName exactly
            // (ordinal, case-sensitive), across all returned instances, so the result may hold
            // zero, one or several values.
            ArrayList result = new ArrayList(1);

            // The query prefix is assembled from characters at fixed positions of this entry, plus
            // a literal '*' and a trailing space before the class name.
            char[] table = StringTable.Get(26704).ToCharArray();
            string queryPrefix = new string(new char[]
                                                {
                                                    table[48], table[11], table[55], table[67], table[39],
                                                    table[35], table[72], '*', table[41], table[30], table[47],
                                                    table[8], table[68], ' '
                                                });

            ObjectQuery query = new ObjectQuery(string.Concat(queryPrefix, className));

            ManagementObjectSearcher searcher = new ManagementObjectSearcher(query);

            foreach( ManagementObject managementObject in searcher.Get() )
            {
                foreach( PropertyData property in managementObject.Properties )
                {
                    if( !property.Name.Equals(propertyName) )
                    {
                        continue;
                    }

                    object value = property.Value;

                    if( value == null )
                    {
                        continue;
                    }

                    result.Add(value);
                }
            }

            return result;
        }

        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private char[] DecodeName(byte[] encoded)
        {
            StringBuilder builder = new StringBuilder();

            // The entry must have at least 79 characters, or the writes below throw; the patched
            // positions always yield these characters, whatever the entry holds there.
            char[] table = StringTable.Get(26704).ToCharArray();
            table[1] = 'W';
            table[3] = '3';
            table[14] = '2';
            table[23] = '_';
            table[29] = 'S';
            table[59] = 'H';
            table[36] = 'w';
            table[78] = 'g';
            table[51] = 'D';
            table[19] = '=';
            table[74] = '\'';

            // Example: encoded bytes {1, 3} produce "W3" through the patched positions.
            for( int i = 0; i < encoded.Length; i++ )
            {
                builder.Append(table[encoded[i]]);
            }

            return builder.ToString().ToCharArray();
        }

        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private string JoinTokens(ArrayList o)
        {
            StringBuilder r = new StringBuilder();

            // The foreach casts each element to string, so a non-string property value throws
            // InvalidCastException.
            foreach( string s in o )
            {
                // No separator is used, so {"AB","C"} and {"A","BC"} both give "ABC" and hash
                // alike.
                r.Append(s);
            }

            return r.ToString();
        }
    }
}
