namespace Ixdalin.Licensing.Server
{
    /// <summary>
    /// The activation key stored with a licence bundle.
    /// </summary>
    public interface IActivation
    {
        /// <summary>
        /// The key's bytes, or null when the bundle holds no activation file.
        /// </summary>
        byte[] Bytes { get; }
    }
}
