/*
 * Chooses which workflow rules apply to one contract. It finds the default workflow for the
 * account, workflow type, contract area and business area, then loads the contract row from the
 * Contracts table along with its full keyed property set, and builds lowercase lists of the
 * contract's counterparties, related contracts and counterparty types. Each rule of that workflow
 * is tested by reading WorkflowCondition elements from its ConditionInXML and comparing the named
 * contract field as text, number or date. Each matching rule has the role placeholders in its
 * ParticipantsInXML filled from the contract and passed through ContainsRolesReplace, and it
 * receives the workflow title. If no rule matches, the workflow's first rule is returned instead.
 * An exception is logged through the shared error log field, and the list built so far is
 * returned.
 */
using Cyvivik.eContracts365.StorageHandler;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Cyvivik.eContracts365.TableEntities;
using Microsoft.WindowsAzure.Storage.Table;
using Cyvivik.eContracts365.RequestManager;
using System.Xml;
using Cyvivik.eContracts365.ContractManager;
using Cyvivik.eContracts365.DocumentManager;
using Cyvivik.eContracts365.oAuthManager;
using Cyvivik.eContracts365.CounterpartyManager;
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.AccountManager;

namespace Cyvivik.eContracts365.WorkflowManager
{
    public partial class WorkflowManager 
    {
     

        /// <summary>
        /// Get a list that contains all filtered records.
        /// </summary>
        private List<WorkflowRulesEntity> GetEvaluatedRulesForContract(string accountID, string workflowType, string contractArea, string businessArea, string contractID)
        {
            // Result list. It stays empty when no default workflow exists, and it is returned as
            // it stands, possibly partly filled, when an exception is caught below.
            var arrLstReturn = new List<WorkflowRulesEntity>();
            // FieldType values that make an "Equal To" string condition test one entry of a
            // ";"-separated stored value instead of the whole text.
            string[] arrMultiSelectFields = { "User", "Lookup (Multi Select)", "Multi- Choice (Dropdown)", "Multi- Choice (Browse)" };

            try
            {
                // The table storage handler is a shared field created on first use, so later calls
                // on the same instance reuse it.
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                //Get Workflow based on Account,WorkflowType, Contract Area and Business Area.
                WorkflowConfigurationsEntity objWorkflowConfiguration = null;
                // When no default workflow is found for this combination, everything below is
                // skipped and an empty list is returned.
                objWorkflowConfiguration = GetDefaultWorkflow(accountID, workflowType, contractArea, businessArea);

                // Used only to fetch the contract's full property set by account and contract ID.
                ContractManager.ContractManager objCntr = new ContractManager.ContractManager();

                if (objWorkflowConfiguration != null)
                {
                    ContractsEntity objContractsEntity = null;

                    //Get Contract Details from Contracts Table
                    IContractsEntity objContractsEntityAll = null;

                    CounterpartyEntity objCounterpartyType = null;

                    // The table is created if missing before the query runs.
                    Microsoft.WindowsAzure.Storage.Table.CloudTable table = objTableStorage.GetTableReference("Contracts");
                    table.CreateIfNotExists();

                    // Both the account (PartitionKey) and the contract ID (RowKey) must match
                    // exactly.
                    string filterByPartitionKey = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID);
                    string filterByRowKey = TableQuery.GenerateFilterCondition("RowKey", QueryComparisons.Equal, contractID);
                    string filterCondition = TableQuery.CombineFilters(filterByPartitionKey, "and", filterByRowKey);

                    TableQuery<ContractsEntity> query = new TableQuery<ContractsEntity>().Where(filterCondition);
                    // First() throws when no row matches, which sends control to the catch block
                    // and returns an empty list.
                    objContractsEntity = table.ExecuteQuery(query).First();

                    // This keyed property set lets a condition look up any contract field by its
                    // internal name, while the typed entity above supplies named fields such as
                    // Counterparty and the role fields used for placeholders.
                    objContractsEntityAll = objCntr.GetContractDetailsAll(accountID, contractID);

                    // Empty defaults keep the Contains lookups below working when the contract has
                    // no counterparty.
                    string[] arrCounterpartyType = new string[] { };
                    string[] arrRelatedContract = new string[] { };

                    // Related contract IDs are split on ";", with empty entries dropped before
                    // each is trimmed and lowercased, so they can be compared with a lowercased
                    // rule value.
                    arrRelatedContract = objContractsEntity.RelatedContracts.Split(';').Where(x => !string.IsNullOrEmpty(x)).Select(x => x.Trim().ToLower()).ToArray();

                    // A null Counterparty becomes an empty array. For example, " C1 ;c2;;c1" gives
                    // ["c1", "c2"] after trimming, lowercasing, dropping blanks and removing
                    // duplicates.
                    string[] arrCounterpaerty = (objContractsEntity.Counterparty ?? "").Split(';');
                    arrCounterpaerty = arrCounterpaerty.Where(n => n.Trim() != "").Select(n => n.Trim().ToLower()).Distinct().ToArray();

                    if (!string.IsNullOrEmpty(objContractsEntity.Counterparty))
                    {
                        CounterpartyManager.CounterpartyManager objCPManager = new CounterpartyManager.CounterpartyManager();

                        string counterpartytype = "";
                        foreach (var cpName in arrCounterpaerty)
                        {
                            // Each lowercased counterparty name is looked up for the account, and
                            // names with no stored detail are skipped.
                            objCounterpartyType = objCPManager.GetCounterpartyDetailByName(accountID, cpName);
                            if (objCounterpartyType != null)
                                counterpartytype = counterpartytype + objCounterpartyType.CounterpartyType + ";";
                        }

                        // The collected types are split, trimmed, lowercased and de-duplicated.
                        // For example, two counterparties both of type "Vendor" plus one of type
                        // "Partner" give ["vendor", "partner"].
                        arrCounterpartyType = counterpartytype.Split(';');
                        arrCounterpartyType = arrCounterpartyType.Where(n => n.Trim() != "").Select(n => n.Trim().ToLower()).Distinct().ToArray();
                    }


                    //Get Workflow Settings.
                    WorkflowSettingsEntity objWorkflowSettings = null;
                    // The settings may be null. They are read only when deciding how a second
                    // matching rule is handled.
                    objWorkflowSettings = GetWorkflowSettings(accountID);


                    //Get Rule based on Workflow PartitionKey.
                    IEnumerable<WorkflowRulesEntity> lstRules = GetWorkflowRules(accountID, objWorkflowConfiguration.RowKey);

                    foreach (var rRules in lstRules)
                    {
                        // isAND starts true and is cleared only by the operator text below. While
                        // true, the first met condition ends the loop with a match. While false,
                        // the first failed condition ends the loop with no match.
                        bool isAND = true;
                        bool IsConditionTrue = false;

                        // An exact, case-sensitive comparison: any other operator text keeps isAND
                        // true.
                        if (rRules.Operator == "Only when all conditions are met") isAND = false;

                        // A rule with empty ConditionInXML is skipped entirely, so it can only be
                        // returned through the default fallback.
                        var xmlDoc = new XmlDocument();
                        //If there is no condition in XML then event will not fire
                        if (!string.IsNullOrEmpty(rRules.ConditionInXML))
                        {
                            // Malformed XML throws here, which ends the whole evaluation in the
                            // catch block.
                            xmlDoc.LoadXml(rRules.ConditionInXML);
                            // Matches WorkflowCondition elements at any depth, in document order.
                            // If there are none, IsConditionTrue stays false and the rule does not
                            // match.
                            var nodes = xmlDoc.SelectNodes("//WorkflowCondition");
                            foreach (XmlNode node in nodes)
                            {
                                // Reset for each condition, so a previous condition's result
                                // cannot carry into this one.
                                IsConditionTrue = false;
                                //Get Condition Values from XML.
                                string andOr = node.ChildNodes.Item(0).InnerText;
                                // Children are read by position, not by name: 0 and-or text, 1
                                // field internal name, 2 data type, 3 condition, 4 value, 5 field
                                // type. Item returns null past the last child, so positions 0 to 3
                                // must exist, while 4 and 5 fall back to empty.
                                string FieldInternalName = node.ChildNodes.Item(1).InnerText;
                                string dataType = node.ChildNodes.Item(2).InnerText;
                                string condition = node.ChildNodes.Item(3).InnerText;
                                string FieldType = node.ChildNodes.Item(5) != null ? node.ChildNodes.Item(5).InnerText : "";
                                // A "-" field type is treated the same as no field type.
                                if (FieldType == "-") FieldType = "";
                                string value = "";
                                if (node.ChildNodes.Item(4) != null) value = node.ChildNodes.Item(4).InnerText;

                                //Get Field Value from Contracts Entity.
                                object objgetvalue = null;

                                // The field value is only read when the internal name is a key of
                                // the contract's property set. Otherwise it stays null and only
                                // "Is Empty" can hold.
                                if (objContractsEntityAll.Keys.Contains(FieldInternalName))
                                    objgetvalue = objContractsEntityAll.FirstOrDefault(xy => xy.Key == FieldInternalName).Value.PropertyAsObject;

                                if (objgetvalue != null)
                                {
                                    // String comparisons lowercase both sides, so they ignore
                                    // case.
                                    if (dataType == "String")
                                    {
                                        string strValue = "";
                                        value = value.ToLower();

                                        // For CounterpartyType the stored value is ignored. The
                                        // counterparty types resolved above are joined with ";"
                                        // instead.
                                        if (FieldInternalName == "CounterpartyType")
                                        {
                                            strValue = string.Join(";", arrCounterpartyType);
                                        }
                                        else
                                        {
                                            strValue = Convert.ToString(objgetvalue);
                                        }

                                        strValue = strValue.ToLower();

                                        // Within "Equal To", the multi-select FieldType check
                                        // comes before the field-name checks. A Counterparty field
                                        // stored with a multi-select type is therefore matched
                                        // against its stored text rather than the parsed list.
                                        if (condition == "Equal To")
                                        {
                                            if (arrMultiSelectFields.Contains(FieldType))
                                            {
                                                // For multi-select field types, "Equal To" holds
                                                // when one trimmed entry of the ";"-separated
                                                // stored value equals the value, so "ann" matches
                                                // "bob; ann" but not "joanna;bob".
                                                if (strValue.Split(';').Select(x => x.Trim()).Contains(value))
                                                {
                                                    IsConditionTrue = true;
                                                    // With isAND true, one met condition decides the
                                                    // rule, so the loop stops. Otherwise evaluation
                                                    // moves on to the next condition.
                                                    if (isAND)
                                                    {
                                                        break;
                                                    }
                                                }
                                            }
                                            else if (FieldInternalName == "Counterparty")     //Multi Select Check
                                            {
                                                // Counterparty, RelatedContract and CounterpartyType
                                                // use an exact match against one trimmed, lowercased
                                                // element, as multi-select field types do.
                                                if (arrCounterpaerty.Contains(value))
                                                {
                                                    IsConditionTrue = true;
                                                    if (isAND)
                                                    {
                                                        break;
                                                    }
                                                }
                                            }
                                            else if (FieldInternalName == "RelatedContract")     //Multi Select Check
                                            {
                                                // Matches when the lowercased rule value equals one
                                                // of the related contract IDs exactly.
                                                if (arrRelatedContract.Contains(value))
                                                {
                                                    IsConditionTrue = true;
                                                    if (isAND)
                                                    {
                                                        break;
                                                    }
                                                }
                                            }
                                            else if (FieldInternalName == "CounterpartyType")     //Multi Select Check
                                            {
                                                // Matches when the rule value equals any one of the
                                                // counterparty types resolved from the contract's
                                                // counterparties.
                                                if (arrCounterpartyType.Contains(value))
                                                {
                                                    IsConditionTrue = true;
                                                    if (isAND)
                                                    {
                                                        break;
                                                    }
                                                }
                                            }
                                            else if (strValue == value)
                                            {
                                                IsConditionTrue = true;
                                                if (isAND)
                                                {
                                                    break;
                                                }
                                            }
                                            else
                                            {
                                                // A plain mismatch ends the loop only when isAND is
                                                // false. With isAND true, the next condition still
                                                // gets a chance.
                                                if (!isAND)
                                                {
                                                    IsConditionTrue = false;
                                                    break;
                                                }
                                            }

                                            if (IsConditionTrue == true && isAND == true)
                                            {
                                                break;
                                            }
                                        }
                                        else if (condition == "Contains" && strValue.ToLower().Contains(value.ToLower()))
                                        {
                                            // "Contains" is a case-insensitive substring test on
                                            // the whole stored text, with no splitting of
                                            // multi-select values, so "ann" matches "joanna;bob".
                                            // An empty rule value always matches.
                                            IsConditionTrue = true;
                                            if (isAND)
                                            {
                                                break;
                                            }
                                        }
                                        else if (condition == "Is Empty" && string.IsNullOrEmpty(strValue))
                                        {
                                            // With a non-null value, "Is Empty" holds only when
                                            // its text is empty. For CounterpartyType, that is
                                            // when no counterparty type was resolved.
                                            IsConditionTrue = true;
                                            if (isAND)
                                            {
                                                break;
                                            }
                                        }
                                        else
                                        {
                                            // Condition names other than the three above also land
                                            // here for strings, so they never hold.
                                            if (!isAND)
                                            {
                                                IsConditionTrue = false;
                                                break;
                                            }
                                        }

                                    }
                                    else if (dataType == "Number")
                                    {
                                        double parentInfo = 0;
                                        // The stored value must parse as a double and be greater
                                        // than zero. A stored 0 or -3 fails every numeric
                                        // condition, including "Less Than 5".
                                        if (double.TryParse(Convert.ToString(objgetvalue), out parentInfo) && parentInfo > 0)
                                        {
                                            // The rule value is converted only when its condition
                                            // name matches, because && short-circuits. A
                                            // non-numeric rule value then throws and ends the
                                            // whole evaluation in the catch block.
                                            if (condition == "Equal To" && parentInfo == Convert.ToDouble(value))
                                            {
                                                IsConditionTrue = true;
                                                if (isAND)
                                                {
                                                    break;
                                                }
                                            }
                                            else if (condition == "Greater Than" && parentInfo > Convert.ToDouble(value))
                                            {
                                                IsConditionTrue = true;
                                                if (isAND)
                                                {
                                                    break;
                                                }
                                            }
                                            else if (condition == "Greater Than or Equal To" && parentInfo >= Convert.ToDouble(value))
                                            {
                                                IsConditionTrue = true;
                                                if (isAND)
                                                {
                                                    break;
                                                }
                                            }
                                            else if (condition == "Less Than" && parentInfo < Convert.ToDouble(value))
                                            {
                                                IsConditionTrue = true;
                                                if (isAND)
                                                {
                                                    break;
                                                }
                                            }
                                            else if (condition == "Less Than or Equal To" && parentInfo <= Convert.ToDouble(value))
                                            {
                                                IsConditionTrue = true;
                                                if (isAND)
                                                {
                                                    break;
                                                }
                                            }
                                            else
                                            {
                                                if (!isAND)
                                                {
                                                    IsConditionTrue = false;
                                                    break;
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // Reached when the stored value is not numeric or not
                                            // positive, which counts as a failed condition.
                                            if (!isAND)
                                            {
                                                IsConditionTrue = false;
                                                break;
                                            }
                                        }
                                    }
                                    else if (dataType == "Date")
                                    {
                                        DateTime parentInfoTime, currentInfoTime;
                                        // Both the stored value and the rule value are parsed as
                                        // dates using the current culture.
                                        bool isDate1 = DateTime.TryParse(Convert.ToString(objgetvalue), out parentInfoTime);
                                        bool isDate2 = DateTime.TryParse(Convert.ToString(value), out currentInfoTime);

                                        if (isDate1 && isDate2)
                                        {
                                            // Only the date parts are compared, so a stored value
                                            // of 3 PM on a given day is "Equal To" a rule value of
                                            // midnight on that same day.
                                            if (condition == "Equal To" && parentInfoTime.Date == currentInfoTime.Date)
                                            {
                                                IsConditionTrue = true;
                                                if (isAND)
                                                {
                                                    break;
                                                }
                                            }
                                            else if (condition == "Greater Than" && parentInfoTime.Date > currentInfoTime.Date)
                                            {
                                                IsConditionTrue = true;
                                                if (isAND)
                                                {
                                                    break;
                                                }
                                            }
                                            else if (condition == "Greater Than or Equal To" && parentInfoTime.Date >= currentInfoTime.Date)
                                            {
                                                IsConditionTrue = true;
                                                if (isAND)
                                                {
                                                    break;
                                                }
                                            }
                                            else if (condition == "Less Than" && parentInfoTime.Date < currentInfoTime.Date)
                                            {
                                                IsConditionTrue = true;
                                                if (isAND)
                                                {
                                                    break;
                                                }
                                            }
                                            else if (condition == "Less Than or Equal To" && parentInfoTime.Date <= currentInfoTime.Date)
                                            {
                                                IsConditionTrue = true;
                                                if (isAND)
                                                {
                                                    break;
                                                }
                                            }
                                            else
                                            {
                                                if (!isAND)
                                                {
                                                    IsConditionTrue = false;
                                                    break;
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // Either side failing to parse as a date counts as a
                                            // failed condition.
                                            if (!isAND)
                                            {
                                                IsConditionTrue = false;
                                                break;
                                            }
                                        }
                                    }

                                }
                                else
                                {
                                    // The field is missing or null here, so only "Is Empty" can
                                    // hold. Data types other than String, Number and Date also
                                    // leave the flag false in the branch above.
                                    if (condition == "Is Empty")
                                    {
                                        IsConditionTrue = true;
                                        if (isAND)
                                        {
                                            break;
                                        }
                                    }
                                    else
                                    if (!isAND)
                                    {
                                        IsConditionTrue = false;
                                        break;
                                    }
                                }

                                //If condition is False - then there is no need to further execution
                                if (IsConditionTrue == false && isAND == false)
                                {
                                    // This catches branches that leave the flag false without
                                    // their own break, such as an unmatched multi-select "Equal
                                    // To" or an unknown data type, so that with isAND false the
                                    // rule fails at once.
                                    break;
                                }

                            }
                            // After the loop the flag holds the last evaluated condition. With
                            // isAND true, [false, true] stops at the second with true. With isAND
                            // false, [true, false, true] stops at the second with false.
                            if (IsConditionTrue)
                            {
                                //Multiple Workflow
                                if (arrLstReturn.Count == 1 && objWorkflowSettings != null && objWorkflowSettings.WorkflowConflict
                                    == "Start Default Routing & Task Assignment")
                                {
                                    // Reached when a rule matches while exactly one rule is
                                    // already collected and the conflict setting asks for default
                                    // routing. The list is cleared and only the workflow's first
                                    // rule is kept. Each later match finds a count of one again
                                    // and repeats this, so the result stays a single rule.
                                    arrLstReturn = new List<WorkflowRulesEntity>();
                                    //Get Participant Info.
                                    WorkflowRulesEntity objDefAuthRules = lstRules.First();
                                    string ParticipantInfo = objDefAuthRules.ParticipantsInXML;

                                    //Decide need to bind or not.
                                    ParticipantInfo = ParticipantInfo.Replace("{Created by}", objContractsEntity.CreatedBy);
                                    // Starting with the {Created by} swap just above, each
                                    // placeholder is replaced by a contract field. {Contract
                                    // Owner(s)} maps to ContractManagers and {Project Manager(s)}
                                    // to ProjectManager. A null field removes the placeholder,
                                    // because string.Replace treats a null new value as empty.
                                    ParticipantInfo = ParticipantInfo.Replace("{Reviewer(s)}", objContractsEntity.Reviewers);
                                    ParticipantInfo = ParticipantInfo.Replace("{Signee(s)}", objContractsEntity.Signees);
                                    ParticipantInfo = ParticipantInfo.Replace("{Business Area Owner(s)}", objContractsEntity.BusinessAreaOwners);
                                    ParticipantInfo = ParticipantInfo.Replace("{Contract Area Administrator(s)}", objContractsEntity.ContractAreaAdministrators);
                                    ParticipantInfo = ParticipantInfo.Replace("{Contract Owner(s)}", objContractsEntity.ContractManagers);
                                    ParticipantInfo = ParticipantInfo.Replace("{Approver(s)}", objContractsEntity.Approvers);
                                    ParticipantInfo = ParticipantInfo.Replace("{Project Manager(s)}", objContractsEntity.ProjectManager);
                                    ParticipantInfo = ParticipantInfo.Replace("{Requestor}", objContractsEntity.Requestor);

                                    // The second pass removes any of these nine placeholders still
                                    // present, so none reaches ContainsRolesReplace.
                                    ParticipantInfo = ParticipantInfo.Replace("{Business Area Owner(s)}", "");
                                    ParticipantInfo = ParticipantInfo.Replace("{Contract Area Administrator(s)}", "");
                                    ParticipantInfo = ParticipantInfo.Replace("{Contract Owner(s)}", "");
                                    ParticipantInfo = ParticipantInfo.Replace("{Created by}", "");
                                    ParticipantInfo = ParticipantInfo.Replace("{Approver(s)}", "");
                                    ParticipantInfo = ParticipantInfo.Replace("{Reviewer(s)}", "");
                                    ParticipantInfo = ParticipantInfo.Replace("{Signee(s)}", "");
                                    ParticipantInfo = ParticipantInfo.Replace("{Project Manager(s)}", "");
                                    ParticipantInfo = ParticipantInfo.Replace("{Requestor}", "");

                                    // The text is passed by ref, and whatever ContainsRolesReplace
                                    // leaves in it is what gets stored on the rule.
                                    ContainsRolesReplace(accountID, ref ParticipantInfo);

                                    // The resolved participants and the workflow title are written
                                    // onto the rule object itself, which is then returned.
                                    objDefAuthRules.ParticipantsInXML = ParticipantInfo;
                                    objDefAuthRules.WorkflowTitle = objWorkflowConfiguration.WorkflowTitle;
                                    arrLstReturn.Add(objDefAuthRules);
                                }
                                else
                                {
                                    //Single Workflow Scenario
                                    //Get Participant Info.
                                    string ParticipantInfo = rRules.ParticipantsInXML;

                                    //Decide need to bind or not.
                                    ParticipantInfo = ParticipantInfo.Replace("{Created by}", objContractsEntity.CreatedBy);
                                    // Same placeholder mapping as in the default-routing branch,
                                    // applied to the matched rule's own participants.
                                    ParticipantInfo = ParticipantInfo.Replace("{Reviewer(s)}", objContractsEntity.Reviewers);
                                    ParticipantInfo = ParticipantInfo.Replace("{Signee(s)}", objContractsEntity.Signees);
                                    ParticipantInfo = ParticipantInfo.Replace("{Business Area Owner(s)}", objContractsEntity.BusinessAreaOwners);
                                    ParticipantInfo = ParticipantInfo.Replace("{Contract Area Administrator(s)}", objContractsEntity.ContractAreaAdministrators);
                                    ParticipantInfo = ParticipantInfo.Replace("{Contract Owner(s)}", objContractsEntity.ContractManagers);
                                    ParticipantInfo = ParticipantInfo.Replace("{Approver(s)}", objContractsEntity.Approvers);
                                    ParticipantInfo = ParticipantInfo.Replace("{Project Manager(s)}", objContractsEntity.ProjectManager);
                                    ParticipantInfo = ParticipantInfo.Replace("{Requestor}", objContractsEntity.Requestor);

                                    // Removes any of these nine placeholders that are still
                                    // present.
                                    ParticipantInfo = ParticipantInfo.Replace("{Business Area Owner(s)}", "");
                                    ParticipantInfo = ParticipantInfo.Replace("{Contract Area Administrator(s)}", "");
                                    ParticipantInfo = ParticipantInfo.Replace("{Contract Owner(s)}", "");
                                    ParticipantInfo = ParticipantInfo.Replace("{Created by}", "");
                                    ParticipantInfo = ParticipantInfo.Replace("{Approver(s)}", "");
                                    ParticipantInfo = ParticipantInfo.Replace("{Reviewer(s)}", "");
                                    ParticipantInfo = ParticipantInfo.Replace("{Signee(s)}", "");
                                    ParticipantInfo = ParticipantInfo.Replace("{Project Manager(s)}", "");
                                    ParticipantInfo = ParticipantInfo.Replace("{Requestor}", "");

                                    ContainsRolesReplace(accountID, ref ParticipantInfo);

                                    // The matched rule object is updated in place and added.
                                    rRules.ParticipantsInXML = ParticipantInfo;
                                    rRules.WorkflowTitle = objWorkflowConfiguration.WorkflowTitle;
                                    // Without the default-routing conflict setting, every matching
                                    // rule is returned.
                                    arrLstReturn.Add(rRules);
                                }
                            }
                        }
                    }
                    #region Default

                    // No rule matched, so the first rule becomes the result. If the workflow has
                    // no rules, First() throws and the catch block returns an empty list.
                    if (arrLstReturn.Count == 0)
                    {
                        // The default rule is the first one in the sequence, the same rule the
                        // conflict branch uses.
                        WorkflowRulesEntity objDefAuthRules = lstRules.First();
                        //Get Participant Info.
                        string ParticipantInfo = objDefAuthRules.ParticipantsInXML;

                        //Decide need to bind or not.
                        ParticipantInfo = ParticipantInfo.Replace("{Created by}", objContractsEntity.CreatedBy);
                        // Same placeholder mapping as for matched rules.
                        ParticipantInfo = ParticipantInfo.Replace("{Reviewer(s)}", objContractsEntity.Reviewers);
                        ParticipantInfo = ParticipantInfo.Replace("{Signee(s)}", objContractsEntity.Signees);
                        ParticipantInfo = ParticipantInfo.Replace("{Business Area Owner(s)}", objContractsEntity.BusinessAreaOwners);
                        ParticipantInfo = ParticipantInfo.Replace("{Contract Area Administrator(s)}", objContractsEntity.ContractAreaAdministrators);
                        ParticipantInfo = ParticipantInfo.Replace("{Contract Owner(s)}", objContractsEntity.ContractManagers);
                        ParticipantInfo = ParticipantInfo.Replace("{Approver(s)}", objContractsEntity.Approvers);
                        ParticipantInfo = ParticipantInfo.Replace("{Project Manager(s)}", objContractsEntity.ProjectManager);
                        ParticipantInfo = ParticipantInfo.Replace("{Requestor}", objContractsEntity.Requestor);

                        // Removes any remaining copies of the nine placeholders.
                        ParticipantInfo = ParticipantInfo.Replace("{Business Area Owner(s)}", "");
                        ParticipantInfo = ParticipantInfo.Replace("{Contract Area Administrator(s)}", "");
                        ParticipantInfo = ParticipantInfo.Replace("{Contract Owner(s)}", "");
                        ParticipantInfo = ParticipantInfo.Replace("{Created by}", "");
                        ParticipantInfo = ParticipantInfo.Replace("{Approver(s)}", "");
                        ParticipantInfo = ParticipantInfo.Replace("{Reviewer(s)}", "");
                        ParticipantInfo = ParticipantInfo.Replace("{Signee(s)}", "");
                        ParticipantInfo = ParticipantInfo.Replace("{Project Manager(s)}", "");
                        ParticipantInfo = ParticipantInfo.Replace("{Requestor}", "");

                        // As in the other branches, the text is passed by ref to
                        // ContainsRolesReplace and its result is stored.
                        ContainsRolesReplace(accountID, ref ParticipantInfo);

                        // The first rule is updated in place with the resolved participants and
                        // the workflow title.
                        objDefAuthRules.ParticipantsInXML = ParticipantInfo;
                        objDefAuthRules.WorkflowTitle = objWorkflowConfiguration.WorkflowTitle;
                        arrLstReturn.Add(objDefAuthRules);
                    }
                    #endregion
                }
            }
            catch (Exception ex)
            {
                // The error log is a shared field created on first use.
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // Logs with medium priority under the Workflow module and API log type, along with
                // the workflow type, areas and contract ID for context.
                objErrorLog.LogError(ex, "WorkflowManager : GetEvaluatedRules", accountID, LogPriority.Medium.ToString(), ModuleType.Workflow.ToString(), LogType.API.ToString(), new string[] { workflowType, contractArea, businessArea, contractID });
            }
            // After an exception this may be empty or hold the rules matched before the failure,
            // without the default fallback.
            return arrLstReturn;
        }
    }

}
