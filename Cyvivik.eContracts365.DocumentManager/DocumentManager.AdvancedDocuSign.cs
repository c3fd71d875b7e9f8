/*
 * Reads one advanced DocuSign settings record for an account from Azure Table Storage, and exposes
 * a static array of Open XML Wordprocessing element types that carry tracked-revision markup in a
 * Word document. The lookup filters on both PartitionKey and RowKey, so it addresses at most one
 * entity. It returns null when nothing matches or when any step throws. Failures are not rethrown;
 * they go to the class's shared error logger, which is created on first need. The type array is
 * public and static, so other code can read it without an instance.
 */
using System;
using System.Linq;
using Microsoft.WindowsAzure.Storage.Table;
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.TableEntities;
using Microsoft.WindowsAzure.Storage.Blob;
using Cyvivik.eContracts365.StorageHandler;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Queue;
using Cyvivik.eContracts365.ContractManager;
using Cyvivik.eContracts365.UtilityManager;
using System.Web.Configuration;
using System.ServiceModel;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Wordprocessing;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Office2013.Word;


using ExclMain = DocumentFormat.OpenXml.Office.CustomUI;
using LinqKit;
using System.Diagnostics.Contracts;
using Microsoft.WindowsAzure.Storage.Auth;
using Microsoft.WindowsAzure.Storage.File;
using Microsoft.Azure;
using System.Web;

using ScriptDocument = DocumentFormat.OpenXml.CustomXmlSchemaReferences;
using DocFontTable = DocumentFormat.OpenXml.Wordprocessing;
using DocumentSettings = DocumentFormat.OpenXml.Wordprocessing;
using DocumentFormat.OpenXml.CustomProperties;

namespace Cyvivik.eContracts365.DocumentManager
{
    public partial class DocumentManager
    {

        /// <summary>
        /// Looks up the AdvancedDocuSign entity whose PartitionKey is the account ID and whose
        /// RowKey is the given key; callers must handle a null result.
        /// </summary>
        public AdvancedDocuSign GetAdvanceDocuSignDetails(string accountID, string rowKey)
        {
            // Stays null unless the query finds an entity, so every failure path below falls
            // through to return null.
            AdvancedDocuSign advanceDocuSignDetails = null;
            try
            {
                TableStorageHandler tableStorageHandler = new TableStorageHandler();
                CloudTable table = tableStorageHandler.GetTableReference("AdvancedDocuSignDetails");
                // Ensures the table exists before querying, so a first call against a fresh store
                // finds an empty table and yields no rows instead of failing on a missing table.
                table.CreateIfNotExists();

                // Both conditions are joined with And; for example accountID "A1" and rowKey "R1"
                // give the filter (PartitionKey eq 'A1') and (RowKey eq 'R1').
                TableQuery<AdvancedDocuSign> advancedDocuSignQuery = new TableQuery<AdvancedDocuSign>()
                                                .Where(TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID),
                                                       TableOperators.And,
                                                        TableQuery.GenerateFilterCondition("RowKey", QueryComparisons.Equal, rowKey)));
                // FirstOrDefault gives null when no entity matches; since the two keys together
                // identify a single entity, at most one row can come back.
                advanceDocuSignDetails = table.ExecuteQuery(advancedDocuSignQuery).FirstOrDefault();

            }
            catch (Exception ex)
            {
                // The error logger is a shared field that is created lazily here, so it is only
                // built once some call has failed.
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // Logs at Normal priority under the Documents module, passing the account ID and
                // row key as context so the failed lookup can be traced.
                objErrorLog.LogError(ex, "DocumentManager : GetAdvanceDocuSignDetails", accountID, LogPriority.Normal.ToString(), ModuleType.Documents.ToString(), LogType.Error.ToString(), rowKey);
            }
            return advanceDocuSignDetails;
        }

        /// <summary>
        /// Lists Wordprocessing element types for tracked insertions, deletions, moves and property
        /// changes, such as Inserted, Deleted, MoveFrom and RunPropertiesChange.
        /// </summary>
        public static System.Type[] trackedRevisionsElements =
        {
        typeof(DocumentFormat.OpenXml.Wordprocessing.CellDeletion),
        typeof (DocumentFormat.OpenXml.Wordprocessing.CellInsertion),
        typeof (DocumentFormat.OpenXml.Wordprocessing.CellMerge),
        typeof (DocumentFormat.OpenXml.Wordprocessing.CustomXmlDelRangeEnd),
        typeof (DocumentFormat.OpenXml.Wordprocessing.CustomXmlDelRangeStart),
        typeof (DocumentFormat.OpenXml.Wordprocessing.CustomXmlInsRangeEnd),
        typeof (DocumentFormat.OpenXml.Wordprocessing.CustomXmlInsRangeStart),
        typeof (DocumentFormat.OpenXml.Wordprocessing.Deleted),
        typeof (DocumentFormat.OpenXml.Wordprocessing.DeletedFieldCode),
        typeof (DocumentFormat.OpenXml.Wordprocessing.DeletedMathControl),
        typeof (DocumentFormat.OpenXml.Wordprocessing.DeletedRun),
        typeof (DocumentFormat.OpenXml.Wordprocessing.DeletedText),
        typeof (DocumentFormat.OpenXml.Wordprocessing.Inserted),
        typeof (DocumentFormat.OpenXml.Wordprocessing.InsertedMathControl),
        typeof (DocumentFormat.OpenXml.Wordprocessing.InsertedMathControl),
        typeof (DocumentFormat.OpenXml.Wordprocessing.InsertedRun),
        typeof (DocumentFormat.OpenXml.Wordprocessing.MoveFrom),
        typeof (DocumentFormat.OpenXml.Wordprocessing.MoveFromRangeEnd),
        typeof (DocumentFormat.OpenXml.Wordprocessing.MoveFromRangeStart),
        typeof (DocumentFormat.OpenXml.Wordprocessing.MoveTo),
        typeof (DocumentFormat.OpenXml.Wordprocessing.MoveToRangeEnd),
        typeof (DocumentFormat.OpenXml.Wordprocessing.MoveToRangeStart),
        typeof (DocumentFormat.OpenXml.Wordprocessing.MoveToRun),
        typeof (DocumentFormat.OpenXml.Wordprocessing.NumberingChange),
        typeof (DocumentFormat.OpenXml.Wordprocessing.ParagraphMarkRunPropertiesChange),
        typeof (DocumentFormat.OpenXml.Wordprocessing.ParagraphPropertiesChange),
        typeof (DocumentFormat.OpenXml.Wordprocessing.RunPropertiesChange),
        typeof (DocumentFormat.OpenXml.Wordprocessing.SectionPropertiesChange),
        typeof (DocumentFormat.OpenXml.Wordprocessing.TableCellPropertiesChange),
        typeof (DocumentFormat.OpenXml.Wordprocessing.TableGridChange),
        typeof (DocumentFormat.OpenXml.Wordprocessing.TablePropertiesChange),
        typeof (DocumentFormat.OpenXml.Wordprocessing.TablePropertyExceptionsChange),
        typeof (DocumentFormat.OpenXml.Wordprocessing.TableRowPropertiesChange)
        };
    }
}
