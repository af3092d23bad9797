/*
 * Builds a LicenseBundle from a directory by choosing one of two shared loaders. If the directory
 * holds a bundle definition file, the file loader reads it and treats every subdirectory as one
 * license directory; otherwise the dummy loader uses a placeholder bundle info and loads a single
 * license definition from the directory itself. Both paths run through BundleLoader.CreateBundle,
 * which fixes the order of steps. Parsed license definitions are shared across all bundles through
 * a static cache keyed by the license file path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Collections;
using Ixdalin.Licensing.LicenseBundleInfo;

namespace Ixdalin.Licensing.Server
{
    internal partial class BundleFactory
    {
        /// <summary>
        /// Both loaders hold no state of their own, are built once by the static constructor and
        /// are shared by every Create call.
        /// </summary>
        private static readonly BundleFactory.DummyBundleLoader dummyLoader;
        private static readonly BundleFactory.FileBundleLoader fileLoader;

        private partial class BundleFactoryException : System.ApplicationException
        //============================================
        {
            internal BundleFactoryException(string message) : base(message)
            {
            }
        } 

        private class DummyBundleLoader : BundleFactory.BundleLoader
  //============================================
        {
            protected override IBundleInfo CreateBundleInfo(string path, string applicationTag)
            //============================================
            {
                return BundleInfo.DummyInfo;
            }

            protected override void AddLicenseDefinitions(LicenseBundle bundle, string path)
            //============================================
            {
                LicenseDefinition defNew = BundleLoader.LoadLicenseDefinition(path);
                bundle.AddLicenseDefinition(defNew);
            }
        } 

        private class FileBundleLoader : BundleFactory.BundleLoader
  //============================================
        {
            protected override IBundleInfo CreateBundleInfo(string path, string applicationTag)
            //============================================
            {
                // Create picks this loader only after the same search found a match, so this check
                // only throws if the file is gone by the time it runs.
                string[] bundleFiles = Directory.GetFiles(path, LicFileLoader.bundleFileName);
                if (bundleFiles == null || bundleFiles.Length == 0)
                {
                    throw new BundleFactory.BundleFactoryException("No bundle definition found");
                }
                // The path is joined from the search pattern, not taken from the match, so it is
                // correct only when the pattern is a literal file name.
                return new BundleInfo(Path.Combine(path, LicFileLoader.bundleFileName), applicationTag);
            }

            protected override void AddLicenseDefinitions(LicenseBundle bundle, string path)
            //============================================
            {
                // Only the first level of subdirectories is read, and each one must hold a license
                // file, or LoadLicenseDefinition throws and the whole bundle fails.
                string[] licenseDirs = Directory.GetDirectories(path);
                if (licenseDirs == null || licenseDirs.Length == 0)
                {
                    throw new BundleFactory.BundleFactoryException("No license directory found");
                }
                foreach (string directory in licenseDirs)
                {
                    LicenseDefinition defNew = BundleLoader.LoadLicenseDefinition(directory);
                    bundle.AddLicenseDefinition(defNew);
                }
            }
        } 

        internal static LicenseBundle Create(string path, string applicationTag)
        //============================================
        {
            // Directory.GetFiles throws for a missing directory, so this fails before any loader
            // runs.
            string[] bundleFiles = Directory.GetFiles(path, LicFileLoader.bundleFileName);
            BundleFactory.BundleLoader loader;
            // Only the presence of a bundle definition file picks the file loader; any other
            // directory, even one holding only a license file, goes to the dummy loader.
            if (bundleFiles != null && bundleFiles.Length != 0)
            {
                loader = BundleFactory.fileLoader;
            }
            else
            {
                loader = BundleFactory.dummyLoader;
            }
            return loader.CreateBundle(path, applicationTag);
        }

        private abstract class BundleLoader
  //============================================
        {
            protected abstract IBundleInfo CreateBundleInfo(string path, string applicationTag);
    
            protected abstract void AddLicenseDefinitions(LicenseBundle bundle, string path);

            public LicenseBundle CreateBundle(string path, string applicationTag)
            //============================================
            {
                // Creating the info first lets a missing bundle file fail before an Activation is
                // made; definitions can only be added after the bundle exists, because
                // AddLicenseDefinitions appends to it.
                IBundleInfo bundleInfo = this.CreateBundleInfo(path, applicationTag);
                IActivation activation = new Activation(path);
                LicenseBundle licenseBundle = new LicenseBundle(activation, new List<LicenseDefinition>(), bundleInfo);
                this.AddLicenseDefinitions(licenseBundle, path);
                return licenseBundle;
            }

            protected static LicenseDefinition LoadLicenseDefinition(string directory)
            //============================================
            {
                string[] licFiles = Directory.GetFiles(directory, LicFileLoader.licFileName);
                // When the pattern matches several files, only the first one is used, both as the
                // cache key and as the source.
                if (licFiles == null || licFiles.Length == 0 || licFiles[0] == null)
                {
                    throw new BundleFactory.BundleFactoryException("Could not locate license file \"license_file.lic\"");
                }
                LicenseDefinition licenseDefinition;
                // A cache hit returns the same LicenseDefinition instance to every bundle built
                // from that file path.
                if (BundleFactory.FullPathLicFiles2ValidityCache.ContainsKey(licFiles[0]))
                {
                    licenseDefinition = (LicenseDefinition)BundleFactory.FullPathLicFiles2ValidityCache[licFiles[0]];
                }
                else
                {
                    licenseDefinition = new LicenseDefinition(licFiles[0]);
                    // The cache is emptied only by SupportedFeatureService.LoadLicenseFiles; until
                    // then a license file changed on disk keeps its first parsed definition.
                    BundleFactory.FullPathLicFiles2ValidityCache[licFiles[0]] = licenseDefinition;
                }
                return licenseDefinition;
            }
        }

        /// <summary>
        /// The setter lets code outside this class replace the cache; entries are never removed
        /// here.
        /// </summary>
        internal static Hashtable FullPathLicFiles2ValidityCache { get; set; }
        //============================================

        static BundleFactory()
        //============================================
        {
            dummyLoader = new BundleFactory.DummyBundleLoader();
            fileLoader = new BundleFactory.FileBundleLoader();
            // The capacity of 100 only presizes the table and puts no limit on its entries.
            BundleFactory.FullPathLicFiles2ValidityCache = new Hashtable(100);
        }
    }
}
