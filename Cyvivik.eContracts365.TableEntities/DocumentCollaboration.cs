/*
 * Three table-row types for sharing a document for collaboration. DocumentCollaboration holds the
 * shared document, its message, its expiry and the comment, download and upload switches.
 * DocumentCollaborationUser holds one recipient's state, and DocumentCollaborationComment holds
 * one posted comment. Users and comments point back to a collaboration through the string
 * DocumentCollaborationID. Each constructor empties its strings and turns its bool switches off.
 */
using System;
using Microsoft.WindowsAzure.Storage.Table;

namespace Cyvivik.eContracts365.TableEntities
{
    public class DocumentCollaboration : TableEntity
    {
        public DocumentCollaboration()
        {
            DocumentID = "";
            DocumentURL = ""; DocumentName = ""; Title = ""; Message = "";
             // AllowComment, AllowDownload, AllowUpload and Disclose all start false, so each must
             // be switched on explicitly before a collaboration permits it.
             ExpIn = ""; ContractID = ""; Status = ""; AllowComment = false; AllowDownload = false;
             AllowUpload = false; AutoUpdateStatus = ""; CreatedBy = ""; Participants = ""; ObjectStatus = "";
             Disclose = false;
             // ReadyToShare starts as the string "No", the same default the user row uses, not as
             // a bool.
             ReadyToShare = "No";
             ActualDocumentName = "";
        }
        public string DocumentID    { get; set; }
        public string ContractID { get; set; }
      public string DocumentName { get; set; }
        public string Title { get; set; }
        public string DocumentURL { get; set; }
        public string Message { get; set; }
        public string ExpIn { get; set; }
        public string Status { get; set; }
        public bool AllowComment { get; set; }
        public bool AllowDownload { get; set; }
        public bool AllowUpload { get; set; }
        public string AutoUpdateStatus { get; set; }
        public string CreatedBy { get; set; }
        public DateTime Created { get; set; }
        /// <summary>
        /// Modified is nullable, unlike Created, so a collaboration that has never been changed can
        /// carry no modification date at all.
        /// </summary>
        public Nullable<DateTime> Modified { get; set; }
        public string Participants { get; set; }
        public string ObjectStatus { get; set; }
        public bool Disclose { get; set; }
        public String ReadyToShare { get; set; }
        public String ActualDocumentName { get; set; }
    }
    
    public class DocumentCollaborationUser : TableEntity
    {
        public DocumentCollaborationUser()
        {
            // DocumentCollaborationID is only a string; nothing in this type checks that it names
            // an existing collaboration row.
            DocumentCollaborationID = "";
            SendTo = ""; EmailID = ""; ExpIn = ""; Status = ""; Code = ""; DocumentURL = ""; Approved = "";
             UploadedDocumentName = ""; InternalUser = ""; UserDescription = ""; ReplaceUser = "";
            RejectedDocumentName = "";
             RejectedDocumentURL = ""; ReadyToShare = "No";
        }
        public string DocumentCollaborationID { get; set; }
        public string SendTo { get; set; }
        public string EmailID { get; set; }
        public string ExpIn { get; set; }
        public string Status { get; set; }
        public string Code { get; set; }
        public string DocumentURL { get; set; }
        public string Approved { get; set; }
        public string UploadedDocumentName { get; set; }
        public string InternalUser { get; set; }
        public string UserDescription { get; set; }
        public string ReplaceUser { get; set; }
        public string RejectedDocumentURL { get; set; }
        public string RejectedDocumentName { get; set; }
        public String ReadyToShare { get; set; }
        public Nullable<DateTime> Modified { get; set; }
    }
     
    public class DocumentCollaborationComment:TableEntity 
    {
        public DocumentCollaborationComment()
        {
            // IsInit and IsSendToUser start false; PostDate is nullable and stays null until set.
            DocumentCollaborationID = ""; Comment = ""; PostBy = ""; NewVersionUploaded = ""; IsInit = false; IsSendToUser = false;
        }
        public string DocumentCollaborationID { get; set; }
        public string Comment { get; set; }
        public Nullable<DateTime> PostDate { get; set; }
        public string PostBy { get; set; }
        public string NewVersionUploaded { get; set; }
        public bool IsInit { get; set; }
        public bool IsSendToUser { get; set; }
    }
}
