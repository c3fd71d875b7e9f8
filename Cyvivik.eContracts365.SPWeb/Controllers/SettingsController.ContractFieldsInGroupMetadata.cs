/*
 * Renders the list of contract fields in one field group, for the contract type named in the query
 * string and the account stored in session. Fields are fetched, filtered to the requested group
 * and unescaped from "&amp;". The group's own record then sets the form checkbox state and the
 * group id in ViewBag. Errors while preparing ViewBag are logged and redirect to the error page.
 * Without an account in session the default view is returned.
 */
using Microsoft.WindowsAzure.Storage.Table;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Web;
using System.Web.Mvc;
using Cyvivik.eContracts365.AccountManager;
using Cyvivik.eContracts365.DocumentManager;
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.General;
using Cyvivik.eContracts365.ProjectManager;
using Cyvivik.eContracts365.ReportManager;
using Cyvivik.eContracts365.RequestManager;
using Cyvivik.eContracts365.TableEntities;
using Cyvivik.eContracts365.UtilityManager;
using Cyvivik.eContracts365.WorkflowManager;
using Cyvivik.eContracts365.ContractManager;
using Cyvivik.eContracts365.oAuthManager;
using Ionic.Zip;
using Microsoft.SharePoint.Client;
using Newtonsoft.Json;

namespace Cyvivik.eContracts365.SPWeb.Controllers
{
    public partial class SettingsController : Controller
    {
        #region ContractFields in Contract Fields Group
        /// <summary>
        /// The index and count values are passed to ViewBag unchanged.
        /// </summary>
        public ActionResult ContractsFieldsinGroupMetadata(string fieldGroup, string index, string count)
        {
            string groupName = fieldGroup;
            Cyvivik.eContracts365.General.LookupValuesManager lookupValuesObj = new Cyvivik.eContracts365.General.LookupValuesManager();
            if (Session["AccountID"] != null)
            {
                // The contract type id comes from the query string, not from the parameters. This
                // lookup sits outside the try block, so its exceptions are not logged here.
                IEnumerable<ContractFieldsEntity> contractFieldsManager = lookupValuesObj.GetIEnumContractTypeMetadata(Convert.ToString(Session["AccountID"]), Request.QueryString["contracttypeid"]);
                List<ContractFieldsEntity> collectionContractFields = new List<ContractFieldsEntity>();
                // The filter is deferred and runs during the foreach. The == comparison is ordinal
                // and case-sensitive, so "Terms" does not match "terms".
                var collectionContractFields2 = contractFieldsManager.Where(row => row.FieldGroup == groupName);
                foreach (ContractFieldsEntity contractFields in collectionContractFields2)
                {
                    // Repeats until no "&amp;" is left, so multiply escaped names such as
                    // "&amp;amp;" collapse to "&" one level per pass.
                    do
                    {
                        contractFields.FieldDisplayName = contractFields.FieldDisplayName.Replace("&amp;", "&");
                    } while (contractFields.FieldDisplayName.IndexOf("&amp;") > -1);
                    do
                    {
                        contractFields.FieldName = contractFields.FieldName.Replace("&amp;", "&");
                    } while (contractFields.FieldName.IndexOf("&amp;") > -1);
                    // Entities are changed in place before being added, so the model carries the
                    // unescaped names.
                    collectionContractFields.Add(contractFields);
                }
                try
                {
                    // Escapes the group name again for the view, the reverse of the field-name
                    // unescaping. For example, "Terms & Fees" becomes "Terms &amp; Fees". A null
                    // fieldGroup throws here and takes the logged error path.
                    ViewBag.GroupName = groupName.Replace("&","&amp;");
                    ViewBag.Index = index;
                    ViewBag.Count = count;
                    if (collectionContractFields != null)
                    {
                        ContractFieldGroupsEntity contractFieldGroupDetails = lookupValuesObj.GetContractFieldGroupDetailsByGroup(Convert.ToString(Session["AccountID"]), groupName, Request.QueryString["contracttypeid"]);
                        if (contractFieldGroupDetails != null)
                        {
                            // Only the exact string "on" gives "checked"; any other value, null
                            // included, leaves the box unchecked. If no group record is found,
                            // ShowInContractForm and GroupID stay unset.
                            if (contractFieldGroupDetails.ShowInContractForm == "on")
                            {
                                ViewBag.ShowInContractForm = "checked";
                            }
                            else
                            {
                                ViewBag.ShowInContractForm = "";
                            }
                            ViewBag.GroupID = contractFieldGroupDetails.RowKey;
                        }
                    }

                }
                catch (Exception ex)
                {
                    eContracts365ErrorLog objErrorLog = new eContracts365ErrorLog();
                    objErrorLog.LogError(ex, "SettingsController : ContractsFieldsinGroupMetadata", Session["AccountID"].ToString(), LogPriority.SettingsIssue.ToString(), ModuleType.ContractFields.ToString(), LogType.DatabaseException.ToString(), new string[] { groupName, index });
                    return RedirectToAction("Index", "Error/Index", new { message = "Error code: 1001, this is an error!" });
                }
                // The list may be empty when no field belongs to the group, and the partial still
                // renders.
                return PartialView("ContractFieldsByGroupMetadata_Partial", collectionContractFields);
            }
            else
            {
                // Without an account in session, the view is returned with no model and no ViewBag
                // values.
                return View();
            }
        }
        #endregion
    }
}
