/*
 * Serves five counterparty pages; each action passes through FeatureActionFilters and returns,
 * with no model, the view MVC finds by the action's name.
 */
using System;
using System.Web;
using System.Web.Mvc;

namespace Cyvivik.eContracts365.SPWeb.Controllers
{
    public class CounterpartyController : Controller
    {
        [FeatureActionFilters]
        public ActionResult Index()
        {
            return View();
        }

        [FeatureActionFilters]
        public ActionResult Contacts()
        {
            return View();
        }

        [FeatureActionFilters]
        public ActionResult BulkCounterpartyCreate()
        {
            return View();
        }

        [FeatureActionFilters]
        public ActionResult CounterpartyDetail()
        {
            return View();
        }

        /// <summary>
        /// Renaming an action changes which view View() looks for, so its view file must be renamed
        /// too.
        /// </summary>
        [FeatureActionFilters]
        public ActionResult CreateCounterparty()
        {
            return View();
        }
    }
}
