/*
 * Two plain in-memory classes, not table rows. DocumentSignee describes one signer with a name,
 * email, signing order and external marker, and DocumentVersions describes one version of a
 * document with its number, author, date, URL, comment, level and size.
 */
using System;
using Microsoft.WindowsAzure.Storage.Table;

namespace Cyvivik.eContracts365.TableEntities
{
    public class DocumentSignee
    {
        public DocumentSignee()
        {
            Name = "";
            // External defaults to "N" rather than "No", and Order is a string, so a numeric
            // signing order has to be parsed before sorting.
            Email = ""; Order = ""; External = "N";
        }
        public string Name { get; set; }
        public string Email { get; set; }
        public string Order { get; set; }
        public string External { get; set; }
    }

    public class DocumentVersions
    {
        public DocumentVersions()
        {
            VersionNum = 0;
            VersionNo = "";
            ModifiedBy = ""; Url = ""; CheckInComment = ""; Level = ""; IsCurrentDocumentVersion = "No";
            FileFormat = ""; Size = "";
        }
        /// <summary>
        /// VersionNum is a Double kept beside the text VersionNo; each is set on its own, and
        /// nothing here keeps the two in step.
        /// </summary>
        public Double VersionNum { get; set; }
        public string VersionNo { get; set; }
        public string ModifiedBy { get; set; }
        public DateTime Modified { get; set; }
        public string Url { get; set; }
        public string CheckInComment { get; set; }
        public string Level { get; set; }
        public string IsCurrentDocumentVersion { get; set; }
        public string Size { get; set; }
        public string FileFormat { get; set; }
    }
}
