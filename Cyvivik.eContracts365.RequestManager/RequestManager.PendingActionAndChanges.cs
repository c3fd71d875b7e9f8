/*
 * Builds two request-level views of a request record, working from its request type configuration,
 * its stored documents, its metadata and its workflow activity. GetRequestPendingAction works out
 * what a request still lacks: document templates and types, a description, people fields, required
 * metadata, and overdue In Progress workflow tasks. It returns these as display strings under
 * fixed "JustInfo…" keys. UpdatedRequestData compares a new and an old copy of a request field by
 * field. For each string or date field whose value changed, it writes a user activity entry and an
 * HTML table row, and it sends one notification when at least one field changed. Both methods
 * catch every exception, log it with the request ID and return normally.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Threading.Tasks;
using Microsoft.WindowsAzure.Storage.Table.Queryable;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.TableEntities;
using Microsoft.Azure;
using Microsoft.WindowsAzure.Storage.Table;
using Microsoft.WindowsAzure.Storage.Blob;
using System.Data;
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.UtilityManager;
using Cyvivik.eContracts365.CacheManager;
using LinqKit;
using Cyvivik.eContracts365.General;
using System.Web.Configuration;

namespace Cyvivik.eContracts365.RequestManager
{
    public partial class RequestManager
    {

        /// <summary>
        /// Returns a dictionary keyed by "JustInfoTemplate", "JustInfoType", "JustInfoDesc",
        /// "JustInfoStatus", "JustInfoDraft", "JustInfoRequired", "JustInfoPeople" and
        /// "JustInfoActivity", with the pending-action text for one request. Only the first two of
        /// these keys are conditional on their own; the rest depend on how far the method gets. An
        /// exception at any step is logged, and the method returns whatever entries were added
        /// before it.
        /// </summary>
        public Dictionary<string, string> GetRequestPendingAction(string tenantID, string requestID)
        {
            // Each key is written through ContainsKey plus an indexer or Add, so a repeated key
            // overwrites its value instead of throwing as a second Add would.
            Dictionary<string, string> ReqPendingAction = new Dictionary<string, string>();

            string[] missingTemplateMessages = new string[0];
            try
            {
                // The request's RequestType links it to its type configuration and metadata, and
                // its requestID selects the documents already stored for it.
                RequestEntity RequestDetails = GetRequestDetails(tenantID, requestID, "");
                RequestTypesEntity rq = GetRequestTypeDetailsByTypeName(tenantID, RequestDetails.RequestType);
                IEnumerable<RequestDocumentEntity> requestDocList = GetRequestDocumentDetailsByRequestID(tenantID, requestID);
                // When no request type configuration is found, nothing is computed and the empty
                // dictionary is returned.
                if (rq != null)
                {
                    // The configured template list is a semicolon-separated string. For example,
                    // ";Lease; NDA;;Lease;" is trimmed to "Lease; NDA;;Lease", normalised to
                    // "Lease;NDA;;Lease", split, cleared of the empty entry and de-duplicated to
                    // ["Lease", "NDA"].
                    string[] ReqDocArr = rq.DocumentTemplate.TrimStart(';').TrimEnd(';').Replace("; ", ";").Split(';').Where(RDA => (!string.IsNullOrEmpty(RDA))).Distinct().ToArray();
                    string[] ReqDocArrStg = requestDocList.Select(d => d.TemplateName).ToArray();
                    // Document types get the same trim, normalise and split, but empty entries are
                    // only removed two lines below.
                    string[] ReqDocTypeArr = rq.DocumentType.TrimStart(';').TrimEnd(';').Replace("; ", ";").Split(';').Distinct().ToArray();
                    string[] requestDocTypeList = requestDocList.Select(d => d.DocumentType).Distinct().ToArray();
                    ReqDocTypeArr = ReqDocTypeArr.Where(RDT => (!string.IsNullOrEmpty(RDT))).ToArray();
                    requestDocTypeList = requestDocTypeList.Where(MDT => (!string.IsNullOrEmpty(MDT))).ToArray();
                    // Except keeps the configured types that no stored document carries, and it
                    // also drops duplicates. For example, configured ["Invoice", "Receipt"] with
                    // stored ["Invoice"] leaves ["Receipt"].
                    requestDocTypeList = ReqDocTypeArr.Except(requestDocTypeList).ToArray();
                    // Templates are split and cleaned like document types, so an empty
                    // configured template string yields no entries.
                    ReqDocArrStg = ReqDocArr.Except(ReqDocArrStg).ToArray();
                    if (ReqDocArrStg.Length != 0)
                    {
                        // Array.Resize moves the array into one that is one slot longer, so the
                        // new message is written into the last slot.
                        Array.Resize(ref missingTemplateMessages, missingTemplateMessages.Length + 1);
                        missingTemplateMessages[missingTemplateMessages.Length - 1] = "Missing Document Template(s): " + string.Join("; ", ReqDocArrStg);

                        string justInfoTemplate = "";
                        if (!string.IsNullOrEmpty(rq.DocumentTemplate))
                        {
                            // Joins all names but the last with ", " and puts " and " before the
                            // last one. For example, ["A", "B", "C"] gives "A, B and C", and a
                            // single ["A"] gives just "A".
                            justInfoTemplate = "Missing Document Template(s): " + string.Join(", ", ReqDocArrStg.Take(ReqDocArrStg.Length - 1)) + ((ReqDocArrStg.Length <= 1) ? "" : " and ") + ReqDocArrStg.LastOrDefault();
                        }
                        else
                        {
                            // Kept for a configured template list that is empty; empty entries
                            // are already dropped from the configured list above.
                            justInfoTemplate = "No item found.";
                        }

                        if (ReqPendingAction.ContainsKey("JustInfoTemplate"))
                        {
                            ReqPendingAction["JustInfoTemplate"] = justInfoTemplate;
                        }
                        else
                        {
                            ReqPendingAction.Add("JustInfoTemplate", justInfoTemplate);
                        }

                    }
                    // The "JustInfoType" entry is written only when at least one configured
                    // document type has no matching stored document.
                    if (requestDocTypeList.Length != 0)
                    {
                        string justInfoType = "";
                        if (!string.IsNullOrEmpty(rq.DocumentType))
                        {
                            // Uses the same "A, B and C" joining as the template message.
                            justInfoType = "Missing Document Type(s): " + string.Join(", ", requestDocTypeList.Take(requestDocTypeList.Length - 1)) + ((requestDocTypeList.Length <= 1) ? "" : " and ") + requestDocTypeList.LastOrDefault();
                        }
                        else
                        {
                            justInfoType = "No item found.";
                        }

                        if (ReqPendingAction.ContainsKey("JustInfoType"))
                        {
                            ReqPendingAction["JustInfoType"] = justInfoType;
                        }
                        else
                        {
                            ReqPendingAction.Add("JustInfoType", justInfoType);
                        }
                    }

                    IRequestEntity requestRecord = null;
                    // Loads the full property bag of the request, keyed by property name, so
                    // people fields and type-specific metadata can be checked by name.
                    requestRecord = GetRequestDetailsAll(tenantID, RequestDetails.RowKey);

                    IEnumerable<RequestTypeMetadata> requestTypeMetadataList = null;
                    List<string> lstMData = new List<string>();
                    List<string> lstMDataPeople = new List<string>();
                    // A people field counts as missing when its key is absent or its string value
                    // is null or empty.
                    string[] peopleField = new string[] { "RequestCollaborators", "Requestor", "Approvers", "ApprovedBy", "AssignedTo" };

                    requestTypeMetadataList = GetRequestTypeMetadataByType(tenantID, RequestDetails.RequestType).ToArray();
                    if (requestTypeMetadataList != null)
                    {
                        // Keeps only metadata that is shown in the edit form, marked required and
                        // not a file upload. The flags are compared with the exact string "true",
                        // so any other spelling leaves a field out.
                        requestTypeMetadataList = requestTypeMetadataList.Where(RMD => (RMD.ShowInEditForm == "true" && RMD.Required == "true" && RMD.FieldType != "File Upload")).ToArray();
                        foreach (string PP in peopleField)
                        {
                            if (requestRecord.ContainsKey(PP))
                            {
                                if (requestRecord[PP].StringValue != null && requestRecord[PP].StringValue != "")
                                {
                                }
                                else
                                {
                                    lstMDataPeople.Add(PP);
                                }
                            }
                            else
                            {
                                lstMDataPeople.Add(PP);
                            }
                        }

                        string descriptionmsg = "";
                        // A Description property that is present but empty gives a different
                        // message from one that is absent altogether. A filled-in description
                        // gives "No item found.".
                        if (requestRecord.ContainsKey("Description"))
                        {
                            if (requestRecord["Description"].StringValue != null && requestRecord["Description"].StringValue != "")
                            {
                                descriptionmsg = "No item found.";
                            }
                            else
                            {
                                descriptionmsg = "Missing Request Description.";
                            }
                        }
                        else
                        {
                            descriptionmsg = "Missing Contract Record Description.";
                        }

                        if (ReqPendingAction.ContainsKey("JustInfoDesc"))
                        {
                            ReqPendingAction["JustInfoDesc"] = descriptionmsg;
                        }
                        else
                        {
                            ReqPendingAction.Add("JustInfoDesc", descriptionmsg);
                        }

                        if (ReqPendingAction.ContainsKey("JustInfoStatus"))
                        {
                            // The status is copied as stored, with no fallback text.
                            ReqPendingAction["JustInfoStatus"] = requestRecord["Status"].StringValue;
                        }
                        else
                        {
                            ReqPendingAction.Add("JustInfoStatus", requestRecord["Status"].StringValue);
                        }

                        if (ReqPendingAction.ContainsKey("JustInfoDraft"))
                        {
                            // An empty or null IsDraft value is reported as "No".
                            ReqPendingAction["JustInfoDraft"] = (requestRecord["IsDraft"].StringValue != null && requestRecord["IsDraft"].StringValue != "") ? requestRecord["IsDraft"].StringValue : "No";
                        }
                        else
                        {
                            ReqPendingAction.Add("JustInfoDraft", (requestRecord["IsDraft"].StringValue != null && requestRecord["IsDraft"].StringValue != "") ? requestRecord["IsDraft"].StringValue : "No");
                        }

                        if (requestTypeMetadataList != null)
                        {
                            foreach (RequestTypeMetadata RequestMetadata in requestTypeMetadataList)
                            {
                                if (requestRecord.ContainsKey(RequestMetadata.FieldName))
                                {
                                    // Picks the key/value pair for this field, so the check below
                                    // can branch on the stored EDM type.
                                    var lrt = requestRecord.FirstOrDefault(LRT => LRT.Key == RequestMetadata.FieldName);

                                    if (lrt.Value.PropertyType == EdmType.DateTime)
                                    {
                                        // A nullable value that holds null formats as an empty
                                        // string, so a date, double or int field with no value
                                        // counts as missing.
                                        if (string.IsNullOrEmpty(lrt.Value.DateTimeOffsetValue.ToString()))
                                        {
                                            lstMData.Add(RequestMetadata.FieldDisplayName);
                                        }
                                    }
                                    else if (lrt.Value.PropertyType == EdmType.Double)
                                    {
                                        if (string.IsNullOrEmpty(lrt.Value.DoubleValue.ToString()))
                                        {
                                            lstMData.Add(RequestMetadata.FieldDisplayName);
                                        }
                                    }
                                    else if (lrt.Value.PropertyType == EdmType.Int32)
                                    {
                                        if (string.IsNullOrEmpty(lrt.Value.Int32Value.ToString()))
                                        {
                                            lstMData.Add(RequestMetadata.FieldDisplayName);
                                        }
                                    }
                                    else if (lrt.Value.PropertyType == EdmType.Boolean)
                                    {
                                    }
                                    else
                                    {
                                        if (string.IsNullOrEmpty(lrt.Value.StringValue))
                                        {
                                            lstMData.Add(RequestMetadata.FieldDisplayName);
                                        }
                                    }
                                }
                                else
                                {
                                    // A required field whose property is absent from the record
                                    // counts as missing, just as an empty one does.
                                    lstMData.Add(RequestMetadata.FieldDisplayName);
                                }
                            }
                        }


                    }

                    // De-duplicates the missing display names and joins them as "A, B and C". With
                    // an empty list, Take(-1) yields nothing and LastOrDefault gives null, so the
                    // result is "" and becomes "No item found." below.
                    string JIRequired = string.Join(", ", lstMData.Distinct().ToArray().Take(lstMData.Distinct().ToArray().Length - 1)) + ((lstMData.Distinct().ToArray().Length <= 1) ? "" : " and ") + lstMData.Distinct().ToArray().LastOrDefault();
                    if (!string.IsNullOrEmpty(JIRequired))
                    {
                        JIRequired = "Missing Required Metadata : " + JIRequired.Trim();
                    }
                    else
                    {
                        JIRequired = "No item found.";
                    }

                    if (ReqPendingAction.ContainsKey("JustInfoRequired"))
                    {
                        ReqPendingAction["JustInfoRequired"] = JIRequired;
                    }
                    else
                    {
                        ReqPendingAction.Add("JustInfoRequired", JIRequired);
                    }

                    // Distinct().ToArray() never returns null, so the entry is added exactly when
                    // at least one people field was recorded as missing.
                    if (lstMDataPeople.Distinct().ToArray() != null && lstMDataPeople.Distinct().ToArray().Count() > 0)
                    {
                        lstMDataPeople = lstMDataPeople.Distinct().ToArray().ToList();
                        List<string> ppl = new List<string>();
                        if (lstMDataPeople.Contains("RequestCollaborators"))
                        {
                            ppl.Add("Collaborator(s)");
                        }
                        if (lstMDataPeople.Contains("Requestor"))
                        {
                            ppl.Add("Requestor");
                        }
                        if (lstMDataPeople.Contains("Approvers"))
                        {
                            ppl.Add("Approver(s)");
                        }
                        // ApprovedBy can be recorded as missing, but it adds no label. When it is
                        // the only missing field, the joined text is empty and becomes "No item
                        // found.".
                        if (lstMDataPeople.Contains("ApprovedBy"))
                        {
                        }
                        if (lstMDataPeople.Contains("AssignedTo"))
                        {
                            ppl.Add("Assigned To");
                        }

                        // Labels are joined with ", " only, with no " and ", so the result reads
                        // like "Collaborator(s), Requestor".
                        string JIPeople = string.Join(", ", ppl.Distinct().ToArray());
                        if (!string.IsNullOrEmpty(JIPeople))
                        {
                        }
                        else
                        {
                            JIPeople = "No item found.";
                        }

                        if (ReqPendingAction.ContainsKey("JustInfoPeople"))
                        {
                            ReqPendingAction["JustInfoPeople"] = JIPeople;
                        }
                        else
                        {
                            ReqPendingAction.Add("JustInfoPeople", JIPeople);
                        }
                    }

                    IEnumerable<RequestActivity> requestActivity = null;
                    requestActivity = GetRequestActivity(tenantID, requestID);
                    string stInside = "";
                    if (requestActivity != null)
                    {
                        // Keeps tasks that are "In Progress" and have a due date strictly before
                        // today, comparing dates only. A task due today is not treated as delayed.
                        requestActivity = requestActivity.Where(RWT => (RWT.Status == "In Progress" && (RWT.DueDate.HasValue && RWT.DueDate.Value.Date < DateTime.Today.Date))).ToArray();
                        foreach (RequestActivity req in requestActivity)
                        {
                            if (req != null)
                            {
                                // The first delayed task opens the table row. Each later task adds
                                // another cell to that same row, and the row is closed below.
                                if (stInside == "")
                                {
                                    // The workflow title, participants and due date are
                                    // HTML-encoded before being placed in the markup.
                                    stInside = "<tr><td class='f_head'>Delayed WorkFlow Task:" + HttpUtility.HtmlEncode(req.WorkflowTitle) + " Assigned To: " + HttpUtility.HtmlEncode(req.Participants) + " (Due:" + HttpUtility.HtmlEncode(Convert.ToString(req.DueDate)) + ")</td>";
                                }
                                else
                                {
                                    stInside += "<td class='f_head'>Delayed WorkFlow Task:" + HttpUtility.HtmlEncode(req.WorkflowTitle) + " Assigned To: " + HttpUtility.HtmlEncode(req.Participants) + " (Due:" + HttpUtility.HtmlEncode(Convert.ToString(req.DueDate)) + ")</td>";
                                }
                            }
                        }
                        // Closes the row when at least one task was added. Otherwise it yields a
                        // single "No item found." row.
                        stInside = (stInside != "" ? stInside + "</tr>" : "<tr><td class='f_head'>No item found.</td></tr>");
                    }
                    // Also covers the case where GetRequestActivity returned null, so the activity
                    // entry always holds a table row.
                    stInside = (stInside != "" ? stInside : "<tr><td class='f_head'>No item found.</td></tr>");

                    if (ReqPendingAction.ContainsKey("JustInfoActivity"))
                    {
                        ReqPendingAction["JustInfoActivity"] = stInside;
                    }
                    else
                    {
                        ReqPendingAction.Add("JustInfoActivity", stInside);
                    }
                }
            }
            catch (Exception ex)
            {
                // Creates the shared error logger on first use if it has not been set yet.
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                // The request ID is passed as extra context to the log entry.
                objErrorLog.LogError(ex, "RequestManager : GetRequestPendingAction", tenantID, LogPriority.High.ToString(), ModuleType.Request.ToString(), LogType.Error.ToString(), new string[] { requestID });
            }

            return ReqPendingAction;
        }

        // to get the UpdateData
        public void UpdatedRequestData(string tenantID, IRequestEntity requestRecordNew, IRequestEntity requestRecordOld, string requestid)
        {
            // SiteUrl is read from the cloud service configuration first and from web.config app
            // settings second. If neither is set, it stays empty, and the details link below
            // becomes a relative path.
            String spurl = string.Empty;
            if (!string.IsNullOrEmpty(CloudConfigurationManager.GetSetting("SiteUrl")))
                spurl = CloudConfigurationManager.GetSetting("SiteUrl");
            else if (!string.IsNullOrEmpty(Convert.ToString(WebConfigurationManager.AppSettings.Get("SiteUrl"))))
                spurl = Convert.ToString(WebConfigurationManager.AppSettings.Get("SiteUrl"));

            // Set when at least one field change has been recorded. The notification is sent only
            // if it is true.
            bool Send = false;
            int i = 0;
            Cyvivik.eContracts365.TableEntities.UserActivityEntity name = new Cyvivik.eContracts365.TableEntities.UserActivityEntity();
            string message = "";
            string oldV = "";
            string newV = "";

            // to get the metadata
            List<RequestTypeMetadata> requestTypeMetadataList = null;
            // The metadata is chosen by the new record's RequestType, so the fields that are
            // compared are those of the type after the update.
            requestTypeMetadataList = GetRequestTypeMetadataByType(tenantID, requestRecordNew["RequestType"].StringValue).ToList();

            // Maps each field name to its display name. A duplicate FieldName would make
            // ToDictionary throw here, before the try block, so that exception reaches the caller.
            var dicMetaData = requestTypeMetadataList.ToDictionary(x => x.FieldName, y => y.FieldDisplayName);

            // Phone fields are reformatted to their third comma-separated part before being
            // written to the activity log.
            var dicPhone = requestTypeMetadataList.Where(f => f.FieldType == "Phone Number").ToDictionary(x => x.FieldName, y => y.FieldDisplayName);
            // "Number-P" and "Number-PD" fields are shown with a trailing " %" in the activity
            // log.
            var dicNumber = requestTypeMetadataList.Where(f => f.FieldType == "Number-P" || f.FieldType == "Number-PD").ToDictionary(x => x.FieldName, y => y.FieldDisplayName);
            // to Notify updated request data
            string[] IgnoreFields = dicMetaData.Keys.ToArray();
            // to compare the diff between 2 requests
            try
            {
                // Starts the HTML notification body with the encoded request title and modifier
                // name, then opens the table that gets one row per changed field.
                message = "<font size=\"2\" face=\"verdana\" color=\"#656565\">Request Updated:&nbsp;</font><b style=\"color: rgb(101, 101, 101); font-family: verdana; font-size: small;\">" + HttpUtility.HtmlEncode(requestRecordNew["RequestTitle"].StringValue) + "</b><span style=\"color: rgb(101, 101, 101); font-family: verdana; font-size: small;\"> has been updated by <b style=\"color: rgb(101, 101, 101); font-family: verdana; font-size: small;\">" + HttpUtility.HtmlEncode(requestRecordNew["ModifiedBy"].StringValue) + "</b></span><span style=\"color: rgb(101, 101, 101); font-family: verdana; font-size: small;\">.</span><br style=\"color: rgb(101, 101, 101); font-family: verdana; font-size: small;\"><br style=\"color: rgb(101, 101, 101); font-family: verdana; font-size: small;\"><table style=\"padding-top: 5px; padding-bottom: 5px; color: rgb(101, 101, 101);\" width=\"100%\" cellspacing=\"0\" cellpadding=\"5\"><tbody>";

                foreach (KeyValuePair<string, EntityProperty> kv in requestRecordNew)
                {
                    // Only properties present in both records whose key is a metadata field name
                    // are compared. Properties outside the type's metadata are never reported.
                    if (requestRecordOld.Keys.Contains(kv.Key) && IgnoreFields.Contains(kv.Key))
                    {
                        // The branch follows the old record's property type. Only string and
                        // DateTime fields are compared, and all other EDM types are skipped.
                        if (requestRecordOld[kv.Key].PropertyType == EdmType.String)
                        {
                            if (requestRecordOld[kv.Key].StringValue != requestRecordNew[kv.Key].StringValue)
                            {
                                // An empty stored value or "0" is shown as "[Not Available]". For
                                // example, an old value of "0" and a new value of "25" read as
                                // "[Not Available]" to "25".
                                oldV = Convert.ToString(requestRecordOld[kv.Key].StringValue) != "" ? ((Convert.ToString(requestRecordOld[kv.Key].StringValue)) == "0" ? "[Not Available]" : (Convert.ToString(requestRecordOld[kv.Key].StringValue))) : "[Not Available]";
                                newV = Convert.ToString(requestRecordNew[kv.Key].StringValue) != "" ? ((Convert.ToString(requestRecordNew[kv.Key].StringValue)) == "0" ? "[Not Available]" : (Convert.ToString(requestRecordNew[kv.Key].StringValue))) : "[Not Available]";

                                // The table row is built before the phone and percent reformatting
                                // below, so the notification shows the stored strings while the
                                // activity entry shows the reformatted ones.
                                message = message + "<tr><td><font size=\"2\" face=\"verdana\" color=\"#656565\"><span style=\"font-weight: 600;\">'" + HttpUtility.HtmlEncode(dicMetaData[kv.Key]) + "'</span> is updated from <span style=\"font-weight: 600;\">'" + HttpUtility.HtmlEncode(oldV) + "'</span> to <span style=\"font-weight: 600;\">'" + HttpUtility.HtmlEncode(newV) + "'</span>.</font></td></tr>";

                                if (dicPhone.ContainsKey(kv.Key))
                                {
                                    if (oldV != "[Not Available]")
                                    {
                                        // A stored phone value is split on commas and its third
                                        // part is taken with a "+" prefix. For example, "a,b,123"
                                        // becomes "+123", while a value with fewer than three
                                        // parts or an empty third part becomes "[Not Available]".
                                        if (oldV.Split(',').Length > 2)
                                        {
                                            if (oldV.Split(',')[2] != null && oldV.Split(',')[2] != "")
                                            {
                                                oldV = "+" + oldV.Split(',')[2];
                                            }
                                            else
                                                oldV = "[Not Available]";
                                        }
                                        else
                                        {
                                            oldV = "[Not Available]";
                                        }
                                    }

                                    if (newV != "[Not Available]")
                                    {
                                        if (newV.Split(',').Length > 2)
                                        {
                                            if (newV.Split(',')[2] != null && newV.Split(',')[2] != "")
                                            {
                                                newV = "+" + newV.Split(',')[2];
                                            }
                                            else
                                                newV = "[Not Available]";
                                        }
                                        else
                                        {
                                            newV = "[Not Available]";
                                        }
                                    }
                                }
                                else if (dicNumber.ContainsKey(kv.Key))
                                {
                                    // The percent suffix is added only to real values, so "[Not
                                    // Available]" stays unchanged.
                                    if (oldV != "[Not Available]")
                                    {
                                        oldV = oldV + " %";
                                    }

                                    if (newV != "[Not Available]")
                                    {
                                        newV = newV + " %";
                                    }
                                }


                                // Writes one user activity entry per changed field, attributed to
                                // the new record's ModifiedBy user.
                                name = new UserActivityEntity();
                                name.ActionType = "Update";
                                name.Activity = "Request Updated: " + dicMetaData[kv.Key] + " from '" + oldV + "' to '" + newV + "'.";
                                name.Object = "Request";
                                name.ObjectID = requestid;
                                name.ParentObject = "";
                                name.ParentObjectID = "";
                                name.UserID = requestRecordNew["ModifiedBy"].StringValue;
                                General.UserActivityManager objUAM = new General.UserActivityManager();
                                objUAM.CreateUserActivity(tenantID, name);
                                Send = true;
                            }
                        }
                        else if (requestRecordOld[kv.Key].PropertyType == EdmType.DateTime)
                        {
                            // Dates are compared by calendar date only, so a change that affects
                            // only the time of day is not reported.
                            if (requestRecordOld[kv.Key].DateTimeOffsetValue.Value.Date != requestRecordNew[kv.Key].DateTimeOffsetValue.Value.Date)
                            {
                                // ToShortDateString formats the date in the current culture, so
                                // the text in the message and the activity entry depends on the
                                // server's culture settings.
                                oldV = (Convert.ToString(requestRecordOld[kv.Key].DateTimeOffsetValue.Value.Date) != "") ? Convert.ToString(requestRecordOld[kv.Key].DateTimeOffsetValue.Value.Date.ToShortDateString()) : "[Not Available]";
                                newV = (Convert.ToString(requestRecordNew[kv.Key].DateTimeOffsetValue.Value.Date) != "") ? Convert.ToString(requestRecordNew[kv.Key].DateTimeOffsetValue.Value.Date.ToShortDateString()) : "[Not Available]";

                                message = message + "<tr><td><font size=\"2\" face=\"verdana\" color=\"#656565\"><span style=\"font-weight: 600;\">'" + HttpUtility.HtmlEncode(dicMetaData[kv.Key]) + "'</span> is updated from <span style=\"font-weight: 600;\">'" + HttpUtility.HtmlEncode(oldV) + "'</span> to <span style=\"font-weight: 600;\">'" + HttpUtility.HtmlEncode(newV) + "'</span>.</font></td></tr>";

                                name = new UserActivityEntity();
                                name.ActionType = "Update";
                                name.Activity = "Request Updated: " + dicMetaData[kv.Key] + " from '" + oldV + "' to '" + newV + "'.";
                                name.Object = "Request";
                                name.ObjectID = requestid;
                                name.ParentObject = "";
                                name.ParentObjectID = "";
                                name.UserID = requestRecordNew["ModifiedBy"].StringValue;
                                General.UserActivityManager objUAM = new General.UserActivityManager();
                                objUAM.CreateUserActivity(tenantID, name);
                                Send = true;
                            }
                        }
                    }
                    i++;
                }

                string host = string.Empty;
                // The account's HostURL is added to the details link as SPHostUrl. If no account
                // record is found, it is left empty.
                AccountsEntity hosturl = objUtilityManager.GetSingleEntityByAccountID<AccountsEntity>(tenantID, "Accounts");
                if (hosturl != null)
                    host = hosturl.HostURL;

                // The whole URL is attribute-encoded, so the '&' between parameters becomes
                // '&amp;' in the markup, which the browser decodes back.
                message += "</tbody></table><br style=\"color: rgb(101, 101, 101); font-family: verdana; font-size: small;\">" +
                 "<a target=\"\" title=\"View Request Details\" href=\"" + HttpUtility.HtmlAttributeEncode(spurl + "/Pipeline/RequestDetails?RequestID=" + requestid + "&SPHostUrl=" + host) + "\" style=\"font-family: verdana; font-size: small;\"><font color=\"#44A6D8\">View Request Details</font></a><br>";

                // One notification carries all changed fields. If an exception occurs earlier, no
                // notification is sent, but any activity entries already created remain.
                if (Send)
                    NotifyUpdatedRequestData(tenantID, requestid, requestRecordNew["ModifiedBy"].StringValue, "Metadata", message, "Requests");
            }
            catch (Exception ex)
            {
                // Creates the shared error logger on first use if it has not been set yet.
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                objErrorLog.LogError(ex, "RequestManager : UpdatedRequestData", tenantID, LogPriority.High.ToString(), ModuleType.Request.ToString(), LogType.Error.ToString(), new string[] { requestid });
            }
        }
    }
}
