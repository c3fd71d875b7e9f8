/*
 * Keeps the semicolon-separated AutoLabels and Labels fields of an account's contracts in Azure
 * Table storage in step with its label rules, but only while the account's feature row "18" has
 * Status "ON". UpdateLabelBasedOnRulesAllContract handles one label: it loads all of the account's
 * contracts and that label's rules, then calls either the add/edit path or the delete path. The
 * add/edit path applies or withdraws that single label on each contract according to rule fit; the
 * delete path strips the label name and deletes its rules; UpdateContractsLabelBasedOnRulesBulk
 * recomputes every rule for a given set of contracts at once. Each write path copies the loaded
 * contracts into fresh ContractsEntity objects, edits the label lists case-insensitively, saves
 * them with one InsertOrMergeBulk call, then queues an UpdateCache message for the tenant on the
 * "cache" queue. Exceptions are logged under the AutoTag module and never rethrown, so callers see
 * only a false result or nothing.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using System.Data;
using Cyvivik.eContracts365.TableEntities;
using Cyvivik.eContracts365.StorageHandler;
using Microsoft.WindowsAzure.Storage.Table;
using Cyvivik.eContracts365.ErrorLogManager;
using System.Linq;
using Cyvivik.eContracts365.UtilityManager;
using Cyvivik.eContracts365.RequestManager;
using System.Threading.Tasks;
using Microsoft.WindowsAzure.Storage;
using Cyvivik.eContracts365.ContractManager;
using Cyvivik.eContracts365.CounterpartyManager;

namespace Cyvivik.eContracts365.General
{
    public partial class LookupValuesManager
    {
         /// <summary>
         /// Entry point for one label change: IsAddEdit true re-evaluates the label's rules against
         /// every contract of the account, false removes the label from every contract. Nothing
         /// happens when the feature is off, no contracts are returned or LabelID is empty.
         /// </summary>
         public void UpdateLabelBasedOnRulesAllContract(string accountID, string LabelID, bool IsAddEdit, string LabelTitle)
        {

            try
            {
                FeaturesEntity objFeaturesEntity = GetFeaturesByRowKey(accountID, "18"); //Auto Label

                if (objFeaturesEntity != null && objFeaturesEntity.Status == "ON")
                {
                    Cyvivik.eContracts365.ContractManager.ContractManager objContractManager = new ContractManager.ContractManager();
                    IEnumerable<IContractsEntity> ContractLt = null;
                    ContractLt = objUtilityManager.GetEntitiesByAccountID<IContractsEntity>(accountID, "Contracts");


                    if (ContractLt != null && !string.IsNullOrEmpty(LabelID))
                    {

                        IEnumerable<LabelRulesEntity> LabelRules = null;
                        LabelRules = GetLabelRulesByLabelID(accountID, LabelID);

                        // Rules exist for this ID, so the label name is taken from the first
                        // rule's LabelName and LabelTitle is ignored. On the delete route an empty
                        // rule name means no call is made at all.
                        if (LabelRules.FirstOrDefault() != null)
                        {
                            string LabelRuleLabelName = LabelRules.Select(x => x.LabelName).FirstOrDefault();
                            if (IsAddEdit)
                            {
                                UpdateContractsLabelBasedOnAddEditRulesBulk(accountID, ContractLt, LabelRules);
                            }
                            else if (!IsAddEdit && !(string.IsNullOrEmpty(LabelRuleLabelName)))
                            {
                                UpdateContractsLabelBasedOnDeleteBulk(accountID, ContractLt, LabelRuleLabelName);
                            }
                        }
                        else
                        {
                            // No rules exist for this ID. Add/edit still runs with the empty rule
                            // set, whose missing name becomes "" inside that method. Delete falls
                            // back to the caller's LabelTitle as the name to strip.
                            LabelEntity LabelItem = new LabelEntity();

                            if (IsAddEdit)
                            {
                                UpdateContractsLabelBasedOnAddEditRulesBulk(accountID, ContractLt, LabelRules);

                            }
                            else if (!IsAddEdit && !string.IsNullOrEmpty(LabelTitle))
                            {
                                UpdateContractsLabelBasedOnDeleteBulk(accountID, ContractLt, LabelTitle);
                            }
                        }



                    }
                }
            }
            catch (Exception ex)
            {
                // objErrorLog is a shared field created on first use, so every method here logs
                // through the same instance.
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "LookupValuesManager : UpdateLabelBasedOnRulesAllContract", accountID, LogPriority.High.ToString(), ModuleType.AutoTag.ToString(), LogType.Exception.ToString());
            }

        }
         /// <summary>
         /// For every contract, GetLabelFit decides whether the rule set matches it. A match adds
         /// the rule's label name to both AutoLabels and Labels when it is absent; no match removes
         /// every case variant of it from both. Every contract is written back whether it changed
         /// or not, but only changed ones get activity and modified stamps. Returns true only after
         /// the write and the cache message succeed.
         /// </summary>
         public bool UpdateContractsLabelBasedOnAddEditRulesBulk(string accountID, IEnumerable<IContractsEntity> ContractLt, IEnumerable<LabelRulesEntity> LabelRule)
         {

             bool result = false;
             try
             {
                 bool IsPerformAction = false;
                 // The feature is checked again here because this method is also public and can be
                 // called without going through the entry point.
                 FeaturesEntity objFeaturesEntity = GetFeaturesByRowKey(accountID, "18"); //Auto Label

                 if (objFeaturesEntity != null && objFeaturesEntity.Status == "ON")
                 {

                     if (LabelRule != null)
                     {
                         string LabelRuleLabelName = LabelRule.Select(x => x.LabelName).FirstOrDefault();
                         // A null name becomes "" so the ToLower calls below cannot throw. With ""
                         // the fit branch is never taken, so the contract always goes through the
                         // removal branch.
                         LabelRuleLabelName = LabelRuleLabelName != null ? LabelRuleLabelName : "";

                         OperationContext OpContext = new OperationContext();
                         List<IContractsEntity> contractLt = new List<IContractsEntity>();
                         List<ContractsEntity> AllContractUpdated = new List<ContractsEntity>();
                         CounterpartyManager.CounterpartyManager objCounterpartyManager = new CounterpartyManager.CounterpartyManager();
                         // Counterparties are loaded once here and passed to every GetLabelFit
                         // call, rather than being fetched per contract.
                         IEnumerable<CounterpartyEntity> counterpartylt = objUtilityManager.GetEntitiesByAccountID<CounterpartyEntity>(accountID, "Counterparty");

                         contractLt = ContractLt.ToList();

                         if (contractLt != null)
                         {

                             foreach (var irec in contractLt)
                             {

                                 IsPerformAction = false;
                                 ContractsEntity objContract = new ContractsEntity();

                                 // WriteEntity/ReadEntity only round-trip the property dictionary,
                                 // so the keys, Timestamp and ETag are copied by hand. Without
                                 // them the merge would have no row to target.
                                 objContract.ReadEntity(irec.WriteEntity(OpContext), OpContext);
                                 objContract.RowKey = irec.RowKey;
                                 objContract.PartitionKey = irec.PartitionKey;
                                 objContract.Timestamp = irec.Timestamp;
                                 objContract.ETag = irec.ETag;
                                 string strAutoLabels = objContract.AutoLabels ?? "";
                                 // Parses the stored list, for example "A; B;;C" splits to "A", "
                                 // B", "", "C", drops the empty entry and trims to A, B, C.
                                 var AutoLabelslt = strAutoLabels.Split(';')
                                                                .Where(xx => !string.IsNullOrEmpty(xx))
                                                                .Select(x => x.Trim()).ToList();


                                 if (GetLabelFit(accountID, irec, LabelRule, counterpartylt) && !string.IsNullOrEmpty(LabelRuleLabelName))
                                 {
                                     // The check is case-insensitive, so an existing "nda" blocks
                                     // adding "NDA" and the stored casing is kept.
                                     if (!(AutoLabelslt.Where(x => x.ToLower().Trim() == LabelRuleLabelName.ToLower().Trim()).Count() > 0))
                                     {
                                         AutoLabelslt.Add(LabelRuleLabelName);
                                         string NewAutoLabels = string.Join(";", AutoLabelslt);
                                         objContract.AutoLabels = NewAutoLabels;
                                         IsPerformAction = true;
                                     }

                                     string stLabels = objContract.Labels;
                                     // Labels is parsed the same way as AutoLabels, with null or
                                     // empty treated as an empty list.
                                     List<string> Labelslt = string.IsNullOrEmpty(stLabels) ? new List<string>() : stLabels.Split(';')
                                                                   .Where(xx => !string.IsNullOrEmpty(xx))
                                                                   .Select(x => x.Trim()).ToList();

                                     if (!(Labelslt.Where(x => x.ToLower().Trim() == LabelRuleLabelName.ToLower().Trim()).Count() > 0))
                                     {
                                         Labelslt.Add(LabelRuleLabelName);
                                         // Labels is rejoined with "; " here but with ";" on
                                         // removal, so ["Urgent","NDA"] becomes "Urgent; NDA".
                                         // Both forms parse the same because entries are trimmed
                                         // on read.
                                         string NewLabels = string.Join("; ", Labelslt);
                                         objContract.Labels = NewLabels;
                                         IsPerformAction = true;
                                     }
                                 }
                                 else
                                 {
                                     if ((AutoLabelslt.Where(x => x.ToLower().Trim() == LabelRuleLabelName.ToLower().Trim()).Count() > 0))
                                     {
                                         // RemoveAll drops every case variant, so "NDA" and "nda"
                                         // both go when the rule name is "Nda".
                                         AutoLabelslt.RemoveAll(x => x.ToLower().Trim() == LabelRuleLabelName.ToLower().Trim());
                                         string NewAutoLabels = string.Join(";", AutoLabelslt);
                                         objContract.AutoLabels = NewAutoLabels;
                                         IsPerformAction = true;
                                     }

                                     string stLabels = objContract.Labels;
                                     List<string> Labelslt = string.IsNullOrEmpty(stLabels) ? new List<string>() : stLabels.Split(';')
                                                                   .Where(xx => !string.IsNullOrEmpty(xx))
                                                                   .Select(x => x.Trim()).ToList();

                                     if ((Labelslt.Where(x => x.ToLower().Trim() == LabelRuleLabelName.ToLower().Trim()).Count() > 0))
                                     {
                                         Labelslt.RemoveAll(x => x.ToLower().Trim() == LabelRuleLabelName.ToLower().Trim());
                                         string NewLabels = string.Join(";", Labelslt);
                                         objContract.Labels = NewLabels;
                                         IsPerformAction = true;
                                     }
                                 }

                                 // Stamps are set only when a list actually changed, so untouched
                                 // contracts keep their previous activity and modified values.
                                 if (IsPerformAction)
                                 {
                                     objContract.LastActivityOn = System.DateTime.UtcNow;
                                     objContract.LastActivityBy = "Auto";
                                     objContract.LastActivity = "Lables Created.";

                                     objContract.Modified = System.DateTime.UtcNow;
                                     objContract.ModifiedBy = "Auto";
                                 }

                                 // Unchanged contracts are added too, so the bulk write covers
                                 // every contract that was passed in.
                                 AllContractUpdated.Add(objContract);
                             }
                             // One bulk write after the loop. If it throws, no cache message is
                             // queued and the method returns false.
                             objTableStorage.InsertOrMergeBulk("Contracts", AllContractUpdated.AsEnumerable(), false);
                             QueueStorageHandler objQueueStorageHandler = new QueueStorageHandler("cache");
                             string message = "";
                             // Builds a message of the form
                             // <Message><TenantID>account</TenantID><Cache>UpdateCache</Cache></Message>
                             // by plain string concatenation, with no XML encoding of the account
                             // ID.
                             message += "<Message>";
                             message += "<TenantID>" + accountID + "</TenantID>";
                             message += "<Cache>UpdateCache</Cache>";
                             message += "</Message>";
                             objQueueStorageHandler.InsertMessage(message);

                             result = true;
                         }
                     }

                 }


             }
             catch (Exception ex)
             {
                 if (objErrorLog == null)
                 {
                     objErrorLog = new eContracts365ErrorLog();
                 }
                 objErrorLog.LogError(ex, "LookupValuesManager : UpdateContractsLabelBasedOnAddEditRulesBulk", accountID, LogPriority.High.ToString(), ModuleType.AutoTag.ToString(), LogType.Exception.ToString());
                 result = false;
             }
             return result;

         }

         /// <summary>
         /// Removes the label name from the AutoLabels and Labels of the contracts that carry it,
         /// then deletes every label rule stored under that name. Unlike the other two paths, this
         /// method does not check the feature row itself.
         /// </summary>
         public bool UpdateContractsLabelBasedOnDeleteBulk(string accountID, IEnumerable<IContractsEntity> ContractLt, string LabelRuleLabelName)
         {

             bool result = false;
             try
             {
                 bool IsPerformAction = false;

                 List<IContractsEntity> contractLt = new List<IContractsEntity>();
                 List<IContractsEntity> autoFieldsLt = new List<IContractsEntity>();
                 List<IContractsEntity> labelsFieldsLt = new List<IContractsEntity>();
                 List<ContractsEntity> AllContractUpdated = new List<ContractsEntity>();

                 // ToList forces the sequence once, so the two filters below do not enumerate the
                 // source twice.
                 contractLt = ContractLt.ToList();

                 if (!string.IsNullOrEmpty(LabelRuleLabelName))
                 {
                     OperationContext OpContext = new OperationContext();

                     // A contract qualifies only if it has the property and one of its split,
                     // trimmed entries matches the name case-insensitively. Contracts lacking the
                     // property are skipped, not failed.
                     autoFieldsLt = contractLt.Where(x => x.ContainsKey("AutoLabels") ? (x["AutoLabels"].StringValue.Split(';').Where(xx => !string.IsNullOrEmpty(xx) && LabelRuleLabelName.ToLower().Trim() == xx.ToLower().Trim()).Count() > 0) : false).Select(x => x).ToList();
                     labelsFieldsLt = contractLt.Where(x => x.ContainsKey("Labels") ? (x["Labels"].StringValue.Split(';').Where(xx => !string.IsNullOrEmpty(xx) && LabelRuleLabelName.ToLower().Trim() == xx.ToLower().Trim()).Count() > 0) : false).Select(x => x).ToList();
                     // A contract that carries the name in both fields appears twice in the
                     // combined list, so it is rebuilt and added to the write batch twice.
                     autoFieldsLt.AddRange(labelsFieldsLt);


                     // When no contract matched, there is no write and no cache message, but the
                     // rule deletion below still runs.
                     if (autoFieldsLt.Count > 0)
                     {

                         foreach (var item in autoFieldsLt)
                         {
                             IsPerformAction = false;
                             ContractsEntity objContract = new ContractsEntity();

                             // Same copy as in the add/edit path: properties via the round-trip,
                             // then keys, Timestamp and ETag copied by hand.
                             objContract.ReadEntity(item.WriteEntity(OpContext), OpContext);
                             objContract.RowKey = item.RowKey;
                             objContract.PartitionKey = item.PartitionKey;
                             objContract.Timestamp = item.Timestamp;
                             objContract.ETag = item.ETag;
                             string strAutoLabels = objContract.AutoLabels ?? "";
                             var AutoLabelslt = strAutoLabels.Split(';')
                                                            .Where(xx => !string.IsNullOrEmpty(xx))
                                                            .Select(x => x.Trim()).ToList();

                             // Both fields are checked again here because an item may have
                             // qualified through only one of them.
                             if (AutoLabelslt.Where(x => x.ToLower().Trim() == LabelRuleLabelName.ToLower().Trim()).Count() > 0)
                             {
                                 AutoLabelslt.RemoveAll(x => x.ToLower().Trim() == LabelRuleLabelName.ToLower().Trim());
                                 string NewAutoLabels = string.Join(";", AutoLabelslt);
                                 objContract.AutoLabels = NewAutoLabels;
                                 IsPerformAction = true;
                             }

                             string stLabels = objContract.Labels;
                             List<string> Labelslt = string.IsNullOrEmpty(stLabels) ? new List<string>() : stLabels.Split(';')
                                                           .Where(xx => !string.IsNullOrEmpty(xx))
                                                           .Select(x => x.Trim()).ToList();

                             if (Labelslt.Where(x => x.ToLower().Trim() == LabelRuleLabelName.ToLower().Trim()).Count() > 0)
                             {
                                 Labelslt.RemoveAll(x => x.ToLower().Trim() == LabelRuleLabelName.ToLower().Trim());
                                 string NewLabels = string.Join(";", Labelslt);
                                 objContract.Labels = NewLabels;
                                 IsPerformAction = true;
                             }

                             // The same stamps and text as the add/edit path are applied when
                             // anything was removed.
                             if (IsPerformAction)
                             {
                                 objContract.LastActivityOn = System.DateTime.UtcNow;
                                 objContract.LastActivityBy = "Auto";
                                 objContract.LastActivity = "Lables Created.";

                                 objContract.Modified = System.DateTime.UtcNow;
                                 objContract.ModifiedBy = "Auto";
                             }

                             AllContractUpdated.Add(objContract);

                         }
                         // Writes the stripped contracts in one batch, then queues the same tenant
                         // cache message.
                         objTableStorage.InsertOrMergeBulk("Contracts", AllContractUpdated.AsEnumerable(), false);
                         QueueStorageHandler objQueueStorageHandler = new QueueStorageHandler("cache");
                         string message = "";
                         message += "<Message>";

                         message += "<TenantID>" + accountID + "</TenantID>";
                         message += "<Cache>UpdateCache</Cache>";
                         message += "</Message>";

                         objQueueStorageHandler.InsertMessage(message);
                     }


                 }

                 // Rules are looked up by label name rather than ID, so every rule sharing that
                 // name is deleted. This happens whether or not any contract matched.
                 IEnumerable<LabelRulesEntity> LabelRulesEntity = GetLabelRulesByLabelName(accountID, LabelRuleLabelName);
                 if (LabelRulesEntity != null)
                 {
                     objTableStorage.DeleteBulk("LabelRules", LabelRulesEntity.AsEnumerable(), true);
                 }


                 // True means the rule deletion step was reached without an exception, even if no
                 // contract changed.
                 result = true;
             }
             catch (Exception ex)
             {
                 if (objErrorLog == null)
                 {
                     objErrorLog = new eContracts365ErrorLog();
                 }
                 objErrorLog.LogError(ex, "LookupValuesManager : UpdateContractsLabelBasedOnDeleteBulk", accountID, LogPriority.High.ToString(), ModuleType.AutoTag.ToString(), LogType.Exception.ToString());
                 result = false;
             }
             return result;
         }
        /// <summary>
        /// Recomputes the auto labels of each given contract from all of the account's rules at
        /// once. AutoLabels is replaced outright, and Labels keeps only manual entries plus the
        /// fitting labels. Returns true after the write and the cache message succeed.
        /// </summary>
        public bool UpdateContractsLabelBasedOnRulesBulk(string accountID, IEnumerable<IContractsEntity> ContractLt)
        {
            bool result = false;

            try
            {
                FeaturesEntity objFeaturesEntity = GetFeaturesByRowKey(accountID, "18"); //Auto Label

                if (objFeaturesEntity != null && objFeaturesEntity.Status == "ON")
                {
                    List<IContractsEntity> contractLt = new List<IContractsEntity>();
                    List<ContractsEntity> AllContractUpdated = new List<ContractsEntity>();
                  
                    contractLt = ContractLt.ToList();
                    // All rules and counterparties are loaded once and shared read-only by every
                    // parallel iteration below.
                    IEnumerable<LabelRulesEntity> labelRulesEntity = GetLabelRuleAll(accountID);
                    CounterpartyManager.CounterpartyManager objCounterpartyManager = new CounterpartyManager.CounterpartyManager();
                    IEnumerable<CounterpartyEntity> counterpartylt = objUtilityManager.GetEntitiesByAccountID<CounterpartyEntity>(accountID, "Counterparty");

                    OperationContext OpContext = new OperationContext();

                    if (contractLt != null)
                    {
                        // Contracts are processed concurrently. OpContext, the rules and the
                        // counterparties are shared across threads, and only the result list is
                        // guarded by a lock.
                        Parallel.ForEach(contractLt, irec =>
                        {
                            ContractsEntity objContract = new ContractsEntity();

                            objContract.ReadEntity(irec.WriteEntity(OpContext), OpContext);
                            objContract.RowKey = irec.RowKey;
                            objContract.PartitionKey = irec.PartitionKey;
                            objContract.Timestamp = irec.Timestamp;
                            objContract.ETag = irec.ETag;
                            string strAutoLabels = objContract.AutoLabels ?? "";
                            List<string> oldAutoLablesarr = new List<string>();
                            // The previous auto labels are kept lowercased and trimmed purely for
                            // comparison with Labels below.
                            oldAutoLablesarr = strAutoLabels.Split(';')
                                                           .Where(xx => !string.IsNullOrEmpty(xx))
                                                           .Select(xx => xx.ToLower().Trim()).ToList();

                            // The fitting labels keep the casing from the rules, and that casing
                            // is what gets stored.
                            List<string> fittingLabels = GetLabelsFittingRules(accountID, irec, labelRulesEntity, counterpartylt);
                            List<string> newAutoLablesarr = new List<string>();
                            newAutoLablesarr = fittingLabels.Where(xx => !string.IsNullOrEmpty(xx))
                                                         .Select(xx => xx.ToLower().Trim()).ToList();


                            // AutoLabels is overwritten wholesale; a contract that fits no rule
                            // gets an empty string.
                            string newAutoLabelsString = string.Join(";", fittingLabels);
                            objContract.AutoLabels = newAutoLabelsString;




                            string stLabels = objContract.Labels;

                            var Labelslt = string.IsNullOrEmpty(stLabels) ? new List<string>() : stLabels.Split(';')
                                                          .Where(xx => !string.IsNullOrEmpty(xx))
                                                          .Select(x => x.Trim()).ToList();


                            // Drops from Labels anything that was an old auto label or is a new
                            // one, case-insensitively, leaving only manual labels. For example,
                            // AutoLabels "Nda", Labels "Nda;Urgent" and fitting ["Vendor"] leave
                            // ["Urgent"], which becomes "Urgent;Vendor" after the next steps.
                            Labelslt = Labelslt.Where(x => !oldAutoLablesarr.Contains(x != null ? x.ToLower().Trim() : "") && !newAutoLablesarr.Contains(x != null ? x.ToLower().Trim() : "")).ToList();

                            Labelslt.AddRange(fittingLabels);
                            // Distinct is case-sensitive, but the filter above already removed
                            // case variants of the fitting labels, so only exact repeats within
                            // fittingLabels are collapsed here.
                            Labelslt = Labelslt.Distinct().ToList();


                            string NewLabels = Labelslt != null ? string.Join(";", Labelslt) : "";
                            objContract.Labels = NewLabels;




                            // List<T> is not thread-safe, so concurrent Add calls must be
                            // serialized.
                            lock (AllContractUpdated)
                            {
                                AllContractUpdated.Add(objContract);
                            }
                        });
                        // The batch order follows thread completion and is not stable. No activity
                        // or modified stamps are set on this path.
                        objTableStorage.InsertOrMergeBulk("Contracts", AllContractUpdated.AsEnumerable(), false);
                        QueueStorageHandler objQueueStorageHandler = new QueueStorageHandler("cache");
                        string message = "";
                        message += "<Message>";

                        message += "<TenantID>" + accountID + "</TenantID>";
                        message += "<Cache>UpdateCache</Cache>";
                        message += "</Message>";

                        objQueueStorageHandler.InsertMessage(message);

                        result = true;

                    }
                }

            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "LookupValuesManager : UpdateContractsLabelBasedOnRulesBulk", accountID, LogPriority.High.ToString(), ModuleType.AutoTag.ToString(), LogType.Exception.ToString());
                result = false;
            }
            return result;

        }
    }
}
