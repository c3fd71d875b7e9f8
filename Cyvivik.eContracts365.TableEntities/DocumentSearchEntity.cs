/*
 * Lighter Azure table row carrying only a document's name, type, creation mode, template, library,
 * URL, folder and finalized flags, modified date and highlighted summary. Reading any row into
 * this type fills just these properties and ignores the row's other columns. The constructor
 * empties each string.
 */
using System;
using Microsoft.WindowsAzure.Storage.Table;

namespace Cyvivik.eContracts365.TableEntities
{
    public class DocumentSearchEntity : TableEntity
    {
        public DocumentSearchEntity()
        {
            DocumentName = "";
            DocumentType = "";
            CreationMode = "";
            TemplateName = "";
            IsFolder = ""; DocumentUrl = ""; DocumentLibraryName = ""; HighlightedSummary = ""; IsFinalized = "";
        }



        public string DocumentName { get; set; }
        public string DocumentType { get; set; }
        public string CreationMode { get; set; }
        public string TemplateName { get; set; }
        public string DocumentLibraryName { get; set; }
        public string DocumentUrl { get; set; }
        public string IsFolder { get; set; }
        /// <summary>
        /// Modified is nullable and starts null, so a row without that column reads back with no
        /// date.
        /// </summary>
        public Nullable<DateTime> Modified { get; set; }
        public string HighlightedSummary { get; set; }
        public string IsFinalized { get; set; }
}

}
