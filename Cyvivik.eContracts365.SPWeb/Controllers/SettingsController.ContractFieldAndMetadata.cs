/*
 * Handles a settings-form POST that defines or edits a custom contract field, builds a
 * ContractFieldsEntity from the form values, and stores it through LookupValuesManager. An empty
 * FieldName means a new field: a name is derived, the field is added to the account's field list,
 * attached to the chosen contract type, optionally passed to other listed types, and that type's
 * XML Metadata entry is refreshed. A supplied FieldName means an edit: the field is passed to the
 * chosen type, its Metadata entry is rewritten, and it is pushed to other types on request. A
 * session AccountID must be present for any of this to run, and the reply is always JSON.
 */
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.General;
using Cyvivik.eContracts365.TableEntities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Cyvivik.eContracts365.SPWeb.Controllers
{
    [HandleError(View= "Error")]
    public partial class SettingsController : Controller
    {
        #region SaveContractFieldAndMetadata
        /// <summary>
        /// SaveContractFieldAndMetadata
        /// </summary>
        /// <param name="collection">form values</param>
        /// <returns>return</returns>
        [HttpPost]
        [AntiForgeryToken]
        public ActionResult SaveContractFieldAndMetadata(FormCollection collection)
        {
            // Created before the try so the catch block can log through it.
            eContracts365ErrorLog objeContracts365ErrorLog = new eContracts365ErrorLog();
            // Declared outside the session check because the final Json call returns it; when
            // Session has no AccountID it is returned with no property set from the form.
            ContractFieldsEntity saveMetadataEntity = new ContractFieldsEntity();
            // Without an AccountID in session every read, store and audit step is skipped and only
            // the empty entity is returned.
            if (Session["AccountID"] != null)
            {
                string accountID = Convert.ToString(Session["AccountID"]);

                       
                try
                {

                    LookupValuesManager _lookupValuesManager = new LookupValuesManager();
                    saveMetadataEntity.FieldDisplayName = collection["FieldDisplayName"];
                    // Derives the internal name from the display name when the form sends none.
                    // Each run of characters other than letters, digits and underscore becomes one
                    // space, then all spaces are removed: "Net Value (USD)" gives "Net Value USD "
                    // and then "NetValueUSD". A display name made only of symbols yields an empty
                    // name, which the check further down treats as nothing to store.
                    if (string.IsNullOrEmpty(collection["FieldName"]))
                    {
                        string fname = saveMetadataEntity.FieldDisplayName;
                        fname = Regex.Replace(fname, @"[^a-zA-Z0-9_]+", " ");
                        saveMetadataEntity.FieldName = fname.Replace(" ", string.Empty);
                        
                    }
                    else
                    {
                        saveMetadataEntity.FieldName = collection["FieldName"];
                    }

                    saveMetadataEntity.FieldType = collection["FieldType"];
                    saveMetadataEntity.DefaultField = collection["DefaultField"];
                    saveMetadataEntity.ChoiceValues = collection["ChoiceValues"];
                    saveMetadataEntity.FieldGroup = collection["FieldGroup"];
                    // Order is taken from the form only for fields outside the "Primary Fields"
                    // group; primary fields keep the entity's initial Order.
                    if (saveMetadataEntity.FieldGroup != "Primary Fields")
                    {
                        saveMetadataEntity.Order = collection["Order"];
                    }
                    saveMetadataEntity.Description = collection["Description"];
                    saveMetadataEntity.FeaturedMetadata = collection["FeaturedMetadata"];
                    saveMetadataEntity.FinancialField = collection["FinancialField"];
                    saveMetadataEntity.FieldHelp = collection["FieldHelp"];
                    saveMetadataEntity.Country = collection["Country"];
                    saveMetadataEntity.CommentYes = collection["CommentYes"];
                    saveMetadataEntity.CommentNo = collection["CommentNo"];
                    saveMetadataEntity.CommentRequired = collection["CommentRequired"];
                    saveMetadataEntity.HelpText = collection["HelpText"];
                    // The three form-visibility settings fall back to "Show" when the form omits
                    // them or sends an empty value; DefaultURL falls back to an empty string,
                    // while the other values stay null when absent.
                    saveMetadataEntity.Newform = (collection["Newform"] != null && collection["Newform"] != "") ? collection["Newform"] : "Show";
                    saveMetadataEntity.Finalizingfrom = (collection["Finalizingfrom"] != null && collection["Finalizingfrom"] != "") ? collection["Finalizingfrom"] : "Show";
                    saveMetadataEntity.Closeoutform = (collection["Closeoutform"] != null && collection["Closeoutform"] != "") ? collection["Closeoutform"] : "Show";
                    saveMetadataEntity.DefaultURL = collection["DefaultURL"] != null ? collection["DefaultURL"] : "";
                    saveMetadataEntity.CustomFieldsGroupName = collection["CustomFieldsGroupName"];

                    // Repeats the earlier empty-FieldName test to choose the branch: true adds a
                    // new field, false edits the named one.
                    if (string.IsNullOrEmpty(collection["FieldName"]))
                    {
                        // Nothing is stored for a new field whose derived name came out empty,
                        // though the audit entry at the end is still written.
                        if (saveMetadataEntity.FieldName != "" && saveMetadataEntity.FieldName != null)
                        {
                            // The group is blanked around AddContractField and restored right
                            // after, so that call receives an empty FieldGroup while
                            // AddFieldToContractType and every later call get the group the form
                            // sent.
                            string strFldGroup = saveMetadataEntity.FieldGroup;
                            saveMetadataEntity.FieldGroup = "";
                            // All remaining steps for a new field depend on AddContractField
                            // returning true.
                            if (_lookupValuesManager.AddContractField(accountID, saveMetadataEntity))
                            {
                                saveMetadataEntity.FieldGroup = strFldGroup;
                                _lookupValuesManager.AddFieldToContractType(accountID, collection["ContractTypeID"], saveMetadataEntity);

                                // Fetched after the attach call, so any change that call stored is
                                // part of the Metadata edited below.
                                ContractTypesEntity conEntity = _lookupValuesManager.GetContractTypeDetails(accountID, collection["ContractTypeID"]);

                                // ContractTypes is a semicolon-separated list of type names; the
                                // current type is dropped before the rest are updated. Example:
                                // "NDA;Lease;Sales" with current type "Lease" gives "NDA;Sales".
                                // The stored field's RowKey is looked up by name and passed along,
                                // or "" when the lookup returns null; an empty remainder skips the
                                // call.
                                if (collection["ContractTypes"] != null)
                                {
                                    ContractFieldsEntity cfEntity = _lookupValuesManager.GetContractFieldDetailsByName(accountID, saveMetadataEntity.FieldName);
                                    string strRowKey = cfEntity != null ? cfEntity.RowKey : "";
                                    string[] allTypes = collection["ContractTypes"].Split(';').Where(c => c != conEntity.ContractType).Select(c => c).ToArray();
                                    string sAllTypes = string.Join(";", allTypes);
                                    if (sAllTypes != "") _lookupValuesManager.UpdateContractTypeForNewFields(accountID, sAllTypes, saveMetadataEntity, strRowKey);
                                }

                                // Metadata is XML text with one Metadata element per field; the
                                // block below rewrites the elements whose FieldName child matches
                                // the saved field.
                                if (conEntity != null && conEntity.Metadata != "")
                                {
                                    // This collapses any depth of repeated escaping back to a bare
                                    // ampersand, then escapes every ampersand exactly once.
                                    // Example: "&amp;amp;" becomes "&amp;", then "&", then
                                    // "&amp;". The result parses whether the stored text was
                                    // unescaped or escaped several times.
                                    do
                                    {
                                        conEntity.Metadata = conEntity.Metadata.Replace("&amp;", "&");
                                    } while (conEntity.Metadata.Contains("&amp;"));

                                    conEntity.Metadata = conEntity.Metadata.Replace("&", "&amp;");

                                    XDocument xDocMetadata = new XDocument();
                                    xDocMetadata = XDocument.Parse(conEntity.Metadata);
                                    // Every Metadata element needs a FieldName child for this
                                    // comparison. The query is lazy, so the foreach and the Count
                                    // below each run it again over the same tree; the loop does
                                    // not change FieldName, so both see the same matches.
                                    var resultsTerm = from x in xDocMetadata.Descendants("Metadata") where x.Element("FieldName").Value == saveMetadataEntity.FieldName select x;
                                    foreach (var result in resultsTerm)
                                    {
                                        // These six child elements must already exist in a
                                        // matching entry, since they are set through Element
                                        // without a presence check.
                                        result.Element("FieldType").SetValue(saveMetadataEntity.FieldType);
                                        result.Element("ChoiceValues").SetValue(saveMetadataEntity.ChoiceValues);
                                        result.Element("Description").SetValue(saveMetadataEntity.Description);
                                        result.Element("FieldHelp").SetValue(saveMetadataEntity.FieldHelp);
                                        result.Element("HelpText").SetValue(saveMetadataEntity.HelpText);
                                        result.Element("FieldDisplayName").SetValue(saveMetadataEntity.FieldDisplayName);
                                        // The remaining settings may be absent from entries stored
                                        // before they existed, so each one is overwritten when
                                        // present and appended as a new child otherwise.
                                        if (result.Descendants("Newform").Any()) result.Element("Newform").SetValue(saveMetadataEntity.Newform); else result.Add(new XElement("Newform", saveMetadataEntity.Newform));
                                        if (result.Descendants("Finalizingfrom").Any()) result.Element("Finalizingfrom").SetValue(saveMetadataEntity.Finalizingfrom); else result.Add(new XElement("Finalizingfrom", saveMetadataEntity.Finalizingfrom));
                                        if (result.Descendants("Closeoutform").Any()) result.Element("Closeoutform").SetValue(saveMetadataEntity.Closeoutform); else result.Add(new XElement("Closeoutform", saveMetadataEntity.Closeoutform));
                                        if (result.Descendants("CustomFieldsGroupName").Any()) result.Element("CustomFieldsGroupName").SetValue(saveMetadataEntity.CustomFieldsGroupName); else result.Add(new XElement("CustomFieldsGroupName", saveMetadataEntity.CustomFieldsGroupName));
                                        if (result.Descendants("DefaultURL").Any()) result.Element("DefaultURL").SetValue(saveMetadataEntity.DefaultURL); else result.Add(new XElement("DefaultURL", saveMetadataEntity.DefaultURL));

                                        if (result.Descendants("FeaturedMetadata").Any()) result.Element("FeaturedMetadata").SetValue(saveMetadataEntity.FeaturedMetadata); else result.Add(new XElement("FeaturedMetadata", saveMetadataEntity.FeaturedMetadata));
                                        if (result.Descendants("FinancialField").Any()) result.Element("FinancialField").SetValue(saveMetadataEntity.FinancialField); else result.Add(new XElement("FinancialField", saveMetadataEntity.FinancialField));

                                        if (result.Descendants("Country").Any()) result.Element("Country").SetValue(saveMetadataEntity.Country); else result.Add(new XElement("Country", saveMetadataEntity.Country));
                                        if (result.Descendants("CommentYes").Any()) result.Element("CommentYes").SetValue(saveMetadataEntity.CommentYes); else result.Add(new XElement("CommentYes", saveMetadataEntity.CommentYes));
                                        if (result.Descendants("CommentNo").Any()) result.Element("CommentNo").SetValue(saveMetadataEntity.CommentNo); else result.Add(new XElement("CommentNo", saveMetadataEntity.CommentNo));
                                        if (result.Descendants("CommentRequired").Any()) result.Element("CommentRequired").SetValue(saveMetadataEntity.CommentRequired); else result.Add(new XElement("CommentRequired", saveMetadataEntity.CommentRequired));

                                    }
                                    // The contract type is written back only when at least one
                                    // entry matched; with no match the stored Metadata, including
                                    // its original ampersand escaping, is left as it was.
                                    if (resultsTerm.Count() > 0)
                                    {
                                        // Convert.ToString calls XDocument.ToString, which
                                        // serialises the tree with indentation and without an XML
                                        // declaration.
                                        conEntity.Metadata = Convert.ToString(xDocMetadata);
                                        _lookupValuesManager.UpdateContractType(accountID, conEntity.RowKey, conEntity);
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // Edit path: the entity keeps the form's FieldName and group and is passed
                        // to AddFieldToContractType for the chosen type before that type is read
                        // back.
                        _lookupValuesManager.AddFieldToContractType(accountID, collection["ContractTypeID"], saveMetadataEntity);

                        ContractTypesEntity conEntity = _lookupValuesManager.GetContractTypeDetails(accountID, collection["ContractTypeID"]);
                        if (conEntity != null)
                        {
                            if (conEntity.Metadata != "")
                            {
                                XDocument xDocMetadata = new XDocument();
                                // Uses the same ampersand normalisation as the new-field path so
                                // that XDocument.Parse accepts Metadata escaped any number of
                                // times.
                                do
                                {
                                    conEntity.Metadata = conEntity.Metadata.Replace("&amp;", "&");
                                } while (conEntity.Metadata.Contains("&amp;"));

                                conEntity.Metadata = conEntity.Metadata.Replace("&", "&amp;");

                                xDocMetadata = XDocument.Parse(conEntity.Metadata);
                                // Matches and rewrites entries exactly as the new-field path does,
                                // with the same required child elements.
                                var resultsTerm = from x in xDocMetadata.Descendants("Metadata") where x.Element("FieldName").Value == saveMetadataEntity.FieldName select x;
                                foreach (var result in resultsTerm)
                                {
                                    result.Element("FieldType").SetValue(saveMetadataEntity.FieldType);
                                    result.Element("ChoiceValues").SetValue(saveMetadataEntity.ChoiceValues);
                                    result.Element("Description").SetValue(saveMetadataEntity.Description);                                    
                                    result.Element("FieldHelp").SetValue(saveMetadataEntity.FieldHelp);
                                    result.Element("HelpText").SetValue(saveMetadataEntity.HelpText);
                                    result.Element("FieldDisplayName").SetValue(saveMetadataEntity.FieldDisplayName);
                                    if (result.Descendants("Newform").Any()) result.Element("Newform").SetValue(saveMetadataEntity.Newform); else result.Add(new XElement("Newform", saveMetadataEntity.Newform));
                                    if (result.Descendants("Finalizingfrom").Any()) result.Element("Finalizingfrom").SetValue(saveMetadataEntity.Finalizingfrom); else result.Add(new XElement("Finalizingfrom", saveMetadataEntity.Finalizingfrom));
                                    if (result.Descendants("Closeoutform").Any()) result.Element("Closeoutform").SetValue(saveMetadataEntity.Closeoutform); else result.Add(new XElement("Closeoutform", saveMetadataEntity.Closeoutform));
                                    if (result.Descendants("CustomFieldsGroupName").Any()) result.Element("CustomFieldsGroupName").SetValue(saveMetadataEntity.CustomFieldsGroupName); else result.Add(new XElement("CustomFieldsGroupName", saveMetadataEntity.CustomFieldsGroupName));
                                    if (result.Descendants("DefaultURL").Any()) result.Element("DefaultURL").SetValue(saveMetadataEntity.DefaultURL); else result.Add(new XElement("DefaultURL", saveMetadataEntity.DefaultURL));

                                    if (result.Descendants("FeaturedMetadata").Any()) result.Element("FeaturedMetadata").SetValue(saveMetadataEntity.FeaturedMetadata); else result.Add(new XElement("FeaturedMetadata", saveMetadataEntity.FeaturedMetadata));
                                    if (result.Descendants("FinancialField").Any()) result.Element("FinancialField").SetValue(saveMetadataEntity.FinancialField); else result.Add(new XElement("FinancialField", saveMetadataEntity.FinancialField));

                                    if (result.Descendants("Country").Any()) result.Element("Country").SetValue(saveMetadataEntity.Country); else result.Add(new XElement("Country", saveMetadataEntity.Country));
                                    if (result.Descendants("CommentYes").Any()) result.Element("CommentYes").SetValue(saveMetadataEntity.CommentYes); else result.Add(new XElement("CommentYes", saveMetadataEntity.CommentYes));
                                    if (result.Descendants("CommentNo").Any()) result.Element("CommentNo").SetValue(saveMetadataEntity.CommentNo); else result.Add(new XElement("CommentNo", saveMetadataEntity.CommentNo));
                                    if (result.Descendants("CommentRequired").Any()) result.Element("CommentRequired").SetValue(saveMetadataEntity.CommentRequired); else result.Add(new XElement("CommentRequired", saveMetadataEntity.CommentRequired));
                                }
                                // Only the edit path writes this "Update" audit entry, and only
                                // when an entry matched and the type was saved; its Activity text
                                // carries the whole rewritten Metadata.
                                if (resultsTerm.Count() > 0)
                                {
                                    conEntity.Metadata = Convert.ToString(xDocMetadata);
                                    _lookupValuesManager.UpdateContractType(accountID, conEntity.RowKey, conEntity);
                                    //Audit Log
                                    UserActivityEntity userActivity = new UserActivityEntity();
                                    userActivity.ActionType = "Update";
                                    userActivity.Activity = "Edit ContractType: " + conEntity.Metadata;
                                    userActivity.Object = "Contract Types";
                                    userActivity.ObjectID = saveMetadataEntity.RowKey;
                                    userActivity.ParentObject = "Settings";
                                    userActivity.ParentObjectID = "";
                                    // The session user name is percent-decoded twice, first by
                                    // Uri.UnescapeDataString and then by HttpUtility.UrlDecode,
                                    // which also turns plus signs into spaces. Example: "a%2540b"
                                    // becomes "a%40b" and then "a@b".
                                    userActivity.UserID = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                                    UserActivityManager userActivityManager = new UserActivityManager();
                                    userActivityManager.CreateUserActivity(Convert.ToString(Session["AccountID"]), userActivity);
                                }
                            }

                            // Update this field for all the contract types
                            if (collection["UpdateAllTypes"] != null && collection["UpdateAllTypes"] == "true")
                            {                               
                                // Finds every contract type that uses this field name, then drops
                                // the current type so it is not updated twice, since its Metadata
                                // was rewritten above.
                                IEnumerable<ContractTypesEntity> allTypes = _lookupValuesManager.GetContractTypesAllByFieldName(accountID, saveMetadataEntity.FieldName);
                                allTypes = allTypes.Where(c => c.ContractType != conEntity.ContractType).Select(c => c);
                                _lookupValuesManager.UpdateContractTypeForEditFields(accountID, saveMetadataEntity, allTypes);
                            }

                            // Same list handling as in the new-field path, except that an empty
                            // row key is passed instead of one looked up by name.
                            if (collection["ContractTypes"] != null)
                            {
                                string[] allTypes = collection["ContractTypes"].Split(';').Where(c => c != conEntity.ContractType).Select(c => c).ToArray();
                                string sAllTypes = string.Join(";", allTypes);
                                if (sAllTypes != "")
                                {
                                    _lookupValuesManager.UpdateContractTypeForNewFields(accountID, sAllTypes, saveMetadataEntity, "");
                                }
                            }
                        }
                    }
                    //Audit Log
                    UserActivityEntity userActivity1 = new UserActivityEntity();
                    // Written after either branch, so an edit also records a "Create Field" entry,
                    // and a new field records it even when AddContractField returned false or the
                    // derived name was empty.
                    userActivity1.ActionType = "Create";
                    userActivity1.Activity = "Create Field: " + saveMetadataEntity.FieldDisplayName;
                    userActivity1.Object = "Contract Types";
                    userActivity1.ObjectID = saveMetadataEntity.RowKey;
                    userActivity1.ParentObject = "Settings";
                    userActivity1.ParentObjectID = "";
                    // Same double decoding of the session user name as in the edit-path audit
                    // entry.
                    userActivity1.UserID = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                    UserActivityManager userActivityManager1 = new UserActivityManager();
                    userActivityManager1.CreateUserActivity(Convert.ToString(Session["AccountID"]), userActivity1);

                }
                catch (Exception ex)
                {
                    // The form collection is joined into one string and logged with the exception
                    // as a critical ContractTypes update error; the AccountID read here is
                    // non-null because the try block runs only inside the session check.
                    var identifiers = string.Join(",", new object[] { collection });

                    if (objeContracts365ErrorLog == null)
                    {
                        objeContracts365ErrorLog = new eContracts365ErrorLog();
                    }

                    objeContracts365ErrorLog.LogError(ex, "SettingsController : SaveContractFieldAndMetadata", Session["AccountID"].ToString(), LogPriority.Critical.ToString(), ModuleType.ContractTypes.ToString(), LogType.Update.ToString(), new string[] { identifiers });

                    // On failure the reply is the exception message serialised as a JSON string,
                    // while success returns the entity object, so a caller can tell them apart by
                    // the shape of the JSON; GET requests are refused by DenyGet.
                    return Json(ex.Message, JsonRequestBehavior.DenyGet);
                }


            }

            // Reached after a successful save and when no session account exists; the entity
            // carries the form values, including any derived FieldName, and Json with no behaviour
            // argument also refuses GET requests.
            return Json(saveMetadataEntity);
        }
        #endregion
    }
}
