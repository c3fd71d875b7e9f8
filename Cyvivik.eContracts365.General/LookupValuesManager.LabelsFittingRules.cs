/*
 * Decides which contract labels apply to one contract by testing each label rule's XML-encoded
 * conditions against the contract's stored properties and its counterparties. Both overloads share
 * one flow: load the account's rules when none are passed, split the contract's
 * semicolon-separated counterparty names, and resolve each name to a counterparty type. They then
 * walk each rule's WorkflowCondition nodes and add the rule's label name when the rule's operator
 * is satisfied. One overload reads the contract's properties from the Contracts table by RowKey;
 * the other works on an IContractsEntity already in memory and builds a ContractsEntity copy from
 * it. An exception is logged through the shared objErrorLog field, and the labels gathered so far
 * are returned.
 */
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.TableEntities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace Cyvivik.eContracts365.General
{
    public partial class LookupValuesManager
    {
        /// <summary>
        /// Get Labels fitting rules
        /// </summary>
        public List<string> GetLabelsFittingRules(string accountID,ContractsEntity ContractLt, IEnumerable<LabelRulesEntity> labelRulesEntity, IEnumerable<CounterpartyEntity> counterpartylt)
        {
            // Holds label names in the order their rules first pass; a name appears at most once,
            // because rules for an already fitted label are skipped and the add is guarded.
            List<String> LabelsFittedList = new List<string>();
            // The whole evaluation sits in one try block. An exception at any step, such as
            // malformed ConditionInXML, a missing required child node or a non-numeric threshold,
            // stops all further rules, and the method returns what was collected up to that point.
            try
            {
                ContractManager.ContractManager objContractManager = new ContractManager.ContractManager();
                // A null rule set means the caller has not preloaded rules, so every rule for the
                // account is fetched on this call.
                if (labelRulesEntity == null)
                {
                    labelRulesEntity = GetLabelRuleAll(accountID);
                }               
                Microsoft.WindowsAzure.Storage.OperationContext context = new Microsoft.WindowsAzure.Storage.OperationContext();
                // This is the only list we will get stuff from.
                IDictionary<string, Microsoft.WindowsAzure.Storage.Table.EntityProperty> icontracts = null;
                CounterpartyEntity Counterpartylt = null;
                // Custom field types whose stored text can hold several values; for these, Equal
                // To is tested as a substring match rather than exact equality.
                string[] CustomFields = { "User", "Lookup (Multi Select)", "Multi- Choice (Dropdown)", "Multi- Choice (Browse)" };
                // Stays empty unless the contract names at least one counterparty whose type can
                // be resolved.
                string[] CounterpartyTypes = { };

                // Contracts Counter Parties
                string[] cpeties = ContractLt.Counterparty != null ? ContractLt.Counterparty.Split(';') : new string[0];
                // Conditions are matched against this property dictionary, keyed by column name
                // and read from the Contracts table by RowKey, rather than against ContractLt,
                // which supplies only the counterparty text.
                icontracts = objUtilityManager.GetSingleEntity<TableEntities.IContractsEntity>(accountID, eContracts365StorageList.Contracts.ToString(), "RowKey", ContractLt.RowKey);
                // Blank entries are dropped and the rest trimmed and deduplicated with case kept;
                // for example " North ; ;north;North" becomes ["North", "north"].
                cpeties = cpeties.Where(n => n.Trim() != "").Select(n => n.Trim()).Distinct().ToArray();

                // Types are resolved only when the raw Counterparty text is non-empty; otherwise
                // CounterpartyTypes stays empty and no CounterpartyType condition can pass Equal
                // To.
                if (!string.IsNullOrEmpty(ContractLt.Counterparty))
                {
                    CounterpartyManager.CounterpartyManager objCounterpartyManager = new CounterpartyManager.CounterpartyManager();
                    string CounterpartyType = "";
                    foreach (string cp in cpeties)
                    {
                        // With no counterparty list passed, each name costs one lookup through
                        // CounterpartyManager; with a list, the first entry whose CounterpartyName
                        // equals the name exactly, including case, is used.
                        Counterpartylt = counterpartylt == null ? objCounterpartyManager.GetCounterpartyDetailByName(accountID, cp) : counterpartylt.FirstOrDefault(x => x.CounterpartyName == cp);
                        // Names with no matching counterparty contribute nothing; found types are
                        // appended with a trailing semicolon, e.g. types Vendor and Partner give
                        // "Vendor;Partner;".
                        if (Counterpartylt != null)
                            CounterpartyType += Counterpartylt.CounterpartyType + ";";
                    }
                    // Splitting "Vendor;Partner;" leaves an empty last entry, which the next line
                    // removes along with blanks and duplicates; a single type stored as
                    // "Vendor;Supplier" is also broken into its parts here.
                    CounterpartyTypes = CounterpartyType.Split(';');
                    CounterpartyTypes = CounterpartyTypes.Where(n => n.Trim() != "").Select(n => n.Trim()).Distinct().ToArray();
                }


                if (labelRulesEntity != null)
                {
                    foreach (var rule in labelRulesEntity)
                    {
                        // When several rules share one label name, the first passing rule fits the
                        // label and later rules with that name are not evaluated.
                        if (LabelsFittedList.Where(x => x == rule.LabelName).Count() > 0)
                            continue;

                        // IsSame true is any-condition mode: the first passing condition ends the
                        // loop with success and failing ones are ignored. Only the exact operator
                        // text "Only when all conditions are met" switches to all-condition mode,
                        // where the first failing condition ends the loop with failure; any other
                        // operator text, including null, gives any-condition mode.
                        bool IsSame = true;
                        // Starts false, so a rule with no WorkflowCondition nodes, or whose
                        // conditions all use a data type other than String, Number or Date, never
                        // fits its label.
                        bool IsTrueCondition = false;
                        if (rule.Operator == "Only when all conditions are met")
                            IsSame = false;

                        XmlDocument doc = new XmlDocument();
                        // An empty ConditionInXML skips the rule; LoadXml throws on malformed XML,
                        // which ends the whole method through the catch below.
                        if (!string.IsNullOrEmpty(rule.ConditionInXML))
                        {
                            doc.LoadXml(rule.ConditionInXML);
                            // Selects WorkflowCondition elements at any depth in document order,
                            // which is the order the conditions are checked in.
                            XmlNodeList nodes = doc.SelectNodes("//WorkflowCondition");

                            foreach (XmlNode node in nodes)
                            {
                                // Children are read by position, not by name: 0 type, 1 field
                                // internal name, 2 data type, 3 condition, 4 comparison value, 5
                                // custom field type. Positions 0 to 3 are read without a null
                                // check, so each condition needs at least four children.
                                string type = node.ChildNodes.Item(0).InnerText;
                                string FieldInternalName = node.ChildNodes.Item(1).InnerText;
                                string dataType = node.ChildNodes.Item(2).InnerText;
                                string condition = node.ChildNodes.Item(3).InnerText;
                                // The custom field type is optional, and the placeholder "-" is
                                // treated the same as a missing one.
                                string CustomFieldType = (node.ChildNodes.Item(5) != null) ? node.ChildNodes.Item(5).InnerText : "";
                                if (CustomFieldType == "-") CustomFieldType = "";
                                string Value = "";
                                // A missing value child leaves Value empty; for a String Equal To
                                // test on a multi-value custom field, the empty Value is contained
                                // in any text and passes.
                                if (node.ChildNodes.Item(4) != null)
                                    Value = node.ChildNodes.Item(4).InnerText;

                                // If the contract has no property named FieldInternalName,
                                // FirstOrDefault yields a default pair whose Value is null, so
                                // ContractValue is null and the condition is handled as a null
                                // contract value below.
                                var ContractValue = icontracts.FirstOrDefault(xy => xy.Key == FieldInternalName).Value?.PropertyAsObject;
                                // Every data type is evaluated only when the property exists and
                                // is non-null; a missing property falls to the outer else, which
                                // fails the rule in all-condition mode and is ignored in
                                // any-condition mode.
                                if (ContractValue != null)
                                {
                                    // Data type and condition texts are compared case-sensitively;
                                    // an unrecognized data type leaves IsTrueCondition unchanged
                                    // and moves on to the next condition.
                                    if (dataType == "String")
                                    {
                                        string fieldText = "";
                                        Value = Value.ToLower();
                                        // For CounterpartyType the stored column is ignored and
                                        // the resolved types are joined instead, e.g.
                                        // ["Vendor","Partner"] becomes "vendor;partner" after
                                        // lowering; the column must still exist and be non-null to
                                        // reach here.
                                        if (FieldInternalName == "CounterpartyType")
                                        {
                                            fieldText = string.Join(";", CounterpartyTypes);
                                        }
                                        else
                                        {
                                            fieldText = Convert.ToString(ContractValue);
                                        }
                                        fieldText = fieldText.ToLower();

                                        if (condition == "Equal To")
                                        {
                                            // Multi-value fields match by substring: text
                                            // "red;blue" passes for value "blue" and also for
                                            // "blu".
                                            if (CustomFields.Contains(CustomFieldType))
                                            {
                                                if (fieldText.Contains(Value))
                                                {
                                                    // A pass records success; in any-condition mode it
                                                    // also stops checking, while in all-condition mode
                                                    // the loop goes on so later conditions can still
                                                    // fail the rule.
                                                    IsTrueCondition = true;
                                                    if (IsSame) break;
                                                }
                                                else
                                                {
                                                    // In all-condition mode a single failure resets the
                                                    // result and stops the loop, so earlier passes no
                                                    // longer count.
                                                    if (!IsSame)
                                                    {
                                                        IsTrueCondition = false;
                                                        break;
                                                    }
                                                }
                                            }
                                            else if (FieldInternalName == "Counterparty")
                                            {
                                                // Counterparty is tested against the individual
                                                // names, not the stored text, so "north;south"
                                                // passes for value "south" but not for "sou"; names
                                                // keep their case in cpeties and are lowered here
                                                // for the comparison.
                                                if (cpeties.Any(c => c.ToLower() == Value))
                                                {
                                                    IsTrueCondition = true;
                                                    if (IsSame) break;
                                                }
                                                else
                                                {
                                                    if (!IsSame)
                                                    {
                                                        IsTrueCondition = false;
                                                        break;
                                                    }
                                                }
                                            }
                                            else if (FieldInternalName == "CounterpartyType")
                                            {
                                                // Exact match against one resolved type; in this
                                                // overload CounterpartyTypes keeps its original
                                                // case, so each entry is lowered before it is
                                                // compared with the lowered Value.
                                                if (CounterpartyTypes.Any(t => t.ToLower() == Value))
                                                {
                                                    IsTrueCondition = true;
                                                    if (IsSame) break;
                                                }
                                                else
                                                {
                                                    if (!IsSame)
                                                    {
                                                        IsTrueCondition = false;
                                                        break;
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                // Any other string field needs the whole lowered
                                                // text to equal the lowered value, e.g. "Active"
                                                // passes for "active", but "Active " with a trailing
                                                // space does not.
                                                if (fieldText == Value)
                                                {
                                                    IsTrueCondition = true;
                                                    if (IsSame) break;
                                                }
                                                else
                                                {
                                                    if (!IsSame)
                                                    {
                                                        IsTrueCondition = false;
                                                        break;
                                                    }
                                                }
                                            }
                                        }
                                        else if (condition == "Contains" && fieldText.ToLower().Contains(Value.ToLower()))
                                        {
                                            // Contains is a case-insensitive substring test; when
                                            // the substring is absent, the chain reaches the final
                                            // else and counts as a failure.
                                            IsTrueCondition = true;
                                            if (IsSame) break;
                                        }
                                        else if (condition == "Is Empty" && (string.IsNullOrEmpty(fieldText)))
                                        {
                                            // Is Empty passes only for a property that exists with
                                            // empty text; a missing or null property never reaches
                                            // this branch and is handled by the outer else
                                            // instead.
                                            IsTrueCondition = true;

                                            if (IsSame) break;
                                        }
                                        else
                                        {
                                            // Covers a failed Contains or Is Empty test and any
                                            // condition name other than the three handled here,
                                            // such as Greater Than on a String field.
                                            if (!IsSame)
                                            {
                                                IsTrueCondition = false;
                                                break;
                                            }
                                        }
                                    }
                                    else if (dataType == "Number")
                                    {
                                        double ContractNumber = 0;
                                        // The stored value is formatted as text and parsed back as
                                        // a double; unparsable values and values at or below zero
                                        // fail every Number condition, e.g. a stored 0 fails Less
                                        // Than 5.
                                        if (double.TryParse(Convert.ToString(ContractValue), out ContractNumber) && ContractNumber > 0)
                                        {
                                            if (condition == "Equal To" && !string.IsNullOrEmpty(Value) && ContractNumber == Convert.ToDouble(Value))
                                            {
                                                IsTrueCondition = true;
                                                if (IsSame) break;
                                            }
                                            else if (condition == "Greater Than" && !string.IsNullOrEmpty(Value) && ContractNumber > Convert.ToDouble(Value))
                                            {
                                                // Example: a stored 1500 with Greater Than 1000
                                                // passes; with Greater Than 1500 it fails and
                                                // reaches the final else.
                                                IsTrueCondition = true;
                                                if (IsSame) break;
                                            }
                                            else if (condition == "Greater Than or Equal To" && !string.IsNullOrEmpty(Value) && ContractNumber >= Convert.ToDouble(Value))
                                            {
                                                IsTrueCondition = true;
                                                if (IsSame) break;
                                            }
                                            else if (condition == "Less Than" && !string.IsNullOrEmpty(Value) && ContractNumber < Convert.ToDouble(Value))
                                            {
                                                IsTrueCondition = true;
                                                if (IsSame) break;
                                            }
                                            else if (condition == "Less Than or Equal To" && !string.IsNullOrEmpty(Value) && ContractNumber <= Convert.ToDouble(Value))
                                            {
                                                IsTrueCondition = true;
                                                if (IsSame) break;
                                            }
                                            else
                                            {
                                                // Reached when the condition name is not one of the
                                                // five comparisons or the comparison is false.
                                                if (!IsSame)
                                                {
                                                    IsTrueCondition = false;
                                                    break;
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // Non-numeric or non-positive stored values land here.
                                            if (!IsSame)
                                            {
                                                IsTrueCondition = false;
                                                break;
                                            }
                                        }
                                    }
                                    else if (dataType == "Date")
                                    {
                                        DateTime ContractDate;
                                        DateTime SelectedDate;

                                        // Both sides are parsed with DateTime.TryParse in the
                                        // current culture; only the date part is compared below,
                                        // so the time of day on either side is ignored.
                                        bool ContractDateresult = DateTime.TryParse(Convert.ToString(ContractValue), out ContractDate);
                                        bool SelectedDateresult = DateTime.TryParse(Convert.ToString(Value), out SelectedDate);

                                        // If either side fails to parse, including an empty Value,
                                        // the condition counts as failed.
                                        if (ContractDateresult && SelectedDateresult)
                                        {
                                            // Example: a stored value and a selected value on the
                                            // same day at different hours are Equal To, and
                                            // neither is Greater Than the other.
                                            if (condition == "Equal To" && ContractDate.Date == SelectedDate.Date)
                                            {
                                                IsTrueCondition = true;
                                                if (IsSame) break;
                                            }
                                            else if (condition == "Greater Than" && ContractDate.Date > SelectedDate.Date)
                                            {
                                                IsTrueCondition = true;
                                                if (IsSame) break;
                                            }
                                            else if (condition == "Greater Than or Equal To" && ContractDate.Date >= SelectedDate.Date)
                                            {
                                                IsTrueCondition = true;
                                                if (IsSame) break;
                                            }
                                            else if (condition == "Less Than" && ContractDate.Date < SelectedDate.Date)
                                            {
                                                IsTrueCondition = true;
                                                if (IsSame) break;
                                            }
                                            else if (condition == "Less Than or Equal To" && ContractDate.Date <= SelectedDate.Date)
                                            {
                                                IsTrueCondition = true;
                                                if (IsSame) break;
                                            }
                                            else
                                            {
                                                // A false comparison or an unrecognized condition
                                                // name on a Date field.
                                                if (!IsSame)
                                                {
                                                    IsTrueCondition = false;
                                                    break;
                                                }
                                            }
                                        }
                                        else
                                        {
                                            if (!IsSame)
                                            {
                                                IsTrueCondition = false;
                                                break;
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // The property is missing or null; in any-condition mode it is
                                    // skipped, so the rule can still fit through a later
                                    // condition.
                                    if (!IsSame)
                                    {
                                        IsTrueCondition = false;

                                        break;
                                    }
                                }

                            }
                            // In all-condition mode this is true only if the last recognized
                            // condition passed and none failed; e.g. pass then fail gives false,
                            // and pass then an unknown data type gives true.
                            if (IsTrueCondition)
                            {
                                if(!(LabelsFittedList.Where(x=>x == rule.LabelName).Count() > 0))
                                    LabelsFittedList.Add(rule.LabelName);
                            }
                        }                      
                    }
                }
            }
            catch (Exception ex)
            {
                // objErrorLog is a class field created on the first failure and reused by later
                // calls on the same instance.
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // Failures are logged at Critical priority under the WorkflowManager module with
                // the account ID and are not rethrown, so the caller receives a list rather than
                // an exception.
                objErrorLog.LogError(ex, "LookupValuesManager : GetLabelsFittingRules", accountID, LogPriority.Critical.ToString(), ModuleType.WorkflowManager.ToString(), LogType.Exception.ToString());
            }
            // Empty when no rule fitted, when no rules exist, or when an exception occurred before
            // the first label was added.
            return LabelsFittedList;
        }
        /// <summary>
        /// Runs the same evaluation as the overload above, but matches conditions against the
        /// passed entity's own properties without rereading the contract row. Counterparty names
        /// and types are lowered once up front, so later matches compare them directly.
        /// </summary>
        public List<String> GetLabelsFittingRules(string accountID, IContractsEntity icontracts, IEnumerable<LabelRulesEntity> labelRulesEntity, IEnumerable<CounterpartyEntity> counterpartylt)
        {
            List<String> LabelsFittedList = new List<string>();
            try
            {
                ContractManager.ContractManager objContractManager = new ContractManager.ContractManager();
                // Passing null forces a rule fetch for the account on every call.
                if (labelRulesEntity == null)
                {
                    labelRulesEntity = GetLabelRuleAll(accountID);
                }
                // The same context is passed to both halves of the property round trip below.
                Microsoft.WindowsAzure.Storage.OperationContext context = new Microsoft.WindowsAzure.Storage.OperationContext();
                ContractsEntity ContractLt = new ContractsEntity();
                // WriteEntity produces the entity's property dictionary and ReadEntity loads it
                // into a fresh ContractsEntity, giving a typed copy from which the Counterparty
                // text is read.
                ContractLt.ReadEntity(icontracts.WriteEntity(context), context);
                // Key, timestamp and ETag are assigned directly, apart from the property round
                // trip, so the copy carries the same identity as icontracts.
                ContractLt.RowKey = icontracts.RowKey;
                ContractLt.PartitionKey = icontracts.PartitionKey;
                ContractLt.Timestamp = icontracts.Timestamp;
                ContractLt.ETag = icontracts.ETag;
                CounterpartyEntity Counterpartylt = null;
                string[] CustomFields = { "User", "Lookup (Multi Select)", "Multi- Choice (Dropdown)", "Multi- Choice (Browse)" };
                string[] CounterpartyTypes = { };

                // Contracts Counter Parties
                string[] cpeties = ContractLt.Counterparty != null ? ContractLt.Counterparty.Split(';') : new string[0];                
                // Unlike the other overload, names are trimmed and lowered before deduplication,
                // so "North; north " becomes one entry, "north", and this lowered name is what
                // GetCounterpartyDetailByName receives.
                cpeties = cpeties.Where(n => n.Trim() != "").Select(n => n.Trim().ToLower()).Distinct().ToArray();

                if (!string.IsNullOrEmpty(ContractLt.Counterparty))
                {
                    CounterpartyManager.CounterpartyManager objCounterpartyManager = new CounterpartyManager.CounterpartyManager();
                    string CounterpartyType = "";
                    foreach (string cp in cpeties)
                    {
                        // With a preloaded list, names are matched ignoring case, which pairs with
                        // the lowered entries in cpeties.
                        Counterpartylt = counterpartylt == null ? objCounterpartyManager.GetCounterpartyDetailByName(accountID, cp) : counterpartylt.FirstOrDefault(x => string.Equals(x.CounterpartyName, cp, StringComparison.OrdinalIgnoreCase));
                        if (Counterpartylt != null)
                            CounterpartyType += Counterpartylt.CounterpartyType + ";";
                    }
                    // Each resolved type string is split on semicolons, so one counterparty can
                    // contribute several types.
                    CounterpartyTypes = CounterpartyType.Split(';');
                    // Types are lowered here too, so Equal To below can use plain array
                    // membership.
                    CounterpartyTypes = CounterpartyTypes.Where(n => n.Trim() != "").Select(n => n.Trim().ToLower()).Distinct().ToArray();
                }


                if (labelRulesEntity != null)
                {
                    foreach (var rule in labelRulesEntity)
                    {
                        // Skipping already fitted labels also avoids parsing the XML of rules that
                        // could not change the result.
                        if (LabelsFittedList.Where(x => x == rule.LabelName).Count() > 0)
                            continue;

                        bool IsSame = true;
                        bool IsTrueCondition = false;
                        // The operator text must match exactly, including case; any other text
                        // means any-condition mode.
                        if (rule.Operator == "Only when all conditions are met")
                            IsSame = false;

                        XmlDocument doc = new XmlDocument();
                        if (!string.IsNullOrEmpty(rule.ConditionInXML))
                        {
                            // A rule with malformed XML throws here and stops evaluation of every
                            // remaining rule, not just this one.
                            doc.LoadXml(rule.ConditionInXML);
                            // Nesting does not matter: every WorkflowCondition element in the
                            // document is a condition of this rule.
                            XmlNodeList nodes = doc.SelectNodes("//WorkflowCondition");

                            foreach (XmlNode node in nodes)
                            {
                                string type = node.ChildNodes.Item(0).InnerText;
                                string FieldInternalName = node.ChildNodes.Item(1).InnerText;
                                string dataType = node.ChildNodes.Item(2).InnerText;
                                string condition = node.ChildNodes.Item(3).InnerText;
                                // A missing position 5 or "-" both mean no custom field type,
                                // which sends Equal To to the field-specific branches instead of
                                // the substring test.
                                string CustomFieldType = (node.ChildNodes.Item(5) != null) ? node.ChildNodes.Item(5).InnerText : "";
                                if (CustomFieldType == "-") CustomFieldType = "";
                                string Value = "";
                                if (node.ChildNodes.Item(4) != null)
                                {
                                    Value = node.ChildNodes.Item(4).InnerText;
                                }


                                // If the entity has no property named FieldInternalName,
                                // FirstOrDefault yields a default pair whose Value is null, so
                                // ContractValue is null and the condition is handled as a null
                                // contract value below.
                                var ContractValue = icontracts.FirstOrDefault(xy => xy.Key == FieldInternalName).Value?.PropertyAsObject;
                                // icontracts is enumerated as key/value pairs, so a field exists
                                // only if the entity exposes a property under exactly that key;
                                // the key match is case-sensitive.
                                if (ContractValue != null)
                                {
                                    if (dataType == "String")
                                    {
                                        string fieldText = "";
                                        // Value is lowered once here and reused by every String
                                        // branch.
                                        Value = Value.ToLower();
                                        if (FieldInternalName == "CounterpartyType")
                                        {
                                            // The joined types are already lowercase from the
                                            // preparation step.
                                            fieldText = string.Join(";", CounterpartyTypes);
                                        }
                                        else
                                        {
                                            fieldText = Convert.ToString(ContractValue);
                                        }
                                        fieldText = fieldText.ToLower();

                                        if (condition == "Equal To")
                                        {
                                            // "User" and the multi-select types are matched by
                                            // substring on the stored text, e.g. text "a;b;c"
                                            // passes for "b;c".
                                            if (CustomFields.Contains(CustomFieldType))
                                            {
                                                if (fieldText.Contains(Value))
                                                {
                                                    IsTrueCondition = true;
                                                    if (IsSame) break;
                                                }
                                                else
                                                {
                                                    if (!IsSame)
                                                    {
                                                        IsTrueCondition = false;
                                                        break;
                                                    }
                                                }
                                            }
                                            else if (FieldInternalName == "Counterparty")
                                            {
                                                // Exact membership test on the lowered, trimmed
                                                // names; a value equal to the whole stored text
                                                // "north;south" does not pass.
                                                if (cpeties.Contains(Value))
                                                {
                                                    IsTrueCondition = true;
                                                    if (IsSame) break;
                                                }
                                                else
                                                {
                                                    if (!IsSame)
                                                    {
                                                        IsTrueCondition = false;
                                                        break;
                                                    }
                                                }
                                            }
                                            else if (FieldInternalName == "CounterpartyType")
                                            {
                                                // Direct membership works because both sides are
                                                // lowercase, e.g. types ["vendor"] pass for a
                                                // condition value written "Vendor".
                                                if (CounterpartyTypes.Contains(Value))
                                                {
                                                    IsTrueCondition = true;
                                                    if (IsSame) break;
                                                }
                                                else
                                                {
                                                    if (!IsSame)
                                                    {
                                                        IsTrueCondition = false;
                                                        break;
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                // Plain equality after lowering; whitespace is not
                                                // trimmed on either side.
                                                if (fieldText == Value)
                                                {
                                                    IsTrueCondition = true;
                                                    if (IsSame) break;
                                                }
                                                else
                                                {
                                                    if (!IsSame)
                                                    {
                                                        IsTrueCondition = false;
                                                        break;
                                                    }
                                                }
                                            }
                                        }
                                        else if (condition == "Contains" && fieldText.ToLower().Contains(Value.ToLower()))
                                        {
                                            // Example: text "master services agreement" passes
                                            // Contains for the value "Services".
                                            IsTrueCondition = true;
                                            if (IsSame) break;
                                        }
                                        else if (condition == "Is Empty" && (string.IsNullOrEmpty(fieldText)))
                                        {
                                            // A property stored as an empty string passes Is
                                            // Empty; for CounterpartyType it passes when no type
                                            // was resolved, provided the column itself is present
                                            // and non-null.
                                            IsTrueCondition = true;

                                            if (IsSame) break;
                                        }
                                        else
                                        {
                                            // In any-condition mode a failure here is ignored and
                                            // the loop moves on.
                                            if (!IsSame)
                                            {
                                                IsTrueCondition = false;
                                                break;
                                            }
                                        }
                                    }
                                    else if (dataType == "Number")
                                    {
                                        double ContractNumber = 0;
                                        // Only a positive parsed number is compared; e.g. a stored
                                        // "-5" fails Less Than 0 even though the comparison itself
                                        // would hold.
                                        if (double.TryParse(Convert.ToString(ContractValue), out ContractNumber) && ContractNumber > 0)
                                        {
                                            if (condition == "Equal To" && !string.IsNullOrEmpty(Value) && ContractNumber == Convert.ToDouble(Value))
                                            {
                                                IsTrueCondition = true;
                                                if (IsSame) break;
                                            }
                                            else if (condition == "Greater Than" && !string.IsNullOrEmpty(Value) && ContractNumber > Convert.ToDouble(Value))
                                            {
                                                IsTrueCondition = true;
                                                if (IsSame) break;
                                            }
                                            else if (condition == "Greater Than or Equal To" && !string.IsNullOrEmpty(Value) && ContractNumber >= Convert.ToDouble(Value))
                                            {
                                                // Example: a stored 250 passes Greater Than or Equal
                                                // To 250 but fails Greater Than 250.
                                                IsTrueCondition = true;
                                                if (IsSame) break;
                                            }
                                            else if (condition == "Less Than" && !string.IsNullOrEmpty(Value) && ContractNumber < Convert.ToDouble(Value))
                                            {
                                                IsTrueCondition = true;
                                                if (IsSame) break;
                                            }
                                            else if (condition == "Less Than or Equal To" && !string.IsNullOrEmpty(Value) && ContractNumber <= Convert.ToDouble(Value))
                                            {
                                                // Example: a stored 250 with Less Than or Equal To
                                                // 300 passes.
                                                IsTrueCondition = true;
                                                if (IsSame) break;
                                            }
                                            else
                                            {
                                                if (!IsSame)
                                                {
                                                    IsTrueCondition = false;
                                                    break;
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // Reached when the stored value does not parse as a
                                            // number or is zero or negative.
                                            if (!IsSame)
                                            {
                                                IsTrueCondition = false;
                                                break;
                                            }
                                        }
                                    }
                                    else if (dataType == "Date")
                                    {
                                        DateTime ContractDate;
                                        DateTime SelectedDate;

                                        // An unparsable stored value, such as free text in a date
                                        // column, makes the condition fail.
                                        bool ContractDateresult = DateTime.TryParse(Convert.ToString(ContractValue), out ContractDate);
                                        bool SelectedDateresult = DateTime.TryParse(Convert.ToString(Value), out SelectedDate);

                                        if (ContractDateresult && SelectedDateresult)
                                        {
                                            // Only the Date component is compared, so Less Than
                                            // needs an earlier calendar day, not just an earlier
                                            // time.
                                            if (condition == "Equal To" && ContractDate.Date == SelectedDate.Date)
                                            {
                                                IsTrueCondition = true;
                                                if (IsSame) break;
                                            }
                                            else if (condition == "Greater Than" && ContractDate.Date > SelectedDate.Date)
                                            {
                                                IsTrueCondition = true;
                                                if (IsSame) break;
                                            }
                                            else if (condition == "Greater Than or Equal To" && ContractDate.Date >= SelectedDate.Date)
                                            {
                                                IsTrueCondition = true;
                                                if (IsSame) break;
                                            }
                                            else if (condition == "Less Than" && ContractDate.Date < SelectedDate.Date)
                                            {
                                                IsTrueCondition = true;
                                                if (IsSame) break;
                                            }
                                            else if (condition == "Less Than or Equal To" && ContractDate.Date <= SelectedDate.Date)
                                            {
                                                IsTrueCondition = true;
                                                if (IsSame) break;
                                            }
                                            else
                                            {
                                                if (!IsSame)
                                                {
                                                    IsTrueCondition = false;
                                                    break;
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // One or both dates failed to parse.
                                            if (!IsSame)
                                            {
                                                IsTrueCondition = false;
                                                break;
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // A missing or null property fails the rule only in
                                    // all-condition mode.
                                    if (!IsSame)
                                    {
                                        IsTrueCondition = false;

                                        break;
                                    }
                                }

                            }
                            // In any-condition mode this is true only if some condition passed,
                            // since no branch in that mode resets it to false.
                            if (IsTrueCondition)
                            {
                                if (!(LabelsFittedList.Where(x => x == rule.LabelName).Count() > 0))
                                    LabelsFittedList.Add(rule.LabelName);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The error log object is shared with the other overload and created lazily by
                // whichever call fails first.
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // Both overloads log under the same source text, so the log entry does not say
                // which overload failed.
                objErrorLog.LogError(ex, "LookupValuesManager : GetLabelsFittingRules", accountID, LogPriority.Critical.ToString(), ModuleType.WorkflowManager.ToString(), LogType.Exception.ToString());
            }
            // Exceptions from the evaluation are not rethrown; the caller receives the labels
            // fitted before any failure.
            return LabelsFittedList;
        }
    }
}
