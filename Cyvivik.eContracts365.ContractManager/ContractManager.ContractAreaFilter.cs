/*
 * Builds and filters contract lists for one account, either from the contract cache or from the
 * "Contracts" Azure table. The relationship method gives each contract one permission label for a
 * user, trying "Manage", then "Contribute", then "View", then "No Access", and removing
 * already-labelled rows between passes. The filter method narrows the cached list by business area
 * path, contract area, a "Field:v1~v2;..." custom query and a keyword, then tags the result for
 * the user and sorts it. The table readers page through results with continuation tokens. The
 * fields objUtilityManager, objErrorLog and objTableStorage are shared by the methods and are
 * created the first time a method finds them null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cyvivik.eContracts365.TableEntities;
using Cyvivik.eContracts365.UtilityManager;
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.StorageHandler;
using Microsoft.WindowsAzure.Storage.Table;
using System.Web.Configuration;
using System.Collections;
using Cyvivik.eContracts365.CacheManager;
using System.Web;
using Cyvivik.eContracts365.General;
using System.Dynamic;
using Cyvivik.eContracts365.DocumentManager;
using System.Security.Cryptography;
using System.Data;
using LinqKit;
using System.Linq.Dynamic.Core;
using System.Reflection;

namespace Cyvivik.eContracts365.ContractManager
{
    /// <summary>
    /// Class of Contract Crud Operations
    /// </summary>
    public partial class ContractManager
    {
        /// <summary>
        /// Get Contracts based on Permissions which user has been assigned to
        /// </summary>
        /// <param name="accountID">Account ID</param>
        /// <param name="userID">User ID</param>
        /// <param name="contracts">Contracts List</param>
        /// <returns>Contracts List</returns>
        public List<ContractsEntity> GetContractsByPermissionForRelationship(string accountID, string userID, IEnumerable<ContractsEntity> contracts)
        {
            // The result starts empty, so an unknown user (userDetail null) or a failure before
            // any stage finishes returns an empty list, not the input contracts.
            List<ContractsEntity> contractsAll = new List<ContractsEntity>();

            try
            {
                if (objUtilityManager == null)
                {
                    objUtilityManager = new UtilityManager.UtilityManager();
                }

                string[] arryBA = null;
                string[] arryBAC = null;
                string[] arryBAR = null;
                string userName = string.Empty;

                // Reads the Users row in the account's partition whose RowKey equals userID.
                UsersEntity userDetail = objUtilityManager.GetSingleEntity<UsersEntity>(accountID, "Users", "RowKey", userID);
                if (userDetail != null)
                {
                    // This is a substring test on UserType, so any type text that contains this
                    // phrase qualifies, and every input contract is returned labelled "Manage".
                    if (userDetail.UserType.Contains("Global Contract Owner"))
                    {
                        // Concat then ToList copies the incoming sequence into the result, so the
                        // caller's sequence is enumerated exactly once on this path.
                        contractsAll = contractsAll.Concat(contracts).ToList();

                        // Set permission
                        contractsAll.ForEach(d => d.Permission = "Manage");
                    }
                    else
                    {
                        // A null BusinessArea, BusinessAreaContribute or BusinessAreaRead makes
                        // Split throw, and the catch below then returns the empty result.
                        userName = userDetail.UserName;
                        arryBA = userDetail.BusinessArea.Split(';').Select(x => x.Trim()).ToArray();
                        arryBAC = userDetail.BusinessAreaContribute.Split(';').Select(x => x.Trim()).ToArray();
                        arryBAR = userDetail.BusinessAreaRead.Split(';').Select(x => x.Trim()).ToArray();

                        // Stage One (Get records based on Full Cotnrol Permission) - START--------------------------
                        List<ContractsEntity> contractsFCP = contracts.Where(d => IsInUserList(d.BusinessAreaOwners, userName) || IsInUserList(d.FullControlPermissions, userName)).ToList();

                        // Set permission
                        contractsFCP.ForEach(d => d.Permission = "Manage");

                        // Add to list
                        if (contractsFCP.Count > 0)
                        {
                            // The reassigned contracts query is deferred and captures
                            // contractsAll, so each later Count() and Where re-enumerates and
                            // excludes every RowKey labelled so far. Each contract therefore gets
                            // only its highest level: a contract that lists the user under both
                            // FullControlPermissions and ReadOnlyPermissions ends up as "Manage"
                            // only.
                            contractsAll = contractsAll.Concat(contractsFCP).ToList();
                            // Remove id from total contracts list
                            contracts = contracts.Where(u => !contractsAll.Select(t2 => t2.RowKey).Contains(u.RowKey));
                        }
                        // Stage One (Get records based on Full Cotnrol Permission) - END---------------------------

                        // Stage Two (Get records based on Read-Write Permission) - START------------------- 
                        if (contracts.Count() > 0)
                        {
                            // The second pass runs only over contracts not taken by the first pass
                            // and gives "Contribute" where ReadWritePermissions names the user.
                            List<ContractsEntity> contractsRWP = contracts.Where(d => IsInUserList(d.ReadWritePermissions, userName)).ToList();

                            // Set permission
                            contractsRWP.ForEach(d => d.Permission = "Contribute");

                            // Add to list
                            if (contractsRWP.Count > 0)
                            {
                                contractsAll = contractsAll.Concat(contractsRWP).ToList();
                                // Remove id from total contracts list
                                contracts = contracts.Where(u => !contractsAll.Select(t2 => t2.RowKey).Contains(u.RowKey));
                            }
                        }
                        // Stage Two (Get records based on Read-Write Permission) - END---------------------
                        // Stage Three (Get records based on Read Permission) - START-------------------
                        if (contracts.Count() > 0)
                        {
                            // A contract is viewable if the user is in ReadOnlyPermissions or if
                            // IsPublic is exactly "Yes"; "yes" or "True" do not count.
                            List<ContractsEntity> contractsR = contracts.Where(d => IsInUserList(d.ReadOnlyPermissions, userName) || d.IsPublic == "Yes").ToList();

                            // Set permission
                            contractsR.ForEach(d => d.Permission = "View");

                            // Add to list
                            if (contractsR.Count > 0)
                            {
                                contractsAll = contractsAll.Concat(contractsR).ToList();
                                // Remove id from total contracts list
                                contracts = contracts.Where(u => !contractsAll.Select(t2 => t2.RowKey).Contains(u.RowKey));
                            }
                        }
                        // Stage Three (Get records based on Read Permission) - END-------------------
                        // Stage Four (Rest of records with No Access Permission) - START--------------
                        if (contracts.Count() > 0)
                        {
                            // Whatever is left is kept and labelled "No Access", so on success the
                            // output has one entry for every input contract, ordered by stage
                            // rather than in input order.
                            List<ContractsEntity> contractsN = contracts.ToList();

                            // Set permission
                            contractsN.ForEach(d => d.Permission = "No Access");

                            // Add to list
                            contractsAll = contractsAll.Concat(contractsN).ToList();
                        }
                        // Stage Four (Rest of records with No Access Permission) - END----------------
                    }
                }
            }
            catch (Exception ex)
            {
                // Because contractsAll is reassigned after each stage, an exception mid-way
                // returns the stages already completed.
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                // Log Error
                objErrorLog.LogError(ex, "ContractManager : GetContractsByPermissionForRelationship", accountID, LogPriority.Medium.ToString(), ModuleType.BusinessCore.ToString(),
                    LogType.Application.ToString(), new string[] { userID });
            }

            return contractsAll;
        }

        /// <summary>
        /// Update Contracts Label Rules Entity
        /// </summary>
        /// <param name="accountID">Account ID</param>
        /// <param name="rec">Contract record</param>
        /// <returns>Updated contract record</returns>
        public ContractsEntity UpdateContractsLabelRulesEntity(string accountID, ContractsEntity rec)
        {
            try
            {
                // The label rules are applied by LookupValuesManager, and its returned record
                // replaces rec.
                LookupValuesManager lvm = new LookupValuesManager();

                rec = lvm.UpdateContractsLabelRulesEntity(accountID, rec);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // Log Error
                objErrorLog.LogError(ex, "ContractManager : UpdateContractsLabelRulesEntity", accountID, LogPriority.Medium.ToString(), ModuleType.BusinessCore.ToString(),
                    LogType.Application.ToString(), new string[] { "" });
            }
            // If the call throws, rec was never reassigned, so the caller gets back the record it
            // passed in.
            return rec;
        }

        /// <summary>
        /// Update Contracts Label Rules Entity
        /// </summary>
        /// <param name="accountID">Account ID</param>
        /// <param name="ContractLt">Contract records</param>
        public void UpdateContractsLabelRulesEntityBulk(string accountID, IEnumerable<IContractsEntity> ContractLt)
        {
            try
            {
                LookupValuesManager lvm = new LookupValuesManager();

                // Bulk variant with no return value; the records are handed to
                // LookupValuesManager, and a failure is only logged, so the caller cannot tell
                // whether any labels changed.
                lvm.UpdateContractsLabelBasedOnRulesBulk(accountID, ContractLt);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // Log Error
                objErrorLog.LogError(ex, "ContractManager : UpdateContractsLabelRulesEntityBulk", accountID, LogPriority.Medium.ToString(), ModuleType.BusinessCore.ToString(),
                    LogType.Application.ToString(), new string[] { "" });
            }
        }

        /// <summary>
        /// Get Contract Title
        /// </summary>
        /// <param name="accountID">Account ID</param>
        /// <returns>Contract title List</returns>
        public IEnumerable<ContractSearchResult> GetContractTitle(string accountID)
        {
            List<ContractsEntity> contractList = new List<ContractsEntity>();
            // Only RowKey, ContractTitle, Status, IsDraft and CreatedBy are copied into each
            // ContractSearchResult.
            IEnumerable<ContractSearchResult> contractTitleList = new List<ContractSearchResult>();

            try
            {
                // HttpContext.Current is null outside an ASP.NET request, so only web requests
                // read from ContractCache; other callers query table storage directly.
                if (HttpContext.Current != null)
                {
                    // Call the ContractCache
                    ContractCache objContractCache = new ContractCache();

                    // Get contract list from cache
                    IEnumerable<ContractsEntity> contractCache = objContractCache.GetContractCache(accountID);

                    // Convert To List
                    contractTitleList = contractCache.Select(c => new ContractSearchResult
                    {
                        RowKey = c.RowKey,
                        ContractTitle = c.ContractTitle,
                        Status = c.Status,
                        IsDraft = c.IsDraft,
                        CreatedBy = c.CreatedBy
                    }).ToList();
                }
                else
                {
                    if (objTableStorage == null)
                    {
                        objTableStorage = new TableStorageHandler();
                    }

                    // Get reference to Contracts Table
                    CloudTable tableRef = objTableStorage.GetTableReference("Contracts");
                    // Creating the table if it is missing keeps the query below from failing on an
                    // account with no Contracts table yet.
                    tableRef.CreateIfNotExists();

                    // Get all contracts
                    TableQuery<ContractsEntity> tableQuery = new TableQuery<ContractsEntity>
                    {
                        SelectColumns = new List<string> { "RowKey", "ContractTitle", "Status", "IsDraft", "CreatedBy" }
                    }.Where(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID));

                    // SelectColumns makes the service return only the five projected properties.
                    // The query is limited to the account's partition.
                    TableContinuationToken tableContinuationToken = null;

                    // Table storage returns results in segments and sets a continuation token
                    // while more remain, so the loop keeps reading until the token is null and
                    // collects every page.
                    do
                    {
                        TableQuerySegment<ContractsEntity> contractTitleSegment = tableRef.ExecuteQuerySegmented(tableQuery, tableContinuationToken);
                        tableContinuationToken = contractTitleSegment.ContinuationToken;
                        contractList.AddRange(contractTitleSegment.Results);
                    }
                    while (tableContinuationToken != null);

                    contractTitleList = contractList.Select(c => new ContractSearchResult
                    {
                        RowKey = c.RowKey,
                        ContractTitle = c.ContractTitle,
                        Status = c.Status,
                        IsDraft = c.IsDraft,
                        CreatedBy = c.CreatedBy
                    }).ToList();
                }


            }
            catch (Exception ex)
            {
                // The error is logged under the name "GetContracts".
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // Log Error
                objErrorLog.LogError(ex, "ContractManager : GetContracts", accountID, LogPriority.Medium.ToString(), ModuleType.BusinessCore.ToString(),
                    LogType.Application.ToString());
                // The fallback always queries the table directly, whatever the HttpContext, and
                // fetches whole entities. An exception thrown here is not caught and reaches the
                // caller.
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                // If Error then Get reference to Contract Table
                CloudTable tableRef = objTableStorage.GetTableReference("Contracts");
                tableRef.CreateIfNotExists();

                // Get all contracts
                TableQuery<ContractsEntity> tableQuery = new TableQuery<ContractsEntity>()
                    .Where(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID));

                // ExecuteQuery follows continuation tokens itself while it is enumerated, so
                // ToList gathers every page.
                contractList = tableRef.ExecuteQuery(tableQuery).ToList();

                contractTitleList = contractList.Select(c => new ContractSearchResult
                {
                    RowKey = c.RowKey,
                    ContractTitle = c.ContractTitle,
                    Status = c.Status,
                    IsDraft = c.IsDraft,
                    CreatedBy = c.CreatedBy
                }).ToList();
            }

            return contractTitleList;
        }

        /// <summary>
        /// Get Contracts based on search criteria and sorting
        /// </summary>
        /// <param name="accountID">Account ID</param>
        /// <param name="Contractarea">Contract area</param>
        /// <param name="businessAreaPath">Business area path</param>
        /// <param name="stage">Stage</param>
        /// <param name="userID">User ID</param>
        /// <param name="searchKeyword">Search keyword</param>
        /// <param name="customQuery">Custom query</param>
        /// <param name="sortBy">Sort column</param>
        /// <param name="orderBy">Sort order</param>
        /// <returns>Contracts filtered by criteria</returns>
        public IEnumerable<ContractsEntity> GetFilteredContractsCA(string accountID, string Contractarea, string businessAreaPath,
                                                                        string stage, string userID, string searchKeyword, string customQuery, string sortBy,
                                                                        string orderBy)
        {
            // After the first assignment this is a chain of deferred Where filters over the cached
            // list. Nothing is evaluated until it is enumerated by the permission step, by sorting
            // or by the caller.
            IEnumerable<ContractsEntity> contractList = null;

            try
            {
                // Call the ContractCache
                ContractCache objContractCache = new ContractCache();

                // Get contract list from cache
                contractList = objContractCache.GetContractCache(accountID);

                // Exclude recyle bin items
                // and exclude draft
                contractList = contractList.Where(contract => contract.InRecycleBin != "Yes" && (contract.IsDraft == "No" || contract.IsDraft == ""));

                // Besides excluding recycle-bin items, the filter above keeps a contract only if
                // IsDraft is "No" or empty, so a null IsDraft is dropped. Here, an empty path or
                // "All" skips the path filter; any other value must match exactly and
                // case-sensitively.
                if (!string.IsNullOrEmpty(businessAreaPath) && businessAreaPath != "All")
                {
                    contractList = contractList.Where(c => c.BusinessAreaPath == businessAreaPath);
                }
                if (!string.IsNullOrEmpty(Contractarea) && Contractarea != "All")
                {
                    contractList = contractList.Where(c => c.ContractArea == Contractarea);
                }
                // query collects one bracketed OR group per generic field, joined with AND.
                // queryValues holds the values bound to @0, @1 and so on.
                string query = "";
                string queryPart = string.Empty;
                bool catCP = false;
                bool catCT = false;
                List<string> lstCP = new List<string>();
                List<string> lstCT = new List<string>();
                List<object> queryValues = new List<object>();

                // Segments are split on ';'. The field is the text before the first ':' and the
                // values are the text after the last ':', split on '~'. For example,
                // "Counterparty:Acme~Beta;Status:Active~Expired" gives lstCP = [Acme, Beta] and
                // query "(Status = @0 OR Status = @1)" with values [Active, Expired].
                if (!string.IsNullOrEmpty(customQuery))
                {
                    foreach (string str in customQuery.Split(';'))
                    {
                        var field = str.Split(':').First();
                        // Counterparty and ContractType are set aside because they are matched
                        // item by item against their semicolon-separated contents below, not by
                        // equality.
                        if (field == "Counterparty")
                        {
                            catCP = true;
                            foreach (var itemData in str.Split(':').Last().Split('~'))
                            {
                                if (!string.IsNullOrEmpty(itemData))
                                {
                                    lstCP.Add(itemData.Trim());
                                }
                            }
                        }
                        else if (field == "ContractType")
                        {
                            catCT = true;
                            foreach (var itemData in str.Split(':').Last().Split('~'))
                            {
                                if (!string.IsNullOrEmpty(itemData))
                                {
                                    lstCT.Add(itemData.Trim());
                                }
                            }

                        }
                        else
                        {
                            string fieldName = field.Trim();
                            // The segment's field name is matched to a public instance property of
                            // ContractsEntity, ignoring case. A name that matches no property
                            // makes the segment be skipped, so only real property names are
                            // written into the dynamic query text.
                            PropertyInfo fieldProperty = typeof(ContractsEntity)
                                .GetProperties(BindingFlags.Public | BindingFlags.Instance)
                                .FirstOrDefault(p => string.Equals(p.Name, fieldName, StringComparison.OrdinalIgnoreCase));
                            if (fieldProperty == null)
                            {
                                continue;
                            }
                            // The property's declared casing replaces the user-supplied text, so
                            // "status" is written as the property's own name.
                            field = fieldProperty.Name;

                            foreach (var itemData in str.Split(':').Last().Split('~'))
                            {
                                if (!string.IsNullOrEmpty(itemData))
                                {
                                    // Placeholders are numbered from queryValues.Count, so the
                                    // numbers keep matching positions in queryValues across
                                    // several fields. Generic values are not trimmed, unlike
                                    // Counterparty and ContractType values.
                                    if (string.IsNullOrEmpty(queryPart))
                                        queryPart = field + " = @" + queryValues.Count;
                                    else
                                        queryPart = queryPart + " OR " + field + " = @" + queryValues.Count;
                                    queryValues.Add(itemData);
                                }
                            }
                            // Values of one field are ORed, and separate fields are ANDed. A field
                            // whose values were all empty adds no group.
                            if (!string.IsNullOrEmpty(queryPart))
                            {
                                if (string.IsNullOrEmpty(query))
                                    query = "(" + queryPart + ")";
                                else
                                    query = query + " AND (" + queryPart + ")";
                            }
                            // queryPart is cleared so the next field starts a new OR group.
                            queryPart = string.Empty;
                        }
                    }
                }
                if (!string.IsNullOrEmpty(query))
                {
                    // System.Linq.Dynamic.Core parses the predicate text and binds each @n to
                    // queryValues[n], so the values themselves are never placed in the query
                    // string.
                    contractList = contractList.AsQueryable().Where(query, queryValues.ToArray());
                }

                // catCP can be true while lstCP is empty (for example "Counterparty:"), and then
                // no counterparty filter is applied.
                if (catCP == true)
                {
                    if (lstCP.Count > 0)
                    {
                        var arryCP = lstCP.ToArray();
                        // The stored counterparty is trimmed, each "; " becomes ";", and the
                        // result is split on ';'. For example, "Acme; Beta" gives [Acme, Beta] and
                        // matches a selection of "Beta". Matching is exact and case-sensitive.
                        contractList = contractList.Where(u => u.Counterparty != null && u.Counterparty.Trim().Replace("; ",";").Split(';').Any(x => arryCP.Contains(x)));
                    }
                }

                if (catCT == true)
                {
                    if (lstCT.Count > 0)
                    {
                        var arryCT = lstCT.ToArray();
                        // ContractType uses the same item-by-item match as Counterparty.
                        contractList = contractList.Where(u => u.ContractType != null && u.ContractType.Trim().Replace("; ", ";").Split(';').Any(x => arryCT.Contains(x)));
                    }
                }

                // Filter by search keyword
                if (!string.IsNullOrEmpty(searchKeyword))
                {
                    // The keyword is matched as a case-insensitive substring across five fields.
                    // Because || stops at the first match, a null field is only reached when the
                    // earlier fields did not match; if it is reached, the exception is raised
                    // wherever the chain is enumerated.
                    contractList = contractList.Where(u => u.ContractTitle.ToLower().Contains(searchKeyword.ToLower()) ||
                    u.ContractNumber.ToLower().Contains(searchKeyword.ToLower()) ||
                    u.ContractType.ToLower().Contains(searchKeyword.ToLower()) ||
                    u.Counterparty.ToLower().Contains(searchKeyword.ToLower()) ||
                    u.Status.ToLower().Contains(searchKeyword.ToLower()));
                }

                // Get All List Based on User permissions

                if (!string.IsNullOrEmpty(userID))
                {
                    // GetContractsByPermission receives the still-deferred chain, so all the
                    // filters above actually run during this call. An empty userID skips this step
                    // and leaves the sequence deferred.
                    List<ContractsEntity> tmpList = GetContractsByPermission(accountID, userID, contractList);
                    contractList = tmpList;
                }

                // Sort Contract List By SortBy and OrderBy
                if (!string.IsNullOrEmpty(sortBy))
                {
                    // A missing sort direction defaults to ascending.
                    if (string.IsNullOrEmpty(orderBy))
                    {
                        orderBy = "ASC";
                    }

                    // OrderByHelper receives a single sort string such as "ContractTitle DESC".
                    // The direction is upper-cased first, so "desc" is passed as "DESC".
                    contractList = OrderByHelper.OrderBy<ContractsEntity>(contractList.ToList(), sortBy + " " + orderBy.ToUpper());
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // Log Error
                objErrorLog.LogError(ex, "ContractManager : GetFilteredContractsCA", accountID, LogPriority.Medium.ToString(), ModuleType.BusinessCore.ToString(),
                    LogType.Application.ToString(), new string[] { businessAreaPath, stage, userID, searchKeyword, customQuery, sortBy, orderBy });
                // When neither userID nor sortBy is given, the returned sequence is still
                // deferred. An exception raised while the caller enumerates it is therefore not
                // caught here.
                contractList = new List<ContractsEntity>();
            }

            // After an exception this holds an empty list.
            return contractList;
        }

        /// <summary>
        /// Get which contract's currency is equal to currency selected.
        /// </summary>
        /// <param name="accountID">Account ID</param>
        /// <param name="currency">Currency</param>
        /// <returns>Contracts in the currency</returns>
        public List<ContractsEntity> GetCurrencyByContracts(string accountID, string currency)
        {
            // The result starts empty, so it holds whatever pages were read before any failure.
            List<ContractsEntity> contractList = new List<ContractsEntity>();
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                // Get reference to Contracts Table
                CloudTable tableRef = objTableStorage.GetTableReference("Contracts");
                // Creating the table if it is missing keeps the query below from failing when the
                // account has no Contracts table yet.
                tableRef.CreateIfNotExists();

                // Get all Contracts
                TableQuery<ContractsEntity> tableQuery = new TableQuery<ContractsEntity>
                {
                    SelectColumns = new List<string> { "RowKey", "ContractTitle" }
                }.Where(TableQuery.CombineFilters(
                    TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID),
                    TableOperators.And,
                    TableQuery.GenerateFilterCondition("ContractCurrency", QueryComparisons.Equal, currency)
                    ));

                // The partition and ContractCurrency filters both run on the service, with exact,
                // case-sensitive equality. Only RowKey and ContractTitle are returned, so every
                // other property of the returned entities is left unset.
                TableContinuationToken tableContinuationToken = null;

                // Table storage returns results in segments, so the loop follows the continuation
                // token until it is null and gathers every page.
                do
                {
                    TableQuerySegment<ContractsEntity> contractsSegment = tableRef.ExecuteQuerySegmented(tableQuery, tableContinuationToken);
                    tableContinuationToken = contractsSegment.ContinuationToken;
                    contractList.AddRange(contractsSegment.Results);
                }
                while (tableContinuationToken != null);

            }
            catch (Exception ex)
            {
                // The error is logged and the pages read before the failure are returned.
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "ContractManager : GetCurrencyByContracts", accountID, LogPriority.Medium.ToString(), ModuleType.BusinessCore.ToString(),
                    LogType.Application.ToString());
            }

            return contractList;
        }


    }
}
