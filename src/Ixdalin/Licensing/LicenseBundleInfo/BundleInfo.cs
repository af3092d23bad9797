/*
 * Keeps a map from license ID to cardinality and persists it as XML. The path constructor fills
 * the map from License elements. Store rebuilds the whole document from the map and saves it under
 * BUNDLEINFO_FILENAME in a directory. DeleteLicenseFromBundle removes one ID, then stores again
 * into the directory the document was loaded from. Lookups and listing read only the map.
 * DummyInfo is a shared object that reports cardinality 1 for any ID and an empty list.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.IO;
using System.Linq;

namespace Ixdalin.Licensing.LicenseBundleInfo
{
	public class BundleInfo : IBundleInfo
	{
		private XmlDocument mXmlDoc;
		/// <summary>
		/// With the dictionary constructor the caller's instance is used directly, so later changes
		/// by either side are seen by both.
		/// </summary>
		private readonly Dictionary<string, long> mDictionary;
		private static readonly DummyBundleInfo sDummyInfo = new DummyBundleInfo();

		public string ApplicationTag
		{
			get;
			set;
		}

		public const string BUNDLEINFO_FILENAME = "bundleinfo.bundle.lic";

		/// <summary>
		/// The given path is passed to Load as is, without appending BUNDLEINFO_FILENAME.
		/// </summary>
		public BundleInfo(string basePath, string applicationTag)
		{
			this.ApplicationTag = applicationTag;
			this.mDictionary = new Dictionary<string, long>(10);
			LoadFromFile(basePath);
		}

		public BundleInfo(Dictionary<string, long> cardinalities)
		{
			this.mDictionary = cardinalities;
		}

		private void LoadFromFile(string filePath)
		{
			mXmlDoc = new XmlDocument();
			// With no resolver, Load fetches no external resources.
			mXmlDoc.XmlResolver = null;
			// Only malformed XML is swallowed, leaving the map empty; other exceptions from Load
			// propagate.
			try
			{
				mXmlDoc.Load(filePath);						
				// Each check looks for its tag anywhere in the document, not for the nesting; if
				// any tag is missing, the map stays empty.
				if (!HasElement("BundleInfo")) return;
				// The tag is encoded the same way Store writes it, so a tag such as 5000_12345678
				// matches the stored element name.
				if (!HasElement(XmlConvert.EncodeLocalName(ApplicationTag))) return;
				if (!HasElement("Bundle")) return;

				// All License elements are read. An entry with a missing or non-numeric
				// Cardinality or a missing ID is skipped, and a repeated ID keeps the last value.
				var xmlNodes = mXmlDoc.GetElementsByTagName("License");
				if (xmlNodes == null || xmlNodes.Count == 0) return;
				foreach (XmlNode xmlNode in xmlNodes)
				{
					XmlAttribute idValue = null, cardValue = null;
					string id;
					long cardinality;

					cardValue = xmlNode.Attributes["Cardinality"];
					if (!long.TryParse(cardValue?.Value, out cardinality)) continue;

					idValue = xmlNode.Attributes["ID"];
					if (idValue == null) continue;
					id = idValue.Value;

					mDictionary[id] = cardinality;
				}
			}
			catch (XmlException)
			{
			}
		}

		public void Store(string basePath)
		{
			string filePath = Path.Combine(basePath, BUNDLEINFO_FILENAME);

			// The new document has no BaseURI, so later DeleteLicenseFromBundle calls save nothing
			// until a file is loaded again.
			mXmlDoc = new XmlDocument();
			try
			{
				XmlElement xmlRoot = mXmlDoc.CreateElement("BundleInfo");
				XmlElement appTag, bundle;
				XmlComment comment;

				xmlRoot.SetAttribute("Version", "1.0");
				// ApplicationTag becomes an element name; tags such as "5000_12345678" are no XML
				// names, so the tag is encoded as one.
				appTag = mXmlDoc.CreateElement(XmlConvert.EncodeLocalName(this.ApplicationTag));
				bundle = mXmlDoc.CreateElement("Bundle");
				comment = mXmlDoc.CreateComment("This file should not be edited by hand!");

				xmlRoot.AppendChild(appTag);
				appTag.AppendChild(bundle);
				bundle.AppendChild(comment);
				StoreAdditionalXmlNode(bundle);
				mXmlDoc.AppendChild(xmlRoot);

				mXmlDoc.Save(filePath);
			}
			catch (XmlException)
			{}
		}

		private void StoreAdditionalXmlNode(XmlElement bundle)
		{
			XmlElement licenseElement;
			foreach (KeyValuePair<string, long> item in this.mDictionary)
			{
				licenseElement = mXmlDoc.CreateElement("License");
				licenseElement.SetAttribute("ID", item.Key);
				licenseElement.SetAttribute("Cardinality", item.Value.ToString());
				bundle.AppendChild(licenseElement);
			}
		}

        private bool HasElement(string tagName)
        {
            var elements = mXmlDoc.GetElementsByTagName(tagName);
            return elements != null && elements.Count > 0;
        }

		public long GetCardinality(string id)
		{
			long cardinality;
			// -1 marks an unknown ID.
			if (this.mDictionary.TryGetValue(id, out cardinality)) return cardinality;
			else return -1;
		}

        public void DeleteLicenseFromBundle(string licenseId)
        {
            // Within this class only Load sets BaseURI; without it, nothing is removed or saved.
            if (!string.IsNullOrEmpty(mXmlDoc.BaseURI))
            {
                this.mDictionary.Remove(licenseId);
                // Strips the file name from the loaded path, so C:\lic\bundleinfo.bundle.lic
                // becomes C:\lic\, which Store joins with the name again.
                var xmlfilepath = new Uri(mXmlDoc.BaseURI).LocalPath.Replace(BUNDLEINFO_FILENAME, "");
                this.Store(xmlfilepath);
            }
        }

        public IEnumerable<KeyValuePair<string, long>> GetBundleInfoList()
        {
            // The list is a snapshot, so callers cannot change the map through it.
            List<KeyValuePair<string, long>> list = new List<KeyValuePair<string, long>>(this.mDictionary.Count);
            foreach (KeyValuePair<string, long> pair in this.mDictionary)
            {
                list.Add(pair);
            }
            return list;
        }

		public static IBundleInfo DummyInfo => sDummyInfo;

		private class DummyBundleInfo : IBundleInfo
		{
			public string ApplicationTag
			{
				get;
				set;
			}

			public long GetCardinality(string id)
			{
				return 1;
			}

			public IEnumerable<KeyValuePair<string, long>> GetBundleInfoList()
			{
				return new List<KeyValuePair<string, long>>();
			}
		}
	}
}
