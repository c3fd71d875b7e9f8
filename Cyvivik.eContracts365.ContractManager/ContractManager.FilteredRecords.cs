/*
 * Builds the contract list for one account, starting from the account's cached contracts and
 * narrowing them in a fixed order: business area, stage, custom column filters, keyword search, a
 * named view, permissions, then sorting. Custom filters arrive as one string, which is turned into
 * a Dynamic LINQ expression with positional parameters. IsContractColumn decides which column
 * names may appear in that expression or in the sort clause. The WaitingOnMe view also reads
 * workflow and workflow task entities through objUtilityManager to link the user's open tasks to
 * contracts. Any exception raised inside the try block is logged through objErrorLog and yields an
 * empty result.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Reflection;
using System.Text.RegularExpressions;

using LinqKit;
using System.Web;
using System.Linq.Dynamic.Core;

using Cyvivik.eContracts365.TableEntities;
using Cyvivik.eContracts365.UtilityManager;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.General;

namespace Cyvivik.eContracts365.ContractManager
{
	public partial class ContractManager
	{
        /// <summary>
        /// Every filter parameter is optional: a null or empty value skips its step. A viewname
        /// that matches none of the branches below applies no view filter. userName is lowered and
        /// compared against semicolon-separated name lists in the view filters. userID only drives
        /// the permission step near the end.
        /// </summary>
        public IEnumerable<ContractsEntity> GetFilteredRecords(string accountID, string businessAreaPath, string stage, string userID, string userName,
            string searchKeyword, string customQuery, string sortBy, string orderBy, string viewname)
        {
            // Any error caught below leaves an empty result for the caller.
            IEnumerable<ContractsEntity> res = null;
            try
            {
                // A new cache helper is created on each call, and the cached set for accountID is
                // the starting sequence that every later step narrows.
                CacheManager.ContractCache objContractCache = new CacheManager.ContractCache();
                //Fetch from cache
                res = objContractCache.GetContractCache(accountID);
                // Collects one parenthesised group per custom filter, joined with AND. It stays
                // empty when no filter produced a condition, and then the dynamic Where is
                // skipped.
                string customQueryFinal = "";

                //Filter by business area path
                if (!string.IsNullOrEmpty(businessAreaPath) && businessAreaPath != "All")
                {
                // A specific path keeps recycled contracts at this point. Most views below add
                // InRecycleBin != "Yes" again, and the "In Recycle Bin" view keeps only recycled
                // ones.
                res = res.Where(c => c.BusinessAreaPath == businessAreaPath);
                }
                else
                {
                    //if root level, exclude recyclebin contracts
                    res = res.Where(c => c.InRecycleBin != "Yes");
                }

                //Filter by stage
                if (!string.IsNullOrEmpty(stage))
                {
                    // Any stage value other than "pipeline" or "active" leaves the set unchanged.
                    if (stage == "pipeline")
                    {
                        // "Cancelled" is in both status lists, so the finalization fields decide
                        // the stage. A cancelled contract with empty FinalizedBy shows under
                        // pipeline. One with FinalizedBy filled shows only under active.
                        string[] statusArr = { "New", "Drafting", "Awaiting Review", "Reviewed", "Awaiting Approval", "Approved", "In Negotiation", "Negotiation Complete", "Cancelled" };
                        res = res.Where(c => statusArr.Contains(c.Status));
                        res = res.Where(c => string.IsNullOrEmpty(c.FinalizedBy));
                    }
                    else if (stage == "active")
                    {
                        string[] statusArr = { "Ready for Signature", "Awaiting Signatures", "Signed", "Active",
                                                "Up for Renewal", "About to Expire", "On Hold", "Replaced", "Expired", "Cancelled", "Archived" };
                        res = res.Where(c => statusArr.Contains(c.Status));
                        // Either finalization field is enough here, whereas pipeline looks only at
                        // FinalizedBy. A contract with empty FinalizedBy but a FinalizedDate can
                        // therefore match both stages.
                        res = res.Where(c => !string.IsNullOrEmpty(c.FinalizedBy) || c.FinalizedDate != null);
                    }
                }

                //Filter by custom filters
                string singleFilterString = string.Empty;
                // Holds the values bound to @0, @1 and so on in the dynamic expression. A value's
                // index in this list is its placeholder number, across all filters.
                List<object> customQueryValues = new List<object>();
                // customQuery has the form column:value1,value2;column:value, for example
                // "Status:Active,Signed;RenewalDate:30 days". Values inside one filter are joined
                // with OR, and separate filters are joined with AND.
                if (!string.IsNullOrEmpty(customQuery))
                {
                    string[] filters = customQuery.Split(';');
                    foreach (var filter in filters)
                    {
                        // First takes the text before the first colon and Last the text after the
                        // last colon. A segment with no colon therefore uses its whole text as
                        // both column and value. An empty segment from a trailing ';' yields only
                        // an empty value, which is skipped.
                        string columnName = filter.Split(':').First();
                        string[] valueList = filter.Split(':').Last().Split(',');
                        foreach (var fieldValue in valueList)
                        {
                            // Empty values, as from "Status:" or "A,,B", are skipped. A column
                            // that is neither a date column nor a ContractsEntity property is
                            // dropped without error.
                            if (!string.IsNullOrEmpty(fieldValue))
                            {
                                // ExpiryDate is matched against the EndDate property. Both date
                                // columns bypass IsContractColumn because their expression text is
                                // fixed here and built from keywords, not bound as parameters.
                                if (columnName == "RenewalDate" || columnName == "ExpiryDate")
                                {
                                    DateTime dt = new DateTime();
                                    // previousFilter keeps the OR chain from earlier values of
                                    // this same filter. For example, "RenewalDate:Overdue,30 days"
                                    // becomes the overdue condition OR the 30-day window.
                                    string previousFilter = singleFilterString;
                                    singleFilterString = string.Empty;
                                    if (fieldValue == ">90 days")
                                    {
                                        // ">90 days" keeps dates on or after the local time plus
                                        // 90 days. The date is cut to midnight by .Date inside the
                                        // expression.
                                        dt = DateTime.Now.AddDays(90);
                                        if (columnName == "RenewalDate")
                                            singleFilterString = string.Format("(RenewalDate >= Convert.ToDateTime(\"{0}\").Date)", dt.ToString());
                                        else if (columnName == "ExpiryDate")
                                            singleFilterString = string.Format("(EndDate >= Convert.ToDateTime(\"{0}\").Date)", dt.ToString());
                                    }
                                    else if (fieldValue == "Overdue")
                                    {
                                        // Overdue means the date is before today's date, because
                                        // .Date truncates the current local time to midnight.
                                        if (columnName == "RenewalDate")
                                            singleFilterString = string.Format("(RenewalDate < Convert.ToDateTime(\"{0}\").Date)", DateTime.Now.ToString());
                                        else if (columnName == "ExpiryDate")
                                            singleFilterString = string.Format("(EndDate < Convert.ToDateTime(\"{0}\").Date)", DateTime.Now.ToString());
                                    }
									else if (fieldValue == "Overdue / Expired")
                                    {
										// This keyword ignores which date column was named and
										// matches on Status alone.
										singleFilterString = "Status = \"Expired\"";                                        
                                    }
									else 
									{
										dt = System.DateTime.UtcNow.AddDays(Convert.ToDouble(Regex.Replace(fieldValue, "[^\\d]", "")));
										if (columnName == "RenewalDate")
										{
											string r1 = string.Format("(RenewalDate < Convert.ToDateTime(\"{0}\").Date)", dt.ToString());
											string r2 = string.Format("(RenewalDate >= Convert.ToDateTime(\"{0}\").Date)", DateTime.Now.ToString());
											// Both bounds are ANDed into one window, from today's
											// date up to but not including dt's date. With 30, a
											// RenewalDate 10 days ahead passes and one 30 days
											// ahead does not.
											singleFilterString = "(" + r1 + " AND " + r2 + ")";
										}
										else if (columnName == "ExpiryDate")
										{
											// Same window as the renewal case, applied to the
											// EndDate property.
											string e1 = string.Format("(EndDate < Convert.ToDateTime(\"{0}\").Date)", dt.ToString());
											string e2 = string.Format("(EndDate >= Convert.ToDateTime(\"{0}\").Date)", DateTime.Now.ToString());
											singleFilterString = "(" + e1  + " AND " + e2 + ")";
										}
									}
                                    // If no condition was built, the earlier chain is restored.
                                    // Otherwise the new condition is appended to that chain with
                                    // OR.
                                    if (string.IsNullOrEmpty(singleFilterString))
                                        singleFilterString = previousFilter;
                                    else if (!string.IsNullOrEmpty(previousFilter))
                                        singleFilterString = previousFilter + " OR " + singleFilterString;
                                }
								else if (IsContractColumn(columnName))
								{
							 // The placeholder number comes from the count before the add, so the
							 // first value binds to @0 and the next to @1. Only the column name
							 // enters the expression text; the value is passed separately and is
							 // not parsed as expression code. For example, "Status:Active,Signed"
							 // yields Status.Contains(@0) OR Status.Contains( @1) with values
							 // Active and Signed.
							 string valueParameter = "@" + customQueryValues.Count;
							 customQueryValues.Add(fieldValue);
							 if (string.IsNullOrEmpty(singleFilterString))
                                    	singleFilterString = columnName.Trim() + ".Contains(" + valueParameter + ")";
                                else
                                    singleFilterString = singleFilterString + " OR " + columnName.Trim() + ".Contains( " + valueParameter + ")";
								}
                            }
                        }

                        // Each non-empty group is wrapped in parentheses before joining, so its
                        // internal ORs do not mix with the AND between filters. With the example
                        // query the text becomes (Status...) AND (((RenewalDate...) AND
                        // (RenewalDate...))).
                        if (!string.IsNullOrEmpty(singleFilterString))
                        {
                            if (string.IsNullOrEmpty(customQueryFinal))
                                customQueryFinal = "(" + singleFilterString + ")";
                            else
                                customQueryFinal = customQueryFinal + " AND (" + singleFilterString + ")";
                        }

                        // Reset so that the next filter's OR chain starts empty. The date branch
                        // depends on this, since it copies the current chain into previousFilter.
                        singleFilterString = string.Empty;
                    }
                }

                //Final filtering of restults
                
                if (!string.IsNullOrEmpty(customQueryFinal))
                {
                    // The in-memory sequence is wrapped as IQueryable so the Dynamic LINQ Where
                    // can parse the string. The collected values are supplied in order for the @
                    // placeholders.
                    var queryCounterparty = res.AsQueryable();
                    res = queryCounterparty.Where(customQueryFinal, customQueryValues.ToArray());
                }

                //Global search
                if (!string.IsNullOrEmpty(searchKeyword))
                {
                    // Keeps a contract if the lowered keyword appears as a substring of any listed
                    // field after lowering, so the match ignores case. The OR stops at the first
                    // matching field, so fields after a match are not read.
                    res = res.Where(u => u.ContractTitle.ToLower().Contains(searchKeyword.ToLower())
                        || u.ContractNumber.ToLower().Contains(searchKeyword.ToLower())
                        || u.Description.ToLower().Contains(searchKeyword.ToLower())
                        || u.ContractType.ToLower().Contains(searchKeyword.ToLower())
                        || u.Counterparty.ToLower().Contains(searchKeyword.ToLower())
                        || u.ContractArea.ToLower().Contains(searchKeyword.ToLower())
                        || u.Status.ToLower().Contains(searchKeyword.ToLower())
                        || u.Tags.ToLower().Contains(searchKeyword.ToLower())
                        || u.TransactionType.ToLower().Contains(searchKeyword.ToLower())
                        || u.ContractClass.ToLower().Contains(searchKeyword.ToLower())
                        || u.CompanyProfile.ToLower().Contains(searchKeyword.ToLower())
                        || u.OriginatingParty.ToLower().Contains(searchKeyword.ToLower())
                        || u.RelatedContract.ToLower().Contains(searchKeyword.ToLower())
                        || u.ContractPricingType.ToLower().Contains(searchKeyword.ToLower())
                        || u.ApprovedBy.ToLower().Contains(searchKeyword.ToLower())
                        || u.BillingAmount.ToLower().Contains(searchKeyword.ToLower())
                        || u.BillingFrequency.ToLower().Contains(searchKeyword.ToLower())
                        || u.SignedBy.ToLower().Contains(searchKeyword.ToLower())
                        || u.ExternalSignees.ToLower().Contains(searchKeyword.ToLower())
                        || u.ExternalSignedBy.ToLower().Contains(searchKeyword.ToLower())
                        || u.CreatedBy.ToLower().Contains(searchKeyword.ToLower())
                        || u.PaymentType.ToLower().Contains(searchKeyword.ToLower())
                        || u.ReadOnlyPermissions.ToLower().Contains(searchKeyword.ToLower())
                        || u.ReadWritePermissions.ToLower().Contains(searchKeyword.ToLower())
                        || u.FullControlPermissions.ToLower().Contains(searchKeyword.ToLower()));
                }

                //Views
                if (viewname == "All")
                {
                    // With a specific path, the All view shows every non-recycled contract in that
                    // area with no user check. At root it keeps only contracts tied to userName.
                    if (!string.IsNullOrEmpty(businessAreaPath) && businessAreaPath != "All")
                    {
                        res = res.Where(c => c.BusinessAreaPath == businessAreaPath && c.InRecycleBin != "Yes");
                    }
                    else
                    {
                        // Each name list is lowered, "; " is collapsed to ";", split on ';', and
                        // each entry is trimmed, so "Ann Lee; Bob Roe" matches userName "bob roe".
                        // Because && binds before ||, a contract passes if it is not recycled and
                        // lists the user in a role field, or is a draft the user created, or names
                        // the user as Requestor. The root-level filter above has already removed
                        // recycled contracts.
                        res = res.Where(c => 
                            ((c.InRecycleBin != "Yes") &&
                                (c.ContractManagers.ToLower().Trim().Replace("; ",";").Split(';').Select(x => x.Trim()).Contains(userName.ToLower()) ||
                                    c.BusinessOwners.ToLower().Trim().Replace("; ",";").Split(';').Select(x => x.Trim()).Contains(userName.ToLower()) ||
                                        c.CreatedBy.ToLower().Trim().Replace("; ",";").Split(';').Select(x => x.Trim()).Contains(userName.ToLower()) ||
                                            c.Approvers.ToLower().Trim().Replace("; ",";").Split(';').Select(x => x.Trim()).Contains(userName.ToLower()) ||
                                                c.Reviewers.ToLower().Trim().Replace("; ",";").Split(';').Select(x => x.Trim()).Contains(userName.ToLower()) ||
                                                    c.ContractRoleUsers.ToLower().Trim().Replace("; ",";").Split(';').Contains(userName.ToLower()) ||
                                                        c.RenewalConfirmParticipants.ToLower().Trim().Replace("; ",";").Split(';').Select(x => x.Trim()).Contains(userName.ToLower()) ||
                                                            c.Signees.ToLower().Trim().Replace("; ",";").Split(';').Select(x => x.Trim()).Contains(userName.ToLower())))
                                                            || ((c.IsDraft == "Yes") && c.CreatedBy.ToLower().Trim().Replace("; ",";").Split(';').Select(x => x.Trim()).Contains(userName.ToLower()))
                                                                || c.Requestor.ToLower().Trim().Replace("; ",";").Split(';').Select(x => x.Trim()).Contains(userName.ToLower()));
                    }
                }
                else if (viewname == "Draft")
                {
                    // Drafts are shown only to the user found in CreatedBy. Any business area
                    // filter applied earlier still holds.
                    res = res.Where(c => c.InRecycleBin != "Yes" && c.IsDraft == "Yes"
                        && c.CreatedBy.ToLower().Trim().Replace("; ",";").Split(';').Select(x => x.Trim()).Contains(userName.ToLower())); 
                }
                else if (viewname == "WaitingOnMe")
                {
                    // Under a specific path the user check is skipped here. The task-based cut
                    // further down still limits the set to contracts with tasks assigned to the
                    // user.
                    if (!string.IsNullOrEmpty(businessAreaPath) && businessAreaPath != "All")
                    {
                        res = res.Where(c => c.BusinessAreaPath == businessAreaPath && c.InRecycleBin != "Yes"
                        && (c.IsDraft == "No" || c.IsDraft == ""));
                    }
                    else
                    {
                        // This is the same role and Requestor check as the All view at root,
                        // except that drafts are excluded and RenewalConfirmParticipants is not
                        // consulted.
                        res = res.Where(c => ((c.InRecycleBin != "Yes") && (c.IsDraft != "Yes")
                                                && (c.ContractManagers.ToLower().Trim().Replace("; ",";").Split(';').Select(x => x.Trim()).Contains(userName.ToLower()) ||
                                                    c.BusinessOwners.ToLower().Trim().Replace("; ",";").Split(';').Select(x => x.Trim()).Contains(userName.ToLower()) ||
                                                        c.CreatedBy.ToLower().Trim().Replace("; ",";").Split(';').Select(x => x.Trim()).Contains(userName.ToLower()) ||
                                                            c.Approvers.ToLower().Trim().Replace("; ",";").Split(';').Select(x => x.Trim()).Contains(userName.ToLower()) ||
                                                                c.Reviewers.ToLower().Trim().Replace("; ",";").Split(';').Select(x => x.Trim()).Contains(userName.ToLower()) ||
                                                                    c.ContractRoleUsers.ToLower().Trim().Replace("; ",";").Split(';').Contains(userName.ToLower()) ||
                                                                        c.Signees.ToLower().Trim().Replace("; ",";").Split(';').Select(x => x.Trim()).Contains(userName.ToLower())))
                                                        || c.Requestor.ToLower().Trim().Replace("; ",";").Split(';').Select(x => x.Trim()).Contains(userName.ToLower()));
                    }

                    //Apply Contract Tasks view filter
                    IEnumerable<WorkflowTaskEntity> workflowTasks = null;
                    // Only workflow tasks whose status is "In Progress" are loaded, and the
                    // WorkflowID values of those assigned to the user are kept.
                    workflowTasks = objUtilityManager.GetEntities<WorkflowTaskEntity>(accountID, "WorkflowTasks", "Status", "In Progress");

                    string[] arrWorkflowTasksInProgress = null;
                    if (workflowTasks != null)
                    {
                        // AssignTo is read as a semicolon-separated name list and matched the same
                        // way as the role fields, keeping each matching task's WorkflowID.
                        arrWorkflowTasksInProgress = workflowTasks.Where(a => a.AssignTo.ToLower().Trim().Replace("; ",";").Split(';').Select(x => x.Trim()).Contains(userName.ToLower()))
                                                        .Select(b => (b.WorkflowID)).ToArray();
                    }

                    IEnumerable<WorkflowEntity> workflows = null;
                    // A contract is kept only if it is the ObjectID of an in-progress workflow on
                    // "Contracts" that has at least one in-progress task assigned to the user.
                    workflows = objUtilityManager.GetEntities<WorkflowEntity>(accountID, "Workflows", "Status", "In Progress"); //filter by Status eq 'In Progress'
                    // Only workflows whose Object is "Contracts" are kept, so workflows on other
                    // kinds of records cannot supply an ObjectID below.
                    workflows = workflows.Where(w => w.Object == "Contracts");
                    workflows = workflows.Where(i => arrWorkflowTasksInProgress.Contains(i.RowKey));

                    // A task's WorkflowID matches a workflow's RowKey, and that workflow's
                    // ObjectID matches a contract's RowKey. This chains the user's tasks to
                    // contract keys.
                    string[] arrContractsWaitingOnMe = (workflows.Where(i => arrWorkflowTasksInProgress.Contains(i.RowKey))
                                                        .Select(b => (b.ObjectID))).ToArray();

                    // The final cut is by RowKey membership, so a contract needs an in-progress
                    // task for the user on top of the earlier checks.
                    res = res.Where(i => arrContractsWaitingOnMe.Contains(i.RowKey));
                }
                else if (viewname == "OwnedByMe")
                {
                    // Only ContractManagers is checked, split on ';' with each entry trimmed, so
                    // "Ann; Bob" matches userName "bob".
                    res = res.Where(
                        c => (c.InRecycleBin != "Yes") && (c.IsDraft != "Yes")
                        && c.ContractManagers.ToLower().Split(';').Select(x => x.Trim()).Contains(userName.ToLower()));
                }
                else if (viewname == "CreatedByMe")
                {
                    // Only CreatedBy is checked, split and trimmed the same way as in the
                    // OwnedByMe view.
                    res = res.Where(
                        c => (c.InRecycleBin != "Yes") && (c.IsDraft != "Yes")
                         && c.CreatedBy.ToLower().Split(';').Select(x => x.Trim()).Contains(userName.ToLower()));
                }
                else if (viewname == "SharedContracts")
                {
                    // && binds tighter than ||, so a contract passes when it is public, or when
                    // CustomPermission is "Yes" and the user appears in one of the three
                    // permission lists. Drafts and recycled contracts are excluded in both cases.
                    res = res.Where(
                        c => (c.InRecycleBin != "Yes") && (c.IsDraft != "Yes") && ((c.IsPublic == "Yes") ||
                            (c.CustomPermission == "Yes") && (c.FullControlPermissions.ToLower().Trim().Replace("; ", ";").Split(';')
                                .Select(x => x.Trim()).Contains(userName.ToLower())
                            || c.ReadWritePermissions.ToLower().Trim().Replace("; ", ";").Split(';').Select(x => x.Trim()).Contains(userName.ToLower())
                            || c.ReadOnlyPermissions.ToLower().Trim().Replace("; ", ";").Split(';').Select(x => x.Trim()).Contains(userName.ToLower())))
                        );
                }
                else if (viewname == "Signed")
                {
                    // The status cut comes first and the area or user rule second. Both are ANDed,
                    // so swapping their order would not change the result.
                    string[] statusArr = { "Ready for Signature", "Awaiting Signatures", "Signed" };
                    res = res.Where(c => c.InRecycleBin != "Yes" && statusArr.Contains(c.Status));

                    if (!string.IsNullOrEmpty(businessAreaPath) && businessAreaPath != "All")
                    {
                        res = res.Where(c => c.BusinessAreaPath == businessAreaPath && c.InRecycleBin != "Yes"
                        && (c.IsDraft == "No" || c.IsDraft == ""));
                    }
                    else
                    {
                        res = res.Where(c => ((c.InRecycleBin != "Yes") && (c.IsDraft != "Yes")
                                                && (c.ContractManagers.ToLower().Trim().Replace("; ",";").Split(';').Select(x => x.Trim()).Contains(userName.ToLower()) ||
                                                    c.BusinessOwners.ToLower().Trim().Replace("; ",";").Split(';').Select(x => x.Trim()).Contains(userName.ToLower()) ||
                                                        c.CreatedBy.ToLower().Trim().Replace("; ",";").Split(';').Select(x => x.Trim()).Contains(userName.ToLower()) ||
                                                            c.Approvers.ToLower().Trim().Replace("; ",";").Split(';').Select(x => x.Trim()).Contains(userName.ToLower()) ||
                                                                c.Reviewers.ToLower().Trim().Replace("; ",";").Split(';').Select(x => x.Trim()).Contains(userName.ToLower()) ||
                                                                    c.ContractRoleUsers.ToLower().Trim().Replace("; ",";").Split(';').Contains(userName.ToLower()) ||
                                                                        c.Signees.ToLower().Trim().Replace("; ",";").Split(';').Select(x => x.Trim()).Contains(userName.ToLower())))
                                                        || c.Requestor.ToLower().Trim().Replace("; ",";").Split(';').Select(x => x.Trim()).Contains(userName.ToLower()));
                    }
                }
                else if (viewname == "Active")
                {
                    // Status must be Active, Up for Renewal or About to Expire. The same area or
                    // user rule as the Signed view follows.
                    string[] statusArr = { "Active", "Up for Renewal", "About to Expire" };
                    res = res.Where(c => c.InRecycleBin != "Yes" && statusArr.Contains(c.Status));

                    if (!string.IsNullOrEmpty(businessAreaPath) && businessAreaPath != "All")
                    {
                        res = res.Where(c => c.BusinessAreaPath == businessAreaPath && c.InRecycleBin != "Yes"
                        && (c.IsDraft == "No" || c.IsDraft == ""));
                    }
                    else
                    {
                        res = res.Where(c => ((c.InRecycleBin != "Yes") && (c.IsDraft != "Yes")
                                                && (c.ContractManagers.ToLower().Trim().Replace("; ",";").Split(';').Select(x => x.Trim()).Contains(userName.ToLower()) ||
                                                    c.BusinessOwners.ToLower().Trim().Replace("; ",";").Split(';').Select(x => x.Trim()).Contains(userName.ToLower()) ||
                                                        c.CreatedBy.ToLower().Trim().Replace("; ",";").Split(';').Select(x => x.Trim()).Contains(userName.ToLower()) ||
                                                            c.Approvers.ToLower().Trim().Replace("; ",";").Split(';').Select(x => x.Trim()).Contains(userName.ToLower()) ||
                                                                c.Reviewers.ToLower().Trim().Replace("; ",";").Split(';').Select(x => x.Trim()).Contains(userName.ToLower()) ||
                                                                    c.ContractRoleUsers.ToLower().Trim().Replace("; ",";").Split(';').Contains(userName.ToLower()) ||
                                                                        c.Signees.ToLower().Trim().Replace("; ",";").Split(';').Select(x => x.Trim()).Contains(userName.ToLower())))
                                                        || c.Requestor.ToLower().Trim().Replace("; ",";").Split(';').Select(x => x.Trim()).Contains(userName.ToLower()));
                    }
                }
                else if (viewname == "Upcoming Renewals")
                {
                    // Renewable must be exactly "Yes" and the status Up for Renewal. The usual
                    // area or user rule follows.
                    res = res.Where(c => c.InRecycleBin != "Yes" && c.Renewable == "Yes" && c.Status == "Up for Renewal");
                    if (!string.IsNullOrEmpty(businessAreaPath) && businessAreaPath != "All")
                    {
                        res = res.Where(c => c.BusinessAreaPath == businessAreaPath && c.InRecycleBin != "Yes"
                        && (c.IsDraft == "No" || c.IsDraft == ""));
                    }
                    else
                    {
                        res = res.Where(c => ((c.InRecycleBin != "Yes") && (c.IsDraft != "Yes")
                                                && (c.ContractManagers.ToLower().Trim().Replace("; ",";").Split(';').Select(x => x.Trim()).Contains(userName.ToLower()) ||
                                                    c.BusinessOwners.ToLower().Trim().Replace("; ",";").Split(';').Select(x => x.Trim()).Contains(userName.ToLower()) ||
                                                        c.CreatedBy.ToLower().Trim().Replace("; ",";").Split(';').Select(x => x.Trim()).Contains(userName.ToLower()) ||
                                                            c.Approvers.ToLower().Trim().Replace("; ",";").Split(';').Select(x => x.Trim()).Contains(userName.ToLower()) ||
                                                                c.Reviewers.ToLower().Trim().Replace("; ",";").Split(';').Select(x => x.Trim()).Contains(userName.ToLower()) ||
                                                                    c.ContractRoleUsers.ToLower().Trim().Replace("; ",";").Split(';').Contains(userName.ToLower()) ||
                                                                        c.Signees.ToLower().Trim().Replace("; ",";").Split(';').Select(x => x.Trim()).Contains(userName.ToLower())))
                                                        || c.Requestor.ToLower().Trim().Replace("; ",";").Split(';').Select(x => x.Trim()).Contains(userName.ToLower()));
                    }
                }
                else if (viewname == "Upcoming Expirations")
                {
                    // This is the counterpart of Upcoming Renewals: Renewable must be "No" or
                    // empty and the status About to Expire. A null Renewable equals neither, so it
                    // is left out.
                    res = res.Where(c => c.InRecycleBin != "Yes" && (c.Renewable == "No" || c.Renewable == "") && c.Status == "About to Expire");
                    if (!string.IsNullOrEmpty(businessAreaPath) && businessAreaPath != "All")
                    {
                        res = res.Where(c => c.BusinessAreaPath == businessAreaPath && c.InRecycleBin != "Yes"
                        && (c.IsDraft == "No" || c.IsDraft == ""));
                    }
                    else
                    {
                        res = res.Where(c => ((c.InRecycleBin != "Yes") && (c.IsDraft != "Yes")
                                                && (c.ContractManagers.ToLower().Trim().Replace("; ",";").Split(';').Select(x => x.Trim()).Contains(userName.ToLower()) ||
                                                    c.BusinessOwners.ToLower().Trim().Replace("; ",";").Split(';').Select(x => x.Trim()).Contains(userName.ToLower()) ||
                                                        c.CreatedBy.ToLower().Trim().Replace("; ",";").Split(';').Select(x => x.Trim()).Contains(userName.ToLower()) ||
                                                            c.Approvers.ToLower().Trim().Replace("; ",";").Split(';').Select(x => x.Trim()).Contains(userName.ToLower()) ||
                                                                c.Reviewers.ToLower().Trim().Replace("; ",";").Split(';').Select(x => x.Trim()).Contains(userName.ToLower()) ||
                                                                    c.ContractRoleUsers.ToLower().Trim().Replace("; ",";").Split(';').Contains(userName.ToLower()) ||
                                                                        c.Signees.ToLower().Trim().Replace("; ",";").Split(';').Select(x => x.Trim()).Contains(userName.ToLower())))
                                                        || c.Requestor.ToLower().Trim().Replace("; ",";").Split(';').Select(x => x.Trim()).Contains(userName.ToLower()));
                    }
                }
                else if (viewname == "Past Contracts")
                {
                    // Keeps contracts in closed states, then applies the same area or user rule.
                    string[] statusArr = { "On Hold", "Replaced", "Expired", "Cancelled", "Archived" };
                    res = res.Where(c => c.InRecycleBin != "Yes" && statusArr.Contains(c.Status));
                    if (!string.IsNullOrEmpty(businessAreaPath) && businessAreaPath != "All")
                    {
                        res = res.Where(c => c.BusinessAreaPath == businessAreaPath && c.InRecycleBin != "Yes"
                        && (c.IsDraft == "No" || c.IsDraft == ""));
                    }
                    else
                    {
                        res = res.Where(c => ((c.InRecycleBin != "Yes") && (c.IsDraft != "Yes")
                                                && (c.ContractManagers.ToLower().Trim().Replace("; ",";").Split(';').Select(x => x.Trim()).Contains(userName.ToLower()) ||
                                                    c.BusinessOwners.ToLower().Trim().Replace("; ",";").Split(';').Select(x => x.Trim()).Contains(userName.ToLower()) ||
                                                        c.CreatedBy.ToLower().Trim().Replace("; ",";").Split(';').Select(x => x.Trim()).Contains(userName.ToLower()) ||
                                                            c.Approvers.ToLower().Trim().Replace("; ",";").Split(';').Select(x => x.Trim()).Contains(userName.ToLower()) ||
                                                                c.Reviewers.ToLower().Trim().Replace("; ",";").Split(';').Select(x => x.Trim()).Contains(userName.ToLower()) ||
                                                                    c.ContractRoleUsers.ToLower().Trim().Replace("; ",";").Split(';').Contains(userName.ToLower()) ||
                                                                        c.Signees.ToLower().Trim().Replace("; ",";").Split(';').Select(x => x.Trim()).Contains(userName.ToLower())))
                                                        || c.Requestor.ToLower().Trim().Replace("; ",";").Split(';').Select(x => x.Trim()).Contains(userName.ToLower()));
                    }
                }
                else if (viewname == "With Custom Permissions")
                {
                    // Unlike SharedContracts, this view does not check whether the user appears in
                    // any permission list.
                    res = res.Where(c => c.InRecycleBin != "Yes" && c.IsDraft != "Yes" && (c.IsPublic == "Yes" || c.CustomPermission == "Yes"));
                }
                else if (viewname == "In Recycle Bin")
                {
                    // At root level the first filter has already dropped recycled contracts. This
                    // view therefore returns rows only when a specific business area path was
                    // given.
                    res = res.Where(c => c.InRecycleBin == "Yes");
                }

                //Apply Permissions
                if (!string.IsNullOrEmpty(userID))
                {
                    // Runs after the view, so it receives the already narrowed set, and its result
                    // replaces res. It is skipped when userID is empty.
                    res = GetContractsByPermission(accountID, userID, res);
                }

                //Sort results, based on column name only
                if (!string.IsNullOrEmpty(sortBy))
                {
                    // A missing direction defaults to ascending.
                    if(string.IsNullOrEmpty(orderBy))
                    {
                        orderBy = "ASC";
                    }

                    string sortDirection = orderBy.Trim().ToUpper();
                    // Only a real ContractsEntity property and one of four direction words are
                    // allowed into the dynamic OrderBy text. Anything else leaves the order
                    // unchanged without error.
                    if (IsContractColumn(sortBy) &&
                        (sortDirection == "ASC" || sortDirection == "DESC" || sortDirection == "ASCENDING" || sortDirection == "DESCENDING"))
                    {
                        // ToList forces every deferred filter to run here, inside the try. The
                        // Dynamic LINQ OrderBy then parses text such as "ContractTitle DESC".
                        res = res.ToList().OrderBy<ContractsEntity>(sortBy.Trim() + " " + sortDirection);
                    }
                }
            }
            catch (Exception ex)
            {
                // objErrorLog is a class field that is created on first need and reused for later
                // errors.
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // The filter inputs are passed along with the exception, and the result then
                // becomes an empty sequence rather than null.
                objErrorLog.LogError(ex, "ContractManager : GetFilteredContracts", accountID, LogPriority.Warning.ToString(), ModuleType.Contract.ToString(), LogType.Application.ToString(),
                    new string[] { businessAreaPath, stage, userID, searchKeyword, customQuery, sortBy, orderBy });
                res = Enumerable.Empty<ContractsEntity>();
            }
            // When no sort ran, the returned sequence is still deferred. Its filters then run when
            // the caller enumerates it, outside this catch.
            return res;
        }

        /// <summary>
        /// Returns true only when the trimmed name matches a public instance property of
        /// ContractsEntity, ignoring case. For example, " contracttitle " passes, while "Foo", null
        /// or whitespace fails. It checks both the custom filter columns and the sort column before
        /// they are written into Dynamic LINQ text.
        /// </summary>
        private static bool IsContractColumn(string columnName)
        {
            return !string.IsNullOrWhiteSpace(columnName) &&
                typeof(ContractsEntity).GetProperty(columnName.Trim(), BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase) != null;
        }
    }
}
