using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.TableEntities;
using Microsoft.WindowsAzure.Storage.Table;

namespace Cyvivik.eContracts365.SPWeb
{
    /// <summary>
    /// Gates an action by the account's features: the rows of the Features table in the account's partition (the ones
    /// Settings/ManageFeatures lists and Settings/UpdateFeature switches), a feature being enabled while its Status is
    /// "ON". A feature gates the actions whose controller or action name holds the feature's name (spaces left out,
    /// any case), e.g. a "Counterparty" feature the counterparty pages; when a feature that gates the action is not
    /// enabled, the request goes to Error/SettingFeatureNotEnabled. The account is the session's (AccountID).
    /// </summary>
    public class FeatureActionFiltersAttribute : ActionFilterAttribute
    {
        public override void OnActionExecuting(ActionExecutingContext filterContext)
        {
            string accountID = filterContext.HttpContext.Session == null ? null : Convert.ToString(filterContext.HttpContext.Session["AccountID"]);
            if (string.IsNullOrEmpty(accountID))
            {
                return;
            }

            string names = (filterContext.ActionDescriptor.ControllerDescriptor.ControllerName + "/" + filterContext.ActionDescriptor.ActionName).ToLowerInvariant();
            bool disabled = GetFeatures(accountID).Any(feature =>
                !string.IsNullOrWhiteSpace(feature.FeatureName)
                && names.Contains(feature.FeatureName.Replace(" ", "").ToLowerInvariant())
                && feature.Status != "ON");
            if (disabled)
            {
                filterContext.Result = new RedirectToRouteResult(new System.Web.Routing.RouteValueDictionary
                {
                    { "controller", "Error" },
                    { "action", "SettingFeatureNotEnabled" }
                });
            }
        }

        /// <summary>The account's features, read as LookupValuesManager.GetAllFeatures reads them.</summary>
        private static IEnumerable<FeaturesEntity> GetFeatures(string accountID)
        {
            CloudTable table = new TableStorageHandler().GetTableReference("Features");
            table.CreateIfNotExists();
            TableQuery<FeaturesEntity> query = new TableQuery<FeaturesEntity>().Where(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID));
            return table.ExecuteQuery(query).ToList();
        }
    }
}
