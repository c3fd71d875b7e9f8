/*
 * Reads and writes counterparty contact rows and related-counterparty rows in Azure Table Storage,
 * using the account or tenant ID as the PartitionKey. Almost every method lazily creates the
 * shared objTableStorage handler; UpdateCounterpartyContact builds a local one instead. Each
 * method also creates objErrorLog on its first failure, catches any Exception, logs it, and
 * returns whatever result it had assigned, usually null, instead of throwing. Query methods get a
 * CloudTable, create the table if it is absent, build an OData filter string and execute it.
 * GetCounterpartyContactsByContract reads a contract's semicolon-separated counterparty names and
 * calls the name-filtered GetCounterpartyContacts once per name. DeleteCounterpartyContact calls
 * GetCounterpartyContactDetails first to obtain the entity it deletes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using System.Xml.Serialization;
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.TableEntities;
using Microsoft.WindowsAzure.Storage.Table;

namespace Cyvivik.eContracts365.CounterpartyManager
{
    public partial class CounterpartyManager
    {
        /// <summary>
        /// Returns every contact stored under one account, ordered by ContactName, or null if the
        /// table call fails.
        /// </summary>
        public IEnumerable<CounterpartyContactEntity> GetCounterpartyContacts(string accountID)
        {
            // Stays null when an exception is caught, so callers can tell a failure (null) from an
            // account with no contacts (empty sequence).
            IEnumerable<CounterpartyContactEntity> items = null;
            try
            {
                // The handler is created only once and kept in the field, so later calls in this
                // class reuse it.
                if (this.objTableStorage == null)
                    this.objTableStorage = new TableStorageHandler();
                // get cloud table
                CloudTable table = this.objTableStorage.GetTableReference("CounterpartyContacts");
                // Creating the table on first use means a new account's read returns an empty
                // result rather than a missing-table error.
                table.CreateIfNotExists();
                // get partition + row key
                TableQuery<CounterpartyContactEntity> query = new TableQuery<CounterpartyContactEntity>()
                    .Where(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID));
                // ToList runs the whole query before the try block ends, so storage errors land in
                // the catch below; OrderBy then sorts that in-memory list by ContactName
                // ascending.
                items = table.ExecuteQuery<CounterpartyContactEntity>(query).ToList<CounterpartyContactEntity>().OrderBy(a => a.ContactName);
            }
            catch (Exception ex)
            {
                if (this.objErrorLog == null)
                    this.objErrorLog = new eContracts365ErrorLog();

                // Failures are logged at High priority with the account ID as context; the method
                // then returns the null set above.
                objErrorLog.LogError(ex, "CounterpartyManager : GetCounterpartyContacts", accountID, Cyvivik.eContracts365.ErrorLogManager.LogPriority.High.ToString(), Cyvivik.eContracts365.ErrorLogManager.ModuleType.BlobStorage.ToString(), Cyvivik.eContracts365.ErrorLogManager.LogType.Azure.ToString());
            }
            return items;
        }
        /// <summary>
        /// Same query as the one-argument overload, narrowed by optional exact-match filters on the
        /// CounterpartyID and CounterpartyName columns.
        /// </summary>
        public IEnumerable<CounterpartyContactEntity> GetCounterpartyContacts(string accountID, string counterpartyID, string counterpartyName)
        {
            IEnumerable<CounterpartyContactEntity> items = null;
            try
            {
                if (this.objTableStorage == null)
                    this.objTableStorage = new TableStorageHandler();
                // get cloud table
                CloudTable table = this.objTableStorage.GetTableReference("CounterpartyContacts");
                table.CreateIfNotExists();
                // get partition + row key
                string filter = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID);
                // A null or empty ID adds no condition. For example, ID "" with name "Acme" gives
                // PartitionKey eq accountID and CounterpartyName eq 'Acme'.
                if (!string.IsNullOrEmpty(counterpartyID))
                {
                    filter = TableQuery.CombineFilters(filter, TableOperators.And, TableQuery.GenerateFilterCondition("CounterpartyID", QueryComparisons.Equal, counterpartyID));
                }
                // The name filter is ANDed onto whatever filter has been built so far, so
                // supplying both values requires both to match.
                if (!string.IsNullOrEmpty(counterpartyName))
                {
                    filter = TableQuery.CombineFilters(filter, TableOperators.And, TableQuery.GenerateFilterCondition("CounterpartyName", QueryComparisons.Equal, counterpartyName));
                }
                TableQuery<CounterpartyContactEntity> query = new TableQuery<CounterpartyContactEntity>().Where(filter);
                items = table.ExecuteQuery<CounterpartyContactEntity>(query).ToList<CounterpartyContactEntity>().OrderBy(a => a.ContactName);
            }
            catch (Exception ex)
            {
                if (this.objErrorLog == null)
                    this.objErrorLog = new eContracts365ErrorLog();

                // Both optional filter values go into the log so the failing query can be
                // reconstructed.
                objErrorLog.LogError(ex, "CounterpartyManager : GetCounterpartyContacts", accountID, Cyvivik.eContracts365.ErrorLogManager.LogPriority.High.ToString(), Cyvivik.eContracts365.ErrorLogManager.ModuleType.BlobStorage.ToString(), Cyvivik.eContracts365.ErrorLogManager.LogType.Azure.ToString(), counterpartyID, counterpartyName);
            }
            return items;
        }
        /// <summary>
        /// Looks up a single contact by PartitionKey (account) and RowKey (contact ID), returning
        /// null when no row matches or the call fails.
        /// </summary>
        public CounterpartyContactEntity GetCounterpartyContactDetails(string accountID, string counterpartyContactID)
        {
            CounterpartyContactEntity items = null;
            try
            {
                if (this.objTableStorage == null)
                    this.objTableStorage = new TableStorageHandler();
                // get cloud table
                CloudTable table = this.objTableStorage.GetTableReference("CounterpartyContacts");
                table.CreateIfNotExists();
                // get partition + row key
                TableQuery<CounterpartyContactEntity> query = new TableQuery<CounterpartyContactEntity>()
                    .Where(TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID), TableOperators.And,
                    TableQuery.GenerateFilterCondition("RowKey", QueryComparisons.Equal, counterpartyContactID)));
                IEnumerable<CounterpartyContactEntity> queryResult = table.ExecuteQuery<CounterpartyContactEntity>(query);
                // The result is lazy, so Count() performs the query. An empty match leaves items
                // null rather than throwing from First().
                if (queryResult.Count() > 0)
                    items = queryResult.First();
            }
            catch (Exception ex)
            {
                if (this.objErrorLog == null)
                    this.objErrorLog = new eContracts365ErrorLog();

                objErrorLog.LogError(ex, "CounterpartyManager : GetCounterpartyContactDetails", accountID, Cyvivik.eContracts365.ErrorLogManager.LogPriority.High.ToString(), Cyvivik.eContracts365.ErrorLogManager.ModuleType.BlobStorage.ToString(), Cyvivik.eContracts365.ErrorLogManager.LogType.Azure.ToString(), counterpartyContactID);
            }
            return items;
        }
        /// <summary>
        /// Inserts a new contact. It overwrites the caller's PartitionKey and RowKey, so the
        /// generated key is readable on the passed object after the call returns.
        /// </summary>
        public void CreateCounterpartyContact(string accountID, CounterpartyContactEntity counterpartycontact)
        {
            try
            {
                if (this.objTableStorage == null)
                    this.objTableStorage = new TableStorageHandler();
                // The account ID always becomes the partition, so any value the caller set here is
                // discarded.
                counterpartycontact.PartitionKey = accountID;
                // The RowKey comes from the storage handler's generator and is never taken from
                // the caller.
                counterpartycontact.RowKey = objTableStorage.GenerateRowKey();
                TableResult insertResult = this.objTableStorage.InsertItem("CounterpartyContacts", counterpartycontact);
            }
            catch (Exception ex)
            {
                if (this.objErrorLog == null)
                    this.objErrorLog = new eContracts365ErrorLog();
                // On failure the entity is serialized to XML and logged at Critical priority, so
                // the lost insert can be recovered from the log.
                StringWriter writer = new StringWriter();
                XmlSerializer xsPerson = new XmlSerializer(counterpartycontact.GetType());
                xsPerson.Serialize(writer, counterpartycontact);
                objErrorLog.LogError(ex, "CounterpartyManager : CreateCounterpartyContact", accountID, Cyvivik.eContracts365.ErrorLogManager.LogPriority.Critical.ToString(), Cyvivik.eContracts365.ErrorLogManager.ModuleType.BlobStorage.ToString(), Cyvivik.eContracts365.ErrorLogManager.LogType.Azure.ToString(), writer.ToString());
            }
        }
        /// <summary>
        /// Inserts the entity exactly as given. The caller must already have set PartitionKey and
        /// RowKey, because accountID is used only for the error log.
        /// </summary>
        public void ImportCounterpartyContact(string accountID, CounterpartyContactEntity counterpartycontact)
        {
            try
            {
                if (this.objTableStorage == null)
                    this.objTableStorage = new TableStorageHandler();
                TableResult insertResult = this.objTableStorage.InsertItem("CounterpartyContacts", counterpartycontact);
            }
            catch (Exception ex)
            {
                if (this.objErrorLog == null)
                    this.objErrorLog = new eContracts365ErrorLog();
                StringWriter writer = new StringWriter();
                XmlSerializer xsPerson = new XmlSerializer(counterpartycontact.GetType());
                xsPerson.Serialize(writer, counterpartycontact);
                objErrorLog.LogError(ex, "CounterpartyManager : ImportCounterpartyContact", accountID, Cyvivik.eContracts365.ErrorLogManager.LogPriority.Critical.ToString(), Cyvivik.eContracts365.ErrorLogManager.ModuleType.BlobStorage.ToString(), Cyvivik.eContracts365.ErrorLogManager.LogType.Azure.ToString(), writer.ToString());
            }
        }
        /// <summary>
        /// Merges changed properties into an existing contact. Properties the stored row has but
        /// the sent entity lacks are kept.
        /// </summary>
        public void UpdateCounterpartyContact(string accountID, string counterpartyContactID, CounterpartyContactEntity counterpartycontact)
        {
            try
            {
                // This method builds its own handler in a local variable that hides the field, so
                // the shared objTableStorage is neither used nor initialized here.
                TableStorageHandler objTableStorage = new TableStorageHandler();
                if (objTableStorage != null)
                {
                    // The keys come from the arguments, so the entity's own key values never pick
                    // the target row.
                    counterpartycontact.PartitionKey = accountID;
                    counterpartycontact.RowKey = counterpartyContactID;
                    // An ETag of "*" makes the merge unconditional: it succeeds whatever the
                    // stored row's current version is and overwrites concurrent changes.
                    counterpartycontact.ETag = "*";
                    objTableStorage.Merge("CounterpartyContacts", counterpartycontact);
                }
            }
            catch (Exception ex)
            {
                if (this.objErrorLog == null)
                    this.objErrorLog = new eContracts365ErrorLog();

                // The attempted entity is serialized to XML and logged together with the contact
                // ID, so the failed update can be replayed.
                StringWriter writer = new StringWriter();
                XmlSerializer xsPerson = new XmlSerializer(counterpartycontact.GetType());
                xsPerson.Serialize(writer, counterpartycontact);
                objErrorLog.LogError(ex, "CounterpartyManager : UpdateCounterpartyContact", accountID, Cyvivik.eContracts365.ErrorLogManager.LogPriority.Critical.ToString(), Cyvivik.eContracts365.ErrorLogManager.ModuleType.BlobStorage.ToString(), Cyvivik.eContracts365.ErrorLogManager.LogType.Azure.ToString(), counterpartyContactID, writer.ToString());
            }
        }
        /// <summary>
        /// Replaces the whole stored contact with the given entity. Unlike the merge, properties
        /// not present on the entity are removed from the row.
        /// </summary>
        public void ReplaceCounterpartyContact(string accountID, string counterpartyContactID, CounterpartyContactEntity counterpartycontact)
        {
            try
            {
                if (this.objTableStorage == null)
                    this.objTableStorage = new TableStorageHandler();
                counterpartycontact.PartitionKey = accountID;
                counterpartycontact.RowKey = counterpartyContactID;
                // A wildcard ETag again skips the optimistic-concurrency check, so the last writer
                // wins.
                counterpartycontact.ETag = "*";
                this.objTableStorage.Replace("CounterpartyContacts", counterpartycontact);
            }
            catch (Exception ex)
            {
                if (this.objErrorLog == null)
                    this.objErrorLog = new eContracts365ErrorLog();

                StringWriter writer = new StringWriter();
                XmlSerializer xsPerson = new XmlSerializer(counterpartycontact.GetType());
                xsPerson.Serialize(writer, counterpartycontact);
                objErrorLog.LogError(ex, "CounterpartyManager : MergeCounterpartyContact", accountID, Cyvivik.eContracts365.ErrorLogManager.LogPriority.Critical.ToString(), Cyvivik.eContracts365.ErrorLogManager.ModuleType.BlobStorage.ToString(), Cyvivik.eContracts365.ErrorLogManager.LogType.Azure.ToString(), counterpartyContactID, writer.ToString());
            }
        }
        /// <summary>
        /// Deletes a contact by first reading it back and then passing the fetched entity to the
        /// handler's Delete.
        /// </summary>
        public void DeleteCounterpartyContact(string accountID, string counterpartyContactID)
        {
            try
            {
                if (this.objTableStorage == null)
                    this.objTableStorage = new TableStorageHandler();
                // GetCounterpartyContactDetails catches its own errors and returns null when the
                // row is missing. In either case Delete receives null here.
                CounterpartyContactEntity counterpartyContact = GetCounterpartyContactDetails(accountID, counterpartyContactID);
                this.objTableStorage.Delete("CounterpartyContacts", counterpartyContact, true);
            }
            catch (Exception ex)
            {
                if (this.objErrorLog == null)
                    this.objErrorLog = new eContracts365ErrorLog();
                objErrorLog.LogError(ex, "CounterpartyManager : DeleteCounterpartyContact", accountID, Cyvivik.eContracts365.ErrorLogManager.LogPriority.Critical.ToString(), Cyvivik.eContracts365.ErrorLogManager.ModuleType.BlobStorage.ToString(), Cyvivik.eContracts365.ErrorLogManager.LogType.Azure.ToString(), counterpartyContactID);
            }
        }

        /// <summary>
        /// Finds the contract, then returns the contacts of every counterparty named in its
        /// Counterparty field. The result is null when the contract or the field is missing.
        /// </summary>
        public IEnumerable<CounterpartyContactEntity> GetCounterpartyContactsByContract(string accountID, string contractID)
        {
            ContractsEntity contractDetails = null;
            string counterparty = string.Empty;
            string[] arrCounterparty;
            IEnumerable<CounterpartyContactEntity> items = null;
            try
            {
                // The handler initialized here is the same one the nested GetCounterpartyContacts
                // calls reuse.
                if (this.objTableStorage == null)
                    this.objTableStorage = new TableStorageHandler();
                // get cloud table
                CloudTable table = this.objTableStorage.GetTableReference("Contracts");
                table.CreateIfNotExists();
                // get partition + row key
                TableQuery<ContractsEntity> query = new TableQuery<ContractsEntity>().Where(TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID), TableOperators.And,
                    TableQuery.GenerateFilterCondition("RowKey", QueryComparisons.Equal, contractID)));
                // The contract is read from the Contracts table with the account as partition and
                // the contract ID as RowKey.
                IEnumerable<ContractsEntity> queryResult = table.ExecuteQuery<ContractsEntity>(query);
                if (queryResult.Count() > 0)
                    contractDetails = queryResult.First();
                if (contractDetails != null)
                {
                    if (!string.IsNullOrEmpty(contractDetails.Counterparty))
                    {
                        counterparty = contractDetails.Counterparty;
                        // The field holds names separated by semicolons, and the contacts are
                        // matched on CounterpartyName, not on an ID.
                        arrCounterparty = counterparty.Split(';');
                        // Blank entries are dropped, names are trimmed and duplicates removed.
                        // Example: "Acme; Beta;;Acme " splits into "Acme", " Beta", "", "Acme "
                        // and ends as "Acme", "Beta".
                        arrCounterparty = arrCounterparty.Where(n => n.Trim() != "").Select(n => n.Trim()).Distinct().ToArray<string>();
                        // Each name gets its own table query, so n distinct names cost n round
                        // trips.
                        for (int counterpartyCtr = 0; counterpartyCtr < arrCounterparty.Length; counterpartyCtr++)
                        {
                            // The first name's list seeds items and later lists are appended with
                            // Concat. Each group is sorted by ContactName, but the combined
                            // sequence is not re-sorted across groups.
                            if (counterpartyCtr == 0)
                                items = GetCounterpartyContacts(accountID, "", arrCounterparty[counterpartyCtr].Trim());
                            else
                                items = items.Concat<CounterpartyContactEntity>(GetCounterpartyContacts(accountID, "", arrCounterparty[counterpartyCtr].Trim()));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (this.objErrorLog == null)
                    this.objErrorLog = new eContracts365ErrorLog();

                // The contract ID is logged as context; items keeps whatever had been assigned
                // before the failure.
                objErrorLog.LogError(ex, "CounterpartyManager : GetCounterpartyContactsByContract", accountID, Cyvivik.eContracts365.ErrorLogManager.LogPriority.High.ToString(), Cyvivik.eContracts365.ErrorLogManager.ModuleType.BlobStorage.ToString(), Cyvivik.eContracts365.ErrorLogManager.LogType.Azure.ToString(), contractID);
            }
            return items;
        }

        /// <summary>
        /// Returns the account's contacts whose EmailID column exactly equals the given value,
        /// ordered by ContactName.
        /// </summary>
        public IEnumerable<CounterpartyContactEntity> GetCounterpartyContactsByEmailID(string accountID, string emailID)
        {
            IEnumerable<CounterpartyContactEntity> items = null;
            try
            {
                if (this.objTableStorage == null)
                    this.objTableStorage = new TableStorageHandler();
                // get cloud table
                CloudTable table = this.objTableStorage.GetTableReference("CounterpartyContacts");
                table.CreateIfNotExists();
                // get partition + row key
                string filter = TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID), TableOperators.And,
                    TableQuery.GenerateFilterCondition("EmailID", QueryComparisons.Equal, emailID));

                TableQuery<CounterpartyContactEntity> query = new TableQuery<CounterpartyContactEntity>().Where(filter);
                // As in the other contact queries, ToList forces execution inside the try, and
                // OrderBy sorts the buffered list.
                items = table.ExecuteQuery<CounterpartyContactEntity>(query).ToList<CounterpartyContactEntity>().OrderBy(a => a.ContactName);
            }
            catch (Exception ex)
            {
                if (this.objErrorLog == null)
                    this.objErrorLog = new eContracts365ErrorLog();

                // The error label names GetCounterpartyContacts, so the email ID logged beside it
                // is what identifies this method's failures.
                objErrorLog.LogError(ex, "CounterpartyManager : GetCounterpartyContacts", accountID, Cyvivik.eContracts365.ErrorLogManager.LogPriority.High.ToString(), Cyvivik.eContracts365.ErrorLogManager.ModuleType.BlobStorage.ToString(), Cyvivik.eContracts365.ErrorLogManager.LogType.Azure.ToString(), emailID);
            }
            return items;
            
        }

        #region Counterparty - General
        /// <summary>
        /// Returns the related-counterparty rows of one counterparty within a tenant, newest
        /// Timestamp first.
        /// </summary>
        public IEnumerable<RelatedCounterpartyEntity> GetRelatedCounterparties(string tenantID, string counterpartyID)
        {
            IEnumerable<RelatedCounterpartyEntity> items = null;
            try
            {
                if (this.objTableStorage == null)
                    this.objTableStorage = new TableStorageHandler();

                // get cloud table
                CloudTable table = this.objTableStorage.GetTableReference("RelatedCounterparties");
                // The RelatedCounterparties table is created on demand, like the contact table.
                table.CreateIfNotExists();

                // get partition + row key
                TableQuery<RelatedCounterpartyEntity> query = new TableQuery<RelatedCounterpartyEntity>()
                    .Where(TableQuery.CombineFilters(
                    TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, tenantID),
                    TableOperators.And,
                    TableQuery.GenerateFilterCondition("CounterpartyID", QueryComparisons.Equal, counterpartyID)));

                // There is no ToList here, so the table request runs when the caller enumerates
                // the result, outside this try block, and it runs again on each enumeration.
                items = table.ExecuteQuery<RelatedCounterpartyEntity>(query).OrderByDescending(a => a.Timestamp);
            }
            catch (Exception ex)
            {
                if (this.objErrorLog == null)
                    this.objErrorLog = new eContracts365ErrorLog();

                // Failures are logged with the counterparty ID and return null.
                objErrorLog.LogError(ex, "General : GetRelatedCounterparties", tenantID, Cyvivik.eContracts365.ErrorLogManager.LogPriority.High.ToString(), Cyvivik.eContracts365.ErrorLogManager.ModuleType.BlobStorage.ToString(), Cyvivik.eContracts365.ErrorLogManager.LogType.Azure.ToString(), counterpartyID);

            }

            return items;
        }

        /// <summary>
        /// Fetches one related-counterparty row by tenant partition and RowKey, or null when none
        /// matches or the call fails.
        /// </summary>
        public RelatedCounterpartyEntity GetRelatedCounterpartyDetail(string tenantID, string relatedCounterpartyID)
        {
            RelatedCounterpartyEntity item = null;

            try
            {
                if (this.objTableStorage == null)
                    this.objTableStorage = new TableStorageHandler();

                // get cloud table
                CloudTable table = this.objTableStorage.GetTableReference("RelatedCounterparties");
                table.CreateIfNotExists();

                // get partition + row key
                TableQuery<RelatedCounterpartyEntity> query = new TableQuery<RelatedCounterpartyEntity>()
                    .Where(TableQuery.CombineFilters(
                    TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, tenantID),
                    TableOperators.And,
                    TableQuery.GenerateFilterCondition("RowKey", QueryComparisons.Equal, relatedCounterpartyID)));

                // FirstOrDefault yields null for no match and stops after the first row.
                item = table.ExecuteQuery<RelatedCounterpartyEntity>(query).FirstOrDefault();
            }
            catch (Exception ex)
            {
                if (this.objErrorLog == null)
                    this.objErrorLog = new eContracts365ErrorLog();

                objErrorLog.LogError(ex, "General : GetRelatedCounterpartyDetail", tenantID, Cyvivik.eContracts365.ErrorLogManager.LogPriority.High.ToString(), Cyvivik.eContracts365.ErrorLogManager.ModuleType.BlobStorage.ToString(), Cyvivik.eContracts365.ErrorLogManager.LogType.Azure.ToString(), relatedCounterpartyID);
            }

            return item;
        }

        /// <summary>
        /// Finds a relation by the CounterpartyID and RelatedCounterpartyID columns instead of by
        /// RowKey. This suits callers that know both party IDs but not the row's key.
        /// </summary>
        public RelatedCounterpartyEntity GetRelatedCounterpartyDetail(string tenantID, string counterpartyID, string relatedCounterpartyID)
        {
            RelatedCounterpartyEntity item = null;

            try
            {
                if (this.objTableStorage == null)
                    this.objTableStorage = new TableStorageHandler();

                // get cloud table
                CloudTable table = this.objTableStorage.GetTableReference("RelatedCounterparties");
                table.CreateIfNotExists();

                // get partition + row key
                string tenantIDFilter = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, tenantID);
                string counterpartyIDFilter = TableQuery.GenerateFilterCondition("CounterpartyID", QueryComparisons.Equal, counterpartyID);
                string filterCondList = TableQuery.CombineFilters(tenantIDFilter, TableOperators.And, counterpartyIDFilter);
                // All three conditions are ANDed. If several rows match the pair, FirstOrDefault
                // returns just the first one the service yields.
                filterCondList = TableQuery.CombineFilters(filterCondList, TableOperators.And, TableQuery.GenerateFilterCondition("RelatedCounterpartyID", QueryComparisons.Equal, relatedCounterpartyID));

                TableQuery<RelatedCounterpartyEntity> query = new TableQuery<RelatedCounterpartyEntity>().Where(filterCondList);

                item = table.ExecuteQuery<RelatedCounterpartyEntity>(query).FirstOrDefault();
            }
            catch (Exception ex)
            {
                if (this.objErrorLog == null)
                    this.objErrorLog = new eContracts365ErrorLog();

                // This failure is logged through a shorter LogError overload that records only the
                // tenant and method name, not the IDs searched for.
                objErrorLog.LogError(ex, "General : GetRelatedCounterpartyDetail", tenantID, "GetRelatedCounterpartyDetail");
            }

            // Null is returned both for no match and for a caught failure.
            return item;
        }
        #endregion
    }
}
