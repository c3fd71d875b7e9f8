/*
 * Reads and writes per-account lookup data in Azure table storage: legal entities, organisations
 * and currencies, plus the shared industry, country and master-currency lists. Each method creates
 * the shared objTableStorage handler on first use. Read methods open a table reference, create the
 * table if it is missing, and run a query; the account-scoped ones filter on the account ID as
 * PartitionKey. Most updates first fetch the stored row to keep its keys or creation stamp, then
 * merge with a wildcard ETag, and legal-entity changes also queue an XML sync message through
 * General.AddMessage. Each method catches its own exceptions and logs them through
 * eContracts365ErrorLog instead of rethrowing.
 */
using System;
using System.Collections.Generic;
using Microsoft.WindowsAzure.Storage.Table;
using System.Web;
using Cyvivik.eContracts365.TableEntities;
using Cyvivik.eContracts365.ErrorLogManager;
using Microsoft.WindowsAzure.Storage.Queue;
using System.IO;
using System.Xml.Serialization;
using System.Linq;
using System.Data;

namespace Cyvivik.eContracts365.General
{
    public partial class LookupValuesManager
    {
        /// <summary>
        /// Merges the caller's legalEntity over row entityID of account accountID in LegalEntities,
        /// then ensures its DefaultCurrency exists and queues an Update sync message carrying both
        /// the old and the new name.
        /// </summary>
        public void UpdateLegalEntity(string accountID, string entityID, LegalEntity legalEntity)
        {
            try
            {
                // The handler is a field shared by all methods of this class, so it is built here
                // only when no earlier call has already set it.
                if (objTableStorage == null)
                {
                    objTableStorage = new StorageHandler.TableStorageHandler();
                }

                var storedLegalEntity = new TableEntities.LegalEntity();
                // The stored row is read before the merge so that its old name is still available
                // for the sync message and its creation stamp can be copied across; if this
                // returns null, reading Created below throws, the catch logs it, and nothing is
                // merged.
                storedLegalEntity = GetLegalEntityDetail(accountID, entityID);

                legalEntity.PartitionKey = accountID;
                legalEntity.RowKey = entityID;
                // A null Country is stored as an empty string.
                legalEntity.Country = legalEntity.Country != null ? legalEntity.Country : "";
                // The "*" ETag makes the merge unconditional: it writes over whatever version is
                // stored instead of failing when the row changed since it was read.
                legalEntity.ETag = "*";
                // Created and CreatedBy come from the stored row, so the merge writes back the
                // original creation stamp whatever the caller sent.
                legalEntity.Created = storedLegalEntity.Created;
                legalEntity.CreatedBy = storedLegalEntity.CreatedBy;
                objTableStorage.Merge("LegalEntities", legalEntity, true);

                // Runs only after the merge succeeded, because a throwing merge jumps straight to
                // the catch; it passes the new DefaultCurrency and the ModifiedBy user.
                this.AddCurrencyIfNotExist(accountID, legalEntity.DefaultCurrency, legalEntity.ModifiedBy);


                //Add Sync Message
                string syncMessage = string.Empty;
                // The names are XML-escaped, so the receiver parses back exactly the stored
                // names. For example, a rename from A to B gives
                // <NewLegalEntity>B</NewLegalEntity><OldLegalEntity>A</OldLegalEntity>.
                syncMessage += "<Message>";
                syncMessage += "<TenantID>" + accountID + "</TenantID>";
                syncMessage += "<NewLegalEntity>" + System.Security.SecurityElement.Escape(legalEntity.LegalEntityName) + "</NewLegalEntity>";
                syncMessage += "<OldLegalEntity>" + System.Security.SecurityElement.Escape(storedLegalEntity.LegalEntityName) + "</OldLegalEntity>";
                syncMessage += "<RelationalData>LegalEntity</RelationalData>";
                syncMessage += "<Operation>Update</Operation>";
                syncMessage += "</Message>";

                // objGeneral is created on first use and then reused by later calls on this
                // instance.
                if (objGeneral == null) objGeneral = new General();
                objGeneral.AddMessage(syncMessage);
            }
            catch(Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // The entity is serialized to XML so that the log entry records the values that
                // failed to save.
                System.IO.StringWriter writer = new System.IO.StringWriter();
                XmlSerializer ser = new XmlSerializer(legalEntity.GetType());
                ser.Serialize(writer, legalEntity);

                objErrorLog.LogError(ex, "LookupValuesManager : UpdateLegalEntity", accountID, LogPriority.Critical.ToString(), ModuleType.Settings.ToString(), LogType.Error.ToString(),  entityID, writer.ToString());
            }
        }

        /// <summary>
        /// Deletes a legal entity, then queues a sync message and records a user activity of
        /// userName. Any step that fails stops the later ones and is logged, not rethrown.
        /// </summary>
        public void DeleteLegalEntity(string accountID, string entityID, string userName)
        {
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new StorageHandler.TableStorageHandler();
                }

                // The row is fetched first because Delete takes the stored entity, and its name is
                // still needed for the sync message and the activity text once the row is gone.
                var storedLegalEntity = GetLegalEntityDetail(accountID, entityID);
                var results = objTableStorage.Delete("LegalEntities", storedLegalEntity, true);

                //Add Sync Message
                string syncMessage = string.Empty;
                syncMessage += "<Message>";
                syncMessage += "<TenantID>" + accountID + "</TenantID>";
                syncMessage += "<LegalEntity>" + System.Security.SecurityElement.Escape(storedLegalEntity.LegalEntityName) + "</LegalEntity>";
                syncMessage += "<RelationalData>LegalEntity</RelationalData>";
                syncMessage += "<Operation>Delete</Operation>";
                syncMessage += "</Message>";

                if (objGeneral == null) objGeneral = new General();
                objGeneral.AddMessage(syncMessage);

                // add user activity
                UserActivityEntity user_Activity = new UserActivityEntity();

                // The activity is filed with object type Contract under parent Settings with an
                // empty ParentObjectID, and its ObjectID is the deleted row's RowKey.
                user_Activity.ActionType = "Delete";
                user_Activity.Activity = "Delete Legal Entities" + storedLegalEntity.LegalEntityName;
                user_Activity.Object = "Contract";
                user_Activity.ObjectID = storedLegalEntity.RowKey;
                user_Activity.ParentObject = "Settings";
                user_Activity.ParentObjectID = "";
                user_Activity.UserID = userName;

                UserActivityManager obj = new UserActivityManager();
                obj.CreateUserActivity(accountID, user_Activity);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "LookupValuesManager : DeleteLegalEntity", accountID, LogPriority.Critical.ToString(), ModuleType.Settings.ToString(), LogType.Error.ToString(),  entityID);
            }
        }

        /// <summary>
        /// Returns all organisations of the account, ordered by OrganisationName, or null if
        /// building the query failed.
        /// </summary>
        public IEnumerable<OrganisationsEntity> GetOrganisations(string accountID)
        {
            IEnumerable<OrganisationsEntity> objFeatureEntities = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new StorageHandler.TableStorageHandler();
                }

                CloudTable tblFeature = objTableStorage.GetTableReference("Organisations");
                // Creating the table when it is missing lets the query run against a fresh store
                // instead of failing.
                tblFeature.CreateIfNotExists();

                TableQuery<OrganisationsEntity> selectQuery = new TableQuery<OrganisationsEntity>().Where
                (
                         TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID)
                );

                // OrderBy is deferred, so the query actually runs when the caller enumerates the
                // result, outside this try block; an error at that point reaches the caller rather
                // than the log, and each new enumeration sends the query again.
                objFeatureEntities = tblFeature.ExecuteQuery(selectQuery).OrderBy(a => a.OrganisationName);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "LookupValuesManager : GetOrganisations", accountID, LogPriority.BestEffort.ToString(), ModuleType.Settings.ToString(), LogType.Error.ToString());
            }
            return objFeatureEntities;
        }

        /// <summary>
        /// Looks up one organisation by account and row key and returns null when no row matches or
        /// the lookup fails.
        /// </summary>
        public OrganisationsEntity GetOrganisationDetail(string accountID, string entityID)
        {
            OrganisationsEntity objOrgEntity = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new StorageHandler.TableStorageHandler();
                }

                CloudTable tblOrg = objTableStorage.GetTableReference("Organisations");
                tblOrg.CreateIfNotExists();

                TableQuery<OrganisationsEntity> selectQuery = new TableQuery<OrganisationsEntity>().Where
                (
                    TableQuery.CombineFilters
                    (
                         TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID), TableOperators.And, TableQuery.GenerateFilterCondition("RowKey", QueryComparisons.Equal, entityID)
                    )
                );

                IEnumerable<OrganisationsEntity> results = tblOrg.ExecuteQuery(selectQuery);

                // PartitionKey and RowKey together form the table key, so at most one row can
                // match here.
                if (results.Count() > 0)
                    objOrgEntity = results.FirstOrDefault();
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "LookupValuesManager : GetOrganisationDetail", accountID, LogPriority.BestEffort.ToString(), ModuleType.Settings.ToString(), LogType.Error.ToString(),  entityID);
            }
            return objOrgEntity;
        }

        /// <summary>
        /// Inserts a new organisation under the account with a freshly generated RowKey, replacing
        /// any keys the caller had set.
        /// </summary>
        public void AddOrganisation(string accountID, OrganisationsEntity organisation)
        {
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new StorageHandler.TableStorageHandler();
                }
                organisation.PartitionKey = accountID;
                organisation.RowKey = objTableStorage.GenerateRowKey();
                objTableStorage.InsertItem("Organisations", organisation, true);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                System.IO.StringWriter writer = new System.IO.StringWriter();
                XmlSerializer ser = new XmlSerializer(organisation.GetType());
                ser.Serialize(writer, organisation);

                // The serialized organisation goes into the log so the failed insert can be
                // inspected.
                objErrorLog.LogError(ex, "LookupValuesManager : AddFeatureEntity", accountID, LogPriority.Critical.ToString(), ModuleType.Settings.ToString(), LogType.Error.ToString(), writer.ToString());
            }
        }

        /// <summary>
        /// Unlike AddOrganisation, this inserts the entity exactly as given, so the caller must
        /// have already set PartitionKey and RowKey; failures are logged at BestEffort rather than
        /// Critical priority.
        /// </summary>
        public void ImportOrganisation(string accountID, OrganisationsEntity organisation)
        {
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new StorageHandler.TableStorageHandler();
                }

                objTableStorage.InsertItem("Organisations", organisation, true);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                System.IO.StringWriter writer = new System.IO.StringWriter();
                XmlSerializer ser = new XmlSerializer(organisation.GetType());
                ser.Serialize(writer, organisation);

                objErrorLog.LogError(ex, "LookupValuesManager : ImportOrganisation", accountID, LogPriority.BestEffort.ToString(), ModuleType.Settings.ToString(), LogType.Error.ToString(), writer.ToString());
            }
        }

        /// <summary>
        /// Merges the caller's organisation over the stored row organisationID, keeping the stored
        /// keys and creation stamp.
        /// </summary>
        public void UpdateOrganisation(string accountID, string organisationID, OrganisationsEntity organisation)
        {
            try
            {

                if (objTableStorage == null)
                {
                    objTableStorage = new StorageHandler.TableStorageHandler();
                }

                var storedOrganisation = new TableEntities.OrganisationsEntity();
                storedOrganisation = GetOrganisationDetail(accountID, organisationID);

                // The keys come from the stored row, not from the arguments, so the row must
                // already exist; when GetOrganisationDetail returns null, this line throws, the
                // catch logs it, and nothing is written.
                organisation.PartitionKey = storedOrganisation.PartitionKey;
                organisation.RowKey = storedOrganisation.RowKey;
                organisation.ETag = "*";
                organisation.Created = storedOrganisation.Created;
                organisation.CreatedBy = storedOrganisation.CreatedBy;
                // With the "*" ETag the merge overwrites the stored version without checking it
                // for concurrent changes.
                objTableStorage.Merge("Organisations", organisation, true);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                System.IO.StringWriter writer = new System.IO.StringWriter();
                XmlSerializer ser = new XmlSerializer(organisation.GetType());
                ser.Serialize(writer, organisation);

                objErrorLog.LogError(ex, "LookupValuesManager : UpdateOrganisation", accountID, LogPriority.Critical.ToString(), ModuleType.Settings.ToString(), LogType.Error.ToString(),  organisationID, writer.ToString());
            }
        }

        /// <summary>
        /// Copies the name, country and address fields of organisation onto the account's first
        /// organisation and merges it; when the account has no organisation, nothing is written.
        /// </summary>
        public void UpdateOrganisationbyAccountSetting(string accountID, OrganisationsEntity organisation)
        {
            try
            {
              
                if (objTableStorage == null)
                {
                    objTableStorage = new StorageHandler.TableStorageHandler();
                }

                // If GetOrganisations returned null after a failure, FirstOrDefault on it throws
                // ArgumentNullException, which the catch logs.
                var result = GetOrganisations(accountID);

                // First means first by OrganisationName, because GetOrganisations sorts its
                // result; for example, with Beta and Acme stored, Acme is the one updated.
                var objOrgEntity = result.FirstOrDefault();

                if (objOrgEntity != null)
                {
                    // Only the fields assigned below change; every other property keeps the stored
                    // value, because the stored entity itself is the one being merged.
                    objOrgEntity.ETag = "*";
                    objOrgEntity.OrganisationName = organisation.OrganisationName;
                    objOrgEntity.Country = organisation.Country;
                    objOrgEntity.AddressLine1 = organisation.AddressLine1;
                    objOrgEntity.AddressLine2 = organisation.AddressLine2;
                    objOrgEntity.City = organisation.City;
                    objOrgEntity.State = organisation.State;
                    objOrgEntity.Zip = organisation.Zip;
                    objTableStorage.Merge("Organisations", objOrgEntity, true);
                }
           
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                System.IO.StringWriter writer = new System.IO.StringWriter();
                XmlSerializer ser = new XmlSerializer(organisation.GetType());
                ser.Serialize(writer, organisation);

                objErrorLog.LogError(ex, "LookupValuesManager : UpdateOrganisationbyAccountSetting", accountID, LogPriority.Critical.ToString(), ModuleType.Settings.ToString(), LogType.Error.ToString(), writer.ToString());
            }
        }

        /// <summary>
        /// Fetches the stored organisation and deletes it from the Organisations table.
        /// </summary>
        public void DeleteOrganisation(string accountID, string organisationID)
        {
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new StorageHandler.TableStorageHandler();
                }

                var storedOrganisation = GetOrganisationDetail(accountID, organisationID);
                objTableStorage.Delete("Organisations", storedOrganisation, true);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "LookupValuesManager : DeleteOrganisation", accountID, LogPriority.Critical.ToString(), ModuleType.Settings.ToString(), LogType.Error.ToString(),  organisationID);
            }
        }

        /// <summary>
        /// Returns the Industry table's rows ordered by Industry; accountID is not part of the
        /// query and is used only in the error log.
        /// </summary>
        public IEnumerable<IndustryEntity> GetIndustries(string accountID)
        {
            IEnumerable<IndustryEntity> objIndustryEntities = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new StorageHandler.TableStorageHandler();
                }

                CloudTable tblIndustry = objTableStorage.GetTableReference("Industry");
                tblIndustry.CreateIfNotExists();

                TableQuery<IndustryEntity> selectQuery = new TableQuery<IndustryEntity>().Where
                (
                         ""
                );

                // As in GetOrganisations, the sorted query runs only when the caller enumerates
                // it.
                objIndustryEntities = tblIndustry.ExecuteQuery(selectQuery).OrderBy(a => a.Industry);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "LookupValuesManager : GetIndustries", accountID, LogPriority.BestEffort.ToString(), ModuleType.Settings.ToString(), LogType.Error.ToString());
            }
            return objIndustryEntities;
        }

        /// <summary>
        /// Returns the Country table's rows ordered by Country; accountID is used only in the error
        /// log, not in the query.
        /// </summary>
        public IEnumerable<CountryEntity> GetCountries(string accountID)
        {
            IEnumerable<CountryEntity> objCountryEntities = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new StorageHandler.TableStorageHandler();
                }

                CloudTable tblCountry = objTableStorage.GetTableReference("Country");
                tblCountry.CreateIfNotExists();

                TableQuery<CountryEntity> selectQuery = new TableQuery<CountryEntity>().Where
                (
                         ""
                );

                objCountryEntities = tblCountry.ExecuteQuery(selectQuery).OrderBy(a => a.Country);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "LookupValuesManager : GetCountries", accountID, LogPriority.BestEffort.ToString(), ModuleType.Settings.ToString(), LogType.Error.ToString());
            }
            return objCountryEntities;
        }

        /// <summary>
        /// Returns every row of MasterCurrencies ordered by Currency, with no filter at all;
        /// accountID only labels the error log.
        /// </summary>
        public IEnumerable<MasterCurrenciesEntity> GetMasterCurrencies(string accountID)
        {
            IEnumerable<MasterCurrenciesEntity> objCurrenciesEntities = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new StorageHandler.TableStorageHandler();
                }

                CloudTable tblCurrencies = objTableStorage.GetTableReference("MasterCurrencies");
                tblCurrencies.CreateIfNotExists();

                TableQuery<MasterCurrenciesEntity> selectQuery = new TableQuery<MasterCurrenciesEntity>();

                objCurrenciesEntities = tblCurrencies.ExecuteQuery(selectQuery).OrderBy(a => a.Currency);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "LookupValuesManager : GetMasterCurrencies", accountID, LogPriority.BestEffort.ToString(), ModuleType.Settings.ToString(), LogType.Error.ToString());
            }
            return objCurrenciesEntities;
        }

        /// <summary>
        /// Finds a master currency by its Currency property and returns the first match, or null
        /// when there is no match or the lookup fails.
        /// </summary>
        public MasterCurrenciesEntity GetMasterCurrencyByName(string currency)
        {
            MasterCurrenciesEntity currenciesEntities = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new StorageHandler.TableStorageHandler();
                }

                CloudTable tblCurrencies = objTableStorage.GetTableReference("MasterCurrencies");
                tblCurrencies.CreateIfNotExists();

                // Currency is an ordinary property, not a key, so this filter is checked against
                // every row of the table.
                TableQuery<MasterCurrenciesEntity> selectQuery = new TableQuery<MasterCurrenciesEntity>().Where
                (
                         TableQuery.GenerateFilterCondition("Currency", QueryComparisons.Equal, currency)
                );

                var results = tblCurrencies.ExecuteQuery(selectQuery);

                if (results.Count() > 0)
                    currenciesEntities = results.First();
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // No account is known here, so the log gets an empty account and the searched
                // currency as its detail.
                objErrorLog.LogError(ex, "LookupValuesManager : GetMasterCurrencyByName", "", LogPriority.BestEffort.ToString(), ModuleType.Settings.ToString(), LogType.Error.ToString(), currency);
            }
            return currenciesEntities;
        }

        /// <summary>
        /// Returns the account's currencies with the base currency first and the rest in Currency
        /// order, or null if building the query failed.
        /// </summary>
        public IEnumerable<CurrenciesEntity> GetCurrencies(string accountID)
        {
            IEnumerable<CurrenciesEntity> objCurrenciesEntities = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new StorageHandler.TableStorageHandler();
                }

                CloudTable tblCurrencies = objTableStorage.GetTableReference("Currencies");
                tblCurrencies.CreateIfNotExists();

                TableQuery<CurrenciesEntity> selectQuery = new TableQuery<CurrenciesEntity>().Where
                (
                         TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID)
                );

                // BaseCurrency is held as a string (GetDefaultCurrency compares it to "Yes"), so
                // the descending sort puts "Yes" ahead of "No"; for example, EUR No, USD Yes and
                // GBP No come out as USD, EUR, GBP.
                objCurrenciesEntities = tblCurrencies.ExecuteQuery(selectQuery).OrderByDescending(a => a.BaseCurrency).ThenBy(a => a.Currency);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "LookupValuesManager : GetCurrencies", accountID, LogPriority.BestEffort.ToString(), ModuleType.Settings.ToString(), LogType.Error.ToString());
            }
            return objCurrenciesEntities;
        }

        /// <summary>
        /// Returns the account's currency whose BaseCurrency is exactly "Yes", or null when none is
        /// flagged or the query fails.
        /// </summary>
        public CurrenciesEntity GetDefaultCurrency(string accountID)
        {
            CurrenciesEntity currenciesEntities = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new StorageHandler.TableStorageHandler();
                }

                CloudTable tblAccountSetting = objTableStorage.GetTableReference("Currencies");
                tblAccountSetting.CreateIfNotExists();

                // Both conditions go to the service, so only flagged rows of this account come
                // back.
                TableQuery<CurrenciesEntity> selectQuery = new TableQuery<CurrenciesEntity>().Where
                (
                    TableQuery.CombineFilters
                    (
                         TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID), TableOperators.And, TableQuery.GenerateFilterCondition("BaseCurrency", QueryComparisons.Equal, "Yes")
                    )
                );

                var results = tblAccountSetting.ExecuteQuery(selectQuery);

                // Should several rows be flagged, First takes the earliest one the service
                // returns, which within a single partition is the row with the lowest RowKey.
                if (results.Count() > 0)
                    currenciesEntities = results.First();
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "LookupValuesManager : GetDefaultCurrency", accountID, LogPriority.BestEffort.ToString(), ModuleType.Settings.ToString(), LogType.Error.ToString());
            }
            return currenciesEntities;
        }
    }
}
