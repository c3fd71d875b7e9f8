/*
 * Reads and writes contract field groups and contract field records in table storage, with every
 * row partitioned by account ID. Each method creates the shared objTableStorage and objErrorLog
 * fields on first use, catches any exception, logs it under the method's name, and then returns
 * null (queries) or simply returns (writes). Deleting a group first rebuilds the metadata XML of
 * its parent contract type or approval sheet from the fields outside that group. It stores that
 * XML as UTF-8 bytes and merges the parent record, and only then deletes the group row. Updating a
 * group fills in the group name and order from the stored row when both arrive empty.
 */
#region Namespaces

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.StorageHandler;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Table;
using Cyvivik.eContracts365.TableEntities;
using System.Xml.Serialization;
#endregion

namespace Cyvivik.eContracts365.General
{
    public partial class LookupValuesManager
    {
        #region Managing Contract Fields ID & Group 

        /// <summary>
        /// Get All Contract Field Groups
        /// </summary>
        /// <returns></returns>
        public IEnumerable<ContractFieldGroupsEntity> GetContractFieldGroupsByContractTypeID(string accountID, string ContractTypeID)
        {
            // Stays null when the query setup throws, so callers must treat null as a failure, not
            // as "no groups".
            IEnumerable<ContractFieldGroupsEntity> objList = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                CloudStorageAccount objStorage = objTableStorage.GetCloudStorageAccount();
                CloudTableClient objTableClient = objStorage.CreateCloudTableClient();
                CloudTable objTable = objTableClient.GetTableReference("ContractFieldGroups");
                // A missing table is created empty, so the first call for a new store returns no
                // rows instead of failing.
                objTable.CreateIfNotExists();
                // Matches rows on both the account partition and the ContractTypeID property, so
                // groups of other accounts never mix in even when type IDs coincide.
                TableQuery<ContractFieldGroupsEntity> objQuery = new TableQuery<ContractFieldGroupsEntity>().Where(
                TableQuery.CombineFilters(
                 TableQuery.GenerateFilterCondition("PartitionKey", "eq", accountID),
                 "and", TableQuery.GenerateFilterCondition("ContractTypeID", "eq", ContractTypeID)));
                // The enumerable is returned as is and is not copied into a list here.
                objList = objTable.ExecuteQuery(objQuery);
            }
            catch (Exception ex)
            {
                // The logger is also created lazily and kept on the instance, so later failures
                // reuse it.
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // Read failures are logged at High priority. The write methods below log at
                // Medium.
                objErrorLog.LogError(ex, "LookupValuesManager : GetContractFieldGroupsByContractTypeID", accountID,
                    LogPriority.High.ToString(),
                    ModuleType.Contract.ToString(), LogType.Error.ToString(), ContractTypeID);
            }
            return objList;
        }
 
        /// <summary>
        /// Add New Contract Field Groups
        /// </summary>
        /// <returns></returns>
        public void AddContractFieldGroup(string accountID, ContractFieldGroupsEntity contractFieldGroupsEntity)
        {
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                // Whatever keys the caller set are overwritten. The partition always becomes the
                // account and the row key is freshly generated, so each call adds a new row rather
                // than replacing one.
                contractFieldGroupsEntity.PartitionKey = accountID;
                contractFieldGroupsEntity.RowKey = objTableStorage.GenerateRowKey();
                objTableStorage.InsertItem("ContractFieldGroups", contractFieldGroupsEntity, true);
            }
                        catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // The entity is serialized to XML so the log entry records what was being written.
                // If that serialization itself throws, the new exception leaves this catch block
                // unlogged.
                StringWriter sw = new StringWriter();
                XmlSerializer serializer = new XmlSerializer(contractFieldGroupsEntity.GetType());
                serializer.Serialize(sw, contractFieldGroupsEntity);

                objErrorLog.LogError(ex, "LookupValuesManager : AddContractFieldGroup", accountID,
                   LogPriority.Medium.ToString(),
                   ModuleType.Contract.ToString(), LogType.Error.ToString(),sw.ToString());
            }
        }

        /// <summary>
        /// Update Contract Field Groups
        /// </summary>
        /// <returns></returns>
        public void UpdateContractFieldGroup(string accountID,string entityID, ContractFieldGroupsEntity contractFieldGroupsEntity)
        {
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                // The row is addressed by account and entityID, so the caller's entity only needs
                // the properties to change.
                contractFieldGroupsEntity.PartitionKey = accountID;
                contractFieldGroupsEntity.RowKey = entityID;
                // The "*" ETag makes the table write unconditional, so it overwrites concurrent
                // changes instead of failing on a version mismatch.
                contractFieldGroupsEntity.ETag = "*";
                // Loaded on every call, though it is only read when both Order and FieldGroup are
                // empty. If no such row exists and both are empty, reading it throws and the
                // update is only logged.
                ContractFieldGroupsEntity objGroupDetails = GetContractFieldGroupDetails(accountID, entityID);

                // Only when both are blank are both copied from storage. For example, Order "" and
                // FieldGroup null take the stored name and order. If Order is "3" and FieldGroup
                // is empty, nothing is copied.
                if(string.IsNullOrEmpty(contractFieldGroupsEntity.Order) && string.IsNullOrEmpty(contractFieldGroupsEntity.FieldGroup))
                {
                    contractFieldGroupsEntity.FieldGroup = objGroupDetails.FieldGroup;
                    contractFieldGroupsEntity.Order = objGroupDetails.Order;
                }

                // Merge goes to the same table the add method inserts into, keyed by the partition
                // and row key set above.
                objTableStorage.Merge("ContractFieldGroups", contractFieldGroupsEntity, true);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // Serializes the incoming entity for the log as the add method does, and passes
                // entityID as well so the target row can be identified.
                StringWriter sw = new StringWriter();
                XmlSerializer serializer = new XmlSerializer(contractFieldGroupsEntity.GetType());
                serializer.Serialize(sw, contractFieldGroupsEntity);
                objErrorLog.LogError(ex, "LookupValuesManager : UpdateContractFieldGroup", accountID,
                 LogPriority.Medium.ToString(),
                 ModuleType.Contract.ToString(), LogType.Error.ToString(),entityID, sw.ToString());
            }
        }

        /// <summary>
        /// remove field group
        /// </summary>
        /// <returns></returns>
        public void DeleteContractFieldGroup(string accountID, string entityID)
        {
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                // The group row supplies both the contract type whose metadata is rebuilt and the
                // group name used to pick out the fields to drop. If the row is missing, the next
                // steps throw and the delete is only logged.
                ContractFieldGroupsEntity objContractFieldGroupNameDetails = GetContractFieldGroupDetails(accountID, entityID);
                LookupValuesManager objLookupValuesManager = new LookupValuesManager();
                // get all fields

                IEnumerable<ContractFieldsEntity> objFields = GetIEnumContractTypeMetadata(accountID, objContractFieldGroupNameDetails.ContractTypeID);
                // Matches by exact, case-sensitive string equality of the field's FieldGroup
                // against the group's name.
                IEnumerable<ContractFieldsEntity> objGroupFields = objFields.Where(u => u.FieldGroup == objContractFieldGroupNameDetails.FieldGroup);
         
                // Except keeps the fields not in the group, using the entity type's equality. As a
                // set operation it also yields each remaining element only once.
                IEnumerable<ContractFieldsEntity> objRemovedFields = objFields.ToList().Except(objGroupFields.ToList());

                string strMetaData = string.Empty;
                // The root element is written even when no fields remain, so an empty result is
                // "<ContractTypeMetadata></ContractTypeMetadata>" rather than an empty string.
                strMetaData = "<ContractTypeMetadata>";


                // One <Metadata> element is appended per kept field, in the order the metadata
                // source returned them.
                foreach (ContractFieldsEntity oContractField in objRemovedFields)
                {
                    // A null or empty form setting defaults to "Show", and other values are
                    // trimmed. For example, null gives "Show" and " Hide " gives "Hide". The same
                    // rule applies to the finalizing and closeout settings.
                    string strNewFormDisplay = oContractField.Newform != null && oContractField.Newform != "" ? oContractField.Newform.Trim() : "Show";
                    string strFinalizingDisplay = oContractField.Finalizingfrom != null && oContractField.Finalizingfrom != "" ? oContractField.Finalizingfrom.Trim() : "Show";
                    string strCloseoutDisplay = oContractField.Closeoutform != null && oContractField.Closeoutform != "" ? oContractField.Closeoutform.Trim() : "Show";


                    // Field values are concatenated into the XML as they stand. No escaping is
                    // applied here, unlike the XmlText calls in the approval sheet version.
                    strMetaData = strMetaData + "<Metadata>" + "<FieldName>" + oContractField.FieldName + "</FieldName>" + "<FieldType>" + oContractField.FieldType + "</FieldType>"
                    + "<ChoiceValues>" + oContractField.ChoiceValues + "</ChoiceValues>" + "<Description>" + oContractField.Description + "</Description>" + "<FieldGroup>"
                    + oContractField.FieldGroup + "</FieldGroup>" + "<FieldHelp>" + oContractField.FieldHelp + "</FieldHelp>" + "<HelpText>" + oContractField.HelpText + "</HelpText>" + "<FeaturedMetadata>" + oContractField.FeaturedMetadata + "</FeaturedMetadata>" + "<FinancialField>" + oContractField.FinancialField + "</FinancialField>" + "<FieldDisplayName>" + oContractField.FieldDisplayName + "</FieldDisplayName>" +
                    "<Newform>" + strNewFormDisplay.Trim() + "</Newform>" + "<Finalizingfrom>" + strFinalizingDisplay.Trim() + "</Finalizingfrom>" + "<Closeoutform>" + strCloseoutDisplay.Trim() + "</Closeoutform>" +
                    "<CustomFieldsGroupName>" + oContractField.CustomFieldsGroupName + "</CustomFieldsGroupName>" + "<CommentYes>" + oContractField.CommentYes + "</CommentYes>" + "<CommentNo>" + oContractField.CommentNo +
                    "</CommentNo>" + "<Country>" + oContractField.Country + "</Country>" + "<CommentRequired>" + oContractField.CommentRequired + "</CommentRequired>" + "<DefaultURL>" + oContractField.DefaultURL + "</DefaultURL></Metadata>";

                }
                strMetaData = strMetaData + "</ContractTypeMetadata>";

                ContractTypesEntity objContractTypesEntityDetails = new ContractTypesEntity();
                // The parent contract type record is fetched fresh, and only its metadata is
                // replaced before the merge.
                objContractTypesEntityDetails = GetContractTypeDetails(accountID, objContractFieldGroupNameDetails.ContractTypeID);
                objContractTypesEntityDetails.ETag = "*";
                objContractTypesEntityDetails.Metadata = strMetaData;
                // The XML is stored as UTF-8 bytes, with a null Metadata treated as "". The text
                // property is then blanked so the merged row keeps the XML only in
                // MetadataInBytes.
                objContractTypesEntityDetails.MetadataInBytes = System.Text.Encoding.UTF8.GetBytes(System.Convert.ToString(objContractTypesEntityDetails.Metadata != null ? objContractTypesEntityDetails.Metadata : ""));
                objContractTypesEntityDetails.Metadata = "";
                // The parent is updated before the group row is deleted. If this merge throws, the
                // group row stays and the metadata is unchanged.
                objTableStorage.Merge("ContractTypes", objContractTypesEntityDetails, true);

                // Deletes the group row as it was loaded above, so its keys identify the row to
                // remove.
                objTableStorage.Delete("ContractFieldGroups", objContractFieldGroupNameDetails, true);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // Only entityID is logged, not the rebuilt metadata.
                objErrorLog.LogError(ex, "LookupValuesManager : DeleteContractFieldGroup", accountID,
                 LogPriority.Medium.ToString(),
                 ModuleType.Contract.ToString(), LogType.Error.ToString(),entityID);
            }
        }


        /// <summary>
        /// remove field group
        /// </summary>
        /// <returns></returns>
        public void DeleteApprovalFieldGroup(string accountID, string entityID)
        {
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                // Same sequence as the contract field group delete, but for approval sheets: the
                // group row names the approval sheet and the group whose fields are removed.
                ApprovalFieldGroupsEntity objApprovalFieldGroupNameDetails = GetApprovalFieldGroupDetails(accountID, entityID);
           
                // get all fields

                IEnumerable<ApprovalSheetField> objFields = GetIEnumContractApprovalSheetMetadata(accountID, objApprovalFieldGroupNameDetails.ApprovalSheetID);
                // Selects the fields whose FieldGroup equals the group name by exact string
                // comparison. Those fields are removed from the approval sheet metadata.
                IEnumerable<ApprovalSheetField> objGroupFields = objFields.Where(u => u.FieldGroup == objApprovalFieldGroupNameDetails.FieldGroup);

                IEnumerable<ApprovalSheetField> objRemovedFields = objFields.ToList().Except(objGroupFields.ToList());

                string strMetaData = string.Empty;
           

                    // Unlike the contract version, the XML is built only when at least one field
                    // remains. Otherwise strMetaData stays empty and the sheet is saved with zero
                    // metadata bytes.
                    if (objRemovedFields.Count() > 0)
                    {
                        strMetaData = "<ContractApprovalSheetMetadata>";

                        foreach (ApprovalSheetField objApprovalSheetMetadata in objRemovedFields)
                        {
                            // Description, ChoiceValues and HelpText go through XmlText before
                            // insertion. The other values are concatenated as they stand.
                            strMetaData = strMetaData + "<Metadata>" + "<FieldName>" + objApprovalSheetMetadata.FieldName + "</FieldName>" +
                          "<FieldType>" + objApprovalSheetMetadata.FieldType + "</FieldType>" +
                          "<Description>" + XmlText(objApprovalSheetMetadata.Description) + "</Description>" + "<FieldGroup>" + objApprovalSheetMetadata.FieldGroup +
                          "</FieldGroup>" + "<FieldHelp>" + objApprovalSheetMetadata.FieldHelp + "</FieldHelp>" + "<FieldRelatedTo>" + objApprovalSheetMetadata.FieldRelatedTo +
                          "</FieldRelatedTo>" + "<ChoiceValues>" + XmlText(objApprovalSheetMetadata.ChoiceValues) + "</ChoiceValues>" +
                          "<HelpText>" + XmlText(objApprovalSheetMetadata.HelpText) + "</HelpText>" +
                          "<FieldDisplayName>" + objApprovalSheetMetadata.FieldDisplayName + "</FieldDisplayName>";
                            strMetaData = strMetaData + "</Metadata>";
                        }
                        strMetaData = strMetaData + "</ContractApprovalSheetMetadata>";
                    }
                

                ContractApprovalSheetsEntity objContractApprovalSheetsEntity = new ContractApprovalSheetsEntity();
                // The approval sheet row is re-read so that the merge below changes only its
                // metadata.
                objContractApprovalSheetsEntity = GetContractApprovalSheetDetails(accountID, objApprovalFieldGroupNameDetails.ApprovalSheetID);
                objContractApprovalSheetsEntity.ETag = "*";
                objContractApprovalSheetsEntity.Metadata = strMetaData;
                // Stores the XML as UTF-8 bytes and then blanks the text property, matching the
                // contract type path, so only MetadataInBytes carries the XML.
                objContractApprovalSheetsEntity.MetadataInBytes = System.Text.Encoding.UTF8.GetBytes(System.Convert.ToString(objContractApprovalSheetsEntity.Metadata != null ? objContractApprovalSheetsEntity.Metadata : ""));
                objContractApprovalSheetsEntity.Metadata = "";
                // The approval sheet is merged before the group row is deleted. If the merge
                // throws, the group survives and no partial delete happens.
                objTableStorage.Merge("ContractApprovalSheets", objContractApprovalSheetsEntity, true);

                objTableStorage.Delete("ApprovalFieldGroups", objApprovalFieldGroupNameDetails, true);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "LookupValuesManager : DeleteApprovalFieldGroup", accountID,
                 LogPriority.Medium.ToString(),
                 ModuleType.Contract.ToString(), LogType.Error.ToString(),entityID);
            }
        }

        #endregion

        #region Metadata Managements

        /// <summary>
        /// Get Specific Contract Field
        /// </summary>
        /// <returns></returns>
        public ContractFieldsEntity GetContractFieldDetails(string accountID, string entityID)
        {
            // Stays null both when no row matches and when the lookup throws, so callers cannot
            // tell the two cases apart.
            ContractFieldsEntity objContractField = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                // Gets the table straight from the storage handler, unlike the other queries,
                // which build a table client from the storage account.
                CloudTable objTable = objTableStorage.GetTableReference("ContractFields");
                objTable.CreateIfNotExists();
                // Partition plus RowKey identifies at most one row, so this is a point lookup by
                // entity ID.
                TableQuery<ContractFieldsEntity> objQuery = new TableQuery<ContractFieldsEntity>().Where(
                TableQuery.CombineFilters(
                 TableQuery.GenerateFilterCondition("PartitionKey", "eq", accountID),
                 "and", TableQuery.GenerateFilterCondition("RowKey", "eq", entityID)));
                IEnumerable<ContractFieldsEntity> objFields = objTable.ExecuteQuery(objQuery);

                // Count() forces the query inside the try block, so query failures here are logged
                // rather than escaping to the caller.
                if (objFields.Count() > 0)
                    objContractField = objFields.First();
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "LookupValuesManager : GetContractFieldDetails", accountID,
                 LogPriority.High.ToString(),
                 ModuleType.Contract.ToString(), LogType.Error.ToString(),entityID);
            }
            return objContractField;
        }


        /// <summary>
        /// Get Specific Contract Field
        /// </summary>
        /// <returns></returns>
        public ContractFieldsEntity GetContractFieldDetailsByName(string accountID, string fieldName)
        {
            ContractFieldsEntity objContractField = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                // Looks up a field by its FieldName property within the account instead of by row
                // key.
                CloudTable objTable = objTableStorage.GetTableReference("ContractFields");
                objTable.CreateIfNotExists();
                // Only the argument is trimmed. A null fieldName throws here and is logged,
                // returning null. Stored names must equal the trimmed value exactly.
                TableQuery<ContractFieldsEntity> objQuery = new TableQuery<ContractFieldsEntity>().Where(
               TableQuery.CombineFilters(
                TableQuery.GenerateFilterCondition("PartitionKey", "eq", accountID),
                "and", TableQuery.GenerateFilterCondition("FieldName", "eq", fieldName.Trim())));
                IEnumerable<ContractFieldsEntity> objFields = objTable.ExecuteQuery(objQuery);

                // If several fields share the name, the first row returned is used.
                if (objFields.Count() > 0)
                    objContractField = objFields.First();
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "LookupValuesManager : GetContractFieldDetailsByName", accountID,
                 LogPriority.High.ToString(),
                 ModuleType.Contract.ToString(), LogType.Error.ToString(),fieldName);
            }
            return objContractField;
        }


        /// <summary>
        /// Get All Contract Field
        /// </summary>
        /// <returns></returns>
        public IEnumerable<ContractFieldsEntity> GetContractFields(string accountID)
        {
            // Null signals a failure while setting up the query. An account with no fields yields
            // an empty sequence instead.
            IEnumerable<ContractFieldsEntity> objContractField = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                CloudStorageAccount objStorage = objTableStorage.GetCloudStorageAccount();
                CloudTableClient objTableClient = objStorage.CreateCloudTableClient();
                CloudTable objTable = objTableClient.GetTableReference("ContractFields");
                objTable.CreateIfNotExists();
                // Filters on the partition only, so every field of the account is returned.
                TableQuery<ContractFieldsEntity> objQuery = new TableQuery<ContractFieldsEntity>().Where(
               TableQuery.GenerateFilterCondition("PartitionKey", "eq", accountID));
                // Sorted by FieldDisplayName with the default string comparer. The sort runs when
                // the caller enumerates the result.
                objContractField = objTable.ExecuteQuery(objQuery).OrderBy(a => a.FieldDisplayName);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "LookupValuesManager : GetContractFields", accountID,
                LogPriority.High.ToString(),
                ModuleType.Contract.ToString(), LogType.Error.ToString());
            }
            return objContractField;
        }

        /// <summary>
        /// Get All Contract Field
        /// </summary>
        /// <returns></returns>
        public IEnumerable<ContractFieldsEntity> GetContractFieldsWithoutBasicGroup(string accountID)
        {
            IEnumerable<ContractFieldsEntity> objContractField = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                CloudStorageAccount objStorage = objTableStorage.GetCloudStorageAccount();
                CloudTableClient objTableClient = objStorage.CreateCloudTableClient();
                CloudTable objTable = objTableClient.GetTableReference("ContractFields");
                objTable.CreateIfNotExists();
                // Keeps every field whose FieldGroup is not exactly "Primary Fields". This is the
                // complement of GetContractFieldsPrimaryGroup below.
                TableQuery<ContractFieldsEntity> objQuery = new TableQuery<ContractFieldsEntity>().Where(
                TableQuery.CombineFilters(
               TableQuery.GenerateFilterCondition("PartitionKey", "eq", accountID),
                "and", TableQuery.GenerateFilterCondition("FieldGroup", "ne", "Primary Fields")));
                // Sorted alphabetically by display name, while the primary group below is sorted
                // by its Order value.
                objContractField = objTable.ExecuteQuery(objQuery).OrderBy(a => a.FieldDisplayName);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "LookupValuesManager : GetContractFieldsWithoutBasicGroup", accountID,
                LogPriority.High.ToString(),
                ModuleType.Contract.ToString(), LogType.Error.ToString());
            }
            return objContractField;
        }


        /// <summary>
        /// Get All Contract Field
        /// </summary>
        /// <returns></returns>
        public IEnumerable<ContractFieldsEntity> GetContractFieldsPrimaryGroup(string accountID)
        {
            IEnumerable<ContractFieldsEntity> objContractField = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                CloudStorageAccount objStorage = objTableStorage.GetCloudStorageAccount();
                CloudTableClient objTableClient = objStorage.CreateCloudTableClient();
                CloudTable objTable = objTableClient.GetTableReference("ContractFields");
                objTable.CreateIfNotExists();
                // Selects only fields in the group named exactly "Primary Fields".
                TableQuery<ContractFieldsEntity> objQuery = new TableQuery<ContractFieldsEntity>().Where(
                TableQuery.CombineFilters(
               TableQuery.GenerateFilterCondition("PartitionKey", "eq", accountID),
                "and", TableQuery.GenerateFilterCondition("FieldGroup", "eq", "Primary Fields")));
                // Order is parsed as an int, so sorting is numeric. For example, Orders "2", "10"
                // and "1" come out as 1, 2, 10, where a string sort would give 1, 10, 2. Every
                // Order must parse as an int.
                objContractField = objTable.ExecuteQuery(objQuery).OrderBy(a => int.Parse(a.Order));
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "LookupValuesManager : GetContractFieldsPrimaryGroup", accountID,
                LogPriority.High.ToString(),
                ModuleType.Contract.ToString(), LogType.Error.ToString());
            }
            return objContractField;
        }
        #endregion
    }
}
