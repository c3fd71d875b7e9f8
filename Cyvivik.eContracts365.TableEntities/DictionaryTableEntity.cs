using System;
using System.Collections;
using System.Collections.Generic;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Table;

namespace Cyvivik.eContracts365.TableEntities
{
    /// <summary>
    /// A row read and written as a whole: every column of the stored row is kept by name, so
    /// columns that no entity class declares (custom contract, request and counterparty fields)
    /// are read, changed and written back. PartitionKey, RowKey, Timestamp and ETag stay in
    /// TableEntity and are not in the dictionary. A new row starts with no columns, so callers
    /// test ContainsKey before they read a column or Add a missing one.
    /// </summary>
    public abstract class DictionaryTableEntity : TableEntity, IDictionary<string, EntityProperty>
    {
        private IDictionary<string, EntityProperty> properties;

        protected DictionaryTableEntity()
        {
            properties = new Dictionary<string, EntityProperty>();
        }

        /// <summary>
        /// Keeps all columns that the storage client read, instead of filling declared properties.
        /// </summary>
        public override void ReadEntity(IDictionary<string, EntityProperty> properties, OperationContext operationContext)
        {
            this.properties = properties ?? new Dictionary<string, EntityProperty>();
        }

        /// <summary>
        /// Writes exactly the columns held, with their own types.
        /// </summary>
        public override IDictionary<string, EntityProperty> WriteEntity(OperationContext operationContext)
        {
            return properties;
        }

        /// <summary>
        /// Adds a text column. Like Dictionary.Add, it throws if the column is already there.
        /// </summary>
        public void Add(string key, string value)
        {
            properties.Add(key, new EntityProperty(value));
        }

        /// <summary>
        /// Adds a Double column; throws if the column is already there.
        /// </summary>
        public void Add(string key, double? value)
        {
            properties.Add(key, new EntityProperty(value));
        }

        /// <summary>
        /// Adds a DateTime column; a null date still makes a DateTime column, so its
        /// DateTimeOffsetValue can be set later. Throws if the column is already there.
        /// </summary>
        public void Add(string key, DateTime? value)
        {
            properties.Add(key, new EntityProperty(value));
        }

        /// <summary>
        /// The column by name, or null when the row has no such column (callers such as the
        /// ReportManager filters test row["Column"] == null for a missing column).
        /// </summary>
        public EntityProperty this[string key]
        {
            get { EntityProperty value; return properties.TryGetValue(key, out value) ? value : null; }
            set { properties[key] = value; }
        }

        public ICollection<string> Keys
        {
            get { return properties.Keys; }
        }

        public ICollection<EntityProperty> Values
        {
            get { return properties.Values; }
        }

        public int Count
        {
            get { return properties.Count; }
        }

        public bool IsReadOnly
        {
            get { return false; }
        }

        public void Add(string key, EntityProperty value)
        {
            properties.Add(key, value);
        }

        public void Add(KeyValuePair<string, EntityProperty> item)
        {
            properties.Add(item);
        }

        public void Clear()
        {
            properties.Clear();
        }

        public bool Contains(KeyValuePair<string, EntityProperty> item)
        {
            return properties.Contains(item);
        }

        public bool ContainsKey(string key)
        {
            return properties.ContainsKey(key);
        }

        public void CopyTo(KeyValuePair<string, EntityProperty>[] array, int arrayIndex)
        {
            properties.CopyTo(array, arrayIndex);
        }

        public bool Remove(string key)
        {
            return properties.Remove(key);
        }

        public bool Remove(KeyValuePair<string, EntityProperty> item)
        {
            return properties.Remove(item);
        }

        public bool TryGetValue(string key, out EntityProperty value)
        {
            return properties.TryGetValue(key, out value);
        }

        public IEnumerator<KeyValuePair<string, EntityProperty>> GetEnumerator()
        {
            return properties.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return properties.GetEnumerator();
        }
    }
}
