/*
 * Chooses which workflow rules, and so which participants, apply to one contract document. It
 * loads the document from table storage, then the linked contract if there is one, then the
 * document's counterparties and their types. It then tests each rule of the account's default
 * workflow against those values, using the conditions held in the rule's XML. Matching rules have
 * their participant placeholders filled with names from the contract or document before they are
 * returned. A conflict setting can reduce the matches to the workflow's first rule, and when
 * nothing matches the first rule is returned instead. Errors are logged, and the list built so far
 * is returned.
 */
using Microsoft.WindowsAzure.Storage.Table;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Xml;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.TableEntities;
using Cyvivik.eContracts365.RequestManager;
using Cyvivik.eContracts365.UtilityManager;
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.DocumentManager;
using Cyvivik.eContracts365.General;
using Microsoft.WindowsAzure.Storage.Blob;
using Cyvivik.eContracts365.ContractManager;
using Cyvivik.eContracts365.AccountManager;
using Cyvivik.eContracts365.oAuthManager;
using Microsoft.WindowsAzure;
using Microsoft.WindowsAzure.Storage;
using Cyvivik.eContracts365.CounterpartyManager;
namespace Cyvivik.eContracts365.WorkflowManager
{
   public partial class WorkflowManager
    {
        #region Methods
        /// <summary>
        /// Returns the rules that fire for one document, each carrying resolved participant XML and
        /// the default workflow's title. contractID is used as a document key: only the part before
        /// its first ';' is read as the ContractDocuments row key. workflowType, contractArea and
        /// businessArea only select the default workflow and go to the error log. The list is empty
        /// when there is no default workflow, when the workflow has no rules, or when an exception
        /// occurs before any rule is added.
        /// </summary>
        private List<WorkflowRulesEntity> GetEvaluatedRulesForDocument(string accountID, string workflowType, string contractArea, string businessArea, string contractID)
        {
            // Declared outside the try so the catch path still returns it; after a failure part
            // way through the loop it holds whatever rules had already been added.
            List<WorkflowRulesEntity> lstEvaluatedRulesAPICall = new List<WorkflowRulesEntity>();
            // Field data types whose stored text holds several ';'-separated entries, so "Equal
            // To" tests for one matching entry instead of comparing the whole string. The
            // condition's data type must match one of these exactly and with the same case,
            // including the spacing in "Multi- Choice".
            string[] UsersFieldTypes = { "User", "Lookup (Multi Select)", "Multi- Choice (Dropdown)", "Multi- Choice (Browse)" };

            try
            {
                // The storage handler is a field of the partial class; it is created on first use
                // and kept for later calls on the same instance.
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                WorkflowConfigurationsEntity objDefaultWorkflow = null;
                //Get workflow default workflow
                objDefaultWorkflow = GetDefaultWorkflow(accountID, workflowType, contractArea, businessArea);
                // Without a default workflow the method returns the empty list and never reads the
                // document tables.
                if (objDefaultWorkflow != null)
                {
                    DocumentEntity objDocumentEntity = null;
                    IContractsEntity objContractEntity = null;
                    CounterpartyEntity objCounterpartyEntity = null;
                    CloudTable tableReference = objTableStorage.GetTableReference("ContractDocuments");
                    tableReference.CreateIfNotExists();
                    // The filter fixes both PartitionKey and RowKey, so at most one row can match.
                    // Only the text before the first ';' is used, so "D1;D2" reads row "D1", and
                    // an ID with no ';' is used whole.
                    string whereClause = TableQuery.CombineFilters(
                                TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID), "and",
                                TableQuery.GenerateFilterCondition("RowKey", QueryComparisons.Equal,
                                contractID.Split(new char[] { ';' }).First()));
                    var projectionQuery = new TableQuery<DocumentEntity>().Where(whereClause);
                    // First() throws InvalidOperationException when no row has this key, which
                    // ends the whole evaluation in the catch with an empty result.
                    objDocumentEntity = tableReference.ExecuteQuery<DocumentEntity>(projectionQuery).First();
                    // The contract is loaded only when the document names one. Otherwise
                    // objContractEntity stays null, and every contract-based condition and
                    // placeholder below takes its no-contract path. A ContractID with no row in
                    // Contracts makes First() throw, which again ends evaluation in the catch.
                    if (!string.IsNullOrEmpty(objDocumentEntity.ContractID))
                    {
                        tableReference = objTableStorage.GetTableReference("Contracts");
                        tableReference.CreateIfNotExists();
                        whereClause = TableQuery.CombineFilters(
                       TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID), "and",
                       TableQuery.GenerateFilterCondition("RowKey", QueryComparisons.Equal, objDocumentEntity.ContractID));
                        // The contract is read as a bag of named properties, so each field below
                        // is looked up by name and may be absent.
                        var projectionContractQuery = new TableQuery<IContractsEntity>().Where(whereClause);
                        objContractEntity = tableReference.ExecuteQuery<IContractsEntity>(projectionContractQuery).First();
                    }
                    // Stays empty when there is no contract or no RelatedContracts text. Otherwise
                    // the text is split on ';', empty entries are dropped, and each entry is
                    // trimmed and lowercased, so "C-1; c-2" gives ["c-1", "c-2"] for the
                    // case-insensitive RelatedContract test.
                    string[] relatedContracts = new string[] { };
                    if(objContractEntity != null)
                    {
                        if (objContractEntity.ContainsKey("RelatedContracts") && !string.IsNullOrEmpty(objContractEntity["RelatedContracts"].StringValue))
                            relatedContracts = objContractEntity["RelatedContracts"].StringValue.ToString().Split(';').Where(x => !string.IsNullOrEmpty(x)).Select(x => x.Trim().ToLower()).ToArray();

                    }
                    string[] objCounterpartyType = new string[] { };
                    // Counterparty names are normalized and deduplicated: "Acme; beta;ACME;"
                    // becomes ["acme", "beta"]. A null field is treated as empty and gives an
                    // empty array.
                    string[] strCounterparty = (objDocumentEntity.Counterparty ?? "").Split(';');
                    strCounterparty = strCounterparty.Where(n => n.Trim() != "").Select(n => n.Trim().ToLower()).Distinct().ToArray();
                    if (!string.IsNullOrEmpty(objDocumentEntity.Counterparty))
                    {
                        CounterpartyManager.CounterpartyManager objCounterpartyManager = new CounterpartyManager.CounterpartyManager();
                        string strCounterparties = "";
                        // Each counterparty is looked up by its lowercased name, and names with no
                        // match are skipped. The found types are joined with ';' and split again,
                        // so a type stored as "Vendor;Partner" adds both entries, and duplicates
                        // collapse: types "Vendor" and "vendor;Partner" give ["vendor",
                        // "partner"].
                        foreach (string counterParty in strCounterparty)
                        {
                            objCounterpartyEntity = objCounterpartyManager.GetCounterpartyDetailByName(accountID, counterParty);
                            if (objCounterpartyEntity != null)
                                strCounterparties = strCounterparties + objCounterpartyEntity.CounterpartyType + ";";
                        }
                        objCounterpartyType = strCounterparties.Split(';');
                        objCounterpartyType = objCounterpartyType.Where(n => n.Trim() != "").Select(n => n.Trim().ToLower()).Distinct().ToArray();
                    }
                    //Get the Workflow Settings

                    WorkflowSettingsEntity objWorkflowSetings = null;
                    // Read once per call. Only its WorkflowConflict value is used, and only when a
                    // second rule matches.
                    objWorkflowSetings = GetWorkflowSettings(accountID);
                    //Get all rules of its chidren and evaluate them one by one & get the participants of the workflow satisfied rule
                    IEnumerable<WorkflowRulesEntity> objRules = GetWorkflowRules(accountID, objDefaultWorkflow.RowKey);

                    // Each rule is judged only on its own conditions. One rule's result does not
                    // affect the next, apart from the conflict handling applied to the result
                    // list.
                    foreach (WorkflowRulesEntity objRule in objRules)
                    {
                        //logic to evaluate objRule.Condition

                        bool booAndOperator = true;
                        // Outcome for this rule. It stays false when the rule has no conditions or
                        // none of them pass, and the rule is added to the list only when it ends
                        // true.
                        bool booConditionPassed = false;
                        // booAndOperator true selects the any-condition mode, where the first
                        // passing condition sets the flag and breaks out. The text "Only when all
                        // conditions are met" sets it false, the all-conditions mode: passing
                        // conditions keep the scan going, and the first failing one clears the
                        // flag and breaks. Any other operator text, including an empty one, gives
                        // the any-condition mode.
                        if (objRule.Operator == "Only when all conditions are met")
                            booAndOperator = false;

                        XmlDocument xmlDoc = new XmlDocument();
                        // A rule with no condition XML skips evaluation and is never added
                        // directly. As the first rule, though, it can still be returned through
                        // the fallback or the conflict path.
                        if (!string.IsNullOrEmpty(objRule.ConditionInXML))
                        {
                            // Malformed XML makes LoadXml throw, which ends the whole method in
                            // the catch instead of skipping only this rule.
                            xmlDoc.LoadXml(objRule.ConditionInXML);
                            // The "//" path finds WorkflowCondition elements at any depth, in
                            // document order.
                            XmlNodeList xmlNodes = xmlDoc.SelectNodes("//WorkflowCondition");
                            foreach (XmlNode node in xmlNodes)
                            {
                                // Children are read by position, not by name: 0 operator, 1 field
                                // internal name, 2 field type (String, Number and Date are
                                // handled), 3 comparison rule, 4 value, 5 field data type, 6
                                // source. Children 0 to 3 must exist, because Item returns null
                                // past the end and reading InnerText would then throw.
                                string propertyOperator = node.ChildNodes.Item(0).InnerText;
                                string FieldInternalName = node.ChildNodes.Item(1).InnerText;
                                string FieldType = node.ChildNodes.Item(2).InnerText;
                                string rule = node.ChildNodes.Item(3).InnerText;
                                // Child 5 is optional. Without it the data type is empty, and no
                                // multi-value membership test applies.
                                string FieldDataType = (node.ChildNodes.Item(5) != null) ? node.ChildNodes.Item(5).InnerText : "";

                                // "-" is treated the same as a missing data type.
                                if (FieldDataType == "-")
                                    FieldDataType = "";
                                string workflowSource = "";
                                // Without child 6 the condition reads values from the document
                                // side. Only the exact text "Contract" selects the contract
                                // branch; any other source text goes to the document branch below.
                                if (node.ChildNodes.Item(6) != null)
                                {
                                    workflowSource = node.ChildNodes.Item(6).InnerText;
                                }
                                else
                                {
                                    workflowSource = "Document";
                                }
                                if (workflowSource == "Contract")
                                {
                                    string valueOfRule = "";
                                    if (node.ChildNodes.Item(4) != null)
                                        valueOfRule = node.ChildNodes.Item(4).InnerText;
                                    object objORuleValue = null;
                                    if(objContractEntity !=null)
                                    {
                                        // Any contract property can be tested here by its internal
                                        // name. A missing key or a null stored value leaves
                                        // objORuleValue null, which counts as a miss.
                                        if (objContractEntity.Keys.Contains(FieldInternalName))
                                            objORuleValue = objContractEntity.Where(xy => xy.Key == (FieldInternalName)).FirstOrDefault().Value.PropertyAsObject;
                                        if (objORuleValue != null)
                                        {
                                            // Comparisons are case-insensitive because both sides
                                            // are lowercased. The stored value is not trimmed, so
                                            // only the split-and-trim membership tests ignore
                                            // surrounding spaces.
                                            if (FieldType == "String")
                                            {
                                                string strRuleValue = "";
                                                valueOfRule = valueOfRule.ToLower();
                                                // CounterpartyType is taken from the counterparties
                                                // looked up earlier, not from the contract property.
                                                // The property must still exist and be non-null on
                                                // the contract for the code to reach this point.
                                                if (FieldInternalName == ("CounterpartyType"))
                                                {
                                                    strRuleValue = string.Join(";", objCounterpartyType);
                                                }
                                                else
                                                {
                                                    // Other properties become text through
                                                    // Convert.ToString, so numbers and dates compare as
                                                    // their current-culture text.
                                                    strRuleValue = Convert.ToString(objORuleValue);
                                                }
                                                strRuleValue = strRuleValue.ToLower();

                                                if (rule == "Equal To")
                                                {
                                                    // For user and multi-value fields one trimmed
                                                    // entry of the ";"-separated stored text must
                                                    // equal the rule value. For example, "ann"
                                                    // matches "mark; ann" but not "joanne;mark".
                                                    if (UsersFieldTypes.Contains(FieldDataType))
                                                    {
                                                        if (strRuleValue.Split(';').Select(x => x.Trim()).Contains(valueOfRule))
                                                        { booConditionPassed = true; if (booAndOperator) break; }
                                                        else if (!booAndOperator)
                                                        { booConditionPassed = false; break; }
                                                    }

                                                    else if (FieldInternalName == "Counterparty")
                                                    {
                                                        // Counterparty, RelatedContract and CounterpartyType
                                                        // test for membership in the normalized arrays built
                                                        // before the loop, so "acme" passes when the
                                                        // document lists "Acme; Beta". These tests run only
                                                        // when the data type is not a multi-value one, and
                                                        // they still need the contract to hold a property of
                                                        // that name.
                                                        if (strCounterparty.Contains(valueOfRule))
                                                        { booConditionPassed = true; if (booAndOperator) break; }
                                                        else if (!booAndOperator)
                                                        { booConditionPassed = false; break; }
                                                    }
                                                    else if (FieldInternalName == "RelatedContract")
                                                    {
                                                        if (relatedContracts.Contains(valueOfRule))
                                                        { booConditionPassed = true; if (booAndOperator) break; }
                                                        else if (!booAndOperator)
                                                        { booConditionPassed = false; break; }
                                                    }
                                                    else if (FieldInternalName == "CounterpartyType")
                                                    {
                                                        if (objCounterpartyType.Contains(valueOfRule))
                                                        { booConditionPassed = true; if (booAndOperator) break; }
                                                        else if (!booAndOperator)
                                                        { booConditionPassed = false; break; }
                                                    }
                                                    else if (strRuleValue == valueOfRule)
                                                    { booConditionPassed = true; if (booAndOperator) break; }
                                                    else
                                                    {
                                                        // Plain equality failed. In the any-condition mode
                                                        // the scan just moves to the next condition.
                                                        if (!booAndOperator)
                                                        { booConditionPassed = false; break; }
                                                    }

                                                    // This point is reached after a pass in the all mode,
                                                    // or when a membership test above found nothing in the
                                                    // any mode, which keeps scanning.
                                                    if (booConditionPassed && booAndOperator) break;
                                                }
                                                else if (rule == "Contains" && strRuleValue.ToLower().Contains(valueOfRule.ToLower()))
                                                { booConditionPassed = true; if (booAndOperator) break; }
                                                else if (rule == "Is Empty" && string.IsNullOrEmpty(strRuleValue))
                                                { booConditionPassed = true; if (booAndOperator) break; }
                                                else
                                                {
                                                    // A rule other than Equal To, Contains or Is Empty,
                                                    // or one whose test failed, counts as a miss.
                                                    // Contains with an empty value always passes, since
                                                    // every string contains the empty string. Is Empty
                                                    // passes only when a non-null stored value converts
                                                    // to empty text.
                                                    if (!booAndOperator)
                                                    { booConditionPassed = false; break; }
                                                }
                                            }
                                            else if (FieldType == "Number")
                                            {
                                                // The stored value is parsed from its text, and only
                                                // positive numbers are compared at all. A zero,
                                                // negative or unparsable value is a miss even for
                                                // "Less Than": a stored 0 against "Less Than" 100
                                                // misses, while 250 against "Greater Than" 100
                                                // passes.
                                                double doubleRuleValue = 0;
                                                if (double.TryParse(Convert.ToString(objORuleValue), out doubleRuleValue))
                                                {
                                                    if (doubleRuleValue > 0)
                                                    {
                                                        if (rule == "Equal To" && doubleRuleValue == Convert.ToDouble(valueOfRule))
                                                        { booConditionPassed = true; if (booAndOperator) break; }
                                                        else if (rule == "Greater Than" && doubleRuleValue > Convert.ToDouble(valueOfRule))
                                                        { booConditionPassed = true; if (booAndOperator) break; }
                                                        else if (rule == "Greater Than or Equal To" && doubleRuleValue >= Convert.ToDouble(valueOfRule))
                                                        { booConditionPassed = true; if (booAndOperator) break; }
                                                        else if (rule == "Less Than" && doubleRuleValue < Convert.ToDouble(valueOfRule))
                                                        { booConditionPassed = true; if (booAndOperator) break; }
                                                        else if (rule == "Less Than or Equal To" && doubleRuleValue <= Convert.ToDouble(valueOfRule))
                                                        { booConditionPassed = true; if (booAndOperator) break; }
                                                        else
                                                        {
                                                            if (!booAndOperator)
                                                            { booConditionPassed = false; break; }
                                                        }
                                                    }
                                                    else
                                                    {
                                                        if (!booAndOperator)
                                                        { booConditionPassed = false; break; }
                                                    }
                                                }
                                                else
                                                {
                                                    if (!booAndOperator)
                                                    { booConditionPassed = false; break; }
                                                }
                                            }
                                            else if (FieldType == "Date")
                                            {
                                                DateTime dtmRuleValue;
                                                // Both sides must parse as dates, and only their
                                                // .Date parts are compared. A stored value at 17:30
                                                // therefore equals a rule value for the same day,
                                                // and "Greater Than" needs a later calendar day.
                                                bool isFieldValueDate = DateTime.TryParse(Convert.ToString(objORuleValue), out dtmRuleValue);
                                                DateTime dtmValueOfRule;
                                                bool isRuleValueDate = DateTime.TryParse(Convert.ToString(valueOfRule), out dtmValueOfRule);
                                                if (isFieldValueDate && isRuleValueDate)
                                                {
                                                    if (rule == "Equal To" && dtmRuleValue.Date == dtmValueOfRule.Date)
                                                    { booConditionPassed = true; if (booAndOperator) break; }
                                                    else if (rule == "Greater Than" && dtmRuleValue.Date > dtmValueOfRule.Date)
                                                    { booConditionPassed = true; if (booAndOperator) break; }
                                                    else if (rule == "Greater Than or Equal To" && dtmRuleValue.Date >= dtmValueOfRule.Date)
                                                    { booConditionPassed = true; if (booAndOperator) break; }
                                                    else if (rule == "Less Than" && dtmRuleValue.Date < dtmValueOfRule.Date)
                                                    { booConditionPassed = true; if (booAndOperator) break; }
                                                    else if (rule == "Less Than or Equal To" && dtmRuleValue.Date <= dtmValueOfRule.Date)
                                                    { booConditionPassed = true; if (booAndOperator) break; }
                                                    else
                                                    {
                                                        if (!booAndOperator)
                                                        { booConditionPassed = false; break; }
                                                    }
                                                }
                                                else
                                                {
                                                    // An unparsable date on either side counts as a
                                                    // miss.
                                                    if (!booAndOperator)
                                                    { booConditionPassed = false; break; }
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // The contract has no such property, or its value is
                                            // null.
                                            if (!booAndOperator)
                                            { booConditionPassed = false; break; }
                                        }
                                    }
                                    // Also covers a missing contract entity, which counts as a
                                    // miss, so in the all-conditions mode a condition
                                    // that could not be read ends evaluation.
                                    if (objContractEntity == null || !booConditionPassed)
                                    {
                                        if (!booAndOperator)
                                        { booConditionPassed = false; break; }
                                    }
                                }
                                else
                                {
                                    string valueOfRule = "";
                                    if (node.ChildNodes.Item(4) != null)
                                        valueOfRule = node.ChildNodes.Item(4).InnerText;
                                    // Document-source conditions read only a fixed set of fields,
                                    // and the rule value again defaults to empty.
                                    if (FieldType == "String")
                                    {
                                        // Only the names handled below get a value, taken from the
                                        // document, the contract or the counterparty arrays; any
                                        // other internal name leaves the value empty. For an
                                        // unhandled field, "Is Empty" passes and "Equal To" passes
                                        // only with an empty rule value. ContractType,
                                        // CompanyProfile and OriginatingParty also stay empty when
                                        // there is no contract.
                                        string strRuleValue = "";
                                        if (FieldInternalName == ("CounterpartyType"))
                                        {
                                            strRuleValue = string.Join(";", objCounterpartyType);
                                        }
                                        else if (FieldInternalName == ("ContractType") && objContractEntity != null)
                                        {
                                            if (objContractEntity.ContainsKey("ContractType") && !string.IsNullOrEmpty(objContractEntity["ContractType"].StringValue))
                                                strRuleValue = objContractEntity["ContractType"].StringValue.ToString().Trim();

                                        }
                                        else if (FieldInternalName == ("Counterparty"))
                                        {
                                            // The normalized counterparty list is joined again
                                            // with ';', for example "acme;beta".
                                            strRuleValue = string.Join(";", strCounterparty);
                                        }
                                        else if (FieldInternalName == ("CompanyProfile") && objContractEntity != null)
                                        {
                                            if (objContractEntity.ContainsKey("CompanyProfile") && !string.IsNullOrEmpty(objContractEntity["CompanyProfile"].StringValue))
                                                strRuleValue = objContractEntity["CompanyProfile"].StringValue.ToString().Trim();
                                        }
                                        else if (FieldInternalName == ("OriginatingParty") && objContractEntity != null)
                                        {
                                            if (objContractEntity.ContainsKey("OriginatingParty") && !string.IsNullOrEmpty(objContractEntity["OriginatingParty"].StringValue))
                                                strRuleValue = objContractEntity["OriginatingParty"].StringValue.ToString().Trim();
                                        }
                                        else if (FieldInternalName == ("IsFinalized") && objDocumentEntity != null)
                                            strRuleValue = objDocumentEntity.IsFinalized.Trim();
                                        else if (FieldInternalName == ("IsStandard") && objDocumentEntity != null)
                                            strRuleValue = objDocumentEntity.IsStandard.Trim();
                                        else if (FieldInternalName == ("DocumentType") && objDocumentEntity != null)
                                            strRuleValue = objDocumentEntity.DocumentType.Trim();

                                        // Both sides are lowercased, but only some stored values
                                        // were trimmed and the rule value never is, so a rule
                                        // value must not carry surrounding spaces if it is to
                                        // match.
                                        strRuleValue = strRuleValue.ToLower();
                                        valueOfRule = valueOfRule.ToLower();
                                        // Equal To first needs the whole text to match. For
                                        // Counterparty and CounterpartyType the value must also be
                                        // one entry of the array, which holds when there is
                                        // exactly one entry: counterparties ["acme"] with value
                                        // "acme" passes, while ["acme", "beta"] with value "acme"
                                        // misses.
                                        if (rule == "Equal To" && strRuleValue == valueOfRule)
                                        {
                                            if (FieldInternalName == ("Counterparty"))
                                            {
                                                if (strCounterparty.Contains(valueOfRule))
                                                { booConditionPassed = true; if (booAndOperator) break; }
                                            }
                                            else if (FieldInternalName == ("CounterpartyType"))
                                            {
                                                if (objCounterpartyType.Contains(valueOfRule))
                                                { booConditionPassed = true; if (booAndOperator) break; }
                                            }
                                            else if (strRuleValue == valueOfRule)
                                            { booConditionPassed = true; if (booAndOperator) break; }    
                                            else
                                            {
                                                if (!booAndOperator)
                                                { booConditionPassed = false; break; }
                                            }
                                        }
                                        else if (rule == "Contains" && strRuleValue.ToLower().Contains(valueOfRule.ToLower()))
                                        { booConditionPassed = true; if (booAndOperator) break; }
                                        else if (rule == "Is Empty" && string.IsNullOrEmpty(strRuleValue))
                                        { booConditionPassed = true; if (booAndOperator) break; }
                                        else
                                        {
                                            // Any other rule text, or a failed test, is a miss.
                                            if (!booAndOperator)
                                            { booConditionPassed = false; break; }
                                        }
                                    }
                                    else if (FieldType == "Number" && objContractEntity == null)
                                    {
                                        // A Number condition on this side reads contract values,
                                        // so without a contract it is a miss.
                                        if (!booAndOperator)
                                        { booConditionPassed = false; break; }
                                    }
                                    else if (FieldType == "Number" && objContractEntity != null)
                                    {
                                        // Only ContractValue and BaseContractValue are read, and
                                        // only when the property holds a double value. Any other
                                        // name, a missing property or an empty value compares as
                                        // 0, so a missing ContractValue with "Less Than" 1000
                                        // passes if the transaction type allows comparison.
                                        double doubleRuleValue = 0;
                                        if (FieldInternalName == ("ContractValue") && objContractEntity != null)
                                        {
                                            if (objContractEntity.ContainsKey("ContractValue"))
                                            {
                                                if (objContractEntity["ContractValue"].DoubleValue.HasValue)
                                                {
                                                    doubleRuleValue = objContractEntity["ContractValue"].DoubleValue.Value;
                                                }
                                            }
                                        }
                                        else if (FieldInternalName == ("BaseContractValue") && objContractEntity != null)
                                        {
                                            if (objContractEntity.ContainsKey("BaseContractValue"))
                                            {
                                                if (objContractEntity["BaseContractValue"].DoubleValue.HasValue)
                                                {
                                                    doubleRuleValue = objContractEntity["BaseContractValue"].DoubleValue.Value;
                                                }
                                            }
                                        }
                                        // Numbers are compared only when the contract has a
                                        // TransactionType other than "Legal/General Agreement".
                                        // Such agreements, and contracts without the property,
                                        // miss every Number condition.
                                        if (objContractEntity.ContainsKey("TransactionType"))
                                        {
                                            if (objContractEntity["TransactionType"].StringValue.ToString() != "Legal/General Agreement")
                                            {
                                                // The rule value is parsed as in the contract branch
                                                // and throws the same way on bad text. For example,
                                                // ContractValue 25000 with "Greater Than or Equal
                                                // To" and "25000" passes.
                                                if (rule == "Equal To" && doubleRuleValue == Convert.ToDouble(valueOfRule))
                                                { booConditionPassed = true; if (booAndOperator) break; }
                                                else if (rule == "Greater Than" && doubleRuleValue > Convert.ToDouble(valueOfRule))
                                                { booConditionPassed = true; if (booAndOperator) break; }
                                                else if (rule == "Greater Than or Equal To" && doubleRuleValue >= Convert.ToDouble(valueOfRule))
                                                { booConditionPassed = true; if (booAndOperator) break; }
                                                else if (rule == "Less Than" && doubleRuleValue < Convert.ToDouble(valueOfRule))
                                                { booConditionPassed = true; if (booAndOperator) break; }
                                                else if (rule == "Less Than or Equal To" && doubleRuleValue <= Convert.ToDouble(valueOfRule))
                                                { booConditionPassed = true; if (booAndOperator) break; }
                                                else
                                                {
                                                    if (!booAndOperator)
                                                    { booConditionPassed = false; break; }
                                                }
                                            }
                                            else
                                            {
                                                if (!booAndOperator)
                                                { booConditionPassed = false; break; }
                                            }
                                        }
                                        else
                                        {
                                            if (!booAndOperator)
                                            { booConditionPassed = false; break; }
                                        }
                                    }
                                }

                            }
                            // Reached after the condition scan, including when a break ended the
                            // scan early.
                            if (booConditionPassed == true)
                            {
                                //checking workflow setting if there is a conflict
                                if (lstEvaluatedRulesAPICall.Count == 1 && objWorkflowSetings != null && objWorkflowSetings.WorkflowConflict == "Start Default Routing & Task Assignment")
                                {
                                    // Conflict handling: when a second rule matches and the
                                    // setting asks for default routing, the match already listed
                                    // is dropped and the list is rebuilt with only the workflow's
                                    // first rule, resolved like any match. Every later match finds
                                    // a count of one again and repeats this, so under this setting
                                    // two or more matches end as that first rule alone. With any
                                    // other setting each match is appended.
                                    lstEvaluatedRulesAPICall = new List<WorkflowRulesEntity>();
                                    // The first rule's entity is changed in place, so afterwards
                                    // its ParticipantsInXML holds resolved text instead of
                                    // placeholders.
                                    WorkflowRulesEntity objWorkflowRule = objRules.First();
                                    string ParticipantsInXML = objWorkflowRule.ParticipantsInXML;
                                    // Document values fill the creator, reviewer and signee tokens
                                    // first. A null document value removes the token, because
                                    // String.Replace treats a null replacement as empty.
                                    ParticipantsInXML = ParticipantsInXML.Replace("{Created by}", objDocumentEntity.CreatedBy);
                                    ParticipantsInXML = ParticipantsInXML.Replace("{Reviewer(s)}", objDocumentEntity.Reviewers);
                                    ParticipantsInXML = ParticipantsInXML.Replace("{Signee(s)}", objDocumentEntity.Signee);
                                    // With a contract, each role token is filled from the contract
                                    // property for that role, but only when the property exists
                                    // and is non-empty. Contract Owner(s) comes from
                                    // ContractManagers. Tokens left unfilled are cleared below.
                                    if (objContractEntity != null)
                                    {
                                        if (objContractEntity.ContainsKey("BusinessAreaOwners") && !string.IsNullOrEmpty(objContractEntity["BusinessAreaOwners"].StringValue))
                                            ParticipantsInXML = ParticipantsInXML.Replace("{Business Area Owner(s)}", objContractEntity["BusinessAreaOwners"].StringValue.ToString());
                                        if (objContractEntity.ContainsKey("ContractAreaAdministrators") && !string.IsNullOrEmpty(objContractEntity["ContractAreaAdministrators"].StringValue))
                                            ParticipantsInXML = ParticipantsInXML.Replace("{Contract Area Administrator(s)}", objContractEntity["ContractAreaAdministrators"].StringValue.ToString());
                                        if (objContractEntity.ContainsKey("ContractManagers") && !string.IsNullOrEmpty(objContractEntity["ContractManagers"].StringValue))
                                            ParticipantsInXML = ParticipantsInXML.Replace("{Contract Owner(s)}", objContractEntity["ContractManagers"].StringValue.ToString());
                                        if (objContractEntity.ContainsKey("Approvers") && !string.IsNullOrEmpty(objContractEntity["Approvers"].StringValue))
                                            ParticipantsInXML = ParticipantsInXML.Replace("{Approver(s)}", objContractEntity["Approvers"].StringValue.ToString());
                                        if (objContractEntity.ContainsKey("Reviewers") && !string.IsNullOrEmpty(objContractEntity["Reviewers"].StringValue))
                                            ParticipantsInXML = ParticipantsInXML.Replace("{Reviewer(s)}", objContractEntity["Reviewers"].StringValue.ToString());
                                        if (objContractEntity.ContainsKey("Signees") && !string.IsNullOrEmpty(objContractEntity["Signees"].StringValue))
                                            ParticipantsInXML = ParticipantsInXML.Replace("{Signee(s)}", objContractEntity["Signees"].StringValue.ToString());
                                        if (objContractEntity.ContainsKey("ProjectManager") && !string.IsNullOrEmpty(objContractEntity["ProjectManager"].StringValue))
                                            ParticipantsInXML = ParticipantsInXML.Replace("{Project Manager(s)}", objContractEntity["ProjectManager"].StringValue.ToString());
                                        if (objContractEntity.ContainsKey("Requestor") && !string.IsNullOrEmpty(objContractEntity["Requestor"].StringValue))
                                            ParticipantsInXML = ParticipantsInXML.Replace("{Requestor}", objContractEntity["Requestor"].StringValue);
                                    }
                                    else
                                    {
                                        // Without a contract, only business area owners and
                                        // contract area administrators come from the document; the
                                        // other role tokens end up blank.
                                        ParticipantsInXML = ParticipantsInXML.Replace("{Business Area Owner(s)}", objDocumentEntity.BusinessAreaOwners);
                                        ParticipantsInXML = ParticipantsInXML.Replace("{Contract Area Administrator(s)}", objDocumentEntity.ContractAreaAdministrators);
                                    }
                                    // Clears every token still present, so no placeholder text
                                    // reaches ContainsRolesReplace or the caller.
                                    ParticipantsInXML = ParticipantsInXML.Replace("{Business Area Owner(s)}", "");
                                    ParticipantsInXML = ParticipantsInXML.Replace("{Contract Area Administrator(s)}", "");
                                    ParticipantsInXML = ParticipantsInXML.Replace("{Contract Owner(s)}", "");
                                    ParticipantsInXML = ParticipantsInXML.Replace("{Created by}", "");
                                    ParticipantsInXML = ParticipantsInXML.Replace("{Approver(s)}", "");
                                    ParticipantsInXML = ParticipantsInXML.Replace("{Reviewer(s)}", "");
                                    ParticipantsInXML = ParticipantsInXML.Replace("{Signee(s)}", "");
                                    ParticipantsInXML = ParticipantsInXML.Replace("{Project Manager(s)}", "");
                                    ParticipantsInXML = ParticipantsInXML.Replace("{Requestor}", "");

                                    // Receives the participant XML by reference, and whatever it
                                    // leaves in the string is what gets stored.
                                    ContainsRolesReplace(accountID, ref ParticipantsInXML);

                                    // The rule entity carries the result itself. Its participant
                                    // XML is overwritten and its title is set to the default
                                    // workflow's, so the stored template is no longer on this
                                    // object afterwards.
                                    objWorkflowRule.ParticipantsInXML = ParticipantsInXML;
                                    objWorkflowRule.WorkflowTitle = objDefaultWorkflow.WorkflowTitle;
                                    lstEvaluatedRulesAPICall.Add(objWorkflowRule);

                                }
                                else
                                {
                                    //Add objRule to workflow participant list
                                    string ParticipantsInXML = objRule.ParticipantsInXML;
                                    // Same token filling as the conflict path, applied here to the
                                    // matching rule itself.
                                    ParticipantsInXML = ParticipantsInXML.Replace("{Created by}", objDocumentEntity.CreatedBy);
                                    ParticipantsInXML = ParticipantsInXML.Replace("{Reviewer(s)}", objDocumentEntity.Reviewers);
                                    ParticipantsInXML = ParticipantsInXML.Replace("{Signee(s)}", objDocumentEntity.Signee);
                                    if (objContractEntity != null)
                                    {
                                        if (objContractEntity.ContainsKey("BusinessAreaOwners") && !string.IsNullOrEmpty(objContractEntity["BusinessAreaOwners"].StringValue))
                                            ParticipantsInXML = ParticipantsInXML.Replace("{Business Area Owner(s)}", objContractEntity["BusinessAreaOwners"].StringValue.ToString());
                                        if (objContractEntity.ContainsKey("ContractAreaAdministrators") && !string.IsNullOrEmpty(objContractEntity["ContractAreaAdministrators"].StringValue))
                                            ParticipantsInXML = ParticipantsInXML.Replace("{Contract Area Administrator(s)}", objContractEntity["ContractAreaAdministrators"].StringValue.ToString());
                                        if (objContractEntity.ContainsKey("ContractManagers") && !string.IsNullOrEmpty(objContractEntity["ContractManagers"].StringValue))
                                            ParticipantsInXML = ParticipantsInXML.Replace("{Contract Owner(s)}", objContractEntity["ContractManagers"].StringValue.ToString());
                                        if (objContractEntity.ContainsKey("Approvers") && !string.IsNullOrEmpty(objContractEntity["Approvers"].StringValue))
                                            ParticipantsInXML = ParticipantsInXML.Replace("{Approver(s)}", objContractEntity["Approvers"].StringValue.ToString());
                                        if (objContractEntity.ContainsKey("Reviewers") && !string.IsNullOrEmpty(objContractEntity["Reviewers"].StringValue))
                                            ParticipantsInXML = ParticipantsInXML.Replace("{Reviewer(s)}", objContractEntity["Reviewers"].StringValue.ToString());
                                        if (objContractEntity.ContainsKey("Signees") && !string.IsNullOrEmpty(objContractEntity["Signees"].StringValue))
                                            ParticipantsInXML = ParticipantsInXML.Replace("{Signee(s)}", objContractEntity["Signees"].StringValue.ToString());
                                        if (objContractEntity.ContainsKey("ProjectManager") && !string.IsNullOrEmpty(objContractEntity["ProjectManager"].StringValue))
                                            ParticipantsInXML = ParticipantsInXML.Replace("{Project Manager(s)}", objContractEntity["ProjectManager"].StringValue.ToString());
                                        if (objContractEntity.ContainsKey("Requestor") && !string.IsNullOrEmpty(objContractEntity["Requestor"].StringValue))
                                            ParticipantsInXML = ParticipantsInXML.Replace("{Requestor}", objContractEntity["Requestor"].StringValue);
                                    }
                                    else
                                    {
                                        ParticipantsInXML = ParticipantsInXML.Replace("{Business Area Owner(s)}", objDocumentEntity.BusinessAreaOwners);
                                        ParticipantsInXML = ParticipantsInXML.Replace("{Contract Area Administrator(s)}", objDocumentEntity.ContractAreaAdministrators);
                                    }
                                    ParticipantsInXML = ParticipantsInXML.Replace("{Business Area Owner(s)}", "");
                                    ParticipantsInXML = ParticipantsInXML.Replace("{Contract Area Administrator(s)}", "");
                                    ParticipantsInXML = ParticipantsInXML.Replace("{Contract Owner(s)}", "");
                                    ParticipantsInXML = ParticipantsInXML.Replace("{Created by}", "");
                                    ParticipantsInXML = ParticipantsInXML.Replace("{Approver(s)}", "");
                                    ParticipantsInXML = ParticipantsInXML.Replace("{Reviewer(s)}", "");
                                    ParticipantsInXML = ParticipantsInXML.Replace("{Signee(s)}", "");
                                    ParticipantsInXML = ParticipantsInXML.Replace("{Project Manager(s)}", "");
                                    ParticipantsInXML = ParticipantsInXML.Replace("{Requestor}", "");

                                    ContainsRolesReplace(accountID, ref ParticipantsInXML);

                                    // The matching rule entity is changed in place and added,
                                    // giving one entry per match.
                                    objRule.ParticipantsInXML = ParticipantsInXML;
                                    objRule.WorkflowTitle = objDefaultWorkflow.WorkflowTitle;
                                    lstEvaluatedRulesAPICall.Add(objRule);
                                }


                            }


                        }

                    }
                    // Fallback when no rule matched: the first rule is returned with its
                    // participants resolved. A default workflow that has rules therefore never
                    // yields an empty list unless an error occurs.
                    if (lstEvaluatedRulesAPICall.Count == 0 && objRules.Count() > 0)
                    {
                        WorkflowRulesEntity objWorkflowRule = objRules.First();
                        string ParticipantsInXML = objWorkflowRule.ParticipantsInXML;
                        ParticipantsInXML = ParticipantsInXML.Replace("{Created by}", objDocumentEntity.CreatedBy);
                        ParticipantsInXML = ParticipantsInXML.Replace("{Reviewer(s)}", objDocumentEntity.Reviewers);
                        ParticipantsInXML = ParticipantsInXML.Replace("{Signee(s)}", objDocumentEntity.Signee);
                        if (objContractEntity != null)
                        {
                            if (objContractEntity.ContainsKey("BusinessAreaOwners") && !string.IsNullOrEmpty(objContractEntity["BusinessAreaOwners"].StringValue))
                                ParticipantsInXML = ParticipantsInXML.Replace("{Business Area Owner(s)}", objContractEntity["BusinessAreaOwners"].StringValue.ToString());
                            if (objContractEntity.ContainsKey("ContractAreaAdministrators") && !string.IsNullOrEmpty(objContractEntity["ContractAreaAdministrators"].StringValue))
                                ParticipantsInXML = ParticipantsInXML.Replace("{Contract Area Administrator(s)}", objContractEntity["ContractAreaAdministrators"].StringValue.ToString());
                            if (objContractEntity.ContainsKey("ContractManagers") && !string.IsNullOrEmpty(objContractEntity["ContractManagers"].StringValue))
                                ParticipantsInXML = ParticipantsInXML.Replace("{Contract Owner(s)}", objContractEntity["ContractManagers"].StringValue.ToString());
                            if (objContractEntity.ContainsKey("Approvers") && !string.IsNullOrEmpty(objContractEntity["Approvers"].StringValue))
                                ParticipantsInXML = ParticipantsInXML.Replace("{Approver(s)}", objContractEntity["Approvers"].StringValue.ToString());
                            if (objContractEntity.ContainsKey("Reviewers") && !string.IsNullOrEmpty(objContractEntity["Reviewers"].StringValue))
                                ParticipantsInXML = ParticipantsInXML.Replace("{Reviewer(s)}", objContractEntity["Reviewers"].StringValue.ToString());
                            if (objContractEntity.ContainsKey("Signees") && !string.IsNullOrEmpty(objContractEntity["Signees"].StringValue))
                                ParticipantsInXML = ParticipantsInXML.Replace("{Signee(s)}", objContractEntity["Signees"].StringValue.ToString());
                            if (objContractEntity.ContainsKey("ProjectManager") && !string.IsNullOrEmpty(objContractEntity["ProjectManager"].StringValue))
                                ParticipantsInXML = ParticipantsInXML.Replace("{Project Manager(s)}", objContractEntity["ProjectManager"].StringValue.ToString());
                            if (objContractEntity.ContainsKey("Requestor") && !string.IsNullOrEmpty(objContractEntity["Requestor"].StringValue))
                                ParticipantsInXML = ParticipantsInXML.Replace("{Requestor}", objContractEntity["Requestor"].StringValue);
                        }
                        else
                        {
                            ParticipantsInXML = ParticipantsInXML.Replace("{Business Area Owner(s)}", objDocumentEntity.BusinessAreaOwners);
                            ParticipantsInXML = ParticipantsInXML.Replace("{Contract Area Administrator(s)}", objDocumentEntity.ContractAreaAdministrators);
                        }
                        ParticipantsInXML = ParticipantsInXML.Replace("{Business Area Owner(s)}", "");
                        ParticipantsInXML = ParticipantsInXML.Replace("{Contract Area Administrator(s)}", "");
                        ParticipantsInXML = ParticipantsInXML.Replace("{Contract Owner(s)}", "");
                        ParticipantsInXML = ParticipantsInXML.Replace("{Created by}", "");
                        ParticipantsInXML = ParticipantsInXML.Replace("{Approver(s)}", "");
                        ParticipantsInXML = ParticipantsInXML.Replace("{Reviewer(s)}", "");
                        ParticipantsInXML = ParticipantsInXML.Replace("{Signee(s)}", "");
                        ParticipantsInXML = ParticipantsInXML.Replace("{Project Manager(s)}", "");
                        ParticipantsInXML = ParticipantsInXML.Replace("{Requestor}", "");

                        ContainsRolesReplace(accountID, ref ParticipantsInXML);

                        objWorkflowRule.ParticipantsInXML = ParticipantsInXML;
                        objWorkflowRule.WorkflowTitle = objDefaultWorkflow.WorkflowTitle;
                        lstEvaluatedRulesAPICall.Add(objWorkflowRule);
                    }
                }


            }
            catch (Exception ex)
            {
                // The error log is created on first use, like the storage handler. Every failure,
                // such as a missing row, bad XML or a non-numeric rule value, is logged with the
                // call's arguments and not rethrown.
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "WorkflowManager : GetEvaluatedRulesForDocument", accountID, LogPriority.Medium.ToString(), ModuleType.WorkflowManager.ToString(), LogType.Exception.ToString(), new[] { workflowType, contractArea, businessArea, contractID });

            }
            // Returns the list as it stood when the method finished or when it failed.
            return lstEvaluatedRulesAPICall;
        }
        #endregion
    }
}
