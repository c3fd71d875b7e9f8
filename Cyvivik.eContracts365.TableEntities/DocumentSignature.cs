/*
 * Two Azure table rows for sending a document for signature. DocumentInSignature records a request
 * with its signees, CC list, expiry, status and history. AdvancedDocuSign records a send with
 * internal and external signees and an expiry in days. Both tie to a document and a contract by
 * string IDs, and their constructors empty most strings so they start non-null.
 */
using System;
using Microsoft.WindowsAzure.Storage.Table;

namespace Cyvivik.eContracts365.TableEntities
{
   public class DocumentInSignature :TableEntity
    {
       public DocumentInSignature()
       {
           DocumentID = "";
           DocumentURL = "";
           Subject = "";
           Message = "";
           Signees = "";
           CC = "";
            ExpIn = "";
            ContractID = "";
            Status = "";
            CreatedBy = "";
            ModifiedBy = ""; CreatedBy = ""; AutoUpdateStatus = "";
            // Signed starts as "No"; Participants is not set by the constructor and stays null.
            History = ""; Signed = "No";
        }
        public string DocumentID    { get; set; }
        public string ContractID { get; set; }
        public string DocumentURL { get; set; }
        public string Subject { get; set; }
        public string Message { get; set; }
        public string Signees { get; set; }
        public string CC { get; set; }
        public string ExpIn { get; set; }
        public string Status { get; set; }
        public string AutoUpdateStatus { get; set; }
        public string CreatedBy { get; set; }
        /// <summary>
        /// Created and Modified are non-nullable, so both need dates from 1601 on before the row is
        /// stored.
        /// </summary>
        public DateTime Created { get; set; }
        public string ModifiedBy { get; set; }
        public DateTime Modified { get; set; }
        public string Participants { get; set; }
        public string History { get; set; }
        public string Signed { get; set; }
    }

   /// <summary>
   /// Unlike DocumentInSignature, this row splits signers into InternalSignee and ExternalSignee
   /// and adds SigneeEmail and IsContract, all as strings.
   /// </summary>
   public class AdvancedDocuSign : TableEntity
   {
       public AdvancedDocuSign()
       {
           DocumentID = "";
           DocumentURL = "";
           Subject = "";
           Message = "";
           // ExpDays is a string, so day arithmetic must parse it first; int.Parse on the default
           // empty value throws.
           ExpDays = "";
           CC = ""; ExternalSignee = "";
           ContractID = "";
           SigneeEmail = "";
           IsContract = "";
            UserName = "";
            AutoUpdateStatus = ""; SendForSignatureTo = ""; InternalSignee = "";
        }
       public string DocumentID { get; set; }
       public string ContractID { get; set; }
       public string DocumentURL { get; set; }
       public string Subject { get; set; }
       public string Message { get; set; }
       public string CC { get; set; }
       public string ExpDays { get; set; }
       public string ExternalSignee { get; set; }
       public string AutoUpdateStatus { get; set; }
       public string UserName { get; set; }
       public DateTime Created { get; set; }
       public DateTime Modified { get; set; }
       public string SendForSignatureTo { get; set; }
       public string InternalSignee { get; set; }
       public string SigneeEmail { get; set; }
       public string IsContract { get; set; }
   }
}
