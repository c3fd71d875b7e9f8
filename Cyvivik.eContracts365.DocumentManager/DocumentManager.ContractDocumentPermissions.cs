/*
 * Works out, for one contract, which of the supplied documents the user may see and at what level.
 * It writes "Manage", "Contribute" or "View" into each document's Permission and returns only the
 * documents that get a level. The user record is read first: a user whose type contains "Global
 * Contract Owner" gets Manage on every document. For any other user, the level comes from the
 * contract's permissions as returned by ContractManager, the user's business-area lists and the
 * people named on each document and contract. Three passes run in order (Manage, then Contribute,
 * then View), and each later pass skips documents already in the result, so a document keeps the
 * highest level it qualifies for. Any exception is logged with the documents serialized to XML,
 * and the list built up to that point is returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.TableEntities;
using Cyvivik.eContracts365.UtilityManager;

namespace Cyvivik.eContracts365.DocumentManager
{
    public partial class DocumentManager
    {
        #region Declaration
        #endregion


        #region Select Helpers

        /// <summary> Get Permission by Document Wise for a Contract. </summary>
        /// <param name="accountID">AccountID.</param>
        /// <param name="userID">User ID.</param>
        /// <param name="documents">Documents.</param>
        /// <param name="contractID">Contract ID.</param>
        /// <returns>Documents with their Permission.</returns>
        public IEnumerable<DocumentEntity> EnumGetDocumentsByPermissionbyContract(string accountID, string userID, IEnumerable<DocumentEntity> documents,string contractID)
        {
            // Stays empty when the user row is not found, so an unknown user gets no documents
            // back.
            List<DocumentEntity> documentsWithPermission = new List<DocumentEntity>();
            try
            {
                UtilityManager.UtilityManager Utilitymanagerr = new UtilityManager.UtilityManager();
                string[] businessArea;
                string[] businessAreaContribute;
                string[] businessAreaRead;
                string userName = string.Empty;
                // Looks up the user row in the account's "Users" table by RowKey; a null result
                // skips every pass below.
                var objUser = Utilitymanagerr.GetSingleEntity<UsersEntity>(accountID, "Users", "RowKey", userID);

                if (objUser != null)
                {
                    
                    // Contains is a substring test, so any UserType whose text includes this
                    // phrase takes this branch.
                    if (objUser.UserType.Contains("Global Contract Owner"))
                    {
                        // Sets Permission on the caller's own document objects and returns all of
                        // them, with no check of contract or business area.
                        documentsWithPermission = documents.Select(c =>
                        {
                            c.Permission = "Manage";
                            return c;
                        }).ToList();

                    }
                    else
                    {
                        var contractManager = new ContractManager.ContractManager();
                        List<ContractsEntity> contracts = new List<ContractsEntity>();


                        // The single contract is wrapped in a list because
                        // GetContractsByPermission takes a list. If the contract is not found, the
                        // list stays empty and only document-level and business-area grounds can
                        // grant a level.
                        var objContract = Utilitymanagerr.GetSingleEntity<ContractsEntity>(accountID, "Contracts", "RowKey", contractID);
                        if (objContract != null)
                        {
                            contracts.Add(objContract);

                        }

                        // The returned list replaces contracts, so the Contribute pass checks
                        // approvers, reviewers and shared-with only on these permission-filtered
                        // contracts.
                        var allPermissioncontractslist = contractManager.GetContractsByPermission(accountID, userID, contracts);
                        contracts = allPermissioncontractslist;

                        #region  Get All Contract  Permission Based on Custom Permission
                        // Contracts flagged CustomPermission "Yes" are kept apart because their
                        // level later overrides other grounds. For example, a document on a custom
                        // View contract cannot become Manage or Contribute even if the user
                        // created it.
                        var objAllcontracts = allPermissioncontractslist.Where(con => con.CustomPermission == "Yes").ToArray();


                        string[] CusManagecontractIDs = objAllcontracts.Where(con => con.Permission == "Manage").Select(c => c.RowKey).Where(IDE => !string.IsNullOrEmpty(IDE)).Select(IDT => IDT.Trim()).Distinct().ToArray();
                        string[] CusContributecontractIDs = objAllcontracts.Where(con => con.Permission == "Contribute").Select(c => c.RowKey).Where(IDE => !string.IsNullOrEmpty(IDE)).Select(IDT => IDT.Trim()).Distinct().ToArray();
                        string[] CusViewcontractIDs = objAllcontracts.Where(con => con.Permission == "View").Select(c => c.RowKey).Where(IDE => !string.IsNullOrEmpty(IDE)).Select(IDT => IDT.Trim()).Distinct().ToArray();


                        CusManagecontractIDs = CusManagecontractIDs.Distinct().ToArray();
                        // Each ID is left only at its highest level. With custom Manage {C1} and
                        // Contribute {C1, C2}, Contribute becomes {C2}, and View then drops
                        // anything found in either set.
                        CusContributecontractIDs = CusContributecontractIDs.Except(CusManagecontractIDs).Distinct().ToArray();
                        CusViewcontractIDs = CusViewcontractIDs.Except(CusManagecontractIDs).Except(CusContributecontractIDs).Distinct().ToArray();

                        #endregion

                        #region  Get All General Contract  Permission
                        // General (non-custom) contract levels are split the same way, but unlike
                        // custom ones they never take a level away from a document.
                        var objGeneralcontracts = allPermissioncontractslist.Where(con => con.CustomPermission != "Yes").ToArray();


                        string[] ManagecontractIDs = objGeneralcontracts.Where(con => con.Permission == "Manage").Select(c => c.RowKey).Where(IDE => !string.IsNullOrEmpty(IDE)).Select(IDT => IDT.Trim()).Distinct().ToArray();
                        string[] ContributecontractIDs = objGeneralcontracts.Where(con => con.Permission == "Contribute").Select(c => c.RowKey).Where(IDE => !string.IsNullOrEmpty(IDE)).Select(IDT => IDT.Trim()).Distinct().ToArray();
                        string[] ViewcontractIDs = objGeneralcontracts.Where(con => con.Permission == "View").Select(c => c.RowKey).Where(IDE => !string.IsNullOrEmpty(IDE)).Select(IDT => IDT.Trim()).Distinct().ToArray();


                        ManagecontractIDs = ManagecontractIDs.Distinct().ToArray();
                        ContributecontractIDs = ContributecontractIDs.Except(ManagecontractIDs).Distinct().ToArray();
                        ViewcontractIDs = ViewcontractIDs.Except(ManagecontractIDs).Except(ContributecontractIDs).Distinct().ToArray();
                        #endregion

                        // userName is the value IsInUserList is given to compare against the user
                        // fields on documents and contracts.
                        userName = objUser.UserName;
                        // Business area lists are stored as ';'-separated text. Empty or blank
                        // segments are dropped.
                        businessArea = objUser.BusinessArea.Split(';').Select(x => x.Trim()).Where(XE => !string.IsNullOrEmpty(XE)).ToArray();
                        businessAreaContribute = objUser.BusinessAreaContribute.Split(';').Select(x => x.Trim()).Where(XE => !string.IsNullOrEmpty(XE)).ToArray();
                        businessAreaRead = objUser.BusinessAreaRead.Split(';').Select(x => x.Trim()).Where(XE => !string.IsNullOrEmpty(XE)).ToArray();


                        #region Manage Permission Documents List
                        // A document qualifies for Manage through any one of these: a general or
                        // custom Manage contract, its creator or contract area administrators
                        // field naming the user, or an exact match of its BusinessAreaPath with
                        // one of the user's business areas.
                        List<DocumentEntity> documentManagePermission = documents.Where(d => ManagecontractIDs.Contains(d.ContractID) || CusManagecontractIDs.Contains(d.ContractID) || IsInUserList(d.CreatedBy, userName) || IsInUserList(d.ContractAreaAdministrators, userName) || businessArea.Any(val => d.BusinessAreaPath.Equals(val))).ToList();
                        // A custom Contribute or View level on the document's contract overrides
                        // the Manage grounds above. Documents with an empty ContractID are not
                        // affected by this filter.
                        documentManagePermission = documentManagePermission.Where(d => !String.IsNullOrEmpty(d.ContractID)? !CusContributecontractIDs.Contains(d.ContractID) && !CusViewcontractIDs.Contains(d.ContractID) : true).ToList();
                        documentManagePermission.ForEach(d => d.Permission = "Manage");

                        if (documentManagePermission.Count > 0)
                        {
                            documentsWithPermission = documentsWithPermission.Concat(documentManagePermission).ToList();
                            // Grouping by RowKey keeps the first document for each RowKey, so
                            // duplicate rows in the input appear only once.
                            documentsWithPermission = documentsWithPermission.GroupBy(R => R.RowKey).Select(Doc => Doc.FirstOrDefault()).ToList();
                        }
                        #endregion

                        #region Contribute Permission Documents List
                        // The Contribute pass runs after Manage and skips documents already given
                        // Manage, so they keep their higher level.
                        if (documents.Count() > 0)
                        {
                            // Contracts on which the user is approver, reviewer or shared-with
                            // give Contribute to every document on them.
                            string[] arrContributecontractIDs = contracts.Where(c => IsInUserList(c.Approvers, userName) || IsInUserList(c.Reviewers, userName) || IsInUserList(c.SharedWith, userName)).Select(CR => CR.RowKey.Trim()).Distinct().ToArray();
                            documentManagePermission = documents.Where(d => ContributecontractIDs.Contains(d.ContractID) || CusContributecontractIDs.Contains(d.ContractID) || IsInUserList(d.Approvers, userName) || IsInUserList(d.Reviewers, userName) || businessAreaContribute.Any(val => d.BusinessAreaPath.Equals(val)) || arrContributecontractIDs.Any(CR => CR.Equals(d.ContractID))).ToList();
                            // A custom Manage or View level on the contract keeps the document out
                            // of this pass; custom Manage documents have already received Manage
                            // above.
                            documentManagePermission = documentManagePermission.Where(d => !String.IsNullOrEmpty(d.ContractID) ? !CusManagecontractIDs.Contains(d.ContractID) && !CusViewcontractIDs.Contains(d.ContractID) : true).ToList();
                            // Documents already given Manage are dropped here, so they are never
                            // lowered to Contribute.
                            documentManagePermission = documentManagePermission.Where(d => !documentsWithPermission.Any(e => e.RowKey == d.RowKey)).ToList();
                            documentManagePermission.ForEach(d => d.Permission = "Contribute");
                            if (documentManagePermission.Count > 0)
                            {
                                string[] arrSharedDocumnetIDs = documentManagePermission.Select(Doc => Doc.RowKey).ToArray();
                                // Every document in this batch was just checked to be absent from
                                // the result, so each earlier entry differs from them and is kept.
                                // The Contribute documents are placed ahead of the earlier Manage
                                // ones in the returned order.
                                List<DocumentEntity> allDocuments = arrSharedDocumnetIDs.Count() > 0 ? documentsWithPermission.Where(AllDoc => arrSharedDocumnetIDs.Any(ShareDoc => AllDoc.RowKey != ShareDoc)).ToList() : documentsWithPermission;
                                documentsWithPermission = documentManagePermission.Concat(allDocuments).ToList();
                                documentsWithPermission = documentsWithPermission.GroupBy(R => R.RowKey).Select(Doc => Doc.FirstOrDefault()).ToList();
                            }

                        }
                        #endregion

                        #region View Permission Documents List

                        // The View pass runs last and skips documents already in the result, so
                        // they keep their higher level.
                        if (documents.Count() > 0)
                        {
                            // A document qualifies for View through the user's read business areas
                            // or a general or custom View contract, unless its contract has a
                            // custom Manage or Contribute level. A null ContractID matches none of
                            // the contract lists. For example, a user-created document D1 on
                            // custom View contract C1 is dropped from Manage and Contribute and
                            // ends up here as "View".
                            documentManagePermission = documents.Where(d => ((businessAreaRead.Any(val => d.BusinessAreaPath.Equals(val)) || CusViewcontractIDs.Contains(d.ContractID) || ViewcontractIDs.Contains(d.ContractID)) && (!CusManagecontractIDs.Contains(d.ContractID) && !CusContributecontractIDs.Contains(d.ContractID))) ).ToList();
                            // Anything already holding Manage or Contribute is skipped, so a
                            // higher level is never overwritten with View.
                            documentManagePermission = documentManagePermission.Where(d => !documentsWithPermission.Any(e => e.RowKey == d.RowKey)).ToList();
                            documentManagePermission.ForEach(d => d.Permission = "View");
                            if (documentManagePermission.Count > 0)
                            {
                                string[] arrDocumnetAllIDs = documentsWithPermission.Select(Doc => Doc.RowKey).ToArray();
                                // As in the Contribute merge, these documents are already absent
                                // from the result, so the filter keeps them; they are appended
                                // after the Manage and Contribute entries.
                                List<DocumentEntity> allDocuments = arrDocumnetAllIDs.Count() > 0 ? documentManagePermission.Where(AllDoc => arrDocumnetAllIDs.Any(ShareDoc => !AllDoc.RowKey.Equals(ShareDoc))).ToList() : documentManagePermission;
                                documentsWithPermission = documentsWithPermission.Concat(allDocuments).ToList();
                                documentsWithPermission = documentsWithPermission.GroupBy(R => R.RowKey).Select(Doc => Doc.FirstOrDefault()).ToList();
                            }


                        }
                        #endregion
                    }

                }

            }
            catch (Exception ex)
            {
                #region Error Log
                // objErrorLog is a field shared with the rest of the class and is created here on
                // first use.
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                string Documents = "";
                // Each document is serialized to XML and joined with a leading ';', so the log
                // entry carries the full input list.
                foreach (DocumentEntity doc in documents)
                {
                    System.IO.StringWriter sw = new System.IO.StringWriter();
                    System.Xml.Serialization.XmlSerializer xs = new System.Xml.Serialization.XmlSerializer(doc.GetType());
                    xs.Serialize(sw, doc);
                    Documents += ";" + sw.ToString();
                }
                objErrorLog.LogError(ex, "DocumentManager : EnumGetDocumentsByPermission", accountID, LogPriority.Medium.ToString(), ModuleType.Document.ToString(), LogType.Error.ToString(), userID, Documents);
                #endregion
            }
            // After an exception this holds whatever the passes had added before it was thrown,
            // and Permission may already be set on other input documents.
            return documentsWithPermission;


        }
        #endregion
    }
}
