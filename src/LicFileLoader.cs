/*
 * A single shared instance loads license bundles from each subfolder of a base directory, by
 * default one under common application data. Load resets the per-run state and calls
 * LicenseFileMerger.passAccessorTo(this) before touching m_merger; the constructor leaves m_merger
 * null, and only the internal Merger setter assigns it. Each folder's bundle feeds activation
 * states and positive cardinalities into the merger and records feature-license activations per
 * domain. MergeAndPropagate runs once, after every folder has been read.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Xml;
using Ixdalin.Licensing.LicenseBundleInfo;

namespace Ixdalin.Licensing.Server
{
	public sealed class LicFileLoader
	{
		//current app setting
		private String m_appTag = null;
		public String ApplicationTag
		{
			get{ return this.m_appTag; }
			set{ this.m_appTag = value; }
		}

		/// <summary>
		/// Each key is the text after the last directory separator in a feature license's PathName.
		/// </summary>
		private IDictionary<String,Int64> m_activatedLicenses = null;//String is the domain(path), Int64 is the activation value

		private LicenseFileMerger m_merger = null;

		private Hashtable m_licFilePath2ValidityCache = null;

		private static readonly LicFileLoader instance = new LicFileLoader();

		private LicFileLoader()
		{
			m_licFilePath2ValidityCache = new Hashtable(100);
			m_merger = null;
		}
		public static LicFileLoader Instance {
			get {
				return instance;
			}
		}
		internal static readonly string licFileName = @"license.lfd";
		internal static readonly string actiFileName = @"license.activation.info";
		internal static readonly string bundleFileName = BundleInfo.BUNDLEINFO_FILENAME;

		internal string GetBasePath()
		{
			string commonAppsDir = Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData);
			string lsfDataPath = Path.Combine(commonAppsDir, "Ixdalin Software Innovations");
			// The folder is created if absent, so callers always get a path that exists.
			if (!Directory.Exists(lsfDataPath))
				Directory.CreateDirectory (lsfDataPath);
			return lsfDataPath;
		}
		
		public void Load()
		{
			string basePath = GetBasePath();
			if (basePath != null)
				this.Load(basePath);
		}

		public void Load(string licsBasePath)
		{
			// A new dictionary on each Load keeps activations from an earlier run out of this one.
			ActivatedLicenses = new Dictionary<String,Int64>();//String is the domain(path)
			LicenseFileMerger.passAccessorTo(this);

			string[] licFoldernames = Directory.GetDirectories(licsBasePath);

			//Clear memory from license definitions of a previous run
			CapturedChessmenBox.ClearBox();
			m_merger.EmptyCaches();

			foreach( string foldername in licFoldernames )
			{
				// A duplicate feature-license domain throws out of Load here, so MergeAndPropagate
				// is not reached.
				LoadLicFolder(foldername, m_merger);
			}
			m_merger.MergeAndPropagate ();
		}

		private void LoadLicFolder(string licFolder, LicenseFileMerger merger)
		{
			LicenseBundle bundle;
			try{
				// Any factory exception skips only this folder.
				bundle = BundleFactory.Create(licFolder, ApplicationTag);
			} catch (Exception) {
				//we don't need to handle each license error
				return;
			}

			if(bundle == null || !bundle.AllDefinitionsValid())
				return;

			try
			{
				if (ActivatedLicenses == null)
					ActivatedLicenses = new Dictionary<String,Int64>();

				// Activation states are memorized even for inactive bundles.
				merger.MemorizeActivationStates(licFolder, bundle.GetActivationInfos());

				if (bundle.IsActive ()) {
					foreach (LicenseDefinition li in bundle.GetLicenseDefinitions()) {
						long cnt = bundle.GetCardinality (li.GetLicenseTypeId ());
						// Zero or negative cardinalities are not passed to the merger.
						if (cnt > 0)
							merger.Execute (li.LicDom, cnt);
						if (li.LicType != LicenseType.FEATURELICENSE)
							continue;
						//you can only activate Feature-License for a Domain in one file
						int idx = li.PathName.LastIndexOf (Path.DirectorySeparatorChar);
						// For "x/y/Dom" with separator '/', idx is 3 and dom is "Dom"; with no
						// separator, idx is -1 and the whole PathName is kept.
						String dom = li.PathName.Substring (idx + 1);
						if (ActivatedLicenses.ContainsKey (dom))
							throw new InvalidOperationException (String.Format ("Feature license for domain '{0}' is activated in more than one file", dom));
						ActivatedLicenses.Add (dom, bundle.ActivationValue);
					}
				}
				else
				{
					foreach( LicenseDefinition li in bundle.GetLicenseDefinitions() )
					{
						// Inactive bundles record only negative activation values; Add throws
						// ArgumentException on a repeated domain, which the XmlException handler
						// does not catch.
						if(bundle.ActivationValue < 0 && li.LicType == LicenseType.FEATURELICENSE)
						{
							//you can only activate Feature-License for a Domain in one file
							int idx = li.PathName.LastIndexOf(Path.DirectorySeparatorChar);
							String dom = li.PathName.Substring(idx+1);
							ActivatedLicenses.Add(dom,bundle.ActivationValue);
						}
					}
				}
			}
			catch(XmlException)
			{
			}
		}

		public IDictionary<string,long> ActivatedLicenses
		{
			get{return this.m_activatedLicenses;}
			
			private set{this.m_activatedLicenses = value;}
		}

		public Hashtable LicFilePath2ValidityCache {
			get {
				// A new Hashtable is built on each call, so adding or removing entries in it
				// leaves the factory's cache unchanged.
				return new Hashtable (BundleFactory.FullPathLicFiles2ValidityCache);

			}
		}
		internal LicenseFileMerger Merger
		{
			set{ this.m_merger = value; }
		}
	}
}
