// Stand-in for the library's hidden string table. The real table holds encoded strings that
// are not decoded here, so every lookup throws NotSupportedException naming the id.
using System;

namespace Ixdalin.Licensing.Server
{
    internal static class StringTable
    {
        internal static string Get(int id)
        {
            throw new NotSupportedException("Hidden string " + id + " is not decoded.");
        }
    }
}
