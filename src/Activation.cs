using System;
using System.IO;

namespace Ixdalin.Licensing.Server
{
    /// <summary>
    /// Represents the activation file.
    /// </summary>
    public class Activation: IActivation
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Activation"/> class.
        /// </summary>
        /// <param name="path">The path.</param>
        public Activation(String path)
        {
            // Starts dirty so the first read of Bytes loads from disk.
            dirty = true;
            activationDir = path;
        }

        readonly String activationDir;

        /// <summary>
        /// Invalidates this instance.
        /// </summary>
        internal void Invalidate()
        {
            dirty = true;
        }

        /// <summary>
        /// Gets the bytes.
        /// </summary>
        /// <value>The bytes.</value>
        public byte[] Bytes
        {
            get
            {
                if (dirty)
                {
                    // Loaded lazily and cached until Invalidate is called; later file changes are
                    // not seen before that.
                    activation = LoadBytes();
                    dirty = false;
                }

                return activation;
            }
        }

        private byte[] LoadBytes()
        {
            byte[] bytes = null;
            // Only the activation file is read; the folder also holds the bundle info file.
            String[] activationFiles = 
                Directory.GetFiles(activationDir, LicFileLoader.actiFileName);

            if (activationFiles != null && activationFiles.Length > 0 && activationFiles[0] != null)
            {
                using (FileStream stream = new FileStream(activationFiles[0], FileMode.Open, FileAccess.Read))
                {
                    stream.Position = 0;
                    bytes = new byte[stream.Length];
                    stream.Read(bytes, 0, bytes.Length);
                }
            }

            // Null when the folder holds no activation file.
            return bytes;
        }

        byte[] activation;
        bool dirty;
    }

}
