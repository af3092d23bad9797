// Stand-in for the library's second hidden string table. The real table holds encoded strings
// that are not decoded here, so every lookup throws NotSupportedException naming the id.
using System;

namespace fSxStKlmqHyEdGRUYu
{
    internal static class m4bpguG5abU260W8Ln
    {
        internal static string iAGT7PZUW(int id)
        {
            throw new NotSupportedException("Hidden string " + id + " is not decoded.");
        }
    }
}
