/*
 * Defines one selectable contract term type with an internal name, a display name, an enabled
 * switch, help text and audit fields. isEnabled starts false.
 */
using System;
using Microsoft.WindowsAzure.Storage.Table;

namespace Cyvivik.eContracts365.TableEntities
{
        public class ContractTermTypeEntity : TableEntity
            {
              public ContractTermTypeEntity()
                {
                    ContractTermName = "";
                    ContractTermDisplayName = "";
                    isEnabled = false;
                    CreatedBy = "";
                    ModifiedBy = "";
                HelpText = "";
                    
                }
                public string ContractTermName   { get; set; }
                public string ContractTermDisplayName  { get; set; }
                public Boolean isEnabled   { get; set; }
                public string CreatedBy   { get; set; }
                /// <summary>
                /// Created and Modified are non-nullable and hold DateTime.MinValue until assigned,
                /// so both need real values before the row is written.
                /// </summary>
                public DateTime Created  { get; set; }
                public string ModifiedBy { get; set; }
                public DateTime Modified  { get; set; }
                public string HelpText { get; set; }
                
            }

}
