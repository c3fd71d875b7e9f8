/*
 * Saves the order of fields and field groups for a contract type, and the order of contract
 * fields, for the account held in Session["AccountID"]. A contract type's field order is replaced
 * outright with posted metadata XML. A group move rereads the stored metadata XML, holds back the
 * rows of one group and writes them out again after the rows of another. Contract field order is
 * written field by field with a running position. A group's order is swapped with the group at the
 * neighbouring position. Each action checks the session account first, logs any exception together
 * with the posted form, and returns the exception message as JSON instead of throwing.
 */
using Cyvivik.eContracts365.SecurityManager;
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Mvc;

namespace Cyvivik.eContracts365.SPWeb.Controllers
{
    public partial class SettingsController : Controller
    {
        /// <summary>
        /// Replaces a contract type's metadata with the posted metadata and records an audit entry.
        /// The posted ContractTypeID picks the record to load, and the posted Metadata is stored
        /// whole, so the field order inside that XML becomes the saved order. Returns "Field Order
        /// Saved" on success. Returns the exception message if loading, storing or auditing fails,
        /// and "Account ID Not Available" when the session has no account.
        /// </summary>
        [HttpPost]
        [AntiForgeryToken]
        public ActionResult SaveContractTypeFieldOrder(FormCollection collection)
        {
            General.LookupValuesManager objLookupManager;
            // This logger is replaced with a fresh instance in the catch block before it is used.
            ErrorLogManager.eContracts365ErrorLog objeContracts365ErrorLog = new ErrorLogManager.eContracts365ErrorLog();
            // Without an account in session, nothing is read or written. The account ID keys every
            // lookup and write below, and the catch block calls ToString on it, which relies on
            // this check having passed.
            if (Session["AccountID"] != null)
            {
                try
                {
                    objLookupManager = new General.LookupValuesManager();
                    TableEntities.ContractTypesEntity objContractTypeDetails = new TableEntities.ContractTypesEntity();

                    // Loads the stored contract type for this account. Its other properties travel
                    // back unchanged in the merge below; only the metadata properties are changed
                    // here.
                    objContractTypeDetails = objLookupManager.GetContractTypeDetails(Convert.ToString(Session["AccountID"]), Convert.ToString(collection["ContractTypeID"]));
                    // The posted metadata arrives HTML-encoded, so it is decoded back to XML text
                    // before storing. A missing Metadata form field gives null here.
                    objContractTypeDetails.Metadata = HttpUtility.HtmlDecode(collection["Metadata"]);

                    StorageHandler.TableStorageHandler objTableStorageHandler = new StorageHandler.TableStorageHandler();
                    // The metadata is stored as UTF-8 bytes. A null value is turned into an empty
                    // string first, so it becomes an empty byte array instead of failing.
                    objContractTypeDetails.MetadataInBytes = System.Text.Encoding.UTF8.GetBytes(Convert.ToString(objContractTypeDetails.Metadata != null ? objContractTypeDetails.Metadata : ""));
                    // Clearing the string after copying it means the merged entity carries the
                    // metadata only in MetadataInBytes.
                    objContractTypeDetails.Metadata = "";

                    // Merges the updated entity into the ContractTypes table. If this throws, no
                    // audit entry is written, because the audit steps come after it.
                    objTableStorageHandler.Merge("ContractTypes", objContractTypeDetails, true);

                    //Creating Audit trail
                    TableEntities.UserActivityEntity objuserActivity = new TableEntities.UserActivityEntity();
                    // The audit entry names the action and the contract type. It points at the
                    // contract type's RowKey as the changed object, with Settings as the parent.
                    objuserActivity.ActionType = "Create";
                    objuserActivity.Activity = "Create Field Order " + objContractTypeDetails.ContractType;
                    objuserActivity.Object = " Contract Type Field Order";
                    objuserActivity.ObjectID = objContractTypeDetails.RowKey;
                    objuserActivity.ParentObject = "Settings";
                    objuserActivity.ParentObjectID = "";
                    // The session user name is unescaped twice: first with Uri.UnescapeDataString,
                    // then with HttpUtility.UrlDecode. A name stored percent-encoded is therefore
                    // logged in readable form.
                    objuserActivity.UserID = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));


                    General.UserActivityManager objUserActivityManager = new General.UserActivityManager();
                    // The entry is written under the session account. If this call fails, the
                    // exception is still caught, but the metadata merged above stays saved.
                    objUserActivityManager.CreateUserActivity(Convert.ToString(Session["AccountID"]), objuserActivity);

                }
                catch (Exception ex)
                {
                    // The posted form collection is joined into one string. It is passed to the
                    // error log along with the method name, the account and the Settings module,
                    // so the failing request can be traced.
                    String inputFields = String.Join(",", collection);
                    objeContracts365ErrorLog = new ErrorLogManager.eContracts365ErrorLog();
                    objeContracts365ErrorLog.LogError(ex, "SettingsController : SaveContractTypeFieldOrder", Session["AccountID"].ToString(), ErrorLogManager.LogPriority.Medium.ToString(), ErrorLogManager.ModuleType.Settings.ToString(), ErrorLogManager.LogType.WriteOnce.ToString(), new string[] { inputFields });
                    // The exception message itself becomes the response. The client receives a
                    // JSON string on success and on failure alike, and the two are told apart only
                    // by the text.
                    return Json(ex.Message, JsonRequestBehavior.AllowGet);
                }
                return Json("Field Order Saved");
            }
            else
            {
                // Reached when the session has no AccountID; no data is read or changed.
                return Json("Account ID Not Available");
            }
        }

        /// <summary>
        /// Moving Contract Type field group up or down
        /// </summary>
        /// <param name="collection">Passed parameters from the UI</param>
        [HttpPut]
        [AntiForgeryToken]
        public ActionResult SaveContractTypeFieldGroupOrder(FormCollection collection)
        {
            // Moves the metadata rows of the group posted as Group1 to just after the rows of
            // Group2 in the contract type's stored metadata XML, then saves the rebuilt XML
            // through UpdateContractTypeMetadata. Returns "Group Saved" on success, the exception
            // message on failure, and "Account ID Not Available" without a session account.
            Cyvivik.eContracts365.ErrorLogManager.eContracts365ErrorLog objeContracts365ErrorLog = new ErrorLogManager.eContracts365ErrorLog();
            if (Session["AccountID"] != null)
            {
                try
                {
                    General.LookupValuesManager objLookupManager;

                    objLookupManager = new General.LookupValuesManager();
                    TableEntities.ContractTypesEntity objContractTypeDetails = new TableEntities.ContractTypesEntity();

                    // The metadata is read from the loaded record's Metadata string. A null value
                    // throws on the Replace below and is reported through the catch block.
                    objContractTypeDetails = objLookupManager.GetContractTypeDetails(Convert.ToString(Session["AccountID"]), Convert.ToString(collection["ContractTypeID"]));

                    // The stored metadata is XML whose '&' are bare; escaping each one keeps every value in its stored
                    // form (e.g. "&lt;"), so that the values are written back below as they are stored.
                    StringReader objstrread = new StringReader(objContractTypeDetails.Metadata.Replace("&", "&amp;"));
                    DataSet dsData = new DataSet();
                    // ReadXml infers a table from the XML, so the repeated Metadata elements
                    // become the rows of Tables[0] and their child elements become columns. A
                    // child element that no row contains gives no column, and reading it by name
                    // below throws, ending the request in the catch block.
                    dsData.ReadXml(objstrread);
                    DataTable dtblCustomData = dsData.Tables[0];

                    // Group1 is the group whose rows are moved, and Group2 is the group they are
                    // moved past. Type is compared with "UP" and "DOWN" only when deciding whether
                    // to release the held rows.
                    string strGroup1 = Convert.ToString(collection["Group1"]);
                    string strGroup2 = Convert.ToString(collection["Group2"]);
                    string strType = Convert.ToString(collection["Type"]);
                    // strFields holds the Group1 rows taken out of the stream. strTypeField is the
                    // rebuilt document, to which every other row is appended in its original
                    // order.
                    string strField = "";
                    string strFields = "";
                    string strTypeField = "";
                    strTypeField = "<ContractTypeMetadata>";
                    // Example: rows in groups A, B, B, C, C, D, with Group1 = B and Group2 = C. A
                    // is written, both B rows are held, and the C rows are written because a
                    // Group2 row does not release the hold. D then releases the held rows, giving
                    // A, C, C, B, B, D.
                    foreach (DataRow drw in dtblCustomData.Rows)
                    {
                        strField = Convert.ToString(drw["FieldGroup"]);
                        // Rows whose FieldGroup differs from Group1, including rows with an empty
                        // group, are written out at once. Group1 rows go to the else branch and
                        // are held.
                        if (strField != strGroup1)
                        {
                            if (!string.IsNullOrEmpty(strFields))
                            {
                                // The UP and DOWN tests release the held rows under the same
                                // condition, so both directions place Group1 after the Group2 rows
                                // that follow it. With any other Type the hold is released only at
                                // the end, putting Group1's rows last. If Group2's rows come
                                // before Group1's, as in C, B, D, the next other-group row
                                // releases the hold and the order stays unchanged.
                                if (strType == "UP" && strField != strGroup2)
                                {
                                    strTypeField = strTypeField + strFields;
                                    strFields = "";
                                }

                                else if (strType == "DOWN" && strField != strGroup2)
                                {
                                    strTypeField = strTypeField + strFields;
                                    strFields = "";
                                }
                            }
                            // Empty Newform, Finalizingfrom and Closeoutform values are written
                            // back as "Show", so every row saved here has all three set. A DBNull
                            // cell converts to "" and gets the same default.
                            string strNewform = Convert.ToString(drw["Newform"]) != "" && Convert.ToString(drw["Newform"]) != null ? Convert.ToString(drw["Newform"]) : "Show";
                            string strFinalizingfrom = Convert.ToString(drw["Finalizingfrom"]) != "" && Convert.ToString(drw["Finalizingfrom"]) != null ? Convert.ToString(drw["Finalizingfrom"]) : "Show";
                            string strCloseoutform = Convert.ToString(drw["Closeoutform"]) != "" && Convert.ToString(drw["Closeoutform"]) != null ? Convert.ToString(drw["Closeoutform"]) : "Show";

                            // Values are concatenated without escaping, which keeps them in the
                            // escaped form they had in storage. Only the listed child elements are
                            // written, in this order with FeaturedMetadata before FinancialField,
                            // so any other element a stored Metadata row has is dropped from the
                            // saved XML.
                            strTypeField = strTypeField + "<Metadata>" +
                                                        "<FieldName>" + Convert.ToString(drw["FieldName"]) + "</FieldName>" +
                                                        "<FieldType>" + Convert.ToString(drw["FieldType"]) + "</FieldType>" +
                                                        "<ChoiceValues>" + Convert.ToString(drw["ChoiceValues"]) + "</ChoiceValues>" +
                                                        "<Description>" + Convert.ToString(drw["Description"]) + "</Description>" +
                                                        "<FieldGroup>" + strField + "</FieldGroup>" +
                                                        "<FieldHelp>" + Convert.ToString(drw["FieldHelp"]) + "</FieldHelp>" +
                                                        "<HelpText>" + Convert.ToString(drw["HelpText"]) + "</HelpText>" +
                                                        "<Newform>" + strNewform + "</Newform>" +
                                                        "<FieldDisplayName>" + Convert.ToString(drw["FieldDisplayName"]) + "</FieldDisplayName>" +
                                                        "<Finalizingfrom>" + strFinalizingfrom + "</Finalizingfrom>" +
                                                        "<Closeoutform>" + strCloseoutform + "</Closeoutform>" +
                                                        "<DefaultURL>" + Convert.ToString(drw["DefaultURL"]) + "</DefaultURL>" +
                                                        "<FeaturedMetadata>" + Convert.ToString(drw["FeaturedMetadata"]) + "</FeaturedMetadata>" +
                                                        "<FinancialField>" + Convert.ToString(drw["FinancialField"]) + "</FinancialField>" +
                                                        "<CustomFieldsGroupName>" + Convert.ToString(drw["CustomFieldsGroupName"]) + "</CustomFieldsGroupName>" +
                                                        "<Country>" + Convert.ToString(drw["Country"]) + "</Country>" +
                                                        "<CommentYes>" + Convert.ToString(drw["CommentYes"]) + "</CommentYes>" +
                                                        "<CommentNo>" + Convert.ToString(drw["CommentNo"]) + "</CommentNo>" +
                                                        "<CommentRequired>" + Convert.ToString(drw["CommentRequired"]) + "</CommentRequired>" +
                                                        "</Metadata>";
                        }
                        else
                        {
                            // Held Group1 rows get the same "Show" defaults and element layout as
                            // rows written at once, so a moved row reads the same as one left in
                            // place.
                            string strNewform = Convert.ToString(drw["Newform"]) != "" && Convert.ToString(drw["Newform"]) != null ? Convert.ToString(drw["Newform"]) : "Show";
                            string strFinalizingfrom = Convert.ToString(drw["Finalizingfrom"]) != "" && Convert.ToString(drw["Finalizingfrom"]) != null ? Convert.ToString(drw["Finalizingfrom"]) : "Show";
                            string strCloseoutform = Convert.ToString(drw["Closeoutform"]) != "" && Convert.ToString(drw["Closeoutform"]) != null ? Convert.ToString(drw["Closeoutform"]) : "Show";

                            strFields = strFields + "<Metadata>" +
                                                    "<FieldName>" + Convert.ToString(drw["FieldName"]) + "</FieldName>" +
                                                    "<FieldType>" + Convert.ToString(drw["FieldType"]) + "</FieldType>" +
                                                    "<ChoiceValues>" + Convert.ToString(drw["ChoiceValues"]) + "</ChoiceValues>" +
                                                    "<Description>" + Convert.ToString(drw["Description"]) + "</Description>" +
                                                    "<FieldGroup>" + strField + "</FieldGroup>" +
                                                    "<FieldHelp>" + Convert.ToString(drw["FieldHelp"]) + "</FieldHelp>" +
                                                    "<HelpText>" + Convert.ToString(drw["HelpText"]) + "</HelpText>" +
                                                    "<Newform>" + strNewform + "</Newform>" +
                                                    "<FieldDisplayName>" + Convert.ToString(drw["FieldDisplayName"]) + "</FieldDisplayName>" +
                                                    "<Finalizingfrom>" + strFinalizingfrom + "</Finalizingfrom>" +
                                                    "<Closeoutform>" + strCloseoutform + "</Closeoutform>" +
                                                    "<DefaultURL>" + Convert.ToString(drw["DefaultURL"]) + "</DefaultURL>" +
                                                    "<FeaturedMetadata>" + Convert.ToString(drw["FeaturedMetadata"]) + "</FeaturedMetadata>" +
                                                    "<FinancialField>" + Convert.ToString(drw["FinancialField"]) + "</FinancialField>" +
                                                    "<CustomFieldsGroupName>" + Convert.ToString(drw["CustomFieldsGroupName"]) + "</CustomFieldsGroupName>" +
                                                    "<Country>" + Convert.ToString(drw["Country"]) + "</Country>" +
                                                    "<CommentYes>" + Convert.ToString(drw["CommentYes"]) + "</CommentYes>" +
                                                    "<CommentNo>" + Convert.ToString(drw["CommentNo"]) + "</CommentNo>" +
                                                    "<CommentRequired>" + Convert.ToString(drw["CommentRequired"]) + "</CommentRequired>" +
                                                    "</Metadata>";
                        }
                    }
                    // Held rows not yet released, as when Group1 has no later row outside Group2,
                    // are appended before the closing tag so no row is lost.
                    if (!string.IsNullOrEmpty(strFields))
                    {
                        strTypeField = strTypeField + strFields;
                        strFields = "";
                    }
                    strTypeField = strTypeField + "</ContractTypeMetadata>";

                    // Saves the rebuilt XML for the posted contract type, passing the loaded
                    // record along with it.
                    objLookupManager.UpdateContractTypeMetadata(Convert.ToString(Session["AccountID"]), Convert.ToString(collection["ContractTypeID"]), strTypeField, objContractTypeDetails);

                }
                catch (Exception ex)
                {
                    // Logs the failure with the posted form, the same way as the other actions in
                    // this controller.
                    String inputFields = String.Join(",", collection);
                    objeContracts365ErrorLog = new ErrorLogManager.eContracts365ErrorLog();
                    objeContracts365ErrorLog.LogError(ex, "SettingsController : SaveContractTypeFieldGroupOrder", Session["AccountID"].ToString(), ErrorLogManager.LogPriority.Medium.ToString(), ErrorLogManager.ModuleType.Settings.ToString(), ErrorLogManager.LogType.WriteOnce.ToString(), new string[] { inputFields });
                    return Json(ex.Message, JsonRequestBehavior.AllowGet);
                }
                // Returned after the update whether or not any row moved, for example when Group1
                // matched no row.
                return Json("Group Saved");
            }
            else
            {
                return Json("Account ID Not Available");
            }
        }

        /// <summary>
        /// Moving Contract Type field group up or down
        /// </summary>
        /// <param name="aDtblFields">Datatable contains the Contract Type Fields</param>
        /// <param name="strGroup1">First group id to move</param>
        /// <param name="strGroup2">Second group id to move</param>
        /// <param name="strType">Moving Type( UP or Down)</param>
        /// <returns>Returns Revised Metadata</returns>
        private string GetContractTypeFieldInXml(DataTable aDtblFields, string strGroup1, string strGroup2, string strType)
        {
            // Rebuilds metadata XML from aDtblFields in a forward pass for "UP" or a backward pass
            // for "DOWN", holding back strGroup1 rows while the other rows are written. Any other
            // strType returns an empty string. Each row gets the same "Show" defaults as above,
            // with FinancialField written before FeaturedMetadata.
            string strGroup = "";
            string strFields = "";
            string strTypeMetadata = "";

            #region Moving Up
            // The forward pass: strGroup1 rows are held and released just before the next row of
            // another group, because strType is "UP" here. With rows A, B, B, C and strGroup1 = B,
            // the output is A, B, B, C, so each row keeps its position.
            if (strType == "UP")
            {
                strTypeMetadata = "<ContractTypeMetadata>";
                foreach (DataRow drw in aDtblFields.Rows)
                {
                    strGroup = Convert.ToString(drw["FieldGroup"]);

                    // Rows of any group other than strGroup1, including ungrouped rows, go
                    // straight into the output after any held rows.
                    if (strGroup != strGroup1)
                    {
                        if (!string.IsNullOrEmpty(strFields))
                        {
                            if (strType == "UP")
                            {
                                strTypeMetadata = strTypeMetadata + strFields;
                                strFields = "";
                            }

                            else if (strType == "DOWN" && strGroup != strGroup2)
                            {
                                strTypeMetadata = strTypeMetadata + strFields;
                                strFields = "";
                            }
                        }

                        string strNewform = Convert.ToString(drw["Newform"]) != "" && Convert.ToString(drw["Newform"]) != null ? Convert.ToString(drw["Newform"]) : "Show";
                        string strFinalizingfrom = Convert.ToString(drw["Finalizingfrom"]) != "" && Convert.ToString(drw["Finalizingfrom"]) != null ? Convert.ToString(drw["Finalizingfrom"]) : "Show";
                        string strCloseoutform = Convert.ToString(drw["Closeoutform"]) != "" && Convert.ToString(drw["Closeoutform"]) != null ? Convert.ToString(drw["Closeoutform"]) : "Show";

                        strTypeMetadata = strTypeMetadata + "<Metadata>" +
                                                    "<FieldName>" + Convert.ToString(drw["FieldName"]) + "</FieldName>" +
                                                    "<FieldType>" + Convert.ToString(drw["FieldType"]) + "</FieldType>" +
                                                    "<ChoiceValues>" + Convert.ToString(drw["ChoiceValues"]) + "</ChoiceValues>" +
                                                    "<Description>" + Convert.ToString(drw["Description"]) + "</Description>" +
                                                    "<FieldGroup>" + strGroup + "</FieldGroup>" +
                                                    "<FieldHelp>" + Convert.ToString(drw["FieldHelp"]) + "</FieldHelp>" +
                                                    "<HelpText>" + Convert.ToString(drw["HelpText"]) + "</HelpText>" +
                                                    "<Newform>" + strNewform + "</Newform>" +
                                                    "<FieldDisplayName>" + Convert.ToString(drw["FieldDisplayName"]) + "</FieldDisplayName>" +
                                                    "<Finalizingfrom>" + strFinalizingfrom + "</Finalizingfrom>" +
                                                    "<Closeoutform>" + strCloseoutform + "</Closeoutform>" +
                                                    "<DefaultURL>" + Convert.ToString(drw["DefaultURL"]) + "</DefaultURL>" +
                                                    "<FinancialField>" + Convert.ToString(drw["FinancialField"]) + "</FinancialField>" +
                                                    "<FeaturedMetadata>" + Convert.ToString(drw["FeaturedMetadata"]) + "</FeaturedMetadata>" +
                                                    "<CustomFieldsGroupName>" + Convert.ToString(drw["CustomFieldsGroupName"]) + "</CustomFieldsGroupName>" +
                                                    "<Country>" + Convert.ToString(drw["Country"]) + "</Country>" +
                                                    "<CommentYes>" + Convert.ToString(drw["CommentYes"]) + "</CommentYes>" +
                                                    "<CommentNo>" + Convert.ToString(drw["CommentNo"]) + "</CommentNo>" +
                                                    "<CommentRequired>" + Convert.ToString(drw["CommentRequired"]) + "</CommentRequired>" +
                                                    "</Metadata>";


                    }

                    else
                    {
                        string strNewform = Convert.ToString(drw["Newform"]) != "" && Convert.ToString(drw["Newform"]) != null ? Convert.ToString(drw["Newform"]) : "Show";
                        string strFinalizingfrom = Convert.ToString(drw["Finalizingfrom"]) != "" && Convert.ToString(drw["Finalizingfrom"]) != null ? Convert.ToString(drw["Finalizingfrom"]) : "Show";
                        string strCloseoutform = Convert.ToString(drw["Closeoutform"]) != "" && Convert.ToString(drw["Closeoutform"]) != null ? Convert.ToString(drw["Closeoutform"]) : "Show";

                        strFields = strFields + "<Metadata>" +
                                                        "<FieldName>" + Convert.ToString(drw["FieldName"]) + "</FieldName>" +
                                                        "<FieldType>" + Convert.ToString(drw["FieldType"]) + "</FieldType>" +
                                                        "<ChoiceValues>" + Convert.ToString(drw["ChoiceValues"]) + "</ChoiceValues>" +
                                                        "<Description>" + Convert.ToString(drw["Description"]) + "</Description>" +
                                                        "<FieldGroup>" + strGroup + "</FieldGroup>" +
                                                        "<FieldHelp>" + Convert.ToString(drw["FieldHelp"]) + "</FieldHelp>" +
                                                        "<HelpText>" + Convert.ToString(drw["HelpText"]) + "</HelpText>" +
                                                        "<Newform>" + strNewform + "</Newform>" +
                                                        "<FieldDisplayName>" + Convert.ToString(drw["FieldDisplayName"]) + "</FieldDisplayName>" +
                                                        "<Finalizingfrom>" + strFinalizingfrom + "</Finalizingfrom>" +
                                                        "<Closeoutform>" + strCloseoutform + "</Closeoutform>" +
                                                        "<DefaultURL>" + Convert.ToString(drw["DefaultURL"]) + "</DefaultURL>" +
                                                        "<FinancialField>" + Convert.ToString(drw["FinancialField"]) + "</FinancialField>" +
                                                        "<FeaturedMetadata>" + Convert.ToString(drw["FeaturedMetadata"]) + "</FeaturedMetadata>" +
                                                        "<CustomFieldsGroupName>" + Convert.ToString(drw["CustomFieldsGroupName"]) + "</CustomFieldsGroupName>" +
                                                        "<Country>" + Convert.ToString(drw["Country"]) + "</Country>" +
                                                        "<CommentYes>" + Convert.ToString(drw["CommentYes"]) + "</CommentYes>" +
                                                        "<CommentNo>" + Convert.ToString(drw["CommentNo"]) + "</CommentNo>" +
                                                        "<CommentRequired>" + Convert.ToString(drw["CommentRequired"]) + "</CommentRequired>" +
                                                        "</Metadata>";
                    }
                }

                // Held strGroup1 rows at the end of the table are appended before the closing tag.
                if (!string.IsNullOrEmpty(strFields))
                {
                    strTypeMetadata = strTypeMetadata + strFields;
                    strFields = "";
                }
                strTypeMetadata = strTypeMetadata + "</ContractTypeMetadata>";
            }
            #endregion

            #region Moving Down
            else if (strType == "DOWN")
            {
                // The backward pass builds the XML from its end. The closing tag comes first and
                // each row is prepended, so the final text still lists rows in table order.
                strTypeMetadata = "</ContractTypeMetadata>";
                // Example with rows A, B, B, C and strGroup1 = B: C is prepended, and the two B
                // rows collect in strFields in their own order. At A, the held B rows are
                // prepended before A itself is, giving A, B, B, C.
                for (int i = aDtblFields.Rows.Count - 1; i >= 0; i--)
                {
                    DataRow drw = aDtblFields.Rows[i];
                    strGroup = Convert.ToString(drw["FieldGroup"]);
                    if (strGroup != strGroup1)
                    {
                        if (!string.IsNullOrEmpty(strFields))
                        {
                            // Releasing the held rows before prepending the current row places
                            // them right after that row in the output.
                            strTypeMetadata = strFields + strTypeMetadata;
                            strFields = "";
                        }

                        string strNewform = Convert.ToString(drw["Newform"]) != "" && Convert.ToString(drw["Newform"]) != null ? Convert.ToString(drw["Newform"]) : "Show";
                        string strFinalizingfrom = Convert.ToString(drw["Finalizingfrom"]) != "" && Convert.ToString(drw["Finalizingfrom"]) != null ? Convert.ToString(drw["Finalizingfrom"]) : "Show";
                        string strCloseoutform = Convert.ToString(drw["Closeoutform"]) != "" && Convert.ToString(drw["Closeoutform"]) != null ? Convert.ToString(drw["Closeoutform"]) : "Show";

                        strTypeMetadata = "<Metadata>" +
                                                    "<FieldName>" + Convert.ToString(drw["FieldName"]) + "</FieldName>" +
                                                    "<FieldType>" + Convert.ToString(drw["FieldType"]) + "</FieldType>" +
                                                    "<ChoiceValues>" + Convert.ToString(drw["ChoiceValues"]) + "</ChoiceValues>" +
                                                    "<Description>" + Convert.ToString(drw["Description"]) + "</Description>" +
                                                    "<FieldGroup>" + strGroup + "</FieldGroup>" +
                                                    "<FieldHelp>" + Convert.ToString(drw["FieldHelp"]) + "</FieldHelp>" +
                                                    "<HelpText>" + Convert.ToString(drw["HelpText"]) + "</HelpText>" +
                                                    "<Newform>" + strNewform + "</Newform>" +
                                                    "<FieldDisplayName>" + Convert.ToString(drw["FieldDisplayName"]) + "</FieldDisplayName>" +
                                                    "<Finalizingfrom>" + strFinalizingfrom + "</Finalizingfrom>" +
                                                    "<Closeoutform>" + strCloseoutform + "</Closeoutform>" +
                                                    "<DefaultURL>" + Convert.ToString(drw["DefaultURL"]) + "</DefaultURL>" +
                                                    "<FinancialField>" + Convert.ToString(drw["FinancialField"]) + "</FinancialField>" +
                                                    "<FeaturedMetadata>" + Convert.ToString(drw["FeaturedMetadata"]) + "</FeaturedMetadata>" +
                                                    "<CustomFieldsGroupName>" + Convert.ToString(drw["CustomFieldsGroupName"]) + "</CustomFieldsGroupName>" +
                                                    "<Country>" + Convert.ToString(drw["Country"]) + "</Country>" +
                                                    "<CommentYes>" + Convert.ToString(drw["CommentYes"]) + "</CommentYes>" +
                                                    "<CommentNo>" + Convert.ToString(drw["CommentNo"]) + "</CommentNo>" +
                                                    "<CommentRequired>" + Convert.ToString(drw["CommentRequired"]) + "</CommentRequired>" +
                                                    "</Metadata>" + strTypeMetadata;
                    }
                    else
                    {
                        string strNewform = Convert.ToString(drw["Newform"]) != "" && Convert.ToString(drw["Newform"]) != null ? Convert.ToString(drw["Newform"]) : "Show";
                        string strFinalizingfrom = Convert.ToString(drw["Finalizingfrom"]) != "" && Convert.ToString(drw["Finalizingfrom"]) != null ? Convert.ToString(drw["Finalizingfrom"]) : "Show";
                        string strCloseoutform = Convert.ToString(drw["Closeoutform"]) != "" && Convert.ToString(drw["Closeoutform"]) != null ? Convert.ToString(drw["Closeoutform"]) : "Show";

                        // Each row is put in front of strFields, so the held rows keep the order
                        // they have in the table.
                        strFields = "<Metadata>" +
                                                        "<FieldName>" + Convert.ToString(drw["FieldName"]) + "</FieldName>" +
                                                        "<FieldType>" + Convert.ToString(drw["FieldType"]) + "</FieldType>" +
                                                        "<ChoiceValues>" + Convert.ToString(drw["ChoiceValues"]) + "</ChoiceValues>" +
                                                        "<Description>" + Convert.ToString(drw["Description"]) + "</Description>" +
                                                        "<FieldGroup>" + strGroup + "</FieldGroup>" +
                                                        "<FieldHelp>" + Convert.ToString(drw["FieldHelp"]) + "</FieldHelp>" +
                                                        "<HelpText>" + Convert.ToString(drw["HelpText"]) + "</HelpText>" +
                                                        "<Newform>" + strNewform + "</Newform>" +
                                                        "<FieldDisplayName>" + Convert.ToString(drw["FieldDisplayName"]) + "</FieldDisplayName>" +
                                                        "<Finalizingfrom>" + strFinalizingfrom + "</Finalizingfrom>" +
                                                        "<Closeoutform>" + strCloseoutform + "</Closeoutform>" +
                                                        "<DefaultURL>" + Convert.ToString(drw["DefaultURL"]) + "</DefaultURL>" +
                                                        "<FinancialField>" + Convert.ToString(drw["FinancialField"]) + "</FinancialField>" +
                                                        "<FeaturedMetadata>" + Convert.ToString(drw["FeaturedMetadata"]) + "</FeaturedMetadata>" +
                                                        "<CustomFieldsGroupName>" + Convert.ToString(drw["CustomFieldsGroupName"]) + "</CustomFieldsGroupName>" +
                                                        "<Country>" + Convert.ToString(drw["Country"]) + "</Country>" +
                                                        "<CommentYes>" + Convert.ToString(drw["CommentYes"]) + "</CommentYes>" +
                                                        "<CommentNo>" + Convert.ToString(drw["CommentNo"]) + "</CommentNo>" +
                                                        "<CommentRequired>" + Convert.ToString(drw["CommentRequired"]) + "</CommentRequired>" +
                                                        "</Metadata>" + strFields;
                    }
                }
                // Held rows left after the first table row has been handled belong at the very
                // start, so they are prepended before the opening tag.
                if (!string.IsNullOrEmpty(strFields))
                {
                    strTypeMetadata = strFields + strTypeMetadata;
                    strFields = "";
                }
                // The opening tag is added last, since the text was built from its end.
                strTypeMetadata = "<ContractTypeMetadata>" + strTypeMetadata;
            }
            #endregion

            return strTypeMetadata;
        }

        #region ContractFields
        [HttpPost]
        [AntiForgeryToken]
        public ActionResult SaveContractFieldOrder(FormCollection collection)
        {
            // Saves the field order posted for contract fields. Each row of the posted Metadata
            // XML updates the contract field named by its ContractFieldId, and a message is then
            // handed to AddMessage so custom metadata for contract types is refreshed. Returns
            // "Field Order Saved", the exception message, or "Account ID Not Available".
            Cyvivik.eContracts365.ErrorLogManager.eContracts365ErrorLog objeContracts365ErrorLog = new ErrorLogManager.eContracts365ErrorLog();
            if (Session["AccountID"] != null)
            {
                try
                {
                    General.LookupValuesManager objLookupManager = new General.LookupValuesManager();

                    // The posted XML is HTML-decoded, and every '&' is then escaped before
                    // parsing. Entity text that remains after decoding, such as "&lt;", therefore
                    // comes out of ReadXml unchanged and is stored in that form.
                    StringReader objstrread = new StringReader(HttpUtility.HtmlDecode(collection["Metadata"]).Replace("&", "&amp;"));
                    DataSet dsData = new DataSet();
                    dsData.ReadXml(objstrread);

                    DataTable dtblCustomData = dsData.Tables[0];

                    TableEntities.ContractFieldsEntity objContractFields = new TableEntities.ContractFieldsEntity();
                    // i counts every row from 1, including rows without a field group, so each
                    // number matches the row's position in the posted XML.
                    int i = 0;
                    foreach (DataRow drw in dtblCustomData.Rows)
                    {
                        i++;

                        // A new entity per row keeps values from carrying over between rows. Each
                        // property is taken from the row's column of the same name, and a missing
                        // column throws into the catch block.
                        objContractFields = new TableEntities.ContractFieldsEntity();
                        objContractFields.FieldType = Convert.ToString(drw["FieldType"]);
                        objContractFields.FieldDisplayName = Convert.ToString(drw["FieldDisplayName"]);
                        objContractFields.ChoiceValues = Convert.ToString(drw["ChoiceValues"]);
                        objContractFields.Description = Convert.ToString(drw["Description"]);
                        objContractFields.FieldHelp = Convert.ToString(drw["FieldHelp"]);
                        objContractFields.FeaturedMetadata = Convert.ToString(drw["FeaturedMetadata"]);
                        objContractFields.FinancialField = Convert.ToString(drw["FinancialField"]);
                        objContractFields.HelpText = Convert.ToString(drw["HelpText"]);
                        // Empty Newform, Finalizingfrom and Closeoutform values default to "Show",
                        // matching the defaults used when contract type metadata is rebuilt.
                        objContractFields.Newform = Convert.ToString(drw["Newform"]) != "" && Convert.ToString(drw["Newform"]) != null ? Convert.ToString(drw["Newform"]) : "Show";
                        objContractFields.FieldGroup = Convert.ToString(drw["FieldGroup"]);
                        objContractFields.Finalizingfrom = Convert.ToString(drw["Finalizingfrom"]) != "" && Convert.ToString(drw["Finalizingfrom"]) != null ? Convert.ToString(drw["Finalizingfrom"]) : "Show";
                        objContractFields.Closeoutform = Convert.ToString(drw["Closeoutform"]) != "" && Convert.ToString(drw["Closeoutform"]) != null ? Convert.ToString(drw["Closeoutform"]) : "Show";
                        objContractFields.DefaultURL = Convert.ToString(drw["DefaultURL"]) != "" ? Convert.ToString(drw["DefaultURL"]) : "";
                        objContractFields.CustomFieldsGroupName = Convert.ToString(drw["CustomFieldsGroupName"]);
                        // Rows without a field group get an empty Order, and grouped rows get
                        // their 1-based position. Example: rows X in group G, Y ungrouped and Z in
                        // group G get "1", "" and "3", so the numbers can have gaps but keep their
                        // relative order.
                        objContractFields.Order = (objContractFields.FieldGroup == null || objContractFields.FieldGroup == "") ? "" : i.ToString();
                        objContractFields.Country = Convert.ToString(drw["Country"]);
                        objContractFields.CommentYes = Convert.ToString(drw["CommentYes"]);
                        objContractFields.CommentNo = Convert.ToString(drw["CommentNo"]);
                        objContractFields.CommentRequired = Convert.ToString(drw["CommentRequired"]);
                        // Each field is updated as soon as its row is read. If a later row fails,
                        // the earlier rows stay updated and the message below is never sent.
                        objLookupManager.UpdateContractField(Convert.ToString(Session["AccountID"]), Convert.ToString(drw["ContractFieldId"]), objContractFields);

                    }

                    //Creating custom metadata update message
                    string strRequestXML = "";
                    // The message carries the session account as TenantID, inserted as plain text
                    // into the XML.
                    strRequestXML += "<Message>";
                    strRequestXML += "<TenantID>" + Convert.ToString(Session["AccountID"]) + "</TenantID>";
                    strRequestXML += "<Operation>UpdateCustomMetadata</Operation>";
                    strRequestXML += "<RelationalData>ContractType</RelationalData>";
                    strRequestXML += "</Message>";
                    General.General objGeneralProvider = new General.General();
                    // Sent once, after all rows are updated, with operation UpdateCustomMetadata
                    // for ContractType relational data.
                    objGeneralProvider.AddMessage(strRequestXML);

                }
                catch (Exception ex)
                {
                    String inputFields = String.Join(",", collection);
                    objeContracts365ErrorLog = new ErrorLogManager.eContracts365ErrorLog();
                    objeContracts365ErrorLog.LogError(ex, "SettingsController : SaveContractFieldOrder", Session["AccountID"].ToString(), ErrorLogManager.LogPriority.Medium.ToString(), ErrorLogManager.ModuleType.Settings.ToString(), ErrorLogManager.LogType.WriteOnce.ToString(), new string[] { inputFields });
                    return Json(ex.Message, JsonRequestBehavior.AllowGet);
                }
                // Returned only when every row was updated and the message was added.
                return Json("Field Order Saved");
            }
            else
            {
                return Json("Account ID Not Available");
            }
        }

        /// <summary>
        /// Moving Contract field group up or down
        /// </summary>
        /// <param name="collection">Passed parameters from the UI</param>
        [HttpPut]
        [AntiForgeryToken]
        public ActionResult SaveContractFieldGroupOrder(FormCollection collection)
        {
            // Swaps a field group's Order with the group one position above or below it in the
            // same contract type. The posted Order is taken as the group's current position; its
            // stored Order is never read. Returns "Group Order Saved" even when no swap happens.
            Cyvivik.eContracts365.ErrorLogManager.eContracts365ErrorLog objeContracts365ErrorLog = new ErrorLogManager.eContracts365ErrorLog();
            if (Session["AccountID"] != null)
            {
                try
                {
                    General.LookupValuesManager objLookupManager = new General.LookupValuesManager();
                    StorageHandler.TableStorageHandler objTableStorageHandler = new StorageHandler.TableStorageHandler();

                    string strGroupID = Convert.ToString(collection["GroupID"]);
                    string strContractTypeID = Convert.ToString(collection["ContractTypeID"]);
                    // A missing Order gives 0. Non-numeric text throws a FormatException, which
                    // the catch block reports.
                    int intOrder = Convert.ToInt32(collection["Order"]);
                    string strType = Convert.ToString(collection["Type"]);
                    // UP targets the next lower order number, and any Type other than "UP" targets
                    // the next higher one. Example: Order 3 with UP targets 2, and with any other
                    // Type targets 4.
                    if (strType == "UP") { intOrder = intOrder - 1; }
                    else { intOrder = intOrder + 1; }

                    TableEntities.ContractFieldGroupsEntity objContractFieldGroups1 = null;

                    // The group to move is looked up by its posted ID within the session account.
                    objContractFieldGroups1 = objLookupManager.GetContractFieldGroupDetails(Convert.ToString(Session["AccountID"]), strGroupID);

                    TableEntities.ContractFieldGroupsEntity objContractFieldGroups2 = null;
                    // The neighbour is found by the target order within the posted contract type,
                    // passed as a string.
                    objContractFieldGroups2 = objLookupManager.GetContractFieldGroupDetailsByOrder(Convert.ToString(Session["AccountID"]), intOrder.ToString(), strContractTypeID);


                    // When no group has the target order, as at the first or last position,
                    // nothing is written.
                    if (objContractFieldGroups2 != null)
                    {
                        // If the group ID matched nothing, objContractFieldGroups1 is null and
                        // this line throws into the catch block before anything is written.
                        objContractFieldGroups1.Order = intOrder.ToString();
                        objTableStorageHandler.Merge("ContractFieldGroups", objContractFieldGroups1, true);


                        // Steps back to the posted Order so the neighbour takes the moved group's
                        // old position. Moving 3 up writes 2 to the moved group and 3 to the
                        // neighbour.
                        if (strType == "UP") { intOrder = intOrder + 1; }
                        else { intOrder = intOrder - 1; }

                        objContractFieldGroups2.Order = intOrder.ToString();
                        // The two merges are separate writes. If this one fails, both groups hold
                        // the same Order value.
                        objTableStorageHandler.Merge("ContractFieldGroups", objContractFieldGroups2, true);
                    }


                }
                catch (Exception ex)
                {
                    String inputFields = String.Join(",", collection);
                    objeContracts365ErrorLog = new ErrorLogManager.eContracts365ErrorLog();
                    objeContracts365ErrorLog.LogError(ex, "SettingsController : SaveContractFieldGroupOrder", Session["AccountID"].ToString(), ErrorLogManager.LogPriority.Medium.ToString(), ErrorLogManager.ModuleType.Settings.ToString(), ErrorLogManager.LogType.WriteOnce.ToString(), new string[] { inputFields });
                    return Json(ex.Message, JsonRequestBehavior.AllowGet);
                }
                // Returned after either a completed swap or no change at all.
                return Json("Group Order Saved");
            }
            else
            {
                return Json("Account ID Not Available");
            }
        }
        #endregion        
    }
}
