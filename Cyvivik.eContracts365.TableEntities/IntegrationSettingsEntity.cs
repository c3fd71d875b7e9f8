/*
 * IntegrationSettingsEntity is an Azure Table row holding an integration's FTP location and
 * credentials, its type, its recurrence options and dates, and a Metadata text alongside a
 * MetadataInBytes array. The constructor sets every string to empty text and IsRunnowAvailable to
 * "No". IntegrationOccurrence is a plain pair of nullable dates and is not a table entity.
 */
using System;
using Microsoft.WindowsAzure.Storage.Table;
namespace Cyvivik.eContracts365.TableEntities
{
   public class IntegrationSettingsEntity : TableEntity
   {
       public IntegrationSettingsEntity()
       {
           this.IntegrationFTPUrl="";
           this.IntegrationFTPFolderName="";
           this.FTPUserName="";
           this.FTPUserPassword="";
           this.IntegrationType="";
           this.RecurrenceType="";
           this.RecurrenceStartOption="";
           this.RecurrenceEndOption="";
           this.Metadata="";
           this.IsRunnowAvailable = "No";
       }
       public string IntegrationFTPUrl { get; set; }
       public string IntegrationFTPFolderName { get; set; }
       public string FTPUserName { get; set; }
       public string FTPUserPassword { get; set; }
       public string IntegrationType { get; set; }
       public string RecurrenceType { get; set; }
       public string RecurrenceStartOption { get; set; }
       public string RecurrenceEndOption { get; set; }
       /// <summary>
       /// The next start, next end and last recurrence dates are nullable and stay null until set.
       /// </summary>
       public DateTime? NextRecurrenceStartDate { get; set; }
       public DateTime? NextRecurrenceEndDate { get; set; }
       public DateTime? LastRecurrenceDate { get; set; }
       /// <summary>
       /// This is a text flag, not a bool, and it starts at "No".
       /// </summary>
       public string IsRunnowAvailable { get; set; }
       public string Metadata { get; set; }
       /// <summary>
       /// The constructor leaves this null, unlike Metadata, which starts as empty text.
       /// </summary>
       public byte[] MetadataInBytes { get; set; }
   }
    /// <summary>
    /// Not a TableEntity, so it is never written as a row by itself. Both dates start null.
    /// </summary>
    public class IntegrationOccurrence
    {
    
        public DateTime? RecurrenceStartDate { get; set; }
        public DateTime? RecurrenceDate { get; set; }
     
    }
}
