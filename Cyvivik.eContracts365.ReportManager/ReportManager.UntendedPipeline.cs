/*
 * Builds the untended pipeline report for one account. It starts from the account's cached
 * contracts and keeps those in a pipeline status where a review, approval or signature workflow is
 * in progress and past its reminder threshold. It then narrows them by business area and by a
 * filter string. Filters that read raw table properties run on the IContractsEntity items; the
 * rest run on typed ContractsEntity copies made by a write/read round trip. A final join on RowKey
 * maps the surviving copies back to the original cached items, which are what is returned. An
 * exception raised inside the try block is logged with the inputs and yields an empty list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.SqlClient;
using System.Data;
using System.Globalization;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;
using Microsoft.WindowsAzure.Storage.Table;
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.TableEntities;
using Cyvivik.eContracts365.StorageHandler;

namespace Cyvivik.eContracts365.ReportManager
{
    public partial class ReportManager
    {
        /// <summary>
        /// filterBy holds sections separated by ';', each shaped 'Column:value~value'. The name is
        /// the text before the first ':' and the values are the text after the last ':', split on
        /// '~'. For example, 'Status:Drafting~New;Duration:2' keeps Drafting or New contracts that
        /// last at most 365 days. An empty or 'All' businessAreaPath skips the area filter, and an
        /// empty userID skips the permission step.
        /// </summary>
        public IEnumerable<IContractsEntity> GetUntendedPipelineContracts(string accountID, string businessAreaPath, string userID, string filterBy)
        {
            IEnumerable<ContractsEntity> contractsEntity = null;
            IEnumerable<IContractsEntity> iContractsEntity = null;
            try
            {
                  CacheManager.ContractCache contractsCache;
                  DateTime dateVal;
                  string[] valueArr;

                  if (tbl == null)
                  {
                      tbl = new TableStorageHandler();
                  }
                  contractsCache = new CacheManager.ContractCache();  
                    // The starting set is the account's contracts as given by the contract cache;
                    // every later step only removes items from it.
                    iContractsEntity = contractsCache.GetIContractCache(accountID);

              // Taken once so every threshold below is measured against the same moment. It is
              // local time, and only its date part is compared.
              dateVal = DateTime.Now;
              List<string> labelsList;

              // Only contracts in one of these statuses qualify. The variable is later reused for
              // filter values, which works because this first query is materialized by ToList
              // before any reassignment.
              valueArr = new string[] { "New", "Drafting", "Awaiting Review", "Reviewed", "Awaiting Approval", "Approved", "In Negotiation", "Negotiation Complete", "Cancelled" };

              // A contract qualifies if any of its three workflows is 'In Progress' with a
              // reminder option of '1', '2' or '3' and a date strictly older than today minus 1, 3
              // or 5 days. Review and approval use their due dates; signature uses
              // RequestedForSignatureDate. For example, with option '2' on day 10 the cutoff is
              // day 7, so a due date on day 6 qualifies and one on day 7 does not. Any other
              // option value never qualifies.
              iContractsEntity = iContractsEntity.Where(x => x.ContainsKey("Status") && x["Status"].StringValue != "Expired" && valueArr.Contains(x["Status"].StringValue)
                  && ((x["ReviewWorkflow"] != null && x["ReviewWorkflow"].PropertyAsObject.ToString() == "In Progress" &&
                  x["ReviewReminderOption"] != null && !string.IsNullOrEmpty(x["ReviewReminderOption"].StringValue) &&
                  x["ReviewDueDate"] != null && ((x["ReviewReminderOption"].StringValue == "1" && x["ReviewDueDate"].DateTimeOffsetValue.Value.Date < dateVal.AddDays(-1).Date) ||
                  (x["ReviewReminderOption"].StringValue == "2" && x["ReviewDueDate"].DateTimeOffsetValue.Value.Date < dateVal.AddDays(-3).Date) ||
                  (x["ReviewReminderOption"].StringValue == "3" && x["ReviewDueDate"].DateTimeOffsetValue.Value.Date < dateVal.AddDays(-5).Date)))
                  || (x["ApprovalWorkflow"] != null && x["ApprovalWorkflow"].PropertyAsObject.ToString() == "In Progress" &&
                  x["ApprovalReminderOption"] != null && !string.IsNullOrEmpty(x["ApprovalReminderOption"].StringValue) &&
                  x["ApprovalDueDate"] != null && ((x["ApprovalReminderOption"].StringValue == "1" && x["ApprovalDueDate"].DateTimeOffsetValue.Value.Date < dateVal.AddDays(-1).Date) ||
                  (x["ApprovalReminderOption"].StringValue == "2" && x["ApprovalDueDate"].DateTimeOffsetValue.Value.Date < dateVal.AddDays(-3).Date) ||
                  (x["ApprovalReminderOption"].StringValue == "3" && x["ApprovalDueDate"].DateTimeOffsetValue.Value.Date < dateVal.AddDays(-5).Date)))
                  || (x["SignatureWorkflow"] != null && x["SignatureWorkflow"].PropertyAsObject.ToString() == "In Progress" && x["RequestedForSignatureDate"] != null && 
                  x["SignatureReminderOption"] != null && !string.IsNullOrEmpty(x["SignatureReminderOption"].StringValue) &&
                  ((x["SignatureReminderOption"].StringValue == "1" && x["RequestedForSignatureDate"].DateTimeOffsetValue.Value.Date < dateVal.AddDays(-1).Date) ||
                  (x["SignatureReminderOption"].StringValue == "2" && x["RequestedForSignatureDate"].DateTimeOffsetValue.Value.Date < dateVal.AddDays(-3).Date) ||
                  (x["SignatureReminderOption"].StringValue == "3" && x["RequestedForSignatureDate"].DateTimeOffsetValue.Value.Date < dateVal.AddDays(-5).Date)))
                  )).ToList();

              // This filter is deferred; the later filters that end in ToList evaluate it along
              // with their own.
              if (!string.IsNullOrEmpty(businessAreaPath) && businessAreaPath != "All")
                  iContractsEntity = iContractsEntity.Where(x => x.ContainsKey("BusinessAreaPath") && x["BusinessAreaPath"].StringValue == businessAreaPath);

              string selectedPendingActivity, selectedDuration;
              selectedPendingActivity = string.Empty;
              selectedDuration = string.Empty;
              bool containsLabel = false;
              labelsList = new List<string>();
              List<string> iContractIdsList = new List<string>();
              if (!string.IsNullOrEmpty(filterBy))
              {
                  // Values are taken after the last ':', so a value that itself contains ':' keeps
                  // only its final part.
                  foreach (string currentColumns in filterBy.Split(';'))
                  {
                      string columnName;
                      columnName = currentColumns.Split(':').First();
                      foreach (string item in currentColumns.Split(':').Last().Split('~'))
                      {
                          // Most branches end with break, so they act once per section using the
                          // whole value list. PendingActivity, Duration and UntendedTerm have no
                          // break and repeat the same outcome for each nonempty value.
                          if (!string.IsNullOrEmpty(item))
                          {
                              // A value shaped 'MM/dd/yyyy to MM/dd/yyyy' on any column other than
                              // Status, BusinessAreaPath or UntendedTerm is a date range on that
                              // column.
                              if (columnName != "Status" && columnName != "BusinessAreaPath" && columnName != "UntendedTerm" && item.Contains(" to "))
                              {
                                  string[] splitString = { " to " };
                                  string[] formattedArr = item.Split(splitString, StringSplitOptions.RemoveEmptyEntries);
                                  DateTime parseFromDate;
                                  DateTime parseTodate;
                                  // A date that fails to parse becomes DateTime.MinValue. A bad
                                  // from date leaves no lower bound, and a bad to date lets no
                                  // contract through.
                                  DateTime.TryParseExact(formattedArr[0], "MM/dd/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out parseFromDate);
                                  DateTime.TryParseExact(formattedArr[1], "MM/dd/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out parseTodate);

                                  // Both ends are inclusive and compared by date only, so a range
                                  // whose ends are the same day keeps contracts dated that day.
                                  // Contracts lacking the column are dropped.
                                  iContractsEntity = iContractsEntity.Where(x => x.ContainsKey(columnName) && x[columnName].DateTimeOffsetValue.Value.Date >= parseFromDate.Date && x[columnName].DateTimeOffsetValue.Value.Date <= parseTodate.Date).ToList();
                                  break;
                              }
                              else if (columnName == "Labels")
                              {
                                  containsLabel = true;
                                  // Labels are trimmed and lower-cased here so they can be
                                  // compared with the contract's lower-cased Labels later.
                                  labelsList.AddRange(currentColumns.Split(':').Last().Split('~').Where(x => !string.IsNullOrEmpty(x)).Select(x => x.Trim().ToLower()).ToList());
                                  break;
                              }
                              else if (columnName == "PendingActivity")
                              {
                                  // Only the first value counts. It is applied later to the typed
                                  // copies, where '0' means no filter.
                                  selectedPendingActivity = currentColumns.Split(':').Last().Split('~')[0];
                              }
                              else if (columnName == "Duration")
                              {
                                  // Only the first value counts. It is applied later to the typed
                                  // copies as a contract length band.
                                  selectedDuration = currentColumns.Split(':').Last().Split('~')[0];
                              }
                              else if (columnName == "UntendedTerm")
                              {
                                  // The switch uses the whole text after ':', not the current
                                  // item, so only a bare '1', '2' or '3' selects a case; anything
                                  // else leaves the list unchanged.
                                  switch (currentColumns.Split(':').Last())
                                  {
                                      case "1":
                                          // Case 1 keeps New contracts whose UntendedTerm is
                                          // absent or '0', and case 2 does the same for Drafting.
                                          // Case 3 keeps both negotiation statuses whatever their
                                          // UntendedTerm.
                                          iContractsEntity = iContractsEntity.Where(x => (x["Status"].StringValue == "New" && (x["UntendedTerm"] == null || x["UntendedTerm"].PropertyAsObject.ToString() == "0"))).ToList();
                                          break;
                                      case "2":
                                          iContractsEntity = iContractsEntity.Where(x => (x["Status"].StringValue == "Drafting" && (x["UntendedTerm"] == null || x["UntendedTerm"].PropertyAsObject.ToString() == "0"))).ToList();
                                          break;
                                      case "3":
                                          iContractsEntity = iContractsEntity.Where(x => x["Status"].StringValue == "In Negotiation" || x["Status"].StringValue == "Negotiation Complete").ToList();
                                          break;
                                  }
                              }
                              else
                              {
                                  // "All" or "0" as the first value means no filter on that
                                  // column.
                                  if (columnName == "Status" && item != "All" && item != "0")
                                  {
                                      // The chosen statuses replace the pipeline list, but
                                      // contracts were already limited to pipeline statuses, so a
                                      // chosen status outside that list yields nothing.
                                      valueArr = currentColumns.Split(':').Last().Split('~');

                                      // ToList runs the filter at once. The lambda captures
                                      // valueArr, and a deferred query would see whatever a later
                                      // section assigns to it.
                                      iContractsEntity = iContractsEntity.Where(x => x.ContainsKey(columnName) && valueArr.Contains(x[columnName].StringValue)).ToList();
                                      break;
                                  }
                                  else if (columnName == "CompanyProfile" && item != "All" && item != "0")
                                  {
                                      valueArr = currentColumns.Split(':').Last().Split('~');
                                      // Blank entries are dropped and both sides are trimmed, so a
                                      // stored value with surrounding spaces still matches.
                                      valueArr = valueArr.Where(DX => !string.IsNullOrEmpty(DX)).Select(DT => DT.Trim()).ToArray();

                                      iContractsEntity = iContractsEntity.Where(x => x.ContainsKey(columnName) && valueArr.Contains(x[columnName].StringValue.Trim())).ToList();
                                      break;
                                  }
                                  else if (columnName == "Approvers" && item != "All" && item != "0")
                                  {
                                      // Same matching as CompanyProfile: blank entries dropped,
                                      // both sides trimmed.
                                      valueArr = currentColumns.Split(':').Last().Split('~');
                                      valueArr = valueArr.Where(DX => !string.IsNullOrEmpty(DX)).Select(DT => DT.Trim()).ToArray();

                                      iContractsEntity = iContractsEntity.Where(x => x.ContainsKey(columnName) && valueArr.Contains(x[columnName].StringValue.Trim())).ToList();
                                      break;
                                  }
                                  else if (columnName == "Reviewers" && item != "All" && item != "0")
                                  {
                                      // Same matching as CompanyProfile: blank entries dropped,
                                      // both sides trimmed.
                                      valueArr = currentColumns.Split(':').Last().Split('~');
                                      valueArr = valueArr.Where(DX => !string.IsNullOrEmpty(DX)).Select(DT => DT.Trim()).ToArray();

                                      iContractsEntity = iContractsEntity.Where(x => x.ContainsKey(columnName) && valueArr.Contains(x[columnName].StringValue.Trim())).ToList();
                                      break;
                                  }
                                  else if (columnName == "Signees" && item != "All" && item != "0")
                                  {
                                      // Same matching as CompanyProfile: blank entries dropped,
                                      // both sides trimmed.
                                      valueArr = currentColumns.Split(':').Last().Split('~');
                                      valueArr = valueArr.Where(DX => !string.IsNullOrEmpty(DX)).Select(DT => DT.Trim()).ToArray();

                                      iContractsEntity = iContractsEntity.Where(x => x.ContainsKey(columnName) && valueArr.Contains(x[columnName].StringValue.Trim())).ToList();
                                      break;
                                  }
                                  else if ((columnName == "Status" || columnName == "CompanyProfile" || columnName == "Approvers" || columnName == "Reviewers" || columnName == "Signees") && (item == "All" || item == "0"))
                                  {
                                      // For these columns, 'All' or '0' as the first value leaves
                                      // the list unchanged.
                                      break;
                                  }
                                  else
                                  {
                                      // Any other column is matched exactly, without trimming,
                                      // against every value after the last ':'.
                                      valueArr = currentColumns.Split(':').Last().Split('~');
                                      iContractsEntity = iContractsEntity.Where(x => x.ContainsKey(columnName) && valueArr.Contains(x[columnName].StringValue)).ToList();
                                      break;
                                  }
                              }

                          }
                      }

                  }
              }
              // Each cached item is copied into a typed ContractsEntity by writing its properties
              // out and reading them back, so the later filters can use typed members. ReadEntity
              // fills only property values, so RowKey, PartitionKey and Timestamp are copied by
              // hand.
              var objContractCustom = new List<ContractsEntity>();
              var context = new Microsoft.WindowsAzure.Storage.OperationContext();

              foreach (var objContract in iContractsEntity)
              {
                  var objContractCust = new ContractsEntity();
                  objContractCust.ReadEntity(objContract.WriteEntity(context), context);
                  objContractCust.RowKey = objContract.RowKey;
                  objContractCust.PartitionKey = objContract.PartitionKey;
                  objContractCust.Timestamp = objContract.Timestamp;
                  objContractCustom.Add(objContractCust);
              }

              contractsEntity = objContractCustom.AsEnumerable();


              // Recycle-bin and draft contracts are excluded from every result, whatever filterBy
              // holds.
              contractsEntity = contractsEntity.Where(contract => contract.InRecycleBin != "Yes" && contract.IsDraft != "Yes");

              // An empty value, meaning no PendingActivity section, also passes this check but
              // matches no branch, so it applies no filter either. 'Stopped' counts as pending
              // here.
              if (selectedPendingActivity != "0")
              {
                  if (selectedPendingActivity == "Any")
                  {
                      contractsEntity = contractsEntity.Where(contract => contract.ApprovalWorkflow == "In Progress" || contract.ApprovalWorkflow == "Stopped" ||
                                                contract.ReviewWorkflow == "In Progress" || contract.ReviewWorkflow == "Stopped" ||
                                                contract.SignatureWorkflow == "Stopped" || contract.SignatureWorkflow == "In Progress");
                  }
                  else if (selectedPendingActivity == "ApprovalWorkflow")
                  {
                      contractsEntity = contractsEntity.Where(contract => contract.ApprovalWorkflow == "In Progress" || contract.ApprovalWorkflow == "Stopped");
                  }
                  else if (selectedPendingActivity == "ReviewWorkflow")
                  {
                      contractsEntity = contractsEntity.Where(contract => contract.ReviewWorkflow == "In Progress" || contract.ReviewWorkflow == "Stopped");
                  }
                  else if (selectedPendingActivity == "SignatureWorkflow")
                  {
                      contractsEntity = contractsEntity.Where(contract => contract.SignatureWorkflow == "In Progress" || contract.SignatureWorkflow == "Stopped");
                  }
              }

              // Length is EndDate minus StartDate in days, and cases 1 to 5 drop contracts lacking
              // either date. A 400-day contract matches 3 and 4 but not 1 or 2. Exactly 1825 days
              // matches neither 4 (under 1825) nor 5 (over 1825). Case 6 keeps contracts with no
              // end date, and any other value applies no filter.
              if (!string.IsNullOrEmpty(selectedDuration))
              {
                  switch (selectedDuration)
                  {
                      case "1":
                          contractsEntity = contractsEntity.Where(contract => contract.StartDate.HasValue && contract.EndDate.HasValue);
                          contractsEntity = contractsEntity.Where(contract => (contract.EndDate.Value - contract.StartDate.Value).TotalDays <= 180);
                          break;
                      case "2":
                          contractsEntity = contractsEntity.Where(contract => contract.StartDate.HasValue && contract.EndDate.HasValue);
                          contractsEntity = contractsEntity.Where(contract => (contract.EndDate.Value - contract.StartDate.Value).TotalDays <= 365);
                          break;
                      case "3":
                          contractsEntity = contractsEntity.Where(contract => contract.StartDate.HasValue && contract.EndDate.HasValue);
                          contractsEntity = contractsEntity.Where(contract => (contract.EndDate.Value - contract.StartDate.Value).TotalDays < 365 * 3);
                          break;
                      case "4":
                          contractsEntity = contractsEntity.Where(contract => contract.StartDate.HasValue && contract.EndDate.HasValue);
                          contractsEntity = contractsEntity.Where(contract => (contract.EndDate.Value - contract.StartDate.Value).TotalDays < 365 * 5);
                          break;
                      case "5":
                          contractsEntity = contractsEntity.Where(contract => contract.StartDate.HasValue && contract.EndDate.HasValue);
                          contractsEntity = contractsEntity.Where(contract => (contract.EndDate.Value - contract.StartDate.Value).TotalDays > 365 * 5);
                          break;
                      case "6":
                          contractsEntity = contractsEntity.Where(contract => !contract.EndDate.HasValue);
                          break;
                  }
              }

              if (containsLabel)
              {
                  // The whole Labels value, lower-cased, must equal one of the selected
                  // labels. A contract whose labels hold several entries matches only if that
                  // exact combined text was selected.
                  contractsEntity = contractsEntity.Where(contract => !string.IsNullOrEmpty(contract.Labels) && labelsList.Contains(contract.Labels.ToLower()));
              }

              // When a userID is given, the set becomes what GetContractsByPermission returns for
              // this account, user and current set.
              if (!string.IsNullOrEmpty(userID))
              {
                  contractsEntity = GetContractsByPermission(accountID, userID, contractsEntity);
              }
          }
          catch (Exception ex)
          {
              // The inputs are logged and an empty list is returned, so callers see a failure the
              // same way as an empty report.
              if (objErrorLog == null)
              {
                  objErrorLog = new eContracts365ErrorLog();
              }
              objErrorLog.LogError(ex, "ReportManager : GetUntendedPipelineContracts", accountID, LogPriority.AddReportPriority.ToString(), ModuleType.Report.ToString(), LogType.AddReport.ToString(),
                  new string[] { businessAreaPath, userID, filterBy });
              return new List<IContractsEntity>();
          }
           // The typed copies only decide which contracts survive. The returned items are the
           // original cached objects in their filtered order, matched by RowKey. The deferred
           // filters on contractsEntity first run here, outside the try, so an exception from them
           // is not handled by the catch above. Contracts sharing a RowKey match one another, so
           // each would appear once per surviving contract with that key.
           iContractsEntity = (from m in iContractsEntity
                               join c in contractsEntity on m.RowKey equals c.RowKey
                               select m).ToList();
           return iContractsEntity;
       }
    }
}
