/*
 * Decides whether a contract fits any of a set of label rules, and reads and writes custom lookups
 * and top-level business areas in Azure Table storage. GetLabelFit normalises the contract's
 * counterparty names and their types, then checks each rule's XML conditions against the
 * contract's properties, in either all-conditions or any-condition mode, and stops at the first
 * rule that fits. The custom lookup methods work on the "CustomLookups" table inside the partition
 * keyed by the account ID, and DeleteCustomLookupValue finds its target through
 * GetCustomLookupValueDetails. The business area methods query rows of "BusinessAreas" whose
 * ParentBusinessAreaID is "0", and one of them strips a template name from each such area's
 * ';'-separated template list. Every method catches its own exceptions, logs them through the
 * shared objErrorLog field created on first use, and then returns what it had so far.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Cyvivik.eContracts365.TableEntities;
using System.Xml.Serialization;
using System.Xml;
using Cyvivik.eContracts365.StorageHandler;
using Microsoft.WindowsAzure.Storage.Table;
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.ContractManager;
using Cyvivik.eContracts365.CounterpartyManager;
using Microsoft.WindowsAzure.Storage.Blob;
using Microsoft.WindowsAzure.Storage;

namespace Cyvivik.eContracts365.General
{
    public partial class LookupValuesManager
    {
        /// <summary>
        /// Returns true when at least one rule in labelRulesEntity fits the contract. It returns
        /// false when none fits, when labelRulesEntity is null, or when any step throws; in that
        /// last case the exception is logged first. Counterparty types come from counterpartylt
        /// when it is given, and otherwise from a lookup by name for accountID.
        /// </summary>
        public bool GetLabelFit(string accountID, IContractsEntity icontracts, IEnumerable<LabelRulesEntity> labelRulesEntity, IEnumerable<CounterpartyEntity> counterpartylt)
        {
            bool labelFits = false;
            try
            {
                ContractManager.ContractManager objContractManager = new ContractManager.ContractManager();
                if (labelRulesEntity != null)
                {
                    // copy a new entity object
                    OperationContext oc = new OperationContext();
                    // Builds a separate ContractsEntity by writing the caller's properties out and
                    // reading them back. The keys, timestamp and ETag are then copied by hand,
                    // because ReadEntity carries only properties. The counterparty names are read
                    // from this copy.
                    ContractsEntity cEntity = new ContractsEntity();
                    cEntity.ReadEntity(icontracts.WriteEntity(oc), oc);
                    cEntity.RowKey = icontracts.RowKey;
                    cEntity.PartitionKey = icontracts.PartitionKey;
                    cEntity.Timestamp = icontracts.Timestamp;
                    cEntity.ETag = icontracts.ETag;
                    CounterpartyEntity objCounterEntity = null;

                    // These are values of a condition's sixth child (its control kind). For them
                    // an "Equal To" string test becomes a substring test on the stored value, so
                    // one selected item can match a field that holds several values.
                    string[] multipleUser = new string[] { "User", "Lookup (Multi Select)", "Multi- Choice (Dropdown)", "Multi- Choice (Browse)" };

                    // Stays empty when the contract has no counterparty. A CounterpartyType
                    // condition then compares against an empty joined value.
                    string[] counterpartyType = new string[0];

                    // Example: " A ; a;;B " splits to " A ", " a", "" and "B ", and ends as "a"
                    // and "b". Blank entries are dropped, and entries that differ only in case or
                    // spaces collapse to one.
                    string[] counterparty = cEntity.Counterparty != null ? cEntity.Counterparty.Split(';') : new string[0];
                    // remove additional spaces and lower case strings if any in counterparty
                    counterparty = counterparty.Where(n => n.Trim() != "").Select(n => n.Trim().ToLower()).Distinct().ToArray();

                    if (!string.IsNullOrEmpty(cEntity.Counterparty))
                    {
                        // fetch counterparty type if required, by picking data from above fetched counterpary details
                        CounterpartyManager.CounterpartyManager objCounterpartyManager = new CounterpartyManager.CounterpartyManager();
                        string strCounterType = "";
                        foreach (string cp in counterparty)
                        {
                            // Uses the list passed in when there is one, and calls the storage
                            // lookup per name only when counterpartylt is null. The name compare
                            // here ignores case, because the name was already lower-cased.
                            objCounterEntity = counterpartylt == null ? objCounterpartyManager.GetCounterpartyDetailByName(accountID, cp): counterpartylt.FirstOrDefault(x => string.Equals(x.CounterpartyName, cp, StringComparison.OrdinalIgnoreCase));
                            // A name with no matching counterparty adds nothing, so the type list
                            // can be shorter than the name list.
                            if (objCounterEntity != null)
                                strCounterType += objCounterEntity.CounterpartyType + ";";
                        }
                        // Example: types "Vendor" and "vendor " build "Vendor;vendor ;", which
                        // splits, trims and de-duplicates to the single entry "vendor". A type
                        // that itself holds ';' becomes several entries.
                        counterpartyType = strCounterType.Split(';');
                        // remove additional spaces and lower case strings if any in counterparty type
                        counterpartyType = counterpartyType.Where(n => n.Trim() != "").Select(n => n.Trim().ToLower()).Distinct().ToArray();
                    }
                    // When checkcondition is true the rule is in any-condition mode: the first
                    // passing condition sets match and ends the condition loop. When it is false
                    // the rule is in all-conditions mode: passing conditions set match and go on,
                    // and the first failing one clears match and ends the loop.
                    bool checkcondition, match;
                    foreach (LabelRulesEntity lrentity in labelRulesEntity)
                    {
                        checkcondition = true;
                        // match starts false for each rule. A rule with no conditions, with empty
                        // ConditionInXML, or in OR mode where nothing matched, therefore never
                        // sets labelFits.
                        match = false;
                        // Only this exact operator text selects all-conditions mode. Any other
                        // value, including null, gives any-condition mode.
                        if (lrentity.Operator == "Only when all conditions are met")
                            checkcondition = false;
                        XmlDocument doc = new XmlDocument();

                        // Example in all-conditions mode with two conditions: the first passes and
                        // sets match to true. The second fails, clears match and breaks, so the
                        // rule does not fit.
                        if (!string.IsNullOrEmpty(lrentity.ConditionInXML))
                        {
                            doc.LoadXml(lrentity.ConditionInXML);
                            // Each WorkflowCondition anywhere in the document is read by position.
                            // Child 1 is the field name, 2 the field type, 3 the comparison, 4 the
                            // value to compare with and 5 the control kind; child 0 is read but
                            // not used. If a child up to index 3 is missing, or the XML does not
                            // parse, the exception ends the whole method with false.
                            XmlNodeList nodeList = doc.SelectNodes("//WorkflowCondition");
                            foreach (XmlNode wc in nodeList)
                            {
                                string strwhen = wc.ChildNodes.Item(0).InnerText;
                                string FieldInternalName = wc.ChildNodes.Item(1).InnerText;
                                string FieldType = wc.ChildNodes.Item(2).InnerText;
                                string IsCompareTo = wc.ChildNodes.Item(3).InnerText;
                                // A missing sixth child and a "-" both mean no control kind. An
                                // Equal To test then falls through to the field-specific or exact
                                // comparisons.
                                string And = wc.ChildNodes.Item(5) != null ? wc.ChildNodes.Item(5).InnerText : "";
                                if (And == "-")
                                    And = "";
                                string IsSelected = "";
                                // When the fifth child is missing, the condition is compared
                                // against an empty string.
                                if (wc.ChildNodes.Item(4) != null)
                                    IsSelected = wc.ChildNodes.Item(4).InnerText;

                                // Looks up the property by the rule's field name on the original
                                // contract, not on the copy. When no property has that name,
                                // FirstOrDefault returns a default pair whose Value is null, and
                                // the field value is then treated as null.
                                var FieldProperty = icontracts.FirstOrDefault(xy => xy.Key == FieldInternalName).Value;
                                // PropertyAsObject gives the stored value boxed, whatever its
                                // table type. The branches below turn it into text with
                                // Convert.ToString before comparing.
                                var FieldInternalvalue = FieldProperty != null ? FieldProperty.PropertyAsObject : null;
                                double numValue = 0;
                                DateTime startDate, endDate;
                                // A property that is missing or holds null fails the condition. In
                                // all-conditions mode it ends the loop, and in any-condition mode
                                // it is skipped.
                                if (FieldInternalvalue != null)
                                {
                                    // A field type other than String, Number or Date matches none
                                    // of these branches. Such a condition leaves match as it was,
                                    // in either mode.
                                    if (FieldType == "String")
                                    {
                                        string cpValue = "";
                                        // The selected value is lower-cased here and the field
                                        // value a few steps below, so every string comparison in
                                        // this branch ignores case.
                                        IsSelected = IsSelected.ToLower();
                                        // For CounterpartyType the contract's own property is not
                                        // compared. The compared text is the normalised type list
                                        // joined with ';', for example "vendor;client".
                                        if (FieldInternalName == "CounterpartyType")
                                        {
                                            cpValue = string.Join(";", counterpartyType);
                                        }
                                        else
                                        {
                                            cpValue = Convert.ToString(FieldInternalvalue);
                                        }
                                        cpValue = cpValue.ToLower();
                                        // Equal To takes one of four forms, chosen in this order.
                                        // First a substring test for the multi-value control
                                        // kinds, then membership in the normalised counterparty
                                        // names, then membership in the normalised counterparty
                                        // types, and otherwise exact equality of the lower-cased
                                        // text.
                                        if (IsCompareTo == "Equal To")
                                        {
                                            if (multipleUser.Contains(And))
                                            {
                                                // Example: a value of "red;blue" with selected value
                                                // "blue" matches, because this tests for a substring
                                                // anywhere in the joined value.
                                                if (cpValue.Contains(IsSelected))
                                                {
                                                    // In any-condition mode one passing condition
                                                    // decides the rule, so the loop ends at once. The
                                                    // same pattern repeats in every branch below.
                                                    match = true;
                                                    if (checkcondition)
                                                        break;
                                                }
                                                else
                                                {
                                                    if (!checkcondition)
                                                    {
                                                        match = false;
                                                        break;
                                                    }
                                                }
                                            }
                                            else if (FieldInternalName == "Counterparty")
                                            {
                                                // The selected value must equal one whole trimmed,
                                                // lower-cased name. The selected value itself is not
                                                // trimmed, so surrounding spaces stop it from
                                                // matching.
                                                if (counterparty.Contains(IsSelected))
                                                {
                                                    match = true;
                                                    if (checkcondition)
                                                        break;
                                                }
                                                else
                                                {
                                                    if (!checkcondition)
                                                    {
                                                        match = false;
                                                        break;
                                                    }
                                                }
                                            }
                                            else if (FieldInternalName == "CounterpartyType")
                                            {
                                                // This is the same whole-entry test, made against
                                                // the de-duplicated type list built before the rule
                                                // loop.
                                                if (counterpartyType.Contains(IsSelected))
                                                {
                                                    match = true;
                                                    if (checkcondition)
                                                        break;
                                                }
                                                else
                                                {
                                                    if (!checkcondition)
                                                    {
                                                        match = false;
                                                        break;
                                                    }
                                                }
                                            }
                                            else if (cpValue == IsSelected)
                                            {
                                                // Example: stored "Active" and selected "ACTIVE"
                                                // both become "active" and match.
                                                match = true;
                                                if (checkcondition)
                                                    break;
                                            }
                                            else
                                            {
                                                if (!checkcondition)
                                                {
                                                    match = false;
                                                    break;
                                                }
                                            }
                                        }
                                        else if (IsCompareTo == "Contains" && Convert.ToString(cpValue).ToLower().Contains(IsSelected.ToLower()))
                                        {
                                            // This branch is for Contains. It is a substring test
                                            // on the lower-cased text, so an empty selected value
                                            // matches any value that is present.
                                            match = true;
                                            if (checkcondition)
                                                break;
                                        }
                                        else if (IsCompareTo == "Is Empty" && string.IsNullOrEmpty(cpValue))
                                        {
                                            // This branch is for Is Empty. A null property never
                                            // reaches it, so it passes only when the value
                                            // converts to empty text, or for a CounterpartyType
                                            // field when the contract has no types.
                                            match = true;
                                            if (checkcondition)
                                                break;
                                        }
                                        else
                                        {
                                            // This fails the condition for any other comparison
                                            // name, and for any comparison that did not hold.
                                            if (!checkcondition)
                                            {
                                                match = false;
                                                break;
                                            }
                                        }
                                    }
                                    else if (FieldType == "Number")
                                    {
                                        numValue = 0;
                                        // Only a value that parses as a number greater than zero
                                        // is compared. Zero, negative numbers and text that does
                                        // not parse fail the condition, whatever the comparison.
                                        if (double.TryParse(Convert.ToString(FieldInternalvalue), out numValue) && numValue > 0)
                                        {
                                            if (IsCompareTo == "Equal To" && numValue == Convert.ToDouble(IsSelected))
                                            {
                                                match = true;
                                                if (checkcondition)
                                                    break;
                                            }
                                            else if (IsCompareTo == "Greater Than" && numValue > Convert.ToDouble(IsSelected))
                                            {
                                                match = true;
                                                if (checkcondition)
                                                    break;
                                            }
                                            else if (IsCompareTo == "Greater Than or Equal To" && numValue >= Convert.ToDouble(IsSelected))
                                            {
                                                match = true;
                                                if (checkcondition)
                                                    break;
                                            }
                                            else if (IsCompareTo == "Less Than" && numValue < Convert.ToDouble(IsSelected))
                                            {
                                                match = true;
                                                if (checkcondition)
                                                    break;
                                            }
                                            else if (IsCompareTo == "Less Than or Equal To" && numValue <= Convert.ToDouble(IsSelected))
                                            {
                                                match = true;
                                                if (checkcondition)
                                                    break;
                                            }
                                            else
                                            {
                                                if (!checkcondition)
                                                {
                                                    match = false;
                                                    break;
                                                }
                                            }
                                        }
                                        else
                                        {
                                            if (!checkcondition)
                                            {
                                                match = false;
                                                break;
                                            }
                                        }
                                    }
                                    else if (FieldType == "Date")
                                    {
                                        // The single & runs both parses even when the first one
                                        // fails. The condition fails unless both the stored value
                                        // and the selected value parse as dates.
                                        bool Isdate = DateTime.TryParse(Convert.ToString(FieldInternalvalue), out startDate) & DateTime.TryParse(Convert.ToString(IsSelected), out endDate);

                                        if (Isdate)
                                        {
                                            // Only the day part is compared, so a stored value at
                                            // 14:30 and a selected value at midnight of the same
                                            // day count as equal.
                                            if (IsCompareTo == "Equal To" && startDate.Date == endDate.Date)
                                            {
                                                match = true;
                                                if (checkcondition)
                                                    break;
                                            }
                                            else if (IsCompareTo == "Greater Than" && startDate.Date > endDate.Date)
                                            {
                                                match = true;
                                                if (checkcondition)
                                                    break;
                                            }
                                            else if (IsCompareTo == "Greater Than or Equal To" && startDate.Date >= endDate.Date)
                                            {
                                                match = true;
                                                if (checkcondition)
                                                    break;
                                            }
                                            else if (IsCompareTo == "Less Than" && startDate.Date < endDate.Date)
                                            {
                                                match = true;
                                                if (checkcondition)
                                                    break;
                                            }
                                            else if (IsCompareTo == "Less Than or Equal To" && startDate.Date <= endDate.Date)
                                            {
                                                match = true;
                                                if (checkcondition)
                                                    break;
                                            }
                                            else
                                            {
                                                if (!checkcondition)
                                                {
                                                    match = false;
                                                    break;
                                                }
                                            }
                                        }
                                        else
                                        {
                                            if (!checkcondition)
                                            {
                                                match = false;
                                                break;
                                            }
                                        }
                                    }

                                }
                                else
                                {
                                    if (!checkcondition)
                                    {
                                        match = false;
                                        break;
                                    }
                                }
                            }
                            // The first rule whose conditions fit ends the rule loop, and later
                            // rules are not checked.
                            if (match)
                            {
                                labelFits = true;
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {

                // objErrorLog is a field shared with the rest of the class and is created on first
                // use, as in every catch in this file.
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "LookupValuesManager : GetLabelFit",
                    accountID,
                    ErrorLogManager.LogPriority.Low.ToString(),
                    ErrorLogManager.ModuleType.Lookup.ToString(),
                    ErrorLogManager.LogType.ExceptionLog.ToString(),
                    new string[0]);
            }
            // After an exception this is still false, because setting it to true ends both loops
            // and nothing runs after that.
            return labelFits;
        }

        /// <summary>
        /// Insert custom lookup detail in Azure Table
        /// </summary>
        /// <param name="accountID"></param>
        /// <param name="customLookupEntity"></param>
        public void CreateCustomLookup(string accountID, CustomLookUpEntity customLookupEntity)
        {
            try
            {
                // objTableStorage is a shared field of the class. It is created on first use by
                // every method here except GetBusinessAreaByRowKey, which makes its own handler.
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                CloudTable cloudTable = objTableStorage.GetTableReference("CustomLookups");
                // The table is created if it is missing, so the first insert for a new store does
                // not fail for lack of a table.
                cloudTable.CreateIfNotExists();
                // The keys are set on the caller's own object. Any keys it carried are replaced,
                // and the caller can read the new RowKey after the call.
                customLookupEntity.PartitionKey = accountID;
                customLookupEntity.RowKey = objTableStorage.GenerateRowKey();

                // The insert result is not checked. A failed insert reaches the caller only as a
                // logged exception, never as a return value.
                TableResult insertOperation = objTableStorage.InsertItem("CustomLookups", customLookupEntity, true);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // On failure the whole entity is serialised to XML and attached to the log entry,
                // so the data that failed to insert is recorded.
                StringWriter sw = new StringWriter();
                XmlSerializer xz = new XmlSerializer(customLookupEntity.GetType());
                xz.Serialize(sw, customLookupEntity);
                objErrorLog.LogError(ex, "LookupValuesManager : CreateCustomLookup",
                    accountID,
                    ErrorLogManager.LogPriority.Low.ToString(),
                    ErrorLogManager.ModuleType.ManualLinkingMgmt.ToString(),
                    ErrorLogManager.LogType.ExceptionLog.ToString(),
                    new string[] { sw.ToString() });
            }
        }

        /// <summary>
        /// Get all the custom lookup values of the account
        /// </summary>
        /// <param name="accountID"></param>
        /// <returns></returns>
        public IEnumerable<CustomLookUpEntity> GetCustomLookupValues(string accountID)
        {
            // Stays null when the query cannot be set up, so callers must handle a null result as
            // well as an empty one.
            IEnumerable<CustomLookUpEntity> CustomValuesEntities = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                CloudTable cloudTable = objTableStorage.GetTableReference("CustomLookups");
                cloudTable.CreateIfNotExists();
                // All custom lookups of an account share the partition keyed by accountID, so this
                // one filter returns them all.
                TableQuery<CustomLookUpEntity> query = new TableQuery<CustomLookUpEntity>().Where(
                                                           TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID)
                                                          );
                // OrderBy is deferred, so the sort by LookupName runs when the caller enumerates
                // the result. That happens outside this try block, and errors at that point are
                // not logged here.
                CustomValuesEntities = cloudTable.ExecuteQuery(query).OrderBy(a => a.LookupName);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "LookupValuesManager : GetCustomLookupValues",
                    accountID,
                    ErrorLogManager.LogPriority.High.ToString(),
                    ErrorLogManager.ModuleType.ManualLinkingMgmt.ToString(),
                    ErrorLogManager.LogType.ExceptionLog.ToString(),
                    new string[0]);
            }
            return CustomValuesEntities;
        }

        /// <summary>
        /// Delete custom lookup detail from  Azure Table by name
        /// <param name="accountID"></param>
        /// <param name="customLookupName">lookup name</param>
        /// </summary>
        public void DeleteCustomLookupValue(string accountID, string customLookupName)
        {
            CustomLookUpEntity entity = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                // With an empty ID, GetCustomLookupValueDetails searches by name. It returns the
                // first lookup with that exact name, or null when none exists or the search
                // failed.
                entity = GetCustomLookupValueDetails(accountID, "", customLookupName);

                // Only that one row is deleted, even if several lookups share the name.
                objTableStorage.Delete("CustomLookups", entity, true);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "LookupValuesManager : DeleteCustomLookupValue",
                    accountID,
                    ErrorLogManager.LogPriority.High.ToString(),
                    ErrorLogManager.ModuleType.ManualLinkingMgmt.ToString(),
                    ErrorLogManager.LogType.ExceptionLog.ToString(),
                    new string[] { customLookupName });
            }
        }
        /// <summary>
        /// Get Custom Lookup Detail from Azure Table by passing lookupValueId or customLookupName
        /// </summary>
        /// <param name="accountID"></param>
        /// <param name="customLookupID">row key</param>
        /// <param name="customLookupName">lookup name</param>
        /// <returns></returns>
        public CustomLookUpEntity GetCustomLookupValueDetails(string accountID, string customLookupID, string customLookupName)
        {
            // The method returns null when neither argument is given, when nothing matches, or
            // when an error has been logged.
            CustomLookUpEntity entity = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                CloudTable cloudTable = objTableStorage.GetTableReference("CustomLookups");
                cloudTable.CreateIfNotExists();
                // The row key wins: when customLookupID is not empty, customLookupName is ignored.
                if (!string.IsNullOrEmpty(customLookupID))
                {
                    TableQuery<CustomLookUpEntity> query = new TableQuery<CustomLookUpEntity>().Where(
                                                          TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID)
                                                         , TableOperators.And, TableQuery.GenerateFilterCondition("RowKey", QueryComparisons.Equal, customLookupID))
                                                         );
                    // First throws when no row has that key. The catch logs the error, and the
                    // method returns null.
                    entity = cloudTable.ExecuteQuery(query).First();
                }
                else if (!string.IsNullOrEmpty(customLookupName))
                {
                    // The table service matches LookupName exactly, within the account's
                    // partition.
                    TableQuery<CustomLookUpEntity> query1 = new TableQuery<CustomLookUpEntity>().Where(
                                                         TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID)
                                                        , TableOperators.And, TableQuery.GenerateFilterCondition("LookupName", QueryComparisons.Equal, customLookupName))
                                                        );
                    IEnumerable<CustomLookUpEntity> collectionlookups = cloudTable.ExecuteQuery(query1);
                    // Several rows may share a name; only the first one returned is used.
                    if (collectionlookups.Count() > 0)
                        entity = collectionlookups.First();
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "LookupValuesManager : GetCustomLookupValueDetails",
                    accountID,
                    ErrorLogManager.LogPriority.High.ToString(),
                    ErrorLogManager.ModuleType.ManualLinkingMgmt.ToString(),
                    ErrorLogManager.LogType.ExceptionLog.ToString(),
                    new string[] { customLookupID, customLookupName });
            }
            return entity;
        }

        /// <summary>
        /// Update Custom Lookup detail in Azure Table
        /// </summary>
        /// <param name="accountID">account Id</param>
        /// <param name="customLookupEntity">table entity</param>
        public void UpdateCustomLookup(string accountID, CustomLookUpEntity customLookupEntity)
        {
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                CloudTable cloudTable = objTableStorage.GetTableReference("CustomLookups");
                cloudTable.CreateIfNotExists();
                // An ETag of "*" makes the merge unconditional. It overwrites the stored row even
                // if that row changed after the caller read it.
                customLookupEntity.ETag = "*";
                // The target row is given by the PartitionKey and RowKey already on the entity.
                // Unlike CreateCustomLookup, this method does not set them, and accountID is used
                // only for logging.
                objTableStorage.Merge("CustomLookups", customLookupEntity, true);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                StringWriter sw = new StringWriter();
                XmlSerializer xz = new XmlSerializer(customLookupEntity.GetType());
                xz.Serialize(sw, customLookupEntity);
                objErrorLog.LogError(ex, "LookupValuesManager : UpdateCustomLookup",
                    accountID,
                    ErrorLogManager.LogPriority.Low.ToString(),
                    ErrorLogManager.ModuleType.ManualLinkingMgmt.ToString(),
                    ErrorLogManager.LogType.ExceptionLog.ToString(),
                    new string[] { sw.ToString() });
            }
        }

        /// <summary>
        /// Fetching top level BusinessAreasEntity by specific row key
        /// </summary>
        /// <param name="accountID">Account Id</param>
        /// <param name="RowKey">RowKey</param>
        /// <returns>matching business areas ordered by name</returns>
        public IEnumerable<BusinessAreasEntity> GetBusinessAreaByRowKey(string accountID, string RowKey)
        {
            IEnumerable<BusinessAreasEntity> businessAreaEntities = null;
            try
            {
                // get all business area entities
                TableStorageHandler objTableStorageHandler = new TableStorageHandler();
                // This method uses its own TableStorageHandler and does not touch the shared
                // objTableStorage field.
                CloudTable cloudTable = objTableStorageHandler.GetTableReference("BusinessAreas");
                cloudTable.CreateIfNotExists();

                string query = TableQuery.GenerateFilterCondition("RowKey", QueryComparisons.Equal, RowKey);
                query = TableQuery.CombineFilters(query, TableOperators.And, TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID));
                // Only top-level areas, whose ParentBusinessAreaID is "0", pass the filter. A row
                // with the given key that has a parent gives an empty result, not null.
                query = TableQuery.CombineFilters(query, TableOperators.And, TableQuery.GenerateFilterCondition("ParentBusinessAreaID", QueryComparisons.Equal, "0" ));
                
                TableQuery<BusinessAreasEntity> rangeQuery = new TableQuery<BusinessAreasEntity>().Where(query);

                // PartitionKey and RowKey together pick at most one row, so the result holds zero
                // or one area. The ordering is deferred like any OrderBy.
                businessAreaEntities = cloudTable.ExecuteQuery(rangeQuery).OrderBy(loc => loc.BusinessAreaName);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "LookupValuesManager : GetBusinessAreaByRowKey", accountID, LogPriority.High.ToString(), ModuleType.ContractArea.ToString(), LogType.ExceptionLog.ToString(), new string[] { RowKey });
            }
            return businessAreaEntities;
        }

        /// <summary>
        /// Removes DocumentTempName from the ';'-separated DocumentTemplates list of the account's
        /// top-level business areas, and merges each area it selects back into the table. It
        /// returns the query for all top-level areas of the account, or null if that query could
        /// not be built.
        /// </summary>
        public IEnumerable<BusinessAreasEntity> DeleteDocumentTemplateFromContractArea(string accountID, string DocumentTempName)
        {
            IEnumerable<BusinessAreasEntity> businessAreaEntities = null;
            try
            {
                // get all business area entities of top level
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                CloudTable cloudTable = objTableStorage.GetTableReference("BusinessAreas");
                cloudTable.CreateIfNotExists();

                // query with contract area data only which contain contract templates
                TableQuery<BusinessAreasEntity> rangeQueryCA = new TableQuery<BusinessAreasEntity>().Where(
                    TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID), TableOperators.And, TableQuery.GenerateFilterCondition("ParentBusinessAreaID", QueryComparisons.Equal, "0"))
                    );

                // Holds every top-level area of the account. This, and not the filtered list, is
                // what the method returns.
                businessAreaEntities = cloudTable.ExecuteQuery(rangeQueryCA);

                // filter data which contain contract templates
                List<BusinessAreasEntity> bussAreasEntity = businessAreaEntities.Where(p => p.DocumentTemplates != null && p.DocumentTemplates.Contains((DocumentTempName.Trim()))).ToList();

                // check if any record with given contract template: if yes then update with deleted record else return empty
                if (bussAreasEntity.Count() > 0)
                {
                    // The filter above tests for a substring of the whole list text, so an area
                    // listing only "AB" is also picked for the name "A". Remove then finds no
                    // whole entry, and the list is merged back unchanged.
                    foreach (BusinessAreasEntity Item in bussAreasEntity)
                    {
                        // Example: "A;B;C" with the name "B" splits to A, B and C, loses B, and is
                        // joined back as "A;C".
                        List<string> templates = Item.DocumentTemplates.Split(';').ToList<string>();
                        // Remove drops only the first entry that equals the name exactly, with
                        // case counted. A duplicate stays in the list, and because entries are not
                        // trimmed, " B" is not removed for "B".
                        templates.Remove(DocumentTempName.Trim());
                        Item.DocumentTemplates = string.Join(";", templates.ToArray());
                        // Each area is written back on its own. An exception part-way leaves the
                        // earlier areas updated and the later ones unchanged.
                        objTableStorage.Merge("BusinessAreas", Item, true);
                    }
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // Unlike the other catches in this file, this call passes no priority, module or
                // log type, only the method name as the last argument.
                objErrorLog.LogError(ex, "LookupValuesManager : DeleteDocumentTemplateFromContractArea", accountID, "DeleteDocumentTemplateFromContractArea");
            }
            return businessAreaEntities;
        }
    }
}
