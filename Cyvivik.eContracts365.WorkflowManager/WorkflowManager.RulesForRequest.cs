/*
 * Picks the workflow rules that apply to one contract request and returns them with their
 * participant lists filled in. GetEvaluatedRulesForRequest first finds the default workflow
 * configuration for the account, workflow type, contract area and business area. It then loads the
 * request's details and all its field values, and looks up the types of the counterparties the
 * request names. Each rule of that configuration is tested by reading its condition XML and
 * comparing request values as strings, numbers or dates. The rule's operator text decides whether
 * one passing condition is enough or every condition must pass. Each kept rule, or the first
 * configured rule when none match or the conflict setting asks for the default, has its
 * participant placeholders replaced from the request and then from account roles; the table
 * handler and error log are instance fields created on first use and kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.WindowsAzure.Storage.Table;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.ErrorLogManager;
using System.Xml;
using Cyvivik.eContracts365.RequestManager;
using Cyvivik.eContracts365.UtilityManager;
using Cyvivik.eContracts365.TableEntities;
using Cyvivik.eContracts365.DocumentManager;
using Cyvivik.eContracts365.General;
using Cyvivik.eContracts365.ContractManager;
using Cyvivik.eContracts365.AccountManager;
using Cyvivik.eContracts365.oAuthManager;
using Cyvivik.eContracts365.CounterpartyManager;

namespace Cyvivik.eContracts365.WorkflowManager
{
    public partial class WorkflowManager
    {
        /// <summary>
        /// Returns the rules to start for requestID. The list is empty when no default
        /// configuration exists or when an exception occurs before anything is added. Otherwise it
        /// holds the matched rules with resolved participants, or just the first configured rule.
        /// The returned entities are the ones GetWorkflowRules produced, with ParticipantsInXML and
        /// WorkflowTitle overwritten.
        /// </summary>
        private List<WorkflowRulesEntity> GetEvaluatedRulesForRequest(string accountID, string workflowType, string contractArea, string businessArea, string requestID)
        {
            // Declared outside the try so the return after the catch always has a list. Rules
            // already added when a later step throws stay in it and are returned with it.
            List<WorkflowRulesEntity> lstWorkflowRules = new List<WorkflowRulesEntity>();
            // Supplies the request's full set of field values, which the conditions below read by
            // key.
            RequestManager.RequestManager objRequestManager = new RequestManager.RequestManager();
            // Comparison field types whose stored value can hold several entries. Equal To matches
            // these by one whole entry.
            string[] containsTypeArray = new string[] { "User", "Lookup (Multi Select)", "Multi- Choice (Dropdown)", "Multi- Choice (Browse)" };
            // Any failure inside, whether from storage lookups, XML parsing, missing child nodes
            // or numeric conversion, jumps to the catch and ends the whole evaluation rather than
            // skipping one rule.
            try
            {
                // The table handler is created lazily and reused across calls on this instance.
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                WorkflowConfigurationsEntity workflowConfiguration = null;
                // Looked up by the four keys. Its RowKey selects the rules, and its WorkflowTitle
                // is copied onto every returned rule.
                workflowConfiguration = GetDefaultWorkflow(accountID, workflowType, contractArea, businessArea);
                // Without a default workflow configuration for these areas, an empty list is
                // returned.
                if (workflowConfiguration != null)
                {
                    // Supplies the counterparty names and the participant values used to fill
                    // placeholders. If it comes back null, reading Counterparty below throws and
                    // the catch returns an empty list.
                    RequestEntity request = GetRequestDetails(accountID, requestID, "");
                    // Holds the request's fields keyed by name. A condition's space-stripped label
                    // must equal one of these keys exactly for its value to be compared.
                    IRequestEntity requestAllVariables = objRequestManager.GetRequestDetailsAll(accountID, requestID);
                    CounterpartyEntity counterparty = null;
                    Microsoft.WindowsAzure.Storage.Table.CloudTable table = objTableStorage.GetTableReference("ContractDocuments");
                    // Starts empty, so with no counterparty on the request a CounterpartyType
                    // Equal To condition fails. Is Empty passes, provided the request's
                    // CounterpartyType field is present.
                    string[] varCounterpartyTypes = new string[] { };
                    // Names are split on ';', blanks are dropped, and the rest are trimmed,
                    // lower-cased and de-duplicated. For example, " A;a;;B " becomes ["a","b"].
                    string[] varCounterparties = (request.Counterparty ?? "").Split(';');
                    varCounterparties = varCounterparties.Where(n => n.Trim() != "").Select(n => n.Trim().ToLower()).Distinct().ToArray();
                    // Type lookup is skipped for an empty counterparty, which leaves the type list
                    // empty.
                    if (!string.IsNullOrEmpty(request.Counterparty))
                    {
                        CounterpartyManager.CounterpartyManager counterpartyM = new CounterpartyManager.CounterpartyManager();
                        // Each found type is followed by ';', so the combined text always ends
                        // with an empty entry that the filter below removes.
                        string counterpartyTypeCombined = "";
                        // Loops over the normalised names, so a name listed twice in different
                        // case is looked up only once.
                        foreach (string counter in varCounterparties)
                        {
                            // The name passed here is already trimmed and lower-cased. Whether it
                            // finds a record depends on how GetCounterpartyDetailByName compares
                            // names.
                            counterparty = counterpartyM.GetCounterpartyDetailByName(accountID, counter);
                            // Names with no counterparty record add no type.
                            if (counterparty != null)
                                counterpartyTypeCombined += counterparty.CounterpartyType + ";";
                        }

                        // Each counterparty's type may itself hold several ';'-separated values,
                        // so the combined string is split again and normalised the same way.
                        varCounterpartyTypes = counterpartyTypeCombined.Split(';');
                        // For example, one counterparty of type "Vendor;Partner" and another of
                        // type " vendor" give "Vendor;Partner; vendor;" combined. That becomes
                        // ["vendor","partner"].
                        varCounterpartyTypes = varCounterpartyTypes.Where(n => n.Trim() != "").Select(n => n.Trim().ToLower()).Distinct().ToArray();
                    }
                    WorkflowSettingsEntity objSettings = null;
                    // Read once per call. When it is null, or its WorkflowConflict text differs
                    // from the one checked below, every matching rule is appended and none is
                    // replaced by the default.
                    objSettings = GetWorkflowSettings(accountID);
                    // Matched rules are appended to the result in the order this sequence yields
                    // them.
                    IEnumerable<WorkflowRulesEntity> lstRules = GetWorkflowRules(accountID, workflowConfiguration.RowKey);
                    foreach (WorkflowRulesEntity rule in lstRules)
                    {
                        // In the any-one-passes mode, a condition that passes sets isRuleok and
                        // breaks, and one that fails moves on to the next. If every condition
                        // fails, isRuleok stays false and the rule is not added.
                        bool isAnd = true;
                        // In the all-must-pass mode, each passing condition sets isRuleok to true
                        // and evaluation goes on. For conditions A pass, B pass, C fail, the value
                        // goes true, true, then false, and the loop stops. A rule whose XML holds
                        // no conditions ends false in both modes.
                        bool isRuleok = false;
                        // When the rule's operator is this text, isAnd is false, and any condition
                        // that fails ends the loop with the rule rejected. With any other operator
                        // value, isAnd stays true, and the first condition that passes ends the
                        // loop with the rule accepted.
                        if (rule.Operator == "Only when all conditions are met") isAnd = false;
                        XmlDocument xmlDoc = new XmlDocument();
                        // Clearing the resolver stops the rule XML from loading external entities
                        // or DTDs.
                        xmlDoc.XmlResolver = null;
                        // A rule without condition XML is never added here and can only appear
                        // through the default fallback.
                        if (!string.IsNullOrEmpty(rule.ConditionInXML))
                        {
                            // Malformed condition XML throws here. Control goes straight to the
                            // catch, skipping every remaining rule and the default fallback.
                            xmlDoc.LoadXml(rule.ConditionInXML);
                            // The "//" path matches WorkflowCondition elements at any depth, in
                            // document order, so conditions are evaluated in the order they appear
                            // in the XML.
                            XmlNodeList xmlConditionNodes = xmlDoc.SelectNodes("//WorkflowCondition");

                            foreach (XmlNode nodeCondition in xmlConditionNodes)
                            {
                                // Conditions are read by child position: 0 is the field label, 1
                                // is the internal name, 2 is the data type, 3 is the operator, 4
                                // is the compare value and 5 is the comparison field type. Spaces
                                // are removed from the label so that it matches the request's
                                // variable keys.
                                string FieldName = nodeCondition.ChildNodes.Item(0).InnerText.Replace(" ", string.Empty);
                                string FieldInternalName = nodeCondition.ChildNodes.Item(1).InnerText;
                                string FieldDataType = nodeCondition.ChildNodes.Item(2).InnerText;
                                // Children 0 to 3 are read without null checks. A condition with
                                // fewer than four child nodes throws and ends the evaluation in
                                // the catch.
                                string ComparisonOperator = nodeCondition.ChildNodes.Item(3).InnerText;
                                // Children 4 and 5 may be missing. "-" in child 5 is treated the
                                // same as no field type.
                                string ComparisonFieldType = nodeCondition.ChildNodes.Item(5) != null ? nodeCondition.ChildNodes.Item(5).InnerText : "";
                                if (ComparisonFieldType == "-") ComparisonFieldType = "";
                                // Defaults to empty when child 4 is absent. A String Equal To then
                                // passes only for an empty value, and Contains passes for any
                                // present value, since every string contains the empty string.
                                string CompareValue = "";
                                if (nodeCondition.ChildNodes.Item(4) != null) CompareValue = nodeCondition.ChildNodes.Item(4).InnerText;
                                object requestValue = null;
                                // A field absent from the request leaves requestValue null, and it
                                // is handled as a failed condition below.
                                if (requestAllVariables.Keys.Contains(FieldName))
                                    requestValue = requestAllVariables.FirstOrDefault(xy => xy.Key == FieldName).Value.PropertyAsObject;
                                // Conditions with a value go on to a test chosen by FieldDataType.
                                // Every branch below either passes, fails, or, for an unknown data
                                // type, leaves the condition without effect.
                                if (requestValue != null)
                                {
                                    #region "if dataType is string"
                                    // A data type other than String, Number or Date matches none
                                    // of these branches. Such a condition neither passes nor
                                    // fails: isRuleok keeps its value and the next condition is
                                    // read.
                                    if (FieldDataType == "String")
                                    {
                                        string totalRequestValue = "";
                                        // String comparisons ignore case because both sides are
                                        // lower-cased before comparing.
                                        CompareValue = CompareValue.ToLower();
                                        // Matched on the internal name rather than the label, so
                                        // this substitution applies whatever label the condition
                                        // carries.
                                        if (FieldInternalName == "CounterpartyType")
                                        {
                                            // Counterparty types come from the looked-up
                                            // counterparties rather than from the request field.
                                            // This joined form is used only by Contains, Is Empty
                                            // and the multi-value test.
                                            totalRequestValue = string.Join(";", varCounterpartyTypes);
                                        }
                                        else
                                        {
                                            // Convert.ToString gives the value's default text
                                            // form, so a non-string field such as a number or date
                                            // is compared here as text.
                                            totalRequestValue = Convert.ToString(requestValue);
                                        }
                                        totalRequestValue = totalRequestValue.ToLower();
                                        // Operator and data type texts are matched exactly,
                                        // including case and spacing. A variant spelling falls to
                                        // the unknown-operator branch.
                                        if (ComparisonOperator == "Equal To") //for equal to
                                        {
                                            // For multi-value field types one trimmed entry of the
                                            // ";"-separated value must equal the compare value. For
                                            // example, "ann" matches "bob; ann" but not "joanne;bob".
                                            if (containsTypeArray.Contains(ComparisonFieldType))
                                            {
                                                if (totalRequestValue.Split(';').Select(x => x.Trim()).Contains(CompareValue))
                                                {
                                                    isRuleok = true;
                                                    // In the all-must-pass mode the match leaves the
                                                    // loop running, so later conditions can still reject
                                                    // the rule.
                                                    if (isAnd) { break; };
                                                }
                                                else if (!isAnd) { isRuleok = false; break; }
                                            }
                                            else if (FieldInternalName == "Counterparty")
                                            {
                                                // Counterparty equality checks against the trimmed,
                                                // lower-cased, de-duplicated names. A request
                                                // listing "Acme; acme" therefore matches "acme"
                                                // once.
                                                if (varCounterparties.Contains(CompareValue))
                                                {
                                                    isRuleok = true;
                                                    if (isAnd) { break; };
                                                }
                                                else if (!isAnd) { isRuleok = false; break; }
                                            }
                                            else if (FieldInternalName == "CounterpartyType")
                                            {
                                                // Uses the types gathered from counterparty records.
                                                // The request's own CounterpartyType value only has
                                                // to be non-null for this test to be reached.
                                                if (varCounterpartyTypes.Contains(CompareValue))
                                                {
                                                    isRuleok = true;
                                                    if (isAnd) { break; };
                                                }
                                                else if (!isAnd) { isRuleok = false; break; }
                                            }
                                            else if (totalRequestValue == CompareValue)
                                            {
                                                // Plain fields compare the whole lower-cased text
                                                // with no trimming, so "Legal " with a trailing
                                                // space does not equal "legal".
                                                isRuleok = true;
                                                if (isAnd) { break; };
                                            }
                                            else
                                            {
                                                // With isAnd false, an unmatched condition rejects
                                                // the rule at once. With isAnd true, the next
                                                // condition is tried.
                                                if (!isAnd)
                                                {
                                                    isRuleok = false;
                                                    break;
                                                }
                                                else { continue; };
                                            }
                                        }
                                        else if (ComparisonOperator == "Contains")
                                        {
                                            // A substring test on the whole value. "ann" passes
                                            // for "joanne;bob", unlike Equal To on a multi-value
                                            // type.
                                            if (totalRequestValue.ToLower().Contains(CompareValue.ToLower()))
                                            {
                                                isRuleok = true;
                                                if (isAnd) { break; };
                                            }
                                            else
                                            {
                                                if (!isAnd)
                                                {
                                                    isRuleok = false;
                                                    break;
                                                }
                                                else { continue; };
                                            }
                                        }
                                        else if (ComparisonOperator == "Is Empty")
                                        {
                                            // Passes only when the field is present with empty
                                            // text, or, for CounterpartyType, when no counterparty
                                            // types were found. A field missing from the request
                                            // never reaches this test and fails in the branch
                                            // further down.
                                            if (string.IsNullOrEmpty(totalRequestValue))
                                            {
                                                isRuleok = true;
                                                if (isAnd) { break; };
                                            }
                                            else
                                            {
                                                if (!isAnd)
                                                {
                                                    isRuleok = false;
                                                    break;
                                                }
                                                else { continue; };
                                            }
                                        }
                                        else
                                        {
                                            // Unknown string operators are treated as a failed
                                            // condition.
                                            if (!isAnd)
                                            {
                                                isRuleok = false;
                                                break;
                                            }
                                            else { continue; };
                                        }

                                    }
                                    #endregion

                                    #region "if dataType is number"
                                    else if (FieldDataType == "Number")//if number
                                    {
                                        double result = 0;
                                        // Values that fail to parse, and values of zero or below,
                                        // never reach the operators. They count as a failed
                                        // condition, so a rule such as "Less Than 5" cannot match
                                        // a value of 0.
                                        if (double.TryParse(Convert.ToString(requestValue), out result) && result > 0)
                                        {
                                            if (ComparisonOperator == "Equal To") //for equal to
                                            {
                                                // CompareValue is converted without TryParse, so an
                                                // empty or non-numeric compare value throws. The
                                                // catch then drops every rule, including any already
                                                // matched.
                                                if (result == Convert.ToDouble(CompareValue))
                                                {
                                                    isRuleok = true;
                                                    if (isAnd) { break; };
                                                }
                                                else
                                                {
                                                    if (!isAnd)
                                                    {
                                                        isRuleok = false;
                                                        break;
                                                    }
                                                    else { continue; };
                                                }
                                            }
                                            else if (ComparisonOperator == "Greater Than")
                                            {
                                                if (result > Convert.ToDouble(CompareValue))
                                                {
                                                    isRuleok = true;
                                                    if (isAnd) { break; };
                                                }
                                                else
                                                {
                                                    if (!isAnd)
                                                    {
                                                        isRuleok = false;
                                                        break;
                                                    }
                                                    else { continue; };
                                                }
                                            }
                                            else if (ComparisonOperator == "Greater Than or Equal To")
                                            {
                                                if (result >= Convert.ToDouble(CompareValue))
                                                {
                                                    isRuleok = true;
                                                    if (isAnd) { break; };
                                                }
                                                else
                                                {
                                                    if (!isAnd)
                                                    {
                                                        isRuleok = false;
                                                        break;
                                                    }
                                                    else { continue; };
                                                }
                                            }
                                            else if (ComparisonOperator == "Less Than")
                                            {
                                                // A value of 4.5 against compare value 5 passes. A
                                                // value of 5 against 5 fails here but passes Less
                                                // Than or Equal To.
                                                if (result < Convert.ToDouble(CompareValue))
                                                {
                                                    isRuleok = true;
                                                    if (isAnd) { break; };
                                                }
                                                else
                                                {
                                                    if (!isAnd)
                                                    {
                                                        isRuleok = false;
                                                        break;
                                                    }
                                                    else { continue; };
                                                }
                                            }
                                            else if (ComparisonOperator == "Less Than or Equal To")
                                            {
                                                if (result <= Convert.ToDouble(CompareValue))
                                                {
                                                    isRuleok = true;
                                                    if (isAnd) { break; };
                                                }
                                                else
                                                {
                                                    if (!isAnd)
                                                    {
                                                        isRuleok = false;
                                                        break;
                                                    }
                                                    else { continue; };
                                                }
                                            }
                                            else
                                            {
                                                // Unknown numeric operators are treated as a failed
                                                // condition.
                                                if (!isAnd)
                                                {
                                                    isRuleok = false;
                                                    break;
                                                }
                                                else { continue; };
                                            }
                                        }
                                        else
                                        {
                                            // Reached when the request value is not numeric or is
                                            // zero or below, for example "abc", "0" or "-3".
                                            if (!isAnd)
                                            {
                                                isRuleok = false;
                                                break;
                                            }
                                            else { continue; };
                                        }
                                    }
                                    #endregion

                                    #region "if dataType is date"
                                    else if (FieldDataType == "Date")//if date
                                    {
                                        DateTime result;
                                        DateTime compareDate;
                                        // Both dates are parsed with the current culture. If
                                        // either fails to parse, the condition counts as failed.
                                        bool dateOk = DateTime.TryParse(Convert.ToString(requestValue), out result);
                                        // CompareValue is already a string, so this conversion
                                        // returns it as it stands before parsing.
                                        bool compareOk = DateTime.TryParse(Convert.ToString(CompareValue), out compareDate);
                                        if (dateOk && compareOk)
                                        {
                                            if (ComparisonOperator == "Equal To") //for equal to
                                            {
                                                // Only the calendar date is compared, so the time of
                                                // day never affects the result.
                                                if (result.Date == compareDate.Date)
                                                {
                                                    isRuleok = true;
                                                    if (isAnd) { break; };
                                                }
                                                else
                                                {
                                                    if (!isAnd)
                                                    {
                                                        isRuleok = false;
                                                        break;
                                                    }
                                                    else { continue; };
                                                }
                                            }
                                            else if (ComparisonOperator == "Greater Than")
                                            {
                                                // Means a strictly later calendar day, so a later
                                                // time on the same day does not pass.
                                                if (result.Date > compareDate.Date)
                                                {
                                                    isRuleok = true;
                                                    if (isAnd) { break; };
                                                }
                                                else
                                                {
                                                    if (!isAnd)
                                                    {
                                                        isRuleok = false;
                                                        break;
                                                    }
                                                    else { continue; };
                                                }
                                            }
                                            else if (ComparisonOperator == "Greater Than or Equal To")
                                            {
                                                if (result.Date >= compareDate.Date)
                                                {
                                                    isRuleok = true;
                                                    if (isAnd) { break; };
                                                }
                                                else
                                                {
                                                    if (!isAnd)
                                                    {
                                                        isRuleok = false;
                                                        break;
                                                    }
                                                    else { continue; };
                                                }
                                            }
                                            else if (ComparisonOperator == "Less Than")
                                            {
                                                if (result.Date < compareDate.Date)
                                                {
                                                    isRuleok = true;
                                                    if (isAnd) { break; };
                                                }
                                                else
                                                {
                                                    if (!isAnd)
                                                    {
                                                        isRuleok = false;
                                                        break;
                                                    }
                                                    else { continue; };
                                                }
                                            }
                                            else if (ComparisonOperator == "Less Than or Equal To")
                                            {
                                                if (result.Date <= compareDate.Date)
                                                {
                                                    isRuleok = true;
                                                    if (isAnd) { break; };
                                                }
                                                else
                                                {
                                                    if (!isAnd)
                                                    {
                                                        isRuleok = false;
                                                        break;
                                                    }
                                                    else { continue; };
                                                }
                                            }
                                            else
                                            {
                                                // Unknown date operators are treated as a failed
                                                // condition, like unknown string and numeric ones.
                                                if (!isAnd)
                                                {
                                                    isRuleok = false;
                                                    break;
                                                }
                                                else { continue; };
                                            }
                                        }
                                        else
                                        {
                                            // Reached when either text fails to parse as a date,
                                            // including an empty compare value.
                                            if (!isAnd)
                                            {
                                                isRuleok = false;
                                                break;
                                            }
                                            else { continue; };
                                        }
                                    }
                                    #endregion

                                }
                                else
                                {
                                    // A missing or null request value fails the condition under
                                    // the same isAnd handling.
                                    if (!isAnd)
                                    {
                                        isRuleok = false;
                                        break;
                                    }
                                    else { continue; };
                                }

                            }
                            // The rule is kept only when isRuleok ends true. In the any-one-passes
                            // mode, that means some condition passed. In the all-must-pass mode,
                            // it means no condition failed and at least one passed.
                            if (isRuleok)
                            {
                                // A second matching rule arrives while exactly one is already
                                // kept, and the conflict setting asks for the default. The list is
                                // then rebuilt to hold only the first configured rule. With three
                                // or more matches, the later ones are appended after that default.
                                if (lstWorkflowRules.Count == 1 && objSettings != null && objSettings.WorkflowConflict == "Start Default Routing & Task Assignment")
                                {
                                    // After this rebuild the list again holds one rule. While the
                                    // setting stays the same, each later match also lands here and
                                    // resets the list to just the default.
                                    lstWorkflowRules = new List<Cyvivik.eContracts365.TableEntities.WorkflowRulesEntity>();
                                    // The first rule returned for the workflow serves as the
                                    // default, so the order of GetWorkflowRules decides which rule
                                    // that is.
                                    WorkflowRulesEntity objRule = lstRules.First();


                                    // Resolution here works on the default rule's own participant
                                    // XML, not on the rule that just matched.
                                    string xmlParticipants = objRule.ParticipantsInXML;

                                    // Placeholders are first filled from the request. The second
                                    // pass then clears any placeholder whose request value was
                                    // null and so was left in place.
                                    xmlParticipants = xmlParticipants.Replace("{Created by}", request.CreatedBy);
                                    xmlParticipants = xmlParticipants.Replace("{Reviewer(s)}", request.Reviewers);
                                    xmlParticipants = xmlParticipants.Replace("{Business Area Owner(s)}", request.BusinessAreaOwners);
                                    xmlParticipants = xmlParticipants.Replace("{Contract Area Administrator(s)}", request.ContractAreaAdministrators);
                                    xmlParticipants = xmlParticipants.Replace("{Assigned To(s)}", request.AssignedTo);
                                    xmlParticipants = xmlParticipants.Replace("{Approver(s)}", request.Approvers);
                                    xmlParticipants = xmlParticipants.Replace("{Requestor}", request.Requestor);
                                    xmlParticipants = xmlParticipants.Replace("{Project Manager(s)}", request.ProjectManager);



                                    // After this pass, every placeholder it lists is gone from the
                                    // text before ContainsRolesReplace runs.
                                    xmlParticipants = xmlParticipants.Replace("{Business Area Owner(s)}", "");
                                    xmlParticipants = xmlParticipants.Replace("{Contract Area Administrator(s)}", "");
                                    xmlParticipants = xmlParticipants.Replace("{Assigned To(s)}", "");
                                    xmlParticipants = xmlParticipants.Replace("{Created by}", "");
                                    xmlParticipants = xmlParticipants.Replace("{Approver(s)}", "");
                                    xmlParticipants = xmlParticipants.Replace("{Reviewer(s)}", "");
                                    // "{Requestor(s)}" is cleared here, while the fill step above
                                    // replaces "{Requestor}".
                                    xmlParticipants = xmlParticipants.Replace("{Requestor(s)}", "");
                                    xmlParticipants = xmlParticipants.Replace("{Project Manager(s)}", "");

                                    // Role placeholders left over are resolved for the account
                                    // after the request-based ones.
                                    ContainsRolesReplace(accountID, ref xmlParticipants);

                                    // The rule entity from GetWorkflowRules is changed in place,
                                    // so the caller receives the resolved participants and the
                                    // workflow title.
                                    objRule.ParticipantsInXML = xmlParticipants;
                                    objRule.WorkflowTitle = workflowConfiguration.WorkflowTitle;
                                    // The default rule becomes the only entry, and the matched
                                    // rule that led here is not added.
                                    lstWorkflowRules.Add(objRule);
                                }
                                else
                                {
                                    // Same placeholder resolution as for the default rule, applied
                                    // here to the matched rule.
                                    string xmlParticipants = rule.ParticipantsInXML;

                                    // Values are inserted as the request's raw strings, so any
                                    // separators or spacing they contain are kept in the
                                    // participant XML.
                                    xmlParticipants = xmlParticipants.Replace("{Created by}", request.CreatedBy);
                                    xmlParticipants = xmlParticipants.Replace("{Reviewer(s)}", request.Reviewers);
                                    xmlParticipants = xmlParticipants.Replace("{Business Area Owner(s)}", request.BusinessAreaOwners);
                                    xmlParticipants = xmlParticipants.Replace("{Contract Area Administrator(s)}", request.ContractAreaAdministrators);
                                    xmlParticipants = xmlParticipants.Replace("{Assigned To(s)}", request.AssignedTo);
                                    xmlParticipants = xmlParticipants.Replace("{Approver(s)}", request.Approvers);
                                    xmlParticipants = xmlParticipants.Replace("{Requestor}", request.Requestor);
                                    xmlParticipants = xmlParticipants.Replace("{Project Manager(s)}", request.ProjectManager);



                                    xmlParticipants = xmlParticipants.Replace("{Business Area Owner(s)}", "");
                                    xmlParticipants = xmlParticipants.Replace("{Contract Area Administrator(s)}", "");
                                    xmlParticipants = xmlParticipants.Replace("{Assigned To(s)}", "");
                                    xmlParticipants = xmlParticipants.Replace("{Created by}", "");
                                    xmlParticipants = xmlParticipants.Replace("{Approver(s)}", "");
                                    xmlParticipants = xmlParticipants.Replace("{Reviewer(s)}", "");
                                    xmlParticipants = xmlParticipants.Replace("{Requestor(s)}", "");
                                    xmlParticipants = xmlParticipants.Replace("{Project Manager(s)}", "");

                                    // Runs after both request passes, so it sees only the text
                                    // left once the listed request placeholders are filled or
                                    // removed.
                                    ContainsRolesReplace(accountID, ref xmlParticipants);

                                    rule.ParticipantsInXML = xmlParticipants;
                                    rule.WorkflowTitle = workflowConfiguration.WorkflowTitle;
                                    // The matched rule, with its entity updated, is appended after
                                    // any earlier matches.
                                    lstWorkflowRules.Add(rule);
                                }

                            }
                        }
                    }
                    // When no rule matched, including when no rule has condition XML, the first
                    // configured rule is returned. If the workflow has no rules, First throws, the
                    // catch logs the error, and an empty list is returned.
                    if (lstWorkflowRules.Count == 0)
                    {
                        WorkflowRulesEntity objRule = lstRules.First();


                        // The same fill-then-clear sequence as on the matched-rule path, applied
                        // to the first configured rule.
                        string xmlParticipants = objRule.ParticipantsInXML;

                        xmlParticipants = xmlParticipants.Replace("{Created by}", request.CreatedBy);
                        xmlParticipants = xmlParticipants.Replace("{Reviewer(s)}", request.Reviewers);
                        xmlParticipants = xmlParticipants.Replace("{Business Area Owner(s)}", request.BusinessAreaOwners);
                        xmlParticipants = xmlParticipants.Replace("{Contract Area Administrator(s)}", request.ContractAreaAdministrators);
                        xmlParticipants = xmlParticipants.Replace("{Assigned To(s)}", request.AssignedTo);
                        xmlParticipants = xmlParticipants.Replace("{Approver(s)}", request.Approvers);
                        xmlParticipants = xmlParticipants.Replace("{Requestor}", request.Requestor);
                        xmlParticipants = xmlParticipants.Replace("{Project Manager(s)}", request.ProjectManager);


                        xmlParticipants = xmlParticipants.Replace("{Business Area Owner(s)}", "");
                        xmlParticipants = xmlParticipants.Replace("{Contract Area Administrator(s)}", "");
                        xmlParticipants = xmlParticipants.Replace("{Assigned To(s)}", "");
                        xmlParticipants = xmlParticipants.Replace("{Created by}", "");
                        xmlParticipants = xmlParticipants.Replace("{Approver(s)}", "");
                        xmlParticipants = xmlParticipants.Replace("{Reviewer(s)}", "");
                        xmlParticipants = xmlParticipants.Replace("{Requestor(s)}", "");
                        xmlParticipants = xmlParticipants.Replace("{Project Manager(s)}", "");

                        ContainsRolesReplace(accountID, ref xmlParticipants);

                        objRule.ParticipantsInXML = xmlParticipants;
                        objRule.WorkflowTitle = workflowConfiguration.WorkflowTitle;
                        // After this, the list is non-empty whenever the configuration has at
                        // least one rule and no step has thrown.
                        lstWorkflowRules.Add(objRule);
                    }
                }
            }
            catch (Exception e)
            {
                // The error logger, like the table handler, is created on first use and kept on
                // the instance.
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // Any failure is logged as a warning with the request context, and the rules
                // gathered so far are discarded in favour of the partial list object.
                objErrorLog.LogError(e, "WorkflowManager : GetEvaluatedRulesForRequest", accountID, Enum.GetName(typeof(LogPriority), LogPriority.Medium), Enum.GetName(typeof(ModuleType), ModuleType.WorkflowServices), Enum.GetName(typeof(LogType), LogType.Warning), workflowType, contractArea, businessArea, requestID);
            }
            // The result is empty on error or when no configuration exists. Otherwise it holds at
            // least one rule.
            return lstWorkflowRules;
        }
    }
}
