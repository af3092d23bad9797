namespace Ixdalin.Licensing.Server
{
    /// <summary>
    /// Provides the token that fingerprints this computer.
    /// </summary>
    public interface ITokenProvider
    {
        byte[] GetToken();
    }
}
