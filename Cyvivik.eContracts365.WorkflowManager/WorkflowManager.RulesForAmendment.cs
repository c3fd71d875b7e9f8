/*
 * Chooses which workflow rules apply to one amendment and prepares each chosen rule's participant
 * list. GetEvaluatedRulesForAmendment reads the amendment and its parent contract from Azure table
 * storage and resolves counterparty names into counterparty types. It then tests each rule's XML
 * conditions in either an any-match or an all-match mode. For every chosen rule it replaces
 * curly-brace placeholders with user values from the amendment and contract, then passes the text
 * to ContainsRolesReplace, which uses GetStrBetweenTags to expand square-bracketed role names into
 * users. The objTableStorage and objErrorLog fields belong to the wider class and are created here
 * on first use, and the returned rule entities are the ones GetWorkflowRules produced, changed in
 * place.
 */
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;
using Microsoft.WindowsAzure.Storage.Table;
using System;
using System.Collections.Generic;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.TableEntities;
using System.Web.Configuration;
using System.Security.Cryptography;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;
using System.Collections;
using Microsoft.WindowsAzure;
using System.Net.Mail;
namespace Cyvivik.eContracts365.WorkflowManager
{
    public partial class WorkflowManager
    {
         /// <summary>
         /// Selects the workflow rules for one amendment. It loads the default workflow for the
         /// account and areas, then the amendment and its parent contract. Each rule's XML
         /// conditions are tested against them, and every matching rule gets its participant
         /// placeholders and bracketed roles filled in with users. If no rule matches but rules
         /// exist, the first rule is returned as the fallback. Any exception is logged, and
         /// whatever was collected up to that point is returned, so callers can get an empty or
         /// partial list.
         /// </summary>
         private List<WorkflowRulesEntity> GetEvaluatedRulesForAmendment(string accountID, string workflowType, string contractArea, string businessArea, string amendmentID)
         {
             // Result list. It is replaced rather than cleared when the conflict setting resets
             // it, and the final return hands it back as it stands, including after an exception
             // has been caught.
             List<WorkflowRulesEntity> lstWorkflowRules = new List<WorkflowRulesEntity>();
             try
             {
                 // Lookup kinds whose stored values may hold several entries. Matching for these
                 // needs one whole entry to be equal.
                 string[] otherLookup = { "User", "Lookup (Multi Select)", "Multi- Choice (Dropdown)", "Multi- Choice (Browse)" };
                 // The storage handler field is created lazily and then kept, so later calls on
                 // the same instance reuse it.
                 if (objTableStorage == null)
                 {
                     objTableStorage = new TableStorageHandler();
                 }

                 WorkflowConfigurationsEntity workflowInfo = null;
                 // GetDefaultWorkflow picks one configuration from the account, workflow type,
                 // contract area and business area. When it finds none, every step below is
                 // skipped and the method returns an empty list.
                 workflowInfo = GetDefaultWorkflow(accountID, workflowType, contractArea, businessArea);

                 if (workflowInfo != null)
                 {
                     // These three start as null. contract stays null when the amendment has no
                     // ContractID, and cpy only ever holds the last counterparty looked up.
                     AmendmentsEntity amendment = null;
                     IContractsEntity contract = null;
                     CounterpartyEntity cpy = null;



                     // CreateIfNotExists lets the query run, and return nothing, for an account
                     // whose table does not exist yet.
                     CloudTable table = objTableStorage.GetTableReference("Amendments");
                     table.CreateIfNotExists();

                     // Only the part of amendmentID before the first ';' is used as the RowKey.
                     // For example, "A1;x" looks up "A1".
                     string filter = TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID), "and", TableQuery.GenerateFilterCondition("RowKey", QueryComparisons.Equal, amendmentID.Split(';').First()));
                     // PartitionKey is fixed to the account and RowKey to the amendment key, so
                     // the query can match at most one entity.
                     var query = new TableQuery<AmendmentsEntity>().Where(filter);

                     // FirstOrDefault gives null when no amendment has this key. Reading
                     // ContractID on the next step then throws, the catch logs it, and the
                     // returned list is empty.
                     amendment = table.ExecuteQuery(query).FirstOrDefault();

                     // An amendment without a ContractID leaves contract null. Contract-dependent
                     // placeholders and conditions are then skipped or fail.
                     if (!string.IsNullOrEmpty(amendment.ContractID))
                     {
                         // The table variable is reused for the Contracts table, because the
                         // Amendments reference is not needed once the amendment has been read.
                         table = objTableStorage.GetTableReference("Contracts");
                         table.CreateIfNotExists();
                         filter = TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID), "and", TableQuery.GenerateFilterCondition("RowKey", QueryComparisons.Equal, amendment.ContractID));
                         // The contract is looked up in the same account partition with the
                         // amendment's ContractID as RowKey. Its properties are read by name later
                         // on through ContainsKey and the indexer.
                         var contractquery = new TableQuery<IContractsEntity>().Where(filter);
                         contract = table.ExecuteQuery(contractquery).FirstOrDefault();
                     }


                     // These arrays start empty so that every Contains test in the condition loop
                     // returns false when there is no contract or no counterparty data, instead of
                     // failing on null.
                     string[] strcp = new string[] { };
                     string[] strcpNames = new string[] { };
                     string[] strRelatedContracts = new string[] { };

                     if (contract != null)
                     {

                         // Both the property's presence and a non-empty value are required before
                         // any counterparty processing. A contract without counterparties keeps
                         // the empty arrays.
                         if (contract.ContainsKey("Counterparty") && !string.IsNullOrEmpty(contract["Counterparty"].StringValue))
                         {
                             if (!string.IsNullOrEmpty(contract["Counterparty"].StringValue.ToString()))
                             {
                                 strcpNames = contract["Counterparty"].StringValue.ToString().Split(';');
                                 // Counterparty names are trimmed, lower-cased and de-duplicated,
                                 // so " Alpha;alpha ;" becomes ["alpha"]. Later comparisons
                                 // against lower-cased expected values depend on this.
                                 strcpNames = strcpNames.Where(n => n.Trim() != "").Select(n => n.Trim().ToLower()).Distinct().ToArray();
                                 // A new counterparty manager is created for each call of this
                                 // method, and one lookup is made per distinct, lower-cased name.
                                 Cyvivik.eContracts365.CounterpartyManager.CounterpartyManager counterpartyManager = new Cyvivik.eContracts365.CounterpartyManager.CounterpartyManager();
                                 string counterpartyTypes = "";
                                 foreach (string name in strcpNames)
                                 {
                                     // A name with no stored counterparty yields null and is
                                     // skipped on the next line, so it adds nothing to the type
                                     // list.
                                     cpy = counterpartyManager.GetCounterpartyDetailByName(accountID, name);
                                     if (cpy != null) counterpartyTypes = counterpartyTypes + cpy.CounterpartyType + ";";
                                 }
                                 // Types are collected for each counterparty that resolves by
                                 // name. Names with no stored counterparty add no type. After
                                 // de-duplication, two counterparties of type "Vendor" give
                                 // ["vendor"].
                                 strcp = counterpartyTypes.Split(';');
                                 // The joined text ends with ';' and can hold blanks, so empty
                                 // entries are dropped here. For example, "Vendor;Partner;Vendor;"
                                 // becomes ["vendor", "partner"].
                                 strcp = strcp.Where(n => n.Trim() != "").Select(n => n.Trim().ToLower()).Distinct().ToArray();

                             }
                         }
                         // Related contracts are lower-cased and trimmed but not de-duplicated. A
                         // membership test does not need de-duplication.
                         if (contract.ContainsKey("RelatedContracts") && !string.IsNullOrEmpty(contract["RelatedContracts"].StringValue))
                             strRelatedContracts = contract["RelatedContracts"].StringValue.ToString().Split(';').Where(x => !string.IsNullOrEmpty(x)).Select(x => x.Trim().ToLower()).ToArray();
                     }

                     WorkflowSettingsEntity settings = null;
                     // settings can be null. The conflict rule further down is then never applied,
                     // and every matching rule is appended to the list.
                     settings = GetWorkflowSettings(accountID);

                     // lstRuleInfo is enumerated again later by First() and Count(). Their results
                     // depend on it yielding the same rules in the same order each time.
                     IEnumerable<WorkflowRulesEntity> lstRuleInfo = GetWorkflowRules(accountID, workflowInfo.RowKey);
                     // Each rule is evaluated on its own: breakOut and breakin are set afresh for
                     // it. The amendment, the contract and the counterparty arrays are shared by
                     // all rules.
                     foreach (WorkflowRulesEntity ruleInfo in lstRuleInfo)
                     {


                         // In "any" mode (breakOut true), the first satisfied condition ends the
                         // node loop with breakin true. In "Only when all conditions are met" mode
                         // (breakOut false), the first failed condition sets breakin false and
                         // ends the loop. breakin ends up as the rule's match result either way.
                         bool breakOut = true;
                         bool breakin = false;
                         // The operator text must match exactly. Any other value, including an
                         // empty one, leaves the rule in any-match mode.
                         if (ruleInfo.Operator == "Only when all conditions are met")
                             breakOut = false;
                         XmlDocument XmlDoc = new XmlDocument();
                         if (!string.IsNullOrEmpty(ruleInfo.ConditionInXML))
                         {
                             // Malformed XML makes LoadXml throw. The catch then ends evaluation
                             // of this rule and every later rule, and only the rules already
                             // collected are returned.
                             XmlDoc.LoadXml(ruleInfo.ConditionInXML);
                             // The '//' path finds WorkflowCondition elements at any depth and
                             // yields them in document order, so conditions are tested in the
                             // order they are written.
                             var nodes = XmlDoc.SelectNodes("//WorkflowCondition");
                             foreach (XmlNode node in nodes)
                             {
                                 // Children 0 to 3 must exist. XmlNodeList.Item returns null past
                                 // the end, so a condition with fewer than four children throws on
                                 // InnerText here and ends evaluation through the catch.
                                 var columndisplayName = node.ChildNodes.Item(0).InnerText;
                                 string FieldInternalName = node.ChildNodes.Item(1).InnerText;
                                 var ctype = node.ChildNodes.Item(2).InnerText;
                                 var condition = node.ChildNodes.Item(3).InnerText;
                                 // The child order of a WorkflowCondition is fixed: 0 display
                                 // name, 1 internal field name, 2 type (String/Number/Date), 3
                                 // condition, 4 expected value, 5 lookup kind, 6 target (Contract
                                 // or Amendment). Items 4 to 6 are optional. A lookup kind of "-"
                                 // is treated as none.
                                 var valueForOtherLookup = node.ChildNodes.Item(5) != null ? node.ChildNodes.Item(5).InnerText : "";
                                 // The lookup kind decides below whether Equal To compares the
                                 // whole value or looks for one entry in a ';'-separated list.
                                 if (valueForOtherLookup == "-") valueForOtherLookup = "";
                                 string workflowfor = "";
                                 if (node.ChildNodes.Item(6) != null)
                                 {
                                     workflowfor = node.ChildNodes.Item(6).InnerText;
                                 }
                                 else
                                 {
                                     // Conditions written without a target element are evaluated
                                     // in the amendment branch below.
                                     workflowfor = "Amendment";
                                 }
                                 // The target is compared case-sensitively. Only the exact text
                                 // "Contract" selects this branch; "contract" or any other value
                                 // goes to the amendment branch.
                                 if (workflowfor == "Contract")
                                 {

                                     var expectedValue = "";
                                     // Without an expected-value element the expected value stays
                                     // empty. Equal To then matches only a field whose text is
                                     // empty, and Contains matches any value.
                                     if (node.ChildNodes.Item(4) != null)
                                         expectedValue = node.ChildNodes.Item(4).InnerText;
                                     object contractvalue = null;
                                     // contractvalue is read only from a contract property named
                                     // exactly like the field. It stays null when there is no
                                     // contract or no such property, and that sends the condition
                                     // to the failure branch near the end of this block.
                                     if (contract != null && contract.Keys.Contains(FieldInternalName))
                                         contractvalue = contract.FirstOrDefault(xx => xx.Key == FieldInternalName).Value.PropertyAsObject;

                                     if (contractvalue != null)
                                     {
                                         // A type other than String, Number or Date matches none
                                         // of these branches and leaves breakin unchanged. In
                                         // all-match mode, the check after this block then ends
                                         // the loop whenever breakin is still false.
                                         if (ctype == "String")
                                         {
                                             string contractValue = "";
                                             expectedValue = expectedValue.ToLower();

                                             // For CounterpartyType the compared text comes from
                                             // the resolved types, not from the stored property.
                                             // The property must still exist on the contract, or
                                             // contractvalue is null and this code is not reached.
                                             if (FieldInternalName == "CounterpartyType")
                                             {
                                                 contractValue = string.Join(";", strcp);
                                             }
                                             else
                                             {
                                                 // Convert.ToString turns any stored property kind
                                                 // into text, so numbers and booleans stored on the
                                                 // contract can also be compared as strings.
                                                 contractValue = Convert.ToString(contractvalue);
                                             }
                                             contractValue = contractValue.ToLower();

                                             if (condition == "Equal To")
                                             {
                                                 // In all-match mode breakin is cleared before each
                                                 // Equal To test. A mismatch in the lookup,
                                                 // counterparty, related-contract or
                                                 // counterparty-type branches then leaves it false,
                                                 // and the check at the end of the contract branch
                                                 // stops the loop. A success from an earlier
                                                 // condition therefore cannot carry over.
                                                 if (!breakOut) breakin = false;
                                                 // For user, multi-select lookup and multi-choice
                                                 // fields, the stored value can hold several entries.
                                                 // "Equal To" therefore needs one trimmed entry of the
                                                 // ";"-separated value to equal it. For example,
                                                 // "anna; ben" matches "ben" but not "ann".
                                                 if (otherLookup.Contains(valueForOtherLookup))
                                                 {
                                                     // expectedValue was lower-cased but not trimmed,
                                                     // while the entries are trimmed. An expected value
                                                     // with a leading space, such as " ben", therefore
                                                     // matches no entry.
                                                     if (contractValue.Split(';').Select(x => x.Trim()).Contains(expectedValue))
                                                     {
                                                         breakin = true;
                                                         if (breakOut) break;
                                                     }
                                                 }
                                                 else if (FieldInternalName == "Counterparty")
                                                 {
                                                     // strcpNames holds the contract's names trimmed and
                                                     // lower-cased. The expected value must equal one of
                                                     // them exactly, so "alp" does not match "alpha".
                                                     if (strcpNames.Contains(expectedValue))
                                                     {
                                                         breakin = true;
                                                         if (breakOut) break;
                                                     }
                                                 }
                                                 else if (FieldInternalName == "RelatedContract")
                                                 {
                                                     // Only the RelatedContracts list built earlier is
                                                     // tested here, not the text held in contractValue.
                                                     if (strRelatedContracts.Contains(expectedValue))
                                                     {
                                                         breakin = true;
                                                         if (breakOut) break;
                                                     }
                                                 }
                                                 else if (FieldInternalName == "CounterpartyType")
                                                 {
                                                     // strcp holds only the types found through the
                                                     // counterparty lookup, so a counterparty name with
                                                     // no stored record contributes nothing to this test.
                                                     if (strcp.Contains(expectedValue))
                                                     {
                                                         breakin = true;
                                                         if (breakOut) break;
                                                     }
                                                 }
                                                 else
                                                 {


                                                     // Plain string fields need an exact match after
                                                     // lower-casing. In "all" mode a mismatch fails the
                                                     // whole rule immediately.
                                                     if (contractValue == expectedValue)
                                                     {
                                                         breakin = true;
                                                         if (breakOut) break;
                                                     }
                                                     else
                                                     {
                                                         if (!breakOut)
                                                         {
                                                             breakin = false;
                                                             break;
                                                         }
                                                     }




                                                 }

                                                 // In "any" mode, stop scanning conditions once one
                                                 // has matched.
                                                 if (breakin && breakOut) break;
                                             }
                                             else if (condition == "Contains" && contractValue.ToLower().Contains(expectedValue.ToLower()))
                                             {
                                                 // Contains is a substring test on lower-cased text.
                                                 // For example, expected "vend" matches
                                                 // "vendor;supplier". A failed Contains falls through
                                                 // to the last else below.
                                                 breakin = true;
                                                 if (breakOut) break;

                                             }
                                             else if (condition == "Is Empty" && string.IsNullOrEmpty(contractValue))
                                             {
                                                 // contractvalue was non-null to get here, so Is
                                                 // Empty matches only a stored property whose text is
                                                 // empty. A property that is missing altogether goes
                                                 // to the outer failure branch instead.
                                                 breakin = true;
                                                 if (breakOut) break;

                                             }
                                             else
                                             {
                                                 // Reached for an unknown condition name or for a
                                                 // Contains or Is Empty test that failed. In
                                                 // any-match mode nothing changes and the next
                                                 // condition is tried.
                                                 if (!breakOut)
                                                 {
                                                     breakin = false;
                                                     break;
                                                 }
                                             }


                                         }

                                         else if (ctype == "Number")
                                         {
                                             // The property is turned into text and parsed back,
                                             // so both numeric properties and numeric strings can
                                             // be compared. Parsing follows the current culture's
                                             // number format.
                                             double contractValue = 0;
                                             // Only positive numbers are compared. A zero,
                                             // negative or unparsable contract value counts as a
                                             // failed condition.
                                             if (double.TryParse(Convert.ToString(contractvalue), out contractValue) && contractValue > 0)
                                             {

                                                 if (condition == "Equal To" && contractValue == Convert.ToDouble(expectedValue))
                                                 {
                                                     breakin = true;
                                                     if (breakOut) break;
                                                 }
                                                 else if (condition == "Greater Than" && contractValue > Convert.ToDouble(expectedValue))
                                                 {
                                                     breakin = true;
                                                     if (breakOut) break;
                                                 }

                                                 else if (condition == "Greater Than or Equal To" && contractValue >= Convert.ToDouble(expectedValue))
                                                 {
                                                     // Example: a stored 1000 with Greater Than 1000
                                                     // fails, but with Greater Than or Equal To 1000 it
                                                     // matches.
                                                     breakin = true;
                                                     if (breakOut) break;
                                                 }

                                                 else if (condition == "Less Than" && contractValue < Convert.ToDouble(expectedValue))
                                                 {
                                                     breakin = true;
                                                     if (breakOut) break;
                                                 }

                                                 else if (condition == "Less Than or Equal To" && contractValue <= Convert.ToDouble(expectedValue))
                                                 {
                                                     breakin = true;
                                                     if (breakOut) break;
                                                 }
                                                 else
                                                 {
                                                     // A failed comparison, or a condition name none of
                                                     // these branches knows, fails the rule only in
                                                     // all-match mode.
                                                     if (!breakOut)
                                                     {
                                                         breakin = false;
                                                         break;
                                                     }
                                                 }

                                             }
                                             else
                                             {
                                                 // Example: a stored value of 0, or text such as
                                                 // "n/a", fails the rule in all-match mode whatever
                                                 // the condition.
                                                 if (!breakOut)
                                                 {
                                                     breakin = false;
                                                     break;
                                                 }
                                             }

                                         }
                                         else if (ctype == "Date")
                                         {

                                             // Both sides are parsed with DateTime.TryParse, which
                                             // follows the current culture, so the same date text
                                             // can be read differently under another culture
                                             // setting.
                                             DateTime contractValue;
                                             DateTime expectedDate;

                                             bool isContractValueDate = DateTime.TryParse(Convert.ToString(contractvalue), out contractValue);
                                             bool isExpectedValueDate = DateTime.TryParse(Convert.ToString(expectedValue), out expectedDate);
                                             // Both sides must parse as dates. Only the date part
                                             // is compared, so 2020-05-01 17:00 equals 2020-05-01
                                             // 09:00.
                                             if (isContractValueDate && isExpectedValueDate)
                                             {

                                                 // Example: a contract date of 2021-03-10 matches
                                                 // Less Than 2021-03-11, but not Less Than
                                                 // 2021-03-10, because the two dates are equal.
                                                 if (condition == "Equal To" && contractValue.Date == expectedDate.Date)
                                                 {
                                                     breakin = true;
                                                     if (breakOut) break;
                                                 }
                                                 else if (condition == "Greater Than" && contractValue.Date > expectedDate.Date)
                                                 {
                                                     breakin = true;
                                                     if (breakOut) break;
                                                 }

                                                 else if (condition == "Greater Than or Equal To" && contractValue.Date >= expectedDate.Date)
                                                 {
                                                     breakin = true;
                                                     if (breakOut) break;
                                                 }

                                                 else if (condition == "Less Than" && contractValue.Date < expectedDate.Date)
                                                 {
                                                     breakin = true;
                                                     if (breakOut) break;
                                                 }

                                                 else if (condition == "Less Than or Equal To" && contractValue.Date <= expectedDate.Date)
                                                 {
                                                     breakin = true;
                                                     if (breakOut) break;
                                                 }

                                                 else
                                                 {
                                                     // Reached for a failed comparison or a condition
                                                     // name none of these branches knows.
                                                     if (!breakOut)
                                                     {
                                                         breakin = false;
                                                         break;
                                                     }
                                                 }
                                             }
                                             else
                                             {
                                                 // An unparsable date on either side fails the
                                                 // condition in all-match mode and is ignored in
                                                 // any-match mode.
                                                 if (!breakOut)
                                                 {
                                                     breakin = false;
                                                     break;
                                                 }
                                             }
                                         }

                                     }
                                     else
                                     {
                                         // There is no contract, or the contract lacks this field.
                                         // In all-match mode the whole rule fails; in any-match
                                         // mode the next condition is tried.
                                         if (!breakOut)
                                         {
                                             breakin = false;
                                             break;
                                         }
                                     }
                                     // In "all" mode, stop once any contract condition has failed,
                                     // so a later match cannot turn the result back to true.
                                     if (!breakin && !breakOut) break;
                                 }

                                 else
                                 {
                                     // Amendment-branch conditions read their value from a fixed
                                     // set of fields below rather than by property name. Each
                                     // failure here ends the loop itself in all-match mode, since
                                     // this branch has no trailing stop check.
                                     var expectedValue = "";
                                     if (node.ChildNodes.Item(4) != null)
                                         expectedValue = node.ChildNodes.Item(4).InnerText;

                                     // Only String and Number are handled for this target. A Date
                                     // condition here matches no branch and leaves breakin as it
                                     // was.
                                     if (ctype == "String")
                                     {
                                         // A field name not listed below leaves the value empty.
                                         // Is Empty then matches it, and Equal To matches only an
                                         // empty expected value.
                                         string contractValue = "";
                                         if (FieldInternalName == "CounterpartyType")
                                         {
                                             // CounterpartyType and Counterparty come from the
                                             // arrays built earlier and need no contract check.
                                             // With no contract both give an empty string.
                                             contractValue = string.Join(";", strcp);
                                         }
                                         else if (FieldInternalName == "ContractType" && contract != null)
                                         {
                                             // Contract-level fields are read only when a contract
                                             // exists and the property holds text; otherwise the
                                             // value stays empty.
                                             if (contract.ContainsKey("ContractType") && !string.IsNullOrEmpty(contract["ContractType"].StringValue))
                                                 contractValue = contract["ContractType"].StringValue.ToString().Trim();
                                         }
                                         else if (FieldInternalName == "Counterparty")
                                         {
                                             contractValue = string.Join(";", strcpNames);
                                         }
                                         else if (FieldInternalName == "CompanyProfile" && contract != null)
                                         {
                                             if (contract.ContainsKey("CompanyProfile") && !string.IsNullOrEmpty(contract["CompanyProfile"].StringValue))
                                                 contractValue = contract["CompanyProfile"].StringValue.ToString().Trim();
                                         }
                                         else if (FieldInternalName == "OriginatingParty" && contract != null)
                                         {
                                             if (contract.ContainsKey("OriginatingParty") && !string.IsNullOrEmpty(contract["OriginatingParty"].StringValue))
                                                 contractValue = contract["OriginatingParty"].StringValue.ToString().Trim();
                                         }
                                         else if (FieldInternalName == "AmendmentFinalized" && amendment != null)
                                         {
                                             // The amendment's own fields are trimmed before
                                             // comparing. A null field would throw here and end
                                             // evaluation through the catch.
                                             contractValue = amendment.AmendmentFinalized.Trim();
                                         }
                                         else if (FieldInternalName == "AmendmentCompleted" && amendment != null)
                                         {
                                             contractValue = amendment.AmendmentCompleted.Trim();
                                         }
                                         else if (FieldInternalName == "AmendmentType" && amendment != null)
                                         {
                                             contractValue = amendment.AmendmentType.Trim();
                                         }
                                         else if (FieldInternalName == "AmendmentTitle" && amendment != null)
                                         {
                                             contractValue = amendment.AmendmentTitle.Trim();
                                         }
                                         // String comparisons in the amendment branch are
                                         // case-insensitive, because both sides are lower-cased
                                         // here.
                                         contractValue = contractValue.ToLower();
                                         expectedValue = expectedValue.ToLower();

                                         // "Equal To" first needs the whole value to equal the
                                         // expected one. For Counterparty, the value is all names
                                         // joined with ';'. So "alpha" matches only when "alpha"
                                         // is the contract's only counterparty, not when it is
                                         // "alpha;beta".
                                         if (condition == "Equal To" && contractValue == expectedValue)
                                         {
                                             // The whole-value equality already holds inside this
                                             // block. For Counterparty and CounterpartyType it is
                                             // checked once more against the individual entries.
                                             if (FieldInternalName == "Counterparty")
                                             {
                                                 if (strcpNames.Contains(expectedValue))
                                                 {
                                                     breakin = true;
                                                     if (breakOut) break;
                                                 }
                                             }
                                             else if (FieldInternalName == "CounterpartyType")
                                             {
                                                 if (strcp.Contains(expectedValue))
                                                 {
                                                     breakin = true;
                                                     if (breakOut) break;
                                                 }
                                             }
                                             else if (contractValue == expectedValue)
                                             {
                                                 // For any other field, reaching this block means the
                                                 // lower-cased values are already equal.
                                                 breakin = true;
                                                 if (breakOut) break;
                                             }
                                             else
                                             {
                                                 if (!breakOut)
                                                 {
                                                     breakin = false;
                                                     break;
                                                 }
                                             }
                                         }
                                         else if (condition == "Contains" && contractValue.ToLower().Contains(expectedValue.ToLower()))
                                         {
                                             // Contains works on the whole joined text. For
                                             // Counterparty, "beta" matches "alpha;beta" here even
                                             // though Equal To would not.
                                             breakin = true;
                                             if (breakOut) break;

                                         }
                                         else if (condition == "Is Empty" && string.IsNullOrEmpty(contractValue))
                                         {
                                             // Example: a condition on a field outside the list
                                             // above yields an empty value and matches Is Empty.
                                             breakin = true;
                                             if (breakOut) break;

                                         }
                                         else
                                         {
                                             // In all-match mode any failed or unknown condition
                                             // ends the rule as a non-match.
                                             if (!breakOut)
                                             {
                                                 breakin = false;
                                                 break;
                                             }
                                         }
                                     }
                                     else if (ctype == "Number" && contract == null)
                                     {
                                         // A Number condition cannot be tested without a contract,
                                         // so it fails the rule in all-match mode and is skipped
                                         // in any-match mode.
                                         if (!breakOut)
                                         {
                                             breakin = false;
                                             break;
                                         }
                                     }
                                     else if (ctype == "Number" && contract != null)
                                     {
                                         // Only ContractValue and BaseContractValue supply a
                                         // number. Any other field name keeps 0 and is compared as
                                         // 0.
                                         double contractValue = 0;
                                         // A missing ContractValue or BaseContractValue leaves the
                                         // value at 0, which then takes part in the comparison.
                                         // For example, "Less Than 100" is satisfied.
                                         if (FieldInternalName == "ContractValue" && contract != null)
                                         {
                                             if (contract.ContainsKey("ContractValue"))
                                             {
                                                 // The value is taken only when the property holds a
                                                 // number; a null value keeps the default of 0.
                                                 if (contract["ContractValue"].DoubleValue.HasValue)
                                                 {
                                                     contractValue = contract["ContractValue"].DoubleValue.Value;
                                                 }
                                             }

                                         }
                                         else if (FieldInternalName == "BaseContractValue" && contract != null)
                                         {
                                             if (contract.ContainsKey("BaseContractValue"))
                                             {
                                                 if (contract["BaseContractValue"].DoubleValue.HasValue)
                                                 {
                                                     contractValue = contract["BaseContractValue"].DoubleValue.Value;
                                                 }
                                             }
                                         }
                                         // Number conditions are only evaluated when the contract
                                         // has a TransactionType other than "Legal/General
                                         // Agreement". Otherwise they count as failed.
                                         if (contract.ContainsKey("TransactionType"))
                                         {
                                             // The comparison is exact and case-sensitive, so only
                                             // the text "Legal/General Agreement" blocks the
                                             // numeric test.
                                             if (contract["TransactionType"].StringValue.ToString() != "Legal/General Agreement")
                                             {

                                                 if (condition == "Equal To" && contractValue == Convert.ToDouble(expectedValue))
                                                 {
                                                     breakin = true;
                                                     if (breakOut) break;
                                                 }
                                                 else if (condition == "Greater Than" && contractValue > Convert.ToDouble(expectedValue))
                                                 {
                                                     breakin = true;
                                                     if (breakOut) break;
                                                 }

                                                 else if (condition == "Greater Than or Equal To" && contractValue >= Convert.ToDouble(expectedValue))
                                                 {
                                                     breakin = true;
                                                     if (breakOut) break;
                                                 }

                                                 else if (condition == "Less Than" && contractValue < Convert.ToDouble(expectedValue))
                                                 {
                                                     breakin = true;
                                                     if (breakOut) break;
                                                 }

                                                 else if (condition == "Less Than or Equal To" && contractValue <= Convert.ToDouble(expectedValue))
                                                 {
                                                     breakin = true;
                                                     if (breakOut) break;
                                                 }
                                                 else
                                                 {
                                                     // A failed comparison, or a condition name none of
                                                     // these branches knows, fails the rule only in
                                                     // all-match mode.
                                                     if (!breakOut)
                                                     {
                                                         breakin = false;
                                                         break;
                                                     }
                                                 }
                                             }
                                             else
                                             {
                                                 // For a Legal/General Agreement contract, every
                                                 // Number condition fails the rule in all-match mode.
                                                 if (!breakOut)
                                                 {
                                                     breakin = false;
                                                     break;
                                                 }
                                             }
                                         }
                                         else
                                         {
                                             // A contract with no TransactionType property is
                                             // treated the same way as a blocked transaction type.
                                             if (!breakOut)
                                             {
                                                 breakin = false;
                                                 break;
                                             }
                                         }
                                     }

                                 }
                             }
                             // Only rules with a non-empty ConditionInXML can get here. A rule
                             // without conditions never matches on its own, though it can still be
                             // chosen below as the first-rule fallback.
                             if (breakin)
                             {
                                 // A second rule has matched while one is already held. With the
                                 // conflict setting "Start Default Routing & Task Assignment", the
                                 // list is reset to just the first configured rule, which acts as
                                 // the default. Later matches then fall into the else branch and
                                 // are added after it.
                                 if (lstWorkflowRules.Count == 1 && settings != null && settings.WorkflowConflict == "Start Default Routing & Task Assignment")
                                 {
                                     // After this reset the list again holds one rule, so a
                                     // further match under the same setting resets it again rather
                                     // than adding to it. The rule that just matched is not added
                                     // itself.
                                     lstWorkflowRules = new List<WorkflowRulesEntity>();
                                     WorkflowRulesEntity newRuleInfo = lstRuleInfo.First();
                                     string tempParticipantsInXML = newRuleInfo.ParticipantsInXML;

                                     // Amendment values are substituted first. For {Reviewer(s)}
                                     // and {Signee(s)}, they take effect before the contract
                                     // values below are tried.
                                     tempParticipantsInXML = tempParticipantsInXML.Replace("{Created by}", amendment.CreatedBy);
                                     // String.Replace with a null or empty replacement removes the
                                     // token, so a missing amendment value simply deletes its
                                     // placeholder.
                                     tempParticipantsInXML = tempParticipantsInXML.Replace("{Reviewer(s)}", amendment.Reviewers);
                                     tempParticipantsInXML = tempParticipantsInXML.Replace("{Signee(s)}", amendment.Signee);
                                     // Contract-based substitution needs the contract loaded
                                     // through the amendment's ContractID.
                                     if (contract != null)
                                     {
                                         // A contract value is substituted only when the property
                                         // exists and is non-empty. Otherwise the placeholder
                                         // stays until the clearing pass below.
                                         if (contract.ContainsKey("BusinessAreaOwners") && !string.IsNullOrEmpty(contract["BusinessAreaOwners"].StringValue)) tempParticipantsInXML = tempParticipantsInXML.Replace("{Business Area Owner(s)}", contract["BusinessAreaOwners"].StringValue.ToString());
                                         // Each contract property's text is inserted as stored,
                                         // with no trimming or escaping, straight into the
                                         // participant XML.
                                         if (contract.ContainsKey("ContractAreaAdministrators") && !string.IsNullOrEmpty(contract["ContractAreaAdministrators"].StringValue)) tempParticipantsInXML = tempParticipantsInXML.Replace("{Contract Area Administrator(s)}", contract["ContractAreaAdministrators"].StringValue.ToString());
                                         if (contract.ContainsKey("ContractManagers") && !string.IsNullOrEmpty(contract["ContractManagers"].StringValue)) tempParticipantsInXML = tempParticipantsInXML.Replace("{Contract Owner(s)}", contract["ContractManagers"].StringValue.ToString());
                                         if (contract.ContainsKey("Approvers") && !string.IsNullOrEmpty(contract["Approvers"].StringValue)) tempParticipantsInXML = tempParticipantsInXML.Replace("{Approver(s)}", contract["Approvers"].StringValue.ToString());
                                         if (contract.ContainsKey("Reviewers") && !string.IsNullOrEmpty(contract["Reviewers"].StringValue)) tempParticipantsInXML = tempParticipantsInXML.Replace("{Reviewer(s)}", contract["Reviewers"].StringValue.ToString());
                                         if (contract.ContainsKey("Signees") && !string.IsNullOrEmpty(contract["Signees"].StringValue)) tempParticipantsInXML = tempParticipantsInXML.Replace("{Signee(s)}", contract["Signees"].StringValue.ToString());
                                         if (contract.ContainsKey("ProjectManager") && !string.IsNullOrEmpty(contract["ProjectManager"].StringValue)) tempParticipantsInXML = tempParticipantsInXML.Replace("{Project Manager(s)}", contract["ProjectManager"].StringValue.ToString());
                                         if (contract.ContainsKey("Requestor") && !string.IsNullOrEmpty(contract["Requestor"].StringValue)) tempParticipantsInXML = tempParticipantsInXML.Replace("{Requestor}", contract["Requestor"].StringValue);
                                     }
                                     else
                                     {
                                         // With no contract these two placeholders are emptied
                                         // here, and the remaining ones are emptied by the pass
                                         // that follows.
                                         tempParticipantsInXML = tempParticipantsInXML.Replace("{Business Area Owner(s)}", "");
                                         tempParticipantsInXML = tempParticipantsInXML.Replace("{Contract Area Administrator(s)}", "");
                                     }
                                     // Any placeholder still unresolved is removed here, so
                                     // literal "{...}" tokens never reach the participant list.
                                     tempParticipantsInXML = tempParticipantsInXML.Replace("{Business Area Owner(s)}", "");
                                     tempParticipantsInXML = tempParticipantsInXML.Replace("{Contract Area Administrator(s)}", "");
                                     tempParticipantsInXML = tempParticipantsInXML.Replace("{Contract Owner(s)}", "");
                                     tempParticipantsInXML = tempParticipantsInXML.Replace("{Created by}", "");
                                     tempParticipantsInXML = tempParticipantsInXML.Replace("{Approver(s)}", "");
                                     tempParticipantsInXML = tempParticipantsInXML.Replace("{Reviewer(s)}", "");
                                     tempParticipantsInXML = tempParticipantsInXML.Replace("{Signee(s)}", "");
                                     tempParticipantsInXML = tempParticipantsInXML.Replace("{Project Manager(s)}", "");
                                     tempParticipantsInXML = tempParticipantsInXML.Replace("{Requestor}", "");
                                     // Role names in square brackets are expanded last. This runs
                                     // after all "{...}" placeholders are gone, so only role
                                     // tokens remain to be matched.
                                     ContainsRolesReplace(accountID, ref tempParticipantsInXML);
                                     // The rule entity returned by GetWorkflowRules is changed in
                                     // place. Its ParticipantsInXML and WorkflowTitle now hold
                                     // resolved values.
                                     newRuleInfo.ParticipantsInXML = tempParticipantsInXML;
                                     // WorkflowTitle comes from the default workflow configuration
                                     // found at the start, so every returned rule carries the same
                                     // title.
                                     newRuleInfo.WorkflowTitle = workflowInfo.WorkflowTitle;
                                     // The list now holds only the first configured rule, with its
                                     // participants resolved for this amendment.
                                     lstWorkflowRules.Add(newRuleInfo);
                                 }
                                 else
                                 {
                                     // Used for the first match and, unless the conflict setting
                                     // applies, for each later match. Rules then stay in the order
                                     // GetWorkflowRules yields them.
                                     string tempParticipantsInXML = ruleInfo.ParticipantsInXML;
                                     // Same substitution steps as the branch above, applied to the
                                     // rule that matched rather than to the first rule.
                                     tempParticipantsInXML = tempParticipantsInXML.Replace("{Created by}", amendment.CreatedBy);
                                     tempParticipantsInXML = tempParticipantsInXML.Replace("{Reviewer(s)}", amendment.Reviewers);
                                     tempParticipantsInXML = tempParticipantsInXML.Replace("{Signee(s)}", amendment.Signee);
                                     if (contract != null)
                                     {
                                         if (contract.ContainsKey("BusinessAreaOwners") && !string.IsNullOrEmpty(contract["BusinessAreaOwners"].StringValue)) tempParticipantsInXML = tempParticipantsInXML.Replace("{Business Area Owner(s)}", contract["BusinessAreaOwners"].StringValue.ToString());
                                         if (contract.ContainsKey("ContractAreaAdministrators") && !string.IsNullOrEmpty(contract["ContractAreaAdministrators"].StringValue)) tempParticipantsInXML = tempParticipantsInXML.Replace("{Contract Area Administrator(s)}", contract["ContractAreaAdministrators"].StringValue.ToString());
                                         if (contract.ContainsKey("ContractManagers") && !string.IsNullOrEmpty(contract["ContractManagers"].StringValue)) tempParticipantsInXML = tempParticipantsInXML.Replace("{Contract Owner(s)}", contract["ContractManagers"].StringValue.ToString());
                                         if (contract.ContainsKey("Approvers") && !string.IsNullOrEmpty(contract["Approvers"].StringValue)) tempParticipantsInXML = tempParticipantsInXML.Replace("{Approver(s)}", contract["Approvers"].StringValue.ToString());
                                         if (contract.ContainsKey("Reviewers") && !string.IsNullOrEmpty(contract["Reviewers"].StringValue)) tempParticipantsInXML = tempParticipantsInXML.Replace("{Reviewer(s)}", contract["Reviewers"].StringValue.ToString());
                                         if (contract.ContainsKey("Signees") && !string.IsNullOrEmpty(contract["Signees"].StringValue)) tempParticipantsInXML = tempParticipantsInXML.Replace("{Signee(s)}", contract["Signees"].StringValue.ToString());
                                         if (contract.ContainsKey("ProjectManager") && !string.IsNullOrEmpty(contract["ProjectManager"].StringValue)) tempParticipantsInXML = tempParticipantsInXML.Replace("{Project Manager(s)}", contract["ProjectManager"].StringValue.ToString());
                                         if (contract.ContainsKey("Requestor") && !string.IsNullOrEmpty(contract["Requestor"].StringValue)) tempParticipantsInXML = tempParticipantsInXML.Replace("{Requestor}", contract["Requestor"].StringValue);
                                     }
                                     else
                                     {
                                         tempParticipantsInXML = tempParticipantsInXML.Replace("{Business Area Owner(s)}", "");
                                         tempParticipantsInXML = tempParticipantsInXML.Replace("{Contract Area Administrator(s)}", "");
                                     }
                                     // Clearing pass: any placeholder still present after
                                     // substitution becomes empty text before role expansion.
                                     tempParticipantsInXML = tempParticipantsInXML.Replace("{Business Area Owner(s)}", "");
                                     tempParticipantsInXML = tempParticipantsInXML.Replace("{Contract Area Administrator(s)}", "");
                                     tempParticipantsInXML = tempParticipantsInXML.Replace("{Contract Owner(s)}", "");
                                     tempParticipantsInXML = tempParticipantsInXML.Replace("{Created by}", "");
                                     tempParticipantsInXML = tempParticipantsInXML.Replace("{Approver(s)}", "");
                                     tempParticipantsInXML = tempParticipantsInXML.Replace("{Reviewer(s)}", "");
                                     tempParticipantsInXML = tempParticipantsInXML.Replace("{Signee(s)}", "");
                                     tempParticipantsInXML = tempParticipantsInXML.Replace("{Project Manager(s)}", "");
                                     tempParticipantsInXML = tempParticipantsInXML.Replace("{Requestor}", "");
                                     // Role expansion runs last, so users added by role names are
                                     // never mistaken for placeholders.
                                     ContainsRolesReplace(accountID, ref tempParticipantsInXML);
                                     // The rule object from GetWorkflowRules is updated in place
                                     // before it is added.
                                     ruleInfo.ParticipantsInXML = tempParticipantsInXML;
                                     ruleInfo.WorkflowTitle = workflowInfo.WorkflowTitle;
                                     lstWorkflowRules.Add(ruleInfo);
                                 }
                             }
                         }
                     }
                     // Fallback when nothing matched. The first rule from GetWorkflowRules is
                     // used, so the order that method returns decides which rule is the default.
                     if (lstWorkflowRules.Count == 0 && lstRuleInfo.Count() > 0)
                     {

                         // Count() and First() enumerate lstRuleInfo again. This fallback also
                         // covers workflows whose rules all have an empty ConditionInXML, because
                         // such rules never set breakin.
                         WorkflowRulesEntity newruleInfo = lstRuleInfo.First();
                         string tempParticipantsInXML = newruleInfo.ParticipantsInXML;

                         // Same placeholder filling as for matched rules, applied to the first
                         // configured rule.
                         tempParticipantsInXML = tempParticipantsInXML.Replace("{Created by}", amendment.CreatedBy);
                         tempParticipantsInXML = tempParticipantsInXML.Replace("{Reviewer(s)}", amendment.Reviewers);
                         tempParticipantsInXML = tempParticipantsInXML.Replace("{Signee(s)}", amendment.Signee);
                         if (contract != null)
                         {
                             if (contract.ContainsKey("BusinessAreaOwners") && !string.IsNullOrEmpty(contract["BusinessAreaOwners"].StringValue)) tempParticipantsInXML = tempParticipantsInXML.Replace("{Business Area Owner(s)}", contract["BusinessAreaOwners"].StringValue.ToString());
                             if (contract.ContainsKey("ContractAreaAdministrators") && !string.IsNullOrEmpty(contract["ContractAreaAdministrators"].StringValue)) tempParticipantsInXML = tempParticipantsInXML.Replace("{Contract Area Administrator(s)}", contract["ContractAreaAdministrators"].StringValue.ToString());
                             if (contract.ContainsKey("ContractManagers") && !string.IsNullOrEmpty(contract["ContractManagers"].StringValue)) tempParticipantsInXML = tempParticipantsInXML.Replace("{Contract Owner(s)}", contract["ContractManagers"].StringValue.ToString());
                             if (contract.ContainsKey("Approvers") && !string.IsNullOrEmpty(contract["Approvers"].StringValue)) tempParticipantsInXML = tempParticipantsInXML.Replace("{Approver(s)}", contract["Approvers"].StringValue.ToString());
                             if (contract.ContainsKey("Reviewers") && !string.IsNullOrEmpty(contract["Reviewers"].StringValue)) tempParticipantsInXML = tempParticipantsInXML.Replace("{Reviewer(s)}", contract["Reviewers"].StringValue.ToString());
                             if (contract.ContainsKey("Signees") && !string.IsNullOrEmpty(contract["Signees"].StringValue)) tempParticipantsInXML = tempParticipantsInXML.Replace("{Signee(s)}", contract["Signees"].StringValue.ToString());
                             if (contract.ContainsKey("ProjectManager") && !string.IsNullOrEmpty(contract["ProjectManager"].StringValue)) tempParticipantsInXML = tempParticipantsInXML.Replace("{Project Manager(s)}", contract["ProjectManager"].StringValue.ToString());
                             if (contract.ContainsKey("Requestor") && !string.IsNullOrEmpty(contract["Requestor"].StringValue)) tempParticipantsInXML = tempParticipantsInXML.Replace("{Requestor}", contract["Requestor"].StringValue);
                         }
                         else
                         {
                             tempParticipantsInXML = tempParticipantsInXML.Replace("{Business Area Owner(s)}", "");
                             tempParticipantsInXML = tempParticipantsInXML.Replace("{Contract Area Administrator(s)}", "");
                         }
                         tempParticipantsInXML = tempParticipantsInXML.Replace("{Business Area Owner(s)}", "");
                         tempParticipantsInXML = tempParticipantsInXML.Replace("{Contract Area Administrator(s)}", "");
                         tempParticipantsInXML = tempParticipantsInXML.Replace("{Contract Owner(s)}", "");
                         tempParticipantsInXML = tempParticipantsInXML.Replace("{Created by}", "");
                         tempParticipantsInXML = tempParticipantsInXML.Replace("{Approver(s)}", "");
                         tempParticipantsInXML = tempParticipantsInXML.Replace("{Reviewer(s)}", "");
                         tempParticipantsInXML = tempParticipantsInXML.Replace("{Signee(s)}", "");
                         tempParticipantsInXML = tempParticipantsInXML.Replace("{Project Manager(s)}", "");
                         tempParticipantsInXML = tempParticipantsInXML.Replace("{Requestor}", "");
                         // Bracketed role names in the fallback rule are expanded in the same way.
                         ContainsRolesReplace(accountID, ref tempParticipantsInXML);
                         newruleInfo.ParticipantsInXML = tempParticipantsInXML;
                         newruleInfo.WorkflowTitle = workflowInfo.WorkflowTitle;
                         // The fallback always leaves exactly one rule in the list.
                         lstWorkflowRules.Add(newruleInfo);
                     }
                 }



             }
             catch (Exception ex)
             {
                 // The error log is created on first use and kept in the shared field.
                 if (objErrorLog == null)
                 {
                     objErrorLog = new eContracts365ErrorLog();
                 }
                 // The call inputs are logged with the error. The method still returns the list
                 // built before the failure.
                 objErrorLog.LogError(ex, "WorkflowManager : GetEvaluatedRulesForAmendment", accountID, LogPriority.Medium.ToString(), ModuleType.Application.ToString(), LogType.Severe.ToString(), new string[] { workflowType, contractArea, businessArea, amendmentID });
             }



             // Empty when no default workflow exists, when the workflow has no rules, or when an
             // exception came before any rule was added.
             return lstWorkflowRules;
         }
        /// <summary>
        /// Replaces each "[Role]" token with that role's users joined by ';', with the trailing ';'
        /// removed. For example, "[Legal]" becomes "u1;u2" when the role lookup returns "u1;u2;".
        /// Each pass handles the first '[' in the string.
        /// </summary>
        private void ContainsRolesReplace(string accountId, ref string ParticipantsInXML)
         {
             // A new AccountManager is created for each call and used for every role lookup in
             // this text.
             Cyvivik.eContracts365.AccountManager.AccountManager setting = new Cyvivik.eContracts365.AccountManager.AccountManager();
             // Null or empty text skips the loop and is left unchanged.
             if (!string.IsNullOrEmpty(ParticipantsInXML))
                 while (ParticipantsInXML.IndexOf("[") > -1)//check for role
                 {

                     // The role is the text between the first '[' and the first ']'. For
                     // "[Legal];[Finance]" the first pass gives "Legal", and the second pass gives
                     // "Finance".
                     string role = GetStrBetweenTags(ParticipantsInXML, "[", "]");
                     // The lookup returns users joined with ';', ending with ';'. TrimEnd removes
                     // every trailing semicolon before the users are inserted.
                     string users = setting.GetUsersConcateStringByRole(accountId, role);
                     // Every occurrence of the same role token is replaced in one pass, so
                     // repeated roles cost only one lookup.
                     ParticipantsInXML = ParticipantsInXML.Replace("[" + role + "]", users.TrimEnd(';'));
                 }
         }
        /// <summary>
        /// Returns the text between the first startTag and the first endTag. It returns "" when
        /// either tag is missing. For "a[Legal]b", start is 2, the end index is 7, and the result
        /// is "Legal".
        /// </summary>
        public string GetStrBetweenTags(string value, string startTag, string endTag)
        {

            // Both tags must appear somewhere in the value. Otherwise the empty string is returned
            // without any further search.
            if (value.Contains(startTag) && value.Contains(endTag))
            {
                // start points just past the whole first startTag, so a tag longer than one
                // character is skipped entirely. For "x<b>y</b>" with tags "<b>" and "</b>", start
                // is 4, the end index is 5, and the result is "y".
                int start = value.IndexOf(startTag) + startTag.Length;
                // The end index comes from the first endTag in the whole string, not the first one
                // after start. An endTag that comes before startTag gives a negative length, and
                // Substring throws.
                return value.Substring(start, value.IndexOf(endTag) - start);
            }
            else
                return string.Empty;
        }
    }
}
