using System;

namespace Ixdalin.Licensing.Server
{
    /// <summary>
    /// Thrown when a licence folder cannot be created.
    /// </summary>
    public class LicFilesImportException : Exception
    {
        public enum ExceptionState
        {
            ArgumentIsNullState,
            CanNotCreateDirectoryState
        }

        public LicFilesImportException(ExceptionState state)
            : base(state.ToString())
        {
        }
    }
}
