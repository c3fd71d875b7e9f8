/*
 * Keeps a contract's Labels and AutoLabels in step with the account's label rules, and strips
 * label names from contracts when those labels are deleted. The rule-based methods first check the
 * feature record with row key "18" and do nothing unless its Status is exactly "ON". Each one
 * splits the stored semicolon lists, asks GetLabelsFittingRules for the labels that now fit, and
 * rebuilds Labels from the manual labels plus the new auto labels. Three overloads save through
 * objConMng, while UpdateContractsLabelRulesEntity only changes the record in memory and hands it
 * back. Errors are logged through the shared objErrorLog field, which is created on first use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cyvivik.eContracts365.TableEntities;
using Cyvivik.eContracts365.UtilityManager;
using System.Data;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.ContractManager;

using Microsoft.WindowsAzure.Storage.Blob;
using ICSharpCode.SharpZipLib.Zip;
using Newtonsoft.Json;
using Microsoft.WindowsAzure.Storage;

namespace Cyvivik.eContracts365.General
{
    public partial class LookupValuesManager
    {
        #region Contracts LabelRules Modules

        /// <summary>
        /// Returns true only when the feature is ON and UpdateContract returns without throwing;
        /// feature off and a logged exception both give false, so a caller cannot tell them apart.
        /// </summary>
        public bool UpdateContractsLabelBasedOnRules(string accountID, ContractsEntity ContractRec)
        {

            bool objRes = false;
            try
            {

                // get is feature active or not.

                FeaturesEntity objRule = GetFeaturesByRowKey(accountID, "18");
                // The Status comparison is exact and case-sensitive, so "On" or "on" counts as off
                // and the record is left untouched.
                if (objRule != null && objRule.Status == "ON")
                {
                    string OldAutoLables = ContractRec.AutoLabels;
                    // A null AutoLabels is read as no previous auto labels.
                    List<string> oldAutoLablesarr = (OldAutoLables ?? "").Split(';').Where(xx => !string.IsNullOrEmpty(xx)).Select(xx => xx.ToLower().Trim()).ToList();

                    // Rules are evaluated against the record in its current state, before
                    // AutoLabels or Labels are changed below.
                    List<string> lstLabelRules = this.GetLabelsFittingRules(accountID, ContractRec, null, null);


                    // This lower-cased, trimmed copy is used only for matching; AutoLabels itself
                    // stores the rule results exactly as returned.
                    List<string> NewAutoLables = lstLabelRules.Where(xx => !string.IsNullOrEmpty(xx)).Select(xx => xx.ToLower().Trim()).ToList();
                    ContractRec.AutoLabels = String.Join(";", lstLabelRules);
                    string OldLables = ContractRec.Labels;
                    List<string> oldLablesarr = string.IsNullOrEmpty(OldLables) ? new List<string>() : OldLables.Split(';').Where(xx => !string.IsNullOrEmpty(xx)).Select(xx => xx.Trim()).ToList();
                    // A manual label is kept only if it matches neither an old nor a new auto
                    // label, ignoring case and spaces. Example: AutoLabels "NDA;Vendor", Labels
                    // "NDA; Vendor ;Urgent", rules ["Vendor","Renewal"]: old auto is nda,vendor,
                    // new auto is vendor,renewal, so NDA and Vendor are dropped and only Urgent
                    // stays.
                    oldLablesarr = oldLablesarr.Where(x => !oldAutoLablesarr.Contains(x != null ? x.ToLower().Trim() : "") && !NewAutoLables.Contains(x != null ? x.ToLower().Trim() : "")).ToList();
                    // Continuing the example, the list becomes Urgent, Vendor, Renewal, so Labels
                    // is saved as "Urgent;Vendor;Renewal" and AutoLabels as "Vendor;Renewal".
                    oldLablesarr.AddRange(lstLabelRules);
                    oldLablesarr = oldLablesarr.Distinct().ToList();

                    string newLables = oldLablesarr != null ? String.Join(";", oldLablesarr) : "";
                    ContractRec.Labels = newLables;

                    // Activity and Modified stamps use UTC and record the change as automatic.
                    ContractRec.LastActivityOn = DateTime.UtcNow;
                    ContractRec.LastActivityBy = "Auto";
                    ContractRec.LastActivity = "Lables Created.";
                    ContractRec.Modified = DateTime.UtcNow;
                    ContractRec.ModifiedBy = ContractRec.ModifiedBy;

                    // The record is saved only after every field is set; if the save throws, the
                    // catch returns false, but the in-memory record keeps the new values.
                    objConMng.UpdateContract(accountID, ContractRec.RowKey, ContractRec, true);
                    objRes = true;

                }
            }
            catch (Exception ex)
            {
                // objErrorLog is a shared field, created on the first error and reused by every
                // method in this region.
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "LookupValuesManager : UpdateContractsLabelBasedOnRules", accountID, LogPriority.ExceptionHigh.ToString(), ModuleType.Tenant.ToString(), LogType.Error.ToString());
                objRes = false;
            }
            return objRes;
        }


        /// <summary>
        /// Same label rebuild for a dynamic record. The labels are worked out on a typed copy, and
        /// only Labels and AutoLabels are written back into irec before it is saved.
        /// </summary>
        public bool UpdateContractsLabelBasedOnRules(string accountID, IContractsEntity irec) {

            bool objRes = false;
            try
            {
                // get is feature active or not.

                FeaturesEntity objRule = GetFeaturesByRowKey(accountID, "18");
                if (objRule != null && objRule.Status == "ON")
                {
                   
                    ContractsEntity objContractEntry = new ContractsEntity();
                    OperationContext contractOperationContext = new OperationContext();
                    
                    // Round-tripping through WriteEntity and ReadEntity fills the typed
                    // ContractsEntity from irec's properties so that AutoLabels and Labels can be
                    // read as plain strings.
                    objContractEntry.ReadEntity(irec.WriteEntity(contractOperationContext), contractOperationContext);
                    // Azure Table entities carry RowKey, PartitionKey, Timestamp and ETag outside
                    // the property dictionary, so ReadEntity does not set them and they are copied
                    // here one by one.
                    objContractEntry.RowKey = irec.RowKey;
                    objContractEntry.PartitionKey = irec.PartitionKey;
                    objContractEntry.Timestamp = irec.Timestamp;
                    objContractEntry.ETag = irec.ETag;
                    string OldAutoLables = objContractEntry.AutoLabels;
                    List<string> oldAutoLablesarr = (OldAutoLables ?? "").Split(';').Where(xx => !string.IsNullOrEmpty(xx)).Select(xx => xx.ToLower().Trim()).ToList();
                    
                    // Rules are matched against irec itself, not the typed copy.
                    List<string> lstLabelRules = this.GetLabelsFittingRules(accountID, irec, null, null);

                    List<string> NewAutoLables = lstLabelRules.Where(xx => !string.IsNullOrEmpty(xx)).Select(xx => xx.ToLower().Trim()).ToList();

                    objContractEntry.AutoLabels = String.Join(";", lstLabelRules);
                    string OldLables = objContractEntry.Labels;
                    List<string> oldLablesarr = string.IsNullOrEmpty(OldLables) ? new List<string>() : OldLables.Split(';').Where(xx => !string.IsNullOrEmpty(xx)).Select(xx => xx.Trim()).ToList();
                    oldLablesarr = oldLablesarr.Where(x => !oldAutoLablesarr.Contains(x != null ? x.ToLower().Trim() : "") && !NewAutoLables.Contains(x != null ? x.ToLower().Trim() : "")).ToList();
                  
                    oldLablesarr.AddRange(lstLabelRules);
                    oldLablesarr = oldLablesarr.Distinct().ToList();

                    string newLables= oldLablesarr != null ? String.Join(";", oldLablesarr) : "";
                    objContractEntry.Labels = newLables;



                    
                    // The new values are written into irec, setting the existing property's
                    // StringValue or adding the property when the record lacks it.
                    if (irec.ContainsKey("Labels")) { 
                  
                        irec["Labels"].StringValue = objContractEntry.Labels;
                    }
                    else{
                        irec.Add("Labels", objContractEntry.Labels);
                    }
                    if (irec.ContainsKey("AutoLabels"))
                    {
                        irec["AutoLabels"].StringValue = objContractEntry.AutoLabels;
                    }
                    else
                    {
                        irec.Add("AutoLabels", objContractEntry.AutoLabels);
                    }

                   
                    // irec is the object saved, so no LastActivity or Modified stamps are set in
                    // this overload.
                    objConMng.UpdateContract(accountID, irec.RowKey, irec, true);
                    objRes = true;

                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "LookupValuesManager : UpdateContractsLabelBasedOnRules", accountID, LogPriority.ExceptionHigh.ToString(), ModuleType.Tenant.ToString(), LogType.Error.ToString());
                objRes = false;
            }
            return objRes;
        }



        /// <summary>
        /// Loads the contract by RowKey and runs the same rebuild, returning false if the feature
        /// is off, no record is found, or any step throws.
        /// </summary>
        public bool UpdateContractsLabelBasedOnRules(string accountID, string recID)
        {

            bool objRes = false;
            try
            {
                // get is feature active or not.

                FeaturesEntity objRule = GetFeaturesByRowKey(accountID, "18");
                if (objRule != null && objRule.Status == "ON")
                {
                    IContractsEntity irec = new IContractsEntity();
                  
                    // The lookup searches the "Contracts" table of the account for a RowKey equal
                    // to recID.
                    irec = objUtilityManager.GetSingleEntity <IContractsEntity>(accountID, "Contracts", "RowKey", recID);
                    // A missing record returns false without logging anything.
                    if (irec != null)
                    {

                        ContractsEntity objContractEntry = new ContractsEntity();
                        OperationContext contractOperationContext = new OperationContext();
                        objContractEntry.ReadEntity(irec.WriteEntity(contractOperationContext), contractOperationContext);

                        objContractEntry.RowKey = irec.RowKey;
                        objContractEntry.PartitionKey = irec.PartitionKey;
                        objContractEntry.Timestamp = irec.Timestamp;
                        objContractEntry.ETag = irec.ETag;
                        string OldAutoLables = objContractEntry.AutoLabels;
                        List<string> oldAutoLablesarr = (OldAutoLables ?? "").Split(';').Where(xx => !string.IsNullOrEmpty(xx)).Select(xx => xx.ToLower().Trim()).ToList();

                        List<string> lstLabelRules = this.GetLabelsFittingRules(accountID, irec, null, null);

                        List<string> NewAutoLables = lstLabelRules.Where(xx => !string.IsNullOrEmpty(xx)).Select(xx => xx.ToLower().Trim()).ToList();

                        objContractEntry.AutoLabels = String.Join(";", lstLabelRules);
                        string OldLables = objContractEntry.Labels;
                        List<string> oldLablesarr = string.IsNullOrEmpty(OldLables) ? new List<string>() : OldLables.Split(';').Where(xx => !string.IsNullOrEmpty(xx)).Select(xx => xx.Trim()).ToList();
                        oldLablesarr = oldLablesarr.Where(x => !oldAutoLablesarr.Contains(x != null ? x.ToLower().Trim() : "") && !NewAutoLables.Contains(x != null ? x.ToLower().Trim() : "")).ToList();
                        oldLablesarr.AddRange(lstLabelRules);
                        oldLablesarr = oldLablesarr.Distinct().ToList();

                        string newLables = oldLablesarr != null ? String.Join(";", oldLablesarr) : "";
                        objContractEntry.Labels = newLables;

                        // This overload stamps local time with DateTime.Now, while the other
                        // methods here use DateTime.UtcNow.
                        objContractEntry.LastActivityOn = DateTime.Now;
                        objContractEntry.LastActivityBy = "Auto";
                        objContractEntry.LastActivity = "Lables Created.";
                        objContractEntry.Modified = DateTime.Now;
                        // ModifiedBy is taken from the loaded record's own ModifiedBy property.
                        objContractEntry.ModifiedBy = irec["ModifiedBy"].StringValue;




                        // The typed copy is saved, carrying the keys and ETag copied from the
                        // loaded record.
                        objConMng.UpdateContract(accountID, objContractEntry.RowKey, objContractEntry, true);

                       

                        objRes = true;
                    }


                 
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();

                }

                objErrorLog.LogError(ex, "LookupValuesManager : UpdateContractsLabelBasedOnRules", accountID, LogPriority.ExceptionHigh.ToString(), ModuleType.Tenant.ToString(), LogType.Error.ToString());
                objRes = false; 
                }

            return objRes;

        }


        /// <summary>
        /// Runs the same rebuild and stamps but never saves; the caller gets the same instance back
        /// and must persist it.
        /// </summary>
        public ContractsEntity UpdateContractsLabelRulesEntity(string accountID, ContractsEntity ContractRec)
        {


            // get is feature active or not.

            try
            {



                FeaturesEntity objRule = GetFeaturesByRowKey(accountID, "18");
                if (objRule != null && objRule.Status == "ON")
                {

                    // update Labels

                    string OldAutoLables = ContractRec.AutoLabels;
                    List<string> oldAutoLablesarr = (OldAutoLables ?? "").Split(';').Where(xx => !string.IsNullOrEmpty(xx)).Select(xx => xx.ToLower().Trim()).ToList();



                    List<string> lstLabelRules = this.GetLabelsFittingRules(accountID, ContractRec, null, null);


                    List<string> NewAutoLables = lstLabelRules.Where(xx => !string.IsNullOrEmpty(xx)).Select(xx => xx.ToLower().Trim()).ToList();
                    // AutoLabels is changed before Labels is rebuilt, so an exception after this
                    // line returns a record with new AutoLabels and old Labels.
                    ContractRec.AutoLabels = String.Join(";", lstLabelRules);
                    string OldLables = ContractRec.Labels;
                    List<string> oldLablesarr = string.IsNullOrEmpty(OldLables) ? new List<string>() : OldLables.Split(';').Where(xx => !string.IsNullOrEmpty(xx)).Select(xx => xx.Trim()).ToList();

                    oldLablesarr = oldLablesarr.Where(x => !oldAutoLablesarr.Contains(x != null ? x.ToLower().Trim() : "") && !NewAutoLables.Contains(x != null ? x.ToLower().Trim() : "")).ToList();
                    oldLablesarr.AddRange(lstLabelRules);
                    oldLablesarr = oldLablesarr.Distinct().ToList();


                    string newLables = oldLablesarr != null ? String.Join(";", oldLablesarr) : "";
                    ContractRec.Labels = newLables;

                    ContractRec.LastActivityOn = DateTime.UtcNow;
                    ContractRec.LastActivityBy = "Auto";
                    ContractRec.LastActivity = "Lables Created.";
                    ContractRec.Modified = DateTime.UtcNow;
                    // Unlike the first overload, ModifiedBy is set to "Auto" here.
                    ContractRec.ModifiedBy = "Auto";


                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
        
                objErrorLog.LogError(ex, "LookupValuesManager : UpdateContractsLabelRulesEntity", accountID, LogPriority.ExceptionHigh.ToString(), ModuleType.Tenant.ToString(), LogType.Error.ToString());
            }



         // The same ContractsEntity is returned in every case: feature off, success, or a logged
         // error.
         return ContractRec;
        }
        #endregion Contracts LabelRules Modules


        #region "Delete Auto Label On Category Delete"

        /// <summary>
        /// Remove Auto Label when the auto lable deleted.
        /// </summary>
        /// <param name="accountID"></param>
        /// <param name="LabelNames"></param>
        /// <returns></returns>
        public bool DelteLabelOnCategoryDel(string accountID,string LabelNames)
        {


            // Returns true only when at least one label name was given and every step finished
            // without an exception.
            bool objRes = false;
            try
            {
                // update Contracts.

                ContractManager.ContractManager objConMgr = new ContractManager.ContractManager();

                IEnumerable<ContractsEntity> objContRecords = null;
                // Names are split on ';', trimmed, and kept only if not empty; "A; B;;" gives A
                // and B.
                List<string> ltLabelNames = LabelNames.Split(';').Where(x=> !string.IsNullOrEmpty(x)).Select(x => x.Trim()).ToList();
                // All contracts of the account are loaded before the empty-name check, so this
                // read also happens when no names are given.
                objContRecords = objUtilityManager.GetEntitiesByAccountID<Cyvivik.eContracts365.TableEntities.ContractsEntity>(accountID, "Contracts");
                // With no usable names nothing is changed, no message is queued, no rules are
                // deleted, and the method returns false.
                if (ltLabelNames.Count() != 0)
                {
                    // Only contracts whose manual Labels hold a deleted name are picked. A name
                    // that appears only in AutoLabels is not cleaned from that contract. Null
                    // Labels are read as none.
                    var objResult = objContRecords.Where(x => (x.Labels ?? "").Split(';').Where(xx => !string.IsNullOrEmpty(xx) && ltLabelNames.Contains(xx.Trim())).ToList().Count > 0).Select(x => x).ToList();

                    if (objResult != null)
                    {
                        foreach (var rec in objResult)
                        {

                            string OldAutoLables = rec.AutoLabels;
                            List<string> oldAutoLablesarr = string.IsNullOrEmpty(OldAutoLables) ? new List<string>() : OldAutoLables.Split(';').Where(xx => !string.IsNullOrEmpty(xx)).Select(x => x.Trim()).ToList();
                            // Removal is by exact, case-sensitive match after trimming. Example:
                            // deleting "Vendor" turns AutoLabels "Vendor; NDA" into "NDA", but an
                            // entry "vendor" stays.
                            oldAutoLablesarr = oldAutoLablesarr.Where(x => !ltLabelNames.Contains(x)).ToList();


                            string NewAutoLables = string.Join(";", oldAutoLablesarr);
                            rec.AutoLabels = NewAutoLables;
                            string OldLables = rec.Labels;
                            // Labels is cleaned the same way, so a matched contract loses every
                            // spelling that equals a deleted name exactly.
                            List<string> oldLablesarr = string.IsNullOrEmpty(OldLables) ? new List<string>() : OldLables.Split(';').Where(xx => !string.IsNullOrEmpty(xx)).Select(x => x.Trim()).ToList();
                            oldLablesarr = oldLablesarr.Where(x => !ltLabelNames.Contains(x)).ToList();

                            string newLables = string.Join(";", oldLablesarr);
                            rec.Labels = newLables;

                            // Each matched contract is stamped as changed automatically, in UTC.
                            rec.LastActivityOn = DateTime.UtcNow;
                            rec.LastActivityBy = "Auto";
                            rec.LastActivity = "Lables Created.";
                            rec.Modified = DateTime.UtcNow;
                            rec.ModifiedBy = "Auto";

                        }

                        // All matched contracts are written in one bulk call after the loop, and
                        // contracts that were not picked are never written.
                        objTableStorage.InsertOrMergeBulk("Contracts", objResult.AsEnumerable(), false);
                        // A cache message naming the tenant is queued after the bulk write,
                        // whether or not any contract matched.
                        QueueStorageHandler objQue = new QueueStorageHandler("cache");
                        string strQueue = "";
                        strQueue += "<Message>";
                        strQueue += "<TenantID>" + accountID + "</TenantID>";
                        strQueue += "<Cache>UpdateCache</Cache>";
                        strQueue += "</Message>";
                        objQue.InsertMessage(strQueue);

                    }


                    // Delete all the LabelRules in the catrgory 

                    List<LabelRulesEntity> ltAllLablesRules = new List<LabelRulesEntity>();



                    // Label rules are gathered for every deleted name so that no rule can later
                    // add a deleted label again.
                    foreach (var name in ltLabelNames)
                    {
                        var lstLables = GetLabelRulesByLabelName(accountID, name);
                        if (lstLables != null) ltAllLablesRules.AddRange(lstLables.ToList());
                    }
                    if (ltAllLablesRules != null)
                        objTableStorage.DeleteBulk("LabelRules", ltAllLablesRules.AsEnumerable(), true);


                    // The true result is set only after the contract write, the cache message and
                    // the rule delete have all returned.
                    objRes = true;
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "LookupValuesManager : DelteLabelOnCategoryDel", accountID, LogPriority.ExceptionHigh.ToString(), ModuleType.Tenant.ToString(), LogType.Error.ToString());
                objRes = false;
            }



            return objRes;

        }




        #endregion
    }
}
