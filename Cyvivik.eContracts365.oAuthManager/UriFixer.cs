using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace Cyvivik.eContracts365.oAuthManager
{
    /// <summary>
    /// Repairs a Word package that the Open XML SDK refuses to open because an external
    /// relationship (a hyperlink) holds a target that is not a valid URI ("Invalid Hyperlink").
    /// </summary>
    public static class UriFixer
    {
        private static readonly XNamespace RelationshipsNs = "http://schemas.openxmlformats.org/package/2006/relationships";

        /// <summary>
        /// Rewrites, in the package on the stream, every external relationship target that does
        /// not parse as a URI with the URI the handler gives for it. The stream must be readable,
        /// writable and seekable; the package is saved back to it.
        /// </summary>
        public static void FixInvalidUri(Stream fs, Func<string, Uri> invalidUriHandler)
        {
            using (ZipArchive package = new ZipArchive(fs, ZipArchiveMode.Update, true))
            {
                foreach (ZipArchiveEntry entry in package.Entries.ToList())
                {
                    if (!entry.FullName.EndsWith(".rels", StringComparison.OrdinalIgnoreCase))
                        continue;

                    XDocument relationships;
                    try
                    {
                        using (Stream entryStream = entry.Open())
                        {
                            relationships = XDocument.Load(entryStream);
                        }
                    }
                    catch (XmlException)
                    {
                        continue;
                    }

                    bool changed = false;
                    foreach (XElement relationship in relationships.Descendants(RelationshipsNs + "Relationship"))
                    {
                        XAttribute target = relationship.Attribute("Target");
                        if (target == null || (string)relationship.Attribute("TargetMode") != "External")
                            continue;

                        Uri parsed;
                        if (!Uri.TryCreate(target.Value, UriKind.RelativeOrAbsolute, out parsed))
                        {
                            target.Value = invalidUriHandler(target.Value).ToString();
                            changed = true;
                        }
                    }

                    if (changed)
                    {
                        string name = entry.FullName;
                        entry.Delete();
                        using (Stream entryStream = package.CreateEntry(name).Open())
                        {
                            relationships.Save(entryStream);
                        }
                    }
                }
            }
        }
    }
}
