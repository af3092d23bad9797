/*
 * Holds message fragments that put a missing directory's path in quotes.
 */
namespace Ixdalin.Licensing.Server
{
    internal static class ExceptionsMessages
    {
        internal const string DIRECTORY_DOESNT_EXIST = "Directory doesn't exist: \"";
        internal const string DEFAULT_DIRECTORY = "\"";
    }
}
