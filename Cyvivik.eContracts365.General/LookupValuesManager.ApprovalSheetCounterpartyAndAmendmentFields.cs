/*
 * Builds the lists of fields an approval sheet can draw on, and edits the list of fields stored on
 * a sheet. Counterparty fields merge two sources into one list: the account's custom field rows in
 * the CounterpartyFields table, and the public properties of CounterpartyEntity found by
 * reflection. Amendment fields come only from AmendmentsEntity properties, filtered by a fixed
 * exclusion list. Removing a field reads the contract type's current metadata, rebuilds its XML
 * without the named field and merges it back as UTF-8 bytes. All three methods create the shared
 * storage and error-log objects only when they are still null, and they log exceptions instead of
 * throwing them.
 */
using ICSharpCode.SharpZipLib.Zip;
using System;
using System.Collections.Generic;
using System.Linq;
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.TableEntities;
using Cyvivik.eContracts365.StorageHandler;
using Microsoft.WindowsAzure.Storage.Table;
using System.Reflection;
using Microsoft.WindowsAzure.Storage.Blob;
using Cyvivik.eContracts365.ReportManager;
namespace Cyvivik.eContracts365.General
{
    public partial class LookupValuesManager
    {
        #region Approval Sheet


        /// <summary>
        /// Returns the account's counterparty custom fields together with built-in
        /// CounterpartyEntity properties, with storage system fields removed, one entry per field
        /// name, sorted by display name. Returns null on error, and an empty sequence when the
        /// account has no custom fields.
        /// </summary>
        public IEnumerable<ApprovalSheetField> GetCounterpartyFieldsforApprovalSheet(string accountID)
        {
            IEnumerable<CounterpartyFieldsEntity> iFields = null;
            IEnumerable<ApprovalSheetField> iappv = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                CloudTable objCloudBlobContainer = objTableStorage.GetTableReference("CounterpartyFields");
                objCloudBlobContainer.CreateIfNotExists();
                // Rows are partitioned by account ID, so this filter returns only this account's
                // custom field definitions.
                TableQuery<CounterpartyFieldsEntity> query = new TableQuery<CounterpartyFieldsEntity>().Where(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID));
                iFields = objCloudBlobContainer.ExecuteQuery(query).OrderBy(a => a.FieldDisplayName);
                // When the account has no counterparty fields, the method returns an empty
                // sequence, and reflection-based fields are not added either.
                if (iFields.Count() > 0)
                {
                    // Description, FieldHelp and HelpText are all filled with the field's
                    // FieldName. ToList fixes the projection, so the later steps reuse these same
                    // objects.
                    iappv = iFields.Select(r => new ApprovalSheetField {FieldName = r.FieldName, FieldType = r.FieldType, FieldDisplayName = r.FieldDisplayName, FieldRelatedTo="Counterparty", ChoiceValues = r.ChoiceValues, Description = r.FieldName, FieldGroup = "Counterparty Information", FieldHelp = r.FieldName, HelpText = r.FieldName }).ToList();


                    Type type = typeof(CounterpartyEntity);
                    PropertyInfo[] properties = type.GetProperties();
                    List<string> NotRequiredFields = new List<string>() { "RowKey", "Timestamp", "PartitionKey", "ETag", "Modified", "ModifiedBy", "BusinessAreaPath" };

                    // These are the names of custom fields other than File Upload ones. A
                    // CounterpartyEntity property that shares one of these names gets no
                    // reflection entry, so the custom definition, with its choice values, stands
                    // in for it.
                    var ContractFieldsTb = iappv.Where(r => r.FieldType.Trim() != "File Upload").Select(x => x.FieldName).ToList().OrderBy(x => x);
                    var contrFields = properties.Select(x => x.Name).ToList().OrderBy(x => x);
                    // req holds the property names that have no matching custom field. For
                    // example, properties Name, Email and Phone with a custom Email field leave
                    // Name and Phone.
                    var req = contrFields.Where(x => !ContractFieldsTb.Contains(x)).ToList();
                    var reqProperties = properties.Where(x => req.Contains(x.Name)).AsEnumerable();

                    List<ApprovalSheetField> fields = new List<ApprovalSheetField>();
                    foreach (PropertyInfo p in reqProperties)
                    {
                        ApprovalSheetField objfield = new ApprovalSheetField();
                        objfield.FieldName = p.Name;
                        objfield.FieldRelatedTo = "Counterparty";
                        objfield.FieldGroup = "Counterparty Information";
                        objfield.FieldDisplayName = p.Name;
                        objfield.ChoiceValues = "";
                        // The type is picked from the CLR type name.
                        // "System.Nullable`1[System.DateTime]" contains "Date" and gives Date, and
                        // "System.Int32" gives Number. "System.Boolean" and "System.String" match
                        // none of the checks and fall through to Single Line Text.
                        objfield.FieldType = p.PropertyType.ToString().Contains("Date") ? "Date" : p.PropertyType.ToString().Contains("Int") ? "Number" : p.PropertyType.ToString().Contains("Double") ? "Number" : "Single Line Text";
                        fields.Add(objfield);
                    }
                    iappv = iappv.Concat(fields.AsEnumerable());
                    // The listed table-system and bookkeeping names are removed after the merge,
                    // so they drop out whether they came from reflection or from a custom row.
                    iappv = iappv.Where(e => !NotRequiredFields.Contains(e.FieldName));
                    // Only the first entry per FieldName is kept. Custom rows come before
                    // reflection entries in the concatenation, so a custom File Upload field that
                    // shares a property name wins over that property, and repeated custom names
                    // collapse to one entry.
                    iappv = iappv.GroupBy(x => x.FieldName).Select(g => g.First()).ToList();
                    // This final sort by display name is the order callers see; the OrderBy on the
                    // query result only ordered the projection input.
                    iappv = iappv.OrderBy(x => x.FieldDisplayName);
                }
                else
                    iappv = new List<ApprovalSheetField>();
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, @"LookupValuesManager : GetCounterpartyFieldsforApprovalSheet", accountID, LogPriority.Medium.ToString(), ModuleType.Counterparty.ToString(), LogType.eContracts365.ToString());
            }
            // After a logged exception, the caller gets whatever iappv held at that moment: null
            // if the failure came before the first projection, otherwise a partly processed list.
            return iappv;
        }


        public void RemoveApprovalFieldFromApprovalSheet(string accountID, string contracttypeid, string fieldname)
        {
            try
            {
                if(objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                // The whole current field list for this contract type is read and then rewritten
                // in full, so the merge replaces the stored list rather than editing a single
                // entry.
                var collection = GetIEnumContractApprovalSheetMetadata(accountID, contracttypeid);

                var ApprovalSheetFieldCollectionToDelete = collection.Where(u => u.FieldName == fieldname);
                // Except keeps every field whose FieldName differs from fieldname. As a set
                // operation, it also drops entries equal to an earlier one under
                // ApprovalSheetField's equality. A name that matches nothing rewrites the list as
                // it was read.
                var Final = collection.ToList().Except(ApprovalSheetFieldCollectionToDelete.ToList());

                string xml = string.Empty;



                ///get xml for metadata column
                xml = "<ContractApprovalSheetMetadata>";
                // Each remaining field becomes one Metadata element with nine children in a fixed
                // order. With no fields left, the result is only the empty root element.
                foreach (ApprovalSheetField a in Final)
                {
                    // Angle brackets in field values are escaped, so a value containing '<'
                    // cannot break the markup; "&" is left bare, the stored form that the
                    // readers escape before parsing.
                    xml = xml + "<Metadata><FieldName>" + EscapeApprovalMetadataText(a.FieldName) + "</FieldName>";
                    xml = xml + "<FieldType>" + EscapeApprovalMetadataText(a.FieldType) + "</FieldType>";
                    xml = xml + "<Description>" + EscapeApprovalMetadataText(a.Description) + "</Description>";
                    xml = xml + "<FieldGroup>" + EscapeApprovalMetadataText(a.FieldGroup) + "</FieldGroup>";
                    xml = xml + "<FieldHelp>" + EscapeApprovalMetadataText(a.FieldHelp) + "</FieldHelp>";
                    xml = xml + "<FieldRelatedTo>" + EscapeApprovalMetadataText(a.FieldRelatedTo) + "</FieldRelatedTo>";
                    xml = xml + "<ChoiceValues>" + EscapeApprovalMetadataText(a.ChoiceValues) + "</ChoiceValues>";
                    xml = xml + "<HelpText>" + EscapeApprovalMetadataText(a.HelpText) + "</HelpText>";
                    xml = xml + "<FieldDisplayName>" + EscapeApprovalMetadataText(a.FieldDisplayName) + "</FieldDisplayName>";
                    xml = xml + "</Metadata>";
                }
                xml = xml + "</ContractApprovalSheetMetadata>";
                ContractApprovalSheetsEntity objcbas = new ContractApprovalSheetsEntity();
                // The stored entity is fetched so that its keys and other columns come along; the
                // object constructed on the line before is simply replaced.
                objcbas = GetContractApprovalSheetDetails(accountID, contracttypeid);
                // An ETag of "*" makes the merge unconditional, so a change saved by anyone else
                // since the read is overwritten rather than rejected.
                objcbas.ETag = "*";
                objcbas.Metadata = xml;
                // The XML is stored as UTF-8 bytes in MetadataInBytes, and the text column is then
                // blanked, so readers must take the metadata from the byte column.
                objcbas.MetadataInBytes = System.Text.Encoding.UTF8.GetBytes(Convert.ToString(objcbas.Metadata != null ? objcbas.Metadata : ""));
                objcbas.Metadata = "";
                objTableStorage.Merge("ContractApprovalSheets", objcbas, true);

            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // Failures are logged as Critical together with the contract type and field name.
                // The method then returns normally, so a caller cannot tell whether the field was
                // removed.
                objErrorLog.LogError(ex, "LookupValuesManager : RemoveApprovalFieldFromApprovalSheet", accountID, LogPriority.Critical.ToString(), ModuleType.Contract.ToString(),LogType.eContracts365.ToString(), contracttypeid,fieldname);
            }
        }

        #endregion

        #region "Amendment"
        public IEnumerable<ApprovalSheetField> GetAmendmentFieldsforApprovalSheet(string accountID)
        {
            IEnumerable<ApprovalSheetField> iappv = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
              


                // Amendment fields come only from AmendmentsEntity's public properties. There is
                // no per-account table here, so every account gets the same list.
                Type type = typeof(AmendmentsEntity);
                PropertyInfo[] properties = type.GetProperties();
                ///NOT REQUIRED
                List<string> NotRequiredFields = new List<string>() { "NextTermEndDate", "AutoContractRenewTermCount", "ResendRequiresAuth",
                         "RenewalConfirmParticipantsXML", "InitialTermEndDate", "NextTermStartDate", "RenewalConfirmOverall",
                         "ContractConfirmSendDateNextCC", "CounterpartyNoticesRenewalDate", "CounterpartyNoticesCancelDate", "ID", "Stage", "Tags",
                         "RelatedContractID", "NeedApprovalForRenewal", "PreviousStatus", "NeedApprovalForExtension", "NeedApprovalForAmendment", "InRecycleBin", "DraftDocumentsUrl",
                         "StatusChangedAlert", "RenewalRemaining", "CustomPermission", "ReadOnlyPermissions", "ReadWritePermissions", "FullControlPermissions", "IsPublic",
                         "RenewalNotes", "RenewalChecklist", "RenewalChecklistAmendments", "ApprovalWorkflow", "RenewWorkflow", "BusinessAreaPath", "ContractDocumentsUrl",
                         "AmendmentDocumentsUrl", "ProjectTask", "RelatedRequestID", "AutoIncrmentNumber", "LicenceType", "LastActivityBy", "LastActivity",
                         "StatusNew", "StatusAwaitingApp", "StatusApproved", "StatusAwaitingReview", "StatusReview", "StatusInNegotiation", "StatusNegotiationComp", "StatusAwaitingSign",
                         "StatusSigned", "Modified", "ModifiedBy", "StatusDateChangedOn", "RowKey", "Timestamp", "PartitionKey", "ETag",
                         "Status", "RequestTitle", "RequestID", "RequestedBy", "NegotiationRequired",
                         "LastSignedDate", "LastReviewedDate", "LastApprovedOrDeclinedDate",
                         "IsSigned", "IsReviewed", "IsDocumentAvailable", "ContractID", "AttachmentURLs",
                         "Approvers",
                         "ApprovedOrDeclined", "ApprovedBy",
                         "CreatedBy", "Created"

                     };
                ///NOT REQUIRED

                var req = properties.AsEnumerable();



                List<ApprovalSheetField> fields = new List<ApprovalSheetField>();
                // Every property is turned into a field first, and the exclusions are applied
                // afterwards, by name.
                foreach (PropertyInfo p in req)
                {
                    ApprovalSheetField objfield = new ApprovalSheetField();
                    objfield.FieldName = p.Name;
                    objfield.FieldRelatedTo = "Amendment";
                    objfield.FieldGroup = "Amendment Information";
                    // The display name is SplitCamelCase applied to the property name, whereas
                    // counterparty reflection fields keep the raw property name.
                    objfield.FieldDisplayName = SplitCamelCase(objfield.FieldName);
                    objfield.ChoiceValues = "";
                    // This uses the same CLR type-name mapping as the counterparty fields, so
                    // DateTime properties become Date, and Int and Double properties become
                    // Number.
                    objfield.FieldType = p.PropertyType.ToString().Contains("Date") ? "Date" : p.PropertyType.ToString().Contains("Int") ? "Number" : p.PropertyType.ToString().Contains("Double") ? "Number" : "Single Line Text";
                    fields.Add(objfield);
                }
                iappv = fields.AsEnumerable();
                iappv = iappv.Where(r => r.FieldType.Trim() != "File Upload").ToList();
                // The exclusion filter and the sort are deferred, so they run each time the caller
                // enumerates the result, reading from the list built at the previous step.
                iappv = iappv.Where(e => !NotRequiredFields.Contains(e.FieldName));
                iappv = iappv.OrderBy(x => x.FieldDisplayName);
            }

            catch(Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, @"LookupValuesManager : GetCounterpartyFieldsforApprovalSheet", accountID, LogPriority.Medium.ToString(), ModuleType.Counterparty.ToString(), LogType.eContracts365.ToString());
            }
            // If an exception occurred, null is returned unless iappv had already been assigned.
            return iappv;
        }
        #endregion
    }
}
