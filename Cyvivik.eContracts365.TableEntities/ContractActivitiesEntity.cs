/*
 * Describes one tracked action on a contract item as a table row and adds its own storage for the
 * elapsed time. The base TableEntity reflection reads and writes every other property. ReadEntity
 * and WriteEntity move TimeTaken as a 64-bit tick count, because the table service has no duration
 * type.
 */
using System;
using System.Collections.Generic;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Table;


namespace Cyvivik.eContracts365.TableEntities
{
    public class ContractActivitiesEntity : TableEntity
    {

        public ContractActivitiesEntity()
            {
              ItemTitle = "";
              ItemID = "";
              ParentItemID = "";
              ParentItemName = "";
              ContractID = "";
              Action = "";
              User = "";
              ItemStatus = "";
              ItemCategory = "";
            }

        public string ItemTitle { get; set; }
        public string ItemID { get; set; }
        public string ParentItemID { get; set; }
        public string ParentItemName { get; set; }
        public string ContractID { get; set; }
        public string Action { get; set; }
        public DateTime? ActionStartDate { get; set; }
        public DateTime? ActionEndDate { get; set; }
        public string User { get; set; }
        public string ItemStatus { get; set; }
        public string ItemCategory { get; set; }
        /// <summary>
        /// Base reflection skips TimeSpan, so this value is persisted only by the two overrides
        /// below, under the key TimeTaken.
        /// </summary>
        public TimeSpan? TimeTaken { get; set; }

        public override void ReadEntity(IDictionary<string, EntityProperty> properties, OperationContext operationContext)
        {
            base.ReadEntity(properties, operationContext);
            EntityProperty timeTaken;
            // Only a non-null Int64 is accepted. Any other stored type or a null leaves TimeTaken
            // as it was, which is null on a fresh instance.
            if (properties.TryGetValue("TimeTaken", out timeTaken) && timeTaken.PropertyType == EdmType.Int64 && timeTaken.Int64Value.HasValue)
            {
                TimeTaken = TimeSpan.FromTicks(timeTaken.Int64Value.Value);
            }
        }

        public override IDictionary<string, EntityProperty> WriteEntity(OperationContext operationContext)
        {
            IDictionary<string, EntityProperty> properties = base.WriteEntity(operationContext);
            if (TimeTaken.HasValue)
            {
                // For example, 1.5 hours is 54,000,000,000 ticks, and ReadEntity turns that number
                // back into 1:30:00. When TimeTaken is null, no key is written.
                properties["TimeTaken"] = new EntityProperty((long?)TimeTaken.Value.Ticks);
            }
            return properties;
        }

    }
}
