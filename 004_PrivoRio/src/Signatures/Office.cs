/*
 * Signs a ZIP-packaged office document and returns a rewritten ZIP. Sign unpacks every entry into
 * a name-to-bytes dictionary. It chooses the OOXML path when [Content_Types].xml exists, or the
 * ODF path when the mimetype entry starts with the OpenDocument prefix. The chosen signer adds or
 * replaces parts in that dictionary, and WriteParts then packs all of them again. The OOXML path
 * adds relationships, an empty origin part, a new sigN.xml and content-type entries. The ODF path
 * digests each file into META-INF/documentsignatures.xml. DigestAlgorithm sets both the digest and
 * the RSA signature method URLs on either path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using PrivoRio.Common;

namespace PrivoRio.Signatures
{
    /// <summary>
    /// Office document signatures: the OOXML package signature (/_xmlsignatures, ECMA-376 part 2)
    /// for docx, xlsx and pptx, and the ODF document signature
    /// (META-INF/documentsignatures.xml) for odt, ods and odp.
    /// </summary>
    public class Office
    {
        private const string RelsNs = "http://schemas.openxmlformats.org/package/2006/relationships";
        private const string SigNs = "http://schemas.openxmlformats.org/package/2006/digital-signature";
        private const string OriginRelType = "http://schemas.openxmlformats.org/package/2006/relationships/digital-signature/origin";
        private const string SignatureRelType = "http://schemas.openxmlformats.org/package/2006/relationships/digital-signature/signature";
        private const string OriginContentType = "application/vnd.openxmlformats-package.digital-signature-origin";
        private const string SignatureContentType = "application/vnd.openxmlformats-package.digital-signature-xmlsignature+xml";
        private const string RelationshipTransformUrl = "http://schemas.openxmlformats.org/package/2006/RelationshipTransform";
        /// <summary>
        /// This part is left out of its own references and rebuilt on every signing, so any
        /// signatures already stored there are replaced.
        /// </summary>
        private const string OdfSignaturePath = "META-INF/documentsignatures.xml";

        /// <summary>
        /// Holds the packaged document as passed in, without a copy.
        /// </summary>
        private readonly byte[] data;

        /// <summary>
        /// "SHA1" or "SHA256" (the default).
        /// </summary>
        public string DigestAlgorithm { get; set; } = "SHA256";

        public Office(byte[] data)
        {
            this.data = data;
        }

        /// <summary>
        /// The certificate check comes first. ReadParts then yields null for null, empty or non-ZIP
        /// input, which becomes InvalidData.
        /// </summary>
        public int Sign(out byte[] output, X509Certificate2 cert)
        {
            output = null;
            var check = Signer.CheckCertificate(cert);
            if (check != ReturnCode.Success)
            {
                return (int)check;
            }
            var parts = ReadParts(data);
            if (parts == null)
            {
                return (int)ReturnCode.InvalidData;
            }
            try
            {
                // OOXML is tested first, so a package holding both markers is signed as OOXML.
                if (parts.ContainsKey("[Content_Types].xml"))
                {
                    SignOoxml(parts, cert);
                }
                else if (parts.TryGetValue("mimetype", out var mime) && Encoding.ASCII.GetString(mime).StartsWith("application/vnd.oasis.opendocument"))
                {
                    // The mimetype bytes are read as ASCII, so a value such as
                    // "application/vnd.oasis.opendocument.text" selects this path.
                    SignOdf(parts, cert);
                }
                else
                {
                    // Any other ZIP is rejected before a part is changed.
                    return (int)ReturnCode.InvalidData;
                }
                // Packing happens only after signing returned. An exception in either signer skips
                // it, leaves output null and returns GeneralError.
                output = WriteParts(parts);
                return (int)ReturnCode.Success;
            }
            catch (Exception ex)
            {
                Utils.LOG("Office.Sign", ex.ToString());
                return (int)ReturnCode.GeneralError;
            }
        }

        /// <summary>
        /// Any algorithm name that HashName does not map to SHA-1 gives the SHA-256 URL. The same
        /// rule applies to SignatureUrl and Digest, so all three always agree.
        /// </summary>
        private string DigestUrl
        {
            get
            {
                return Signer.HashName(DigestAlgorithm) == HashAlgorithmName.SHA1 ? SignedXml.XmlDsigSHA1Url : SignedXml.XmlDsigSHA256Url;
            }
        }

        private string SignatureUrl
        {
            get
            {
                return Signer.HashName(DigestAlgorithm) == HashAlgorithmName.SHA1 ? SignedXml.XmlDsigRSASHA1Url : SignedXml.XmlDsigRSASHA256Url;
            }
        }

        /// <summary>
        /// Returns the base64 text of the hash. A SHA-256 hash is 32 bytes, which gives 44
        /// characters.
        /// </summary>
        private string Digest(byte[] bytes)
        {
            using (var hash = Signer.HashName(DigestAlgorithm) == HashAlgorithmName.SHA1 ? (HashAlgorithm)SHA1.Create() : SHA256.Create())
            {
                return Convert.ToBase64String(hash.ComputeHash(bytes));
            }
        }

        /// <summary>
        /// Sets up a SignedXml with the certificate's RSA key and an X509 KeyInfo. The Signature Id
        /// is fixed because the SignatureProperty in SignOoxml targets "#idPackageSignature".
        /// </summary>
        private SignedXml NewSignedXml(XmlDocument doc, X509Certificate2 cert)
        {
            var signedXml = new SignedXml(doc) { SigningKey = cert.GetRSAPrivateKey() };
            signedXml.SignedInfo.SignatureMethod = SignatureUrl;
            signedXml.SignedInfo.CanonicalizationMethod = SignedXml.XmlDsigCanonicalizationUrl;
            var keyInfo = new KeyInfo();
            keyInfo.AddClause(new KeyInfoX509Data(cert));
            signedXml.KeyInfo = keyInfo;
            signedXml.Signature.Id = "idPackageSignature";
            return signedXml;
        }

        private void SignOoxml(Dictionary<string, byte[]> parts, X509Certificate2 cert)
        {
            var types = LoadXml(parts["[Content_Types].xml"]);
            // Picks the first free signature number. With sig1.xml and sig2.xml present, the new
            // part is sig3.xml.
            var number = 1;
            while (parts.ContainsKey("_xmlsignatures/sig" + number + ".xml"))
            {
                number++;
            }
            var sigPart = "_xmlsignatures/sig" + number + ".xml";
            const string originPart = "_xmlsignatures/origin.sigs";
            const string originRels = "_xmlsignatures/_rels/origin.sigs.rels";

            // The package points at the signature origin, and the origin at each signature.
            var rootRels = parts.ContainsKey("_rels/.rels") ? LoadXml(parts["_rels/.rels"]) : NewRelationships();
            // The package-level origin relationship is added only when none exists, so signing
            // again reuses it.
            if (!Relationships(rootRels).Any(r => r.GetAttribute("Type") == OriginRelType))
            {
                AddRelationship(rootRels, OriginRelType, "_xmlsignatures/origin.sigs");
                parts["_rels/.rels"] = ToBytes(rootRels);
            }
            // Every signature gets its own relationship from the origin part. AddRelationship
            // chooses an Id not yet used there.
            var sigRels = parts.ContainsKey(originRels) ? LoadXml(parts[originRels]) : NewRelationships();
            AddRelationship(sigRels, SignatureRelType, "sig" + number + ".xml");
            parts[originRels] = ToBytes(sigRels);
            if (!parts.ContainsKey(originPart))
            {
                // The origin part has no content and exists only as the source of the signature
                // relationships.
                parts[originPart] = new byte[0];
            }

            var doc = new XmlDocument { PreserveWhitespace = true };
            var package = doc.CreateElement("Object", SignedXml.XmlDsigNamespaceUrl);
            var manifest = doc.CreateElement("Manifest", SignedXml.XmlDsigNamespaceUrl);
            package.AppendChild(manifest);
            // Every part outside [Content_Types].xml and _xmlsignatures/ is referenced. The
            // ordinal sort fixes the order of the references. This runs after the root
            // relationships were updated, so _rels/.rels is digested in its new form.
            foreach (var name in parts.Keys.Where(n => n != "[Content_Types].xml" && !n.StartsWith("_xmlsignatures/")).OrderBy(n => n, StringComparer.Ordinal))
            {
                var reference = doc.CreateElement("Reference", SignedXml.XmlDsigNamespaceUrl);
                // Each URI carries the part's content type, for example
                // "/word/document.xml?ContentType=" followed by the value from ContentType.
                reference.SetAttribute("URI", "/" + name + "?ContentType=" + ContentType(types, name));
                var digestInput = parts[name];
                // Relationship parts are digested through the relationship transform instead of as
                // raw bytes.
                if (name.EndsWith(".rels"))
                {
                    var rels = LoadXml(parts[name]);
                    // The origin relationship is left out of the chosen Ids. Adding it, or signing
                    // again later, therefore leaves the digest of _rels/.rels unchanged.
                    var ids = Relationships(rels).Where(r => r.GetAttribute("Type") != OriginRelType).Select(r => r.GetAttribute("Id")).ToList();
                    var transforms = doc.CreateElement("Transforms", SignedXml.XmlDsigNamespaceUrl);
                    var relTransform = doc.CreateElement("Transform", SignedXml.XmlDsigNamespaceUrl);
                    relTransform.SetAttribute("Algorithm", RelationshipTransformUrl);
                    foreach (var id in ids)
                    {
                        // Each chosen Id is listed as an mdssi:RelationshipReference inside the
                        // transform element.
                        var sourceId = doc.CreateElement("mdssi", "RelationshipReference", SigNs);
                        sourceId.SetAttribute("SourceId", id);
                        relTransform.AppendChild(sourceId);
                    }
                    transforms.AppendChild(relTransform);
                    var c14n = doc.CreateElement("Transform", SignedXml.XmlDsigNamespaceUrl);
                    c14n.SetAttribute("Algorithm", SignedXml.XmlDsigCanonicalizationUrl);
                    transforms.AppendChild(c14n);
                    reference.AppendChild(transforms);
                    // The bytes digested are RelationshipTransform's output, which is already
                    // written in canonical form. The listed C14N transform is therefore not
                    // applied again here.
                    digestInput = RelationshipTransform(rels, ids);
                }
                var digestMethod = doc.CreateElement("DigestMethod", SignedXml.XmlDsigNamespaceUrl);
                digestMethod.SetAttribute("Algorithm", DigestUrl);
                reference.AppendChild(digestMethod);
                var digestValue = doc.CreateElement("DigestValue", SignedXml.XmlDsigNamespaceUrl);
                digestValue.InnerText = Digest(digestInput);
                reference.AppendChild(digestValue);
                manifest.AppendChild(reference);
            }
            // Records the signing time as a SignatureProperty that points back to the signature's
            // Id.
            var properties = doc.CreateElement("SignatureProperties", SignedXml.XmlDsigNamespaceUrl);
            var property = doc.CreateElement("SignatureProperty", SignedXml.XmlDsigNamespaceUrl);
            property.SetAttribute("Id", "idSignatureTime");
            property.SetAttribute("Target", "#idPackageSignature");
            var time = doc.CreateElement("mdssi", "SignatureTime", SigNs);
            var format = doc.CreateElement("mdssi", "Format", SigNs);
            format.InnerText = "YYYY-MM-DDThh:mm:ssTZD";
            var value = doc.CreateElement("mdssi", "Value", SigNs);
            // Written in UTC. The T and Z in the pattern are not format specifiers, so they appear
            // as literal characters.
            value.InnerText = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
            time.AppendChild(format);
            time.AppendChild(value);
            property.AppendChild(time);
            properties.AppendChild(property);
            package.AppendChild(properties);

            var signedXml = NewSignedXml(doc, cert);
            // The Manifest and SignatureProperties become the content of the Object with Id
            // idPackageObject.
            var dataObject = new DataObject { Id = "idPackageObject", Data = package.ChildNodes };
            signedXml.AddObject(dataObject);
            // SignedInfo holds only this single reference to the Object. The part digests inside
            // the Manifest are covered through the Object's own digest.
            var objectReference = new Reference("#idPackageObject") { Type = "http://www.w3.org/2000/09/xmldsig#Object", DigestMethod = DigestUrl };
            signedXml.AddReference(objectReference);
            signedXml.ComputeSignature();
            // doc stays empty until this point, because package itself was never appended to it.
            // The imported Signature therefore becomes the root of the sig part.
            doc.AppendChild(doc.ImportNode(signedXml.GetXml(), true));
            parts[sigPart] = ToBytes(doc);

            var typesRoot = types.DocumentElement;
            var typesNs = typesRoot.NamespaceURI;
            // A Default for the sigs extension is added only once, and it covers origin.sigs.
            if (!typesRoot.ChildNodes.OfType<XmlElement>().Any(e => e.LocalName == "Default" && string.Equals(e.GetAttribute("Extension"), "sigs", StringComparison.OrdinalIgnoreCase)))
            {
                var def = types.CreateElement("Default", typesNs);
                def.SetAttribute("Extension", "sigs");
                def.SetAttribute("ContentType", OriginContentType);
                typesRoot.AppendChild(def);
            }
            // Each new signature part gets its own Override, so older signature parts keep theirs.
            var over = types.CreateElement("Override", typesNs);
            over.SetAttribute("PartName", "/" + sigPart);
            over.SetAttribute("ContentType", SignatureContentType);
            typesRoot.AppendChild(over);
            parts["[Content_Types].xml"] = ToBytes(types);
        }

        /// <summary>
        /// SignedXml resolves no external references, so the ODF signature, whose references name
        /// the package's files, is put together here: each file's digest, then the RSA signature
        /// of the canonical SignedInfo.
        /// </summary>
        private void SignOdf(Dictionary<string, byte[]> parts, X509Certificate2 cert)
        {
            const string ds = SignedXml.XmlDsigNamespaceUrl;
            var doc = new XmlDocument { PreserveWhitespace = true };
            doc.LoadXml("<?xml version=\"1.0\" encoding=\"UTF-8\"?><document-signatures xmlns=\"urn:oasis:names:tc:opendocument:xmlns:digitalsignature:1.0\"/>");
            var signature = doc.CreateElement("Signature", ds);
            // A fresh random Id is created on every signing.
            signature.SetAttribute("Id", "ID_" + Guid.NewGuid().ToString("N"));
            var signedInfo = doc.CreateElement("SignedInfo", ds);
            // AppendChild returns the new child, so its Algorithm attribute can be attached in the
            // same statement.
            signedInfo.AppendChild(doc.CreateElement("CanonicalizationMethod", ds)).Attributes.Append(Attribute(doc, "Algorithm", SignedXml.XmlDsigCanonicalizationUrl));
            signedInfo.AppendChild(doc.CreateElement("SignatureMethod", ds)).Attributes.Append(Attribute(doc, "Algorithm", SignatureUrl));
            // Every file is referenced except mimetype, the signature part itself and directory
            // entries whose names end in "/". The files are sorted ordinally.
            foreach (var name in parts.Keys.Where(n => n != "mimetype" && n != OdfSignaturePath && !n.EndsWith("/")).OrderBy(n => n, StringComparer.Ordinal))
            {
                var reference = (XmlElement)signedInfo.AppendChild(doc.CreateElement("Reference", ds));
                // Reserved characters are escaped. For example, "Pictures/a b.png" becomes
                // "Pictures/a%20b.png".
                reference.SetAttribute("URI", Uri.EscapeUriString(name));
                reference.AppendChild(doc.CreateElement("DigestMethod", ds)).Attributes.Append(Attribute(doc, "Algorithm", DigestUrl));
                // Each file is digested as raw bytes, with no transforms.
                reference.AppendChild(doc.CreateElement("DigestValue", ds)).InnerText = Digest(parts[name]);
            }
            signature.AppendChild(signedInfo);

            // SignedInfo is copied into a document of its own. The C14N transform then
            // canonicalizes only that element, and those canonical bytes are what gets signed.
            var alone = new XmlDocument { PreserveWhitespace = true };
            alone.AppendChild(alone.ImportNode(signedInfo, true));
            var c14n = new XmlDsigC14NTransform();
            c14n.LoadInput(alone);
            var canonical = new MemoryStream();
            ((Stream)c14n.GetOutput(typeof(Stream))).CopyTo(canonical);
            // SignData hashes the canonical bytes with the configured algorithm and applies PKCS#1
            // v1.5 padding, which matches SignatureUrl.
            var value = cert.GetRSAPrivateKey().SignData(canonical.ToArray(), Signer.HashName(DigestAlgorithm), RSASignaturePadding.Pkcs1);
            signature.AppendChild(doc.CreateElement("SignatureValue", ds)).InnerText = Convert.ToBase64String(value);
            var keyInfo = new KeyInfo();
            keyInfo.AddClause(new KeyInfoX509Data(cert));
            // Adds the signer's certificate so that a verifier can find the public key.
            signature.AppendChild(doc.ImportNode(keyInfo.GetXml(), true));
            doc.DocumentElement.AppendChild(signature);
            parts[OdfSignaturePath] = ToBytes(doc);
        }

        /// <summary>
        /// Creates an attribute with no namespace and sets its value.
        /// </summary>
        private static XmlAttribute Attribute(XmlDocument doc, string name, string value)
        {
            var attribute = doc.CreateAttribute(name);
            attribute.Value = value;
            return attribute;
        }

        /// <summary>
        /// The relationship transform of ECMA-376 part 2: the chosen relationships sorted by Id,
        /// TargetMode made explicit, in canonical form.
        /// </summary>
        private static byte[] RelationshipTransform(XmlDocument rels, List<string> ids)
        {
            // For example, references rId2 and rId1 with no TargetMode come out as rId1 then rId2,
            // each with TargetMode="Internal". The attributes are written in the fixed order Id,
            // Target, TargetMode, Type, and any Id not in the list is dropped.
            var sb = new StringBuilder("<Relationships xmlns=\"" + RelsNs + "\">");
            foreach (var r in Relationships(rels).Where(r => ids.Contains(r.GetAttribute("Id"))).OrderBy(r => r.GetAttribute("Id"), StringComparer.Ordinal))
            {
                var mode = r.HasAttribute("TargetMode") ? r.GetAttribute("TargetMode") : "Internal";
                sb.Append("<Relationship Id=\"").Append(Escape(r.GetAttribute("Id")))
                  .Append("\" Target=\"").Append(Escape(r.GetAttribute("Target")))
                  .Append("\" TargetMode=\"").Append(Escape(mode))
                  .Append("\" Type=\"").Append(Escape(r.GetAttribute("Type")))
                  .Append("\"></Relationship>");
            }
            sb.Append("</Relationships>");
            return Encoding.UTF8.GetBytes(sb.ToString());
        }

        /// <summary>
        /// Escapes &amp;, &lt;, ", tab, LF and CR in the way canonical XML writes attribute values.
        /// The &gt; character stays as it is.
        /// </summary>
        private static string Escape(string value)
        {
            return value.Replace("&", "&amp;").Replace("<", "&lt;").Replace("\"", "&quot;")
                .Replace("\t", "&#x9;").Replace("\n", "&#xA;").Replace("\r", "&#xD;");
        }

        private static IEnumerable<XmlElement> Relationships(XmlDocument rels)
        {
            // Returns direct child elements named Relationship, whatever their namespace.
            return rels.DocumentElement.ChildNodes.OfType<XmlElement>().Where(e => e.LocalName == "Relationship");
        }

        /// <summary>
        /// Used when a relationships part does not exist yet.
        /// </summary>
        private static XmlDocument NewRelationships()
        {
            var doc = new XmlDocument();
            doc.LoadXml("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><Relationships xmlns=\"" + RelsNs + "\"/>");
            return doc;
        }

        private static void AddRelationship(XmlDocument rels, string type, string target)
        {
            // Takes the lowest unused rId number. If rId1 and rId3 exist, the new Id is rId2.
            var used = new HashSet<string>(Relationships(rels).Select(r => r.GetAttribute("Id")));
            var n = 1;
            while (used.Contains("rId" + n))
            {
                n++;
            }
            var rel = rels.CreateElement("Relationship", RelsNs);
            rel.SetAttribute("Id", "rId" + n);
            rel.SetAttribute("Type", type);
            rel.SetAttribute("Target", target);
            rels.DocumentElement.AppendChild(rel);
        }

        /// <summary>
        /// An Override whose PartName matches the part case-insensitively wins. Failing that, a
        /// Default matching the extension is used, and otherwise application/octet-stream. For
        /// example, "word/styles.xml" with no Override takes the Default for "xml".
        /// </summary>
        private static string ContentType(XmlDocument types, string name)
        {
            var elements = types.DocumentElement.ChildNodes.OfType<XmlElement>().ToList();
            var over = elements.FirstOrDefault(e => e.LocalName == "Override" && string.Equals(e.GetAttribute("PartName"), "/" + name, StringComparison.OrdinalIgnoreCase));
            if (over != null)
            {
                return over.GetAttribute("ContentType");
            }
            var ext = Path.GetExtension(name).TrimStart('.');
            var def = elements.FirstOrDefault(e => e.LocalName == "Default" && string.Equals(e.GetAttribute("Extension"), ext, StringComparison.OrdinalIgnoreCase));
            return def?.GetAttribute("ContentType") ?? "application/octet-stream";
        }

        private static XmlDocument LoadXml(byte[] bytes)
        {
            // Keeping whitespace leaves the parsed text as it was. A null XmlResolver stops
            // external resources from being fetched during parsing.
            var doc = new XmlDocument { PreserveWhitespace = true, XmlResolver = null };
            using (var ms = new MemoryStream(bytes))
            {
                doc.Load(ms);
            }
            return doc;
        }

        private static byte[] ToBytes(XmlDocument doc)
        {
            using (var ms = new MemoryStream())
            {
                // Writes UTF-8 without a byte order mark.
                using (var writer = XmlWriter.Create(ms, new XmlWriterSettings { Encoding = new UTF8Encoding(false) }))
                {
                    doc.Save(writer);
                }
                return ms.ToArray();
            }
        }

        private static Dictionary<string, byte[]> ReadParts(byte[] bytes)
        {
            // Returning null lets Sign report InvalidData.
            if (bytes == null || bytes.Length == 0)
            {
                return null;
            }
            try
            {
                var parts = new Dictionary<string, byte[]>();
                using (var zip = new ZipArchive(new MemoryStream(bytes), ZipArchiveMode.Read))
                {
                    foreach (var entry in zip.Entries)
                    {
                        using (var s = entry.Open())
                        using (var ms = new MemoryStream())
                        {
                            s.CopyTo(ms);
                            // Directory entries also become parts, with empty content. A repeated
                            // entry name keeps the content read last.
                            parts[entry.FullName] = ms.ToArray();
                        }
                    }
                }
                return parts;
            }
            catch (InvalidDataException)
            {
                return null;
            }
        }

        /// <summary>
        /// Writes the package; an ODF mimetype goes first and uncompressed, as ODF requires.
        /// </summary>
        private static byte[] WriteParts(Dictionary<string, byte[]> parts)
        {
            using (var ms = new MemoryStream())
            {
                // leaveOpen keeps ms usable after the archive is disposed. Disposing the archive
                // writes its central directory, so ToArray must come after this block.
                using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
                {
                    // OrderBy is stable, so only mimetype moves to the front.
                    foreach (var part in parts.OrderBy(p => p.Key == "mimetype" ? 0 : 1))
                    {
                        // The mimetype entry is stored uncompressed, and every other entry uses
                        // optimal compression.
                        var entry = zip.CreateEntry(part.Key, part.Key == "mimetype" ? CompressionLevel.NoCompression : CompressionLevel.Optimal);
                        using (var s = entry.Open())
                        {
                            s.Write(part.Value, 0, part.Value.Length);
                        }
                    }
                }
                return ms.ToArray();
            }
        }
    }
}
