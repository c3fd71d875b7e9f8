/*
 * Fills share-notification text with contract details, derives base-currency values for contracts
 * and their financial custom fields, computes renewal dates from a term string, and creates and
 * reads two-way relationship rows in the "RelatedContracts" table. Both BaseCurrencyConversion
 * overloads read the tenant's base currency and the contract's currency from "Currencies" and
 * multiply by the contract currency's TranslationRate. Only the ContractsEntity overload writes
 * results back, through UpdateContract. objTableStorage and objErrorLog are shared instance
 * fields, each created on first use by whichever method needs it. Each public method catches every
 * exception, logs it, and returns its default or partly built result instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Table;
using Cyvivik.eContracts365.TableEntities;
using Microsoft.WindowsAzure;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.oAuthManager;
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.General;
using Cyvivik.eContracts365.UtilityManager;
using System.Data;
using System.Collections;
using LinqKit;

namespace Cyvivik.eContracts365.ContractManager
{
    public partial class ContractManager
    {
        /// <summary>
        /// Replaces placeholders in alertText with the passed values and with fields of the stored
        /// contract. string.Replace matches case-sensitively, and a null replacement value removes
        /// the placeholder. There is no try block, so a null alertText throws to the caller.
        /// </summary>
        private string GenerateNotificationDescriptionShare(string TenantID, string contractTitle, string sendBy, string Comment, string alertText, string contractID)
        {
            // When this lookup returns null, the four contract-based placeholders below stay in
            // the text unreplaced.
            var alertContractDetails = GetContractDetails(TenantID, "", contractID, "", "");

            alertText = alertText.Replace("{Collaboration Of}", "Contract Record");
            alertText = alertText.Replace("{Item Title}", contractTitle);
            alertText = alertText.Replace("{Shared By}", sendBy);
            alertText = alertText.Replace("{Comment}", Comment);
            if (alertContractDetails != null)
            {
                // A null or empty field value is shown as "[Not Available]" rather than leaving
                // the placeholder or inserting a blank.
                if (alertContractDetails.CompanyProfile != "" && alertContractDetails.CompanyProfile != null)
                    alertText = alertText.Replace("{Legal Entity}", alertContractDetails.CompanyProfile);
                else alertText = alertText.Replace("{Legal Entity}", "[Not Available]");

                if (alertContractDetails.BusinessArea != "" && alertContractDetails.BusinessArea != null)
                    alertText = alertText.Replace("{Business Area}", alertContractDetails.BusinessArea);
                else alertText = alertText.Replace("{Business Area}", "[Not Available]");

                // The stored cover-sheet blob URL goes into the online Office viewer's embed
                // address with "?wdStartOn=1" appended after it, so the link opens the document in
                // that viewer rather than downloading it.
                if (alertContractDetails.SummeryBlobURL != "" && alertContractDetails.SummeryBlobURL != null)
                    alertText = alertText.Replace("{Cover Sheet URL}", "https://view.officeapps.live.com/op/embed.aspx?src=" + alertContractDetails.SummeryBlobURL + "?wdStartOn=1");
                else alertText = alertText.Replace("{Cover Sheet URL}", "[Not Available]");

                if (alertContractDetails.Counterparty != "" && alertContractDetails.Counterparty != null)
                    alertText = alertText.Replace("{Counterparty Name}", alertContractDetails.Counterparty);
                else alertText = alertText.Replace("{Counterparty Name}", "[Not Available]");

            }

            // The leading ">" limits the match to link text that follows a tag's closing bracket,
            // so only that label is renamed and plain text elsewhere is untouched.
            alertText = alertText.Replace(">View Task Details", ">View Contract Record");

            return alertText;
        }

        /// <summary>
        /// Sets BaseContractValueCurrency and BaseContractValue on the passed entity in place and
        /// returns the same instance. If the tenant has no base currency row, or the contract's
        /// currency has no row, the entity comes back unchanged. For example, ContractValue 1000
        /// with TranslationRate 1.1 gives BaseContractValue 1100. The changes to ltContract itself
        /// are only returned; this method passes only customFieldsDetails to UpdateContract.
        /// </summary>
        public ContractsEntity BaseCurrencyConversion(string TenantID, ContractsEntity ltContract)
        {
            try
            {
                CurrenciesEntity companyBaseCurrency = null, contractCurrecncy = null;

                // The base currency is the first "Currencies" row whose BaseCurrency column equals
                // "Yes". Without one, no conversion happens at all.
                companyBaseCurrency = objUtilityManager.GetSingleEntity<CurrenciesEntity>(TenantID, "Currencies", "BaseCurrency", "Yes");
                if (companyBaseCurrency != null)
                {
                    // An empty currency or "0" is treated as the base currency, so the value is
                    // copied without a rate.
                    if (ltContract.ContractCurrency == companyBaseCurrency.Abbreviation || ltContract.ContractCurrency == "" || ltContract.ContractCurrency=="0")
                    {
                        ltContract.BaseContractValueCurrency = companyBaseCurrency.Abbreviation;
                        ltContract.BaseContractValue = ltContract.ContractValue;
                    }
                    else
                    {
                        contractCurrecncy = null;
                        // TranslationRate on the contract currency's row is applied as a
                        // multiplier from that currency into the base currency.
                        contractCurrecncy = objUtilityManager.GetSingleEntity<CurrenciesEntity>(TenantID, "Currencies", "Abbreviation", ltContract.ContractCurrency);
                        if (contractCurrecncy != null)
                        {
                            ltContract.BaseContractValueCurrency = companyBaseCurrency.Abbreviation;
                            ltContract.BaseContractValue = ltContract.ContractValue * contractCurrecncy.TranslationRate;

                            // Financial custom fields are processed only while feature row "19" is
                            // ON. In this overload they are converted with the rate into "CustomBase"
                            // fields. They are written back to storage by row key.
                            List<ContractTypeMetadata> lstTypeFields = new List<ContractTypeMetadata>();
                            IEnumerable<FeaturesEntity> lstFeature = objUtilityManager.GetEntitiesByAccountID<FeaturesEntity>(TenantID, "Features").OrderBy(f => f.FeatureName);
                            if (lstFeature.Count() > 0)
                            {
                                // Status must be exactly "ON"; the comparison is case-sensitive,
                                // so any other spelling leaves the custom fields untouched.
                                lstFeature = lstFeature.Where(Fet => Fet.RowKey == "19" && Fet.Status == "ON");
                                if (lstFeature.Count() > 0)
                                {
                                    // The custom-field values come from the stored contract looked
                                    // up by RowKey, not from ltContract. Any unsaved edits on the
                                    // passed entity do not feed the conversion.
                                    var customFieldsDetails = GetContractDetailsAll(TenantID, ltContract.RowKey);

                                    lstTypeFields = objUtilityManager.GetContractTypeMetadataByType(TenantID, ltContract.ContractType).Where(T => T.CustomFieldsGroupName == "FinancialCustomFields").ToList();
                                    if (lstTypeFields.Count() > 0)
                                    {
                                        foreach ( ContractTypeMetadata typeCstFeild in lstTypeFields)
                                        {
                                            // For each financial field, an existing "CustomBase"
                                            // twin is overwritten; otherwise a twin is added if
                                            // the source field exists. Fields with neither are
                                            // skipped. Example: source "Fee" stored as the string
                                            // "250" with rate 0.8 gives CustomBaseFee 200.0. When
                                            // a twin exists, the source field must also exist, or
                                            // the indexer throws and the catch logs it before
                                            // anything is saved.
                                            if (customFieldsDetails.ContainsKey("CustomBase" + typeCstFeild.FieldName))
                                            {
                                                // Double-typed fields use DoubleValue, where null
                                                // converts to 0. Other types are parsed from
                                                // StringValue with the current culture: null gives
                                                // 0, and non-numeric text throws FormatException
                                                // into the catch.
                                                if (customFieldsDetails[typeCstFeild.FieldName].PropertyType == EdmType.Double)
                                                {
                                                    customFieldsDetails["CustomBase" + typeCstFeild.FieldName].DoubleValue = Convert.ToDouble(Convert.ToDouble(customFieldsDetails[typeCstFeild.FieldName].DoubleValue) * contractCurrecncy.TranslationRate);
                                                }
                                                else
                                                {
                                                    customFieldsDetails["CustomBase" + typeCstFeild.FieldName].DoubleValue = Convert.ToDouble(Convert.ToDouble(customFieldsDetails[typeCstFeild.FieldName].StringValue) * contractCurrecncy.TranslationRate);
                                                }
                                            }
                                            else if (customFieldsDetails.ContainsKey(typeCstFeild.FieldName))
                                            {
                                                if (customFieldsDetails[typeCstFeild.FieldName].PropertyType == EdmType.Double)
                                                {
                                                    customFieldsDetails.Add("CustomBase" + typeCstFeild.FieldName, Convert.ToDouble(Convert.ToDouble(customFieldsDetails[typeCstFeild.FieldName].DoubleValue) * contractCurrecncy.TranslationRate));
                                                }
                                                else
                                                {
                                                    customFieldsDetails.Add("CustomBase" + typeCstFeild.FieldName, Convert.ToDouble(Convert.ToDouble(customFieldsDetails[typeCstFeild.FieldName].StringValue) * contractCurrecncy.TranslationRate));
                                                }
                                            }
                                        }
                                        // Runs once, after all fields are processed, and only when
                                        // the contract type has at least one financial field. It
                                        // writes the whole modified property set back under the
                                        // contract's RowKey.
                                        UpdateContract(TenantID, ltContract.RowKey, customFieldsDetails, true);
                                    }
                                }
                            }
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                // The logger is created on first use and kept in the shared field. After logging,
                // the entity is returned with whatever changes were applied before the failure.
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "ContractManager : BaseCurrencyConversion", TenantID, Convert.ToString(LogPriority.MEDIUM), Convert.ToString(ModuleType.CONTRACT), Convert.ToString(LogType.SYSTEMERROR));
            }
            return ltContract;
        }

        /// <summary>
        /// Works on a property bag and changes only the returned object; nothing is written to
        /// storage here. The feature check runs first, so lstTypeFields stays empty unless feature
        /// row "19" is ON. The base-currency branch copies values at a rate of 1, and the
        /// foreign-currency branch multiplies by TranslationRate.
        /// </summary>
        public IContractsEntity BaseCurrencyConversion(string TenantID, IContractsEntity iContractEntity)
        {
            try
            {
                List<ContractTypeMetadata> lstTypeFields = new List<ContractTypeMetadata>();
                IEnumerable<FeaturesEntity> lstFeature = objUtilityManager.GetEntitiesByAccountID<FeaturesEntity>(TenantID, "Features").OrderBy(f => f.FeatureName);
                if (lstFeature.Count() > 0)
                {
                    lstFeature = lstFeature.Where(Fet => Fet.RowKey == "19" && Fet.Status == "ON");
                    if (lstFeature.Count() > 0)
                    {
                        // Reads ContractType straight from the bag, so the entity is expected to
                        // carry that key whenever the feature is on.
                        lstTypeFields = objUtilityManager.GetContractTypeMetadataByType(TenantID, iContractEntity["ContractType"].StringValue).Where(T => T.CustomFieldsGroupName == "FinancialCustomFields").ToList();
                    }
                }
                // Does nothing when there is neither a ContractValue nor any financial custom
                // field to convert.
                if (iContractEntity.ContainsKey("ContractValue") || lstTypeFields.Count()>0)
                {
                    CurrenciesEntity companyBaseCurrency = null, contractCurrecncy = null;

                    companyBaseCurrency = objUtilityManager.GetSingleEntity<CurrenciesEntity>(TenantID, "Currencies", "BaseCurrency", "Yes");
                    if (companyBaseCurrency != null && iContractEntity.ContainsKey("ContractCurrency"))
                    {
                        // Same rule as the other overload: the base abbreviation, an empty string
                        // or "0" all mean no conversion.
                        if (iContractEntity["ContractCurrency"].StringValue == companyBaseCurrency.Abbreviation || iContractEntity["ContractCurrency"].StringValue == "" || iContractEntity["ContractCurrency"].StringValue == "0")
                        {
                            // The key is known to exist here because of the check above, so this
                            // normalizes "" or "0" to the base abbreviation. That leaves
                            // ContractCurrency and BaseContractValueCurrency equal.
                            if (iContractEntity.ContainsKey("ContractCurrency")) iContractEntity["ContractCurrency"].StringValue = companyBaseCurrency.Abbreviation; else iContractEntity.Add("ContractCurrency", companyBaseCurrency.Abbreviation);
                            if (iContractEntity.ContainsKey("BaseContractValueCurrency")) iContractEntity["BaseContractValueCurrency"].StringValue = companyBaseCurrency.Abbreviation; else iContractEntity.Add("BaseContractValueCurrency", companyBaseCurrency.Abbreviation);
                            if (iContractEntity.ContainsKey("ContractValue"))
                            {
                                // Each property is updated in place when it exists and added when
                                // it doesn't, so the method works on partial bags as well as full
                                // ones.
                                if (iContractEntity.ContainsKey("BaseContractValue")) iContractEntity["BaseContractValue"].DoubleValue = Convert.ToDouble(iContractEntity["ContractValue"].DoubleValue); else iContractEntity.Add("BaseContractValue", Convert.ToDouble(iContractEntity["ContractValue"].DoubleValue));
                            }

                            // Same twin rules as the conversion loop below, but values are copied
                            // unscaled because the contract is already in the base currency.
                            foreach (ContractTypeMetadata typeCstFeild in lstTypeFields)
                            {
                                if (iContractEntity.ContainsKey("CustomBase" + typeCstFeild.FieldName))
                                {
                                    if (iContractEntity[typeCstFeild.FieldName].PropertyType == EdmType.Double)
                                    {
                                        iContractEntity["CustomBase" + typeCstFeild.FieldName].DoubleValue = Convert.ToDouble(iContractEntity[typeCstFeild.FieldName].DoubleValue);
                                    }
                                    else
                                    {
                                        iContractEntity["CustomBase" + typeCstFeild.FieldName].DoubleValue = Convert.ToDouble(iContractEntity[typeCstFeild.FieldName].StringValue);
                                    }
                                }
                                else if (iContractEntity.ContainsKey(typeCstFeild.FieldName))
                                {
                                    if (iContractEntity[typeCstFeild.FieldName].PropertyType == EdmType.Double)
                                    {
                                        iContractEntity.Add("CustomBase" + typeCstFeild.FieldName, Convert.ToDouble(iContractEntity[typeCstFeild.FieldName].DoubleValue));
                                    }
                                    else
                                    {
                                        iContractEntity.Add("CustomBase" + typeCstFeild.FieldName, Convert.ToDouble(iContractEntity[typeCstFeild.FieldName].StringValue));
                                    }
                                }
                            }
                        }
                        else
                        {
                            contractCurrecncy = null;
                            // If the contract's currency has no "Currencies" row, nothing is
                            // changed: ContractCurrency stays as given and no base fields are
                            // written.
                            contractCurrecncy = objUtilityManager.GetSingleEntity<CurrenciesEntity>(TenantID, "Currencies", "Abbreviation", iContractEntity["ContractCurrency"].StringValue);
                            if (contractCurrecncy != null)
                            {
                                // Unlike the base branch, ContractCurrency keeps the foreign
                                // abbreviation; only the base currency field records the base
                                // abbreviation.
                                if (iContractEntity.ContainsKey("BaseContractValueCurrency")) iContractEntity["BaseContractValueCurrency"].StringValue = companyBaseCurrency.Abbreviation; else iContractEntity.Add("BaseContractValueCurrency", companyBaseCurrency.Abbreviation);
                                if (iContractEntity.ContainsKey("ContractValue"))
                                {
                                    if (iContractEntity.ContainsKey("BaseContractValue")) iContractEntity["BaseContractValue"].DoubleValue = Convert.ToDouble(iContractEntity["ContractValue"].DoubleValue * contractCurrecncy.TranslationRate); else iContractEntity.Add("BaseContractValue", Convert.ToDouble(iContractEntity["ContractValue"].DoubleValue * contractCurrecncy.TranslationRate));
                                }

                                // Financial custom fields follow the same per-field rules as the
                                // ContractsEntity overload, including the parsing of string-typed
                                // values.
                                foreach (ContractTypeMetadata typeCstFeild in lstTypeFields)
                                {
                                    if (iContractEntity.ContainsKey("CustomBase" + typeCstFeild.FieldName))
                                    {
                                        if (iContractEntity[typeCstFeild.FieldName].PropertyType == EdmType.Double)
                                        {
                                            iContractEntity["CustomBase" + typeCstFeild.FieldName].DoubleValue = Convert.ToDouble(Convert.ToDouble(iContractEntity[typeCstFeild.FieldName].DoubleValue) * contractCurrecncy.TranslationRate);
                                        }
                                        else
                                        {
                                            iContractEntity["CustomBase" + typeCstFeild.FieldName].DoubleValue = Convert.ToDouble(Convert.ToDouble(iContractEntity[typeCstFeild.FieldName].StringValue) * contractCurrecncy.TranslationRate);
                                        }
                                    }
                                    else if (iContractEntity.ContainsKey(typeCstFeild.FieldName))
                                    {
                                        if (iContractEntity[typeCstFeild.FieldName].PropertyType == EdmType.Double)
                                        {
                                            iContractEntity.Add("CustomBase" + typeCstFeild.FieldName, Convert.ToDouble(Convert.ToDouble(iContractEntity[typeCstFeild.FieldName].DoubleValue) * contractCurrecncy.TranslationRate));
                                        }
                                        else
                                        {
                                            iContractEntity.Add("CustomBase" + typeCstFeild.FieldName, Convert.ToDouble(Convert.ToDouble(iContractEntity[typeCstFeild.FieldName].StringValue) * contractCurrecncy.TranslationRate));
                                        }
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // Reached when the bag has no ContractCurrency key. Both currency
                        // properties are set to the base abbreviation, and no BaseContractValue or
                        // CustomBase fields are derived.
                        if (iContractEntity.ContainsKey("ContractCurrency")) iContractEntity["ContractCurrency"].StringValue = companyBaseCurrency.Abbreviation; else iContractEntity.Add("ContractCurrency", companyBaseCurrency.Abbreviation);
                        if (iContractEntity.ContainsKey("BaseContractValueCurrency")) iContractEntity["BaseContractValueCurrency"].StringValue = companyBaseCurrency.Abbreviation; else iContractEntity.Add("BaseContractValueCurrency", companyBaseCurrency.Abbreviation);

                    }
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "ContractManager : BaseCurrencyConversion", TenantID, Convert.ToString(LogPriority.MEDIUM), Convert.ToString(ModuleType.CONTRACT), Convert.ToString(LogType.SYSTEMERROR));
            }
            return iContractEntity;
        }

        /// <summary>
        /// StandardRenewalTerm is "count;unit", with unit matched case-sensitively against "Years",
        /// "Months" or "Days". For example, "2;Months" on 31 Jan gives 31 Mar, and "1;Months" on 31
        /// Jan clamps to the last day of February. An unrecognized unit returns the default
        /// DateTime (DateTime.MinValue), not oldRenewalDate. A missing ';', a non-numeric count or
        /// a null term throws, and the catch returns oldRenewalDate instead.
        /// </summary>
        public DateTime GetNewRenewalDate(DateTime oldRenewalDate, string StandardRenewalTerm)
        {
            DateTime newRenewalDate = new DateTime();
            try
            {
                string intCount = StandardRenewalTerm.Split(';')[0];
                string strCount = StandardRenewalTerm.Split(';')[1];
                if (strCount == "Years")
                {
                    newRenewalDate = oldRenewalDate.AddYears(Convert.ToInt32(intCount));
                }
                if (strCount == "Months")
                {
                    newRenewalDate = oldRenewalDate.AddMonths(Convert.ToInt32(intCount));
                }
                if (strCount == "Days")
                {
                    newRenewalDate = oldRenewalDate.AddDays(Convert.ToInt32(intCount));
                }
            }
            catch (Exception ex)
            {
                newRenewalDate = oldRenewalDate;
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "ContractManager : GetNewRenewalDate", "", Convert.ToString(LogPriority.MEDIUM), Convert.ToString(ModuleType.CONTRACT), Convert.ToString(LogType.SYSTEMERROR), oldRenewalDate.ToShortDateString(), StandardRenewalTerm);
            }
            return newRenewalDate;
        }

        /// <summary>
        /// Writes two mirrored rows to "RelatedContracts" in the tenant's partition, each with
        /// RelatedRowKey pointing to the other row's RowKey, so either side can find its partner.
        /// The same entity instance is reused for both inserts, so afterwards the caller's object
        /// holds the second row's values. If the second insert fails, the first row stays stored
        /// and the method returns false.
        /// </summary>
        public Boolean CreateRelatedContracts(string tenantID, RelatedContractsEntity relatedContractsEntity, string ChildRelationshipType)
        {
            Boolean retVal = false;
            try
            {
                string strParentRelationship = relatedContractsEntity.RelationshipType;
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                // Both keys are generated before either insert so each row can hold the other's
                // key from the start.
                string strParentRowKey = objTableStorage.GenerateRowKey();
                string strChildRowKey = objTableStorage.GenerateRowKey();
                // The related ID and title are saved here because the first row keeps them, and
                // the mirror row below moves them into its own ContractID and ContractTitle.
                string strParent = relatedContractsEntity.RelatedContractID;
                string strChild = relatedContractsEntity.RelatedContractTitle;

                relatedContractsEntity.PartitionKey = tenantID;
                relatedContractsEntity.RowKey = strParentRowKey;
                relatedContractsEntity.RelatedRowKey = strChildRowKey;
                // The first row is stored as passed in, with the caller's RelationshipType and
                // only the keys and partition set here.
                objTableStorage.InsertItem("RelatedContracts", relatedContractsEntity, true);

                // The mirror row swaps the contract and related-contract IDs and titles. It takes
                // ChildRelationshipType as its own type and records the first row's type as
                // RelatedRelationshipType.
                relatedContractsEntity.RowKey = strChildRowKey;
                relatedContractsEntity.RelatedRowKey = strParentRowKey;
                relatedContractsEntity.RelatedContractID = relatedContractsEntity.ContractID;
                relatedContractsEntity.RelatedContractTitle = relatedContractsEntity.ContractTitle;
                relatedContractsEntity.ContractID = strParent;
                relatedContractsEntity.RelatedStatus = relatedContractsEntity.RelatedStatus;
                relatedContractsEntity.ContractTitle = strChild;
                relatedContractsEntity.RelationshipType = ChildRelationshipType;
                relatedContractsEntity.RelatedRelationshipType = strParentRelationship;

                objTableStorage.InsertItem("RelatedContracts", relatedContractsEntity, true);

                // True is returned only after both inserts have completed without throwing.
                retVal = true;
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "ContractManager : CreateRelatedContracts", tenantID, Convert.ToString(LogPriority.HIGH), Convert.ToString(ModuleType.CONTRACT), Convert.ToString(LogType.SYSTEMERROR));
            }

            return retVal;
        }

        /// <summary>
        /// Returns the relationship rows whose ContractID matches, newest first by Timestamp, or
        /// null if an exception was caught. When userID is given, each row's Permission is also
        /// filled in for the related contract.
        /// </summary>
        public IEnumerable<RelatedContractsEntity> GetRelatedContracts(string tenantID, string contractID, string userID)
        {
            IEnumerable<RelatedContractsEntity> relatedContractsEntityList = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                CloudTable table = objTableStorage.GetTableReference("RelatedContracts");
                // Creating the table if it is missing lets the query return an empty result on a
                // fresh tenant instead of failing.
                table.CreateIfNotExists();
                var query = new TableQuery<RelatedContractsEntity>().Where(TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, tenantID), "and", TableQuery.GenerateFilterCondition("ContractID", QueryComparisons.Equal, contractID)));
                // The query is lazy and runs again on each enumeration. With an empty userID the
                // caller's enumeration makes the storage call, outside this try block.
                relatedContractsEntityList = table.ExecuteQuery(query).OrderByDescending(a => a.Timestamp);

                // Permission is resolved by loading the tenant's contracts, keeping those whose
                // RowKey is one of the related IDs, and filtering them through
                // GetContractsByPermissionForRelationship.
                if (!string.IsNullOrEmpty(userID) && relatedContractsEntityList.Count() > 0)
                {
                    string[] relContIDArr = relatedContractsEntityList.Select(c => c.RelatedContractID).Distinct().ToArray();

                    var contracts = GetContracts(tenantID);
                    contracts = contracts.Where(c => relContIDArr.Contains(c.RowKey));
                    contracts = GetContractsByPermissionForRelationship(tenantID, userID, contracts);

                    // The rows are materialized first so the Permission values set below stay on
                    // the returned objects. Re-enumerating the lazy query would produce fresh
                    // entities without them.
                    List<RelatedContractsEntity> entityList = relatedContractsEntityList.ToList();
                    entityList.ForEach(d =>
                    {
                        var contract = contracts.FirstOrDefault(s => s.RowKey == d.RelatedContractID);
                        // A related contract in the recycle bin reports "InRecycleBin" whatever
                        // its permission. One missing from the filtered list, because it was not
                        // found or not permitted, gets an empty string.
                        d.Permission = contract != null ? (contract.InRecycleBin == "Yes" ? "InRecycleBin" : contract.Permission) : "";
                    });

                    relatedContractsEntityList = entityList;
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "ContractManager : GetRelatedContracts", tenantID, Convert.ToString(LogPriority.MEDIUM), Convert.ToString(ModuleType.CONTRACT), Convert.ToString(LogType.SYSTEMERROR), contractID, userID);
            }
            return relatedContractsEntityList;
        }

        /// <summary>
        /// Returns the tenant's contracts whose RelatedRequestID is set and contains requestID,
        /// newest first. The match is a substring test done after the download, so requestID "12"
        /// also matches a stored "123". The result is lazy and is evaluated when the caller
        /// enumerates it, outside this try.
        /// </summary>
        public IEnumerable<ContractsEntity> GetRelatedContractsFromRequest(string tenantID, string requestID)
        {
            IEnumerable<ContractsEntity> contractEntityList = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                CloudTable table = objTableStorage.GetTableReference("Contracts");
                table.CreateIfNotExists();

                string accDefQueryCondition1 = TableQuery.GenerateFilterCondition("RelatedRequestID", QueryComparisons.NotEqual, null);
                string accDefQueryCondition2 = TableQuery.GenerateFilterCondition("RelatedRequestID", QueryComparisons.NotEqual, "");
                // Only the partition and the non-empty conditions are sent to the service; the
                // Contains test cannot be expressed as a table filter, so it runs in memory on the
                // returned rows.
                string accDefQueryFiter1 = TableQuery.CombineFilters(accDefQueryCondition1, TableOperators.And, accDefQueryCondition2);
                string accDefQueryFiter2 = TableQuery.CombineFilters(accDefQueryFiter1, TableOperators.And, TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, tenantID));
                var queryContract = new TableQuery<ContractsEntity>().Where(accDefQueryFiter2);

                contractEntityList = (from a in table.ExecuteQuery(queryContract)
                                      where (a.RelatedRequestID.Contains(requestID))
                                      orderby a.Timestamp descending
                                      select a);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "ContractManager : GetRelatedContractsFromRequest", tenantID, Convert.ToString(LogPriority.MEDIUM), Convert.ToString(ModuleType.CONTRACT), Convert.ToString(LogType.SYSTEMERROR), requestID);
            }
            return contractEntityList;
        }

        /// <summary>
        /// relatedContractID is matched against the relationship row's RowKey, not its
        /// RelatedContractID column. Returns that single row, or null when none matches or an
        /// exception was caught.
        /// </summary>
        public RelatedContractsEntity GetRelatedContractDetail(string tenantID, string relatedContractID)
        {
            RelatedContractsEntity retVal = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                CloudTable table = objTableStorage.GetTableReference("RelatedContracts");
                table.CreateIfNotExists();
                var query = new TableQuery<RelatedContractsEntity>().Where(TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, tenantID), "and", TableQuery.GenerateFilterCondition("RowKey", QueryComparisons.Equal, relatedContractID)));
                // FirstOrDefault forces the query to run inside the try block, unlike the lazy
                // results returned by the list methods above.
                retVal = table.ExecuteQuery(query).FirstOrDefault();
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "ContractManager : GetRelatedContractDetail", tenantID, Convert.ToString(LogPriority.MEDIUM), Convert.ToString(ModuleType.CONTRACT), Convert.ToString(LogType.SYSTEMERROR), relatedContractID);
            }
            return retVal;
        }


    }
}
