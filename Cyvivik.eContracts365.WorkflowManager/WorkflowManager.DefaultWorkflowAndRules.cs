/*
 * Reads workflow configurations and workflow rules from the "WorkflowConfigurations" and
 * "WorkflowRules" Azure tables, whose PartitionKey is the account ID, and marks which
 * configuration is the default for each workflow type. Every method first creates the shared
 * objTableStorage handler if it is null, then creates the table if needed, builds an OData filter
 * string with TableQuery helpers and runs the query. Each method catches its own exceptions and
 * logs them through objErrorLog with its inputs. On failure the getters return null, except
 * GetEvaluatedRules, which returns an empty list. SetBusinessAreaDefaultWorkflow writes the
 * IsDefault values that GetDefaultWorkflow filters on, and rows whose BusinessArea is "All" act as
 * the fallback.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.RequestManager;
using Cyvivik.eContracts365.ContractManager;
using Cyvivik.eContracts365.DocumentManager;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.UtilityManager;
using Cyvivik.eContracts365.TableEntities;

using Microsoft.WindowsAzure.Storage.Table;

#region Workflow Manager
// Class Name         : WorkflowManager
// Description        : Implements WorkflowManager
namespace Cyvivik.eContracts365.WorkflowManager
{
    public partial class WorkflowManager
    {
        #region Workflow Configuration Get Methods

        /// <summary>
        /// Get All Workflow Configurations
        /// </summary>
        public IEnumerable<WorkflowConfigurationsEntity> GetWorkflowConfigurationAll(string accountID, string workflowType, string contractArea, string businessArea)
        {
            // Stays null if anything below throws, so callers must expect null as well as an empty
            // sequence.
            IEnumerable<WorkflowConfigurationsEntity> WorkflowConfigurationCollection = null;

            try
            {
                //Handle to TableStorageHandler
                if (objTableStorage == null) this.objTableStorage = new TableStorageHandler();

                //Create the Workflow Configurations table if it does not exist
                var tableRef = objTableStorage.GetTableReference("WorkflowConfigurations");
                // Creating the table on every call lets the query run for an account whose
                // configuration table was never created.
                tableRef.CreateIfNotExists();

                //Get Workflow Configurations
                string queryString = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID);
                // A null or empty workflowType adds no type filter, so configurations of every
                // workflow type are returned.
                if (!String.IsNullOrEmpty(workflowType)) { queryString = TableQuery.CombineFilters(queryString, TableOperators.And, TableQuery.GenerateFilterCondition("WorkflowType", QueryComparisons.Equal, workflowType)); }

                // Matches the given contract area or configurations stored with "All". For
                // example, "Sales" adds: and ((ContractArea eq 'Sales') or (ContractArea eq
                // 'All')). Passing "All" or an empty value applies no contract-area filter at all.
                if (!String.IsNullOrEmpty(contractArea) && contractArea != "All") { queryString = TableQuery.CombineFilters(queryString, TableOperators.And, TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("ContractArea", QueryComparisons.Equal, contractArea), TableOperators.Or, TableQuery.GenerateFilterCondition("ContractArea", QueryComparisons.Equal, "All"))); }

                // Works like the contract-area filter: it keeps rows for the named business area
                // plus rows stored with "All", and "All" or an empty value applies no filter.
                if (!String.IsNullOrEmpty(businessArea) && businessArea != "All") { queryString = TableQuery.CombineFilters(queryString, TableOperators.And, TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("BusinessArea", QueryComparisons.Equal, businessArea), TableOperators.Or, TableQuery.GenerateFilterCondition("BusinessArea", QueryComparisons.Equal, "All"))); }

                var query = new TableQuery<WorkflowConfigurationsEntity>().Where(queryString);
                // OrderBy is deferred, so the results are sorted by title only when the caller
                // enumerates the returned sequence.
                WorkflowConfigurationCollection = tableRef.ExecuteQuery(query).OrderBy(a => a.WorkflowTitle);
            }
            catch (Exception ex)
            {
                // The error logger is created on first use and kept in the shared field for later
                // calls.
                if (objErrorLog == null) objErrorLog = new eContracts365ErrorLog();
                objErrorLog.LogError(ex, "WorkflowManager : GetWorkflowConfigurationAll", accountID, LogPriority.High.ToString(), ModuleType.Workflow.ToString(), LogType.Error.ToString(), workflowType, contractArea, businessArea);
            }

            // Either the title-ordered sequence or null after a logged failure.
            return WorkflowConfigurationCollection;
        }

        /// <summary>
        /// SetBusinessAreaDefaultWorkflow
        /// </summary>
        public void SetBusinessAreaDefaultWorkflow(string accountID, BusinessAreaDefaultWorkflow businessAreaDefaultWorkflow)
        {
            // Handles five workflow types in turn and skips any type whose selected title is
            // empty, leaving its stored flags unchanged. For each selected type it rewrites
            // IsDefault on every configuration returned for that type, contract area and business
            // area. Only rows with the selected title become "Yes", and all other rows are reset
            // to "No".
            try
            {
                //Handle to TableStorageHandler
                if (objTableStorage == null) this.objTableStorage = new TableStorageHandler();
                // Reused by each of the five blocks. Each block overwrites it with its own query
                // result.
                IEnumerable<WorkflowConfigurationsEntity> WorkflowConfigurationCollection = null;

                // Contract Approval - Reset the Default value and Set the Default Boolean flag against the selected Workflow Name

                if (!String.IsNullOrEmpty(businessAreaDefaultWorkflow.ContractApproval))
                {
                    // The literal type string must equal the WorkflowType stored on the
                    // configuration rows, or nothing is loaded or reset.
                    WorkflowConfigurationCollection = this.GetWorkflowConfiguration(accountID, "Contract Approval", businessAreaDefaultWorkflow.ContractArea, businessAreaDefaultWorkflow.BusinessArea);
                    foreach (WorkflowConfigurationsEntity objWorkflowConfigurations in WorkflowConfigurationCollection)
                    {
                        // A row whose BusinessArea is "All" is never made default, even when its
                        // title matches. For example, if "Standard" is selected, Standard/Finance
                        // becomes "Yes" and Standard/All becomes "No". This keeps the "All" rows
                        // as the generic fallback that GetDefaultWorkflow reads.
                        if (objWorkflowConfigurations.WorkflowTitle == businessAreaDefaultWorkflow.ContractApproval && objWorkflowConfigurations.BusinessArea != "All")
                            objWorkflowConfigurations.IsDefault = "Yes";
                        else
                            objWorkflowConfigurations.IsDefault = "No";

                        // Each row is merged separately, so the updates are not atomic. An
                        // exception partway through leaves the earlier rows already written, and
                        // the catch only logs it.
                        objTableStorage.Merge("WorkflowConfigurations", objWorkflowConfigurations, true);
                    }
                }

                // Document Review - Reset the Default value and Set the Default Boolean flag against the selected Workflow Name

                if (!String.IsNullOrEmpty(businessAreaDefaultWorkflow.DocumentReview))
                {
                    // Same reset-and-set pass for the "Document Review" type, keyed on the
                    // DocumentReview selection.
                    WorkflowConfigurationCollection = this.GetWorkflowConfiguration(accountID, "Document Review", businessAreaDefaultWorkflow.ContractArea, businessAreaDefaultWorkflow.BusinessArea);
                    foreach (WorkflowConfigurationsEntity objWorkflowConfigurations in WorkflowConfigurationCollection)
                    {
                        if (objWorkflowConfigurations.WorkflowTitle == businessAreaDefaultWorkflow.DocumentReview && objWorkflowConfigurations.BusinessArea != "All")
                            objWorkflowConfigurations.IsDefault = "Yes";
                        else
                            objWorkflowConfigurations.IsDefault = "No";

                        objTableStorage.Merge("WorkflowConfigurations", objWorkflowConfigurations, true);
                    }
                }

                // Contract Renewal - Reset the Default value and Set the Default Boolean flag against the selected Workflow Name

                if (!String.IsNullOrEmpty(businessAreaDefaultWorkflow.ContractRenewal))
                {
                    // Same pass for "Contract Renewal", keyed on the ContractRenewal selection.
                    WorkflowConfigurationCollection = this.GetWorkflowConfiguration(accountID, "Contract Renewal", businessAreaDefaultWorkflow.ContractArea, businessAreaDefaultWorkflow.BusinessArea);
                    foreach (WorkflowConfigurationsEntity objWorkflowConfigurations in WorkflowConfigurationCollection)
                    {
                        if (objWorkflowConfigurations.WorkflowTitle == businessAreaDefaultWorkflow.ContractRenewal && objWorkflowConfigurations.BusinessArea != "All")
                            objWorkflowConfigurations.IsDefault = "Yes";
                        else
                            objWorkflowConfigurations.IsDefault = "No";

                        objTableStorage.Merge("WorkflowConfigurations", objWorkflowConfigurations, true);
                    }
                }

                // Request Approval - Reset the Default value and Set the Default Boolean flag against the selected Workflow Name

                if (!String.IsNullOrEmpty(businessAreaDefaultWorkflow.RequestApproval))
                {
                    // Same pass for "Request Approval", keyed on the RequestApproval selection.
                    WorkflowConfigurationCollection = this.GetWorkflowConfiguration(accountID, "Request Approval", businessAreaDefaultWorkflow.ContractArea, businessAreaDefaultWorkflow.BusinessArea);
                    foreach (WorkflowConfigurationsEntity objWorkflowConfigurations in WorkflowConfigurationCollection)
                    {
                        if (objWorkflowConfigurations.WorkflowTitle == businessAreaDefaultWorkflow.RequestApproval && objWorkflowConfigurations.BusinessArea != "All")
                            objWorkflowConfigurations.IsDefault = "Yes";
                        else
                            objWorkflowConfigurations.IsDefault = "No";

                        objTableStorage.Merge("WorkflowConfigurations", objWorkflowConfigurations, true);
                    }
                }

                // Amendment Approval - Reset the Default value and Set the Default Boolean flag against the selected Workflow Name

                if (!String.IsNullOrEmpty(businessAreaDefaultWorkflow.AmendmentApproval))
                {
                    // Same pass for "Amendment Approval", keyed on the AmendmentApproval
                    // selection.
                    WorkflowConfigurationCollection = this.GetWorkflowConfiguration(accountID, "Amendment Approval", businessAreaDefaultWorkflow.ContractArea, businessAreaDefaultWorkflow.BusinessArea);
                    foreach (WorkflowConfigurationsEntity objWorkflowConfigurations in WorkflowConfigurationCollection)
                    {
                        if (objWorkflowConfigurations.WorkflowTitle == businessAreaDefaultWorkflow.AmendmentApproval && objWorkflowConfigurations.BusinessArea != "All")
                            objWorkflowConfigurations.IsDefault = "Yes";
                        else
                            objWorkflowConfigurations.IsDefault = "No";

                        objTableStorage.Merge("WorkflowConfigurations", objWorkflowConfigurations, true);
                    }
                }
            }
            catch (Exception ex)
            {
                // A new local logger is used here; the shared objErrorLog field is not touched.
                eContracts365ErrorLog objErrorLog = new eContracts365ErrorLog();
                System.IO.StringWriter writer = new System.IO.StringWriter();
                var ser = new System.Xml.Serialization.XmlSerializer(businessAreaDefaultWorkflow.GetType());
                // The whole selection object is serialized to XML so the log entry records every
                // chosen title and area, not just the account.
                ser.Serialize(writer, businessAreaDefaultWorkflow);
                string input = writer.ToString();
                // The serialized XML is passed as the only extra detail for the log entry.
                objErrorLog.LogError(ex, "WorkflowManager : SetBusinessAreaDefaultWorkflow", accountID, LogPriority.High.ToString(), ModuleType.Workflow.ToString(), LogType.Error.ToString(), input);
            }
        }

        /// <summary>
        /// GetDefaultWorkflow
        /// </summary>
        public WorkflowConfigurationsEntity GetDefaultWorkflow(string accountID, string workflowType, string contractArea, string businessArea)
        {
            // Null when neither the exact default lookup nor the "All" fallback finds a row, or
            // when the lookup fails.
            WorkflowConfigurationsEntity entMatchingWorkflow = null;

            // Runs two steps: first an exact match on type, contract area, business area and
            // IsDefault = "Yes", then, if that finds nothing, a fallback to the business-area
            // "All" rows.
            try
            {
                //Handle to TableStorageHandler
                if (objTableStorage == null) this.objTableStorage = new TableStorageHandler();

                //Create the Workflow Configurations table if it does not exist
                CloudTable tableRef = objTableStorage.GetTableReference("WorkflowConfigurations");
                tableRef.CreateIfNotExists();

                //Get Workflow Configurations
                string queryString = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID);
                if (!String.IsNullOrEmpty(workflowType)) { queryString = TableQuery.CombineFilters(queryString, TableOperators.And, TableQuery.GenerateFilterCondition("WorkflowType", QueryComparisons.Equal, workflowType)); }

                // Unlike GetWorkflowConfigurationAll, these are exact matches with no "All"
                // alternative, and a value of "All" is filtered on literally.
                if (!String.IsNullOrEmpty(contractArea)) { queryString = TableQuery.CombineFilters(queryString, TableOperators.And, TableQuery.GenerateFilterCondition("ContractArea", QueryComparisons.Equal, contractArea)); }
                if (!String.IsNullOrEmpty(businessArea)) { queryString = TableQuery.CombineFilters(queryString, TableOperators.And, TableQuery.GenerateFilterCondition("BusinessArea", QueryComparisons.Equal, businessArea)); }
                // IsDefault is stored as the string "Yes" or "No", matching the values
                // SetBusinessAreaDefaultWorkflow writes.
                queryString = TableQuery.CombineFilters(queryString, TableOperators.And, TableQuery.GenerateFilterCondition("IsDefault", QueryComparisons.Equal, "Yes"));

                var query = new TableQuery<WorkflowConfigurationsEntity>().Where(queryString);
                IEnumerable<WorkflowConfigurationsEntity> WorkflowConfigurationCollection = null; 
                WorkflowConfigurationCollection = tableRef.ExecuteQuery(query);

                // Count() runs the query to find out whether any default row exists.
                // FirstOrDefault then takes the first matching row.
                if (WorkflowConfigurationCollection.Count() > 0 )
                {
                    entMatchingWorkflow = WorkflowConfigurationCollection.FirstOrDefault();
                }
                else
                {
                    // The fallback filter drops contractArea and IsDefault and keeps only the
                    // account, the optional type and BusinessArea = "All". For example, "Document
                    // Review" for business area "Legal" with no default returns a Document Review
                    // row stored with "All".
                    queryString = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID);
                    if (!String.IsNullOrEmpty(workflowType)) { queryString = TableQuery.CombineFilters(queryString, TableOperators.And, TableQuery.GenerateFilterCondition("WorkflowType", QueryComparisons.Equal, workflowType)); }
                    queryString = TableQuery.CombineFilters(queryString, TableOperators.And, TableQuery.GenerateFilterCondition("BusinessArea", QueryComparisons.Equal, "All"));

                    query = new TableQuery<WorkflowConfigurationsEntity>().Where(queryString);
                    // Table storage returns rows of one partition in RowKey order, so when several
                    // "All" rows match, the one with the lowest RowKey is chosen. The result is
                    // null if none match.
                    entMatchingWorkflow = tableRef.ExecuteQuery(query).FirstOrDefault();
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null) objErrorLog = new eContracts365ErrorLog();
                objErrorLog.LogError(ex, "WorkflowManager : GetDefaultWorkflow", accountID, LogPriority.High.ToString(), ModuleType.Workflow.ToString(), LogType.Error.ToString(), workflowType, contractArea, businessArea);
            }
            // Returns the default configuration, the "All" fallback row, or null.
            return entMatchingWorkflow;
        }

        #endregion Workflow Configuration Get Methods

        #region Workflow Configuration Details Methods

        /// <summary>
        /// Get the details for a specified Workflow
        /// </summary>
        public WorkflowConfigurationsEntity GetWorkflowConfigurationDetail(string accountID, string workflowID)
        {
            // Null when no row matches or the lookup throws.
            WorkflowConfigurationsEntity WorkflowConfiguration = null;

            try
            {
                if (objTableStorage == null) this.objTableStorage = new TableStorageHandler();

                //Create the Workflow Configurations table if it does not exist
                CloudTable tableRef = objTableStorage.GetTableReference("WorkflowConfigurations");
                tableRef.CreateIfNotExists();

                //Get the matching Workflow Configuration
                string queryString = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID);
                // PartitionKey plus RowKey identify at most one entity, so workflowID is treated
                // as the configuration's RowKey.
                queryString = TableQuery.CombineFilters(queryString, TableOperators.And, TableQuery.GenerateFilterCondition("RowKey", QueryComparisons.Equal, workflowID));
                var query = new TableQuery<WorkflowConfigurationsEntity>().Where(queryString);

                IEnumerable<WorkflowConfigurationsEntity> WorkflowConfigurationCollection = tableRef.ExecuteQuery(query);
                // Left null when the account has no configuration with that key.
                if (WorkflowConfigurationCollection.Count() > 0) WorkflowConfiguration = WorkflowConfigurationCollection.FirstOrDefault();
            }
            catch (Exception ex)
            {
                if (objErrorLog == null) objErrorLog = new eContracts365ErrorLog();
                objErrorLog.LogError(ex, "WorkflowManager : GetWorkflowConfigurationDetail", accountID, LogPriority.High.ToString(), ModuleType.Workflow.ToString(), LogType.Error.ToString(), workflowID);
            }

            return WorkflowConfiguration;
        }

        #endregion Workflow Configuration Details Methods

        #region Workflow Rules Methods

        /// <summary>
        /// Get all the Workflow rules for a specified Workflow
        /// </summary>
        public IEnumerable<WorkflowRulesEntity> GetWorkflowRules(string accountID, string workflowID)
        {
            // Null after a logged failure, otherwise the account's rules ordered by RuleID.
            IEnumerable<WorkflowRulesEntity> WorkflowRulesCollection = null;
            try
            {
                //Handle to TableStorageHandler
                if (objTableStorage == null) this.objTableStorage = new TableStorageHandler();

                //Create the Workflow Rules table if it does not exist
                CloudTable tableRef = objTableStorage.GetTableReference("WorkflowRules");
                // Creating the table first lets a rules query run for an account whose rules table
                // was never created.
                tableRef.CreateIfNotExists();

                //Get the matching Workflow Rules
                string queryString = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID);
                // A null or empty workflowID returns every rule of the account, across all
                // workflows.
                if (!String.IsNullOrEmpty(workflowID)) queryString = TableQuery.CombineFilters(queryString, TableOperators.And, TableQuery.GenerateFilterCondition("WorkflowID", QueryComparisons.Equal, workflowID));

                var query = new TableQuery<WorkflowRulesEntity>().Where(queryString);
                // The RuleID ordering is applied lazily when the caller enumerates the sequence.
                WorkflowRulesCollection = tableRef.ExecuteQuery(query).OrderBy(a => a.RuleID);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null) objErrorLog = new eContracts365ErrorLog();
                objErrorLog.LogError(ex, "WorkflowManager : GetWorkflowRules", accountID, LogPriority.High.ToString(), ModuleType.Workflow.ToString(), LogType.Error.ToString(), workflowID);
            }

            return WorkflowRulesCollection;
        }

        /// <summary>
        /// Get the details for a specified Workflow Rule
        /// </summary>
        public WorkflowRulesEntity GetWorkflowRuleDetail(string accountID, string workflowID, string ruleID)
        {
            // Null when the rule is not found or the lookup throws.
            WorkflowRulesEntity objWorkflowRule = null;

            try
            {
                //Handle to TableStorageHandler
                if (objTableStorage == null) this.objTableStorage = new TableStorageHandler();

                //Create the Workflow Rules table if it does not exist
                CloudTable tableRef = objTableStorage.GetTableReference("WorkflowRules");
                tableRef.CreateIfNotExists();

                //Get the matching Workflow Rule
                string queryString = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID);
                queryString = TableQuery.CombineFilters(queryString, TableOperators.And, TableQuery.GenerateFilterCondition("WorkflowID", QueryComparisons.Equal, workflowID));
                // RuleID is compared as an integer. A non-numeric ruleID makes Convert.ToInt32
                // throw a FormatException, which is logged and returns null. A null ruleID
                // converts to 0, so the filter becomes RuleID eq 0.
                queryString = TableQuery.CombineFilters(queryString, TableOperators.And, TableQuery.GenerateFilterConditionForInt("RuleID", QueryComparisons.Equal, Convert.ToInt32(ruleID)));

                var query = new TableQuery<WorkflowRulesEntity>().Where(queryString);
                IEnumerable<WorkflowRulesEntity> WorkflowRulesCollection = tableRef.ExecuteQuery(query);
                // If several rows share the workflow and rule number, only the first returned is
                // used.
                if (WorkflowRulesCollection.Count() > 0) objWorkflowRule = WorkflowRulesCollection.FirstOrDefault();
            }
            catch (Exception ex)
            {
                if (objErrorLog == null) objErrorLog = new eContracts365ErrorLog();
                objErrorLog.LogError(ex, "WorkflowManager : GetWorkflowRuleDetail", accountID, LogPriority.High.ToString(), ModuleType.Workflow.ToString(), LogType.Error.ToString(), workflowID, ruleID);
            }

            return objWorkflowRule;
        }

        #endregion Workflow Rules Methods

        #region Evaluated Rules Methods

        /// <summary>
        /// Get the rules that are applicable to the conditions
        /// </summary>
        public IEnumerable<WorkflowRulesEntity> GetEvaluatedRules(string accountID, string workflowType, string contractArea, string businessArea, string contractID)
        {
            // Starting with an empty list means a failure returns an empty list rather than null,
            // unlike the other getters in this class.
            List<WorkflowRulesEntity> allEvaluatedWorkflowRules = new List<WorkflowRulesEntity>();

            try
            {
                // Dispatches on the exact workflow type string. "Document Review", "Request
                // Approval" and "Amendment Approval" each have their own evaluator. Any other
                // value, including "Contract Approval", "Contract Renewal" or null, goes to the
                // contract evaluator.
                if (workflowType == "Document Review") allEvaluatedWorkflowRules = GetEvaluatedRulesForDocument(accountID, workflowType, contractArea, businessArea, contractID);
                else if (workflowType == "Request Approval") allEvaluatedWorkflowRules = GetEvaluatedRulesForRequest(accountID, workflowType, contractArea, businessArea, contractID);
                else if (workflowType == "Amendment Approval") allEvaluatedWorkflowRules = GetEvaluatedRulesForAmendment(accountID, workflowType, contractArea, businessArea, contractID);
                else allEvaluatedWorkflowRules = GetEvaluatedRulesForContract(accountID, workflowType, contractArea, businessArea, contractID);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null) objErrorLog = new eContracts365ErrorLog();
                // The log entry records all four filter inputs along with the account.
                objErrorLog.LogError(ex, "WorkflowManager : GetEvaluatedRules", accountID, LogPriority.High.ToString(), ModuleType.Workflow.ToString(), LogType.Error.ToString(), workflowType, contractArea, businessArea, contractID);
            }
            // Returns whatever list the chosen evaluator produced, or the initial empty list if
            // the call threw.
            return allEvaluatedWorkflowRules;
        }

        #endregion Evaluated Rules Methods
    }
}
#endregion WorkflowManager
