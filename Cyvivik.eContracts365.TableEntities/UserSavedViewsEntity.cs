/*
 * Stores a view a user saved as a table row: ViewFor, name, query, search keyword, sort, default
 * view name and audit columns. isAdvanceView is a string rather than a bool and starts empty.
 * Created and Modified are nullable, so they read null until set.
 */
using Microsoft.WindowsAzure.Storage.Table;
using System;

namespace Cyvivik.eContracts365.TableEntities
{
    public class UserSavedViewsEntity : TableEntity
    {
        public UserSavedViewsEntity()
        {
            ViewFor = "";
            ViewName = "";
            ViewQuery = "";
            SearchKeyword = "";
            SortBy = "";
            DefaultViewName = "";
            CreatedBy = "";
            ModifiedBy = "";
            isAdvanceView = "";
        }

        public string ViewFor { get; set; }
        public string ViewName { get; set; }
        public string ViewQuery { get; set; }
        public string SearchKeyword { get; set; }
        public string SortBy { get; set; }
        public string DefaultViewName { get; set; }
        public string CreatedBy { get; set; }
        public DateTime? Created { get; set; }
        public string ModifiedBy { get; set; }
        public DateTime? Modified { get; set; }
        public string isAdvanceView { get; set; }
    }
}
