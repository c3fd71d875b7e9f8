/*
 * Keeps the semicolon-separated lookup lists on the account's top-level business area rows in the
 * "BusinessAreas" Azure table in step when a document template, document type, request type or
 * contract type is assigned or replaced. Top-level rows are those whose ParentBusinessAreaID is
 * "0". UpdateBusinessArea walks a list of area names, finds each row through
 * GetBusinessAreaByName, edits the chosen column and merges the row back. It then calls a cleanup
 * method; for request and contract types, that cleanup strips the value from every other top-level
 * area of the account. UpdateContractAreaByDocumentTemplate instead walks all top-level areas and
 * drops or re-adds one template name. Every method catches all exceptions and writes them to the
 * shared objErrorLog instead of rethrowing.
 */
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.TableEntities;
using Microsoft.WindowsAzure.Storage.Blob;
using Microsoft.WindowsAzure.Storage.Table;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace Cyvivik.eContracts365.General
{
    public partial class LookupValuesManager
    {
        /// <summary>
        /// Returns BusinessArea By Name
        /// </summary>
        /// <param name="accountID"></param>
        /// <param name="businessArea"></param>
        /// <returns></returns>
        public IEnumerable<BusinessAreasEntity> GetBusinessAreaByName(string accountID, BusinessAreasEntity businessArea)
        {
            // Stays null if anything below throws, so after a logged failure the caller gets null,
            // not an empty sequence.
            IEnumerable<BusinessAreasEntity> businessAreas = null;

            try
            {
                // Uses a handler local to this call instead of the class's objTableStorage field.
                TableStorageHandler objTableStorage = new TableStorageHandler();

                CloudTable objCloudTable = objTableStorage.GetTableReference("BusinessAreas");
                // Creating the table first means the query below always runs against an existing
                // table, which may be empty.
                objCloudTable.CreateIfNotExists();
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                // Writes the account into the caller's entity as a side effect; the filter itself
                // uses accountID directly.
                businessArea.PartitionKey = accountID;
                // The full filter keeps rows whose key is not "0", that sit in this account's
                // partition, that are top-level (parent id "0"), and whose name equals
                // businessArea.BusinessAreaName exactly.
                var condition1 = TableQuery.GenerateFilterCondition("RowKey", QueryComparisons.NotEqual, "0");
                var condition2 = TableQuery.CombineFilters(condition1, TableOperators.And, TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID));
                var condition3 = TableQuery.CombineFilters(condition2, TableOperators.And, TableQuery.GenerateFilterCondition("ParentBusinessAreaID", QueryComparisons.Equal, "0"));
                var condition4 = TableQuery.CombineFilters(condition3, TableOperators.And, TableQuery.GenerateFilterCondition("BusinessAreaName", QueryComparisons.Equal, businessArea.BusinessAreaName));
                var query = new TableQuery<BusinessAreasEntity>().Where(condition4);
                // The table query has no ordering of its own, so OrderBy sorts by name in LINQ
                // over the returned rows; UpdateBusinessArea takes only the first of them.
                businessAreas = objCloudTable.ExecuteQuery<BusinessAreasEntity>(query).OrderBy(loc => loc.BusinessAreaName);
            }
            catch (Exception ex)
            {
                // The error logger is created lazily on the first failure and then kept in the
                // shared field.
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                // Only the account is logged here; the detail argument is an empty string.
                objErrorLog.LogError(ex, "LookupValuesManager : GetBusinessAreaByName",
                                accountID,
                                "");
            }

            return businessAreas;
        }

        /// <summary>
        /// Updates BusinessArea with updated column value
        /// </summary>
        /// <param name="accountID"></param>
        /// <param name="businessArea"></param>
        /// <param name="columnName"></param>
        /// <param name="oldValue"></param>
        /// <param name="newValue"></param>
        public void UpdateBusinessArea(string accountID, BusinessAreasEntity businessArea, string columnName, string oldValue, string newValue)
        {
            try
            {
                // Keeps the full list, for example "Legal;HR". The loop below overwrites
                // businessArea.BusinessAreaName with one name at a time, and the restore after the
                // loop depends on this copy.
                string strbusinessAreaNames = businessArea.BusinessAreaName;
                string DocumentTemplateColumnName = "";
                string DocumentTypeColumnName = "";
                // For request and contract type changes, the caller's document template and
                // document type lists are moved into locals and blanked on the entity. The locals
                // are then merged into every matched area. The entity keeps these blanked fields
                // for the rest of the call, including in the error log.
                if (columnName == "ContractTypes" || columnName == "RequestTypes")
                {
                    DocumentTemplateColumnName = businessArea.DocumentTemplates;
                    
                    DocumentTypeColumnName = businessArea.DocumentTypes;
                    businessArea.DocumentTemplates = "";
                    businessArea.DocumentTypes = "";

                }
                // The shared handler field is created lazily here, unlike GetBusinessAreaByName,
                // which builds its own.
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                CloudTable cBusinessAreas = objTableStorage.GetTableReference("BusinessAreas");
                cBusinessAreas.CreateIfNotExists();

                // A list such as "Legal;;HR;" splits into "Legal", "", "HR" and "". The empty
                // pieces are skipped, so stray or doubled semicolons do no harm.
                foreach (string strbusinessAreaName in strbusinessAreaNames.Split(';'))
                {
                    if (!string.IsNullOrEmpty(strbusinessAreaName))
                    {
                        // Temporarily narrows the caller's entity to a single name, because
                        // GetBusinessAreaByName matches on BusinessAreaName.
                        businessArea.BusinessAreaName = strbusinessAreaName;

                        // The fresh entity is replaced at once by the lookup result, which is the
                        // first match by name. If the lookup failed and returned null,
                        // FirstOrDefault throws, and control goes to this method's catch.
                        BusinessAreasEntity finalbusinessArea = new BusinessAreasEntity();

                        // Gets Business Area By Name
                        finalbusinessArea = GetBusinessAreaByName(accountID, businessArea).FirstOrDefault();
                        // A name with no matching top-level row is skipped silently; the other
                        // names are still processed.
                        if (finalbusinessArea == null)
                            continue;

                        // An area whose column for this change is still empty only gets it filled.
                        // An area that already holds values in it goes to the replace-old-with-new
                        // branch below.
                        if (string.IsNullOrEmpty(columnName == "DocumentTemplate" ? finalbusinessArea.DocumentTemplates : columnName == "RequestTypes" ? finalbusinessArea.RequestType
                            : columnName == "DocumentType" ? finalbusinessArea.DocumentTypes : finalbusinessArea.ContractType))
                        {
                            // A columnName other than the four handled values is checked against
                            // ContractType above. It then matches none of these branches, and the
                            // row is merged back unchanged.
                            if (string.IsNullOrEmpty(finalbusinessArea.DocumentTemplates) && columnName == "DocumentTemplate")
                                finalbusinessArea.DocumentTemplates = newValue;
                            else if (string.IsNullOrEmpty(finalbusinessArea.RequestType) && columnName == "RequestTypes")
                            {
                                // In this empty-column case, the request type comes from the
                                // caller's entity, not from newValue.
                                finalbusinessArea.RequestType = businessArea.RequestType;
                                // The held document type list is merged in. For example, existing
                                // "A;B" plus held "B;C" gives "A;B;B;C", and Distinct turns it
                                // into "A;B;C". Distinct keeps the first-seen order and is
                                // case-sensitive.
                                if (string.IsNullOrEmpty(finalbusinessArea.DocumentTypes))
                                {
                                    finalbusinessArea.DocumentTypes = DocumentTypeColumnName;
                                }
                                else
                                {
                                    finalbusinessArea.DocumentTypes = finalbusinessArea.DocumentTypes + ";" + DocumentTypeColumnName;
                                    List<string> documentTypes = finalbusinessArea.DocumentTypes.Split(';').ToList();                                   
                                    finalbusinessArea.DocumentTypes = String.Join(";", documentTypes.Distinct().ToArray());
                                }
                                // Document templates are merged the same way; existing "X" plus
                                // held "X;Y" gives "X;Y".
                                if (string.IsNullOrEmpty(finalbusinessArea.DocumentTemplates))
                                {
                                    finalbusinessArea.DocumentTemplates = DocumentTemplateColumnName;
                                }
                                else
                                {
                                    finalbusinessArea.DocumentTemplates = finalbusinessArea.DocumentTemplates + ";" + DocumentTemplateColumnName;
                                    List<string> documentTemplates = finalbusinessArea.DocumentTemplates.Split(';').ToList();
                                    finalbusinessArea.DocumentTemplates = String.Join(";", documentTemplates.Distinct().ToArray());
                                }
                            }
                            else if (string.IsNullOrEmpty(finalbusinessArea.ContractType) && columnName == "ContractTypes")
                            {
                                // Mirrors the request type case: the contract type is copied from
                                // the caller's entity, then both held document lists are merged
                                // with duplicates removed.
                                finalbusinessArea.ContractType = businessArea.ContractType;
                                if (string.IsNullOrEmpty(finalbusinessArea.DocumentTypes))
                                {
                                    finalbusinessArea.DocumentTypes = DocumentTypeColumnName;
                                }
                                else
                                {
                                    finalbusinessArea.DocumentTypes = finalbusinessArea.DocumentTypes + ";" + DocumentTypeColumnName;
                                    List<string> documentTypes = finalbusinessArea.DocumentTypes.Split(';').ToList();
                                    finalbusinessArea.DocumentTypes = String.Join(";", documentTypes.Distinct().ToArray());
                                }
                                if (string.IsNullOrEmpty(finalbusinessArea.DocumentTemplates))
                                {
                                    finalbusinessArea.DocumentTemplates = DocumentTemplateColumnName;
                                }
                                else
                                {
                                    finalbusinessArea.DocumentTemplates = finalbusinessArea.DocumentTemplates + ";" + DocumentTemplateColumnName;
                                    List<string> documentTemplates = finalbusinessArea.DocumentTemplates.Split(';').ToList();
                                    finalbusinessArea.DocumentTemplates = String.Join(";", documentTemplates.Distinct().ToArray());
                                }
                            }
                            else if (string.IsNullOrEmpty(finalbusinessArea.DocumentTypes) && columnName == "DocumentType")
                                finalbusinessArea.DocumentTypes = newValue;

                            // The row is merged once per matched area, whether or not a branch
                            // above changed it.
                            objTableStorage.Merge("BusinessAreas", finalbusinessArea, true);
                        }
                        else
                        {
                            // Reaching this branch means the column chosen above is non-empty. So
                            // the Split calls in the ContractTypes and DocumentType cases below
                            // always have a string to work on.
                            if (columnName == "DocumentTemplate")
                            {                               
                                List<string> valsDocumentTemplates = (finalbusinessArea.DocumentTemplates ?? "").Split(';').ToList(); //Document Templates
                                // List.Remove drops only the first exact, case-sensitive match.
                                // For example, "T1;T2" with old "T1" and new "T3" gives "T2;T3".
                                // If oldValue is absent, the new value is just appended:
                                // "T1;T2;T3". No Distinct pass is applied here.
                                valsDocumentTemplates.Remove(oldValue);
                                finalbusinessArea.DocumentTemplates = string.Join(";", valsDocumentTemplates.ToArray());
                                // If removing the old value emptied the list, the new value
                                // becomes the only entry, so no leading semicolon is written.
                                if (finalbusinessArea.DocumentTemplates == "")
                                    finalbusinessArea.DocumentTemplates = newValue;
                                else
                                    finalbusinessArea.DocumentTemplates = finalbusinessArea.DocumentTemplates + ";" + newValue;
                            }
                            else if (columnName == "RequestTypes")
                            {
                                if (finalbusinessArea.RequestType == null)
                                    finalbusinessArea.RequestType = "";
                                // Here the request type is replaced with newValue, unlike the
                                // empty-column branch, which copies businessArea.RequestType.
                                List<string> valsRequestTypes = finalbusinessArea.RequestType.Split(';').ToList(); //RequestTypes                            
                                valsRequestTypes.Remove(oldValue);
                                finalbusinessArea.RequestType = string.Join(";", valsRequestTypes.ToArray());
                                if (finalbusinessArea.RequestType == "")
                                    finalbusinessArea.RequestType = newValue;
                                else
                                    finalbusinessArea.RequestType = finalbusinessArea.RequestType + ";" + newValue;

                                //Document Types
                                if (string.IsNullOrEmpty(finalbusinessArea.DocumentTypes))
                                {
                                    // The held document types are merged with duplicates removed,
                                    // exactly as in the empty-column branch.
                                    finalbusinessArea.DocumentTypes = DocumentTypeColumnName;
                                }
                                else
                                {
                                    finalbusinessArea.DocumentTypes = finalbusinessArea.DocumentTypes + ";" + DocumentTypeColumnName;
                                    List<string> valsDocumentTypes = finalbusinessArea.DocumentTypes.Split(';').ToList();                                   
                                    finalbusinessArea.DocumentTypes = String.Join(";", valsDocumentTypes.Distinct().ToArray());
                                }
                                //Document Templates
                                if (string.IsNullOrEmpty(finalbusinessArea.DocumentTemplates))
                                {
                                    // Held document templates are merged the same way; with
                                    // nothing stored, the held list is taken as it is.
                                    finalbusinessArea.DocumentTemplates = DocumentTemplateColumnName;
                                }
                                else
                                {
                                    finalbusinessArea.DocumentTemplates = finalbusinessArea.DocumentTemplates + ";" + DocumentTemplateColumnName;
                                    List<string> valsDocumentTemplates = finalbusinessArea.DocumentTemplates.Split(';').ToList();
                                    finalbusinessArea.DocumentTemplates = String.Join(";", valsDocumentTemplates.Distinct().ToArray());
                                }
                            }
                            else if (columnName == "ContractTypes")
                            {                               
                                // The same replace-then-append step is applied to contract types.
                                // For example, "NDA;MSA" with old "NDA" and new "SOW" gives
                                // "MSA;SOW".
                                List<string> valsContractTypes = finalbusinessArea.ContractType.Split(';').ToList(); //Contract Types                            
                                valsContractTypes.Remove(oldValue);
                                finalbusinessArea.ContractType = string.Join(";", valsContractTypes.ToArray());
                                if (finalbusinessArea.ContractType == "")
                                    finalbusinessArea.ContractType = newValue;
                                else
                                    finalbusinessArea.ContractType = finalbusinessArea.ContractType + ";" + newValue;

                                //Document Types
                                if (string.IsNullOrEmpty(finalbusinessArea.DocumentTypes))
                                {
                                    // Both held document lists are merged into the contract type
                                    // row, as in the request type case above.
                                    finalbusinessArea.DocumentTypes = DocumentTypeColumnName;
                                }
                                else
                                {
                                    finalbusinessArea.DocumentTypes = finalbusinessArea.DocumentTypes + ";" + DocumentTypeColumnName;
                                    List<string> valsDocumentTypes = finalbusinessArea.DocumentTypes.Split(';').ToList();
                                    finalbusinessArea.DocumentTypes = String.Join(";", valsDocumentTypes.Distinct().ToArray());
                                }
                                //Document Templates
                                if (string.IsNullOrEmpty(finalbusinessArea.DocumentTemplates))
                                {
                                    finalbusinessArea.DocumentTemplates = DocumentTemplateColumnName;
                                }
                                else
                                {
                                    finalbusinessArea.DocumentTemplates = finalbusinessArea.DocumentTemplates + ";" + DocumentTemplateColumnName;
                                    List<string> valsDocumentTemplates = finalbusinessArea.DocumentTemplates.Split(';').ToList();
                                    finalbusinessArea.DocumentTemplates = String.Join(";", valsDocumentTemplates.Distinct().ToArray());
                                }
                            }
                            else if (columnName == "DocumentType")
                            {
                                // The document type itself is replaced old-for-new, with no
                                // merging of held lists.
                                List<string> valsDocumentTypes = finalbusinessArea.DocumentTypes.Split(';').ToList(); //DocumentTypes                            
                                valsDocumentTypes.Remove(oldValue);
                                finalbusinessArea.DocumentTypes = string.Join(";", valsDocumentTypes.ToArray());
                                if (finalbusinessArea.DocumentTypes == "")
                                    finalbusinessArea.DocumentTypes = newValue;
                                else
                                    finalbusinessArea.DocumentTypes = finalbusinessArea.DocumentTypes + ";" + newValue;
                            }
                            // Updates  Business Area
                            objTableStorage.Merge("BusinessAreas", finalbusinessArea, true);
                        }
                    }
                }

                // Restores the full name list before cleanup. The cleanup methods exclude every
                // listed area, so the value is removed only from areas outside this list.
                businessArea.BusinessAreaName = strbusinessAreaNames;
                // The cleanup is dispatched by column; an unrecognised columnName triggers no
                // cleanup.
                if (columnName == "DocumentTemplate")
                    RemoveDocumetTemplateFromContractArea(accountID, businessArea);
                else if (columnName == "ContractTypes")
                    RemoveContractTypeFromContractArea(accountID, businessArea);
                else if (columnName == "DocumentType")
                    RemoveDocumentTypeFromContractArea(accountID, businessArea);
                else if (columnName == "RequestTypes")
                    RemoveRequestTypeFromContractArea(accountID, businessArea);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                // The entity is serialized as it stands at the failure. If the error happened
                // inside the loop, BusinessAreaName may hold a single name, and for request or
                // contract changes the document fields are blank.
                System.IO.StringWriter sw1 = new System.IO.StringWriter();
                System.Xml.Serialization.XmlSerializer xs1 = new System.Xml.Serialization.XmlSerializer(businessArea.GetType());
                xs1.Serialize(sw1, businessArea);

                // Logs the column, old value and new value next to the entity XML, so the
                // attempted change can be reconstructed.
                objErrorLog.LogError(ex, "LookupValuesManager : UpdateBusinessArea",
                                accountID,
                                LogPriority.Critical.ToString(),
                                ModuleType.BusinessArea.ToString(),
                                LogType.StackTrace.ToString(),
                                 sw1.ToString(), columnName, oldValue, newValue);

            }
        }

        /// <summary>
        /// Refreshes one document template name across every top-level business area of the
        /// account. With action "Update", the name is removed and then the trimmed name is
        /// appended, so each area processed ends up listing it. Any other action only removes it.
        /// </summary>
        public void UpdateContractAreaByDocumentTemplate(string accountID, string action, DocumentTemplateEntity DocumentTempEntity)
        {
            // Declared outside the try so that the catch can serialize whatever list was loaded
            // before the failure.
            var businessAreas = (IEnumerable<BusinessAreasEntity>)null;
            try
            {
                // Gets BusinessAreas
                General objGeneral = new General();
                // GetBusinessAreas is called on a new General instance; its result is filtered
                // here to top-level areas.
                businessAreas = objGeneral.GetBusinessAreas(accountID);
                // ToArray materializes the filtered rows, so Count and the foreach below do not
                // re-run the filter.
                businessAreas = businessAreas.Where(ConArea => ConArea.ParentBusinessAreaID == "0").ToArray();

                if (businessAreas.Count() > 0)
                {
                    foreach (BusinessAreasEntity businessArea in businessAreas)
                    {
                        // Null entries are skipped, and an empty template name skips every area.
                        if (businessArea != null && DocumentTempEntity != null && DocumentTempEntity.TemplateName != "")
                        {
                            // The stored list is normalized before splitting. For example, ";A;
                            // B;" becomes "A; B" after trimming and "A;B" after the replace,
                            // giving [A, B]. Only a single space after a semicolon is collapsed.
                            List<string> lstDocs = (businessArea.DocumentTemplates ?? "").TrimStart(';').TrimEnd(';').Replace("; ", ";").Split(';').ToList();

                            // Removes the first exact match of the untrimmed name; Add below uses
                            // the trimmed name.
                            lstDocs.Remove(DocumentTempEntity.TemplateName);

                            if (action == "Update")
                            {
                                // Because the name is appended, an update moves it to the end of
                                // the list. For example, "T;A" becomes [A] and then "A;T". An area
                                // that never listed the template gains it.
                                lstDocs.Add((DocumentTempEntity.TemplateName.Trim()));
                            }

                            // Distinct collapses a repeat left behind by the single Remove. For
                            // example, "T;A;T" becomes [A, T] after removal and [A, T, T] after
                            // the add, which joins as "A;T".
                            businessArea.DocumentTemplates = string.Join(";", lstDocs.Distinct().ToArray());
                            if (lstDocs.Count() == 0)
                                businessArea.DocumentTemplates = "";
                            // Updates  Business Area
                            objTableStorage.Merge("BusinessAreas", businessArea, true);

                            //User Activity
                            UserActivityEntity objActivity = new UserActivityEntity();
                            // One activity record is written per area processed, each pointing at
                            // the template's RowKey and its ModifiedBy user.
                            objActivity.ActionType = "Update";
                            objActivity.Activity = "Edit BusinessArea:" + DocumentTempEntity.TemplateName;
                            objActivity.Object = " Business Areas";
                            objActivity.ObjectID = DocumentTempEntity.RowKey;
                            objActivity.ParentObject = "Settings";
                            objActivity.ParentObjectID = "";
                            objActivity.UserID = Convert.ToString(DocumentTempEntity.ModifiedBy);

                            UserActivityManager userActivityManager = new UserActivityManager();
                            userActivityManager.CreateUserActivity(accountID, objActivity);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                // If the failure came before the areas were loaded, nothing is serialized and the
                // log detail is an empty string.
                System.IO.StringWriter sw1 = new System.IO.StringWriter();
                if (businessAreas != null)
                {
                    System.Xml.Serialization.XmlSerializer xs1 = new System.Xml.Serialization.XmlSerializer(businessAreas.GetType());
                    xs1.Serialize(sw1, businessAreas);
                }

                // The action is logged too, so you can tell whether it was an update or a removal.
                objErrorLog.LogError(ex, "LookupValuesManager : UpdateContractAreaByDocumentTemplate",
                                accountID,
                                LogPriority.Critical.ToString(),
                                ModuleType.BusinessArea.ToString(),
                                LogType.StackTrace.ToString(),
                                 sw1.ToString(), action);

            }
            finally
            {

            }
        }



        /// <summary>
        ///  Removes the given Request Type from all top-level business areas other than the given ones.
        /// </summary>
        /// <param name="accountID"></param>
        /// <param name="businessArea"></param>
        private void RemoveRequestTypeFromContractArea(string accountID, BusinessAreasEntity businessArea)
        {
            // Removes businessArea.RequestType from every top-level area whose name is not in
            // businessArea.BusinessAreaName.
            IEnumerable<BusinessAreasEntity> businessAreas = null;

            try
            {
                // Uses a local handler; the class's objTableStorage field is not touched here.
                TableStorageHandler objTableStorage = new TableStorageHandler();

                CloudTable cBusinessAreas = objTableStorage.GetTableReference("BusinessAreas");
                cBusinessAreas.CreateIfNotExists();
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                // Side effect on the caller's entity; the filter below uses accountID directly.
                businessArea.PartitionKey = accountID;

                var condition1 = TableQuery.GenerateFilterCondition("RowKey", QueryComparisons.NotEqual, "0");
                var condition2 = TableQuery.CombineFilters(condition1, TableOperators.And, TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID));
                var condition3 = TableQuery.CombineFilters(condition2, TableOperators.And, TableQuery.GenerateFilterCondition("ParentBusinessAreaID", QueryComparisons.Equal, "0"));

                // Each listed name adds one not-equal condition. For example, "Legal;HR" excludes
                // both, and an empty piece from a trailing semicolon only adds a condition that
                // the name is not "".
                foreach (string tmpBusinessAreaName in businessArea.BusinessAreaName.Split(';'))
                {
                    condition3 = TableQuery.CombineFilters(condition3, TableOperators.And, TableQuery.GenerateFilterCondition("BusinessAreaName", QueryComparisons.NotEqual, tmpBusinessAreaName));
                }

                var query = new TableQuery<BusinessAreasEntity>().Where(condition3);
                // The result holds the top-level areas outside the list, sorted by name in LINQ.
                businessAreas = cBusinessAreas.ExecuteQuery<BusinessAreasEntity>(query).OrderBy(loc => loc.BusinessAreaName);

                foreach (BusinessAreasEntity item in businessAreas)
                {
                    // A case-insensitive substring test picks candidate rows, but the removal
                    // below is exact. For example, with "Lease", "Lease;Sale" becomes "Sale".
                    // "Leasehold" passes the test, stays "Leasehold" and is still merged.
                    if (item.RequestType != null && item.RequestType.ToLower().Contains(businessArea.RequestType.ToLower()))
                    {
                        List<string> vals = item.RequestType.Split(';').ToList();

                        // Only the first exact, case-sensitive match is dropped.
                        vals.Remove(businessArea.RequestType);

                        item.RequestType = string.Join(";", vals.ToArray());

                        // Updates  Business Area
                        objTableStorage.Merge("BusinessAreas", item, true);
                    }
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                // The caller's entity, including the PartitionKey set above, is serialized for the
                // log.
                System.IO.StringWriter sw1 = new System.IO.StringWriter();
                System.Xml.Serialization.XmlSerializer xs1 = new System.Xml.Serialization.XmlSerializer(businessArea.GetType());
                xs1.Serialize(sw1, businessArea);

                // Logged at Critical priority under the Request module.
                objErrorLog.LogError(ex, "RequestManager : RemoveRequestTypeFromContractArea",
                                accountID,
                                LogPriority.Critical.ToString(),
                                ModuleType.Request.ToString(),
                                LogType.StackTrace.ToString(),
                                sw1.ToString());
            }
        }

        /// <summary>
        ///  Removes the given Contract Type from all top-level business areas other than the given ones.
        /// </summary>
        /// <param name="accountID"></param>
        /// <param name="businessArea"></param>
        private void RemoveContractTypeFromContractArea(string accountID, BusinessAreasEntity businessArea)
        {
            // Follows the same steps as RemoveRequestTypeFromContractArea, applied to
            // ContractType. It removes businessArea.ContractType from every top-level area whose
            // name is not listed in businessArea.BusinessAreaName.
            IEnumerable<BusinessAreasEntity> businessAreas = null;

            try
            {
                TableStorageHandler objTableStorage = new TableStorageHandler();

                CloudTable cBusinessAreas = objTableStorage.GetTableReference("BusinessAreas");
                cBusinessAreas.CreateIfNotExists();
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                businessArea.PartitionKey = accountID;

                var condition1 = TableQuery.GenerateFilterCondition("RowKey", QueryComparisons.NotEqual, "0");
                var condition2 = TableQuery.CombineFilters(condition1, TableOperators.And, TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID));
                var condition3 = TableQuery.CombineFilters(condition2, TableOperators.And, TableQuery.GenerateFilterCondition("ParentBusinessAreaID", QueryComparisons.Equal, "0"));

                // Each listed area is excluded by name. For example, "Legal;HR" leaves every other
                // top-level area of the account.
                foreach (string tmpBusinessAreaName in businessArea.BusinessAreaName.Split(';'))
                {
                    condition3 = TableQuery.CombineFilters(condition3, TableOperators.And, TableQuery.GenerateFilterCondition("BusinessAreaName", QueryComparisons.NotEqual, tmpBusinessAreaName));
                }

                var query = new TableQuery<BusinessAreasEntity>().Where(condition3);
                businessAreas = cBusinessAreas.ExecuteQuery<BusinessAreasEntity>(query).OrderBy(loc => loc.BusinessAreaName);

                foreach (BusinessAreasEntity item in businessAreas)
                {
                    // The same loose test is used. With "NDA", the value "NDA;MSA" becomes "MSA",
                    // while "MNDA" matches the substring test but is left unchanged.
                    if (item.ContractType != null && item.ContractType.ToLower().Contains(businessArea.ContractType.ToLower()))
                    {
                        List<string> vals = item.ContractType.Split(';').ToList();

                        vals.Remove(businessArea.ContractType);

                        item.ContractType = string.Join(";", vals.ToArray());

                        // Updates  Business Area
                        objTableStorage.Merge("BusinessAreas", item, true);
                    }
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                System.IO.StringWriter sw1 = new System.IO.StringWriter();
                System.Xml.Serialization.XmlSerializer xs1 = new System.Xml.Serialization.XmlSerializer(businessArea.GetType());
                xs1.Serialize(sw1, businessArea);

                // Unlike the request type cleanup, this logs at High priority under the
                // BusinessArea module.
                objErrorLog.LogError(ex, "RequestManager : RemoveContractTypeFromContractArea",
                                accountID,
                                LogPriority.High.ToString(),
                                ModuleType.BusinessArea.ToString(),
                                LogType.StackTrace.ToString(),
                                sw1.ToString());
            }
        }
        
    }
}
