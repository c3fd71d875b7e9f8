/*
 * Three Azure table rows. FolderEntity names a folder and its parent and can hold child folders in
 * memory. DocumentTemplateEntity describes a document template stored at a blob URL with its type
 * and contract area, and SummeryTemplateEntity links a summary template to a contract type. The
 * template constructors empty each string, while FolderEntity's constructor only creates its child
 * list.
 */
using System;
using System.Collections.Generic;
using Microsoft.WindowsAzure.Storage.Table;

namespace Cyvivik.eContracts365.TableEntities
{
    public class FolderEntity : TableEntity
    {
        public FolderEntity()
        {
            // ChildrenData is a List, which TableEntity's reflection writer does not store, so a
            // folder read from the table starts with this empty list; ParentFolder and Folder
            // start null.
            ChildrenData = new List<FolderEntity>();
        }
        public string  ParentFolder { get; set; }
        public string  Folder { get; set; }
        public List<FolderEntity> ChildrenData { get; set; }
    }

    public class DocumentTemplateEntity : TableEntity
    {
        public DocumentTemplateEntity()
        {
            TemplateName = "";
            BlobDocumentURL = "";
            MetadataInDocument = "";
            DocumentType = "";
            ContractArea = "";
            // IsBlankDocument defaults to "No", so rows without that column read back as "No".
            CreatedBy = ""; ModifiedBy = ""; IsBlankDocument = "No"; Description = "";
        }

        public string TemplateName { get; set; }
        public string BlobDocumentURL { get; set; }
        public string MetadataInDocument { get; set; }
        public string DocumentType { get; set; }
        public string ContractArea { get; set; }
        public string CreatedBy { get; set; }
        /// <summary>
        /// Created and Modified here and in SummeryTemplateEntity need a date from 1601 on before
        /// saving, since their defaults fall below Azure table storage's range.
        /// </summary>
        public DateTime Created { get; set; }
        public string ModifiedBy { get; set; }
        public DateTime Modified { get; set; }
        public string IsBlankDocument { get; set; }
        public string Description { get; set; }
    }

    public class SummeryTemplateEntity : TableEntity
    {
        public SummeryTemplateEntity()
        {
            TemplateName = "";
            TempNameURL = "";
            BlobDocumentURL = "";
            ContractType = "";
            CreatedBy = ""; ModifiedBy = "";
        }

        public string TemplateName { get; set; }
        public string TempNameURL { get; set; }
        public string BlobDocumentURL { get; set; }
        public string ContractType { get; set; }
        public string CreatedBy { get; set; }
        public DateTime Created { get; set; }
        public string ModifiedBy { get; set; }
        public DateTime Modified { get; set; }
    }
}
