/*
 * Loads a license definition from a file whose bytes pass through Retransmog and are then parsed
 * as XML, and answers questions about the result. The parsed document is cached in licDom, and
 * each query reads it through LicDom, which re-reads the file only while reloadLicDom is set.
 * Queries locate the license element by trying four tag names in a fixed order, and that order
 * also decides LicType. IsMani checks the document's signature through Sigma once and caches the
 * negated answer.
 */
namespace Ixdalin.Licensing.Server
{
    using System;
    using System.IO;
    using System.Runtime.CompilerServices;
    using System.Security.Cryptography;
    using System.Xml;

    internal class LicenseDefinition
    {
        /// <summary>
        /// Full path given to the constructor; PathName and every reload are derived from it.
        /// </summary>
        private readonly string licDefFileName;
        /// <summary>
        /// Cached document; stays null when decoding or parsing failed, which the queries treat as
        /// having no license data.
        /// </summary>
        private XmlDocument licDom = null;
        private bool reloadLicDom = true;
        /// <summary>
        /// isMani holds the cached tamper answer, and isManiPending stays true until IsMani
        /// computes it, so the signature is verified at most once per instance.
        /// </summary>
        private bool isMani = true;
        private bool isManiPending = true;

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal LicenseDefinition(string licDefFileName)
        {
            this.licDefFileName = licDefFileName;
            // Loads eagerly, so a missing or unreadable file surfaces as an exception from the
            // constructor, because ReadEncFile does not catch errors from opening the file.
            this.licDom = this.ReadEncFile(this.licDefFileName);
            this.reloadLicDom = false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private XmlDocument ReadEncFile(string fname)
        {
            XmlDocument xmlDocument = null;
            FileStream fileStream = new FileStream(fname, FileMode.Open, FileAccess.Read);
            try
            {
                Retransmog retransmog = new Retransmog();
                Stream stream2 = null;
                try
                {
                    try
                    {
                        // A CryptographicException from decoding and an XmlException from parsing
                        // are both swallowed, and the method then returns null instead of
                        // throwing.
                        stream2 = retransmog.Execute(fileStream);
                        try
                        {
                            xmlDocument = this.ReadDom(stream2);
                        }
                        catch (XmlException)
                        {
                        }
                    }
                    catch (CryptographicException)
                    {
                    }
                }
                finally
                {
                    // Closing in the finally block releases the decoded stream even when parsing
                    // fails.
                    if (stream2 != null)
                    {
                        stream2.Close();
                    }
                }
            }
            finally
            {
                if (fileStream != null)
                {
                    ((IDisposable) fileStream).Dispose();
                }
            }
            return xmlDocument;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private XmlDocument ReadDom(Stream o)
        {
            // An unreadable stream yields null rather than an exception, the same result callers
            // get for a decoding failure.
            if (!o.CanRead)
            {
                return null;
            }
            XmlDocument xmlDocument = new XmlDocument();
            // With a null resolver, the parser does not fetch external DTDs or entities that the
            // file refers to.
            xmlDocument.XmlResolver = null;
            xmlDocument.Load(o);
            return xmlDocument;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal bool IsMani()
        {
            if (this.isManiPending)
            {
                // Stored as a negation, so true means the signature did not verify.
                this.isMani = !this.VerifySignature(this.LicDom);
                this.isManiPending = false;
            }
            return this.isMani;
        }

        internal XmlDocument LicDom
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                if (this.reloadLicDom)
                {
                    this.licDom = this.ReadEncFile(this.licDefFileName);
                    this.reloadLicDom = false;
                }
                return this.licDom;
            }
        }

        internal string PathName
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                // For example, "C:\lic\a.def" gives "C:\lic", and a bare "a.def" gives an empty
                // string.
                return Path.GetDirectoryName(this.licDefFileName);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetLicenseTypeId()
        {
            return this.GetLicensedID(fSxStKlmqHyEdGRUYu.m4bpguG5abU260W8Ln.iAGT7PZUW(768));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetLicenseName()
        {
            return this.GetLicensedID(fSxStKlmqHyEdGRUYu.m4bpguG5abU260W8Ln.iAGT7PZUW(756));
        }

        internal LicenseType LicType
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                // Unlike the other queries, this one throws when the document failed to load.
                if (this.LicDom == null)
                {
                    throw new Exception(fSxStKlmqHyEdGRUYu.m4bpguG5abU260W8Ln.iAGT7PZUW(980));
                }
                // Tags are tried in the order Basic, Demo, Upgrade, Expansion, and the first one
                // present decides the type, even if later tags also appear.
                XmlNodeList result = this.LicDom.GetElementsByTagName(fSxStKlmqHyEdGRUYu.m4bpguG5abU260W8Ln.iAGT7PZUW(672));
                if ((result != null) && (result.Count > 0))
                {
                    return LicenseType.Basic;
                }
                result = this.LicDom.GetElementsByTagName(fSxStKlmqHyEdGRUYu.m4bpguG5abU260W8Ln.iAGT7PZUW(1038));
                if ((result != null) && (result.Count > 0))
                {
                    return LicenseType.Demo;
                }
                result = this.LicDom.GetElementsByTagName(fSxStKlmqHyEdGRUYu.m4bpguG5abU260W8Ln.iAGT7PZUW(724));
                if ((result != null) && (result.Count > 0))
                {
                    return LicenseType.Upgrade;
                }
                result = this.LicDom.GetElementsByTagName(fSxStKlmqHyEdGRUYu.m4bpguG5abU260W8Ln.iAGT7PZUW(690));
                if ((result != null) && (result.Count > 0))
                {
                    return LicenseType.Expansion;
                }
                // Reached when a document loaded but contains none of the four tags.
                throw new Exception(fSxStKlmqHyEdGRUYu.m4bpguG5abU260W8Ln.iAGT7PZUW(1084));
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal string GetLicVersion()
        {
            if (this.LicDom == null)
            {
                return string.Empty;
            }
            // Every failure path returns an empty string, and GetAttribute also returns an empty
            // string when the attribute is missing, so callers cannot tell these cases apart.
            XmlNodeList list = this.LicDom.GetElementsByTagName(fSxStKlmqHyEdGRUYu.m4bpguG5abU260W8Ln.iAGT7PZUW(654));
            if ((list == null) || (list.Count < 1))
            {
                return string.Empty;
            }
            XmlElement element = list[0] as XmlElement;
            if (element == null)
            {
                return string.Empty;
            }
            return element.GetAttribute(fSxStKlmqHyEdGRUYu.m4bpguG5abU260W8Ln.iAGT7PZUW(152));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private string GetLicensedID(string attribute)
        {
            if (this.LicDom == null)
            {
                return null;
            }
            // Uses the same first-match order as LicType, so the attribute is read from the
            // element that decided the type.
            XmlNodeList elementsByTagName = this.LicDom.GetElementsByTagName(fSxStKlmqHyEdGRUYu.m4bpguG5abU260W8Ln.iAGT7PZUW(672));
            if ((elementsByTagName == null) || (elementsByTagName.Count < 1))
            {
                elementsByTagName = this.LicDom.GetElementsByTagName(fSxStKlmqHyEdGRUYu.m4bpguG5abU260W8Ln.iAGT7PZUW(1038));
                if ((elementsByTagName == null) || (elementsByTagName.Count < 1))
                {
                    elementsByTagName = this.LicDom.GetElementsByTagName(fSxStKlmqHyEdGRUYu.m4bpguG5abU260W8Ln.iAGT7PZUW(724));
                    if ((elementsByTagName == null) || (elementsByTagName.Count < 1))
                    {
                        elementsByTagName = this.LicDom.GetElementsByTagName(fSxStKlmqHyEdGRUYu.m4bpguG5abU260W8Ln.iAGT7PZUW(690));
                    }
                }
            }
            // When all four lists are empty, the list is not null but has a Count of 0, so the
            // indexer below returns null and the method returns null.
            if (elementsByTagName == null)
            {
                return null;
            }
            XmlElement element = elementsByTagName[0] as XmlElement;
            if (element == null)
            {
                return null;
            }
            return element.GetAttribute(attribute);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool VerifySignature(XmlDocument dom)
        {
            XmlNodeList elementsByTagName = dom.GetElementsByTagName(fSxStKlmqHyEdGRUYu.m4bpguG5abU260W8Ln.iAGT7PZUW(1216));
            // Zero signature elements, or more than one, count as a failed verification.
            if (elementsByTagName.Count != 1)
            {
                return false;
            }
            XmlElement signatureElement = (XmlElement) elementsByTagName[0];
            if (signatureElement.ChildNodes.Count != 1)
            {
                return false;
            }
            // The cast throws InvalidCastException if the single child is something other than
            // text, such as a nested element.
            XmlText text = (XmlText) signatureElement.ChildNodes[0];
            string val = text.Value;
            XmlElement element = null;
            // Each later match overwrites an earlier one, so the last tag found in the order
            // Basic, Demo, Upgrade, Expansion is used. If the document holds both a Basic and an
            // Expansion tag, the Expansion element is checked even though LicType reports Basic.
            // If none is present, element stays null.
            elementsByTagName = dom.GetElementsByTagName(fSxStKlmqHyEdGRUYu.m4bpguG5abU260W8Ln.iAGT7PZUW(672));
            if (elementsByTagName.Count > 0)
            {
                element = (XmlElement) elementsByTagName[0];
            }
            elementsByTagName = dom.GetElementsByTagName(fSxStKlmqHyEdGRUYu.m4bpguG5abU260W8Ln.iAGT7PZUW(1038));
            if (elementsByTagName.Count > 0)
            {
                element = (XmlElement) elementsByTagName[0];
            }
            elementsByTagName = dom.GetElementsByTagName(fSxStKlmqHyEdGRUYu.m4bpguG5abU260W8Ln.iAGT7PZUW(724));
            if (elementsByTagName.Count > 0)
            {
                element = (XmlElement) elementsByTagName[0];
            }
            elementsByTagName = dom.GetElementsByTagName(fSxStKlmqHyEdGRUYu.m4bpguG5abU260W8Ln.iAGT7PZUW(690));
            if (elementsByTagName.Count > 0)
            {
                element = (XmlElement) elementsByTagName[0];
            }
            Sigma sigma = new Sigma();
            byte[] numArray = sigma.ConvertSig(val);
            DSAParameters dsaParams = sigma.CreateDsaParams(false);
            // The verdict depends on the chosen element, the signature bytes decoded from the
            // signature text, and the parameters built with false; IsMani negates this value.
            return sigma.KeyMatches(element, numArray, dsaParams);
        }
    }
}
