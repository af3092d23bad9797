using System;
using System.Linq;
using Ixdalin.Licensing.FeatureSupportInterface;
using System.IO;

namespace Ixdalin.Licensing.Server
{
    /// <summary>
    /// Provides functionality to import a new license.
    /// </summary>
    public class ImportFeatureManager : MarshalByRefObject, IImportFeatureManager
    {
        /// <summary>
        /// singleton instance
        /// </summary>
        private static readonly ImportFeatureManager instance = new ImportFeatureManager();

        /// <summary>
        /// Must be set before Import or Clone; a null or empty value makes Import throw instead of
        /// writing a licence.
        /// </summary>
        public string LicenseSource { get; set; }

        /// <summary>
        /// singleton.
        /// </summary>
        public static ImportFeatureManager Instance
        {
            get
            {
                return instance;
            }
        }

        private ImportFeatureManager()
        {
        }

        /// <summary>
        /// In case of locally hosted accessors, the lifetime service 
        /// disconnects the remoting object immediatelly.
        /// The object accessor lost even between to method calls.
        /// Returning null here fixes this disconnect problem.
        /// </summary>
        /// <returns></returns>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        /// <summary>
        /// Clones the inactive license from the given location.
        /// </summary>
        /// <param name="clonelingLocation">license file directory</param> 
        public void Clone(string clonelingLocation)
        {
            // The licence file is looked up under the same fixed file name that Import writes to
            // in the cache folder.
            string imFileSource = Path.Combine(clonelingLocation, LicFileLoader.licFileName);

            FileStream fs = null;
            byte[] input = null;
            try
            {
                fs = new FileStream(imFileSource, FileMode.Open, FileAccess.Read);
                if (fs != null)
                {
                    // The whole file is read in one call, so its length must fit in an int.
                    input = new byte[fs.Length];
                    // The count returned by Read is not checked, so a short read leaves trailing
                    // zero bytes in the data passed on.
                    fs.Read(input, 0, (int)fs.Length);
                    this.Import(input);
                }
            }
            finally
            {
                // The stream is closed even when Import throws, so the source file is not left
                // locked.
                if (fs != null) fs.Dispose();
            }
        }

        /// <summary>
        /// Imports binary license data.
        /// </summary>
        /// <param name="license">license bytes></param>
        public void Import(byte[] license)
        {
            if (String.IsNullOrEmpty(LicenseSource))
            {
                throw new Exception("Couldn't store new license.");
            }

            LicFileLoader lic = LicFileLoader.Instance;

            // The source folder lies under the base path that Load reads. A null path means it
            // already exists; the import then fails without writing or reloading.
            string path = FileSystemHelper.CreateLicDir(Path.Combine(lic.GetBasePath(), LicenseSource), false);
            if (path == null)
            {
                throw new Exception("Couldn't store new license.");
            }
            path = Path.Combine(path, LicFileLoader.licFileName);

            FileSystemHelper.WriteOutputFile(path, license);

            // Reloads only after the new file is written, so the loader picks up the imported
            // licence.
            lic.Load();
        }
    }
}
