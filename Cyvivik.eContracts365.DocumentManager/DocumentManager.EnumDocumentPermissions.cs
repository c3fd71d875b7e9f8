using System;
using System.Collections.Generic;
using System.Linq;
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.TableEntities;
using System.IO;
using System.Xml.Serialization;
using Cyvivik.eContracts365.UtilityManager;
using Cyvivik.eContracts365.ContractManager;

namespace Cyvivik.eContracts365.DocumentManager
{
    public partial class DocumentManager
    {

        /// <summary>
        /// This method will accept document entities that are fetched from various flows (Pending Approval.) and
        /// accepts the user id of the user whose access we need to validate.
        /// This will help us to filter out the docs on the basis of the logged in user.
        /// </summary>
        /// <param name="accountID"></param>
        /// <param name="userID"></param>
        /// <param name="documents"></param>
        /// <returns></returns>
        public IEnumerable<DocumentEntity> EnumGetDocumentsByPermission(string accountID, string userID, IEnumerable<DocumentEntity> documents)
        {
            var lstResultingDocuments = new List<DocumentEntity>();

            try
            {
                var objUtility = new UtilityManager.UtilityManager();
                var userName = string.Empty;

                // The user is looked up by RowKey in the account's Users table. If no user is
                // found, the method returns an empty list.
                var objUser = objUtility.GetSingleEntity<UsersEntity>(accountID, "Users", "RowKey", userID);
               
                //Check if the user is the Global Contract Owner
                if (objUser != null)
                {
                    // Contains is a substring test, so any UserType text that includes this phrase
                    // grants Manage on everything.
                    if (objUser.UserType.Contains("Global Contract Owner"))
                    {
                        // Select mutates the caller's own entities, and ToList forces that to
                        // happen. Every document passed in comes back marked Manage, and the input
                        // objects keep that value.
                        lstResultingDocuments = documents.Select(c =>
                        {
                            c.Permission = "Manage";
                            return c;
                        }).ToList();
                    }
                    else
                    {
                        var objContractManager = new ContractManager.ContractManager();

                        // The contracts are narrowed to those the user has permissions on. All
                        // later contract lookups use only that narrowed list.
                        IEnumerable<ContractsEntity> objContract = objContractManager.GetContracts(accountID);

                        List<ContractsEntity> lstbyPermission = objContractManager.GetContractsByPermission(
                            accountID,userID,objContract);

                        objContract = lstbyPermission;

                        //Custom Permission Validation Mapping.
                        ContractsEntity[] CusContract = lstbyPermission.Where(con => con.CustomPermission == "Yes").ToArray();
                        // IDs are filtered for empty values before trimming, so a key of only
                        // spaces survives as an empty string.
                        var CusManagecontractIDs = CusContract.Where(con =>con.Permission =="Manage")
                            .Select(c => c.RowKey)
                            .Where(IDE=> !string.IsNullOrEmpty(IDE)).Select(IDT => IDT.Trim()).Distinct().ToArray();
                        var CusContributecontractIDs = CusContract
                            .Where(con => con.Permission == "Contribute")
                            .Select(c => c.RowKey)
                            .Where(IDE => !string.IsNullOrEmpty(IDE)).Select(IDT => IDT.Trim()).ToArray().Distinct().ToArray();
                        var CusViewcontractIDs = CusContract.Where(con => con.Permission == "View")
                            .Select(c => c.RowKey)
                            .Where(IDE => !string.IsNullOrEmpty(IDE)).Select(IDT => IDT.Trim()).ToArray().Distinct().ToArray();

                        // Precedence inside the custom set is Manage over Contribute over View.
                        // For example, contract C1 listed as both Manage and View stays only in
                        // the Manage IDs.
                        CusManagecontractIDs = CusManagecontractIDs.Distinct().ToArray();//Saving Manage Custom contracts
                        CusContributecontractIDs = CusContributecontractIDs.Except(CusManagecontractIDs).Distinct().ToArray();//Saving Contribute Custom contracts
                        CusViewcontractIDs = CusViewcontractIDs.Except(CusManagecontractIDs).Except(CusContributecontractIDs).Distinct().ToArray();//Saving View Custom contracts

                        // Which means that the logged-in user is not the Global Contract Owner. this user needs to be validated as per the Business Area Path.
                        ContractsEntity[] fltrConUP = lstbyPermission.Where(con =>con.CustomPermission != "Yes").ToArray();
                        var ManagecontractIDs = fltrConUP.Where(con => con.Permission == "Manage")
                            .Select(c => c.RowKey)
                            .Where(IDE => !string.IsNullOrEmpty(IDE)).Select(IDT => IDT.Trim()).Distinct().ToArray();
                        var ContributecontractIDs = fltrConUP.Where(con => con.Permission == "Contribute")
                            .Select(c => c.RowKey)
                            .Where(IDE => !string.IsNullOrEmpty(IDE)).Select(IDT => IDT.Trim()).ToArray().Distinct().ToArray();
                        var ViewcontractIDs = fltrConUP.Where(con => con.Permission == "View")
                            .Select(c => c.RowKey)
                            .Where(IDE => !string.IsNullOrEmpty(IDE)).Select(IDT => IDT.Trim()).ToArray().Distinct().ToArray();

                        // The same Manage, Contribute, View precedence applies to contracts
                        // without a custom permission.
                        ManagecontractIDs = ManagecontractIDs.Distinct().ToArray();//Saving Manage contracts
                        ContributecontractIDs = ContributecontractIDs.Except(ManagecontractIDs).Distinct().ToArray();//Saving Contribute contracts
                        ViewcontractIDs = ViewcontractIDs.Except(ManagecontractIDs).Except(ContributecontractIDs).Distinct().ToArray();//Saving View contracts

                       
                        userName = objUser.UserName;
                        // Empty or blank segments between semicolons are removed. For example,
                        // "Legal; Sales;;" gives "Legal" and "Sales". Business area paths must
                        // then match a segment exactly.
                        var businessArea =
                   objUser.BusinessArea.Split(';')
                       .Select(x => x.Trim())
                       .Where(XE => !string.IsNullOrEmpty(XE))
                       .ToArray();
                        //Business Area to Contribute Contract
                        var businessAreaContribute =
                   objUser.BusinessAreaContribute.Split(';')
                       .Select(x => x.Trim())
                       .Where(XE => !string.IsNullOrEmpty(XE))
                       .ToArray();
                        //Business Area to Read Contract
                        var businessAreaRead =
                   objUser.BusinessAreaRead.Split(';')
                       .Select(x => x.Trim())
                       .Where(XE => !string.IsNullOrEmpty(XE))
                       .ToArray();

                      
                        //Manage
                        //used to separate owners and approve/Review
                        var DocumentsByManage = documents.Where(d => ManagecontractIDs.Contains(d.ContractID) || CusManagecontractIDs.Contains(d.ContractID) ||
                        IsInUserList(d.CreatedBy, userName) || IsInUserList(d.ContractAreaAdministrators, userName)
                        || businessArea.Any(val => d.BusinessAreaPath.Equals(val))).ToList();
                            


                        // A Manage match is dropped when its contract carries a custom Contribute
                        // or View permission, so a custom setting overrides authorship,
                        // administration and business area. Documents with an empty ContractID are
                        // always kept.
                        DocumentsByManage = DocumentsByManage.Where(d=> !string.IsNullOrEmpty(d.ContractID) ? !CusContributecontractIDs.Contains(d.ContractID) && !CusViewcontractIDs.Contains(d.ContractID) : true).ToList();
                        // Permission is written onto the same instances the caller passed in.
                        // Contribute and View are written only on documents not already in the
                        // result, so a document matched by more than one group keeps the highest.
                        DocumentsByManage.ForEach(d => d.Permission = "Manage");
                        // Adding document group to the final list.
                        if (DocumentsByManage.Count > 0)
                        {
                            lstResultingDocuments = lstResultingDocuments.Concat(DocumentsByManage).ToList();
                            // Grouping by RowKey removes duplicates and keeps the first entry of
                            // each key.
                            lstResultingDocuments =
                            (from R in lstResultingDocuments group R by R.RowKey into Doc select Doc.FirstOrDefault())
                            .ToList();
                        }

                        //Contribute
                        if (documents.Count() > 0)
                        {
                            // Being an approver, reviewer or sharee on a contract gives Contribute
                            // on every document of that contract, not only on documents naming the
                            // user.
                            var arrContributecontractIDs = lstbyPermission.Where(c => IsInUserList(c.Approvers, userName) || IsInUserList(c.Reviewers, userName) || IsInUserList(c.SharedWith, userName))
                                .Select(CR => CR.RowKey.Trim()).Distinct().ToArray();//Used to Share the Document where loggedInuser is Approver[Review Mode]/Reviewer[Approval Mode]/SharedWith
                            //Used to share the document with business area "Contribute"
                            var DocumentsByContribute = documents.Where(d =>
                            ContributecontractIDs.Contains(d.ContractID) || CusContributecontractIDs.Contains(d.ContractID) || IsInUserList(d.Approvers, userName) || IsInUserList(d.Reviewers, userName) ||
                            businessAreaContribute.Any(val => d.BusinessAreaPath.Equals(val)) || arrContributecontractIDs.Any(CR => CR.Equals(d.ContractID))).ToList();

                            // A Contribute match is dropped when its contract carries a custom
                            // Manage or View permission. Documents with an empty ContractID are
                            // always kept.
                            DocumentsByContribute = DocumentsByContribute.Where(d => !string.IsNullOrEmpty(d.ContractID) ? !CusManagecontractIDs.Contains(d.ContractID) && !CusViewcontractIDs.Contains(d.ContractID) : true).ToList();
                            DocumentsByContribute = DocumentsByContribute.Where(d => !lstResultingDocuments.Any(r => r.RowKey == d.RowKey)).ToList();
                            DocumentsByContribute.ForEach(d => d.Permission = "Contribute");
                            // Adding document group to the final list.
                            if (DocumentsByContribute.Count > 0)
                            {
                                string[] arrSharedDocumnetIDs = DocumentsByContribute.Select(Doc => Doc.RowKey).ToArray();
                                var DocumentsAll = arrSharedDocumnetIDs.Count() > 0 ? lstResultingDocuments.Where(AllDoc => arrSharedDocumnetIDs.Any(ShareDoc=> !AllDoc.RowKey.Equals(ShareDoc))).ToList() :lstResultingDocuments;
                                lstResultingDocuments = DocumentsByContribute.Concat(DocumentsAll).ToList();
                                lstResultingDocuments =
                                (from R in lstResultingDocuments group R by R.RowKey into Doc select Doc.FirstOrDefault())
                                .ToList();

                            }
                        }
                        if (documents.Count() > 0)
                        {
                            // Used to share the document with business area "View"
                            DocumentsByManage = documents.Where(d => (businessAreaRead.Any(val => d.BusinessAreaPath.Equals(val)) || CusViewcontractIDs.Contains(d.ContractID) || ViewcontractIDs.Contains(d.ContractID)) && (!CusManagecontractIDs.Contains(d.ContractID) && !CusContributecontractIDs.Contains(d.ContractID))).ToList();

                            DocumentsByManage = DocumentsByManage.Where(d => !lstResultingDocuments.Any(r => r.RowKey == d.RowKey)).ToList();
                            DocumentsByManage.ForEach(d => d.Permission = "View");
                            // Adding document group to the final list.
                            if (DocumentsByManage.Count > 0)
                            {
                                string[] arrDocumnetAllIDs = lstResultingDocuments.Select(Doc => Doc.RowKey).ToArray();
                                var DocumentByviewCnt = arrDocumnetAllIDs.Count() > 0 ? DocumentsByManage.Where(AllDoc => arrDocumnetAllIDs.Any(ShareDoc => !AllDoc.RowKey.Equals(ShareDoc))).ToList() : DocumentsByManage;
                                lstResultingDocuments = lstResultingDocuments.Concat(DocumentByviewCnt).ToList();
                                lstResultingDocuments =
                                (from R in lstResultingDocuments group R by R.RowKey into Doc select Doc.FirstOrDefault())
                                .ToList();
                            }
                        }

                    }
                
                }
            }
            catch (Exception ex)
            {
                // The logger is created only when the first failure occurs, and it is reused by
                // later calls on this instance.
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                string xml = "";
                // Every input document is serialized into the log entry, each one preceded by ';'.
                // The log text grows with the size of the input.
                foreach (DocumentEntity documentEntity in documents)
                {
                    StringWriter stWrite = new StringWriter();
                    XmlSerializer serialixer = new XmlSerializer(documentEntity.GetType());
                    serialixer.Serialize(stWrite, documentEntity);
                    xml += ";" + stWrite;
                }
                objErrorLog.LogError(ex, "DocumentManager : EnumGetDocumentsByPermission", accountID,
                                       LogPriority.Normal.ToString(), ModuleType.BAL.ToString(),
                                       LogType.Error.ToString(), userID, xml);
            }

            // After a failure, this returns whatever was collected before the exception, which may
            // be empty or only some of the groups.
            return lstResultingDocuments;
        }
    }
}
