/*
 * Reads notes from the Notes Azure table to build a note summary report, and creates, reads,
 * updates and deletes rows in the ScheduledReports and CustomReports tables. Every method first
 * creates the shared tbl table handler if it is still null, then works on one account's partition,
 * with the account or tenant ID used as PartitionKey. Failures are caught in each method, written
 * to the shared objErrorLog (also created on first use), and turned into a fallback return value:
 * an empty list, null or false. Scheduled report details keep their selected-report list as UTF-8
 * XML bytes, which GetScheduledReportDetails decodes and parses into an array.
 */
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.TableEntities;
using Cyvivik.eContracts365.UtilityManager;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Microsoft.WindowsAzure.Storage.Table;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using System.Xml.Linq;
using System.IO;
using Cyvivik.eContracts365.CacheManager;
using System.Xml.Serialization;
using System.Security.Cryptography;
using Microsoft.WindowsAzure.Storage.Blob;
using System.Globalization;

namespace Cyvivik.eContracts365.ReportManager
{
    public partial class ReportManager
    {
        /// <summary>
        /// Returns the account's notes, optionally narrowed by filterBy. filterBy has the form
        /// "Key:v1~v2;Key2:v3". Keys naming note columns become a Table storage query.
        /// ContractType, ContractArea, ContractTitle, BusinessAreaPath and Status are instead
        /// matched against cached contracts, and notes are kept only when they belong to a matching
        /// contract. businessAreaPath is used only on that contract-attribute path. On any
        /// exception the error is logged and the list built so far is returned, which is normally
        /// empty.
        /// </summary>
        public IEnumerable<NotesEntity> GetContractNoteSummaryReportWithBusinessArea(string accountID, string businessAreaPath, string filterBy)
        {
            IEnumerable<NotesEntity> notes = null;
            List<ContractsEntity> contracts = new List<ContractsEntity>();
            List<NotesEntity> notesReport = new List<NotesEntity>();
            // Set when any contract-attribute key has a real value. It switches the method to the
            // join with the contract cache further down.
            bool isFiltreingByAttributes = false;
            try
            {
                if (tbl == null)
                {
                    tbl = new TableStorageHandler();
                }

                CloudTable tableNotes = tbl.GetTableReference("Notes");
                tableNotes.CreateIfNotExists();

                // Get all notes for the contracts
                string filterName = string.Empty;
                // Every query is limited to the account's partition. All other conditions are
                // ANDed onto this one.
                string filterPartitionKey = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID);

                string filter = string.Empty;
                string filterCondition = string.Empty;
                // An empty filterBy skips the whole parsing loop and queries the full partition.
                if (!string.IsNullOrEmpty(filterBy))
                {
                    foreach (var filterByData in filterBy.Split(';'))
                    {
                        // Splits on ':' with First and Last, so a segment with no ':' uses the
                        // whole segment as both key and value.
                        string filterKey = filterByData.Split(':').First();
                        foreach (var filterValue in filterByData.Split(':').Last().Split('~'))
                        {
                            // Empty values and "All" mean no restriction for that value and add
                            // nothing to the filter.
                            if (!string.IsNullOrEmpty(filterValue) && filterValue != "All")
                            {
                                DateTime dtFrom = new DateTime();
                                DateTime dtTo = new DateTime();
                                bool isDateRange = false;
                                // A value containing " to " on any key outside the attribute keys
                                // is read as a date range in MM/dd/yyyy form. For example,
                                // "01/01/2020 to 01/31/2020" gives dtFrom = Jan 1 and dtTo = Jan
                                // 31.
                                if (filterKey != "Status" && filterKey != "BusinessAreaPath" && filterKey != "ContractTitle" && filterKey != "ContractType"
                                    && filterKey != "ContractArea" && filterValue.Contains(" to "))
                                {
                                    var stringSeparators = new[] { " to " };
                                    var result = filterValue.Split(stringSeparators, StringSplitOptions.RemoveEmptyEntries);
                                    // TryParseExact leaves DateTime.MinValue in the out variable
                                    // when a date does not match the format, so a malformed date
                                    // still yields a condition rather than an error.
                                    DateTime.TryParseExact(result[0], "MM/dd/yyyy", CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out dtFrom);
                                    DateTime.TryParseExact(result[1], "MM/dd/yyyy", CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out dtTo);
                                    isDateRange = true;
                                }
                                if (string.IsNullOrEmpty(filterName))
                                {
                                    if (isDateRange)
                                    {
                                        // The range is inclusive of dtFrom and exclusive of dtTo
                                        // plus one day. With the example above this is >= Jan 1
                                        // and < Feb 1, so every time on Jan 31 is included.
                                        filterName = TableQuery.CombineFilters(TableQuery.GenerateFilterConditionForDate(filterKey, QueryComparisons.GreaterThanOrEqual, dtFrom), TableOperators.And, TableQuery.GenerateFilterConditionForDate(filterKey, QueryComparisons.LessThan, dtTo.AddDays(1)));
                                    }
                                    else if (filterKey == "ContractType" || filterKey == "ContractArea" || filterKey == "BusinessAreaPath" || filterKey == "ContractTitle" || filterKey == "Status")
                                    {
                                        // Attribute keys add nothing to the table query. They are
                                        // applied later against the contract cache.
                                        isFiltreingByAttributes = true;
                                    }
                                    else
                                    {
                                        // A plain value becomes an equality test on the column
                                        // named by the key.
                                        filterName = TableQuery.GenerateFilterCondition(filterKey, QueryComparisons.Equal, filterValue);
                                    }
                                }
                                else
                                {
                                    if (isDateRange)
                                    {
                                        filterName = TableQuery.CombineFilters(TableQuery.GenerateFilterConditionForDate(filterKey, QueryComparisons.GreaterThanOrEqual, dtFrom), TableOperators.And, TableQuery.GenerateFilterConditionForDate(filterKey, QueryComparisons.LessThan, dtTo.AddDays(1)));
                                    }
                                    else if (filterKey == "ContractType" || filterKey == "ContractArea" || filterKey == "BusinessArea" || filterKey == "ContractTitle" || filterKey == "Status")
                                    {
                                        isFiltreingByAttributes = true;
                                    }
                                    else
                                    {
                                        // Further values of the same key are ORed. For example,
                                        // "Type:A~B" becomes Type eq A or Type eq B.
                                        filterName = TableQuery.CombineFilters(filterName, TableOperators.Or, TableQuery.GenerateFilterCondition(filterKey, QueryComparisons.Equal, filterValue));
                                    }
                                }
                            }
                        }
                        // When a key's values are finished, its combined condition is ANDed with
                        // those of earlier keys. Keys that produced no condition, such as
                        // attribute keys, are skipped.
                        if (string.IsNullOrEmpty(filter))
                        {
                            if (!string.IsNullOrEmpty(filterName))
                                filter = filterName;
                        }
                        else
                        {
                            if (!string.IsNullOrEmpty(filterName))
                                filter = TableQuery.CombineFilters(filter, TableOperators.And, filterName);
                        }
                        // Cleared so the next key starts its own OR group.
                        filterName = string.Empty;
                    }
                    // If every key was an attribute key or "All", only the partition condition
                    // remains.
                    if (!string.IsNullOrEmpty(filter))
                        filterCondition = TableQuery.CombineFilters(filterPartitionKey, TableOperators.And, filter);
                    else
                        filterCondition = filterPartitionKey;

                }
                else
                {
                    filterCondition = filterPartitionKey;
                }

                var query = new TableQuery<NotesEntity>().Where(filterCondition);
                // Recycle-bin notes are removed in memory after the query, not by the table
                // filter.
                notes = tableNotes.ExecuteQuery(query).Where(note => note.InRecycleBin != "Yes");

                if (isFiltreingByAttributes)
                {
                    // Contract attributes are not stored on notes, so the account's contracts come
                    // from the cache and are filtered here instead.
                    ContractCache contractCache = new ContractCache();
                    contracts = contractCache.GetContractCache(accountID).ToList();

                    // The businessAreaPath argument narrows contracts first. "All" or empty leaves
                    // them unchanged.
                    if (!string.IsNullOrEmpty(businessAreaPath) && businessAreaPath != "All")
                        contracts = contracts.Where(c => c.BusinessAreaPath == businessAreaPath).ToList();

                    // By default we will take all the contract attributes values.
                    string[] valueArr = new string[] { "New", "Drafting", "Awaiting Review", "Reviewed", "Awaiting Approval", "Approved", "In Negotiation", "Negotiation Complete", "Cancelled" };
                    if (!string.IsNullOrEmpty(filterBy))
                    {
                        foreach (var filterByData in filterBy.Split(';'))
                        {
                            string filterKey = filterByData.Split(':').First();
                            foreach (var filterValue in filterByData.Split(':').Last().Split('~'))
                            {
                                if (!string.IsNullOrEmpty(filterValue) && filterValue != "All")
                                {
                                    // If some of contract attributes values selected then we will filter on that contract attribute values.
                                    valueArr = filterByData.Split(':').Last().Split('~');
                                    // valueArr holds every value of the current key, so the filter
                                    // keeps contracts matching any of them. For example,
                                    // "Status:Approved~Reviewed" keeps both statuses. The switch
                                    // runs again for each value, but it reapplies the same set and
                                    // gives the same result.
                                    switch (filterKey)
                                    {
                                        case "ContractType":
                                            contracts = contracts.Where(x => valueArr.Contains(x.ContractType)).ToList();
                                            break;
                                        case "ContractArea":
                                            contracts = contracts.Where(x => valueArr.Contains(x.ContractArea)).ToList();
                                            break;
                                        case "ContractTitle":
                                            contracts = contracts.Where(x => valueArr.Contains(x.ContractTitle)).ToList();
                                            break;
                                        case "BusinessAreaPath":
                                            contracts = contracts.Where(x => valueArr.Contains(x.BusinessAreaPath)).ToList();
                                            break;
                                        case "Status":
                                            contracts = contracts.Where(x => valueArr.Contains(x.Status)).ToList();
                                            break;
                                    }
                                }
                            }
                        }
                    }
                    // Draft contracts never contribute notes to the report.
                    contracts = contracts.Where(contract => contract.IsDraft != "Yes").ToList();
                    if (contracts != null)
                    {
                        // Keeps a note when its ContractID equals a remaining contract's RowKey;
                        // the note itself is the output. If no contracts remain, notesReport stays
                        // empty, so an attribute filter that matches nothing yields no notes.
                        if (contracts.Count() > 0)
                            notesReport = notes.Join(contracts, m => m.ContractID, c => c.RowKey, (m, c) => m).ToList();
                    }
                }
                else
                {
                    // Without attribute filters, businessAreaPath is ignored and every
                    // non-recycled note from the query is returned.
                    notesReport = notes.ToList();
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // The business area and raw filter string are logged so the failing input can be
                // reproduced.
                objErrorLog.LogError(ex, "ReportManager : GetContractNoteSummaryReportWithBusinessArea", accountID, LogPriority.High.ToString(), ModuleType.Service.ToString(), LogType.Error.ToString(), businessAreaPath, filterBy);
            }
            return notesReport;
        }

        /// <summary>
        /// Returns all scheduled report rows in the tenant's partition. Rows are returned as
        /// stored, so their XML stays in byte form, unlike in GetScheduledReportDetails.
        /// </summary>
        public IEnumerable<ScheduledReportDetailsEntity> GetScheduledReports(string tenantID)
        {
            // Remains null if an exception occurs before the query is assigned.
            IEnumerable<ScheduledReportDetailsEntity> scheduledReports = null;
            try
            {
                if (tbl == null)
                {
                    tbl = new TableStorageHandler();
                }

                CloudTable tableScheduledReports = tbl.GetTableReference("ScheduledReports");
                tableScheduledReports.CreateIfNotExists();
                string filterPartitionKeyForScheduledReports = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, tenantID);

                var queryForScheduledReports = new TableQuery<ScheduledReportDetailsEntity>().Where(filterPartitionKeyForScheduledReports);

                // The query result is returned as an enumerable without being copied into a list.
                scheduledReports = tableScheduledReports.ExecuteQuery(queryForScheduledReports);

            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "ReportManager : GetScheduledReports", tenantID, LogPriority.High.ToString(), ModuleType.Service.ToString(), LogType.Error.ToString());
            }
            return scheduledReports;
        }

        /// <summary>
        /// Loads one scheduled report by tenant and report ID, and expands its stored
        /// selected-report XML into ScheduledSelectedReportDetails sorted by report name. Returns
        /// null when no row matches or when the lookup fails.
        /// </summary>
        public ScheduledReportDetailsEntity GetScheduledReportDetails(string tenantID, string reportID)
        {
            ScheduledReportDetailsEntity scheduledReportDetialsEntity = null;
            try
            {
                if (tbl == null)
                {
                    tbl = new TableStorageHandler();
                }

                var tableScheduledReports = tbl.GetTableReference("ScheduledReports");
                tableScheduledReports.CreateIfNotExists();

                // PartitionKey plus RowKey identifies at most one row.
                TableQuery<ScheduledReportDetailsEntity> query =
                    new TableQuery<ScheduledReportDetailsEntity>().Where(
                        TableQuery.CombineFilters(
                            TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, tenantID),
                            TableOperators.And,
                            TableQuery.GenerateFilterCondition("RowKey", QueryComparisons.Equal, reportID)
                            ));

                var results = tableScheduledReports.ExecuteQuery(query);

                if (results.Count() > 0)
                {
                    scheduledReportDetialsEntity = results.FirstOrDefault();
                    // Null bytes become an empty string, which skips the XML parsing below.
                    scheduledReportDetialsEntity.ScheduledSelectedReportDetailsXml = scheduledReportDetialsEntity.ScheduledSelectedReportDetailsInBytes != null
                                                                                ? System.Text.Encoding.UTF8.GetString(scheduledReportDetialsEntity.ScheduledSelectedReportDetailsInBytes)
                                                                                : "";
                    // The bytes are cleared once decoded, so the returned entity carries the data
                    // only as XML text.
                    scheduledReportDetialsEntity.ScheduledSelectedReportDetailsInBytes = null;

                    if (!string.IsNullOrEmpty(scheduledReportDetialsEntity.ScheduledSelectedReportDetailsXml))
                    {
                        // Every '&' is escaped before parsing so that bare ampersands in report
                        // names or descriptions do not make XDocument.Parse throw.
                        scheduledReportDetialsEntity.ScheduledSelectedReportDetailsXml =
                        scheduledReportDetialsEntity.ScheduledSelectedReportDetailsXml.Replace("&", "&amp;");

                        // A parse failure is caught below. The entity is already assigned by then,
                        // so the caller still gets it, with the XML text set but no
                        // ScheduledSelectedReportDetails array.
                        XDocument xDoc =
                            XDocument.Parse(scheduledReportDetialsEntity.ScheduledSelectedReportDetailsXml);

                        List<ScheduledSelectedReportDetails> ScheduledSelectedReportDetailsList = null;

                        if (xDoc.Root != null)
                        {
                            // Expects a root holding SelectedReport elements, each with
                            // ReportName, ReportID, ReportParentName, Reportfor and
                            // ReportDescription children. Casting a missing element to string
                            // gives null rather than throwing.
                            ScheduledSelectedReportDetailsList =
                            xDoc.Root.Elements("SelectedReport").Select(
                                r =>
                                new ScheduledSelectedReportDetails
                                {
                                    SelectedReportName = (string)r.Element("ReportName"),
                                    SelectedReportID = (string)r.Element("ReportID"),
                                    SelectedReportParentName = (string)r.Element("ReportParentName"),
                                    SelectedReportfor = (string)r.Element("Reportfor"),
                                    SelectedReportDescription = (string)r.Element("ReportDescription")
                                }).OrderBy(c => c.SelectedReportName).ToList();

                            scheduledReportDetialsEntity.ScheduledSelectedReportDetails = ScheduledSelectedReportDetailsList.ToArray();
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
                objErrorLog.LogError(ex, "ReportManager : GetScheduledReportDetails", tenantID, LogPriority.High.ToString(), ModuleType.Service.ToString(), LogType.Error.ToString(), reportID);
            }
            return scheduledReportDetialsEntity;
        }

        /// <summary>
        /// Reports whether the account already has a scheduled report with this name. Any failure
        /// is logged and reported as false, meaning the name counts as free.
        /// </summary>
        public bool IsScheduledReportNamePresent(string accountId, string reportName)
        {
            bool isScheduledReportNamePresent = false;
            IEnumerable<ScheduledReportDetailsEntity> lstScheduledReportDetailsEntity = null;
            try
            {
                if (tbl == null)
                {
                    tbl = new TableStorageHandler();
                }
                CloudTable tableScheduledReports = tbl.GetTableReference("ScheduledReports");
                tableScheduledReports.CreateIfNotExists();
                // The table filter is an exact, case-sensitive match on ScheduledReportName, so
                // only rows with the identical name come back.
                string filterScheduledReportName = TableQuery.GenerateFilterCondition("ScheduledReportName", QueryComparisons.Equal, reportName);
                string filterPartitionKey = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountId);
                string filter = TableQuery.CombineFilters(filterPartitionKey, TableOperators.And, filterScheduledReportName);
                TableQuery<ScheduledReportDetailsEntity> query = new TableQuery<ScheduledReportDetailsEntity>().Where(filter);
                lstScheduledReportDetailsEntity = tableScheduledReports.ExecuteQuery(query);

                if (lstScheduledReportDetailsEntity != null && lstScheduledReportDetailsEntity.Count() != 0)
                {
                    // Confirms the match in memory with trimmed, lower-cased names. Because the
                    // server filter already matched exactly, this accepts only what the query
                    // returned. For example, "Weekly" does not find a stored "weekly ".
                    var duplicateScheduledReportNames = lstScheduledReportDetailsEntity.Where(x => x.ScheduledReportName.ToLower().Trim() == reportName.ToLower().Trim());
                    if (duplicateScheduledReportNames != null && duplicateScheduledReportNames.Count() != 0)
                        isScheduledReportNamePresent = true;
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "ReportManager : IsScheduledReportNamePresent", accountId, LogPriority.High.ToString(), ModuleType.Authentication.ToString(), LogType.Error.ToString(), "", reportName);
            }
            return isScheduledReportNamePresent;
        }

        /// <summary>
        /// Inserts a new scheduled report for the account. The method assigns the keys and
        /// timestamps itself, overwriting any the caller set, and returns true on success or false
        /// after logging.
        /// </summary>
        public bool CreateUserScheduledReport(string accountID, ScheduledReportDetailsEntity scheduledReportRecord)
        {
            try
            {
                if (tbl == null)
                {
                    tbl = new TableStorageHandler();
                }
                scheduledReportRecord.PartitionKey = accountID;
                // The row key comes from the handler, so a caller cannot choose the report ID
                // here.
                scheduledReportRecord.RowKey = tbl.GenerateRowKey();
                // Created and Modified are both set from separate DateTime.UtcNow calls, so they
                // can differ by a tick.
                scheduledReportRecord.Created = DateTime.UtcNow;
                scheduledReportRecord.Modified = DateTime.UtcNow;

                // insert new record into ScheduledReports table
                tbl.InsertItem("ScheduledReports", scheduledReportRecord, true);

                return true;
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                // The whole record is serialized to XML and logged, so the failed data can be
                // inspected.
                StringWriter sw3 = new StringWriter();
                var scheduledReportSerializer3 = new XmlSerializer(scheduledReportRecord.GetType());
                scheduledReportSerializer3.Serialize(sw3, scheduledReportRecord);
                objErrorLog.LogError(ex, "ReportManager : CreateUserScheduledReport", accountID, LogPriority.Highest.ToString(), ModuleType.Authentication.ToString(), LogType.Error.ToString(), sw3.ToString());
                return false;
            }
        }

        /// <summary>
        /// Overwrites the scheduled report identified by accountID and reportID with the given
        /// record. Returns false and logs the record as XML on failure.
        /// </summary>
        public bool UpdateScheduledReport(string accountID, string reportID, ScheduledReportDetailsEntity scheduledReportRecord)
        {
            try
            {
                if (tbl == null)
                {
                    tbl = new TableStorageHandler();
                }

                scheduledReportRecord.PartitionKey = accountID;
                scheduledReportRecord.RowKey = reportID;
                // "*" is the Azure Table wildcard ETag, so the replace does not check whether the
                // row changed since it was read.
                scheduledReportRecord.ETag = "*";

                tbl.Replace("ScheduledReports", scheduledReportRecord, true);

                return true;
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                StringWriter sw3 = new StringWriter();
                var scheduledReportSerializer3 = new XmlSerializer(scheduledReportRecord.GetType());
                scheduledReportSerializer3.Serialize(sw3, scheduledReportRecord);
                objErrorLog.LogError(ex, "ReportManager : UpdateScheduledReport", accountID, LogPriority.Highest.ToString(), ModuleType.Authentication.ToString(), LogType.Error.ToString(), reportID, sw3.ToString());
                return false;
            }
        }

        /// <summary>
        /// Deletes one scheduled report after looking it up by tenant and report ID. Returns false
        /// when the lookup or the delete fails.
        /// </summary>
        public bool DeleteScheduledReport(string tenantID, string reportID)
        {
            try
            {
                ScheduledReportDetailsEntity scheduledReportDetails = null;
                if (tbl == null)
                {
                    tbl = new TableStorageHandler();
                }

                var tableScheduledReports = tbl.GetTableReference("ScheduledReports");
                tableScheduledReports.CreateIfNotExists();

                TableQuery<ScheduledReportDetailsEntity> query =
                    new TableQuery<ScheduledReportDetailsEntity>().Where(
                        TableQuery.CombineFilters(
                            TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, tenantID),
                            TableOperators.And,
                            TableQuery.GenerateFilterCondition("RowKey", QueryComparisons.Equal, reportID)
                            ));

                var results = tableScheduledReports.ExecuteQuery(query);
                // First throws when no row matches. The catch then logs the error and returns
                // false, so deleting a missing report reports failure.
                scheduledReportDetails = results.First();

                // The entity read just above is passed to Delete, so it carries the row's current
                // keys.
                tbl.Delete("ScheduledReports", scheduledReportDetails, true);
                return true;
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "ReportManager : DeleteScheduledReport", tenantID, LogPriority.Highest.ToString(), ModuleType.Service.ToString(), LogType.Error.ToString(), reportID);
                return false;
            }
        }

        //Report Builder
        public bool CreateReportFromBuilder(string accountID, CustomReportsEntity report)
        {
            try
            {
                if (tbl == null)
                {
                    tbl = new TableStorageHandler();
                }
                report.PartitionKey = accountID;
                report.RowKey = tbl.GenerateRowKey();
                tbl.InsertItem("CustomReports", report, true);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // Logged under the name "CreateReport" with no extra detail.
                objErrorLog.LogError(ex, "ReportManager : CreateReport", accountID, "");
                return false;
            }
            finally
            {
            }

            return true;
        }
        //Report Builder
        public bool UpdateReport(string accountID, string reportID, CustomReportsEntity report)
        {
            try
            {
                if (tbl == null)
                {
                    tbl = new TableStorageHandler();
                }
                report.PartitionKey = accountID;
                // The entity is passed to the handler's Merge, so which stored properties change
                // depends on that call.
                tbl.Merge("CustomReports", report, true);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "ReportManager : UpdateReport", accountID, "");
                return false;
            }
            finally
            {
            }

            // Reached only when the merge did not throw.
            return true;
        }
    }
}
