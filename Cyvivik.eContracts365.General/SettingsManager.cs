/*
 * Keeps the settings master data of the signed-in account in table storage. Every read goes
 * through GeneralHandler.SessionAccountRows, which creates the table if missing and loads all rows
 * whose PartitionKey is the session's AccountID; filtering, sorting, paging and lookups by RowKey
 * then run in memory. Add methods set PartitionKey, Id and timestamps and then Insert. Update
 * methods load the stored row, copy chosen fields onto it and Replace it. Delete methods find the
 * row first, so a null result from Insert, Replace or Delete, or a missing row, is reported as
 * failure.
 */
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.TableEntities;
using Microsoft.WindowsAzure.Storage.Table;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cyvivik.eContracts365.General
{
    /// <summary>
    /// The master data of the settings pages, for the account of the session (its PartitionKey in every table):
    /// contract statuses ("ContractStatus"), default milestones ("DefaultMilestones"), project setup ("Projects"),
    /// contract fields and lookup values ("ContractFields"), lookup types ("LookupTypes") and status forms
    /// ("StatusForms"). Rows are numbered: the RowKey is the row's Id, one above the highest in the account.
    /// </summary>
    public class SettingsManager
    {
        /// <summary>
        /// One storage handler per manager instance, shared by every read and write below.
        /// </summary>
        TableStorageHandler objTableStorage = new TableStorageHandler();

        /// <summary>
        /// Read from the session on each use, so new rows get the same PartitionKey that Rows
        /// filters on and later reads find them.
        /// </summary>
        private string AccountID
        {
            get { return Convert.ToString(GeneralHandler.SessionGet("AccountID")); }
        }

        /// <summary>
        /// Loads every row of the account in the named table, so each filter below runs on the full
        /// list in memory.
        /// </summary>
        private List<T> Rows<T>(string tableName) where T : ITableEntity, new()
        {
            return GeneralHandler.SessionAccountRows<T>(objTableStorage, tableName);
        }

        /// <summary>
        /// Matches on RowKey as text and returns null (the default for the entity type) when no row
        /// matches.
        /// </summary>
        private T Row<T>(string tableName, string id) where T : ITableEntity, new()
        {
            return Rows<T>(tableName).FirstOrDefault(r => r.RowKey == Convert.ToString(id));
        }

        /// <summary>
        /// Next Id is the highest numeric RowKey plus one.
        /// </summary>
        private int NextId<T>(string tableName) where T : ITableEntity, new()
        {
            int id;
            // A RowKey that does not parse counts as 0. For RowKeys "1", "4" and "x" the values
            // are 1, 4 and 0, so the result is 5; an empty table gives DefaultIfEmpty's 0 and so
            // 1.
            return Rows<T>(tableName).Select(r => int.TryParse(r.RowKey, out id) ? id : 0).DefaultIfEmpty(0).Max() + 1;
        }

        private bool Delete<T>(string tableName, string id) where T : ITableEntity, new()
        {
            T row = Row<T>(tableName, id);
            // Short-circuits: when no row has the Id, the storage Delete is never called and the
            // result is false.
            return row != null && objTableStorage.Delete(tableName, row, false) != null;
        }

        /// <summary>One page of the rows whose text columns hold searchText, sorted by the named column.</summary>
        private List<T> Page<T>(IEnumerable<T> rows, string sortColumn, string sortOrder, int recordOffset, int pageSize, string searchText)
        {
            // Search looks at every public string property of the entity type, found by
            // reflection.
            var properties = typeof(T).GetProperties().Where(p => p.PropertyType == typeof(string)).ToList();
            if (!string.IsNullOrWhiteSpace(searchText))
            {
                // The trimmed search text is matched case-insensitively anywhere in a value; a
                // null value becomes "" and matches only if the search text is empty, which the
                // check above already excludes.
                rows = rows.Where(r => properties.Any(p => Convert.ToString(p.GetValue(r)).IndexOf(searchText.Trim(), StringComparison.OrdinalIgnoreCase) >= 0));
            }
            // An unknown or blank column name gives no property, and the rows keep the order
            // storage returned them in.
            var sortBy = string.IsNullOrWhiteSpace(sortColumn) ? null : typeof(T).GetProperty(sortColumn);
            if (sortBy != null)
            {
                // Sorts on the property value as an object, descending only for "desc" in any
                // case; any other sortOrder sorts ascending.
                rows = string.Equals(sortOrder, "desc", StringComparison.OrdinalIgnoreCase) ? rows.OrderByDescending(r => sortBy.GetValue(r)) : rows.OrderBy(r => sortBy.GetValue(r));
            }
            rows = rows.Skip(recordOffset);
            // With recordOffset 20 and pageSize 10 this returns rows 21 to 30; a pageSize of 0 or
            // less returns every row after the offset.
            return (pageSize > 0 ? rows.Take(pageSize) : rows).ToList();
        }

        private static DateTime? DateOrNull(DateTime? date)
        {
            // DateTime.MinValue is treated as no date and stored as null; any other value,
            // including null, passes through.
            return date == DateTime.MinValue ? null : date;
        }

        #region Lookups
        public List<LookupTypeEntity> GetAncestorLookupNameValues(string ancestorId)
        {
            // Lookup types whose AncestorId equals the given Id, sorted by name.
            return Rows<LookupTypeEntity>("LookupTypes").Where(l => l.AncestorId == Convert.ToString(ancestorId)).OrderBy(l => l.Name).ToList();
        }

        public object GetLookupTypeMasterData(string sortColumn, string sortOrder, int recordOffset, int pageSize, string searchText)
        {
            // Only contract fields with a non-blank CustomLookups count as lookup values here.
            return Page(Rows<ContractFieldsEntity>("ContractFields").Where(f => !string.IsNullOrWhiteSpace(f.CustomLookups)), sortColumn, sortOrder, recordOffset, pageSize, searchText);
        }

        /// <summary>The value row with this Id, named by its Title.</summary>
        public List<LookupTypeEntity> GetLookupTypeValue(int id)
        {
            // The Id is compared as a number, so the list holds at most the rows carrying that Id.
            return Rows<ContractFieldsEntity>("ContractFields").Where(f => f.Id == id)
                .Select(f => new LookupTypeEntity { RowKey = f.RowKey, Name = f.Title }).ToList();
        }

        /// <summary>The contract fields and lookup values that draw on the lookup type named lookupName.</summary>
        public List<LookupTypeEntity> GetContractFieldsMasterData(string lookupName)
        {
            // Matches CustomLookups to the lookup name ignoring case, so "Region" and "region"
            // both match.
            return Rows<ContractFieldsEntity>("ContractFields").Where(f => string.Equals(f.CustomLookups, lookupName, StringComparison.OrdinalIgnoreCase))
                .Select(f => new LookupTypeEntity { RowKey = f.RowKey, Name = f.Title }).ToList();
        }

        /// <summary>Points the given contract fields at the lookup type newLookupName.</summary>
        public bool UpdateCustomLookupNames(List<LookupTypeEntity> lookupFields, string newLookupName)
        {
            // Stops at the first field that is missing or fails to save and returns false; fields
            // replaced before that stay changed. An empty list returns true.
            foreach (LookupTypeEntity lookupField in lookupFields)
            {
                ContractFieldsEntity field = Row<ContractFieldsEntity>("ContractFields", lookupField.RowKey);
                if (field == null) return false;
                field.CustomLookups = newLookupName;
                field.Modified = DateTime.UtcNow;
                // Only CustomLookups and Modified change; the stored row's other values are
                // written back as loaded.
                if (objTableStorage.Replace("ContractFields", field, false) == null) return false;
            }
            return true;
        }

        /// <summary>The project tasks that the task owner ownerName manages.</summary>
        public List<LookupTypeEntity> GetProjectTaskOwner(string ownerName)
        {
            // Task owners are matched on Manager ignoring case; each result carries the task's
            // TaskID as its Name.
            return Rows<ProjectTaskEntity>("ProjectTasks").Where(t => string.Equals(t.Manager, ownerName, StringComparison.OrdinalIgnoreCase))
                .Select(t => new LookupTypeEntity { RowKey = t.RowKey, Name = t.TaskID }).ToList();
        }

        /// <summary>The workflows titled workflowName.</summary>
        public List<LookupTypeEntity> GetWorkflowName(string workflowName)
        {
            // Workflows are matched on WorkflowTitle ignoring case.
            return Rows<WorkflowEntity>("Workflows").Where(w => string.Equals(w.WorkflowTitle, workflowName, StringComparison.OrdinalIgnoreCase))
                .Select(w => new LookupTypeEntity { RowKey = w.RowKey, Name = w.WorkflowTitle }).ToList();
        }

        /// <summary>Why the lookup value lookupName cannot be deleted (what still uses it), or "" when nothing does.</summary>
        public string CheckAssociateLookupTypeCondition(string lookupName, List<LookupTypeEntity> associated, string deleteValue)
        {
            // A null or empty list means nothing uses the value and it can be deleted.
            if (associated == null || associated.Count == 0) return "";
            // For lookupName "Region", deleteValue "contract fields" and two users A and B this
            // gives "Cannot delete Region as it is used in contract fields: A, B".
            return "Cannot delete " + lookupName + " as it is used in " + deleteValue + ": " + string.Join(", ", associated.Select(a => a.Name));
        }
        #endregion

        #region Contract statuses
        public ContractStatusEntity GetContractStatusDetails(string id)
        {
            return Row<ContractStatusEntity>("ContractStatus", id);
        }

        public object GetContractStatusMasterData()
        {
            // Statuses come back in DisplayOrder.
            return Rows<ContractStatusEntity>("ContractStatus").OrderBy(s => s.DisplayOrder).ToList();
        }

        /// <summary>Adds the status and returns its Id, or 0 when the status is empty or the account already has it.</summary>
        public int AddContractMasterStatus(ContractStatusEntity status)
        {
            // The duplicate check compares the trimmed status with stored ones ignoring case, so "
            // Draft " is refused when "draft" exists.
            if (string.IsNullOrWhiteSpace(status.Status) || Rows<ContractStatusEntity>("ContractStatus").Any(s => string.Equals(s.Status, status.Status.Trim(), StringComparison.OrdinalIgnoreCase)))
                return 0;
            status.PartitionKey = AccountID;
            // Id comes from NextId, which reads the table again, so the account's rows are loaded
            // once for the check above and once here.
            status.Id = NextId<ContractStatusEntity>("ContractStatus");
            status.Status = status.Status.Trim();
            status.Active = true;
            // The caller fills UpdatedBy; on a new row it becomes CreatedBy as well.
            status.CreatedBy = status.UpdatedBy;
            // Created and Modified share one timestamp on a new row.
            status.Created = status.Modified = DateTime.UtcNow;
            // Returns the new Id so the caller can refer to the stored status; 0 means nothing was
            // stored.
            return objTableStorage.Insert("ContractStatus", status, false) != null ? status.Id : 0;
        }

        public bool UpdateContractMasterStatus(ContractStatusEntity status)
        {
            // Starts from the stored row so fields not copied below, such as Created, CreatedBy
            // and Active, keep their stored values.
            ContractStatusEntity stored = Row<ContractStatusEntity>("ContractStatus", status.RowKey);
            if (stored == null) return false;
            stored.Status = status.Status;
            stored.ToSign = status.ToSign;
            stored.UpdatedBy = status.UpdatedBy;
            stored.DisplayOrder = status.DisplayOrder;
            stored.Color = status.Color;
            stored.SubStatus = status.SubStatus;
            stored.Modified = DateTime.UtcNow;
            return objTableStorage.Replace("ContractStatus", stored, false) != null;
        }

        public string DeleteContractStatus(string id)
        {
            return Delete<ContractStatusEntity>("ContractStatus", id) ? "Contract status deleted successfully." : "Contract status not found.";
        }

        /// <summary>The form shown at the status, 0 when none is linked.</summary>
        public int GetSubmitFormId(int contractStatusId)
        {
            // FirstOrDefault on an int gives 0 when no StatusForms row has the status.
            return Rows<StatusFormEntity>("StatusForms").Where(f => f.StatusId == contractStatusId).Select(f => f.FormId).FirstOrDefault();
        }

        /// <summary>The form's row (its InstanceGuid), or an empty one when the form has none.</summary>
        public StatusFormEntity GetFormGuid(int formId)
        {
            // Never returns null: when no row has the form with a non-empty InstanceGuid, a new
            // empty entity comes back.
            return Rows<StatusFormEntity>("StatusForms").FirstOrDefault(f => f.FormId == formId && !string.IsNullOrEmpty(f.InstanceGuid)) ?? new StatusFormEntity();
        }
        #endregion

        #region Milestones and projects
        public object GetDefaultMilestoneMasterData()
        {
            return Rows<DefaultMilestoneEntity>("DefaultMilestones").OrderBy(m => m.DisplayOrder).ToList();
        }

        public object GetDefaultMilestoneValuesByCode(string code)
        {
            // Milestones are matched on Code ignoring case.
            return Rows<DefaultMilestoneEntity>("DefaultMilestones").Where(m => string.Equals(m.Code, code, StringComparison.OrdinalIgnoreCase)).ToList();
        }

        /// <summary>Adds the milestone; false when its code or name is empty or already used in the account.</summary>
        public bool AddDefaultMilestoneDetail(DefaultMilestoneEntity milestone)
        {
            // Both code and name must be non-blank and unused in the account, each compared
            // trimmed and ignoring case.
            if (string.IsNullOrWhiteSpace(milestone.Code) || string.IsNullOrWhiteSpace(milestone.Name)
                || Rows<DefaultMilestoneEntity>("DefaultMilestones").Any(m => string.Equals(m.Code, milestone.Code.Trim(), StringComparison.OrdinalIgnoreCase) || string.Equals(m.Name, milestone.Name.Trim(), StringComparison.OrdinalIgnoreCase)))
                return false;
            milestone.PartitionKey = AccountID;
            milestone.Id = NextId<DefaultMilestoneEntity>("DefaultMilestones");
            milestone.Code = milestone.Code.Trim();
            milestone.Name = milestone.Name.Trim();
            milestone.Created = milestone.Modified = DateTime.UtcNow;
            // Returns false both when the input is refused above and when the insert fails.
            return objTableStorage.Insert("DefaultMilestones", milestone, false) != null;
        }

        public bool UpdateDefaultMilestoneDetail(DefaultMilestoneEntity milestone)
        {
            DefaultMilestoneEntity stored = Row<DefaultMilestoneEntity>("DefaultMilestones", milestone.RowKey);
            if (stored == null) return false;
            stored.Code = milestone.Code;
            stored.Name = milestone.Name;
            stored.Description = milestone.Description;
            stored.DisplayOrder = milestone.DisplayOrder;
            stored.IsActive = milestone.IsActive;
            stored.Modified = DateTime.UtcNow;
            // Code and Name are copied without the trimming and duplicate checks that the add
            // applies.
            return objTableStorage.Replace("DefaultMilestones", stored, false) != null;
        }

        /// <summary>Deletes the milestone unless a project is at it.</summary>
        public string DeleteDefaultMilestoneDetail(string id)
        {
            // Compares the project's MilestoneId as text with the given Id, so "5" matches
            // milestone 5 but "05" does not.
            if (Rows<ProjectEntity>("Projects").Any(p => p.MilestoneId.ToString() == id))
                return "Cannot delete the milestone as a project is linked to it.";
            return Delete<DefaultMilestoneEntity>("DefaultMilestones", id) ? "Milestone deleted successfully." : "Milestone not found.";
        }

        /// <summary>The projects at the milestone whose code is given.</summary>
        public object GetProjectMilestoneValuesByCode(string code)
        {
            // Several milestones can match the code ignoring case; projects at any of them are
            // returned.
            var milestoneIds = Rows<DefaultMilestoneEntity>("DefaultMilestones").Where(m => string.Equals(m.Code, code, StringComparison.OrdinalIgnoreCase)).Select(m => m.Id).ToList();
            return Rows<ProjectEntity>("Projects").Where(p => milestoneIds.Contains(p.MilestoneId)).ToList();
        }

        /// <summary>The milestone the project is at.</summary>
        public object GetProjectMilestoneMasterDataById(int projectId)
        {
            ProjectEntity project = Row<ProjectEntity>("Projects", projectId.ToString());
            // When the project is missing the filter matches nothing and an empty list comes back.
            return Rows<DefaultMilestoneEntity>("DefaultMilestones").Where(m => project != null && m.Id == project.MilestoneId).ToList();
        }

        public object GetProjectMasterData()
        {
            return Rows<ProjectEntity>("Projects").ToList();
        }

        public ProjectEntity GetProjectDetails(string id)
        {
            return Row<ProjectEntity>("Projects", id);
        }

        public ProjectEntity GetMilestoneDetails(string id)
        {
            return Row<ProjectEntity>("Projects", id);
        }

        public bool AddProjectDetail(ProjectEntity project)
        {
            // A new project has no duplicate check; it only gets the account, the next Id and
            // timestamps.
            project.PartitionKey = AccountID;
            project.Id = NextId<ProjectEntity>("Projects");
            // Dates left at DateTime.MinValue are stored as no date.
            project.OverDue = DateOrNull(project.OverDue);
            project.ActualStartDate = DateOrNull(project.ActualStartDate);
            project.ActualEndDate = DateOrNull(project.ActualEndDate);
            project.Created = project.Modified = DateTime.UtcNow;
            return objTableStorage.Insert("Projects", project, false) != null;
        }

        public bool UpdateProjectDetail(ProjectEntity project)
        {
            ProjectEntity stored = Row<ProjectEntity>("Projects", project.RowKey);
            if (stored == null) return false;
            // Only the fields listed here take the caller's values; Created and the rest keep what
            // is stored.
            stored.OverDue = DateOrNull(project.OverDue);
            stored.Progress = project.Progress;
            stored.Description = project.Description;
            stored.MilestoneId = project.MilestoneId;
            stored.CaseId = project.CaseId;
            stored.ActualStartDate = DateOrNull(project.ActualStartDate);
            stored.ActualEndDate = DateOrNull(project.ActualEndDate);
            stored.Modified = DateTime.UtcNow;
            return objTableStorage.Replace("Projects", stored, false) != null;
        }

        public string DeleteProject(int id)
        {
            return Delete<ProjectEntity>("Projects", id.ToString()) ? "Project deleted successfully." : "Project not found.";
        }
        #endregion

        #region Contract fields
        public object GetContractFieldMasterData(string sortColumn, string sortOrder, int recordOffset, int pageSize, string searchText)
        {
            return Page(Rows<ContractFieldsEntity>("ContractFields"), sortColumn, sortOrder, recordOffset, pageSize, searchText);
        }

        /// <summary>Adds the field; false when its title is empty or already used in the account.</summary>
        public bool AddContractField(ContractFieldsEntity field)
        {
            if (string.IsNullOrWhiteSpace(field.Title) || Rows<ContractFieldsEntity>("ContractFields").Any(f => string.Equals(f.Title, field.Title.Trim(), StringComparison.OrdinalIgnoreCase)))
                return false;
            field.PartitionKey = AccountID;
            field.Id = NextId<ContractFieldsEntity>("ContractFields");
            field.Title = field.Title.Trim();
            // Null custom texts are stored as "", so the non-blank test on CustomLookups in
            // GetLookupTypeMasterData skips such fields.
            field.CustomTitle = field.CustomTitle ?? "";
            field.CustomLookups = field.CustomLookups ?? "";
            field.CreatedBy = field.UpdatedBy;
            field.Created = field.Modified = DateTime.UtcNow;
            return objTableStorage.Insert("ContractFields", field, false) != null;
        }

        public bool UpdateContractField(ContractFieldsEntity field)
        {
            ContractFieldsEntity stored = Row<ContractFieldsEntity>("ContractFields", field.RowKey);
            // A blank title refuses the update, as it does on add; the title is stored trimmed.
            if (stored == null || string.IsNullOrWhiteSpace(field.Title)) return false;
            stored.Title = field.Title.Trim();
            stored.CustomTitle = field.CustomTitle ?? "";
            stored.CustomLookups = field.CustomLookups ?? "";
            stored.UpdatedBy = field.UpdatedBy;
            stored.Modified = DateTime.UtcNow;
            return objTableStorage.Replace("ContractFields", stored, false) != null;
        }

        public string DeleteContractField(string id)
        {
            // Returns a message for display instead of a flag, like the other delete methods.
            return Delete<ContractFieldsEntity>("ContractFields", id) ? "Deleted successfully." : "Record not found.";
        }
        #endregion
    }
}
