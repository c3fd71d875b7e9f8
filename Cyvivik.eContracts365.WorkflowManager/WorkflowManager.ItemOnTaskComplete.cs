/*
 * Records who completed a workflow task on the item that the workflow points to. The private
 * method picks a branch from the workflow's WorkflowType, or from its Object for requests. It then
 * loads the contract, documents, request or amendments named by ObjectID, writes the username into
 * the matching ReviewedBy, ApprovedBy or RenewedBy field and saves the item back under the
 * workflow's PartitionKey. Contract and request fields collect a "; "-joined list of distinct
 * names, while document and amendment fields are replaced by the single username. Exceptions are
 * caught and logged rather than rethrown, so the caller learns nothing of a failure.
 */
namespace Cyvivik.eContracts365.WorkflowManager
{
    using Cyvivik.eContracts365.ContractManager;
    using Cyvivik.eContracts365.DocumentManager;
    using Cyvivik.eContracts365.ErrorLogManager;
    using Cyvivik.eContracts365.General;
    using Cyvivik.eContracts365.RequestManager;
    using Cyvivik.eContracts365.StorageHandler;
    using Cyvivik.eContracts365.TableEntities;
    using Cyvivik.eContracts365.UtilityManager;
    using Microsoft.WindowsAzure.Storage.Table;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.IO.Compression;
    using System.Linq;
    using System.Web;
    using System.Web.Configuration;
    using System.Xml.Serialization;

    public partial class WorkflowManager
    {
        #region Internal Methods

        /// <summary>
        /// Update Reviewed By/ Approved By/ Renewed By on the item of a completed task
        /// </summary>
        /// <param name="workflow"></param>
        /// <param name="username"></param>
        private void UpdateItemOnTaskComplete(WorkflowEntity workflow, string username)
        {
            // Writes made before an exception are not undone, so a failure partway through a loop
            // leaves earlier items updated and later ones untouched.
            try
            {
                // Branches are tested in order and the first match wins; a workflow that matches
                // none of them falls through and nothing is loaded or saved.
                if (workflow.WorkflowType == "Contract Approval")
                {
                    //Update ApprovedBy in Contract
                    ContractManager objContractManager = new ContractManager();

                    ContractsEntity contract = null;
                    contract = objContractManager.GetContractDetails(workflow.PartitionKey, "", workflow.ObjectID, "", "");
                    // Merge example: ApprovedBy "Ann; Bob" plus username "Bob" splits to "Ann", "
                    // Bob", "Bob", then trims and de-duplicates to "Ann; Bob". A null ApprovedBy
                    // concatenates as empty, so ";Bob" becomes just "Bob". Distinct compares
                    // case-sensitively, so "bob" and "Bob" would both stay.
                    string[] uniquApprovers = (contract.ApprovedBy + ";" + username).Split(';');
                    uniquApprovers = uniquApprovers.Where(n => n.Trim() != "").Select(n => n.Trim()).Distinct().ToArray();
                    contract.ApprovedBy = string.Join("; ", uniquApprovers);
                    contract.Modified = DateTime.Now;

                    // The contract is written back under the same partition and ObjectID it was
                    // read from.
                    objContractManager.UpdateContract(workflow.PartitionKey, workflow.ObjectID, contract, true);
                }
                else if (workflow.WorkflowType == "Contract Review")
                {
                    //Update ReviewedBy in Contract
                    ContractManager objContractManager = new ContractManager();

                    ContractsEntity contract = null;
                    contract = objContractManager.GetContractDetails(workflow.PartitionKey, "", workflow.ObjectID, "", "");
                    string[] uniquReviewers = (contract.ReviewedBy + ";" + username).Split(';');
                    uniquReviewers = uniquReviewers.Where(n => n.Trim() != "").Select(n => n.Trim()).Distinct().ToArray();
                    contract.ReviewedBy = string.Join("; ", uniquReviewers);
                    contract.Modified = DateTime.Now;
                    objContractManager.UpdateContract(workflow.PartitionKey, workflow.ObjectID, contract, true);
                }
                else if (workflow.WorkflowType == "Renewal Approval")
                {
                    //Update RenewedBy in Contract
                    ContractManager objContractManager = new ContractManager();
                    ContractsEntity contract = null;
                    contract = objContractManager.GetContractDetails(workflow.PartitionKey, "", workflow.ObjectID, "", "");
                    string[] uniquRenewers = (contract.RenewedBy + ";" + username).Split(';');
                    uniquRenewers = uniquRenewers.Where(n => n.Trim() != "").Select(n => n.Trim()).Distinct().ToArray();
                    contract.RenewedBy = string.Join("; ", uniquRenewers);
                    contract.Modified = DateTime.Now;
                    objContractManager.UpdateContract(workflow.PartitionKey, workflow.ObjectID, contract, true);
                }
                else if (workflow.WorkflowType == "Document Review")
                {
                    //Update ReviewedBy in Document
                    ContractManager objContractManager = new ContractManager();

                    ContractsEntity objContract = null;
                    DocumentManager objDocumentManager = new DocumentManager();
                    DocumentEntity objDocument = null;
                    // ObjectID can carry several semicolon-separated document row keys; each
                    // non-blank key is trimmed and handled on its own.
                    string[] objDocumentRowKeys = workflow.ObjectID.Split(';');
                    foreach (string objDocumentRowKey in objDocumentRowKeys)
                    {
                        if (!string.IsNullOrEmpty(objDocumentRowKey.Trim()))
                        {
                            // Reset on each pass so an entity from the previous key is never
                            // reused if a lookup changes.
                            objDocument = null;
                            objContract = null;
                            objDocument = objDocumentManager.GetDocumentDetails(workflow.PartitionKey, objDocumentRowKey.Trim());

                            //Update ReviewedBy n Document
                            objDocument.ReviewedBy = username;
                            // For a document with an AmendmentID, every document sharing its
                            // DocumentUrl receives the reviewer. In that case this document is
                            // saved only if the query returns it, and an empty result saves
                            // nothing.
                            if ((objDocument.AmendmentID != null && objDocument.AmendmentID != ""))
                            {
                                IEnumerable<DocumentEntity> objDocumentEntityColl = null;
                                objDocumentEntityColl = objDocumentManager.GetAllDocumentsByDocumentUrl(workflow.PartitionKey, objDocument.DocumentUrl);
                                if (objDocumentEntityColl.Count() > 0)
                                {
                                    foreach (DocumentEntity objDocEntity in objDocumentEntityColl)
                                    {
                                        // ModifiedBy is set to the reviewer as well, matching the
                                        // else branch that stamps username as ModifiedBy.
                                        objDocEntity.ReviewedBy = objDocument.ReviewedBy;
                                        objDocEntity.ModifiedBy = objDocument.ReviewedBy;
                                        objDocumentManager.UpdateDocument(workflow.PartitionKey, objDocEntity.RowKey, objDocEntity);
                                    }
                                }
                            }
                            else
                            {
                                objDocument.ModifiedBy = username;
                                objDocumentManager.UpdateDocument(workflow.PartitionKey, objDocument.RowKey, objDocument);
                            }

                            //Update ReviewedBy in Contract
                            if (!string.IsNullOrEmpty(objDocument.ContractID))
                            {
                                // The owning contract is read and saved once per document. When
                                // several documents share a contract, the Distinct merge keeps the
                                // username from being added twice.
                                objContract = objContractManager.GetContractDetails(workflow.PartitionKey, "", objDocument.ContractID, "", "");

                                string[] uniquReviewers = (objContract.ReviewedBy + ";" + username).Split(';');
                                uniquReviewers = uniquReviewers.Where(n => n.Trim() != "").Select(n => n.Trim()).Distinct().ToArray();
                                objContract.ReviewedBy = string.Join("; ", uniquReviewers);
                                // This branch stamps Modified in UTC, while the Contract Approval,
                                // Contract Review and Renewal Approval branches use local
                                // DateTime.Now.
                                objContract.Modified = DateTime.UtcNow;

                                objContractManager.UpdateContract(workflow.PartitionKey, objDocument.ContractID, objContract, true);
                            }
                        }
                    }

                }
                //Request Approval and Review complete start
                else if (workflow.Object == "Requests")
                {
                    RequestEntity objRequest = null;
                    // The request is loaded once through this class's own lookup. It is saved at
                    // the end even when the type is neither Request Approval nor Request Review,
                    // in which case its fields are written back unchanged.
                    objRequest = GetRequestDetails(workflow.PartitionKey, workflow.ObjectID, "");
                    if (workflow.WorkflowType == "Request Approval")
                    {
                        // Same de-duplicating merge as for contracts: prior approvers are kept and
                        // username is appended only if not already present after trimming.
                        string[] uniquApprovers = (objRequest.ApprovedBy + ";" + username).Split(';');
                        uniquApprovers = uniquApprovers.Where(n => n.Trim() != "").Select(n => n.Trim()).Distinct().ToArray();
                        objRequest.ApprovedBy = string.Join("; ", uniquApprovers);
                    }
                    else if (workflow.WorkflowType == "Request Review")
                    {
                        string[] uniquReviewers = (objRequest.ReviewedBy + ";" + username).Split(';');
                        uniquReviewers = uniquReviewers.Where(n => n.Trim() != "").Select(n => n.Trim()).Distinct().ToArray();
                        objRequest.ReviewedBy = string.Join("; ", uniquReviewers);
                    }
                    #region Request Manager Instance
                    // The RequestManager is kept in a field and created lazily, so later calls
                    // reuse the same instance.
                    if (objReqMng == null)
                    {
                        objReqMng = new RequestManager();
                    }
                    #endregion
                    objReqMng.UpdateRequest(workflow.PartitionKey, workflow.ObjectID, objRequest);
                }
                //Request Approval and Review complete finish

                //Amendment Approval complete start
                else if (workflow.WorkflowType == "Amendment Approval")
                {
                    ContractManager objContractManager = new ContractManager();
                    ContractsEntity contract = null;
                    General objGeneral = new General();
                    AmendmentsEntity objAmendment = null;
                    // ObjectID holds one or more semicolon-separated amendment IDs; blank entries
                    // are skipped.
                    string[] amendmentIDCollection = workflow.ObjectID.Split(';');
                    foreach (string amendID in amendmentIDCollection)
                    {
                        if (!string.IsNullOrEmpty(amendID.Trim()))
                        {
                            objAmendment = null;
                            contract = null;
                            // Only the first amendment returned for the ID is used. If none is
                            // found, the next line throws, the outer handler logs it, and any
                            // remaining IDs are not processed.
                            objAmendment = objGeneral.GetAmendmentDetails(workflow.PartitionKey, amendID.Trim()).FirstOrDefault();
                            //Update Approved By n amendment details
                            objAmendment.ApprovedBy = username;
                            objAmendment.ModifiedBy = username;
                            // The amendment is saved before its contract is touched, so a failure
                            // while updating the contract still leaves the amendment's ApprovedBy
                            // changed.
                            objGeneral.UpdateAmendment(workflow.PartitionKey, objAmendment.RowKey, objAmendment);

                            //Update Approved By n Contract
                            if (!string.IsNullOrEmpty(objAmendment.ContractID))
                            {
                                // The amendment's own ContractID, not the workflow's ObjectID,
                                // locates the contract whose ApprovedBy list is extended.
                                contract = objContractManager.GetContractDetails(workflow.PartitionKey, "", objAmendment.ContractID, "", "");

                                string[] uniquApprovers = (contract.ApprovedBy + ";" + username).Split(';');
                                uniquApprovers = uniquApprovers.Where(n => n.Trim() != "").Select(n => n.Trim()).Distinct().ToArray();
                                contract.ApprovedBy = string.Join("; ", uniquApprovers);
                                contract.Modified = DateTime.UtcNow;
                                objContractManager.UpdateContract(workflow.PartitionKey, objAmendment.ContractID, contract, true);
                            }
                        }
                    }
                }
                //Amendment Approval complete finish
            }
            catch (Exception ex)
            {
                // The error logger is also a lazily created shared field, built only on the first
                // failure.
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // The error is logged at Medium priority under the common module and BLL log type
                // with five empty extra values, and then the method returns normally.
                objErrorLog.LogError(ex, "WorkflowManager : UpdateItemOnTaskComplete", "", LogPriority.Medium.ToString(), ModuleType.Common.ToString(), LogType.BLL.ToString(), new string[] { "", "", "", "", "" });
            }
        }

        #endregion
    }
}
