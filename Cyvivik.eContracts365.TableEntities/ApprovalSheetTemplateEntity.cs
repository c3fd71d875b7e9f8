/*
 * Azure table row for an approval sheet template, naming its template and blob URLs and the sheet.
 * The constructor empties each string, so none starts null; PartitionKey, RowKey, Created and
 * Modified are left for the caller.
 */
using System;
using Microsoft.WindowsAzure.Storage.Table;

namespace Cyvivik.eContracts365.TableEntities
{
    public class ApprovalSheetTemplateEntity : TableEntity
    {
        public ApprovalSheetTemplateEntity()
        {
            ApprovalSheetTemplateName = "";
            ApprovalSheetTemplateURL = "";
            BlobDocumentURL = "";
            ApprovalSheet = "";
            CreatedBy = ""; ModifiedBy = ""; Description = "";
        }

        public string ApprovalSheetTemplateName { get; set; }
        public string ApprovalSheetTemplateURL { get; set; }
        public string BlobDocumentURL { get; set; }
        public string ApprovalSheet { get; set; }
        public string CreatedBy { get; set; }
        /// <summary>
        /// Created and Modified start at DateTime's default, which falls before the 1601 UTC lower
        /// bound of Azure table dates, so both need real values before the row is saved.
        /// </summary>
        public DateTime Created { get; set; }
        public string ModifiedBy { get; set; }
        public DateTime Modified { get; set; }
        public string Description { get; set; }
    }

    public class GeneralEntity
    {
        public GeneralEntity()
        {
            ;
        }
    }
}
