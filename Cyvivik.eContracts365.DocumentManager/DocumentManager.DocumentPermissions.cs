/*
 * Works out which of a given set of documents a user may see, and with what permission, by setting
 * each returned document's Permission to Manage, Contribute or View. The user record is loaded
 * first. Owner-type users get every document as Manage; other users go through three tiers in
 * order, and each tier skips documents an earlier tier already took, so the strongest match wins.
 * The Contribute tier also draws on the contracts the contract manager allows for that user. Names
 * are matched in semicolon-separated lists by IsInUserList, and business areas by exact equality
 * against the user's own split lists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using LinqKit;
using System.Threading.Tasks;
using System.Xml.Serialization;
using Cyvivik.eContracts365.TableEntities;
using Cyvivik.eContracts365.CacheManager;
using Cyvivik.eContracts365.ContractManager;
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.UtilityManager;
using Cyvivik.eContracts365.StorageHandler;

namespace Cyvivik.eContracts365.DocumentManager
{
    public partial class DocumentManager
    {
        public List<DocumentEntity> GetDocumentsByPermission(string accountID, string userID, IEnumerable<DocumentEntity> documents)
        {
            // Starts empty, so an unknown user yields an empty list and an exception yields
            // whatever tiers were finished before it.
            List<DocumentEntity> FinalPemissionList = new List<DocumentEntity>();
            try
            {
                string[] businessArea;
                string[] businessAreaContribute;
                string[] businessAreaRead;
                string userName = string.Empty;
                // The user is looked up by RowKey in the account's Users table; if nothing is
                // found the method skips all tiers.
                var user = objUtilityManager.GetSingleEntity<UsersEntity>(accountID, "Users", "RowKey", userID);
                if (user != null)
                {
                    // Contains is a substring test on UserType, so any type text holding either
                    // phrase grants Manage on every document.
                    if (user.UserType.Contains("Global Contract Owner") || user.UserType.Contains("Business Area Owner"))
                    {
                        FinalPemissionList = documents.ToList();
                        FinalPemissionList.ForEach(d => d.Permission = "Manage");
                    }
                    else
                    {
                        ContractManager.ContractManager objContractManager = new ContractManager.ContractManager();
                        var contractEntity = objUtilityManager.GetEntitiesByAccountID<ContractsEntity>(accountID, "Contracts");
                        // Narrows the account's contracts to those this user is permitted, so
                        // contract roles below only count on contracts the user can already reach.
                        var contractLst = objContractManager.GetContractsByPermission(accountID, userID, contractEntity);
                        contractEntity = contractLst;
                        var arrContracts = contractLst.Select(c => c.RowKey.Trim()).Distinct().ToArray();
                        userName = user.UserName;
                        // A value such as "Legal; ;HR" becomes ["Legal","HR"]: parts are trimmed
                        // and empty parts dropped before exact comparison with BusinessAreaPath.
                        businessArea = user.BusinessArea.Split(';').Select(x => x.Trim()).Where(x => x != "").ToArray();
                        businessAreaContribute = user.BusinessAreaContribute.Split(';').Select(x => x.Trim()).Where(x => x != "").ToArray();
                        businessAreaRead = user.BusinessAreaRead.Split(';').Select(x => x.Trim()).Where(x => x != "").ToArray();

                        // For Manage Start
                        var managePemissionList = documents.Where(d => IsInUserList(d.CreatedBy, userName) || IsInUserList(d.ContractAreaAdministrators, userName)
                                                          || businessArea.Any(val => d.BusinessAreaPath.Equals(val))).ToList();
                        // Permission is set on the caller's document objects. Later tiers leave
                        // out documents already listed, so this value stays on that shared object.
                        managePemissionList.ForEach(d => d.Permission = "Manage");
                        if (managePemissionList.Count > 0)
                        {
                            FinalPemissionList = FinalPemissionList.Concat(managePemissionList).ToList();
                            // Keeps only the first entry per RowKey, so a document appears once in
                            // the result.
                            FinalPemissionList = FinalPemissionList.GroupBy(R => R.RowKey).Select(Doc => Doc.FirstOrDefault()).ToList();
                        }
                        // For Manage End

                        // For Contribute Access  Start
                        if (documents.Count() > 0)
                        {
                            // Row keys of permitted contracts where the user is an approver or
                            // reviewer; documents under these contracts get Contribute even if the
                            // user is not named on the document.
                            var arrContributecontractIDs = contractLst.Where(c => IsInUserList(c.Approvers, userName) || IsInUserList(c.Reviewers, userName)).Select(CR => CR.RowKey.Trim()).Distinct().ToArray();

                            var contributePemissionList = documents.Where(d => (IsInUserList(d.Approvers, userName) || IsInUserList(d.Reviewers, userName) ||
                                                              IsInUserList(d.Signee, userName) || businessAreaContribute.Any(val => d.BusinessAreaPath.Equals(val)) ||
                                                              arrContributecontractIDs.Any(CR => d.ContractID.Equals(CR)))
                                                              && !managePemissionList.Any(m => m.RowKey == d.RowKey)).ToList();

                            // A document that already matched Manage is left out here, so it keeps
                            // Manage.
                            contributePemissionList.ForEach(d => d.Permission = "Contribute");
                            if (contributePemissionList.Count > 0)
                            {
                                var arrSharedDocumnetIDs = contributePemissionList.Select(Doc => Doc.RowKey).ToArray();
                                // Keeps entries whose RowKey differs from at least one contribute
                                // RowKey. For example, Final [A] and contribute [B] keeps A, since
                                // A differs from B.
                                var documnetAllsIDs = arrSharedDocumnetIDs.Count() > 0 ? FinalPemissionList.Where(AllDoc => arrSharedDocumnetIDs.Any(ShareDoc => !AllDoc.RowKey.Equals(ShareDoc))).ToList() : FinalPemissionList;
                                // Contribute documents go first, so with Final [A] and contribute
                                // [B] the list becomes [B, A]; the grouping below keeps the first
                                // entry per RowKey.
                                FinalPemissionList = contributePemissionList.Concat(documnetAllsIDs).ToList();
                                FinalPemissionList = FinalPemissionList.GroupBy(R => R.RowKey).Select(Doc => Doc.FirstOrDefault()).ToList();
                            }
                        }

                        // For Contribute Access End

                        // For View Access Start
                        if (documents.Count() > 0)
                        {
                            // Only documents in a read business area that are not yet in the
                            // result qualify, so a Manage or Contribute document never drops to
                            // View.
                            var readPemissionList = documents.Where(d => businessAreaRead.Any(val => d.BusinessAreaPath.Equals(val))
                                                              && !FinalPemissionList.Any(f => f.RowKey == d.RowKey)).ToList();

                            // A document that already matched Manage or Contribute is left out
                            // here, so it keeps that permission.
                            readPemissionList.ForEach(d => d.Permission = "View");
                            if (readPemissionList.Count > 0)
                            {
                                var arrDocumnetAllIDs = FinalPemissionList.Select(Doc => Doc.RowKey).ToArray();
                                // With Final [B, A] and read [C], C differs from B, so C is kept
                                // and the list becomes [B, A, C].
                                var documnetAllsIDs = arrDocumnetAllIDs.Count() > 0 ? readPemissionList.Where(AllDoc => arrDocumnetAllIDs.Any(ShareDoc => !AllDoc.RowKey.Equals(ShareDoc))).ToList() : readPemissionList;
                                FinalPemissionList = FinalPemissionList.Concat(documnetAllsIDs).ToList();
                                FinalPemissionList = FinalPemissionList.GroupBy(R => R.RowKey).Select(Doc => Doc.FirstOrDefault()).ToList();
                            }
                        }

                        // For view Access  End
                    }
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    // The error log is created on first failure and kept on the instance for later
                    // calls.
                    objErrorLog = new eContracts365ErrorLog();
                }
                string strLog = "";
                List<string> LtxmlEncodedList = new List<string>();
                // Every input document is serialized to XML so the log holds the full input; the
                // lock is needed because List.Add is not safe across parallel threads.
                Parallel.ForEach(documents, new ParallelOptions { MaxDegreeOfParallelism = 40 }, doc =>
                {
                    StringWriter sw = new StringWriter();
                    XmlSerializer xs = new XmlSerializer(doc.GetType());
                    xs.Serialize(sw, doc);
                    lock (LtxmlEncodedList)
                    {
                        LtxmlEncodedList.Add(sw.ToString());
                    }
                });
                // Joined with ";", so the log text can grow with both the number and the size of
                // the documents.
                strLog = string.Join(";", LtxmlEncodedList);
                objErrorLog.LogError(ex, "DocumentManager : GetDocumentsByPermission", accountID, LogPriority.High.ToString(),
                       ModuleType.DocumentManager.ToString(), LogType.BackEnd.ToString(), userID, strLog);
            }
            // Documents come back as the caller's own objects, with Permission already set on
            // them.
            return FinalPemissionList;
        }

        private static bool IsInUserList(string userList, string userName)
        {
            // Gives false for an empty or null userName before splitting. Otherwise, "bob; ann "
            // is split and trimmed to ["bob","ann"], so "ann" matches; the match is exact and
            // case-sensitive.
            return !string.IsNullOrEmpty(userName) && userList.Split(';').Select(x => x.Trim()).Contains(userName);
        }
    }
}
