/*
 * Reads and writes project and project-task records for one account in two Azure tables,
 * "Projects" and "ProjectTasks". In both tables the account ID is the partition key and each
 * record's row key identifies it within the account. Before touching storage, each method
 * re-creates the shared table handler if it is null, runs its table work inside a try block, and
 * on failure logs the exception with the call's inputs instead of rethrowing. Writes report
 * failure as false or not at all. Reads return whatever result was set before the failure, usually
 * null. Deletes fetch the entity by row key first, and the composite task lookup resolves its
 * project through the name lookup.
 */
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.TableEntities;
using Cyvivik.eContracts365.UtilityManager;
using Microsoft.WindowsAzure.Storage.Table;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Text.RegularExpressions;
using System.Xml.Serialization;

namespace Cyvivik.eContracts365.ProjectManager
{
    /// <summary>
    /// Holds no per-account state beyond the two helper fields, so the account ID passed to each
    /// call alone selects the partition.
    /// </summary>
    public class ProjectManager
    {
        /// <summary>
        /// Shared table-storage handler used for row-key generation, inserts, merges, deletes and
        /// table references. It is assigned here, again in the constructor, and again by any method
        /// that finds it null.
        /// </summary>
        TableStorageHandler objTableStorage = new TableStorageHandler();
        /// <summary>
        /// Used only inside catch blocks; each catch re-creates it if null before logging.
        /// </summary>
        eContracts365ErrorLog objErrorLog = new eContracts365ErrorLog();

        public ProjectManager()
        {
            objTableStorage = new TableStorageHandler();
            objErrorLog = new eContracts365ErrorLog();
        }
        /// <summary>
        /// Stamps the entity with the account as PartitionKey and a fresh handler-generated RowKey,
        /// replacing any keys the caller set, then inserts it into Projects. Returns true whenever
        /// the insert call returns without throwing, and false after logging an exception.
        /// </summary>
        public bool AddProject(string accountID, ProjectEntity projectEntity)
        {
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                projectEntity.PartitionKey = accountID;
                projectEntity.RowKey = objTableStorage.GenerateRowKey();
                TableResult res = objTableStorage.InsertItem("Projects", projectEntity, true);
                return true;
            
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                StringWriter sw = new StringWriter();
                // XmlSerializer writes the entity's public properties, so the log entry records
                // exactly what the caller tried to store.
                XmlSerializer xmlSerializer = new XmlSerializer(projectEntity.GetType());
                xmlSerializer.Serialize(sw, projectEntity);
                objErrorLog.LogError(ex, "ProjectManager : AddProject", accountID, LogPriority.High.ToString(), ModuleType.Project.ToString(), LogType.UserActivity.ToString(), sw.ToString());
                return false;
            }
        }

        /// <summary>
        /// Forces the keys to the given account and entity ID so the caller's object targets that
        /// existing row, then merges it into Projects. Failures are logged with the entity ID and
        /// the serialized entity, and nothing signals them to the caller.
        /// </summary>
        public void UpdateProject(string accountID, string entityID, ProjectEntity projectEntity)
        {
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                projectEntity.PartitionKey = accountID;
                projectEntity.RowKey = entityID;
                // In Table storage a wildcard ETag matches any stored version, so the merge
                // proceeds even if the row changed since it was read.
                projectEntity.ETag = "*";
                // Modified is set in UTC on every update, replacing any value the caller supplied.
                projectEntity.Modified = DateTime.UtcNow;
                objTableStorage.Merge("Projects", projectEntity, true);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                StringWriter sw = new StringWriter();
                XmlSerializer xmlSerializer = new XmlSerializer(projectEntity.GetType());
                xmlSerializer.Serialize(sw, projectEntity);
                objErrorLog.LogError(ex, "ProjectManager : UpdateProject", accountID, LogPriority.High.ToString(), ModuleType.Project.ToString(), LogType.UserActivity.ToString(), entityID, sw.ToString());
            }
        }

        /// <summary>
        /// Point lookup by PartitionKey and RowKey. Returns null both when no row matches and when
        /// the query throws, so callers cannot tell the two apart.
        /// </summary>
        public ProjectEntity GetProjectDetails(string accountID, string entityID)
        {
            ProjectEntity ProjectDetails = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                CloudTable objTable = objTableStorage.GetTableReference("Projects");
                // Creating the table on first use lets a read made before anything was inserted
                // return no rows instead of a missing-table error.
                objTable.CreateIfNotExists();
                TableQuery<ProjectEntity> query = new TableQuery<ProjectEntity>()
                    .Where(TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID), TableOperators.And, TableQuery.GenerateFilterCondition("RowKey", QueryComparisons.Equal, entityID)));
                var results = objTable.ExecuteQuery(query);
                // PartitionKey plus RowKey is unique within a table, so at most one row can match
                // here.
                if (results.Count() > 0)
                    ProjectDetails = results.FirstOrDefault();
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // Reads log at Medium priority, while inserts, updates and deletes log at High.
                objErrorLog.LogError(ex, "ProjectManager : GetProjectDetails", accountID, LogPriority.Medium.ToString(), ModuleType.Project.ToString(), LogType.UserActivity.ToString(), entityID);
            }
            return ProjectDetails;
        }

        /// <summary>
        /// Loads every project in the account into a list, then orders it by ProjectName in memory.
        /// Returns an empty sequence when the account has none and null on failure.
        /// </summary>
        public IEnumerable<ProjectEntity> GetProjectAll(string accountID)
        {
            IEnumerable<ProjectEntity> Projects = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                CloudTable objTable = objTableStorage.GetTableReference("Projects");
                objTable.CreateIfNotExists();
                TableQuery<ProjectEntity> query = new TableQuery<ProjectEntity>().Where(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID));
                Projects = objTable.ExecuteQuery<ProjectEntity>(query).ToList().OrderBy(a => a.ProjectName);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "ProjectManager : GetProjectAll", accountID, LogPriority.Medium.ToString(), ModuleType.Project.ToString(), LogType.UserActivity.ToString());
            }
            return Projects;
        }

        /// <summary>
        /// Fetches the stored row first and passes that entity to the handler's Delete. If
        /// GetProjectDetails finds nothing, null is passed on, and the handler's handling of it
        /// decides the result. Exceptions are logged and become false.
        /// </summary>
        public bool DeleteProject(string accountID, string entityID)
        {
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                ProjectEntity objProject = GetProjectDetails(accountID, entityID);
                // The handler returns null instead of throwing when the delete fails.
                return objTableStorage.Delete("Projects", objProject, true) != null;

            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "ProjectManager : DeleteProject", accountID, LogPriority.High.ToString(), ModuleType.Project.ToString(), LogType.UserActivity.ToString(), entityID);
                return false;
            }
        }

        /// <summary>
        /// Matches the project name ignoring case, done in memory: every project in the partition
        /// is loaded and both sides are lower-cased. If names repeat, the first match in returned
        /// order wins. A null or empty name returns null without any query.
        /// </summary>
        public ProjectEntity GetProjectDetailsByProjectName(string accountID, string projectName)
        {
            ProjectEntity Project = null;
            try
            {
                if (!string.IsNullOrEmpty(projectName))
                {
                    if (objTableStorage == null)
                    {
                        objTableStorage = new TableStorageHandler();
                    }
                    CloudTable objTable = objTableStorage.GetTableReference("Projects");
                    objTable.CreateIfNotExists();
                    TableQuery<ProjectEntity> query = new TableQuery<ProjectEntity>().Where(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID));
                    // The null check covers list entries only; a stored project whose ProjectName
                    // is null makes ToLower throw, which is logged and yields null.
                    Project = objTable.ExecuteQuery<ProjectEntity>(query).ToList().FirstOrDefault(Prj => Prj != null && Prj.ProjectName.ToLower() == projectName.ToLower());
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "ProjectManager : GetProjectDetailsByProjectName", accountID, LogPriority.Medium.ToString(), ModuleType.Project.ToString(), LogType.UserActivity.ToString(), projectName);
            }
            return Project;
        }

        /// <summary>
        /// Filters the account's projects in storage by ContractArea, adds a BusinessArea condition
        /// only when one is given, and sorts the rows by ProjectName in memory.
        /// </summary>
        public IEnumerable<ProjectEntity> GetProjectsByAreas(string accountID, string ContractArea, string BusinessArea)
        {
            IEnumerable<ProjectEntity> Projects = null;

            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                CloudTable objTable = objTableStorage.GetTableReference("Projects");
                objTable.CreateIfNotExists();
                // For example, ContractArea "Legal" with an empty BusinessArea matches every Legal
                // project in the account, while BusinessArea "HR" narrows that to Legal projects
                // whose BusinessArea is exactly "HR".
                if (string.IsNullOrEmpty(BusinessArea))
                {
                    TableQuery<ProjectEntity> query = new TableQuery<ProjectEntity>().Where(TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID), TableOperators.And, TableQuery.GenerateFilterCondition("ContractArea", QueryComparisons.Equal, ContractArea)));
                    Projects = objTable.ExecuteQuery<ProjectEntity>(query).ToList().OrderBy(a => a.ProjectName);
                }
                else
                {
                    string partitionkeyFilter = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID);
                    string businessAreafilter = TableQuery.GenerateFilterCondition("BusinessArea", QueryComparisons.Equal, BusinessArea);
                    // The filters nest pairwise, as (PartitionKey and BusinessArea) and
                    // ContractArea, which equals a three-way AND.
                    string combinedFilter = TableQuery.CombineFilters(partitionkeyFilter, TableOperators.And, businessAreafilter);
                    combinedFilter = TableQuery.CombineFilters(combinedFilter, TableOperators.And, TableQuery.GenerateFilterCondition("ContractArea", QueryComparisons.Equal, ContractArea));
                    TableQuery<ProjectEntity> query = new TableQuery<ProjectEntity>().Where(combinedFilter);
                    Projects = objTable.ExecuteQuery<ProjectEntity>(query).ToList().OrderBy(a => a.ProjectName);
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "ProjectManager : GetProjectsByAreas", accountID, LogPriority.Medium.ToString(), ModuleType.Project.ToString(), LogType.UserActivity.ToString(), ContractArea, BusinessArea);
            }
            return Projects;
        }

        /// <summary>
        /// Builds a storage filter from the account and customQuery, then applies an optional
        /// case-insensitive keyword match on ProjectName and an optional dynamic sort in memory.
        /// </summary>
        public IEnumerable<ProjectEntity> GetFilteredProjects(string accountID, string searchKeyword, string customQuery, string sortBy, string orderBy)
        {
            IEnumerable<ProjectEntity> query = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                CloudTable objTable = objTableStorage.GetTableReference("Projects");
                objTable.CreateIfNotExists();
                string tableQueryFilter = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID);
                string innerQuery = string.Empty;
                string outerQuery = string.Empty;
                List<string> cNames = new List<string>();
                // customQuery lists column conditions separated by ';', each written as
                // Column:value1,value2. Values for one column are ORed and the columns are ANDed.
                // Example: "Status:Open,Closed;Type:Fixed" gives PartitionKey eq account and
                // ((Status eq Open or Status eq Closed) and Type eq Fixed).
                if (!string.IsNullOrEmpty(customQuery))
                {
                    foreach (var q in customQuery.Split(';'))
                    {
                        // The column name is the text before the first ':' and the values come
                        // from after the last ':'. A segment without a colon therefore uses its
                        // whole text as both name and value.
                        var cName = q.Split(':').First();
                        // Only identifier-shaped names become filter columns; any other segment is
                        // skipped along with its values.
                        if (!Regex.IsMatch(cName, "^[A-Za-z_][A-Za-z0-9_]*$"))
                            continue;
                        foreach (var v in q.Split(':').Last().Split(','))
                        {
                            // Empty values, such as those left by a trailing comma, are dropped. A
                            // column whose values are all empty adds no condition.
                            if (!string.IsNullOrEmpty(v))
                            {
                                if (string.IsNullOrEmpty(innerQuery))
                                    innerQuery = TableQuery.GenerateFilterCondition(cName, QueryComparisons.Equal, v);
                                else
                                    innerQuery = TableQuery.CombineFilters(innerQuery, TableOperators.Or, TableQuery.GenerateFilterCondition(cName, QueryComparisons.Equal, v));
                            }
                        }
                        // The first non-empty column group seeds outerQuery. An empty group leaves
                        // it empty, so the next group takes its place.
                        if (string.IsNullOrEmpty(outerQuery))
                            outerQuery = innerQuery;
                        else if (!string.IsNullOrEmpty(innerQuery))
                            outerQuery = TableQuery.CombineFilters(outerQuery, TableOperators.And, innerQuery);
                        // Resetting here makes the next column's values start a fresh OR group.
                        innerQuery = string.Empty;
                    }
                    // If no segment produced a condition, the filter falls back to the partition
                    // alone.
                    outerQuery = string.IsNullOrEmpty(outerQuery) ? tableQueryFilter : TableQuery.CombineFilters(tableQueryFilter, TableOperators.And, outerQuery);
                }
                else
                {
                    outerQuery = tableQueryFilter;
                }

                TableQuery<ProjectEntity> projectQuery = new TableQuery<ProjectEntity>().Where(outerQuery);
                // All later steps run on the client against the rows returned for this filter.
                query = objTable.ExecuteQuery<ProjectEntity>(projectQuery);

                if (!string.IsNullOrEmpty(searchKeyword))
                {
                    // Substring match ignoring case; for example, keyword "rev" keeps "Annual
                    // Review". As a deferred Where, it runs when the result is enumerated, which
                    // is after this method returns unless a sort is requested.
                    query = query.Where(u => u.ProjectName.ToLower().Contains(searchKeyword.ToLower()));
                }
                if (!string.IsNullOrEmpty(sortBy))
                {
                    if (string.IsNullOrEmpty(orderBy))
                    {
                        // The sort direction defaults to ascending when only sortBy is given.
                        orderBy = "ASC";
                    }
                    // System.Linq.Dynamic.Core parses the sort string, so sortBy must name a
                    // ProjectEntity property; "ProjectName" with "desc" becomes "ProjectName
                    // DESC". ToList makes the query and keyword filter run here, inside the try.
                    // An unknown property throws and is logged, and the unsorted result is
                    // returned.
                    query = query.ToList().AsQueryable().OrderBy(sortBy + " " + orderBy.ToUpper());
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "ProjectManager : GetFilteredProjects", accountID, LogPriority.Medium.ToString(), ModuleType.Project.ToString(), LogType.UserActivity.ToString(), searchKeyword, customQuery, sortBy, orderBy);
            }
            return query;
        }

        /// <summary>
        /// Follows AddProject's flow against ProjectTasks: the account becomes PartitionKey, a
        /// generated RowKey is set, true comes back unless the insert throws, and the entity is
        /// serialized into the log on failure.
        /// </summary>
        public bool AddProjectTask(string accountID, ProjectTaskEntity projectTaskEntity)
        {
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                projectTaskEntity.PartitionKey = accountID;
                projectTaskEntity.RowKey = objTableStorage.GenerateRowKey();
                TableResult res = objTableStorage.InsertItem("ProjectTasks", projectTaskEntity, true);
                return true;
            
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                StringWriter sw = new StringWriter();
                XmlSerializer xmlSerializer = new XmlSerializer(projectTaskEntity.GetType());
                xmlSerializer.Serialize(sw, projectTaskEntity);
                objErrorLog.LogError(ex, "ProjectManager : AddProjectTask", accountID, LogPriority.High.ToString(), ModuleType.Project.ToString(), LogType.UserActivity.ToString(), sw.ToString());
                return false;
            }
        }

        /// <summary>
        /// Mirrors UpdateProject for ProjectTasks. taskID here is the task's row key, not its
        /// TaskID property.
        /// </summary>
        public void UpdateProjectTask(string accountID, string taskID, ProjectTaskEntity projectTaskEntity)
        {
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                projectTaskEntity.PartitionKey = accountID;
                projectTaskEntity.RowKey = taskID;
                projectTaskEntity.ETag = "*";
                projectTaskEntity.Modified = DateTime.UtcNow;
                objTableStorage.Merge("ProjectTasks", projectTaskEntity, true);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                StringWriter sw = new StringWriter();
                XmlSerializer xmlSerializer = new XmlSerializer(projectTaskEntity.GetType());
                xmlSerializer.Serialize(sw, projectTaskEntity);
                objErrorLog.LogError(ex, "ProjectManager : UpdateProjectTask", accountID, LogPriority.High.ToString(), ModuleType.Project.ToString(), LogType.UserActivity.ToString(), taskID, sw.ToString());
            }
        }

        /// <summary>
        /// Point lookup of a task by row key within the account; returns null if the row is absent
        /// or the query throws.
        /// </summary>
        public ProjectTaskEntity GetProjectTaskDetails(string accountID, string rowKey)
        {
            ProjectTaskEntity ProjectTaskDetails = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                CloudTable objTable = objTableStorage.GetTableReference("ProjectTasks");
                objTable.CreateIfNotExists();
                TableQuery<ProjectTaskEntity> query = new TableQuery<ProjectTaskEntity>()
                    .Where(TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID), TableOperators.And, TableQuery.GenerateFilterCondition("RowKey", QueryComparisons.Equal, rowKey)));
                var results = objTable.ExecuteQuery(query);
                if (results.Count() > 0)
                    ProjectTaskDetails = results.FirstOrDefault();
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "ProjectManager : GetProjectTaskDetails", accountID, LogPriority.Medium.ToString(), ModuleType.Project.ToString(), LogType.UserActivity.ToString(), rowKey);
            }
            return ProjectTaskDetails;
        }
        /// <summary>
        /// taskID is a composite "ProjectName:TaskID". For "Website:T-7", the account's tasks with
        /// TaskID T-7 are fetched, then narrowed to those whose ProjectRowKey contains the row key
        /// of the project named Website.
        /// </summary>
        public ProjectTaskEntity GetProjectTaskDetailsByTaskID(string accountID, string taskID)
        {
            ProjectTaskEntity ProjectTaskDetails = null;
            // Splitting happens before the try block, so a value with no ':' throws
            // IndexOutOfRangeException to the caller instead of being logged. Text after a second
            // ':' is ignored.
            string sprojName = taskID.Split(':')[0];
            string sTaskID = taskID.Split(':')[1];
            ProjectEntity project = null;

            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                CloudTable objTable = objTableStorage.GetTableReference("ProjectTasks");
                objTable.CreateIfNotExists();
                TableQuery<ProjectTaskEntity> query = new TableQuery<ProjectTaskEntity>()
                    .Where(TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID), TableOperators.And, TableQuery.GenerateFilterCondition("TaskID", QueryComparisons.Equal, sTaskID)));
                var results = objTable.ExecuteQuery(query);

                // The project name is matched ignoring case through
                // GetProjectDetailsByProjectName. When no project matches, the tasks are not
                // narrowed, so the first task with that TaskID in any of the account's projects is
                // returned.
                project = GetProjectDetailsByProjectName(accountID, sprojName);
                if (project != null)
                {
                    string sProjectId = project.RowKey;
                    // Contains is a substring test, so a ProjectRowKey holding the project key
                    // inside a longer value also matches.
                    results= results.Where(u => u.ProjectRowKey.Contains(sProjectId));
                }

                if (results.Count()>0)
                    ProjectTaskDetails = results.FirstOrDefault();
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "ProjectManager : GetProjectTaskDetailsByTaskID", accountID, LogPriority.Medium.ToString(), ModuleType.Project.ToString(), LogType.UserActivity.ToString(), taskID);
            }
            return ProjectTaskDetails;
        }
        /// <summary>
        /// taskID is passed to GetProjectTaskDetails as a row key. The fetched entity, or null if
        /// none is found, goes to the handler's Delete, and errors are only logged.
        /// </summary>
        public void DeleteProjectTask(string accountID, string taskID)
        {
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                ProjectTaskEntity objProjectTask = GetProjectTaskDetails(accountID, taskID);
                objTableStorage.Delete("ProjectTasks", objProjectTask, true);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                objErrorLog.LogError(ex, "ProjectManager : DeleteProjectTask", accountID, LogPriority.High.ToString(), ModuleType.Project.ToString(), LogType.UserActivity.ToString(), taskID);
            }
        }

        /// <summary>
        /// Returns tasks whose ProjectRowKey exactly equals the given key, sorted by
        /// TaskDescription in memory; returns null on failure.
        /// </summary>
        public IEnumerable<ProjectTaskEntity> GetProjectTasks(string accountID, string projectRowKey)
        {
            IEnumerable<ProjectTaskEntity> ProjectTasks = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                CloudTable objTable = objTableStorage.GetTableReference("ProjectTasks");
                objTable.CreateIfNotExists();
                TableQuery<ProjectTaskEntity> query = new TableQuery<ProjectTaskEntity>()
                    .Where(TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID), TableOperators.And, TableQuery.GenerateFilterCondition("ProjectRowKey", QueryComparisons.Equal, projectRowKey)));
                ProjectTasks = objTable.ExecuteQuery<ProjectTaskEntity>(query).ToList().OrderBy(a => a.TaskDescription);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "ProjectManager : GetProjectTasks", accountID, LogPriority.Medium.ToString(), ModuleType.Project.ToString(), LogType.UserActivity.ToString(), projectRowKey);
            }
            return ProjectTasks;
        }
        /// <summary>
        /// Returns a sequence rather than one entity: a single task for a non-empty rowKey, or
        /// every task in the account when rowKey is null or empty. The result is not copied into a
        /// list here, so the caller's enumeration walks it.
        /// </summary>
        public IEnumerable<ProjectTaskEntity> GetProjectTaskDetailsbyRowkey(string accountID, string rowKey)
        {
            IEnumerable<ProjectTaskEntity> ProjectTaskDetailsList = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                CloudTable objTable = objTableStorage.GetTableReference("ProjectTasks");
                objTable.CreateIfNotExists();
                TableQuery<ProjectTaskEntity> query = null;
                if (rowKey != "" && rowKey != null)
                {
                    query = new TableQuery<ProjectTaskEntity>()
                        .Where(TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID), TableOperators.And, TableQuery.GenerateFilterCondition("RowKey", QueryComparisons.Equal, rowKey)));
                }
                else
                {
                    query = new TableQuery<ProjectTaskEntity>()
                        .Where(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID));
                }
                ProjectTaskDetailsList = objTable.ExecuteQuery<ProjectTaskEntity>(query);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // This catch uses a shorter LogError overload that passes the table name in place
                // of priority, module and log type.
                objErrorLog.LogError(ex, "ProjectManager : GetProjectTaskDetails", accountID, "ProjectTasks");
            }
            return ProjectTaskDetailsList;
        }

        /// <summary>
        /// Splits projectNames on ';' and resolves each name ignoring case, giving one entry per
        /// name in input order, with null where no project matches. For "Alpha;Beta" with only
        /// Alpha stored, the result is [Alpha, null]. An empty input gives an empty list, and an
        /// exception returns the list built so far.
        /// </summary>
        public List<ProjectEntity> GetProjectDetailsByProjectNameS(string accountID, string projectNames)
        {
            List<ProjectEntity> Projects = new List<ProjectEntity>();
            ProjectEntity Project = null;
            try
            {
                if (!string.IsNullOrEmpty(projectNames))
                {
                    if (objTableStorage == null)
                    {
                        objTableStorage = new TableStorageHandler();
                    }
                    CloudTable objTable = objTableStorage.GetTableReference("Projects");
                    objTable.CreateIfNotExists();
                    TableQuery<ProjectEntity> query = new TableQuery<ProjectEntity>().Where(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID));
                    var params_Projects = projectNames.Split(';');
                    foreach (var projectName in params_Projects)
                    {
                        // The partition is queried again for every name rather than loaded once.
                        Project = objTable.ExecuteQuery<ProjectEntity>(query).ToList().FirstOrDefault(Prj => Prj != null && Prj.ProjectName.ToLower() == projectName.ToLower());
                        Projects.Add(Project);
                    }
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "ProjectManager : GetProjectDetailsByProjectNameS", accountID, LogPriority.Medium.ToString(), ModuleType.Project.ToString(), LogType.UserActivity.ToString(), projectNames);
            }
            return Projects;
        }
    }
}
