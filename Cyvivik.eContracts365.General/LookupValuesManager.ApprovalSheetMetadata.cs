/*
 * Reads an account's approval-sheet settings from Azure Table Storage, writes contract-field
 * metadata as XML, and reads a sheet's stored XML metadata back into objects. Every method creates
 * the shared objTableStorage and objErrorLog fields on first use and filters on PartitionKey equal
 * to the account ID. Failures are logged through objErrorLog and not thrown, so callers get
 * whatever the method held at that point: null, an empty string or a partly built string.
 * GetContractFieldsForApprovalSheetAsXML writes a ContractApprovalSheetMetadata root holding
 * Metadata elements. The three metadata readers decode a sheet's stored UTF-8 bytes, escape stray
 * ampersands and map each Metadata element back to an object. The field-group methods look up
 * ApprovalFieldGroups rows by row key, by FieldGroup value, or for the whole account.
 */
using Microsoft.WindowsAzure.Storage.Table;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Xml.Linq;
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.TableEntities;

namespace Cyvivik.eContracts365.General
{
    public partial class LookupValuesManager
    {
        /// <summary>
        /// Returns templates from the ApprovalSheetTemplate table whose ApprovalSheet equals
        /// ConType, sorted by ApprovalSheetTemplateName. The account's whole partition is read into
        /// memory and sorted first. The ConType filter is deferred and runs when the caller
        /// enumerates the result. An account with no templates yields null. Templates that exist
        /// but have no matching ApprovalSheet yield an empty sequence.
        /// </summary>
        public IEnumerable<ApprovalSheetTemplateEntity> GetApprovalSheetTemplateByApprovalSheet(string accountID, string ConType)
        {
            IEnumerable<ApprovalSheetTemplateEntity> output = null;

            try
            {
                // The storage handler is a shared field created on first use, so once any method
                // has run, every method in this class reuses that one instance.
                if (objTableStorage == null) { objTableStorage = new TableStorageHandler(); }

                CloudTable table = objTableStorage.GetTableReference("ApprovalSheetTemplate");
                // CreateIfNotExists lets the query run even where the table was never created; a
                // new, empty table just yields no rows.
                table.CreateIfNotExists();

                TableQuery<ApprovalSheetTemplateEntity> get_all =
                                new TableQuery<ApprovalSheetTemplateEntity>().Where(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID));

                IEnumerable<ApprovalSheetTemplateEntity> lstLookupValues = table.ExecuteQuery(get_all).ToList().OrderBy(a => a.ApprovalSheetTemplateName);
                // This check separates an empty partition, which leaves output null, from a
                // partition with no matching sheet type, which gives an empty sequence.
                if (lstLookupValues.Count() > 0)
                {                    
                    output = lstLookupValues.Where(ST => ST.ApprovalSheet == ConType);
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null) { objErrorLog = new eContracts365ErrorLog(); }
                // Failures are logged at High priority with ConType as extra context and are not
                // rethrown, so output stays null.
                objErrorLog.LogError(ex, "LookupValuesManager : GetApprovalSheetTemplateByApprovalSheet", accountID, LogPriority.High.ToString(), ModuleType.General.ToString(), LogType.Read.ToString(), ConType);
            }
            return output;
        }

        /// <summary>
        /// Builds an XML string that lists contract fields for use as approval sheet metadata.
        /// Fields come from GetContractFieldsPrimaryGroup, ordered numerically by Order, and only
        /// entries named BusinessArea or ContractNumber reach the output. Failures are logged and
        /// the method returns the string as built so far. That string is empty if the failure came
        /// before the root element was written.
        /// </summary>
        public string GetContractFieldsForApprovalSheetAsXML(string accountID)
        {
            string strContractFields = "";
            try
            {
                LookupValuesManager objManager = new LookupValuesManager();
                // Convert.ToInt32 makes the sort numeric, so an Order of "10" sorts after "9"
                // rather than before "2" as a string sort would. The sort is deferred and runs at
                // the FirstOrDefault below, so a non-numeric Order throws there and the catch
                // returns an empty string.
                IEnumerable<ContractFieldsEntity> objContractFields = objManager.GetContractFieldsPrimaryGroup(accountID).OrderBy(u => Convert.ToInt32(u.Order));                
                ContractFieldsEntity ccontractTermNotes = null;
                // If a ContractTermType field is present, the term, date and counterparty-notice
                // fields listed below are excluded.
                ccontractTermNotes = objContractFields.FirstOrDefault(CF => CF.FieldName == "ContractTermType");
                if (ccontractTermNotes != null)
                {
                    objContractFields = objContractFields.Where(CFF => CFF.FieldName != "ContractTermNotes" && CFF.FieldName != "StartDate"
                                                                        && CFF.FieldName != "TermEndDate" && CFF.FieldName != "RequiresAuth" && CFF.FieldName != "RenewalConfirmParticipants"
                                                                        && CFF.FieldName != "CounterpartyNotices" && CFF.FieldName != "CounterpartyNoticesRenewal" && CFF.FieldName != "CounterpartyNoticesCancel"
                                                                        && CFF.FieldName != "NextEvaluationDate" && CFF.FieldName != "EndDate");
                }
                objContractFields = objContractFields.Where(c => c.FieldName == "BusinessArea" || c.FieldName == "ContractNumber");

                // The root element opens here, each remaining field appends one Metadata child,
                // and the root closes after the loop. With no remaining fields the result is an
                // empty ContractApprovalSheetMetadata element.
                strContractFields = "<ContractApprovalSheetMetadata>";
                foreach (ContractFieldsEntity objItem in objContractFields)
                {
                    // Every entry gets the fixed FieldGroup "Contract Information" and
                    // FieldRelatedTo "Contract". Angle brackets in property values are escaped
                    // and "&" is left bare, the stored form that the readers expect.
                    strContractFields = strContractFields + "<Metadata>"
                               + "<FieldName>" + EscapeApprovalMetadataText(objItem.FieldName) + "</FieldName>"
                               + "<FieldType>" + EscapeApprovalMetadataText(objItem.FieldType) + "</FieldType>"
                               + "<Description>" + EscapeApprovalMetadataText(objItem.Description) + "</Description>"
                               + "<FieldGroup>Contract Information</FieldGroup>"
                               + "<FieldHelp>" + EscapeApprovalMetadataText(objItem.FieldHelp) + "</FieldHelp>"
                               + "<FieldRelatedTo>Contract</FieldRelatedTo>"
                               + "<ChoiceValues>" + EscapeApprovalMetadataText(objItem.ChoiceValues) + "</ChoiceValues>"
                               + "<HelpText>" + EscapeApprovalMetadataText(objItem.HelpText) + "</HelpText>"
                               + "<FieldDisplayName>" + EscapeApprovalMetadataText(objItem.FieldDisplayName) + "</FieldDisplayName>";
                    strContractFields = strContractFields + "</Metadata>";
                }
                strContractFields = strContractFields + "</ContractApprovalSheetMetadata>";
            }
            catch (Exception ex)
            {
                if (objErrorLog == null) { objErrorLog = new eContracts365ErrorLog(); }
                // The error is logged under the Approvals module at Information priority and does
                // not propagate.
                objErrorLog.LogError(ex, "LookupValuesManager : GetContractFieldsForApprovalSheetAsXML", accountID, LogPriority.Information.ToString(), ModuleType.Approvals.ToString(), LogType.Read.ToString());
            }
            return strContractFields;
        }

        /// <summary>
        /// Loads one approval sheet by account and row key and turns its stored metadata XML into a
        /// list of field descriptions. First() throws when no row matches; that goes to the catch,
        /// so the caller gets null. Metadata that is absent or empty also gives null, not an empty
        /// list.
        /// </summary>
        public List<ContractApprovalSheetMetadata> GetContractApprovalSheetMetadata(string accountID, string approvalSheetID)
        {
            ContractApprovalSheetsEntity approval = null;
            List<ContractApprovalSheetMetadata> objMetadata = null;            
            try
            {
                if (objTableStorage == null) { objTableStorage = new TableStorageHandler(); }

                // Sheets are keyed by account as PartitionKey and sheet ID as RowKey, so this
                // query matches at most one row.
                CloudTable table = objTableStorage.GetTableReference("ContractApprovalSheets");
                table.CreateIfNotExists();

                TableQuery<ContractApprovalSheetsEntity> get_all =
                                new TableQuery<ContractApprovalSheetsEntity>().Where(
                                TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID), TableOperators.And,
                                TableQuery.GenerateFilterCondition("RowKey", QueryComparisons.Equal, approvalSheetID)));

                approval = table.ExecuteQuery(get_all).First();
                // The metadata is stored as bytes in MetadataInBytes and decoded as UTF-8 into
                // Metadata. Null bytes become an empty string, and the parsing below is skipped.
                approval.Metadata = approval.MetadataInBytes != null ? Encoding.UTF8.GetString(approval.MetadataInBytes) : "";
                var strMetadata = Convert.ToString(approval.Metadata);

                if (!string.IsNullOrEmpty(strMetadata))
                {
                    // Every '&' that does not begin an entity reference is escaped before parsing,
                    // so stored text containing bare ampersands does not make XDocument.Parse throw.
                    strMetadata = Regex.Replace(strMetadata, @"&(?!(?:amp|lt|gt|quot|apos|#[0-9]+|#x[0-9a-fA-F]+);)", "&amp;");
                    // Parse still throws on malformed text after the ampersand escaping, for
                    // example a bare less-than sign inside a value. The catch logs this and null
                    // is returned.
                    XDocument xmlMetadata = XDocument.Parse(strMetadata);
                    if (xmlMetadata.Root != null)
                    {
                        // Each direct Metadata child of the root becomes one object, in document
                        // order. The explicit string cast returns null for a missing child element
                        // instead of throwing, so entries without, say, HelpText still load.
                        objMetadata = (from r in xmlMetadata.Root.Elements("Metadata") select new ContractApprovalSheetMetadata
                        {
                            FieldName = (string)r.Element("FieldName"),
                            FieldType = (string)r.Element("FieldType"),
                            FieldDisplayName = (string)r.Element("FieldDisplayName"),
                            FieldRelatedTo = (string)r.Element("FieldRelatedTo"),
                            ChoiceValues = (string)r.Element("ChoiceValues"),
                            Description = (string)r.Element("Description"),
                            FieldGroup = (string)r.Element("FieldGroup"),
                            FieldHelp = (string)r.Element("FieldHelp"),
                            HelpText = (string)r.Element("HelpText")
                        }).ToList();
                    }
                }                
            }
            catch (Exception ex)
            {
                if (objErrorLog == null) { objErrorLog = new eContracts365ErrorLog(); }
                objErrorLog.LogError(ex, "LookupValuesManager : GetContractApprovalSheetMetadata", accountID, LogPriority.Information.ToString(), ModuleType.Approvals.ToString(), LogType.Read.ToString(), approvalSheetID);
            }
            return objMetadata;
        }

        /// <summary>
        /// Does the same lookup and parsing as GetContractApprovalSheetMetadata but fills
        /// ApprovalSheetField objects. FirstOrDefault returns null when no row matches. The
        /// property access on the next line then throws into the catch, so the caller again gets
        /// null.
        /// </summary>
        public IEnumerable<ApprovalSheetField> GetIEnumContractApprovalSheetMetadata(string accountID, string approvalSheetID)
        {
            ContractApprovalSheetsEntity approval = null;
            List<ApprovalSheetField> objMetadata = null;
            try
            {
                if (objTableStorage == null) { objTableStorage = new TableStorageHandler(); }

                CloudTable table = objTableStorage.GetTableReference("ContractApprovalSheets");
                table.CreateIfNotExists();

                TableQuery<ContractApprovalSheetsEntity> get_all =
                                new TableQuery<ContractApprovalSheetsEntity>().Where(
                                TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID), TableOperators.And,
                                TableQuery.GenerateFilterCondition("RowKey", QueryComparisons.Equal, approvalSheetID)));

                approval = table.ExecuteQuery(get_all).FirstOrDefault();
                approval.Metadata = approval.MetadataInBytes != null ? Encoding.UTF8.GetString(approval.MetadataInBytes) : "";
                var strMetadata = Convert.ToString(approval.Metadata);

                if (!string.IsNullOrEmpty(strMetadata))
                {
                    // For example, "R&D &amp; Legal &#38; Co" becomes "R&amp;D &amp; Legal &#38;
                    // Co"; only the bare ampersand is rewritten. A named entity other than the
                    // five XML ones, such as &nbsp;, is also rewritten, to &amp;nbsp;, and reads
                    // back as literal text.
                    strMetadata = Regex.Replace(strMetadata, @"&(?!(?:amp|lt|gt|quot|apos|#[0-9]+|#x[0-9a-fA-F]+);)", "&amp;");
                    XDocument xmlMetadata = XDocument.Parse(strMetadata);
                    if (xmlMetadata.Root != null)
                    {
                        objMetadata = (from r in xmlMetadata.Root.Elements("Metadata")
                                       select new ApprovalSheetField
                                       {
                                           FieldName = (string)r.Element("FieldName"),
                                           FieldType = (string)r.Element("FieldType"),
                                           FieldDisplayName = (string)r.Element("FieldDisplayName"),
                                           FieldRelatedTo = (string)r.Element("FieldRelatedTo"),
                                           ChoiceValues = (string)r.Element("ChoiceValues"),
                                           Description = (string)r.Element("Description"),
                                           FieldGroup = (string)r.Element("FieldGroup"),
                                           FieldHelp = (string)r.Element("FieldHelp"),
                                           HelpText = (string)r.Element("HelpText")
                                       }).ToList();
                    }
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null) { objErrorLog = new eContracts365ErrorLog(); }
                objErrorLog.LogError(ex, "LookupValuesManager : GetIEnumContractApprovalSheetMetadata", accountID, LogPriority.Information.ToString(), ModuleType.Approvals.ToString(), LogType.Read.ToString(), approvalSheetID);
            }
            return objMetadata;
        }

        /// <summary>
        /// Works like GetContractApprovalSheetMetadata but selects the sheet by its
        /// ContractApprovalSheet property instead of RowKey. That property is not a key, so the
        /// service scans the account's partition. When several sheets share the name, First() takes
        /// the one with the lowest RowKey, because results within a partition come back in RowKey
        /// order.
        /// </summary>
        public List<ContractApprovalSheetMetadata> GetContractApprovalSheetMetadataBySheet(string accountID, string approvalSheetName)
        {
            ContractApprovalSheetsEntity approval = null;
            List<ContractApprovalSheetMetadata> objMetadata = null;
            try
            {
                if (objTableStorage == null) { objTableStorage = new TableStorageHandler(); }

                CloudTable table = objTableStorage.GetTableReference("ContractApprovalSheets");
                table.CreateIfNotExists();

                TableQuery<ContractApprovalSheetsEntity> get_all =
                                new TableQuery<ContractApprovalSheetsEntity>().Where(
                                TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID), TableOperators.And,
                                TableQuery.GenerateFilterCondition("ContractApprovalSheet", QueryComparisons.Equal, approvalSheetName)));

                approval = table.ExecuteQuery(get_all).First();
                approval.Metadata = approval.MetadataInBytes != null ? Encoding.UTF8.GetString(approval.MetadataInBytes) : "";
                var strMetadata = Convert.ToString(approval.Metadata);

                if (!string.IsNullOrEmpty(strMetadata))
                {
                    strMetadata = Regex.Replace(strMetadata, @"&(?!(?:amp|lt|gt|quot|apos|#[0-9]+|#x[0-9a-fA-F]+);)", "&amp;");
                    XDocument xmlMetadata = XDocument.Parse(strMetadata);
                    if (xmlMetadata.Root != null)
                    {
                        objMetadata = (from r in xmlMetadata.Root.Elements("Metadata") select new ContractApprovalSheetMetadata
                        {
                            FieldName = (string)r.Element("FieldName"),
                            FieldType = (string)r.Element("FieldType"),
                            FieldDisplayName = (string)r.Element("FieldDisplayName"),
                            FieldRelatedTo = (string)r.Element("FieldRelatedTo"),
                            ChoiceValues = (string)r.Element("ChoiceValues"),
                            Description = (string)r.Element("Description"),
                            FieldGroup = (string)r.Element("FieldGroup"),
                            FieldHelp = (string)r.Element("FieldHelp"),
                            HelpText = (string)r.Element("HelpText")
                        }).ToList();
                    }
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null) { objErrorLog = new eContracts365ErrorLog(); }
                objErrorLog.LogError(ex, "LookupValuesManager : GetContractApprovalSheetMetadataBySheet", accountID, LogPriority.Information.ToString(), ModuleType.Approvals.ToString(), LogType.Read.ToString(), approvalSheetName);
            }
            return objMetadata;
        }

        /// <summary>
        /// Returns the ApprovalFieldGroups row with the given row key in the account's partition.
        /// It returns null when no such row exists or the read fails.
        /// </summary>
        public ApprovalFieldGroupsEntity GetApprovalFieldGroupDetails(string accountID, string groupID)
        {
            ApprovalFieldGroupsEntity output = null;
            try
            {
                if (objTableStorage == null) { objTableStorage = new TableStorageHandler(); }

                CloudTable table = objTableStorage.GetTableReference("ApprovalFieldGroups");
                table.CreateIfNotExists();

                TableQuery<ApprovalFieldGroupsEntity> get_all =
                                new TableQuery<ApprovalFieldGroupsEntity>().Where(
                                TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID), TableOperators.And,
                                TableQuery.GenerateFilterCondition("RowKey", QueryComparisons.Equal, groupID)));

                IEnumerable<ApprovalFieldGroupsEntity> lstLookupValues = table.ExecuteQuery(get_all);
                // Checking Count() first means a missing row gives null rather than an exception
                // from First(). Each of the two calls enumerates the query result.
                if (lstLookupValues.Count() > 0)
                    output = lstLookupValues.First();
            }
            catch (Exception ex)
            {
                if (objErrorLog == null) { objErrorLog = new eContracts365ErrorLog(); }
                objErrorLog.LogError(ex, "LookupValuesManager : GetApprovalFieldGroupDetails", accountID, LogPriority.Information.ToString(), ModuleType.Approvals.ToString(), LogType.Read.ToString(), groupID);
            }
            return output;
        }
        
        /// <summary>
        /// Maps a FieldGroup value to its FieldGroupName. If approvalSheetID is null or empty, the
        /// sheet is not filtered, so a group value shared by several sheets returns the first match
        /// in RowKey order. With no match, First() throws; the catch logs it and string.Empty is
        /// returned.
        /// </summary>
        public string getFieldGroupName(string accountID, string fieldGroup, string approvalSheetID)
        {
            string output = string.Empty;
            IEnumerable<ApprovalFieldGroupsEntity> lstLookupValues = null;
            try
            {
                if (objTableStorage == null) { objTableStorage = new TableStorageHandler(); }

                CloudTable table = objTableStorage.GetTableReference("ApprovalFieldGroups");
                table.CreateIfNotExists();

                var partFilter = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID);
                // The sheet condition is added only when an ID is given, while the FieldGroup
                // condition below is always added on top.
                if (!string.IsNullOrEmpty(approvalSheetID))
                {
                    partFilter = TableQuery.CombineFilters(partFilter, TableOperators.And, TableQuery.GenerateFilterCondition("ApprovalSheetID", QueryComparisons.Equal, approvalSheetID));
                }

                TableQuery<ApprovalFieldGroupsEntity> get_all =
                                new TableQuery<ApprovalFieldGroupsEntity>().Where(
                                TableQuery.CombineFilters(partFilter, TableOperators.And,
                                TableQuery.GenerateFilterCondition("FieldGroup", QueryComparisons.Equal, fieldGroup)));

                lstLookupValues = table.ExecuteQuery(get_all);
                output = lstLookupValues.Select(s => s.FieldGroupName).First();
            }
            catch (Exception ex)
            {
                if (objErrorLog == null) { objErrorLog = new eContracts365ErrorLog(); }
                objErrorLog.LogError(ex, "LookupValuesManager : getFieldGroupName", approvalSheetID, LogPriority.Information.ToString(), ModuleType.Approvals.ToString(), LogType.Read.ToString(), fieldGroup);
            }
            return output;
        }

        /// <summary>
        /// Returns every field-group row in the account's partition. Unlike the other methods,
        /// which ask the handler for the table, this one reaches it through a table client built
        /// from the storage account.
        /// </summary>
        public IEnumerable<ApprovalFieldGroupsEntity> GetApprovalFieldGroups(string accountID)
        {
            IEnumerable<ApprovalFieldGroupsEntity> output = null;
            try
            {
                if (objTableStorage == null) { objTableStorage = new TableStorageHandler(); }

                var storageAccount = objTableStorage.GetCloudStorageAccount();
                var tableClient = storageAccount.CreateCloudTableClient();

                CloudTable table = tableClient.GetTableReference("ApprovalFieldGroups");
                table.CreateIfNotExists();

                TableQuery<ApprovalFieldGroupsEntity> get_all =
                                new TableQuery<ApprovalFieldGroupsEntity>().Where(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID));

                // The sequence is returned without being enumerated here, so the storage query
                // runs when the caller iterates it.
                output = table.ExecuteQuery(get_all);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null) { objErrorLog = new eContracts365ErrorLog(); }
                // Errors from this method are logged under the name GetContractFieldGroups, so
                // search the log for that name.
                objErrorLog.LogError(ex, "LookupValuesManager : GetContractFieldGroups", accountID, LogPriority.Information.ToString(), ModuleType.Approvals.ToString(), LogType.Read.ToString());
            }
            return output;
        }

        /// <summary>
        /// Finds a field group by matching groupName against the FieldGroup property, the same
        /// filter getFieldGroupName uses, but returns the whole row. It returns null when nothing
        /// matches or the read fails. With an empty approvalSheetID, a group with that value from
        /// any sheet can match, and the one with the lowest RowKey is taken.
        /// </summary>
        public ApprovalFieldGroupsEntity GetApprovalFieldGroupDetailsByGroup(string accountID, string groupName, string approvalSheetID)
        {
            ApprovalFieldGroupsEntity output = null;
            try
            {
                if (objTableStorage == null) { objTableStorage = new TableStorageHandler(); }

                CloudTable table = objTableStorage.GetTableReference("ApprovalFieldGroups");
                table.CreateIfNotExists();

                var partFilter = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID);
                if (!string.IsNullOrEmpty(approvalSheetID))
                {
                    partFilter = TableQuery.CombineFilters(partFilter, TableOperators.And, TableQuery.GenerateFilterCondition("ApprovalSheetID", QueryComparisons.Equal, approvalSheetID));
                }

                TableQuery<ApprovalFieldGroupsEntity> get_all =
                                new TableQuery<ApprovalFieldGroupsEntity>().Where(
                                TableQuery.CombineFilters(partFilter, TableOperators.And,
                                TableQuery.GenerateFilterCondition("FieldGroup", QueryComparisons.Equal, groupName)));

                IEnumerable<ApprovalFieldGroupsEntity> lstLookupValues = table.ExecuteQuery(get_all);
                if (lstLookupValues.Count() > 0)
                    output = lstLookupValues.First();
            }
            catch (Exception ex)
            {
                if (objErrorLog == null) { objErrorLog = new eContracts365ErrorLog(); }
                objErrorLog.LogError(ex, "LookupValuesManager : GetApprovalFieldGroupDetailsByGroup", accountID, LogPriority.Information.ToString(), ModuleType.Approvals.ToString(), LogType.Read.ToString(), groupName);
            }
            return output;
        }
    }
}
