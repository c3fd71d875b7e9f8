/*
 * Narrows an account's contracts to the subsets the contract screens ask for: by type, status,
 * counterparty, creator or recency, or by a combined filter of business area, stage, field values,
 * keyword, role and sort. Most methods start from GetContracts or the request cache and filter in
 * memory with LINQ. The type-name queries and GetRecentContracts instead query the account's
 * partition of the Contracts table directly. The fields objTableStorage and objErrorLog are shared
 * with the rest of the partial class and created on first use. Failures are logged with the method
 * name and inputs, and the method returns whatever data held at that point, or null where the
 * catch sets it.
 */
using System;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Collections.Generic;
using System.Reflection;
using Microsoft.WindowsAzure.Storage.Table;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.CacheManager;
using Cyvivik.eContracts365.TableEntities;
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.UtilityManager;
using System.Web;

namespace Cyvivik.eContracts365.ContractManager
{
    public partial class ContractManager
    {
        /// <summary>
        /// Retrieves list of contracts by contract type.
        /// </summary>
        /// <param name="accountID">User Account ID.</param>
        /// <param name="contractType">Contract Type.</param>
        /// <returns>contract list by contract type.</returns>
        public IEnumerable<ContractsEntity> GetContractsByContractType(string accountID, string contractType)
        {
            // Null is returned if fetching fails before any value is assigned, so callers must
            // handle a null result.
            IEnumerable<ContractsEntity> data = null;

            try
            {
                data = this.GetContracts(accountID);

                // Keeps contracts that are neither in the recycle bin nor drafts and whose
                // ContractType equals contractType exactly, case-sensitively. The flags are
                // compared with != "Yes", so a null or "No" flag both pass. Where is deferred, so
                // this predicate runs when the caller enumerates the result, not inside this try.
                data = data.Where(c => c.InRecycleBin != "Yes" && c.IsDraft != "Yes" && c.ContractType == contractType);

            }
            catch (Exception exc)
            {

                // objErrorLog is shared by the partial class; it is created on the first failure
                // and reused afterwards.
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // The method name, account and filter value are logged so the failed lookup can be
                // identified; priority, module and log type are passed as enum names.
                objErrorLog.LogError(exc, "ContractManager : GetContractsByContractType", accountID, LogPriority.Moderate.ToString(), ModuleType.Managers.ToString(), LogType.Exception.ToString(), new string[] { contractType });
            }

            return data;
        }

        /// <summary>
        /// Retrieves list of contracts by contract type name.
        /// </summary>
        /// <param name="accountID">User Account ID.</param>
        /// <param name="contractType">Contract Type.</param>
        /// <returns>Contract list by contract type name.</returns>
        public IEnumerable<ContractsEntity> GetContractsListByContractTypeName(string accountID, string contractType)
        {
            IEnumerable<ContractsEntity> data = null;

            try
            {
                // objTableStorage is created lazily and kept for later calls on this instance.
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                CloudTable cloudTable = objTableStorage.GetTableReference("Contracts");
                // Ensures the Contracts table exists before it is queried; this is a call to the
                // storage service on every invocation.
                cloudTable.CreateIfNotExists();


                // The filter is evaluated by the table service. PartitionKey holds the account ID,
                // so only this account's rows are read, and ContractType must match exactly.
                // Unlike GetContractsByContractType, recycle-bin and draft contracts are not
                // excluded.
                TableQuery<ContractsEntity> query = new TableQuery<ContractsEntity>().Where(TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID), TableOperators.And, TableQuery.GenerateFilterCondition("ContractType", QueryComparisons.Equal, contractType)));
                data = cloudTable.ExecuteQuery<ContractsEntity>(query);
            }
            catch (Exception exc)
            {

                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(exc, "ContractManager : GetContractsListByContractTypeName", accountID, LogPriority.Moderate.ToString(), ModuleType.Managers.ToString(), LogType.Exception.ToString(), new string[] { contractType });
            }

            return data;
        }

        /// <summary>
        /// Retrieves list of contracts by contract type name.
        /// </summary>
        /// <param name="accountID">User Account ID.</param>
        /// <param name="contractType">Contract Type.</param>
        /// <returns>Contract list by contract type name.</returns>
        public IEnumerable<IContractsEntity> GetContractsByContractTypeName(string accountID, string contractType)
        {
            IEnumerable<IContractsEntity> data = null;

            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                CloudTable cloudTable = objTableStorage.GetTableReference("Contracts");
                cloudTable.CreateIfNotExists();


                // Same query as GetContractsListByContractTypeName, but typed with
                // IContractsEntity so callers receive the interface rather than the concrete
                // entity.
                TableQuery<IContractsEntity> query = new TableQuery<IContractsEntity>().Where(TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID), TableOperators.And, TableQuery.GenerateFilterCondition("ContractType", QueryComparisons.Equal, contractType)));
                data = cloudTable.ExecuteQuery<IContractsEntity>(query);
            }
            catch (Exception exc)
            {

                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(exc, "ContractManager : GetContractsByContractTypeName", accountID, LogPriority.Moderate.ToString(), ModuleType.Managers.ToString(), LogType.Exception.ToString(), new string[] { contractType });
            }

            return data;
        }

        /// <summary>
        /// Retrieves list of contracts by status.
        /// </summary>
        /// <param name="accountID">User Account ID.</param>
        /// <param name="status">Status.</param>
        /// <returns>Contract list by status.</returns>
        public IEnumerable<ContractsEntity> GetContractsByStatus(string accountID, string status)
        {
            IEnumerable<ContractsEntity> data = null;

            try
            {
                data = this.GetContracts(accountID);

                // Drafts are excluded by requiring IsDraft to be "No" or empty, so a null IsDraft
                // is excluded here, whereas GetContractsByContractType lets it through. Status
                // must equal status exactly and case-sensitively.
                data = data.Where(c => c.InRecycleBin != "Yes" && (c.IsDraft == "No" || c.IsDraft == "") && c.Status == status);
            }
            catch (Exception exc)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(exc, "ContractManager : GetContractsByStatus", accountID, LogPriority.Moderate.ToString(), ModuleType.Managers.ToString(), LogType.Exception.ToString(), new string[] { status });
            }
            return data;
        }

        /// <summary>
        /// Retrieves list of contracts by counterparty.
        /// </summary>
        /// <param name="accountID">User Account ID.</param>
        /// <param name="counterparty">Counterparty.</param>
        /// <param name="userID">User ID.</param>
        /// <returns>Contract list by counterparty.</returns>
        public IEnumerable<ContractsEntity> GetContractsByCounterparty(string accountID, string counterparty, string userID)
        {
            IEnumerable<ContractsEntity> data = null;

            try
            {

                // Inside a web request HttpContext.Current is set and the per-account
                // ContractCache is read. Outside one, such as in a background job, contracts are
                // loaded through GetContracts.
                if (HttpContext.Current != null)
                {
                    ContractCache cacheContract = new ContractCache();
                    data = cacheContract.GetContractCache(accountID);
                }
                else
                {
                    data = this.GetContracts(accountID);
                }

                // Counterparty holds several names separated by ";". For example, "Acme;
                // Beta;Gamma" becomes "Acme;Beta;Gamma" and splits into Acme, Beta and Gamma, so a
                // counterparty of " Beta " matches Beta after both are trimmed. Empty pieces from
                // a trailing ";" are dropped. Matching is whole-name and case-sensitive, so "beta"
                // or "Bet" do not match.
                data = data.Where(c => c.InRecycleBin != "Yes" && (c.IsDraft == "No" || c.IsDraft == "") && c.Counterparty.Replace("; ", ";").Split(';').Where(x => !string.IsNullOrEmpty(x)).Select(x => x).Any(x => x.Trim().Equals(counterparty.Trim())));

                // With a user ID, the list is passed to GetContractsByPermissionForRelationship
                // and its returned list replaces data. With no user ID, no permission filtering is
                // applied.
                if (!string.IsNullOrEmpty(userID))
                {
                    List<ContractsEntity> dataContract = this.GetContractsByPermissionForRelationship(accountID, userID, data);
                    data = dataContract;
                }
            }
            catch (Exception exc)
            {

                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(exc, "ContractManager : GetContractsByCounterparty", accountID, LogPriority.Moderate.ToString(), ModuleType.Managers.ToString(), LogType.Exception.ToString(), new string[] { userID, counterparty });
            }

            return data;
        }

        /// <summary>
        /// Retrieves list of contracts by counterparty.
        /// </summary>
        /// <param name="accountID">User Account ID.</param>
        /// <param name="counterparty">Counterparty.</param>
        /// <returns>Contract list by counterparty.</returns>
        public IEnumerable<ContractsEntity> GetContractsByCounterpartyAll(string accountID, string counterparty)
        {
            IEnumerable<ContractsEntity> data = null;

            try
            {
                // counterparty must not be null; Trim on null throws, the error is logged and null
                // is returned.
                string counterpartytrim = counterparty.Trim();
                if (HttpContext.Current != null)
                {
                    ContractCache cacheContract = new ContractCache();
                    data = cacheContract.GetContractCache(accountID);
                }
                else
                {
                    data = this.GetContracts(accountID);
                }

                // Unlike GetContractsByCounterparty, recycle-bin and draft contracts are kept and
                // no user permission check is applied. Each piece is trimmed, so "Acme; Beta"
                // splits into "Acme" and " Beta", and the second still matches Beta.
                data = data.Where(c => c.Counterparty.Split(';').Where(x => !string.IsNullOrEmpty(x)).Select(x => x).Any(x => x.Trim().Equals(counterpartytrim.Trim())));

            }
            catch (Exception exc)
            {

                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(exc, "ContractManager : GetContractsByCounterpartyAll", accountID, LogPriority.Moderate.ToString(), ModuleType.Managers.ToString(), LogType.Exception.ToString(), new string[] { counterparty });
            }

            return data;
        }

        /// <summary>
        /// Retrieves list of contracts by created by.
        /// </summary>
        /// <param name="accountID">User Account ID.</param>
        /// <param name="stage">Stage.</param>
        /// <param name="createdBy">Created By.</param>
        /// <param name="userID">User ID.</param>
        /// <returns>Contract list by created by.</returns>
        public IEnumerable<ContractsEntity> GetContractsByCreatedBy(string accountID, string stage, string createdBy, string userID)
        {
            IEnumerable<ContractsEntity> data = null;

            try
            {
                data = this.GetContracts(accountID);

                // CreatedBy must equal createdBy exactly. Recycle-bin contracts and drafts
                // (IsDraft other than "No" or empty) are left out.
                data = data.Where(c => c.InRecycleBin != "Yes" && (c.IsDraft == "No" || c.IsDraft == "") && c.CreatedBy == createdBy);

                // stage is compared in lower case, so "Pipeline" and "PIPELINE" both work.
                // Pipeline keeps the 10 statuses from New to Ready for Signature, and active keeps
                // the 12 from Signed to Archived. Any other stage, or none, applies no status
                // filter, and only then can a contract whose status is in neither list appear.
                if (!string.IsNullOrEmpty(stage))
                {
                    if (stage.ToLower() == "pipeline")
                        data = data.Where(c => (c.Status == "New" || c.Status == "Drafting" || c.Status == "Awaiting Review" || c.Status == "Reviewed" || c.Status == "Awaiting Approval" || c.Status == "Approved" || c.Status == "In Negotiation" || c.Status == "Negotiation Complete" || c.Status == "Awaiting Signatures" || c.Status == "Ready for Signature"));
                    else if (stage.ToLower() == "active")
                        data = data.Where(c => (c.Status == "Signed" || c.Status == "Active" || c.Status == "Up for Renewal" || c.Status == "Renewed" || c.Status == "Extended" || c.Status == "About to Expire" || c.Status == "On Hold" || c.Status == "Replaced" || c.Status == "Expired" || c.Status == "Cancelled" || c.Status == "Terminated" || c.Status == "Archived"));
                }

                // Permission filtering runs last, on the already narrowed list, and its List
                // result replaces data.
                if (!string.IsNullOrEmpty(userID))
                {
                    List<ContractsEntity> dataContract = this.GetContractsByPermission(accountID, userID, data);
                    data = dataContract;
                }

            }
            catch (Exception exc)
            {

                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(exc, "ContractManager : GetContractsByCreatedBy", accountID, LogPriority.Moderate.ToString(), ModuleType.Managers.ToString(), LogType.Exception.ToString(), new string[] { userID, stage, createdBy });
            }


            return data;
        }

        /// <summary>
        /// Retrieves recent list of contracts.
        /// </summary>
        /// <param name="accountID">User Account ID.</param>
        /// <param name="businessAreaLocation">Business Area.</param>
        /// <param name="userID">User ID.</param>
        /// <param name="noOfItem">No of items.</param>
        /// <returns>Recent contract list.</returns>
        public IEnumerable<ContractsEntity> GetRecentContracts(string accountID, string businessAreaLocation, string userID, int noOfItem)
        {
            IEnumerable<ContractsEntity> data = null;

            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                CloudTable cloudTable = objTableStorage.GetTableReference("Contracts");
                cloudTable.CreateIfNotExists();

                // All conditions are combined into one filter string so the table service does the
                // filtering: the account's partition, not in the recycle bin and not a draft.
                string filter = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID);

                string filter1 = TableQuery.GenerateFilterCondition("InRecycleBin", QueryComparisons.NotEqual, "Yes");
                string combinedFilter = TableQuery.CombineFilters(filter, TableOperators.And, filter1);

                combinedFilter = TableQuery.CombineFilters(combinedFilter, TableOperators.And, TableQuery.GenerateFilterCondition("IsDraft", QueryComparisons.NotEqual, "Yes"));

                // "All" or an empty value means every business area; otherwise BusinessAreaPath
                // must match exactly.
                if (!string.IsNullOrEmpty(businessAreaLocation) && businessAreaLocation != "All")
                    combinedFilter = TableQuery.CombineFilters(combinedFilter, TableOperators.And, TableQuery.GenerateFilterCondition("BusinessAreaPath", QueryComparisons.Equal, businessAreaLocation));


                TableQuery<ContractsEntity> query = new TableQuery<ContractsEntity>().Where(combinedFilter);

                // Results are loaded into memory and sorted newest first by Timestamp. The table
                // service sets Timestamp on every write, so recently edited contracts rank as
                // recent, not only newly created ones.
                data = cloudTable.ExecuteQuery<ContractsEntity>(query).ToList().OrderByDescending(a => a.Timestamp);

                // Permission filtering happens before Take, so the count applies to contracts the
                // user may see. With noOfItem 5 and 8 permitted contracts, the 5 newest permitted
                // ones are returned.
                if (!string.IsNullOrEmpty(userID))
                {
                    List<ContractsEntity> dataContract = this.GetContractsByPermission(accountID, userID, data);
                    data = dataContract;
                }

                // Zero means no limit. Take with a negative count yields an empty sequence.
                if (noOfItem != 0)
                {
                    data = data.Take(noOfItem);
                }
            }
            catch (Exception exc)
            {

                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                objErrorLog.LogError(exc, "ContractManager : GetRecentContracts", accountID, LogPriority.Moderate.ToString(), ModuleType.Managers.ToString(), LogType.Exception.ToString(), new string[] { userID, noOfItem.ToString(), businessAreaLocation });
                // On failure the result is forced to null, so callers never receive a partly built
                // list.
                data = null;
            }
            return data;
        }

        /// <summary>
        /// Retrieves filtered list of contracts.
        /// </summary>
        /// <param name="accountID">User Account ID.</param>
        /// <param name="businessAreaPath">Business Area Path.</param>
        /// <param name="stage">Stage.</param>
        /// <param name="userID">User ID.</param>
        /// <param name="searchKeyword">Search Keyword.</param>
        /// <param name="customQuery">Custom Query.</param>
        /// <param name="sortBy">Sorting Order.</param>
        /// <param name="orderBy">Ascending or Descending Order.</param>
        /// <returns>Filtered contract list.</returns>
        public IEnumerable<ContractsEntity> GetFilteredContracts(string accountID, string businessAreaPath, string stage, string userID, string searchKeyword, string customQuery, string sortBy, string orderBy)
        {
            IEnumerable<ContractsEntity> data = null;

            try
            {
                data = this.GetContracts(accountID);

                // This is the base set for every later filter: not in the recycle bin, and IsDraft
                // "No" or empty.
                data = data.Where(contract => contract.InRecycleBin != "Yes" && (contract.IsDraft == "No" || contract.IsDraft == ""));

                if (!string.IsNullOrEmpty(businessAreaPath) && businessAreaPath != "All")
                {
                    data = data.Where(c => c.BusinessAreaPath == businessAreaPath);
                }

                // Uses the same two status lists as GetContractsByCreatedBy, compared
                // case-insensitively on stage. Any other stage value leaves the status unfiltered.
                if (!string.IsNullOrEmpty(stage))
                {
                    if (stage.ToLower() == "pipeline")
                        data = data.Where(c => (c.Status == "New" || c.Status == "Drafting" || c.Status == "Awaiting Review" || c.Status == "Reviewed" || c.Status == "Awaiting Approval" || c.Status == "Approved" || c.Status == "In Negotiation" || c.Status == "Negotiation Complete" || c.Status == "Awaiting Signatures" || c.Status == "Ready for Signature"));
                    else if (stage.ToLower() == "active")
                        data = data.Where(c => (c.Status == "Signed" || c.Status == "Active" || c.Status == "Up for Renewal" || c.Status == "Renewed" || c.Status == "Extended" || c.Status == "About to Expire" || c.Status == "On Hold" || c.Status == "Replaced" || c.Status == "Expired" || c.Status == "Cancelled" || c.Status == "Terminated" || c.Status == "Archived"));
                }

                // query collects one parenthesised OR group per field, joined by AND. joinQuery
                // builds the group for the current field, and queryParameters holds the values
                // bound to @0, @1 and so on.
                string query = string.Empty;
                string joinQuery = string.Empty;
                List<object> queryParameters = new List<object>();

                if (!string.IsNullOrEmpty(customQuery))
                {
                    // customQuery has the form Field:value1,value2, with parts separated by ";".
                    // For example, "Status:Active,Signed;ContractType:NDA" gives (Status = @0 OR
                    // Status = @1) AND (ContractType = @2) with the parameters Active, Signed and
                    // NDA.
                    string[] customQueries = customQuery.Split(';');
                    foreach (string queryPart in customQueries)
                    {
                        // For "Status:Active" the field is Status and the values are "Active".
                        // With extra colons, only the text after the last colon is used as values.
                        // A part with no colon uses the same text as both field and value.
                        string fieldName = queryPart.Split(':').First();
                        string[] fieldValue = queryPart.Split(':').Last().Split(',');
                        foreach (string value in fieldValue)
                        {
                            // Empty values, such as those from a trailing "," or an empty part
                            // after a trailing ";", are skipped. The field name is looked up only
                            // when a value is present, so a field with no values adds nothing and
                            // is never checked. Values are not trimmed, so "Status: Active"
                            // compares against " Active".
                            if (!string.IsNullOrEmpty(value))
                            {
                                // Only the validated property name enters the query text; the
                                // value itself is bound as a parameter.
                                string propertyName = GetCustomQueryPropertyName(fieldName);
                                // The placeholder index is queryParameters.Count taken before Add,
                                // so each @n matches the value's position in the array later
                                // passed to Where.
                                if (string.IsNullOrEmpty(joinQuery))
                                    joinQuery = propertyName + " = @" + queryParameters.Count;
                                else
                                    joinQuery = joinQuery + " OR " + propertyName + " = @" + queryParameters.Count;
                                queryParameters.Add(value);
                            }
                        }
                        // A field whose values were all empty adds no group, so no empty "()" is
                        // produced.
                        if (!string.IsNullOrEmpty(joinQuery))
                        {
                            if (string.IsNullOrEmpty(query))
                                query = "(" + joinQuery + ")";
                            else
                                query = query + " AND " + "(" + joinQuery + ")";
                        }

                        // Reset so the next field starts a new OR group.
                        joinQuery = string.Empty;
                    }
                }

                if (!string.IsNullOrEmpty(query))
                {
                    // System.Linq.Dynamic.Core parses the text and binds @n to queryParameters[n].
                    // A parse error or type mismatch throws here, is logged, and the method
                    // returns null.
                    data = data.AsQueryable().Where(query, queryParameters.ToArray());
                }

                if (!string.IsNullOrEmpty(searchKeyword))
                {
                    // Case-insensitive substring search: a contract matches if any one of the
                    // listed text fields contains the keyword. ToLower uses the current culture on
                    // both sides, and the check runs when data is enumerated.
                    data = data.Where(u => u.ContractTitle.ToLower().Contains(searchKeyword.ToLower()) || u.ContractNumber.ToLower().Contains(searchKeyword.ToLower()) || u.Description.ToLower().Contains(searchKeyword.ToLower())
                        || u.ContractType.ToLower().Contains(searchKeyword.ToLower()) || u.Counterparty.ToLower().Contains(searchKeyword.ToLower()) || u.ContractArea.ToLower().Contains(searchKeyword.ToLower())
                        || u.Status.ToLower().Contains(searchKeyword.ToLower()) || u.ContractArea.ToLower().Contains(searchKeyword.ToLower()) || u.Stage.ToLower().Contains(searchKeyword.ToLower()) || u.Tags.ToLower().Contains(searchKeyword.ToLower())
                        || u.TransactionType.ToLower().Contains(searchKeyword.ToLower()) || u.ContractClass.ToLower().Contains(searchKeyword.ToLower()) || u.CompanyProfile.ToLower().Contains(searchKeyword.ToLower()) || u.OriginatingParty.ToLower().Contains(searchKeyword.ToLower())
                        || u.RelatedContract.ToLower().Contains(searchKeyword.ToLower()));
                }

                // Permission filtering happens after the keyword search and before sorting.
                if (!string.IsNullOrEmpty(userID))
                {

                    List<ContractsEntity> dataContract = this.GetContractsByPermission(accountID, userID, data);
                    data = dataContract;
                }
                // sortBy names the field, and orderBy defaults to ASC and is uppercased. For
                // example, sortBy "ContractTitle" with orderBy "desc" passes "ContractTitle DESC"
                // to OrderByHelper. The sequence is materialized with ToList first.
                if (!string.IsNullOrEmpty(sortBy))
                {
                    if (string.IsNullOrEmpty(orderBy))
                    {
                        orderBy = "ASC";
                    }
                    data = OrderByHelper.OrderBy(data.ToList(), sortBy + " " + orderBy.ToUpper());

                }

            }
            catch (Exception exc)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                objErrorLog.LogError(exc, "ContractManager : GetFilteredContracts", accountID, LogPriority.Moderate.ToString(), ModuleType.Managers.ToString(), LogType.Exception.ToString(), new string[] { businessAreaPath, stage, userID, searchKeyword, customQuery, sortBy, orderBy });
                // Forced to null so a failure can be told apart from an empty result.
                data = null;
            }
            return data;
        }

        /// <summary>
        /// Retrieves filtered list of contracts.
        /// </summary>
        /// <param name="accountID">User Account ID.</param>
        /// <param name="businessAreaPath">Business Area Path.</param>
        /// <param name="userID">User ID.</param>
        /// <param name="userName">User Name.</param>
        /// <param name="searchKeyword">Search Keyword.</param>
        /// <param name="customQuery">Custom Query.</param>
        /// <param name="sortBy">Sorting Order.</param>
        /// <param name="orderBy">Ascending or Descending Order.</param>
        /// <param name="viewName">Dashboard View Name.</param>
        /// <returns>Filtered contract list.</returns>
        public IEnumerable<ContractsEntity> GetFilteredContracts(string accountID, string businessAreaPath, string userID, string userName, string searchKeyword, string customQuery, string sortBy, string orderBy, string viewName)
        {
            IEnumerable<ContractsEntity> data = null;

            try
            {
                data = this.GetContracts(accountID);

                // Same base set as the overload above, but this overload applies no business area
                // or stage filter; businessAreaPath is only written to the log on failure.
                data = data.Where(contract => contract.InRecycleBin != "Yes" && (contract.IsDraft == "No" || contract.IsDraft == ""));

                string query = string.Empty;
                string joinQuery = string.Empty;
                List<object> queryParameters = new List<object>();

                // Builds the same parameterised Dynamic LINQ text as the other overload; for
                // example, "Status:Active,Signed" becomes (Status = @0 OR Status = @1).
                if (!string.IsNullOrEmpty(customQuery))
                {
                    string[] customQueries = customQuery.Split(';');
                    foreach (string queryPart in customQueries)
                    {
                        string fieldName = queryPart.Split(':').First();
                        string[] fieldValue = queryPart.Split(':').Last().Split(',');
                        foreach (string value in fieldValue)
                        {
                            if (!string.IsNullOrEmpty(value))
                            {
                                string propertyName = GetCustomQueryPropertyName(fieldName);
                                if (string.IsNullOrEmpty(joinQuery))
                                    joinQuery = propertyName + " = @" + queryParameters.Count;
                                else
                                    joinQuery = joinQuery + " OR " + propertyName + " = @" + queryParameters.Count;
                                queryParameters.Add(value);
                            }
                        }
                        if (!string.IsNullOrEmpty(joinQuery))
                        {
                            if (string.IsNullOrEmpty(query))
                                query = "(" + joinQuery + ")";
                            else
                                query = query + " AND " + "(" + joinQuery + ")";
                        }

                        joinQuery = string.Empty;
                    }
                }

                if (!string.IsNullOrEmpty(query))
                {
                    data = data.AsQueryable().Where(query, queryParameters.ToArray());
                }

                if (!string.IsNullOrEmpty(searchKeyword))
                {
                    // Same keyword search as the other overload, except that Stage is not searched
                    // here.
                    data = data.Where(u => u.ContractTitle.ToLower().Contains(searchKeyword.ToLower()) || u.ContractNumber.ToLower().Contains(searchKeyword.ToLower()) || u.Description.ToLower().Contains(searchKeyword.ToLower())
                        || u.ContractType.ToLower().Contains(searchKeyword.ToLower()) || u.Counterparty.ToLower().Contains(searchKeyword.ToLower()) || u.ContractArea.ToLower().Contains(searchKeyword.ToLower())
                        || u.Status.ToLower().Contains(searchKeyword.ToLower()) || u.Tags.ToLower().Contains(searchKeyword.ToLower())
                        || u.TransactionType.ToLower().Contains(searchKeyword.ToLower()) || u.ContractClass.ToLower().Contains(searchKeyword.ToLower()) || u.CompanyProfile.ToLower().Contains(searchKeyword.ToLower()) || u.OriginatingParty.ToLower().Contains(searchKeyword.ToLower())
                        || u.RelatedContract.ToLower().Contains(searchKeyword.ToLower()));
                }

                // Here sorting happens before the view and permission filters; the later Where
                // calls keep the sorted order.
                if (!string.IsNullOrEmpty(sortBy))
                {
                    if (string.IsNullOrEmpty(orderBy))
                    {
                        orderBy = "ASC";
                    }
                    data = OrderByHelper.OrderBy(data.ToList(), sortBy + " " + orderBy.ToUpper());

                }
                // viewName is compared exactly and case-sensitively. Both named views keep
                // contracts where userName appears, case-insensitively, as a substring of any role
                // field, so a short name can also match longer names that contain it. Any other
                // viewName adds no role filter.
                if (viewName == "My Contracts")
                {
                    data = data.Where(u => u.ContractManagers.ToLower().Contains(userName.ToLower()) || u.ProjectManager.ToLower().Contains(userName.ToLower()) || u.BusinessOwners.ToLower().Contains(userName.ToLower())
                        || u.CreatedBy.ToLower().Contains(userName.ToLower()) || u.Approvers.ToLower().Contains(userName.ToLower()) || u.Reviewers.ToLower().Contains(userName.ToLower())
                        || u.Signees.ToLower().Contains(userName.ToLower()) || u.ContractRoleUsers.ToLower().Contains(userName.ToLower()));
                }
                else if (viewName == "Upcoming Renewals")
                {
                    // Uses the same role predicate as My Contracts; this branch adds no date
                    // condition of its own.
                    data = data.Where(u => u.ContractManagers.ToLower().Contains(userName.ToLower()) || u.ProjectManager.ToLower().Contains(userName.ToLower()) || u.BusinessOwners.ToLower().Contains(userName.ToLower()) 
                        || u.CreatedBy.ToLower().Contains(userName.ToLower()) || u.Approvers.ToLower().Contains(userName.ToLower()) || u.Reviewers.ToLower().Contains(userName.ToLower()) 
                        || u.Signees.ToLower().Contains(userName.ToLower())|| u.ContractRoleUsers.ToLower().Contains(userName.ToLower()));
                }

                // Permission filtering runs last, after sorting and the view filter.
                if (!string.IsNullOrEmpty(userID))
                {

                    List<ContractsEntity> dataContract = this.GetContractsByPermission(accountID, userID, data);
                    data = dataContract;
                }

            }
            catch (Exception exc)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                objErrorLog.LogError(exc, "ContractManager : GetFilteredContracts", accountID, LogPriority.Moderate.ToString(), ModuleType.Managers.ToString(), LogType.Exception.ToString(), new string[] { businessAreaPath, userID, userName, searchKeyword, customQuery, sortBy, orderBy, viewName });
                data = null;
            }
            return data;
        }

        /// <summary>
        /// Maps a field name from the custom query to a declared public instance property of
        /// ContractsEntity, ignoring case and surrounding spaces, and returns the name with its
        /// declared casing. Only names that match a real property can reach the dynamic query text.
        /// An unknown name throws ArgumentException, which the caller's catch logs.
        /// </summary>
        private static string GetCustomQueryPropertyName(string fieldName)
        {
            // Surrounding spaces are removed, so a part written as "Status : Active" still
            // resolves to Status.
            string name = fieldName.Trim();
            // IgnoreCase lets "status" resolve to Status. BindingFlags.DeclaredOnly is not set, so
            // inherited public properties also resolve. Two properties differing only by case
            // would make GetProperty throw AmbiguousMatchException.
            PropertyInfo property = typeof(ContractsEntity).GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            if (property == null)
            {
                throw new ArgumentException("Unknown field name: " + name, "customQuery");
            }
            // The declared casing is returned so the query text names the property exactly as
            // defined.
            return property.Name;
        }
    }
}
