using Cyvivik.eContracts365.General;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.TableEntities;
using Microsoft.WindowsAzure.Storage.Table;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cyvivik.eContracts365.ProjectManager
{
    /// <summary>
    /// The forms of the project setup ("StatusForms"), for the account of the session.
    /// </summary>
    public class ProjectSetupManager
    {
        TableStorageHandler objTableStorage = new TableStorageHandler();

        /// <summary>The submit conditions of the form, at the given status (any status for 0).</summary>
        public List<StatusFormEntity> GetSubmitCondition(int contractStatusId, int formId)
        {
            return GeneralHandler.SessionAccountRows<StatusFormEntity>(objTableStorage, "StatusForms").Where(f => f.FormId == formId && (contractStatusId == 0 || f.StatusId == contractStatusId) && !string.IsNullOrWhiteSpace(f.SubmitCondition)).ToList();
        }
    }
}
