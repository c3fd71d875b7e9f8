/*
 * Checks one contract for gaps and overdue items and returns a dictionary of HTML table fragments,
 * one per category, each either markup or the text "No item found.". GetContractPendingAction
 * loads the contract, decides from its status and draft flag whether to check it at all, then
 * reads its documents, milestones, obligations, activities, contract type and workflow tasks
 * through other ContractManager members and the utility and document managers. Each section writes
 * its category key with a replace-or-add step, and some sections add to a key that a later step
 * wraps in row markup. Any exception is logged and the dictionary is returned as far as it was
 * filled.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml.Linq;
using Microsoft.WindowsAzure.Storage.Blob;
using Cyvivik.eContracts365.TableEntities;
using Cyvivik.eContracts365.General;
using Cyvivik.eContracts365.DocumentManager;
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.CacheManager;
using Cyvivik.eContracts365.UtilityManager;
using System.Text;
using System.Security.Cryptography;
using LinqKit;

namespace Cyvivik.eContracts365.ContractManager
{
    public partial class ContractManager
    {
        /// <summary>
        /// Method to evaluate contract pending actions
        /// </summary>
        public Dictionary<string, string> GetContractPendingAction(string tenantID, string contractID)
        {
            // Result map from category key (OnlyDescription, OnlyPeople, StartApproval, OnlyTerms,
            // OnlyDocuments, OnlyMilestonesObli, Activities, OnlyMetadata) to an HTML fragment or
            // "No item found."; it is returned even after an exception, so callers can get a
            // partial set of keys.
            Dictionary<string, string> missingData = new Dictionary<string, string>();
            // Plain-text list of every problem found; each message grows the array by one slot
            // through Array.Resize before being written to the last index.
            string[] contractErrors = new string[] { };
            try
            {
                // The document manager is created on first use here because the contract-share
                // section below queries collaboration user status through it.
                if (objDocumentManager == null)
                    objDocumentManager = new DocumentManager.DocumentManager();
                // The five-argument overload gives the typed contract record used for status,
                // dates, people and flags; the two-argument overload below gives a keyed view used
                // only for the metadata field lookup.
                ContractsEntity contractDet = GetContractDetails(tenantID, "", contractID, "", "");
                // Statuses after signing; a contract in one of these is only checked when it is
                // still a draft, while any other status is always checked.
                string[] allowstatus = new string[] { "Signed", "Active", "Up for Renewal", "About to Expire", "On Hold", "Replaced", "Expired", "Cancelled", "Archived" };
                bool pendingCheck = false;
                // Example: Status "Active" with IsDraft "No" leaves pendingCheck false and jumps
                // to the all-"No item found." branch; Status "Drafting" is not in the list and is
                // always checked.
                if (allowstatus.Contains(contractDet.Status))
                {
                    if (contractDet.IsDraft == "Yes")
                        pendingCheck = true;
                }
                else
                    pendingCheck = true;
                if (pendingCheck)
                {
                    // Error variables
                    string notfinalizeError = "";
                    string obliError = "";
                    int reqMetaCount = 0;

                    // Looked up by field name in the metadata section, where a missing key counts
                    // as an empty required field.
                    IContractsEntity ContractDataType = GetContractDetails(tenantID, contractID);
                    string contractType = contractDet.ContractType;
                    // Document List
                    string docList = "";
                    // Display names of required metadata fields found empty; reqMetaCount counts
                    // each hit, so duplicates raise the count even though the list is made
                    // distinct before display.
                    List<string> metaList = new List<string>();

                    // Collects overdue In Progress workflow tasks from every general contract
                    // activity for the Activities key.
                    List<WorkflowTaskEntity> delayedTaskList = new List<WorkflowTaskEntity>();

                    // Get Contract Type information
                    ContractTypesEntity contractTypeDet = GetContractTypeDetailsByTypeName(tenantID, contractType);

                    #region "Missing element"                    
                    // Get Contract document List
                    IEnumerable<DocumentEntity> Documents = GetContractDocuments(tenantID, contractID);

                    // Get Milestone List
                    IEnumerable<MilestonesEntity> Milestones = objUtilityManager.GetEntities<MilestonesEntity>(tenantID, "Milestones", "ContractID", contractID)
                        .Where(m => m.InRecycleBin != "Yes").OrderByDescending(a => a.MilestoneDate);

                    // Get Obligation List
                    IEnumerable<ObligationsEntity> Obligations = objUtilityManager.GetEntities<ObligationsEntity>(tenantID, "Obligations", "ContractID", contractID)
                        .Where(o => o.InRecycleBin != "Yes").OrderByDescending(a => a.Timestamp);

                    // Keeps only obligations that are not Complete and whose due date is strictly
                    // before today; an obligation with no due date is never reported.
                    Obligations = Obligations.Where(x => x.ObligationStatus != "Complete" && (x.DueDate.HasValue ? x.DueDate.Value.Date < DateTime.Today.Date : false));

                    //get Activities
                    IEnumerable<ContractActivity> objActivity = GetContractActivity(tenantID, contractID);

                    // Activities are split four ways by ActivityType: everything that is not a
                    // document share, contract share or document sign is treated as a workflow
                    // activity whose tasks are checked for delays.
                    IEnumerable<ContractActivity> objContractActivity = objActivity.Where(x => x.ActivityType != "Document Share" && x.ActivityType != "Contract Share" && x.ActivityType != "Document Sign")
                        .Select(x => x);
                    IEnumerable<ContractActivity> objDocumentActivity = objActivity.Where(x => x.ActivityType == "Document Share")
                        .Select(x => x);
                    IEnumerable<ContractActivity> objMemberActivity = objActivity.Where(x => x.ActivityType == "Contract Share")
                        .Select(x => x);
                    IEnumerable<ContractActivity> objSignActivity = objActivity.Where(x => x.ActivityType == "Document Sign")
                        .Select(x => x);
                    #region "MissingDescription"
                    // Description check: an empty or null description produces one row, otherwise
                    // the key holds the none text.
                    string missingdesc = "";
                    if (string.IsNullOrEmpty(contractDet.Description))
                        missingdesc = "<tr><td class='f_head'><label title='Missing Contract Record Description.'>Missing Contract Record Description.</label></td></tr>";
                    else
                        missingdesc = "No item found.";
                    if (missingData.ContainsKey("OnlyDescription"))
                        missingData["OnlyDescription"] = missingdesc;
                    else
                        missingData.Add("OnlyDescription", missingdesc);
                    #endregion
                    #region "MissingPeople"
                    // Each role with an empty or null contract field is listed; which of them are
                    // reported depends on the status below.
                    List<string> people = new List<string>();
                    string missingPeople = "";
                    if (string.IsNullOrEmpty(contractDet.Approvers))
                        people.Add("Approver(s)");
                    if (string.IsNullOrEmpty(contractDet.Reviewers))
                        people.Add("Reviewer(s)");
                    if (string.IsNullOrEmpty(contractDet.Signees))
                        people.Add("Internal Signee(s)");
                    // Drafts and New contracts never report missing people, whatever the role
                    // fields hold.
                    if (contractDet.IsDraft == "Yes")
                        missingPeople = "No item found.";
                    else if (contractDet.Status == "New")
                        missingPeople = "No item found.";
                    else
                    {
                        people = people.Where(RP => RP != null).ToList();
                        // Only the roles needed by the current stage are kept: review stages
                        // report Reviewer(s) alone, approval through negotiation stages drop
                        // Internal Signee(s), and every other status reports all three.
                        switch (contractDet.Status)
                        {
                            case "Awaiting Review":
                            case "Reviewed":
                                people = people.Where(RP => RP != "Internal Signee(s)" && RP != "Approver(s)").ToList();
                                break;
                            case "Awaiting Approval":
                            case "Approved":
                            case "Awaiting Signatures":
                            case "In Negotiation":
                            case "Negotiation Complete":
                                people = people.Where(RP => RP != "Internal Signee(s)").ToList();
                                break;
                            default:
                                break;
                        }
                    }
                    // The empty-string test skips this block when the draft or New branch already
                    // set the none text.
                    if (people.Count() > 0 && missingPeople == "")
                    {
                        missingPeople = string.Join(", ", people.ToArray().Distinct());
                        if (missingPeople.LastIndexOf(",") > 0)
                        {
                            // Replaces the last comma with " and", e.g. "Approver(s), Reviewer(s),
                            // Internal Signee(s)" becomes "Approver(s), Reviewer(s) and Internal
                            // Signee(s)"; a single role has no comma and stays as it is.
                            missingPeople = missingPeople.Substring(0, missingPeople.LastIndexOf(",")) + " and" + missingPeople.Substring(missingPeople.LastIndexOf(",") + 1);
                        }
                        missingPeople = "<tr><td class='f_head'><label title='" + missingPeople + "'>Missing " + missingPeople + "</label></td></tr>";
                    }
                    else
                        missingPeople = "No item found.";
                    if (missingData.ContainsKey("OnlyPeople"))
                        missingData["OnlyPeople"] = missingPeople;
                    else
                        missingData.Add("OnlyPeople", missingPeople);
                    #endregion
                    #region ActivityShare
                    // Contract-share activities that are not Complete are grouped by workflow
                    // title; each group reports the In Progress collaboration users of its first
                    // activity under StartApproval.
                    if (objMemberActivity.Any())
                    {
                        string pendingReview = "";
                        string pendingText = "";
                        double expires = 0;
                        objMemberActivity = objMemberActivity.Where(x => x.Status != "Complete");
                        var data = from atlist in objMemberActivity
                                   group atlist by atlist.WorkflowTitle;
                        foreach (var RL in data)
                        {
                            if (RL.Count() != 0)
                            {
                                // The first activity's RowKey identifies the share whose In
                                // Progress collaboration users are listed; a group with no such
                                // users adds nothing to StartApproval.
                                IEnumerable<DocumentCollaborationUser> CollabDoc = objDocumentManager.GetDocumentCollaborationUserStatus(tenantID, RL.First().RowKey, "In Progress");
                                pendingText = "";
                                // Days from now back to the share date come out negative;
                                // truncating and adding ExpiresIn gives days left, e.g. shared 3.4
                                // days ago with ExpiresIn 7 gives -3 + 7 = 4, "expires in 4 days".
                                expires = RL.First().Created.HasValue ? RL.First().Created.Value.Subtract(DateTime.UtcNow).TotalDays : 0;
                                expires = (Math.Truncate(expires)) + (RL.First().ExpiresIn != null ? Convert.ToInt32(RL.First().ExpiresIn) : 0);
                                // A result of exactly zero leaves pendingText empty, so no expiry
                                // note is shown.
                                if (expires > 0)
                                    pendingText = " (expires in " + expires + " days)";
                                else if (expires == 0)
                                {

                                }
                                else if (expires < 0)
                                {
                                    // The minus sign is stripped so -2 reads "expired 2 days
                                    // back".
                                    string f = (expires).ToString().Replace("-", "");
                                    pendingText = " (expired " + f + " days back)";
                                }
                                // The header cell opens the row and is followed only by the first
                                // user's cell, since pendingReview is cleared after each user and
                                // later users append just their own cell.
                                pendingReview = "<tr></tr>" + "<tr><td class='f_head'><label>Pending review for Contract " + (RL.First().Created.HasValue ? " Shared on " + RL.First().Created.Value.ToShortDateString() : "") + pendingText + "</label></td>";
                                foreach (DocumentCollaborationUser item in CollabDoc)
                                {
                                    pendingReview += "<td class='f_head'><label>*" + WebUtility.HtmlEncode(RL.First().WorkflowTitle) + "-> " + WebUtility.HtmlEncode(item.SendTo) + "(" + WebUtility.HtmlEncode(item.EmailID) + ")</label></td></tr>";
                                    // StartApproval accumulates across all groups and users, so
                                    // several shares produce one concatenated fragment.
                                    if (missingData.TryGetValue("StartApproval", out string existingData))
                                    {
                                        existingData = existingData + pendingReview;
                                        missingData["StartApproval"] = existingData;
                                    }
                                    else
                                        missingData.Add("StartApproval", pendingReview);
                                    pendingReview = "";
                                }
                            }
                        }
                    }
                    #endregion
                    #region "terms"                    
                    //Terms
                    if (contractDet.ContractTermType == "Renewable")
                    {
                        // Renewable contracts whose end date is before today add a cell to
                        // OnlyTerms; a null end date is never reported.
                        if (contractDet.EndDate.HasValue ? contractDet.EndDate.Value.Date < DateTime.Today.Date : false)
                        {
                            Array.Resize(ref contractErrors, contractErrors.Length + 1);
                            // Concatenating the DateTime uses its default current-culture
                            // formatting, which includes a time part.
                            contractErrors[contractErrors.Length - 1] = "End Date has passed: " + contractDet.EndDate.Value.Date;
                            string misterms1 = "<td class='f_head'><label>End Date has passed: " + contractDet.EndDate.Value.Date + "</label></td>";
                            if (missingData.TryGetValue("OnlyTerms", out string existingData))
                            {
                                existingData = existingData + misterms1;
                                missingData["OnlyTerms"] = existingData;
                            }
                            else
                                missingData.Add("OnlyTerms", misterms1);
                        }
                        // The term end check is independent of the end date check, so both cells
                        // can appear in OnlyTerms; the renewal date is appended only when it has a
                        // value.
                        if (contractDet.TermEndDate.HasValue ? contractDet.TermEndDate.Value.Date < DateTime.Today.Date : false)
                        {
                            Array.Resize(ref contractErrors, contractErrors.Length + 1);
                            contractErrors[contractErrors.Length - 1] = "TermEnd Date has passed: " + contractDet.TermEndDate.Value.Date + " " + (contractDet.RenewalDate.HasValue ? "Renew On:" + contractDet.RenewalDate.Value : "");
                            string misterms = "<td class='f_head'><label>TermEnd Date has passed: " + contractDet.TermEndDate.Value.Date + " " + (contractDet.RenewalDate.HasValue ? "Renew On:" + contractDet.RenewalDate.Value : "") + "</label></td>";
                            if (missingData.TryGetValue("OnlyTerms", out string existingData))
                            {
                                existingData = existingData + misterms;
                                missingData["OnlyTerms"] = existingData;
                            }
                            else
                                missingData.Add("OnlyTerms", misterms);
                        }
                    }
                    #endregion
                    #region "MilestonesObligations"
                    #region "Obligation"
                    //Obligation
                    if (Obligations.Count() != 0 || Obligations != null)
                    {
                        // Each overdue obligation adds one cell; obliError is not stored under its
                        // own key but merged into OnlyMilestonesObli further down, and only when
                        // the contract type was found.
                        foreach (ObligationsEntity obligation in Obligations)
                        {
                            Array.Resize(ref contractErrors, contractErrors.Length + 1);
                            contractErrors[contractErrors.Length - 1] = "Obligation '" + obligation.ObligationTitle + "' passed the due date:" + obligation.DueDate;
                            if (obliError != "")
                            {
                                obliError += "<td class='f_head'><label title='Obligation: '" + WebUtility.HtmlEncode(obligation.ObligationTitle) + "' passed the due date:" + obligation.DueDate + "'>Obligation: '" + WebUtility.HtmlEncode(obligation.ObligationTitle) + "' passed the due date:" + obligation.DueDate + "</label></td>";
                            }
                            else
                            {
                                obliError += "<td class='f_head'><label title='Obligation: '" + WebUtility.HtmlEncode(obligation.ObligationTitle) + "' passed the due date:" + obligation.DueDate + "'>Obligation: '" + WebUtility.HtmlEncode(obligation.ObligationTitle) + "' passed the due date:" + obligation.DueDate + "</label></td>";
                            }

                        }
                        // Leaves the none text when no obligation was overdue, which the milestone
                        // merge below tests for.
                        obliError = (obliError != "" ? obliError : "No item found.");
                    }
                    #endregion
                    #region "NotFinalized"
                    //Contract not finalized
                    if (contractDet.IsFinalized.ToLower() == "no")
                    {
                        // Every non-finalized contract with an end date and a status other than
                        // Expired records a message, but only an end date before the current UTC
                        // date adds the OnlyTerms cell.
                        if (contractDet.EndDate.HasValue && contractDet.Status != "Expired")
                        {
                            Array.Resize(ref contractErrors, contractErrors.Length + 1);
                            contractErrors[contractErrors.Length - 1] = "Pipeline Contract End Date:" + contractDet.EndDate.Value.ToShortDateString();
                            if (contractDet.EndDate.Value.Date < DateTime.UtcNow.Date)
                            {
                                notfinalizeError = "<td class='f_head'><label>Pipeline Contract Record end date passed but Contract Record not expired:" + contractDet.EndDate.Value.ToShortDateString() + "</label></td>";
                                if (missingData.TryGetValue("OnlyTerms", out string existingData))
                                {
                                    existingData = existingData + notfinalizeError;
                                    missingData["OnlyTerms"] = existingData;
                                }
                                else
                                    missingData.Add("OnlyTerms", notfinalizeError);
                            }
                        }
                        // Same rule for renewal: a status other than Renewed records the date, and
                        // only a renewal date before the current UTC date adds the missed-renewal
                        // cell.
                        if (contractDet.RenewalDate.HasValue && contractDet.Status != "Renewed")
                        {
                            Array.Resize(ref contractErrors, contractErrors.Length + 1);
                            contractErrors[contractErrors.Length - 1] = "Pipeline Contract Renewal Date:" + contractDet.RenewalDate.Value.ToShortDateString();
                            if (contractDet.RenewalDate.Value.Date < DateTime.UtcNow.Date)
                            {
                                notfinalizeError = "<td class='f_head'><label>Pipeline Contract Record renewal date missed:" + contractDet.RenewalDate.Value.ToShortDateString() + "</label></td>";
                                if (missingData.TryGetValue("OnlyTerms", out string existingData))
                                {
                                    existingData = existingData + notfinalizeError;
                                    missingData["OnlyTerms"] = existingData;
                                }
                                else
                                    missingData.Add("OnlyTerms", notfinalizeError);
                            }
                        }
                    }
                    #endregion
                    #region "CheckRequredDocumentTemplateTypeMetadata"
                    //Check Required Fields
                    if (contractTypeDet != null)
                    {
                        #region "DocumentMissing"
                        //missing Document Check
                        if (!string.IsNullOrEmpty(contractTypeDet.DocumentTemplate))
                        {
                            // The contract type lists required templates separated by ';'; Except
                            // returns the distinct required names that no attached document uses,
                            // e.g. required "A;B" with documents using only "A" leaves "B".
                            string[] strDocTemplate = contractTypeDet.DocumentTemplate.Split(';').ToArray();
                            string[] strdoctype = Documents.Select(d => d.TemplateName).ToArray();
                            strdoctype = strDocTemplate.Except(strdoctype).ToArray();
                            if (strdoctype.Length != 0)
                            {
                                Array.Resize(ref contractErrors, contractErrors.Length + 1);
                                contractErrors[contractErrors.Length - 1] = "Missing Document Template(s): " + string.Join(", ", strdoctype);
                                string templateList = string.Join(", ", strdoctype);
                                // Same last-comma-to-" and" rewrite as for people, so "A, B"
                                // becomes "A and B".
                                if (templateList.LastIndexOf(",") > 0)
                                {
                                    templateList = templateList.Substring(0, templateList.LastIndexOf(",")) + " and" + templateList.Substring(templateList.LastIndexOf(",") + 1);
                                }
                                string misdoc = "<td class='f_head'><label title='Missing Document Template(s): " + WebUtility.HtmlEncode(templateList) + "'>Missing Document Template(s): " + WebUtility.HtmlEncode(templateList) + " ;</label></td>";
                                // Template and document-type gaps share the OnlyDocuments key;
                                // whichever is found first creates it and the other appends.
                                if (missingData.TryGetValue("OnlyDocuments", out string existingData))
                                {
                                    if (!string.IsNullOrEmpty(misdoc))
                                    {
                                        existingData = existingData + misdoc;
                                        missingData["OnlyDocuments"] = existingData;
                                    }
                                }
                                else
                                    missingData.Add("OnlyDocuments", misdoc);
                            }
                        }
                        #endregion
                        #region "DocumentTypeMissing"
                        //missing Document Type Check
                        if (!string.IsNullOrEmpty(contractTypeDet.DocumentType))
                        {
                            // Compares required document types against the DocumentType of
                            // attached documents, in the same way as the template check.
                            string[] strDocType = contractTypeDet.DocumentType.Split(';').ToArray();
                            string[] strdoctype = Documents.Select(d => d.DocumentType).ToArray();
                            strdoctype = strDocType.Except(strdoctype).ToArray();
                            if (strdoctype.Length != 0)
                            {
                                Array.Resize(ref contractErrors, contractErrors.Length + 1);
                                contractErrors[contractErrors.Length - 1] = "Missing Document Type(s): " + string.Join(", ", strdoctype);
                                string typeList = string.Join(", ", strdoctype);
                                if (typeList.LastIndexOf(",") > 0)
                                {
                                    typeList = typeList.Substring(0, typeList.LastIndexOf(",")) + " and" + typeList.Substring(typeList.LastIndexOf(",") + 1);
                                }
                                string misdoctype = "<td class='f_head'><label title='Missing Document Type(s): " + WebUtility.HtmlEncode(typeList) + "'>Missing Document Type(s): " + WebUtility.HtmlEncode(typeList) + "</label></td>";
                                if (missingData.TryGetValue("OnlyDocuments", out string existingData))
                                {
                                    if (!string.IsNullOrEmpty(misdoctype))
                                    {
                                        existingData = existingData + misdoctype;
                                        missingData["OnlyDocuments"] = existingData;
                                    }
                                }

                                else
                                    missingData.Add("OnlyDocuments", misdoctype);
                            }
                        }
                        #endregion
                        #region "MilestonesMissing"
                        //missing Milestone Check
                        if (!string.IsNullOrEmpty(contractTypeDet.MilestoneType))
                        {
                            // Required milestone types are compared against the types of
                            // milestones not in the recycle bin; docList is reset so a type with
                            // no gaps yields the none text below.
                            string[] strmilestone = contractTypeDet.MilestoneType.Split(';').ToArray();
                            string[] strMilestonetype = Milestones.Select(d => d.MilestoneType).ToArray();
                            strMilestonetype = strmilestone.Except(strMilestonetype).ToArray();
                            docList = "";
                            if (strMilestonetype.Length != 0)
                            {
                                Array.Resize(ref contractErrors, contractErrors.Length + 1);
                                contractErrors[contractErrors.Length - 1] = "Missing Milestone Type(s): " + string.Join("; ", strMilestonetype);
                                docList = string.Join("; ", strMilestonetype);

                                // Here the separator is "; ", so "A; B" becomes "A and B"; the
                                // Trim below removes stray spaces before encoding.
                                if (docList.LastIndexOf(";") > 0)
                                {
                                    docList = docList.Substring(0, docList.LastIndexOf(";")) + " and" + docList.Substring(docList.LastIndexOf(";") + 1);
                                }

                            }
                        }
                        #endregion

                        // docList is either empty, meaning no milestone gaps, or the joined names,
                        // which are turned into a cell.
                        if (string.IsNullOrEmpty(docList))
                        {
                            docList = "No item found.";
                        }
                        else
                        {

                            docList = "<td class='f_head'><label title='Missing Milestone Type(s): " + WebUtility.HtmlEncode(docList.Trim()) + "'>Missing Milestone Type(s): " + WebUtility.HtmlEncode(docList.Trim()) + "</label></td>";
                        }

                        //Concating the MilestoneError and ObligationError 
                        if (!string.IsNullOrEmpty(obliError) && obliError != "No item found.")
                        {
                            if (docList != "No item found.")
                            {
                                docList = docList + obliError;
                            }
                            else
                            {
                                docList = obliError;
                            }
                        }
                        if (!string.IsNullOrEmpty(docList) && docList != "No item found.")
                        {
                            // Wraps the combined milestone and obligation cells in row markers;
                            // OnlyMilestonesObli is written only on this path, so the key is
                            // absent when the contract type was not found.
                            docList = "<tr>" + docList + "<tr>";
                        }
                        else
                        {
                            docList = "No item found.";
                        }
                        if (missingData.ContainsKey("OnlyMilestonesObli"))
                        {
                            missingData["OnlyMilestonesObli"] = docList;
                        }
                        else
                        {
                            missingData.Add("OnlyMilestonesObli", docList);
                        }
                        #region "MissingMetaData"
                        //Missing MetaData Check
                        contractTypeDet.Metadata = contractTypeDet.MetadataInBytes != null ? System.Text.Encoding.UTF8.GetString(contractTypeDet.MetadataInBytes) : "";
                        if (!string.IsNullOrEmpty(contractTypeDet.Metadata))
                        {
                            XDocument metadataXMLDoc = new XDocument();
                            // Ampersands are escaped before parsing so that a bare '&' in the
                            // stored text does not make XDocument.Parse throw.
                            contractTypeDet.Metadata = contractTypeDet.Metadata.Replace("&", "&amp;");
                            metadataXMLDoc = XDocument.Parse(contractTypeDet.Metadata);
                            string[] pipelinecontractstatus = new string[] { "New", "Drafting", "Awaiting Review", "Reviewed", "Awaiting Approval", "Approved", "In Negotiation", "Negotiation Complete", "Cancelled" };
                            // Every Metadata element except BusinessArea, ContractType and
                            // ContractTitle is considered; an element without FieldName throws and
                            // ends in the catch block.
                            IEnumerable<XElement> metaDatalst = metadataXMLDoc.Descendants("Metadata")
                                .Where(x => x.Element("FieldName").Value != "BusinessArea" && x.Element("FieldName").Value != "ContractType" && x.Element("FieldName").Value != "ContractTitle");
                            IEnumerable<XElement> adminMeta = metaDatalst
                                .Where(ix => (pipelinecontractstatus.Contains(contractDet.Status) && string.IsNullOrEmpty(contractDet.FinalizedBy)) ? ix.Element("Newform").Value == "Required" : ix.Element("Finalizingfrom").Value == "Required");
                            if (adminMeta != null)
                            {
                                foreach (XElement meta in adminMeta)
                                {
                                    // File Upload fields are never checked for values.
                                    if (meta.Element("FieldType").Value != "File Upload")
                                    {
                                        string metaNamewithUnderscore = Convert.ToString(meta.Element("FieldName").Value);
                                        if (metaNamewithUnderscore != null)
                                            if (ContractDataType.ContainsKey(metaNamewithUnderscore))
                                            {
                                                // A field present with a null value is not reported;
                                                // only an empty string, or "0" for a Currency field,
                                                // counts as missing.
                                                var propertyValue = ContractDataType[metaNamewithUnderscore].PropertyAsObject;
                                                if (propertyValue != null)
                                                {
                                                    if (string.IsNullOrEmpty(propertyValue.ToString()) || (Convert.ToString(meta.Element("FieldType").Value) == "Currency" && propertyValue.ToString().Equals("0")))
                                                    {
                                                        Array.Resize(ref contractErrors, contractErrors.Length + 1);
                                                        contractErrors[contractErrors.Length - 1] = "Required Field: '" + Convert.ToString(meta.Element("FieldName").Value) + "' is empty";
                                                        metaList.Add(Convert.ToString(meta.Element("FieldDisplayName").Value));
                                                        reqMetaCount += 1;
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                // A required field absent from the contract record
                                                // counts as empty.
                                                Array.Resize(ref contractErrors, contractErrors.Length + 1);
                                                contractErrors[contractErrors.Length - 1] = "Required Field: '" + metaNamewithUnderscore + "' is empty";
                                                metaList.Add(Convert.ToString(meta.Element("FieldDisplayName").Value));
                                                reqMetaCount += 1;
                                            }
                                    }
                                }
                            }
                        }
                        #endregion
                    }
                    #endregion
                    #endregion
                    #endregion
                    #region "Activity"
                    //WorkFlow Tasks
                    foreach (ContractActivity ca in objContractActivity)
                    {
                        // Each general activity's RowKey selects its In Progress workflow tasks;
                        // tasks due strictly before today are collected, and tasks without a due
                        // date are skipped.
                        IEnumerable<WorkflowTaskEntity> WfTasks = GetWorkflowTasks(tenantID, ca.RowKey, "", "In Progress");
                        WfTasks = WfTasks.Where(x => x.DueDate.HasValue ? x.DueDate.Value.Date < DateTime.Today.Date : false);
                        delayedTaskList.AddRange(WfTasks.ToList());
                    }
                    string delayedTask = "";
                    if (delayedTaskList.Count != 0)
                    {
                        foreach (WorkflowTaskEntity t in delayedTaskList)
                        {
                            // One row per delayed task, listing its title, assignee and due date.
                            delayedTask += "<tr><td class='f_head'><label>Delayed WorkFlow Task: '" + WebUtility.HtmlEncode(t.TaskTitle) + "' Assigned To: " + WebUtility.HtmlEncode(t.AssignTo) + "(Due:" + t.DueDate + ")</label></td></tr>";
                        }
                        delayedTask = (delayedTask != "" ? delayedTask : "No item found.");
                    }
                    else
                        delayedTask = "No item found.";
                    if (missingData.ContainsKey("Activities"))
                        missingData["Activities"] = delayedTask;
                    else
                        missingData.Add("Activities", delayedTask);
                    #endregion
                    #region "NoStatments"
                    // OnlyTerms and OnlyDocuments were built from bare cells by several sections,
                    // so they are wrapped in one row here or set to the none text when no section
                    // wrote them.
                    if (missingData.ContainsKey("OnlyTerms"))
                        missingData["OnlyTerms"] = "<tr>" + missingData["OnlyTerms"] + "</tr>";
                    else
                        missingData.Add("OnlyTerms", "No item found.");


                    if (missingData.ContainsKey("OnlyDocuments"))
                        missingData["OnlyDocuments"] = "<tr>" + missingData["OnlyDocuments"] + "</tr>";
                    else
                        missingData.Add("OnlyDocuments", "No item found.");
                    #endregion
                    #region MetaData
                    string arrMeta = "";
                    // Metadata result: zero hits gives the none text, exactly one hit gives a
                    // single row, and more than one hit joins distinct names and turns the last ";
                    // " into " and".
                    if (reqMetaCount == 0)
                        arrMeta = "No item found.";
                    else if (reqMetaCount > 1)
                    {
                        // When several hits share one display name, Distinct leaves a single name
                        // with no ';', so the plain name is stored without row markup.
                        arrMeta = string.Join("; ", metaList.ToArray().Distinct());
                        if (arrMeta.LastIndexOf(";") > 0)
                        {
                            // e.g. "Value; Region; Owner" becomes "Value; Region and Owner" before
                            // being encoded into the label.
                            arrMeta = arrMeta.Substring(0, arrMeta.LastIndexOf(";")) + " and" + arrMeta.Substring(arrMeta.LastIndexOf(";") + 1);
                            arrMeta = "<tr><td class='f_head'><label title='Missing Required Metadata:" + WebUtility.HtmlEncode(arrMeta) + "'>Missing Required Metadata:" + WebUtility.HtmlEncode(arrMeta) + "</label></td></tr>";
                        }
                    }
                    else
                        arrMeta = "<tr><td class='f_head'><label title='Missing Required Metadata:" + WebUtility.HtmlEncode(string.Join("; ", metaList.ToArray().Distinct())) + "'>Missing Required Metadata:" + WebUtility.HtmlEncode(string.Join("; ", metaList.ToArray().Distinct())) + "</label></td></tr>";
                    if (missingData.ContainsKey("OnlyMetadata"))
                        missingData["OnlyMetadata"] = arrMeta;
                    else
                        missingData.Add("OnlyMetadata", arrMeta);
                    #endregion
                }
                else
                {

                    // Contracts that need no check get the none text for seven categories;
                    // StartApproval and the others are added on a fresh dictionary, so Add cannot
                    // meet a duplicate key.
                    missingData.Add("OnlyDocuments", "No item found.");
                    missingData.Add("OnlyTerms", "No item found.");
                    missingData.Add("OnlyMilestonesObli", "No item found.");
                    missingData.Add("OnlyMetadata", "No item found.");
                    missingData.Add("OnlyPeople", "No item found.");
                    missingData.Add("Activities", "No item found.");
                    missingData.Add("OnlyDescription", "No item found.");
                }

            }
            catch (Exception exception)
            {
                // The error log is created lazily; the exception is logged with the contract ID
                // and not rethrown.
                if (objErrorLog == null)
                    objErrorLog = new eContracts365ErrorLog();
                objErrorLog.LogError(exception, "ContractManager : GetContractPendingAction", tenantID, LogPriority.High.ToString(), ModuleType.Contract.ToString(), LogType.Error.ToString(), new string[] { contractID });
            }

            // Returns the filled map, or the partial one written before an exception.
            return missingData;
        }

    }
}
