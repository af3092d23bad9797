using System.Collections;
using System.Diagnostics;

namespace Ixdalin.Licensing.Server
{
    /// <summary>
    /// Writes the values a token is made of to the trace listeners.
    /// </summary>
    internal class TokenTracer
    {
        internal void DumpTokenList(ArrayList values)
        {
            foreach (var value in values)
                Trace.WriteLine(value);
        }
    }
}
