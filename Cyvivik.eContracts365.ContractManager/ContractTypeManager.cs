using Cyvivik.eContracts365.General;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.TableEntities;
using Microsoft.WindowsAzure.Storage.Table;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cyvivik.eContracts365.ContractManager
{
    /// <summary>
    /// The field mapping of the account of the session: the "Mapping" lookup type ("LookupTypes"), the mapped
    /// contract fields ("MappingFields", keyed by their mapping column CustomTitle) and the column-to-field record
    /// ("MappingInformation", row "Mapping").
    /// </summary>
    public class ContractTypeManager
    {
        TableStorageHandler objTableStorage = new TableStorageHandler();

        private string AccountID
        {
            get { return Convert.ToString(GeneralHandler.SessionGet("AccountID")); }
        }

        private List<T> Rows<T>(string tableName) where T : ITableEntity, new()
        {
            return GeneralHandler.SessionAccountRows<T>(objTableStorage, tableName);
        }

        public MappingInformationEntity getMappingInformation()
        {
            return Rows<MappingInformationEntity>("MappingInformation").FirstOrDefault(m => m.RowKey == "Mapping") ?? new MappingInformationEntity();
        }

        /// <summary>The "Mapping" lookup type, added with an empty mapping group the first time.</summary>
        public List<LookupTypeEntity> FetchMappingValues()
        {
            List<LookupTypeEntity> mapping = Rows<LookupTypeEntity>("LookupTypes").Where(l => l.Name == "Mapping").ToList();
            if (mapping.Count == 0)
            {
                LookupTypeEntity lookupType = new LookupTypeEntity { PartitionKey = AccountID, RowKey = "Mapping", Name = "Mapping", LookupTypeJson = "<LookupTypes><LookupTypeGroup><LookupType>Mapping</LookupType></LookupTypeGroup></LookupTypes>" };
                objTableStorage.Insert("LookupTypes", lookupType, false);
                mapping.Add(lookupType);
            }
            return mapping;
        }

        public bool UpdateMappingFieldValues(LookupTypeEntity lookupType)
        {
            return objTableStorage.ReplaceOrInsert("LookupTypes", lookupType, false) != null;
        }

        /// <summary>The account's contract fields with the given titles, in the order of the titles.</summary>
        public IEnumerable<ContractFieldsEntity> getMappingValues(string[] titles)
        {
            List<ContractFieldsEntity> fields = Rows<ContractFieldsEntity>("ContractFields");
            return titles.Select(t => fields.FirstOrDefault(f => string.Equals(f.Title, t, StringComparison.OrdinalIgnoreCase))).Where(f => f != null).ToList();
        }

        /// <summary>The mapped fields already stored for the given titles.</summary>
        public IEnumerable<ContractFieldsEntity> GetMappingValues(string[] titles)
        {
            return Rows<ContractFieldsEntity>("MappingFields").Where(f => titles.Contains(f.Title, StringComparer.OrdinalIgnoreCase)).ToList();
        }

        public bool addMappingValues(ContractFieldsEntity field)
        {
            return updateMappingValues(field);
        }

        /// <summary>Stores the field under its mapping column (CustomTitle).</summary>
        public bool updateMappingValues(ContractFieldsEntity field)
        {
            field.PartitionKey = AccountID;
            field.RowKey = field.CustomTitle;
            field.Created = field.Modified = DateTime.UtcNow;
            return objTableStorage.ReplaceOrInsert("MappingFields", field, false) != null;
        }
    }
}
