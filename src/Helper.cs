/*
 * Holds two byte arrays that Retransmog reads as RSA key parts.
 */
namespace Ixdalin.Licensing.Server {
    internal class Helper {
        internal byte[] k5;
        internal byte[] k7;
    }
}
