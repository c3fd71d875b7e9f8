/*
 * Reconciles a contract's stored renewal terms with an edited set supplied by the caller, writes
 * the result to the "ContractRenewalHistory" table and updates the passed contract record from it.
 * Stored and incoming terms are matched by RenewableTermName: matches become updates that keep the
 * stored keys, unmatched stored terms are deleted, and unmatched incoming terms are inserted with
 * a fresh row key. After the batch is written, the Current, Ended, Initial Term, Expired and
 * latest-ending terms in the update list set the contract's dates, notice dates and renewal
 * confirmation fields. Readable change messages are appended to the caller's list, which is
 * returned even when an exception is logged.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Cyvivik.eContracts365.ErrorLogManager;
using System.Xml.Linq;
using Cyvivik.eContracts365.TableEntities;
using Cyvivik.eContracts365.StorageHandler;
using LinqKit;
using Cyvivik.eContracts365.UtilityManager;
using Cyvivik.eContracts365.CacheManager;
using Cyvivik.eContracts365.General;
using Cyvivik.eContracts365.oAuthManager;
using System.Web;
using Microsoft.WindowsAzure.Storage.Table;
using Microsoft.WindowsAzure.Storage.Blob.Protocol;
using Microsoft.WindowsAzure.Storage.Blob;
using System.Data.OleDb;
using Microsoft.WindowsAzure;
using System.Net.Mail;
using Cyvivik.eContracts365.DocumentManager;
using System.Dynamic;
using System.Xml.Serialization;

namespace Cyvivik.eContracts365.ContractManager
{
    public partial class ContractManager
    {
        /// <summary>
        /// Returns the same modificationActivityList instance it was given, with date-change and
        /// removal messages appended. contractrecord is passed by ref and changed field by field;
        /// nothing here saves it. When isExpire is false, stored and incoming terms whose
        /// TermStatus is "Expired" are kept out of the name matching and handled separately further
        /// down.
        /// </summary>
        public List<string> UpdateOrAddRenewalHistory(string AccountID, string ContractID, List<RenewalHistoryEntity> RenewalTerms, ref ContractsEntity contractrecord, List<string> modificationActivityList,bool isExpire)
        {
            bool isinserted = false;
            try
            {
                // Lazily creates the storage handler held in a field shared with the rest of the
                // partial class.
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                List<RenewalHistoryEntity> lstupdate = new List<RenewalHistoryEntity>();
                List<RenewalHistoryEntity> lstnew = new List<RenewalHistoryEntity>();
                List<RenewalHistoryEntity> lstdelete = new List<RenewalHistoryEntity>();
                // Unless isExpire is set, expired stored terms are filtered out so that an
                // incoming term with the same name cannot be matched to them.
                var contractRenewalHistory = (isExpire== false? GetContractRenewalHistoryAll(AccountID, ContractID).Where(u => u.TermStatus != "Expired") : GetContractRenewalHistoryAll(AccountID, ContractID));
                List<string> existingTerms = new List<string>();
                existingTerms = contractRenewalHistory.Select(x => x.RenewableTermName).ToList();
                // New terms are incoming names absent from the stored (possibly filtered) terms;
                // incoming Expired terms count as new only when isExpire is true.
                lstnew = (isExpire == false ? RenewalTerms.Where(x => !existingTerms.Contains(x.RenewableTermName) && x.TermStatus!="Expired").ToList() : RenewalTerms.Where(x => !existingTerms.Contains(x.RenewableTermName)).ToList());
                foreach (RenewalHistoryEntity renewhis in contractRenewalHistory)
                {
                    bool flgIsupdate = true;
                    RenewalHistoryEntity renewalobj = new RenewalHistoryEntity();
                    RenewalHistoryEntity renewalupdateobj = new RenewalHistoryEntity();
                    // Takes the first incoming term whose name equals the stored term's name;
                    // later incoming entries with that name are not matched here.
                    renewalobj = (isExpire == false ? RenewalTerms.Where(x => x.RenewableTermName == renewhis.RenewableTermName).Select(x => x).FirstOrDefault() : RenewalTerms.Where(x => x.RenewableTermName == renewhis.RenewableTermName).Select(x => x).FirstOrDefault());
                    
                    if (renewalobj != null)
                    {
                       
                        // This is the caller's object from RenewalTerms, not a copy, so the stored
                        // RowKey and PartitionKey are written onto the caller's list entries. A
                        // stored term missing either key, or an incoming term with a null
                        // ContractID, is left out of the update instead of being saved.
                        renewalupdateobj = renewalobj;
                        if (renewhis.RowKey != null)
                            renewalupdateobj.RowKey = renewhis.RowKey;
                        else
                            flgIsupdate = false;
                        if (renewhis.PartitionKey != null)
                            renewalupdateobj.PartitionKey = renewhis.PartitionKey;
                        else
                            flgIsupdate = false;
                        if (renewalobj.ContractID != null)
                            renewalupdateobj.ContractID = renewalobj.ContractID;
                        else
                            flgIsupdate = false;
                        // The comments XML is URL-decoded before it is stored.
                        renewalupdateobj.RenewalCommentsXML = HttpUtility.UrlDecode(renewalupdateobj.RenewalCommentsXML);
                        // Only the date part is compared, so a change in time of day produces no
                        // message, and nothing is logged when either side has no date.
                        if (renewhis.RenewedDate != null && renewalobj.RenewedDate != null && renewalobj.RenewedDate.Value.Date != renewhis.RenewedDate.Value.Date)
                        {
                            modificationActivityList.Add("Contract term setting Renewal term:" + renewalobj.RenewableTermName + " Start Date has been changed from " + renewhis.RenewedDate.Value.Date.ToString("MM/dd/yyyy") +" to " + renewalobj.RenewedDate.Value.Date.ToString("MM/dd/yyyy") + ".");
                        }
                        if (renewhis.TermEndDate != null && renewalobj.TermEndDate != null && renewalobj.TermEndDate.Value.Date != renewhis.TermEndDate.Value.Date)
                        {
                            modificationActivityList.Add("Contract term setting Renewal term:" + renewalobj.RenewableTermName + " End Date has been changed from " + renewhis.TermEndDate.Value.Date.ToString("MM/dd/yyyy") + " to " + renewalobj.TermEndDate.Value.Date.ToString("MM/dd/yyyy") + ".");
                        }
                        if (flgIsupdate)
                            lstupdate.Add(renewalupdateobj);
                    }
                    else
                    {
                        // A stored term with no incoming counterpart is deleted; the removal
                        // message is written only when the term has a non-empty name.
                        lstdelete.Add(renewhis);
                        if (renewhis.RenewableTermName!=null && renewhis.RenewableTermName!="")
                          modificationActivityList.Add("Contract term setting Renewal term:"+ renewhis.RenewableTermName+" has been removed.");
                    }
                    
                }
                foreach (RenewalHistoryEntity renewnew in lstnew)
                {
                    RenewalHistoryEntity renewalobj = new RenewalHistoryEntity();
                    RenewalHistoryEntity renewalinsertobj = new RenewalHistoryEntity();
                    bool flgIsInsert = true;
                    // Skips a name already queued in lstupdate, which happens when RenewalTerms
                    // lists the same new name twice: only the first entry is inserted.
                    renewalobj = lstupdate.Where(x => x.RenewableTermName == renewnew.RenewableTermName).Select(x => x).FirstOrDefault();
                    if (renewalobj == null)
                    {
                        renewalinsertobj = renewnew;
                        // New rows are partitioned by AccountID and get a generated row key; an
                        // incoming term without ContractID is not inserted.
                        renewalinsertobj.PartitionKey = AccountID;
                        renewalinsertobj.RowKey = objTableStorage.GenerateRowKey();
                        if (renewnew.ContractID != null)
                            renewalinsertobj.ContractID = renewnew.ContractID;
                        else
                            flgIsInsert = false;
                        renewalinsertobj.RenewalCommentsXML = HttpUtility.UrlDecode(renewalinsertobj.RenewalCommentsXML);
                        if (flgIsInsert)
                            lstupdate.Add(renewalinsertobj);
                    }
                }
                bool renewalcompleted = false;
                // The next renewal is the "Not Started" term with the earliest TermEndDate;
                // because null sorts first in OrderBy, a Not Started term with no end date is
                // picked over dated ones.
                var nextRenewal = lstupdate.Where(x => x.TermStatus == "Not Started").OrderBy(x => x.TermEndDate).FirstOrDefault();
                if (nextRenewal != null)
                {

                    // While the contract's renewal confirmation is "In Progress" or "Completed",
                    // its confirmation settings are copied onto that next term; removing and
                    // re-adding moves the term to the end of lstupdate before it is saved.
                    if (contractrecord.RenewalConfirmOverall=="In Progress" || contractrecord.RenewalConfirmOverall=="Completed")
                    {
                        lstupdate.Remove(nextRenewal);
                        nextRenewal.RequiresAuth = contractrecord.RequiresAuth;
                        nextRenewal.RenewalConfirmParticipants=contractrecord.RenewalConfirmParticipants;
                        nextRenewal.ContractConfirmSendTerm=contractrecord.ContractConfirmSendTerm;
                        nextRenewal.RenewalConfirmParticipantsCC=contractrecord.RenewalConfirmParticipantsCC;
                        nextRenewal.RenewalConfirmParticipantsXML=contractrecord.RenewalConfirmParticipantsXML;
                        nextRenewal.RenewalConfirmOverall=contractrecord.RenewalConfirmOverall;
                        nextRenewal.RenewalConfirmParticipantsXML=contractrecord.RenewalConfirmParticipantsXML;
                        nextRenewal.RenewalConfirmOverall=contractrecord.RenewalConfirmOverall;
                        lstupdate.Add(nextRenewal);
                    }
                    // A recorded RenewedOn on the next term marks the renewal as done, which stops
                    // the Current and Ended branches below from overwriting LastRenewedDate.
                    if (nextRenewal.RenewedOn != null)
                    {
                        renewalcompleted = true;
                        contractrecord.LastRenewedDate = nextRenewal.RenewedOn.Value.Date;
                    }
                    else
                    {
                        renewalcompleted = false;
                    }
                }
                else
                {
                    renewalcompleted = false;
                }
                // In the normal mode, stored Expired terms are read again and deleted unless the
                // caller still supplies an Expired term with the same name; matched ones are
                // neither updated nor deleted. This read runs before the batch writes below, so it
                // sees the table as it was on entry.
                if (!isExpire)
                {
                    var expireRenewal = GetContractRenewalHistoryAll(AccountID, ContractID).Where(u => u.TermStatus == "Expired");
                    foreach (RenewalHistoryEntity renewhis in expireRenewal)
                    {
                        RenewalHistoryEntity renewalobj = new RenewalHistoryEntity();
                        renewalobj = RenewalTerms.Where(x => x.RenewableTermName == renewhis.RenewableTermName && x.TermStatus == "Expired").Select(x => x).FirstOrDefault();

                        if (renewalobj != null)
                        {
                                                      
                        }
                        else
                        {

                            lstdelete.Add(renewhis);
                        }

                    }
                }
            // Inserts and merges run before deletes; isinserted holds only the result of the last
            // bulk call and is not returned.
            if (lstupdate.Count() != 0) isinserted = objTableStorage.InsertOrMergeBulk("ContractRenewalHistory", lstupdate.AsEnumerable(), true);
                if (lstdelete.Count() != 0) isinserted = objTableStorage.DeleteBulk("ContractRenewalHistory", lstdelete.AsEnumerable(), true);
                RenewalHistoryEntity renewalTerm = new RenewalHistoryEntity();
                // The first "Current" term in lstupdate sets the contract's effective, term end
                // and renewal dates, and an "On Hold" contract becomes "Active".
                renewalTerm = lstupdate.Where(x => x.TermStatus == "Current").FirstOrDefault();
                if (renewalTerm != null)
                {
                    if (contractrecord.Status == "On Hold")
                        contractrecord.Status = "Active";
                    contractrecord.EffectiveDate = renewalTerm.RenewedDate;
                    contractrecord.TermEndDate = renewalTerm.TermEndDate;
                    contractrecord.RenewalDate = renewalTerm.TermEndDate;
                    if (renewalTerm.NextRenewalDate != null)
                    {
                        contractrecord.NextTermStartDate = renewalTerm.NextRenewalDate;
                        RenewalHistoryEntity renewalobj = new RenewalHistoryEntity();
                        if (renewalTerm.NextRenewalDate != null)
                        {
                            // Finds the queued term that starts on the Current term's
                            // NextRenewalDate, comparing dates only. If none matches,
                            // NextTermStartDate is still set but NextTermEndDate and Renewable
                            // keep their previous values.
                            renewalobj = lstupdate.Where(x => x.RenewedDate.HasValue?x.RenewedDate.Value.Date == renewalTerm.NextRenewalDate.Value.Date:false).Select(x => x).FirstOrDefault();
                            if (renewalobj != null)
                            {
                                // The following term counts as renewable only if RenewedBy and
                                // RenewalType differ from the empty string and it is not named
                                // "Initial Term".
                                if (renewalobj.RenewedBy != "" && renewalobj.RenewalType!="" && renewalobj.RenewableTermName!="Initial Term")
                                contractrecord.Renewable = "Yes";
                                else
                                contractrecord.Renewable = "No";
                                contractrecord.NextTermEndDate = renewalobj.TermEndDate;
                            }
                        }
                    }
                    else
                    {
                        contractrecord.NextTermStartDate = null;
                        contractrecord.NextTermEndDate = null;
                    }
                    int sendDays;
                    // Notice dates count back from the new TermEndDate by a whole number of days:
                    // a ContractConfirmSendTerm of "30" gives TermEndDate minus 30 days, while a
                    // blank or non-numeric value clears the date. The same rule applies to
                    // CounterpartyNoticesCancel below.
                    if (int.TryParse(contractrecord.ContractConfirmSendTerm,out sendDays) && contractrecord.TermEndDate!=null)
                    {
                        contractrecord.ContractConfirmSendDate = contractrecord.TermEndDate.Value.AddDays(-sendDays);
                    }
                    else
                    {
                        contractrecord.ContractConfirmSendDate = null;
                    }
                    if (int.TryParse(contractrecord.CounterpartyNoticesCancel, out sendDays) && contractrecord.TermEndDate != null)
                    {
                                contractrecord.CounterpartyNoticesCancelDate = contractrecord.TermEndDate.Value.AddDays(-sendDays);
                    }
                    else
                    {
                        contractrecord.CounterpartyNoticesCancelDate = null;
                    }
                    // With no renewal notice period on the contract, the account's UpForRenewal
                    // setting is adopted only if its notice date still falls after today's local
                    // date. Example: "60" days with the term ending in 45 days gives a date 15
                    // days past, so the period stays empty and the notice date becomes null. If
                    // the global setting is empty, the notice date is left untouched.
                    if (string.IsNullOrEmpty(contractrecord.CounterpartyNoticesRenewal))
                    {
                        General.General objgeneral = new General.General();

                        var globalsetttings = objgeneral.GetGlobalSettings(AccountID);
                        var noticeDays = globalsetttings.UpForRenewal;
                        if (!string.IsNullOrEmpty(noticeDays))
                        {
                            int noticeinDays;
                            if (int.TryParse(noticeDays, out noticeinDays) && contractrecord.TermEndDate!=null)
                            {
                                DateTime dt= contractrecord.TermEndDate.Value.AddDays(-noticeinDays);
                                if (dt.Date > DateTime.Now.Date)
                                {
                                    contractrecord.CounterpartyNoticesRenewal = noticeDays;
                                    if (int.TryParse(contractrecord.CounterpartyNoticesRenewal, out sendDays) && contractrecord.TermEndDate != null)
                                    {
                                        contractrecord.CounterpartyNoticesRenewalDate = contractrecord.TermEndDate.Value.AddDays(-sendDays);
                                    }
                                    else
                                    {
                                        contractrecord.CounterpartyNoticesRenewalDate = null;
                                    }
                                }
                                else
                                {
                                    contractrecord.CounterpartyNoticesRenewalDate = null;
                                }
                            }
                            else
                            {
                                contractrecord.CounterpartyNoticesRenewalDate = null;
                            }
                        }
                    }
                    else
                    {
                        if (int.TryParse(contractrecord.CounterpartyNoticesRenewal, out sendDays) && contractrecord.TermEndDate != null)
                        {
                            contractrecord.CounterpartyNoticesRenewalDate = contractrecord.TermEndDate.Value.AddDays(-sendDays);
                        }
                        else
                        {
                            contractrecord.CounterpartyNoticesRenewalDate = null;
                        }
                    }
                    // When the next term gave no renewal date, LastRenewedDate falls back to the
                    // Current term's RenewedOn, then to the day before EffectiveDate, and last to
                    // the current UTC time including its time of day.
                    if (!renewalcompleted)
                    {
                        renewalcompleted = true;
                        contractrecord.LastRenewedDate = renewalTerm.RenewedOn == null ?(contractrecord.EffectiveDate == null? DateTime.UtcNow : contractrecord.EffectiveDate.Value.AddDays(-1).Date) : renewalTerm.RenewedOn.Value.Date;
                    }
                }
                // An "Ended" term sets LastRenewedDate only when neither the next term nor a
                // Current term already did, trying RenewedOn, then RenewedDate, then the current
                // UTC time.
                renewalTerm = lstupdate.Where(x => x.TermStatus == "Ended").FirstOrDefault();
                if (renewalTerm != null)
                {
                    if (!renewalcompleted)
                    {
                        renewalcompleted = true;
                        contractrecord.LastRenewedDate = renewalTerm.RenewedOn == null ? (renewalTerm.RenewedDate == null ? DateTime.UtcNow : renewalTerm.RenewedDate.Value.Date) : renewalTerm.RenewedOn.Value.Date;
                    }
                }
                // The term named "Initial Term" supplies the contract's start date, initial end
                // date and term length settings.
                renewalTerm = lstupdate.Where(x => x.RenewableTermName == "Initial Term").FirstOrDefault();
                if (renewalTerm != null)
                {
                    contractrecord.StartDate = renewalTerm.RenewedDate;
                    contractrecord.InitialTermEndDate = renewalTerm.TermEndDate;
                    contractrecord.ContractTerm = renewalTerm.ContractTermEach;
                    contractrecord.ContractTermChoices = renewalTerm.ContractTermChoicesEach;
                }
                // A queued Expired term clears the contract's renewal confirmation state and send
                // dates, and the next-term dates too when it has no NextRenewalDate. This runs
                // after the Current block, so it overrides the ContractConfirmSendDate computed
                // there.
                renewalTerm = lstupdate.Where(x => x.TermStatus == "Expired").FirstOrDefault();
                if (renewalTerm != null)
                {

                    contractrecord.RenewalConfirmParticipantsXML = "";
                    contractrecord.RenewalConfirmOverall = "";
                    contractrecord.ContractConfirmSendDateNextCC = null;
                    contractrecord.ContractConfirmSendDate = null;
                    if(renewalTerm.NextRenewalDate==null)
                    {
                        contractrecord.NextTermStartDate=null;
                        contractrecord.NextTermEndDate = null;
                    }
                }
                // The contract's EndDate is the latest TermEndDate among queued terms; terms
                // without an end date sort first and decide it only when no term has one.
                renewalTerm = lstupdate.OrderBy(x => x.TermEndDate).LastOrDefault();
                if (renewalTerm != null)
                {
                    contractrecord.EndDate = renewalTerm.TermEndDate;
                }
            }
            catch (Exception ex)
            {
                // Any failure is logged as critical and swallowed; table writes and contract
                // fields already changed stay changed, and the message list is still returned.
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "ContractManager : UpdateRenewalHistoryContractData", "", LogPriority.Critical.ToString(), ModuleType.BusinessLogic.ToString(), LogType.DotNetCode.ToString());
            }
            return modificationActivityList;
        }
    }
}
