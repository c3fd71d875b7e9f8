/*
 * Reads and writes counterparty records and the account's counterparty field definitions in table
 * storage, and splits search text into keywords. The storage methods share two lazily created
 * fields: objTableStorage, built on first use by whichever method runs first, and objErrorLog,
 * built only when an exception is caught. Each storage method opens a named table, creates it if
 * absent, and filters or keys on PartitionKey equal to the account or tenant ID, so data is kept
 * per account. Failures are logged and turned into a null, empty-string or false result rather
 * than thrown. CreateCounterparty also puts a notice on the "contracts" queue after a successful
 * insert.
 */
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.TableEntities;
using LinqKit;
using Microsoft.WindowsAzure.Storage.Table;
using System;
using System.Collections.Generic;
using System.Linq;



namespace Cyvivik.eContracts365.CounterpartyManager
{
    public partial class CounterpartyManager
    {
        #region UDF

        /// <summary>
        /// It returns list of all the Counterparty fields of the given Account
        /// </summary>
        /// <param name="accountID">Account ID</param>
        /// <param name="fieldDisplayName">parametr of the counterparty </param>
        /// <returns>list of the Counterparty fields</returns>
        public IEnumerable<CounterpartyFieldsEntity> GetCounterpartyFieldsbyFieldDisplayName(string accountID, string fieldDisplayName)
        {
            // Stays null when an exception is caught, so callers must handle a null sequence as
            // well as an empty one.
            IEnumerable<CounterpartyFieldsEntity> lstGetCounterpartyFields = null;
            try
            {
                // Created here on demand because no storage method can assume another one has
                // already run and set it.
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                CloudTable dtable = objTableStorage.GetTableReference("CounterpartyFields");
                dtable.CreateIfNotExists();

                // Only the account filter is sent with the query; the name filter further down is
                // applied in memory to the returned rows.
                TableQuery<CounterpartyFieldsEntity> query = new TableQuery<CounterpartyFieldsEntity>()
                    .Where(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID))
                    ;
                lstGetCounterpartyFields = dtable.ExecuteQuery(query);

                // Null or empty input skips filtering and returns every field of the account.
                if (!string.IsNullOrEmpty(fieldDisplayName))
                {
                    // Two forms are compared: the trimmed display name, and the name with all
                    // spaces removed, which is matched against FieldName. For "Vendor Code" an
                    // entity matches when its display name lowercases to "vendor code" or its
                    // FieldName lowercases to "vendorcode".
                    var FieldName = fieldDisplayName.Replace(" ", string.Empty);
                    lstGetCounterpartyFields = lstGetCounterpartyFields.Where(c => c.FieldDisplayName.ToLower() == fieldDisplayName.Trim().ToLower() || c.FieldName.ToLower() == FieldName.Trim().ToLower());
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                objErrorLog.LogError(ex, "CounterpartyManager : GetCounterpartyFieldsbyFieldDisplayName", accountID, LogPriority.Medium.ToString(), ModuleType.Admin.ToString(), LogType.Error.ToString(), new string[] { fieldDisplayName });
            }
            // The Where filter is deferred, so it runs when the caller enumerates the result, not
            // inside this try block.
            return lstGetCounterpartyFields;
        }
        #endregion UDF
        /// <summary>
        /// It deletes given counterparty field from the Account
        /// </summary>
        /// <param name="accountID">Account ID</param>
        /// <param name="entityID">Counterparty field identifier. Either FieldName or FieldType</param>
        public void RemoveCounterpartyFieldFromGroup(string accountID, string entityID)
        {
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                // The field is looked up by entityID within the account; a null result makes the
                // FieldGroup access below throw, which is caught and logged.
                var objCounterpartyFields = this.GetCounterpartyFieldDetails(accountID, entityID);
                // Removal is two-staged: a field still in a group is only ungrouped and kept, and
                // only a field with no group is deleted. Calling this twice on a grouped field
                // first clears FieldGroup, then deletes the row.
                if (objCounterpartyFields.FieldGroup != null && objCounterpartyFields.FieldGroup != "")
                {
                    objCounterpartyFields.FieldGroup = "";
                    objTableStorage.Merge("CounterpartyFields", objCounterpartyFields);
                }
                else
                {
                    objTableStorage.Delete("CounterpartyFields", objCounterpartyFields);
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "CounterpartyManager : RemoveCounterpartyFieldFromGroup", accountID, LogPriority.Critical.ToString(), ModuleType.Admin.ToString(), LogType.Error.ToString(), new string[] { entityID });
            }
        }

        /// <summary>
        /// It returns list of all the Counterparty fields of the given Account
        /// </summary>
        /// <param name="accountID">Account ID</param>
        /// <returns>list of the Counterparty fields</returns>
        public IEnumerable<CounterpartyFieldsEntity> GetCounterpartyFields(string accountID)
        {
            IEnumerable<CounterpartyFieldsEntity> lstGetCounterpartyFields = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                CloudTable dtable = objTableStorage.GetTableReference("CounterpartyFields");
                dtable.CreateIfNotExists();

                TableQuery<CounterpartyFieldsEntity> query = new TableQuery<CounterpartyFieldsEntity>()
                    .Where(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID));
                // Sorting by display name happens in memory on the account's rows; OrderBy is
                // deferred, so it runs when the caller enumerates the result.
                lstGetCounterpartyFields = dtable.ExecuteQuery(query).OrderBy(a => a.FieldDisplayName);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "CounterpartyManager : GetCounterpartyFields", accountID, LogPriority.Medium.ToString(), ModuleType.Admin.ToString(), LogType.Error.ToString(), new string[] { });
            }
            return lstGetCounterpartyFields;
        }

        /// <summary>
        /// It creates a new counterparty record
        /// </summary>
        /// <param name="accountID">account ID</param>
        /// <param name="counterpartyRecord">entity of the counterparty</param>
        /// <returns>newly created counterpary identifier</returns>
        public string CreateCounterparty(string accountID, ICounterpartyEntity counterpartyRecord)
        {
            string counterpartyId = "";
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                // The account ID becomes the partition and a freshly generated value the row key,
                // so the identifier returned to the caller is this RowKey.
                counterpartyRecord.PartitionKey = accountID;
                counterpartyRecord.RowKey = objTableStorage.GenerateRowKey();
                // Makes sure every stored counterparty carries a RelatedCounterparties property,
                // blank when none was supplied; UpdateCounterparty does the same before merging.
                if (!(counterpartyRecord.ContainsKey("RelatedCounterparties")))
                {
                    counterpartyRecord.Add("RelatedCounterparties", "");
                }
                counterpartyId = counterpartyRecord.RowKey;
                TableResult result = objTableStorage.InsertItem("Counterparty", counterpartyRecord);
                // Only a non-null insert result leads to the queue message; a null result clears
                // the identifier instead.
                if (result != null)
                {
                    //New Counterparty In Queue
                    string tsmessage = "<Message>";
                    // The message is built by string concatenation as a Message element holding
                    // TenantID, CounterpartyID and Contract elements, with Contract fixed to
                    // NewCounterparty. For account "A1" and row key "R9" the tenant element holds
                    // A1 and the counterparty element holds R9.
                    tsmessage += "<TenantID>" + accountID + "</TenantID>";
                    tsmessage = tsmessage + "<CounterpartyID>" + counterpartyRecord.RowKey + "</CounterpartyID>";
                    tsmessage += "<Contract>NewCounterparty</Contract>";
                    tsmessage += "</Message>";
                    QueueStorageHandler messageQueue = new QueueStorageHandler("contracts");
                    messageQueue.InsertMessage(tsmessage);
                }
                else
                {
                    counterpartyId = "";
                }

            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "CounterpartyManager : CreateCounterparty", accountID, LogPriority.Critical.ToString(), ModuleType.Admin.ToString(), LogType.Error.ToString(), new string[] { });
                // An exception from the queue step also lands here, so the result can be empty
                // even though the insert has already been stored.
                counterpartyId = "";
            }
            // Stays an empty string when the record cannot be prepared or stored, so callers can
            // test for an empty identifier.
            return counterpartyId;
        }

        /// <summary>
        /// It updates given counterparty details
        /// </summary>
        /// <param name="accountID">account ID</param>
        /// <param name="counterpartyID">counterparty identifier to update details</param>
        /// <param name="counterpartyRecord">new modified counterparty details</param>
        /// <returns>returns whether record is updated or not</returns>
        public bool UpdateCounterparty(string accountID, string counterpartyID, ICounterpartyEntity counterpartyRecord)
        {
            // Starts true and is set false when the merge fails or an exception is caught.
            bool commandResult = true;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                // Keys come from the arguments and replace any keys already set on the record, so
                // the merge targets row counterpartyID in the account's partition.
                counterpartyRecord.PartitionKey = accountID;
                counterpartyRecord.RowKey = counterpartyID;
                if (!(counterpartyRecord.ContainsKey("RelatedCounterparties")))
                {
                    counterpartyRecord.Add("RelatedCounterparties", "");
                }
                // The wildcard ETag makes the write unconditional, so it applies regardless of
                // changes made to the row since it was last read.
                counterpartyRecord.ETag = "*";

                var objCounterParty = GetCounterpartyDetailsAll(accountID, counterpartyID);

                // True only when the storage handler returns a non-null result.
                commandResult = objTableStorage.Merge("Counterparty", counterpartyRecord) != null;


            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                objErrorLog.LogError(ex, "CounterpartyManager : UpdateCounterparty", accountID, LogPriority.Critical.ToString(), ModuleType.Admin.ToString(), LogType.Error.ToString(), new string[] { counterpartyID });
                commandResult = false;
            }
            return commandResult;
        }

        /// <summary>
        /// It returns details of the Counterparty
        /// </summary>
        /// <param name="accountID">account ID</param>
        /// <param name="counterpartyID">counterparty identifier</param>
        /// <returns>entity of the given counterparty</returns>
        public ICounterpartyEntity GetCounterpartyDetailsAll(string accountID, string counterpartyID)
        {
            ICounterpartyEntity objEntity = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                CloudTable dtable = objTableStorage.GetTableReference("Counterparty");
                dtable.CreateIfNotExists();


                // PartitionKey plus RowKey names at most one entity in a table, so the query
                // yields zero or one row.
                TableQuery<ICounterpartyEntity> query = new TableQuery<ICounterpartyEntity>()
                    .Where(TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID),
                        "and", TableQuery.GenerateFilterCondition("RowKey", QueryComparisons.Equal, counterpartyID)));
                var lstCounterparty = from Counterparty in dtable.ExecuteQuery(query) select Counterparty;

                // Leaves null when nothing matches, which callers cannot tell apart from a failed
                // lookup.
                if (lstCounterparty.Count() > 0) objEntity = lstCounterparty.First();
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "CounterpartyManager : GetCounterpartyDetailsAll", accountID, LogPriority.Medium.ToString(), ModuleType.Admin.ToString(), LogType.Error.ToString(), new string[] { counterpartyID });
            }
            return objEntity;
        }

        /// <summary>
        /// It returns details of the Counterparty
        /// </summary>
        /// <param name="accountID">account ID</param>
        /// <param name="counterpartyname">counterparty name</param>
        /// <returns>entity of the given counterparty</returns>
        public ICounterpartyEntity GetICounterpartyDetailsByCounterpartyName(string accountID, string counterpartyname)
        {
            ICounterpartyEntity objEntity = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                CloudTable dtable = objTableStorage.GetTableReference("Counterparty");
                dtable.CreateIfNotExists();


                // Matches the trimmed name exactly against the CounterpartyName property; when
                // several counterparties share a name, the first returned is used. A null name
                // throws at Trim, is logged, and yields null.
                TableQuery<ICounterpartyEntity> query = new TableQuery<ICounterpartyEntity>()
                    .Where(TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID),
                        "and", TableQuery.GenerateFilterCondition("CounterpartyName", QueryComparisons.Equal, counterpartyname.Trim())));
                var lstCounterparty = from Counterparty in dtable.ExecuteQuery(query) select Counterparty;

                if (lstCounterparty.Count() > 0) objEntity = lstCounterparty.First();
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "CounterpartyManager : GetCounterpartyDetailsAll", accountID, LogPriority.Medium.ToString(), ModuleType.Admin.ToString(), LogType.Error.ToString(), new string[] { counterpartyname });
            }
            return objEntity;
        }

        /// <summary>
        /// It returns Counterparty field details
        /// </summary>
        /// <param name="accountID">account ID</param>
        /// <param name="fieldName">FieldName to get field details</param>
        /// <returns>entity containing field details</returns>
        public CounterpartyFieldsEntity GetCounterpartyFieldDetailsByName(string accountID, string fieldName)
        {
            CounterpartyFieldsEntity objEntity = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                CloudTable dtable = objTableStorage.GetTableReference("CounterpartyFields");
                dtable.CreateIfNotExists();


                // The trimmed fieldName must equal FieldName exactly; FirstOrDefault returns null
                // when no field of the account matches.
                TableQuery<CounterpartyFieldsEntity> query = new TableQuery<CounterpartyFieldsEntity>()
                    .Where(TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID),
                        "and", TableQuery.GenerateFilterCondition("FieldName", QueryComparisons.Equal, fieldName.Trim())));

                objEntity = dtable.ExecuteQuery(query).FirstOrDefault();
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "CounterpartyManager : GetCounterpartyFieldDetailsByName", accountID, LogPriority.Medium.ToString(), ModuleType.Admin.ToString(), LogType.Error.ToString(), new string[] { fieldName });
            }
            return objEntity;
        }

        /// <summary>
        /// Gets the GlobalFieldConfiguration details base on tenantid
        /// </summary>
        /// <param name="tenantID">tenantID</param>
        /// <returns>Returns Global Fields configuration</returns>
        public GlobalFieldConfiguration GetGlobalFields(string tenantID)
        {
            GlobalFieldConfiguration objEntity = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                var objCloudTable = objTableStorage.GetTableReference("GlobalFieldConfiguration");
                objCloudTable.CreateIfNotExists();

                string condition1 = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, tenantID);
                TableQuery<GlobalFieldConfiguration> query = new TableQuery<GlobalFieldConfiguration>().Where(condition1);

                // Every row of the tenant's partition is fetched and sorted in memory, newest
                // Timestamp first, so the most recently written configuration is returned.
                objEntity = objCloudTable.ExecuteQuery(query).OrderByDescending(a => a.Timestamp).FirstOrDefault();
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "CounterpartyManager : GetGlobalFields", tenantID, "GlobalFieldConfiguration");
            }
            return objEntity;
        }

        /// <summary>
        /// It returns a splitted list of query parameter based on a given query condition
        /// </summary>
        /// <param name="MatchExact">query condition</param>
        /// <param name="searchKeyArr">array of query params separated by spaces, : or ,</param>
        /// <returns>Returns List of the query parameters</returns>
        private string[] SearchKeyword(string MatchExact, string[] searchKeyArr)
        {
            try
            {
                // In the three named modes only the last element of searchKeyArr is split, and any
                // earlier elements are dropped. An unrecognised mode skips splitting and just
                // normalises all elements in the final step.
                if (MatchExact == "Any Keyword")
                {
                    // Splits on spaces. When this yields a single piece it is normalised here
                    // already; the final step below normalises the array again in every case.
                    searchKeyArr = searchKeyArr.Last().Split(' ');
                    if (searchKeyArr.Count() == 1)
                    {
                        searchKeyArr = searchKeyArr.Last().Split(' ').ToArray();
                        searchKeyArr = searchKeyArr.Where(n => !string.IsNullOrEmpty(n.Trim())).Select(n => n.Trim().ToLower()).Distinct().ToArray();
                    }
                }
                else if (MatchExact == "Exact Keyword")
                {
                    // Colons separate phrases, so spaces inside a phrase are kept; "Acme
                    // Corp:Beta" gives "acme corp" and "beta".
                    searchKeyArr = searchKeyArr.Last().Split(':');
                }
                else if (MatchExact == "All Keyword")
                {
                    // Commas separate keywords; when the text has no comma it is split on spaces
                    // instead. "Acme, Beta ,acme" gives "acme" and "beta", and "Acme Beta" also
                    // gives "acme" and "beta".
                    searchKeyArr = searchKeyArr.Last().Split(',');
                    if (searchKeyArr.Count() == 1)
                    {
                        searchKeyArr = searchKeyArr.Last().Split(' ').ToArray();
                        searchKeyArr = searchKeyArr.Where(n => !string.IsNullOrEmpty(n.Trim())).Select(n => n.Trim().ToLower()).Distinct().ToArray();
                    }
                }
                // Drops blank entries, trims and lowercases the rest, then removes duplicates, so
                // the keywords returned are lowercase and unique.
                searchKeyArr = searchKeyArr.Where(n => !string.IsNullOrEmpty(n.Trim())).Select(n => n.Trim().ToLower()).Distinct().ToArray();

            }
            catch (Exception ex)
            {
                // A null or empty array makes Last throw; after logging, searchKeyArr still holds
                // the argument as passed in, and that is what gets returned.
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "CounterpartyManager : SearchKeyword", "", "");
            }
            return searchKeyArr;
        }
    }
}
