/*
 * Looks up one contract row for duplication, queues a notification after a contract is written,
 * and narrows a list of contracts by keyword. The search has two steps: MatchExact turns the raw
 * keyword input into a cleaned list of lowercase terms for the chosen match mode, and SearchScope
 * applies that list to one field or to many fields, depending on the scope. objTableStorage and
 * objErrorLog are fields shared across the partial class and are created on first use when null.
 * objQueueStorage is used as it stands. The first three methods log failures instead of throwing
 * them, so callers get null, nothing queued, or the term list as it stood when the failure
 * happened.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.WindowsAzure.Storage.Table;
using Microsoft.WindowsAzure.Storage.Blob;
using Microsoft.WindowsAzure.Storage;

using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.General;
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.CacheManager;
using Cyvivik.eContracts365.DocumentManager;
using Cyvivik.eContracts365.UtilityManager;
using Cyvivik.eContracts365.TableEntities;
using Cyvivik.eContracts365.oAuthManager;

namespace Cyvivik.eContracts365.ContractManager
{
    public partial class ContractManager
    {

        /// <summary>
        /// To Get Contract Details for New Duplicate Document
        /// </summary>
        /// <param name="accountID">accountID is AccountID</param>
        /// <param name="contractID">contractID is ContractID</param>       
        /// <returns>return ContractDetails</returns>
        public ContractsEntity GetContractDetailsForNewDocument(string accountID, string contractID)
        {
            // Stays null when no row matches or the query throws, so callers must check for null
            // before using the result.
            ContractsEntity contractDetails = null;
            try
            {
                // Created lazily and kept in the shared field, so later calls on this instance
                // reuse the same handler.
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                CloudTable tableReference = objTableStorage.GetTableReference("Contracts");

                // Only the listed columns are requested, so other properties of the returned
                // entity are not filled from storage. PartitionKey is the account and RowKey the
                // contract, and together they identify at most one row in Azure Table storage.
                TableQuery<ContractsEntity> queryGetContracts = new TableQuery<ContractsEntity>
                    {
                        SelectColumns = new List<string> { "ContractTitle", "Status", "IsDraft", "ContractTemplateName", "IsStandard", "Counterparty", "ContractDocumentsUrl", "RowKey", "ContractType" }
                    }.Where(TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID), TableOperators.And, TableQuery.GenerateFilterCondition("RowKey", QueryComparisons.Equal, contractID)));

                // FirstOrDefault gives null when the query returns no row.
                contractDetails = tableReference.ExecuteQuery(queryGetContracts).FirstOrDefault();               
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                // Both IDs go to the log for tracing. The exception is not rethrown, so the method
                // falls through and returns null.
                objErrorLog.LogError(ex, "ContractManager : GetContractDetails", accountID, LogPriority.ERROR.ToString(), ModuleType.STORAGE.ToString(), LogType.STORAGE.ToString(), contractID);
            }
            return contractDetails;
        }

        /// <summary>
        /// Puts an XML-shaped notification on the queue, but only when a table result is supplied.
        /// For a plain record with PartitionKey "t1" and RowKey "c9" the message is
        /// "&lt;Message&gt;&lt;TenantID&gt;t1&lt;/TenantID&gt;&lt;ContractID&gt;c9&lt;/ContractID&gt;&lt;Contract&gt;Created&lt;/Contract&gt;&lt;/Message&gt;".
        /// </summary>
        private void AddContractMessage(TableResult tblRes, IContractsEntity contractRecord)
        {
            if (tblRes != null)
            {
                try
                {
                    string sMessage = string.Empty;
                    sMessage += "<Message>";
                    sMessage += "<TenantID>" + contractRecord.PartitionKey + "</TenantID>";
                    sMessage += "<ContractID>" + contractRecord.RowKey + "</ContractID>";
                    // The presence of a DuplicatedFrom property decides between the Duplicated and
                    // Created forms. Its string value is carried in the DuplicateContract element.
                    if (contractRecord.ContainsKey("DuplicatedFrom"))
                    {
                        sMessage += "<Contract>Duplicated</Contract>";
                        sMessage += "<DuplicateContract>" + contractRecord["DuplicatedFrom"].StringValue + "</DuplicateContract>";
                    }
                    else
                    {
                        sMessage += "<Contract>Created</Contract>";
                    }

                    sMessage += "</Message>";
                    // objQueueStorage is not created here, so it must be set before this runs. If
                    // it is null, the resulting exception is caught and logged below and no
                    // message is sent.
                    objQueueStorage.InsertMessage(sMessage);
                }
                catch (Exception ex)
                {
                    if (objErrorLog == null)
                    {
                        objErrorLog = new eContracts365ErrorLog();
                    }

                    // No account ID is available to the log here, and the caller is not told that
                    // queuing failed.
                    objErrorLog.LogError(ex, "ContractManager : AddContractMessage", "", LogPriority.ERROR.ToString(), ModuleType.STORAGE.ToString(), LogType.STORAGE.ToString());
                }
            }
        }


        #region serach

        /// <summary>
        /// Normalises the search terms for the given mode and returns the resulting list. The last
        /// element of searchKeyArr holds the comma-separated term text, except in Exact Keyword
        /// mode, where the elements after the first are used. Any other mode returns the list
        /// untouched. On an exception the list is returned as it stood at that point; for example,
        /// an empty list makes Last throw.
        /// </summary>
        private List<string> MatchExact(string MatchExact, string searchKeyword, List<string> searchKeyArr)
        {
            try
            {
                if (MatchExact == "Any Keyword")
                {
                    // Only the last element is used, and any earlier elements are discarded.
                    searchKeyArr = searchKeyArr.Last().Split(',').ToList();
                    searchKeyArr = (from n in searchKeyArr where !string.IsNullOrEmpty(n.Trim()) select n.Trim().ToLower()).Distinct().ToList();
                    // A single term means the input had no commas, so it is broken into words.
                    // Example: a last element of "Master Service" with searchKeyword "Title:Master
                    // Service" gives ["master","service"]. The keyword then adds "master service"
                    // and "masterservice", for four terms.
                    if (searchKeyArr.Count() == 1)
                    {

                        searchKeyArr = searchKeyArr.Last().Split(' ').ToList();
                        searchKeyArr = (from n in searchKeyArr where !string.IsNullOrEmpty(n.Trim()) select n.Trim().ToLower()).Distinct().ToList();

                        List<string> searchKeywords = new List<string>();
                        List<string> searchKeywordsWithoutspaces = new List<string>();

                        // Takes the text after the last colon, or the whole string when there is
                        // no colon. These entries are trimmed only in the final pass below.
                        searchKeywords = (from x in searchKeyword.Split(':').Last().Split(',')
                                          where !string.IsNullOrEmpty(x)
                                          select x.ToLower()).ToList();


                        // The space-free variant matters for SearchScope's field-wide branch. That
                        // branch strips spaces from field values, so a term that still contains a
                        // space could never match there.
                        searchKeywordsWithoutspaces = (from x in searchKeyword.Split(':').Last().Split(',')
                                                       where !string.IsNullOrEmpty(x)
                                                       select x.ToLower().Replace(" ", "")).ToList();

                        searchKeyArr.AddRange(searchKeywords);
                        searchKeyArr.AddRange(searchKeywordsWithoutspaces);

                        searchKeyArr = (from n in searchKeyArr where !string.IsNullOrEmpty(n.Trim()) select n.Trim().ToLower()).Distinct().ToList();
                    }
                }

                else if (MatchExact == "Exact Keyword")
                {
                    // Drops the first element, so the list needs at least one element. SearchScope
                    // later uses only the first remaining term.
                    searchKeyArr.RemoveAt(0);
                    searchKeyArr = (from n in searchKeyArr where !string.IsNullOrEmpty(n.Trim()) select n.Trim().ToLower()).Distinct().ToList();
                }

                else if (MatchExact == "All Keyword")
                {
                    // Split on commas, then trimmed and lower-cased. Word splitting happens only
                    // when a single term results.
                    searchKeyArr = searchKeyArr.Last().Split(',').Select(n => n.Trim().ToLower()).ToList();
                    // Several comma-separated terms are kept as whole phrases. Empty entries from
                    // doubled commas stay in the list, but they never exclude a contract, because
                    // every string contains the empty string.
                    if (searchKeyArr.Count() == 1)
                    {
                        searchKeyArr = searchKeyArr.Last().Split(' ').ToList();
                        searchKeyArr = (from n in searchKeyArr where !string.IsNullOrEmpty(n.Trim()) select n.Trim().ToLower()).Distinct().ToList();
                    }
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                objErrorLog.LogError(ex, "ContractManager : MatchExact", "", LogPriority.ERROR.ToString(), ModuleType.STORAGE.ToString(), LogType.STORAGE.ToString());

            }

            return searchKeyArr;
        }

        /// <summary>
        /// Filters contracts by the terms on the field chosen by searchScope. Any Keyword keeps a
        /// contract when at least one term is a substring, so an empty term list keeps none. All
        /// Keyword requires every term, so an empty list keeps all. Exact Keyword tests only the
        /// first term. An unknown match mode returns contracts unfiltered. The filters are deferred
        /// LINQ queries, so a null field value or an empty list under Exact Keyword throws only
        /// when the caller enumerates the result.
        /// </summary>
        private IEnumerable<ContractsEntity> SearchScope(string searchScope, string searchKeyword, string MatchExact, List<string> searchKeyArr,
           IEnumerable<ContractsEntity> contracts)
        {

            switch (searchScope)
            {
                case "Contract Record Title":
                    if (MatchExact == "Any Keyword")
                    {
                        // The field is lowercased to match the terms, which MatchExact already
                        // lowercased. Title spaces are kept here, so a term like "master service"
                        // can match.
                        contracts = contracts.Where(u => searchKeyArr.Any(s => u.ContractTitle.ToLower().Contains(s)));
                    }
                    else if (MatchExact == "Exact Keyword")
                    {
                        // Contains is a substring test, not a whole-word test: the term "serv"
                        // matches a title of "Master Service".
                        contracts = contracts.Where(u => u.ContractTitle.ToLower().Contains(searchKeyArr.First().ToLower()));
                    }
                    else if (MatchExact == "All Keyword")
                    {
                        contracts = contracts.Where(u => searchKeyArr.All(s => u.ContractTitle.ToLower().Contains(s)));
                    }
                    break;

                case "Contract Record Number":
                    if (MatchExact == "Any Keyword")
                    {
                        // Same three-mode pattern as the title scope, applied to ContractNumber.
                        contracts = contracts.Where(u => searchKeyArr.Any(s => u.ContractNumber.ToLower().Contains(s)));
                    }
                    else if (MatchExact == "Exact Keyword")
                    {
                        contracts = contracts.Where(u => u.ContractNumber.ToLower().Contains(searchKeyArr.First().ToLower()));
                    }
                    else if (MatchExact == "All Keyword")
                    {
                        contracts = contracts.Where(u => searchKeyArr.All(s => u.ContractNumber.ToLower().Contains(s)));
                    }
                    break;

                case "Counterparty":

                    if (MatchExact == "Any Keyword")
                    {
                        // Counterparty values are compared as substrings, so "acme" also matches
                        // "Acme Holdings".
                        contracts = contracts.Where(u => searchKeyArr.Any(s => u.Counterparty.ToLower().Contains(s)));
                    }
                    else if (MatchExact == "Exact Keyword")
                    {
                        contracts = contracts.Where(u => u.Counterparty.ToLower().Contains(searchKeyArr.First().ToLower()));
                    }
                    else if (MatchExact == "All Keyword")
                    {
                        contracts = contracts.Where(u => searchKeyArr.All(s => u.Counterparty.ToLower().Contains(s)));
                    }
                    break;



                case "Contract Owner":

                    if (MatchExact == "Any Keyword")
                    {
                        // Semicolons are removed from each term before it is matched against
                        // ContractManagers, so "jdoe;" behaves like "jdoe". The Exact Keyword
                        // branch below does not remove them.
                        contracts = contracts.Where(u => searchKeyArr.Any(s => u.ContractManagers.ToLower().Contains(s.Replace(";", ""))));
                    }
                    else if (MatchExact == "Exact Keyword")
                    {
                        contracts = contracts.Where(u => u.ContractManagers.ToLower().Contains(searchKeyArr.First().ToLower()));
                    }
                    else if (MatchExact == "All Keyword")
                    {
                        contracts = contracts.Where(u => searchKeyArr.All(s => u.ContractManagers.ToLower().Contains(s.Replace(";", ""))));
                    }
                    break;

                case "Project Name":

                    if (MatchExact == "Any Keyword")
                    {
                        // Project name uses the same substring rules as the other single-field
                        // scopes.
                        contracts = contracts.Where(u => searchKeyArr.Any(s => u.Project.ToLower().Contains(s)));
                    }
                    else if (MatchExact == "Exact Keyword")
                    {
                        contracts = contracts.Where(u => u.Project.ToLower().Contains(searchKeyArr.First().ToLower()));
                    }
                    else if (MatchExact == "All Keyword")
                    {
                        contracts = contracts.Where(u => searchKeyArr.All(s => u.Project.ToLower().Contains(s)));
                    }
                    break;


                default:

                    // Any scope name not listed above runs a field-wide search. For names other
                    // than All, the terms from MatchExact are replaced by the raw keyword split on
                    // commas, trimmed, lowercased and de-duplicated, with no word splitting and no
                    // colon handling. For example, "a, B,a" becomes ["a","b"].
                    if (searchScope != "All")
                    {
                        searchKeyArr = searchKeyword.Split(',').ToList();
                        searchKeyArr = (from n in searchKeyArr where !string.IsNullOrEmpty(n.Trim()) select n.Trim().ToLower()).Distinct().ToList();
                    }
                    // Any and All compare against field values with spaces removed. The term
                    // "masterservice" therefore matches a title of "Master Service", while a term
                    // that still contains a space matches nothing.
                    if (MatchExact == "Any Keyword")
                    {
                        // A contract is kept when any single term occurs in any one of these
                        // fields.
                        contracts = contracts.Where(u => searchKeyArr.Any(s => u.ContractTitle.Replace(" ", "").ToLower().Contains(s)
                            || u.ContractNumber.Replace(" ", "").ToLower().Contains(s) || u.Description.Replace(" ", "").ToLower().Contains(s)
                            || u.ContractType.Replace(" ", "").ToLower().Contains(s) || u.Counterparty.Replace(" ", "").ToLower().Contains(s)
                            || u.BusinessArea.Replace(" ", "").ToLower().Contains(s) || u.BusinessAreaPath.Replace(" ", "").ToLower().Contains(s)
                            || u.ContractArea.Replace(" ", "").ToLower().Contains(s) || u.TransactionType.Replace(" ", "").ToLower().Contains(s)
                            || u.ContractClass.Replace(" ", "").ToLower().Contains(s) || u.CompanyProfile.Replace(" ", "").ToLower().Contains(s)
                            || u.OriginatingParty.Replace(" ", "").ToLower().Contains(s) || u.Status.Replace(" ", "").ToLower().Contains(s) || u.Labels.Replace(" ", "").ToLower().Contains(s)
                            || u.Project.Replace(" ", "").ToLower().Contains(s) || u.ApprovedBy.Replace(" ", "").ToLower().Contains(s) || u.Approvers.Replace(" ", "").ToLower().Contains(s)
                            || u.ReviewedBy.Replace(" ", "").ToLower().Contains(s) || u.Reviewers.Replace(" ", "").ToLower().Contains(s) || u.Requestor.Replace(" ", "").ToLower().Contains(s)
                            || u.ProjectManager.Replace(" ", "").ToLower().Contains(s) || u.ContractAreaAdministrators.Replace(" ", "").ToLower().Contains(s)
                            || u.BusinessAreaOwners.Replace(" ", "").ToLower().Contains(s) || u.ContractManagers.Replace(" ", "").ToLower().Contains(s)
                            || u.SignedBy.Replace(" ", "").ToLower().Contains(s) || u.ContractRoleUsers.Replace(" ", "").ToLower().Contains(s)
                            || u.Signees.Replace(" ", "").ToLower().Contains(s) || u.SharedWith.Replace(" ", "").ToLower().Contains(s)
                            || u.ExternalSignedBy.Replace(" ", "").ToLower().Contains(s) || u.ExternalSignees.Replace(" ", "").ToLower().Contains(s)
                            ));
                    }
                    else if (MatchExact == "Exact Keyword")
                    {
                        // Unlike the other two modes, this keeps the spaces in field values and
                        // checks only the first term against each field.
                        contracts = contracts.Where(u => (u.ContractTitle.ToLower().Contains(searchKeyArr.First().ToLower())
                            || u.ContractNumber.ToLower().Contains(searchKeyArr.First().ToLower()) || u.Description.ToLower().Contains(searchKeyArr.First().ToLower())
                            || u.ContractType.ToLower().Contains(searchKeyArr.First().ToLower()) || u.Counterparty.ToLower().Contains(searchKeyArr.First().ToLower())
                            || u.BusinessArea.ToLower().Contains(searchKeyArr.First().ToLower()) || u.BusinessAreaPath.ToLower().Contains(searchKeyArr.First().ToLower())
                            || u.ContractArea.ToLower().Contains(searchKeyArr.First().ToLower()) || u.TransactionType.ToLower().Contains(searchKeyArr.First().ToLower())
                            || u.ContractClass.ToLower().Contains(searchKeyArr.First().ToLower()) || u.CompanyProfile.ToLower().Contains(searchKeyArr.First().ToLower())
                            || u.OriginatingParty.ToLower().Contains(searchKeyArr.First().ToLower()) || u.Status.ToLower().Contains(searchKeyArr.First().ToLower()) || u.Labels.ToLower().Contains(searchKeyArr.First().ToLower())
                            || u.Project.ToLower().Contains(searchKeyArr.First().ToLower()) || u.ApprovedBy.ToLower().Contains(searchKeyArr.First().ToLower()) || u.Approvers.ToLower().Contains(searchKeyArr.First().ToLower())
                            || u.ReviewedBy.ToLower().Contains(searchKeyArr.First().ToLower()) || u.Reviewers.ToLower().Contains(searchKeyArr.First().ToLower()) || u.Requestor.ToLower().Contains(searchKeyArr.First().ToLower())
                            || u.ProjectManager.ToLower().Contains(searchKeyArr.First().ToLower()) || u.ContractAreaAdministrators.ToLower().Contains(searchKeyArr.First().ToLower())
                            || u.BusinessAreaOwners.ToLower().Contains(searchKeyArr.First().ToLower()) || u.ContractManagers.ToLower().Contains(searchKeyArr.First().ToLower())
                            || u.SignedBy.ToLower().Contains(searchKeyArr.First().ToLower()) || u.ContractRoleUsers.ToLower().Contains(searchKeyArr.First().ToLower())
                            || u.Signees.ToLower().Contains(searchKeyArr.First().ToLower()) || u.SharedWith.ToLower().Contains(searchKeyArr.First().ToLower())
                            || u.ExternalSignedBy.ToLower().Contains(searchKeyArr.First().ToLower()) || u.ExternalSignees.ToLower().Contains(searchKeyArr.First().ToLower())
                            ));
                    }
                    else if (MatchExact == "All Keyword")
                    {
                        // Each term must occur in some field, but different terms may match
                        // different fields. With the terms ["acme","draft"], a contract whose
                        // Counterparty is "Acme" and whose Status is "Draft" is kept.
                        contracts = contracts.Where(u => searchKeyArr.All(s => u.ContractTitle.Replace(" ", "").ToLower().Contains(s)
                            || u.ContractNumber.Replace(" ", "").ToLower().Contains(s) || u.Description.Replace(" ", "").ToLower().Contains(s)
                            || u.ContractType.Replace(" ", "").ToLower().Contains(s) || u.Counterparty.Replace(" ", "").ToLower().Contains(s)
                            || u.BusinessArea.Replace(" ", "").ToLower().Contains(s) || u.BusinessAreaPath.Replace(" ", "").ToLower().Contains(s)
                            || u.ContractArea.Replace(" ", "").ToLower().Contains(s) || u.TransactionType.Replace(" ", "").ToLower().Contains(s)
                            || u.ContractClass.Replace(" ", "").ToLower().Contains(s) || u.CompanyProfile.Replace(" ", "").ToLower().Contains(s)
                            || u.OriginatingParty.Replace(" ", "").ToLower().Contains(s) || u.Status.Replace(" ", "").ToLower().Contains(s) || u.Labels.Replace(" ", "").ToLower().Contains(s)
                            || u.Project.Replace(" ", "").ToLower().Contains(s) || u.ApprovedBy.Replace(" ", "").ToLower().Contains(s) || u.Approvers.Replace(" ", "").ToLower().Contains(s)
                            || u.ReviewedBy.Replace(" ", "").ToLower().Contains(s) || u.Reviewers.Replace(" ", "").ToLower().Contains(s) || u.Requestor.Replace(" ", "").ToLower().Contains(s)
                            || u.ProjectManager.Replace(" ", "").ToLower().Contains(s) || u.ContractAreaAdministrators.Replace(" ", "").ToLower().Contains(s) || u.BusinessAreaOwners.Replace(" ", "").ToLower().Contains(s)
                            || u.ContractManagers.Replace(" ", "").ToLower().Contains(s) || u.SignedBy.Replace(" ", "").ToLower().Contains(s) || u.ContractRoleUsers.Replace(" ", "").ToLower().Contains(s)
                            || u.Signees.Replace(" ", "").ToLower().Contains(s) || u.SharedWith.Replace(" ", "").ToLower().Contains(s) || u.ExternalSignedBy.Replace(" ", "").ToLower().Contains(s)
                            || u.ExternalSignees.Replace(" ", "").ToLower().Contains(s)
                            ));
                    }
                    break;
            }

            // The result is still a deferred query over the input sequence, so it is evaluated
            // again each time it is enumerated.
            return contracts;

        }
        #endregion


    }
}
