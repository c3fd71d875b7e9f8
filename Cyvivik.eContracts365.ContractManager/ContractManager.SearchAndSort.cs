/*
 * Filters, orders and de-duplicates in-memory sequences of ContractsEntity records for contract
 * listing and search. SearchByAnyKey narrows a list by status and business-area constraints, then
 * by free-text tokens or a quoted phrase matched across many text fields. GetCombinedResults
 * merges the session user's own business-area records with all records in the given statuses.
 * GetSortedContractList and GetSortInfo order records by a property chosen by name, and
 * GetSortInfo also splits own-area and other-area records into two separately sorted sequences.
 * ABList converts a list into a DataTable, and ContractComparer treats records with the same
 * RowKey as equal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Reflection;
using Cyvivik.eContracts365.UtilityManager;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.DocumentManager;
using Cyvivik.eContracts365.CacheManager;
using Cyvivik.eContracts365.General;
using System.Data.SqlClient;
using Microsoft.WindowsAzure.Storage.Table;
using Microsoft.WindowsAzure.Storage;
using LinqKit;
using System.Security.Cryptography;
using Cyvivik.eContracts365.TableEntities;

namespace Cyvivik.eContracts365.ContractManager
{
    public partial class ContractManager
    {
        #region SearchKeys
        /// <summary>
        /// Builds a deferred query: first the optional status and business-area constraints, then
        /// exactly one text mode (quoted phrase, any-token, or all-tokens). A blank key
        /// short-circuits to an empty list. searchKey must be non-null, because it is lowercased
        /// before any check.
        /// </summary>
        public IEnumerable<ContractsEntity> SearchByAnyKey(IEnumerable<ContractsEntity> contractList, string searchKey, string filterKey, string sortKey, string oldSearch, string constraintStatuses, string constraintBusinessAreaPath)
        {
            IEnumerable<ContractsEntity> filterContractList = contractList;
            // Splits on single spaces, so "acme  lease" yields an empty token between the two
            // words; the next line removes such tokens.
            List<string> searchKeyArr = searchKey.ToLower().Trim().Split(' ').ToList();
            searchKeyArr.RemoveAll(x => string.IsNullOrEmpty(x.Trim()) || string.IsNullOrWhiteSpace(x.Trim()));
            // The cached "andSearch" setting chooses all-tokens mode. A missing or empty value
            // means any-token mode; otherwise the value goes through Convert.ToBoolean, so it must
            // be "true" or "false" text. It is read on every call.
            bool andSearch = CacheHelper.GetFromCache("andSearch") == null ? false : ((String)CacheHelper.GetFromCache("andSearch") == "" ? false : Convert.ToBoolean(CacheHelper.GetFromCache("andSearch")));

            if (constraintStatuses != "")
            {
                // Entries are split on commas and trimmed, then compared case-sensitively with
                // Status. For example, "Draft, Active" keeps records whose Status is exactly
                // "Active". Records with a null Status are dropped.
                filterContractList = filterContractList.Where(c => c.Status != null && constraintStatuses.Split(',').Any(x => x.Trim() == c.Status));
            }
            if (constraintBusinessAreaPath != "")
            {
                // This is a substring test, not equality: an entry "Finance" also keeps records
                // whose BusinessAreaPath is "Finance/Tax".
                filterContractList = filterContractList.Where(c => c.BusinessAreaPath != null && constraintBusinessAreaPath.Split(',').Any(x => c.BusinessAreaPath.Contains(x.Trim())));
            }
            // One double quote anywhere switches to phrase mode, but only when the key has at
            // least one non-blank token.
            if (SearchKeyContainsQuotes(searchKey) == true && searchKeyArr.Count>0)
            {
                // The whole key becomes one phrase with every quote removed and inner spaces kept.
                // For example, "master lease" acme (the first two words in quotes) becomes the
                // single phrase master lease acme.
                searchKeyArr = new List<string> { searchKey.ToLower().Trim().Replace("\"", "") };
                // The phrase must appear, case-insensitively, as a substring of at least one
                // listed field. Field values keep their spaces here. A key of only two quotes
                // gives an empty phrase, which every record with a title contains.
                filterContractList = filterContractList.Where(u => u.ContractTitle.ToLower().Contains(searchKeyArr.First().ToLower()) || u.ContractNumber.ToLower().Contains(searchKeyArr.First().ToLower()) || u.Description.ToLower().Contains(searchKeyArr.First().ToLower()) || u.ContractType.ToLower().Contains(searchKeyArr.First().ToLower()) || u.Counterparty.ToLower().Contains(searchKeyArr.First().ToLower()) || u.BusinessArea.ToLower().Contains(searchKeyArr.First().ToLower()) || u.BusinessAreaPath.ToLower().Contains(searchKeyArr.First().ToLower()) || u.ContractArea.ToLower().Contains(searchKeyArr.First().ToLower()) || u.TransactionType.ToLower().Contains(searchKeyArr.First().ToLower()) || u.ContractClass.ToLower().Contains(searchKeyArr.First().ToLower()) || u.CompanyProfile.ToLower().Contains(searchKeyArr.First().ToLower()) || u.OriginatingParty.ToLower().Contains(searchKeyArr.First().ToLower()) || u.Status.ToLower().Contains(searchKeyArr.First().ToLower()) || u.Labels.ToLower().Contains(searchKeyArr.First().ToLower()) || u.Project.ToLower().Contains(searchKeyArr.First().ToLower()) || u.ApprovedBy.ToLower().Contains(searchKeyArr.First().ToLower()) || u.Approvers.ToLower().Contains(searchKeyArr.First().ToLower()) || u.RenewalConfirmParticipants.ToLower().Contains(searchKeyArr.First().ToLower()) || u.ReviewedBy.ToLower().Contains(searchKeyArr.First().ToLower()) || u.Reviewers.ToLower().Contains(searchKeyArr.First().ToLower()) || u.Requestor.ToLower().Contains(searchKeyArr.First().ToLower()) || u.ProjectManager.ToLower().Contains(searchKeyArr.First().ToLower()) || u.ContractAreaAdministrators.ToLower().Contains(searchKeyArr.First().ToLower()) || u.BusinessAreaOwners.ToLower().Contains(searchKeyArr.First().ToLower()) || u.ContractManagers.ToLower().Contains(searchKeyArr.First().ToLower()) || u.SignedBy.ToLower().Contains(searchKeyArr.First().ToLower()) || u.ContractRoleUsers.ToLower().Contains(searchKeyArr.First().ToLower()) || u.Signees.ToLower().Contains(searchKeyArr.First().ToLower()) || u.SharedWith.ToLower().Contains(searchKeyArr.First().ToLower()) || u.ExternalSignedBy.ToLower().Contains(searchKeyArr.First().ToLower()) || u.ExternalSignees.ToLower().Contains(searchKeyArr.First().ToLower()));
            } else if (andSearch==false)
            {
                // Any-token mode: a record matches when some token is a substring of some field
                // after that field's spaces are removed. Tokens never contain spaces, so
                // "acmecorp" matches a counterparty "Acme Corp".
                filterContractList = filterContractList.Where(u => searchKeyArr.Any(s => u.ContractTitle.Replace(" ", "").ToLower().Contains(s) || u.ContractNumber.Replace(" ", "").ToLower().Contains(s) || u.Description.Replace(" ", "").ToLower().Contains(s) || u.ContractType.Replace(" ", "").ToLower().Contains(s) || u.Counterparty.Replace(" ", "").ToLower().Contains(s) || u.BusinessArea.Replace(" ", "").ToLower().Contains(s) || u.BusinessAreaPath.Replace(" ", "").ToLower().Contains(s) || u.ContractArea.Replace(" ", "").ToLower().Contains(s) || u.TransactionType.Replace(" ", "").ToLower().Contains(s) || u.ContractClass.Replace(" ", "").ToLower().Contains(s) || u.CompanyProfile.Replace(" ", "").ToLower().Contains(s) || u.OriginatingParty.Replace(" ", "").ToLower().Contains(s) || u.Status.Replace(" ", "").ToLower().Contains(s) || u.Labels.Replace(" ", "").ToLower().Contains(s) || u.Project.Replace(" ", "").ToLower().Contains(s) || u.ApprovedBy.Replace(" ", "").ToLower().Contains(s) || u.Approvers.Replace(" ", "").ToLower().Contains(s) || u.RenewalConfirmParticipants.Replace(" ", "").ToLower().Contains(s) || u.ReviewedBy.Replace(" ", "").ToLower().Contains(s) || u.Reviewers.Replace(" ", "").ToLower().Contains(s) || u.Requestor.Replace(" ", "").ToLower().Contains(s) || u.ProjectManager.Replace(" ", "").ToLower().Contains(s) || u.ContractAreaAdministrators.Replace(" ", "").ToLower().Contains(s) || u.BusinessAreaOwners.Replace(" ", "").ToLower().Contains(s) || u.ContractManagers.Replace(" ", "").ToLower().Contains(s) || u.SignedBy.Replace(" ", "").ToLower().Contains(s) || u.ContractRoleUsers.Replace(" ", "").ToLower().Contains(s) || u.Signees.Replace(" ", "").ToLower().Contains(s) || u.SharedWith.Replace(" ", "").ToLower().Contains(s) || u.ExternalSignedBy.Replace(" ", "").ToLower().Contains(s) || u.ExternalSignees.Replace(" ", "").ToLower().Contains(s)));
            }else
            {
                // All-tokens mode: every token must be found, but each may come from a different
                // field. For example, "acme lease" matches a record titled "Lease 4" with
                // counterparty "Acme".
                filterContractList = filterContractList.Where(u => searchKeyArr.All(s => u.ContractTitle.Replace(" ", "").ToLower().Contains(s) || u.ContractNumber.Replace(" ", "").ToLower().Contains(s) || u.Description.Replace(" ", "").ToLower().Contains(s) || u.ContractType.Replace(" ", "").ToLower().Contains(s) || u.Counterparty.Replace(" ", "").ToLower().Contains(s) || u.BusinessArea.Replace(" ", "").ToLower().Contains(s) || u.BusinessAreaPath.Replace(" ", "").ToLower().Contains(s) || u.ContractArea.Replace(" ", "").ToLower().Contains(s) || u.TransactionType.Replace(" ", "").ToLower().Contains(s) || u.ContractClass.Replace(" ", "").ToLower().Contains(s) || u.CompanyProfile.Replace(" ", "").ToLower().Contains(s) || u.OriginatingParty.Replace(" ", "").ToLower().Contains(s) || u.Status.Replace(" ", "").ToLower().Contains(s) || u.Labels.Replace(" ", "").ToLower().Contains(s) || u.Project.Replace(" ", "").ToLower().Contains(s) || u.ApprovedBy.Replace(" ", "").ToLower().Contains(s) || u.Approvers.Replace(" ", "").ToLower().Contains(s) || u.ReviewedBy.Replace(" ", "").ToLower().Contains(s) || u.Reviewers.Replace(" ", "").ToLower().Contains(s) || u.Requestor.Replace(" ", "").ToLower().Contains(s) || u.ProjectManager.Replace(" ", "").ToLower().Contains(s) || u.ContractAreaAdministrators.Replace(" ", "").ToLower().Contains(s) || u.BusinessAreaOwners.Replace(" ", "").ToLower().Contains(s) || u.ContractManagers.Replace(" ", "").ToLower().Contains(s) || u.SignedBy.Replace(" ", "").ToLower().Contains(s) || u.ContractRoleUsers.Replace(" ", "").ToLower().Contains(s) || u.Signees.Replace(" ", "").ToLower().Contains(s) || u.SharedWith.Replace(" ", "").ToLower().Contains(s) || u.ExternalSignedBy.Replace(" ", "").ToLower().Contains(s) || u.RenewalConfirmParticipants.Replace(" ", "").ToLower().Contains(s) || u.ExternalSignees.Replace(" ", "").ToLower().Contains(s)));
            }

            // The filters above are only deferred queries, so returning here means none of them
            // ever runs for a blank key.
            if (string.IsNullOrEmpty(searchKey.Trim()))
            {
                return new List<ContractsEntity>();
            }

            // Each enumeration of the returned query re-runs every filter, including the per-field
            // Replace and ToLower calls.
            return filterContractList;
        }

        #region BackUp11
        /// <summary>
        /// Returns records in the given statuses, placing records from the user's own business area
        /// ahead of the rest.
        /// </summary>
        public IEnumerable<ContractsEntity> GetCombinedResults(IEnumerable<ContractsEntity> contracts, string constraintStatus, string constraintBusinessAreaPath)
        {
            // The user's area comes from the session "UserPermission" object, read dynamically.
            // Without one, the path is empty and only records whose BusinessAreaPath is empty
            // count as own-area.
            string businessAreaPath = GeneralHandler.SessionGet("UserPermission") == null ? string.Empty : ((dynamic)GeneralHandler.SessionGet("UserPermission")).BusinessAreaPath;
            // Entries are not trimmed, so in "Draft, Active" the second entry is " Active" with
            // its leading space, and it will not equal a Status of "Active".
            string[] statusArr = constraintStatus.Split(',');
            // Requires the BusinessAreaPath key to be present before comparing, so records lacking
            // that key are never counted as own-area.
            IEnumerable<ContractsEntity> respNegotiateContracts = contracts.Where(c => c.Keys.Contains("BusinessAreaPath") && c.BusinessAreaPath == businessAreaPath);
            respNegotiateContracts = respNegotiateContracts.Where(c => c.Keys.Contains("Status") && statusArr.Contains(c.Status));
            IEnumerable<ContractsEntity> otherContracts = contracts;
            // This set includes the own-area records again, so the concatenation below repeats
            // them.
            otherContracts = otherContracts.Where(c => c.Keys.Contains("Status") && statusArr.Contains(c.Status));
            IEnumerable<ContractsEntity> combinedContracts = respNegotiateContracts.Concat(otherContracts);
            // Concatenating puts own-area matches first; DistinctBy on RowKey then collapses the
            // repeated records.
            return GetDistinctResults.DistinctBy(combinedContracts, c => c.RowKey);
        }

        public ContractComparer Comparer { get; set; }
        #endregion 
        #endregion

        /// <summary>
        /// A search key holding a double quote is searched as one phrase.
        /// </summary>
        private bool SearchKeyContainsQuotes(string searchKey)
        {
            // Any single double quote counts, whether or not it is paired.
            return searchKey.Contains("\"");
        }

        /// <summary>
        /// Puts the most recently changed records first (the order that ties keep in the sorts
        /// below, as in GlobalContractSearch).
        /// </summary>
        private IEnumerable<object> SortByMatchHistory(IEnumerable<object> contractList)
        {
            // Later sorts in GetSortInfo call OrderBy on this output, and Enumerable.OrderBy is
            // stable. Records with equal sort keys therefore keep this newest-Timestamp-first
            // order. Items that are not ITableEntity get DateTimeOffset.MinValue and fall to the
            // end.
            return contractList.OrderByDescending(c => c is ITableEntity ? ((ITableEntity)c).Timestamp : DateTimeOffset.MinValue);
        }

        #region Sort By
        /// <summary>
        /// Reads sortBy and furtherSortByProperty by reflection on each record's runtime type. Both
        /// must name public properties, because GetProperty returns null for an unknown name and
        /// the following GetValue call then throws. The result is a deferred ordered query.
        /// </summary>
        public IEnumerable<T> GetSortedContractList<T>(IEnumerable<T> contractList, string sortBy, bool isAsc, string furtherSortByProperty = null, bool furtherIsAsc = false) where T : ContractsEntity
        {
            // For these two names the value goes through Convert.ToDateTime, so a RowKey must be
            // text that parses as a date.
            if (sortBy == "RowKey" || sortBy == "LastModifiedDate")
            {
                if (isAsc)
                {
                    // Orders by the date part converted to UTC, then by time of day. A null value
                    // becomes DateTime.MinValue, which sorts first.
                    return contractList.OrderBy(lt => (lt.GetType().GetProperty(sortBy).GetValue(lt) != null) ? Convert.ToDateTime(lt.GetType().GetProperty(sortBy).GetValue(lt)).Date.ToUniversalTime() : new DateTime().ToUniversalTime()).ThenBy(lt => (lt.GetType().GetProperty(sortBy).GetValue(lt) != null) ? Convert.ToDateTime(lt.GetType().GetProperty(sortBy).GetValue(lt)).TimeOfDay : new TimeSpan(0, 0, 0));
                }
                else
                {
                    // Only the date part is descending; time of day stays ascending. Two records
                    // on the same day at 09:00 and 17:00 come out 09:00 first.
                    return contractList.OrderByDescending(lt => (lt.GetType().GetProperty(sortBy).GetValue(lt) != null) ? Convert.ToDateTime(lt.GetType().GetProperty(sortBy).GetValue(lt)).Date.ToUniversalTime() : new DateTime().ToUniversalTime()).ThenBy(lt => (lt.GetType().GetProperty(sortBy).GetValue(lt) != null) ? Convert.ToDateTime(lt.GetType().GetProperty(sortBy).GetValue(lt)).TimeOfDay : new TimeSpan(0, 0, 0));
                }
            }
            else if (sortBy == "TotalContractValue")
            {
                if (isAsc)
                {
                    // Null values count as 0, so they sort among records worth zero.
                    return contractList.OrderBy(lt => (lt.GetType().GetProperty(sortBy).GetValue(lt) != null) ? Convert.ToDecimal(lt.GetType().GetProperty(sortBy).GetValue(lt)) : 0);
                }
                else
                {
                    return contractList.OrderByDescending(lt => (lt.GetType().GetProperty(sortBy).GetValue(lt) != null) ? Convert.ToDecimal(lt.GetType().GetProperty(sortBy).GetValue(lt)) : 0);
                }
            }
            else
            {
                // Other properties are compared as objects through the default comparer, with null
                // replaced by "". The property's values must therefore be comparable with each
                // other and with an empty string.
                if (isAsc)
                {
                    if (string.IsNullOrEmpty(furtherSortByProperty))
                        return contractList.OrderBy(lt => lt.GetType().GetProperty(sortBy).GetValue(lt) ?? "");
                    else
                        return furtherIsAsc ? contractList.OrderBy(lt => lt.GetType().GetProperty(sortBy).GetValue(lt) ?? "").ThenBy(lt => lt.GetType().GetProperty(furtherSortByProperty).GetValue(lt) ?? "") : contractList.OrderBy(lt => lt.GetType().GetProperty(sortBy).GetValue(lt) ?? "").ThenByDescending(lt => lt.GetType().GetProperty(furtherSortByProperty).GetValue(lt) ?? "");
                }
                else
                {
                    if (string.IsNullOrEmpty(furtherSortByProperty))
                        return contractList.OrderByDescending(lt => (lt.GetType().GetProperty(sortBy).GetValue(lt) != null) ? lt.GetType().GetProperty(sortBy).GetValue(lt) : "");
                    else
                        return furtherIsAsc ? contractList.OrderByDescending(lt => (lt.GetType().GetProperty(sortBy).GetValue(lt) != null) ? lt.GetType().GetProperty(sortBy).GetValue(lt) : "").ThenBy(lt => (lt.GetType().GetProperty(furtherSortByProperty).GetValue(lt) != null) ? lt.GetType().GetProperty(furtherSortByProperty).GetValue(lt) : "") : contractList.OrderByDescending(lt => (lt.GetType().GetProperty(sortBy).GetValue(lt) != null) ? lt.GetType().GetProperty(sortBy).GetValue(lt) : "").ThenByDescending(lt => (lt.GetType().GetProperty(furtherSortByProperty).GetValue(lt) != null) ? lt.GetType().GetProperty(furtherSortByProperty).GetValue(lt) : "");
                }
            }
        }
        /// <summary>
        /// Drops records whose LastModifiedDate or TotalContractValue is null, which
        /// GetSortedContractList would otherwise place at the minimum date or at 0. Any other
        /// sortBy returns the input unchanged and unmaterialized.
        /// </summary>
        public IEnumerable<ContractsEntity> RemoveUnwantKeysRecords(IEnumerable<ContractsEntity> contractList, string sortBy)
        {
            if (sortBy == "LastModifiedDate")
            {
                // ToList forces evaluation here, so the filtered result is a fixed list rather
                // than a deferred query.
                contractList = contractList.ToList().FindAll(u => u.LastModifiedDate != null);
            }
            else if (sortBy == "TotalContractValue")
            {
                contractList = contractList.ToList().FindAll(u => u.TotalContractValue != null);
            }
            return contractList;
        }

        /// <summary>
        /// Returns a List&lt;object&gt; holding two ordered sequences: own-area records first,
        /// other-area records second. Callers must cast the result. The out values echo sortBy and
        /// a recoded direction.
        /// </summary>
        public object GetSortInfo<T>(IEnumerable<T> contractList, string sortBy, string isAsc, string businessAreaPath, out string sortProperty, out string isAscProperty) where T : ContractsEntity
        {
            IEnumerable<object> ownContractList;
            IEnumerable<object> otherContractList = contractList;

            sortProperty = sortBy;
            isAscProperty = isAsc;

            // Both lists are built only when businessAreaPath is non-empty. A null or empty path
            // yields two empty sequences, and records without a BusinessAreaPath key land in
            // neither list.
            ownContractList = contractList.Where(c => businessAreaPath != "" && businessAreaPath != null && c.Keys.Contains("BusinessAreaPath") && c.BusinessAreaPath == businessAreaPath).ToList();
            otherContractList = contractList.Where(c => businessAreaPath != "" && businessAreaPath != null && c.Keys.Contains("BusinessAreaPath") && c.BusinessAreaPath != businessAreaPath).ToList();
            // Convert.ToInt32 parses isAsc, and any non-zero value means ascending. "1" becomes
            // "2", and "0" or null becomes "1". Non-numeric text throws a FormatException.
            isAscProperty = Convert.ToBoolean(Convert.ToInt32(isAsc)) ? "2" : "1";
            sortProperty = sortBy;

            // Every sort below reads values through the IContractsEntity indexer, so each element
            // must implement that interface.
            if (sortProperty == "RowKey" || sortProperty == "LastModifiedDate")
            {
                if (Convert.ToBoolean(Convert.ToInt32(isAsc)))
                {
                    // Reads DateTimeOffsetValue for the named key and orders by date part, then
                    // time of day. A missing key sorts as DateTime.MinValue.
                    ownContractList = ownContractList.OrderBy(lt => (((IContractsEntity)lt).ContainsKey(sortBy)) ? @Convert.ToDateTime(((IContractsEntity)lt)[sortBy].DateTimeOffsetValue).Date.ToUniversalTime() : new DateTime().ToUniversalTime()).ThenBy(lt => (((IContractsEntity)lt).ContainsKey(sortBy)) ? Convert.ToDateTime(((IContractsEntity)lt)[sortBy].DateTimeOffsetValue).TimeOfDay : new TimeSpan(0, 0, 0));
                    // Only the other-area list is pre-sorted by Timestamp, so ties there stay
                    // newest first. Ties in the own-area list keep input order.
                    otherContractList = SortByMatchHistory(otherContractList).OrderBy(lt => (((IContractsEntity)lt).ContainsKey(sortBy)) ? @Convert.ToDateTime(((IContractsEntity)lt)[sortBy].DateTimeOffsetValue).Date.ToUniversalTime() : new DateTime().ToUniversalTime()).ThenBy(lt => (((IContractsEntity)lt).ContainsKey(sortBy)) ? Convert.ToDateTime(((IContractsEntity)lt)[sortBy].DateTimeOffsetValue).TimeOfDay : new TimeSpan(0, 0, 0));
                    return (new List<object> { ownContractList, otherContractList });
                }
                else
                {
                    // As in GetSortedContractList, the descending date order still breaks same-day
                    // ties by ascending time of day.
                    ownContractList = ownContractList.OrderByDescending(lt => (((IContractsEntity)lt).ContainsKey(sortBy)) ? @Convert.ToDateTime(((IContractsEntity)lt)[sortBy].DateTimeOffsetValue).Date.ToUniversalTime() : new DateTime().ToUniversalTime()).ThenBy(lt => (((IContractsEntity)lt).ContainsKey(sortBy)) ? Convert.ToDateTime(((IContractsEntity)lt)[sortBy].DateTimeOffsetValue).TimeOfDay : new TimeSpan(0, 0, 0));
                    otherContractList = SortByMatchHistory(otherContractList).OrderByDescending(lt => (((IContractsEntity)lt).ContainsKey(sortBy)) ? @Convert.ToDateTime(((IContractsEntity)lt)[sortBy].DateTimeOffsetValue).Date.ToUniversalTime() : new DateTime().ToUniversalTime()).ThenBy(lt => (((IContractsEntity)lt).ContainsKey(sortBy)) ? Convert.ToDateTime(((IContractsEntity)lt)[sortBy].DateTimeOffsetValue).TimeOfDay : new TimeSpan(0, 0, 0));
                    return (new List<object> { ownContractList, otherContractList });
                }
            }
            else if (sortProperty == "TotalContractValue")
            {
                if (Convert.ToBoolean(Convert.ToInt32(isAsc)))
                {
                    // A missing key or a null DoubleValue sorts as 0.
                    ownContractList = ownContractList.OrderBy(lt => (((IContractsEntity)lt).ContainsKey(sortBy) && ((IContractsEntity)lt)[sortBy].DoubleValue != null) ? ((IContractsEntity)lt)[sortBy].DoubleValue : 0);
                    otherContractList = SortByMatchHistory(otherContractList).OrderBy(lt => (((IContractsEntity)lt).ContainsKey(sortBy) && ((IContractsEntity)lt)[sortBy].DoubleValue != null) ? ((IContractsEntity)lt)[sortBy].DoubleValue : 0);
                    return (new List<object> { ownContractList, otherContractList });
                }
                else
                {
                    ownContractList = ownContractList.OrderByDescending(lt => (((IContractsEntity)lt).ContainsKey(sortBy) && ((IContractsEntity)lt)[sortBy].DoubleValue != null) ? ((IContractsEntity)lt)[sortBy].DoubleValue : 0);
                    otherContractList = SortByMatchHistory(otherContractList).OrderByDescending(lt => (((IContractsEntity)lt).ContainsKey(sortBy) && ((IContractsEntity)lt)[sortBy].DoubleValue != null) ? ((IContractsEntity)lt)[sortBy].DoubleValue : 0);
                    return (new List<object> { ownContractList, otherContractList });
                }
            }
            else
            {
                if (Convert.ToBoolean(Convert.ToInt32(isAsc)))
                {
                    // StringValue is trimmed and lowercased, so the order ignores case and
                    // surrounding spaces. A missing key sorts as an empty string, ahead of every
                    // other value in ascending order.
                    ownContractList = ownContractList.OrderBy(lt => (((IContractsEntity)lt).ContainsKey(sortBy)) ? ((IContractsEntity)lt)[sortBy].StringValue.Trim().ToLower() : "");
                    otherContractList = SortByMatchHistory(otherContractList).OrderBy(lt => (((IContractsEntity)lt).ContainsKey(sortBy)) ? ((IContractsEntity)lt)[sortBy].StringValue.Trim().ToLower() : "");
                    return (new List<object> { ownContractList, otherContractList });
                }
                else
                {
                    ownContractList = ownContractList.OrderByDescending(lt => (((IContractsEntity)lt).ContainsKey(sortBy)) ? ((IContractsEntity)lt)[sortBy].StringValue.Trim().ToLower() : "");
                    otherContractList = SortByMatchHistory(otherContractList).OrderByDescending(lt => (((IContractsEntity)lt).ContainsKey(sortBy)) ? ((IContractsEntity)lt)[sortBy].StringValue.Trim().ToLower() : "");
                    return (new List<object> { ownContractList, otherContractList });
                }
            }
        }
        #endregion
    }

    /// <summary>
    /// Adds DataTable conversion to an ordinary List&lt;T&gt;.
    /// </summary>
    public class ABList<T> : List<T>
    {
        public DataTable GetDataTable()
        {
            DataTable dataTable = new DataTable();
            // Value types and strings get one column, "Value", with one row per item.
            if (typeof(T).IsValueType || typeof(T).Equals(typeof(string)))
            {
                DataColumn dc = new DataColumn("Value");
                dataTable.Columns.Add(dc);
                foreach (T item in this)
                {
                    DataRow dr = dataTable.NewRow();
                    dr[0] = item;
                    dataTable.Rows.Add(dr);
                }

            } else {
                // Otherwise each public property becomes a typed column.
                PropertyInfo[] Props = typeof(T).GetProperties();
                foreach (PropertyInfo pi in Props)
                {
                    DataColumn dc = new DataColumn(pi.Name, pi.PropertyType);
                    dataTable.Columns.Add(dc);
                }
                for (int i = 0; i < Count; i++)
                {
                    DataRow dr = dataTable.NewRow();
                    for (int j = 0; j < dataTable.Columns.Count; j++)
                    {
                        // Cells are filled by index: column j was added from Props[j], so this
                        // order must match the column loop above.
                        dr[j] = Props[j].GetValue(this[i], null);
                    }
                    dataTable.Rows.Add(dr);
                }
            }
            return dataTable;
        }

    }

    /// <summary>
    /// Records count as equal when their RowKey strings are equal; PartitionKey and all other
    /// fields are ignored.
    /// </summary>
    public class ContractComparer : IEqualityComparer<ContractsEntity>
    {
        #region IEqualityComparer<ContractsEntity> Members  

        public bool Equals(ContractsEntity x, ContractsEntity y)
        {
            // The RowKey comparison is an ordinal string equality. Two nulls are equal, and one
            // null argument against a non-null one is unequal.
            if (Object.ReferenceEquals(x, y)) return true; else if (Object.ReferenceEquals(x, null) || Object.ReferenceEquals(y, null)) return false; else return x.RowKey == y.RowKey && x.RowKey == y.RowKey;
        }

        public int GetHashCode(ContractsEntity obj)
        {
            // Hashes only RowKey, giving 0 for a null record or a null RowKey. Records that Equals
            // treats as equal therefore always share a hash code, which Distinct and HashSet rely
            // on.
            if (Object.ReferenceEquals(obj, null)) return 0; else
            {
                int hashContractName = obj.RowKey == null ? 0 : obj.RowKey.GetHashCode();
                return hashContractName;
            }
        }

        #endregion IEqualityComparer<ContractsEntity> Members  
    }
}
