/*
 * Manages two kinds of data for the CounterpartyManager class in Azure Table storage:
 * relationships between counterparties, and custom counterparty field definitions. Each
 * relationship is stored as a pair of rows in RelatedCounterparties, one for each direction. Each
 * row's RelatedRowKey holds the other row's RowKey, and create, update and delete all act on both
 * rows. Field definitions live in CounterpartyFields, partitioned by account. Updating or deleting
 * a field also edits the report and search field lists, which are kept as XML text in the
 * account's GlobalFieldConfiguration, and deleting also strips the field from saved CounterParty
 * reports. Every method shares the lazily created objTableStorage and objErrorLog fields, and logs
 * exceptions raised in its body instead of throwing them.
 */
#region using

using System;
using System.Collections.Generic;
using System.Linq;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.TableEntities;
using System.Xml.Serialization;
using System.IO;
using Microsoft.WindowsAzure.Storage.Table;
using System.Xml.Linq;
using LinqKit;
using System.Web;
#endregion

namespace Cyvivik.eContracts365.CounterpartyManager
{
    public partial class CounterpartyManager
    {
        #region Counterparty

        #region Public Methods


        /// <summary>
        /// Deletes the relation to the given Counterparty
        /// </summary>
        public bool DeleteRelatedCounterparty(string tenantID, string relatedCounterpartyID)
        {
            // Returns true once the first row has been found and deleted, whether or not its
            // mirror row still exists. Returns false when no row matches relatedCounterpartyID or
            // when any step throws.
            bool result = false;
            try
            {
                RelatedCounterpartyEntity relatedCounterpartyEntity = null;
                // Gets Row details using CounterpartyID
                relatedCounterpartyEntity = GetRelatedCounterpartyDetail(tenantID, relatedCounterpartyID);
                // objTableStorage is a shared field created on first use. Each method here checks
                // it the same way before touching storage.
                if (objTableStorage == null) { objTableStorage = new TableStorageHandler(); }
                // A null here means the ID matched no row for this tenant, so nothing is deleted
                // and the result stays false.
                if (relatedCounterpartyEntity != null)
                {
                    // this is to rowkey of the related
                    string thisRowkey = relatedCounterpartyEntity.RelatedRowKey;

                    // this is to delete first record which was created first.
                    objTableStorage.Delete("RelatedCounterparties", relatedCounterpartyEntity, true);  // pass True to save changes

                    // this is to delete second record which was created second.
                    // second record will be updated with current primary key value.
                    relatedCounterpartyEntity = GetRelatedCounterpartyDetail(tenantID, thisRowkey);
                    // The mirror row is looked up by the first row's RelatedRowKey, the same way
                    // the first row was looked up by relatedCounterpartyID. If the mirror is
                    // already gone, the method still reports success.
                    if (relatedCounterpartyEntity != null)
                    {
                        objTableStorage.Delete("RelatedCounterparties", relatedCounterpartyEntity, true);  // pass True to save changes
                    }
                    result = true;
                }
            }
            catch (Exception ex)
            {
                // Failures are logged at Critical priority with relatedCounterpartyID as detail.
                // If the first delete succeeded before the throw, the mirror row can remain
                // stored.
                if (objErrorLog == null) { objErrorLog = new eContracts365ErrorLog(); }
                objErrorLog.LogError(ex, "General : DeleteRelatedCounterparty", tenantID, LogPriority.Critical.ToString(), ModuleType.Counterparty.ToString(), LogType.Exception.ToString(),
                    new string[] { relatedCounterpartyID });
            }
            return result;
        }
        /// <summary>
        /// Updates the given Counterparty's Related Counterparty
        /// </summary>
        public bool UpdateRelatedCounterparty(string tenantID, RelatedCounterpartyEntity relatedCounterpartyEntity)
        {
            // Writes the caller's row first, then derives the mirror row from the same object and
            // writes it. Example: for A→B with RelationshipType Parent and RelatedRowKey k2, the
            // first merge updates A's row. The second merge writes row k2 with CounterpartyID B,
            // RelatedCounterpartyID A, RelationshipType Subsidiary and RelatedRelationshipType
            // Parent.
            bool result = false;
            try
            {
                if (objTableStorage == null) { objTableStorage = new TableStorageHandler(); }
                // this sets respective partition and row keys
                relatedCounterpartyEntity.PartitionKey = tenantID;                
                // An ETag of "*" makes the merge unconditional, so it overwrites the stored row
                // regardless of changes saved since the caller read it.
                relatedCounterpartyEntity.ETag = "*";

                // this updates current row.
                objTableStorage.Merge("RelatedCounterparties", relatedCounterpartyEntity, true);

                // this is to start updation of second record.
                // for the second record, primary key and related primary keys will be swapped.
                string thisRowKey = relatedCounterpartyEntity.RowKey;
                // The caller's entity is modified in place: after this call it holds the mirrored
                // row's keys, IDs, titles and relationship types, not the values that were passed in.
                relatedCounterpartyEntity.RowKey = relatedCounterpartyEntity.RelatedRowKey;
                relatedCounterpartyEntity.RelatedRowKey = thisRowKey;
                string thisCounterpartyID = relatedCounterpartyEntity.CounterpartyID;
                string thisCounterpartyTitle = relatedCounterpartyEntity.CounterpartyTitle;
                string thisRelationshipType = relatedCounterpartyEntity.RelationshipType;
                relatedCounterpartyEntity.CounterpartyID = relatedCounterpartyEntity.RelatedCounterpartyID;
                relatedCounterpartyEntity.CounterpartyTitle = relatedCounterpartyEntity.RelatedCounterpartyTitle;
                relatedCounterpartyEntity.RelatedCounterpartyID = thisCounterpartyID;
                relatedCounterpartyEntity.RelatedCounterpartyTitle = thisCounterpartyTitle;

                // Maps each of the eight known types to its reverse. Any other value is left as it
                // is, so both rows then carry the same RelationshipType.
                switch (relatedCounterpartyEntity.RelationshipType)
                {
                    case "Parent":
                        relatedCounterpartyEntity.RelationshipType = "Subsidiary";
                        break;
                    case "Subsidiary":
                        relatedCounterpartyEntity.RelationshipType = "Parent";
                        break;
                    case "Supplier":
                        relatedCounterpartyEntity.RelationshipType = "Customer";
                        break;
                    case "Customer":
                        relatedCounterpartyEntity.RelationshipType = "Supplier";
                        break;
                    case "Prime Contractor":
                        relatedCounterpartyEntity.RelationshipType = "Sub Contractor";
                        break;
                    case "Sub Contractor":
                        relatedCounterpartyEntity.RelationshipType = "Prime Contractor";
                        break;
                    case "Dissolved on Merger":
                        relatedCounterpartyEntity.RelationshipType = "Merged into";
                        break;
                    case "Merged into":
                        relatedCounterpartyEntity.RelationshipType = "Dissolved on Merger";
                        break;                    
                }
                
                // The mirror's RelatedRelationshipType records the original direction, so the row
                // holds both its own type and the type as seen from the other counterparty.
                relatedCounterpartyEntity.RelatedRelationshipType = thisRelationshipType;

                // The mirror row is addressed by the first row's former RelatedRowKey, now in
                // RowKey, with PartitionKey still set to the tenant. If this merge throws, the
                // first row is already written and the method returns false.
                objTableStorage.Merge("RelatedCounterparties", relatedCounterpartyEntity, true);
                result = true;
            }
            catch (Exception ex)
            {
                if (objErrorLog == null) { objErrorLog = new eContracts365ErrorLog(); }
                // The entity is serialised to XML as it stands at the moment of failure, so the
                // log can show already-swapped mirror values.
                StringWriter sw = new StringWriter();
                XmlSerializer serializer = new XmlSerializer(relatedCounterpartyEntity.GetType());
                serializer.Serialize(sw, relatedCounterpartyEntity);
                objErrorLog.LogError(ex, "CounterpartyManager : UpdateRelatedCounterparty", tenantID, LogPriority.Critical.ToString(), ModuleType.Counterparty.ToString(), LogType.Exception.ToString(),
                    new string[] { sw.ToString() });
            }
            return result;
        }
        /// <summary>
        /// Creates the given Counterparty's Related Counterparty
        /// </summary>
        /// <param name="ChildRelationshipType">ChildRelationshipType will be passed in ascending order. So, Child record will be inserted second</param>
        public bool CreateRelatedCounterparties(string tenantID, RelatedCounterpartyEntity relatedCounterpartiesEntity, string ChildRelationshipType)
        {
            // Inserts both rows of a new relationship. The first row keeps the caller's
            // RelationshipType. The second row gets ChildRelationshipType, so here the caller
            // supplies the reverse type instead of it being derived as in
            // UpdateRelatedCounterparty.
            bool result = false;
            try
            {                
                // Saved before the entity is reused for the second row, where this value becomes
                // RelatedRelationshipType.
                string thisRelatedRelationship = relatedCounterpartiesEntity.RelationshipType;
                if (objTableStorage == null) { objTableStorage = new TableStorageHandler(); }
                // 'RelatedID' of the record has to be stored in 'RowKey'
                string rowKey = objTableStorage.GenerateRowKey();
                //This is needed because this 'RowKey' has to be saved as 'RelatedRowKey' of the respective record.
                string relatedRowKey = objTableStorage.GenerateRowKey();

                //To 'Create'/'Insert' parent record (in 'RelatedCounterparties' table: 1st insert)
                
                string relatedCounterpartyID = relatedCounterpartiesEntity.RelatedCounterpartyID;
                // The related ID and title are kept in locals because the swap below overwrites
                // those properties before their values move into CounterpartyID and
                // CounterpartyTitle.
                string relatedCounterpartyTitle = relatedCounterpartiesEntity.RelatedCounterpartyTitle;
                relatedCounterpartiesEntity.PartitionKey = tenantID;
                relatedCounterpartiesEntity.RowKey = rowKey;
                relatedCounterpartiesEntity.RelatedRowKey = relatedRowKey;                
                // The first row's RelatedRelationshipType is written exactly as the caller set it;
                // only the second row gets that property assigned here.
                objTableStorage.InsertItem("RelatedCounterparties", relatedCounterpartiesEntity, true);

                //To 'Create'/'Insert' child record (in 'RelatedCounterparties' table: 2nd insert)
                relatedCounterpartiesEntity.RowKey = relatedRowKey;
                // The same object is changed and inserted again, with keys, IDs and titles
                // swapped. Example: with keys r1 and r2 and a relation A→B, row r1 is A with
                // RelatedRowKey r2, and row r2 is B with RelatedRowKey r1. After the method
                // returns, the caller's object holds the r2 values.
                relatedCounterpartiesEntity.RelatedRowKey = rowKey;
                relatedCounterpartiesEntity.RelatedCounterpartyID = relatedCounterpartiesEntity.CounterpartyID;
                relatedCounterpartiesEntity.RelatedCounterpartyTitle = relatedCounterpartiesEntity.CounterpartyTitle;
                relatedCounterpartiesEntity.CounterpartyID = relatedCounterpartyID;
                relatedCounterpartiesEntity.CounterpartyTitle = relatedCounterpartyTitle;
                relatedCounterpartiesEntity.RelationshipType = ChildRelationshipType;                
                relatedCounterpartiesEntity.RelatedRelationshipType = thisRelatedRelationship;
                // If this insert throws, row r1 stays stored without a partner and the method
                // returns false.
                objTableStorage.InsertItem("RelatedCounterparties", relatedCounterpartiesEntity, true);
                result = true;
            }
            catch (Exception ex)
            {
                if (objErrorLog == null) { objErrorLog = new eContracts365ErrorLog(); }
                StringWriter sw = new StringWriter();
                XmlSerializer serializer = new XmlSerializer(relatedCounterpartiesEntity.GetType());
                serializer.Serialize(sw, relatedCounterpartiesEntity);
                // ChildRelationshipType is logged next to the serialised entity because it is not
                // stored on the entity until the second insert is being prepared.
                objErrorLog.LogError(ex, "CounterpartyManager : CreateRelatedCounterparties", tenantID, LogPriority.Critical.ToString(), ModuleType.Counterparty.ToString(), LogType.Exception.ToString(),
                    new string[] { sw.ToString(), ChildRelationshipType });
            }
            return result;
        }

        #endregion

        #region Counetrparty Fields
        /// <summary>
        /// Selects the fields that are not in the Primary Group.
        /// </summary>
        public IEnumerable<CounterpartyFieldsEntity> GetCounterpartyFieldsWithoutBasicGroup(string accountID)
        {
            // Returns null only when an exception is raised inside this method.
            IEnumerable<CounterpartyFieldsEntity> counterpartyFieldsEntity = null;

            try
            {
                if (objTableStorage == null) { objTableStorage = new TableStorageHandler(); }

                CloudTable cloudTable = objTableStorage.GetTableReference("CounterpartyFields");

                // Creating the table when it is missing lets a new account run the query against
                // an empty table instead of failing.
                cloudTable.CreateIfNotExists();

                // Selects this account's rows whose FieldGroup is anything other than "Primary
                // Fields", sorted by FieldDisplayName. ExecuteQuery and OrderBy run lazily, so the
                // table read happens when the caller enumerates the result, after this try block
                // has exited.
                var query = new TableQuery<CounterpartyFieldsEntity>().Where(
                    TableQuery.CombineFilters(
                        TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID),
                            TableOperators.And,
                            TableQuery.GenerateFilterCondition("FieldGroup", QueryComparisons.NotEqual, "Primary Fields")
                            )
                            );
                // Sort the records based on DisplayName
                counterpartyFieldsEntity = cloudTable.ExecuteQuery(query).OrderBy(a => a.FieldDisplayName);

            }
            catch (Exception ex)
            {
                if (objErrorLog == null) { objErrorLog = new eContracts365ErrorLog(); }

                objErrorLog.LogError(ex, "CounterpartyManager : GetCounterpartyFieldsWithoutBasicGroup", accountID, LogPriority.Warning.ToString(),
                    ModuleType.Counterparty.ToString(), LogType.Exception.ToString());
            }
            return counterpartyFieldsEntity;
        }
        /// <summary>
        /// Returns the account's "Primary Fields" rows, sorted numerically by Order, and drops rows
        /// whose Order is empty. Example: Orders "10", "2" and "" give 2 then 10, where a text sort
        /// would put 10 first. Both the query and int.Parse run when the caller enumerates the
        /// result, so a non-numeric Order such as "x1" raises FormatException in the caller.
        /// </summary>
        public IEnumerable<CounterpartyFieldsEntity> GetCounterpartyFieldsPrimaryGroup(string accountID)
        {
            IEnumerable<CounterpartyFieldsEntity> counterpartyFieldsEntity = null;

            try
            {
                if (objTableStorage == null) { objTableStorage = new TableStorageHandler(); }

                CloudTable cloudTable = objTableStorage.GetTableReference("CounterpartyFields");

                cloudTable.CreateIfNotExists();

                var query = new TableQuery<CounterpartyFieldsEntity>().Where(
                    TableQuery.CombineFilters(
                        TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID),
                            TableOperators.And,
                            TableQuery.GenerateFilterCondition("FieldGroup", QueryComparisons.Equal, "Primary Fields")
                            )
                            );
                // Sort the records by Order, skipping empty values to avoid exceptions while sorting.
                counterpartyFieldsEntity = cloudTable.ExecuteQuery(query).Where(xx => (!string.IsNullOrEmpty(xx.Order))).OrderBy(a => int.Parse(a.Order));

            }
            catch (Exception ex)
            {
                if (objErrorLog == null) { objErrorLog = new eContracts365ErrorLog(); }

                objErrorLog.LogError(ex, "CounterpartyManager : GetCounterpartyFieldsPrimaryGroup", accountID, LogPriority.Warning.ToString(),
                    ModuleType.Counterparty.ToString(), LogType.Exception.ToString());
            }
            // Null is returned only when an exception is raised before the query object is built
            // and returned.
            return counterpartyFieldsEntity;
        }
        /// <summary>
        /// Uses the account as partition key and generates a fresh row key, so every call adds a
        /// new row even for an identical definition. On success, the caller's object keeps the
        /// generated RowKey.
        /// </summary>
        public bool AddCounterpartyField(string accountID, CounterpartyFieldsEntity counterpartyFieldsEntity)
        {
            bool result = false;

            try
            {
                if (objTableStorage == null) { objTableStorage = new TableStorageHandler(); }

                counterpartyFieldsEntity.PartitionKey = accountID;
                counterpartyFieldsEntity.RowKey = objTableStorage.GenerateRowKey();
                // Created and Modified come from two separate UtcNow reads.
                counterpartyFieldsEntity.Created = DateTime.UtcNow;
                counterpartyFieldsEntity.Modified = DateTime.UtcNow;

                objTableStorage.InsertItem("CounterpartyFields", counterpartyFieldsEntity, true);
                result = true;
            }
            catch (Exception ex)
            {
                if (objErrorLog == null) { objErrorLog = new eContracts365ErrorLog(); }
                StringWriter sw = new StringWriter();
                XmlSerializer serializer = new XmlSerializer(counterpartyFieldsEntity.GetType());
                serializer.Serialize(sw, counterpartyFieldsEntity);
                objErrorLog.LogError(ex, "CounterpartyManager : AddCounterpartyField", accountID, LogPriority.Critical.ToString(), ModuleType.Counterparty.ToString(), LogType.Exception.ToString(),
                    new string[] { sw.ToString() });
            }
            return result;
        }
        /// <summary>
        /// Returns nothing: a missing field or a storage failure is only logged, so the caller
        /// cannot tell whether anything was written.
        /// </summary>
        public void UpdateCounterpartyField(string accountID, string entityID, CounterpartyFieldsEntity counterpartyFieldsEntity)
        {
            try
            {
                if (objTableStorage == null) { objTableStorage = new TableStorageHandler(); }
                counterpartyFieldsEntity.PartitionKey = accountID;
                counterpartyFieldsEntity.RowKey = entityID;
                counterpartyFieldsEntity.ETag = "*";

                // Created, CreatedBy and FieldName are copied from the stored row, so callers can
                // change the display name, type and other properties but not the name or creation
                // data. If no row matches entityID, contractField is null, the next line throws
                // and nothing is written.
                CounterpartyFieldsEntity contractField = GetCounterpartyFieldDetails(accountID, entityID);
                counterpartyFieldsEntity.Created = contractField.Created;
                counterpartyFieldsEntity.CreatedBy = contractField.CreatedBy;
                counterpartyFieldsEntity.FieldName = contractField.FieldName;
                counterpartyFieldsEntity.Modified = DateTime.UtcNow;
                counterpartyFieldsEntity.ModifiedBy = "";

                // result records whether either XML list changed, so the configuration row is
                // written only when one of them did.
                GlobalFieldConfiguration objGlobalField = GetGlobalFields(accountID);
                Boolean result = false;
                if (objGlobalField != null)
                {
                    // The stored list is HTML-encoded and then only &lt; and &gt; are turned back
                    // into markup. Text characters such as & stay escaped, so XDocument.Parse
                    // accepts them.
                    if (objGlobalField.ReportCounterPartyFields != "" && objGlobalField.ReportCounterPartyFields != null)
                    {
                        string fieldtype = "";
                        string fielddisplayname = "";
                        string XMLcontent = Convert.ToString(objGlobalField.ReportCounterPartyFields);
                        XDocument xmldoc = new XDocument();
                        XMLcontent = HttpUtility.HtmlEncode(XMLcontent);
                        XMLcontent = XMLcontent.Replace("&lt;", "<").Replace("&gt;", ">");
                        xmldoc = XDocument.Parse(XMLcontent);
                        // Field names are compared trimmed and ignoring case. Every Field element
                        // needs a FieldName child, because reading Value on a missing element
                        // throws.
                        IEnumerable<XElement> detail = xmldoc.Descendants("Field")
                                .Where(x => x.Element("FieldName").Value.Trim().ToLower() == contractField.FieldName.Trim().ToLower());
                        // When several entries match, the display name and type of the last one
                        // are kept.
                        foreach (XElement fl in detail)
                        {
                            fielddisplayname = fl.Element("FieldDisplayName").Value;
                            fieldtype = fl.Element("FieldType").Value;
                        }
                        if (detail != null && detail.Count() > 0)
                        {
                            // The old entry is found by plain text, so it must appear exactly as
                            // FieldName, FieldDisplayName, FieldType with nothing between the
                            // tags. Values are HTML-encoded to match the encoded text; for
                            // example, a display name A&B is searched for as A&amp;B. Because
                            // FieldName was copied from the stored row, the old and new names are
                            // equal, and only the display name and type change.
                            XMLcontent = XMLcontent.Replace("<Field><FieldName>" + HttpUtility.HtmlEncode(contractField.FieldName) + "</FieldName><FieldDisplayName>" + HttpUtility.HtmlEncode(fielddisplayname) + "</FieldDisplayName><FieldType>" + HttpUtility.HtmlEncode(fieldtype) + "</FieldType></Field>", "<Field><FieldName>" + HttpUtility.HtmlEncode(counterpartyFieldsEntity.FieldName) + "</FieldName><FieldDisplayName>" + HttpUtility.HtmlEncode(counterpartyFieldsEntity.FieldDisplayName) + "</FieldDisplayName><FieldType>" + HttpUtility.HtmlEncode(counterpartyFieldsEntity.FieldType) + "</FieldType></Field>");
                            // Decoding returns the list to its stored text form before it is
                            // assigned back.
                            XMLcontent = HttpUtility.HtmlDecode(XMLcontent);
                            objGlobalField.ReportCounterPartyFields = XMLcontent;
                            result = true;
                        }
                    }

                    // Same steps as for the report list, applied to the search list.
                    if (objGlobalField.SearchCounterPartyFields != "" && objGlobalField.SearchCounterPartyFields != null)
                    {
                        string fieldtype = "";
                        string fielddisplayname = "";
                        string XMLcontent = Convert.ToString(objGlobalField.SearchCounterPartyFields);
                        XDocument xmldoc = new XDocument();
                        XMLcontent = HttpUtility.HtmlEncode(XMLcontent);
                        XMLcontent = XMLcontent.Replace("&lt;", "<").Replace("&gt;", ">");
                        xmldoc = XDocument.Parse(XMLcontent);
                        IEnumerable<XElement> detail = xmldoc.Descendants("Field")
                                .Where(x => x.Element("FieldName").Value.Trim().ToLower() == contractField.FieldName.Trim().ToLower());
                        foreach (XElement fl in detail)
                        {
                            fielddisplayname = fl.Element("FieldDisplayName").Value;
                            fieldtype = fl.Element("FieldType").Value;
                        }
                        if (detail != null && detail.Count() > 0)
                        {
                            XMLcontent = XMLcontent.Replace("<Field><FieldName>" + HttpUtility.HtmlEncode(contractField.FieldName) + "</FieldName><FieldDisplayName>" + HttpUtility.HtmlEncode(fielddisplayname) + "</FieldDisplayName><FieldType>" + HttpUtility.HtmlEncode(fieldtype) + "</FieldType></Field>", "<Field><FieldName>" + HttpUtility.HtmlEncode(counterpartyFieldsEntity.FieldName) + "</FieldName><FieldDisplayName>" + HttpUtility.HtmlEncode(counterpartyFieldsEntity.FieldDisplayName) + "</FieldDisplayName><FieldType>" + HttpUtility.HtmlEncode(counterpartyFieldsEntity.FieldType) + "</FieldType></Field>");
                            XMLcontent = HttpUtility.HtmlDecode(XMLcontent);
                            objGlobalField.SearchCounterPartyFields = XMLcontent;
                            result = true;
                        }
                    }
                }
                // The configuration is written before the field row. If that merge throws, the
                // field row is left unchanged.
                if (result == true)
                    objTableStorage.Merge("GlobalFieldConfiguration", objGlobalField, true);
                objTableStorage.Merge("CounterpartyFields", counterpartyFieldsEntity, true);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null) { objErrorLog = new eContracts365ErrorLog(); }
                StringWriter sw = new StringWriter();
                XmlSerializer serializer = new XmlSerializer(counterpartyFieldsEntity.GetType());
                serializer.Serialize(sw, counterpartyFieldsEntity);
                objErrorLog.LogError(ex, "CounterpartyManager : UpdateCounterpartyField", accountID, LogPriority.Critical.ToString(), ModuleType.Counterparty.ToString(), LogType.Exception.ToString(),
                    new string[] { entityID, sw.ToString() });
            }
        }
        /// <summary>
        /// Removes the field from the report and search lists and from saved CounterParty reports,
        /// then deletes its row last. A failure in any earlier step therefore leaves the field row
        /// in place, and the deletion can be run again.
        /// </summary>
        public void DeleteCounterpartyField(string accountID, string entityID)
        {
            try
            {
                if (objTableStorage == null) { objTableStorage = new TableStorageHandler(); }

                // If no row matches, this is null and the FieldName access below throws, so
                // nothing is changed.
                CounterpartyFieldsEntity contractFieldsEntity = GetCounterpartyFieldDetails(accountID, entityID);

                GlobalFieldConfiguration objGlobalField = GetGlobalFields(accountID);
                Boolean result = false;
                if (objGlobalField != null)
                {
                    if (objGlobalField.ReportCounterPartyFields != "" && objGlobalField.ReportCounterPartyFields != null)
                    {
                        string fieldtype = "";
                        string fielddisplayname = "";
                        string XMLcontent = Convert.ToString(objGlobalField.ReportCounterPartyFields);
                        XDocument xmldoc = new XDocument();
                        XMLcontent = HttpUtility.HtmlEncode(XMLcontent);
                        XMLcontent = XMLcontent.Replace("&lt;", "<").Replace("&gt;", ">");
                        xmldoc = XDocument.Parse(XMLcontent);
                        IEnumerable<XElement> detail = xmldoc.Descendants("Field")
                                .Where(x => x.Element("FieldName").Value.Trim().ToLower() == contractFieldsEntity.FieldName.Trim().ToLower());
                        foreach (XElement fl in detail)
                        {
                            fielddisplayname = fl.Element("FieldDisplayName").Value;
                            fieldtype = fl.Element("FieldType").Value;
                        }
                        if (detail != null && detail.Count() > 0)
                        {
                            // Same text match as in UpdateCounterpartyField, but the matched entry
                            // is replaced with an empty string, which drops it from the list.
                            XMLcontent = XMLcontent.Replace("<Field><FieldName>" + HttpUtility.HtmlEncode(contractFieldsEntity.FieldName) + "</FieldName><FieldDisplayName>" + HttpUtility.HtmlEncode(fielddisplayname) + "</FieldDisplayName><FieldType>" + HttpUtility.HtmlEncode(fieldtype) + "</FieldType></Field>", "");
                            XMLcontent = HttpUtility.HtmlDecode(XMLcontent);
                            objGlobalField.ReportCounterPartyFields = XMLcontent;
                            result = true;
                        }
                    }
                    // Same removal as for the report list, applied to the search list.
                    if (objGlobalField.SearchCounterPartyFields != "" && objGlobalField.SearchCounterPartyFields != null)
                    {
                        string fieldtype = "";
                        string fielddisplayname = "";
                        string XMLcontent = Convert.ToString(objGlobalField.SearchCounterPartyFields);
                        XDocument xmldoc = new XDocument();
                        XMLcontent = HttpUtility.HtmlEncode(XMLcontent);
                        XMLcontent = XMLcontent.Replace("&lt;", "<").Replace("&gt;", ">");
                        xmldoc = XDocument.Parse(XMLcontent);
                        IEnumerable<XElement> detail = xmldoc.Descendants("Field")
                                .Where(x => x.Element("FieldName").Value.Trim().ToLower() == contractFieldsEntity.FieldName.Trim().ToLower());
                        foreach (XElement fl in detail)
                        {
                            fielddisplayname = fl.Element("FieldDisplayName").Value;
                            fieldtype = fl.Element("FieldType").Value;
                        }
                        if (detail != null && detail.Count() > 0)
                        {
                            XMLcontent = XMLcontent.Replace("<Field><FieldName>" + HttpUtility.HtmlEncode(contractFieldsEntity.FieldName) + "</FieldName><FieldDisplayName>" + HttpUtility.HtmlEncode(fielddisplayname) + "</FieldDisplayName><FieldType>" + HttpUtility.HtmlEncode(fieldtype) + "</FieldType></Field>", "");
                            XMLcontent = HttpUtility.HtmlDecode(XMLcontent);
                            objGlobalField.SearchCounterPartyFields = XMLcontent;
                            result = true;
                        }
                    }
                }

                #region Remove the Columns from reports
                //When a Field is deleted, it has to be removed from the saved Reports as well,
                //otherwise Reports that use the deleted Field fail.
                if (!string.IsNullOrEmpty(contractFieldsEntity.FieldName.Trim().ToLower()))
                {
                    // Saved reports list their columns as Field elements that hold only a
                    // FieldName. A name made only of spaces trims to empty, so the check above
                    // skips this cleanup.
                    string FieldName = "<Field><FieldName>" + contractFieldsEntity.FieldName.Trim() + "</FieldName></Field>";
                    // objUtilityManager is not created on demand here, so it has to be set before
                    // this method runs. Rows are requested with ParentReportName and CounterParty
                    // as the filter arguments.
                    IEnumerable<UserSavedReportsEntity> savedReportsEntity = objUtilityManager.GetEntities<UserSavedReportsEntity>(accountID, "UserSavedReports", "ParentReportName", "CounterParty");
                    if (savedReportsEntity != null && savedReportsEntity.Count() > 0)
                    {
                        // The match ignores case, and only reports that contain this field are
                        // rewritten.
                        savedReportsEntity = savedReportsEntity.Where(c => c.ReportDisplayColumns.ToLower().Contains(FieldName.ToLower()));
                        if (savedReportsEntity != null && savedReportsEntity.Count() > 0)
                        {
                            foreach (UserSavedReportsEntity rep in savedReportsEntity)
                            {
                                // Each matching report is written back with its Field element for
                                // this name removed.
                                rep.ReportDisplayColumns = rep.ReportDisplayColumns.Replace(FieldName, "");
                                objTableStorage.Merge("UserSavedReports", rep, true);
                            }
                        }
                    }
                }
                #endregion
                // The configuration is merged only if a list changed. The field row is deleted
                // only after every earlier step has succeeded.
                if (result == true)
                    objTableStorage.Merge("GlobalFieldConfiguration", objGlobalField, true);
                objTableStorage.Delete("CounterpartyFields", contractFieldsEntity, true);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null) { objErrorLog = new eContracts365ErrorLog(); }

                objErrorLog.LogError(ex, "CounterpartyManager : DeleteCounterpartyField", accountID, LogPriority.Critical.ToString(), ModuleType.Counterparty.ToString(), LogType.Exception.ToString(),
                    new string[] { entityID });
            }
        }
        /// <summary>
        /// Point lookup by partition and row key. Returns null when no row matches or when an error
        /// occurs.
        /// </summary>
        public CounterpartyFieldsEntity GetCounterpartyFieldDetails(string accountID, string entityID)
        {
            CounterpartyFieldsEntity counterpartyFieldsEntity = null;

            try
            {
                if (objTableStorage == null) { objTableStorage = new TableStorageHandler(); }

                CloudTable cloudTable = objTableStorage.GetTableReference("CounterpartyFields");

                cloudTable.CreateIfNotExists();

                var query = new TableQuery<CounterpartyFieldsEntity>().Where(
                    TableQuery.CombineFilters(
                        TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID),
                            TableOperators.And,
                            TableQuery.GenerateFilterCondition("RowKey", QueryComparisons.Equal, entityID)
                            )
                            );

                // FirstOrDefault runs the query inside the try block, so storage errors here are
                // logged and not passed to the caller.
                counterpartyFieldsEntity = cloudTable.ExecuteQuery(query).FirstOrDefault();

            }
            catch (Exception ex)
            {
                if (objErrorLog == null) { objErrorLog = new eContracts365ErrorLog(); }

                objErrorLog.LogError(ex, "CounterpartyManager : GetCounterpartyFieldDetails", accountID, LogPriority.Warning.ToString(),
                    ModuleType.Counterparty.ToString(), LogType.Exception.ToString(), new string[] { entityID });
            }

            return counterpartyFieldsEntity;
        }
        #endregion
        #endregion
    }
}
