/*
 * Azure table row holding an organisation's document-library settings: draft and final library
 * links, field mappings, cloud-save and sync choices and a date format, all stored as strings. The
 * constructor empties each string except ReplaceSignedDoc, which starts as "on".
 */
using System;
using Microsoft.WindowsAzure.Storage.Table;

namespace Cyvivik.eContracts365.TableEntities
{
   public class DocumentLibrarySettingEntity : TableEntity 
    {
       public DocumentLibrarySettingEntity()
        {
        DraftDocumentLibraryLink = "";
        FinalDocumentLibraryLink = "";
        DraftLibraryFieldMapping = "";
        FinalLibraryFieldMapping = "";
        SaveDraftInCloud = "";
        SaveFinalInCloud = "";
        SyncEvent = "";
        CreatedBy = "";
        Organisation = "";
        ModifiedBy = "";
        AllowSaveDraftInCloud = "";
        DateFormat = "";
        // ReplaceSignedDoc defaults to lowercase "on", so a row lacking this column reads back as
        // "on"; an ordinal comparison with "ON" would not match it.
        ReplaceSignedDoc = "on";
        }
       public string DraftDocumentLibraryLink { get; set; }
       public string FinalDocumentLibraryLink { get; set; }
       public string DraftLibraryFieldMapping { get; set; }
       public string FinalLibraryFieldMapping { get; set; }
       public string SaveDraftInCloud { get; set; }
       public string AllowSaveDraftInCloud { get; set; }
       public string DateFormat { get; set; }
       public string SaveFinalInCloud { get; set; }
       public string SyncEvent { get; set; }
       public string CreatedBy { get; set; }
       public string Organisation { get; set; }
       /// <summary>
       /// Created and Modified are non-nullable, so each needs a date from 1601 on before the row
       /// is saved.
       /// </summary>
       public DateTime Created { get; set; }
       public string ModifiedBy { get; set; }
       public DateTime Modified { get; set; }
       public string ReplaceSignedDoc { get; set; }
    }
}
