/*
 * Holds one lookup type: its TypeName, the ContractArea it belongs to, its creator and nullable
 * Created and Modified times. It is a plain class, not a TableEntity, so it has no row keys.
 */
using Microsoft.WindowsAzure.Storage.Table;
using System;

namespace Cyvivik.eContracts365.TableEntities
{
    public class LookupType
    {
        public LookupType()
        {
            TypeName = "";
            ContractArea = "";            
            CreatedBy = "";
        }

        public string TypeName { get; set; }
        public string ContractArea { get; set; }
        public string CreatedBy { get; set; }
        public DateTime? Modified { get; set; }
        public DateTime? Created { get; set; }

    }
}
