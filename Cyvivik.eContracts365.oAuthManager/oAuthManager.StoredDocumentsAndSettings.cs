/*
 * Reads and writes account-scoped records in Azure Table Storage: contract-type metadata, document
 * library settings, contract documents and users, each using the account ID as partition key.
 * Every method creates the shared table storage handler field on first use if it is still null.
 * All methods except one create the shared error log in the same way. Exceptions are caught rather
 * than thrown, so callers see null or false on failure. The three read methods create their table
 * if it is absent before querying, and on failure the write methods that log serialize the
 * entities they tried to save into the log entry.
 */
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.TableEntities;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Table;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace Cyvivik.eContracts365.oAuthManager
{
  public partial class oAuthManager
  {
    /// <summary>
    /// Returns the field definitions of one contract type for an account, parsed from XML stored as
    /// UTF-8 bytes on the table row. The result is null when the metadata is empty, the XML has no
    /// root, or any step throws.
    /// </summary>
    public List<ContractTypeMetadata> GetContractTypeMetadataByType(string accountID, string contractTypeName)
    {
      ContractTypesEntity contractTypesEntity = null;
      List<ContractTypeMetadata> contractTypeMetadataList = null;
      try
      {
        if (this.objTableStorage == null)
          this.objTableStorage = new TableStorageHandler();
        CloudTable tableReference = this.objTableStorage.GetTableReference("ContractTypes");
        tableReference.CreateIfNotExists((TableRequestOptions) null, (OperationContext) null);
        // The account ID narrows the query to one partition, and ContractType is matched as an
        // ordinary property within it.
        TableQuery<ContractTypesEntity> query = new TableQuery<ContractTypesEntity>().Where(TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey", "eq", accountID), "and", TableQuery.GenerateFilterCondition("ContractType", "eq", contractTypeName)));
        // First throws when no row matches; that exception is caught and logged and the method
        // returns null. When several rows match, only the first one returned is used.
        contractTypesEntity = tableReference.ExecuteQuery<ContractTypesEntity>(query, (TableRequestOptions) null, (OperationContext) null).First<ContractTypesEntity>();

        // The text is rebuilt from the byte column. A null byte column gives an empty string,
        // which skips parsing and leaves the result null.
        if (contractTypesEntity.MetadataInBytes != null)
          contractTypesEntity.Metadata = Encoding.UTF8.GetString(contractTypesEntity.MetadataInBytes);
        else
          contractTypesEntity.Metadata = "";
        string metadata = Convert.ToString(contractTypesEntity.Metadata);
        if (!string.IsNullOrEmpty(metadata))
        {
          string xml = metadata.Replace("&", "&amp;");
          // The ampersand is escaped before parsing, so a stored value with a bare "&" still
          // parses; an already escaped "&amp;" becomes "&amp;amp;" and its text then reads back as
          // "&amp;" rather than "&".
          XDocument xdocument = XDocument.Parse(xml);
          if (xdocument.Root != null)
            contractTypeMetadataList = xdocument.Root.Elements("Metadata").Select<XElement, ContractTypeMetadata>(r => new ContractTypeMetadata()
            {
              FieldName = (string)r.Element("FieldName"),
              FieldType = (string)r.Element("FieldType"),
              FieldDisplayName = (string)r.Element("FieldDisplayName"),
              ChoiceValues = (string)r.Element("ChoiceValues"),
              Description = (string)r.Element("Description"),
              FieldGroup = (string)r.Element("FieldGroup"),
              FieldHelp = (string)r.Element("FieldHelp"),
              FeaturedMetadata = (string)r.Element("FeaturedMetadata") != null ? (string)r.Element("FeaturedMetadata") : "",
              HelpText = (string)r.Element("HelpText"),
              Newform = (string)r.Element("Newform") == null || !((string)r.Element("Newform") != "") ? "Show" : (string)r.Element("Newform"),
              Finalizingfrom = (string)r.Element("Finalizingfrom") == null || !((string)r.Element("Finalizingfrom") != "") ? "Show" : (string)r.Element("Finalizingfrom"),
              Closeoutform = (string)r.Element("Closeoutform") == null || !((string)r.Element("Closeoutform") != "") ? "Show" : (string)r.Element("Closeoutform"),
              CustomFieldsGroupName = (string)r.Element("CustomFieldsGroupName"),
              DefaultURL = (string)r.Element("DefaultURL") != null ? (string)r.Element("DefaultURL") : "",
              Country = (string)r.Element("Country"),
              CommentYes = (string)r.Element("CommentYes"),
              CommentNo = (string)r.Element("CommentNo"),
              CommentRequired = (string)r.Element("CommentRequired")
            }).ToList<ContractTypeMetadata>();
        }
      }
      catch (Exception ex)
      {
        if (this.objErrorLog == null)
          this.objErrorLog = new eContracts365ErrorLog();
        // The contract type name is logged alongside the account so the failing lookup can be
        // identified.
        this.objErrorLog.LogError(ex, "oAuthManager : GetContractTypeMetadataByType", accountID, LogPriority.High.ToString(), ModuleType.OAuthManager.ToString(), LogType.Exception.ToString(), contractTypeName);
      }
      return contractTypeMetadataList;
    }

    /// <summary>
    /// Returns the first settings row in the account's partition, or null when there is none or the
    /// query fails.
    /// </summary>
    public DocumentLibrarySettingEntity GetDocumentSettings(string accountID)
    {
      DocumentLibrarySettingEntity librarySettingEntity = null;
      try
      {
        if (this.objTableStorage == null)
          this.objTableStorage = new TableStorageHandler();
        CloudTable tableReference = this.objTableStorage.GetTableReference("DocumentSettings");
        tableReference.CreateIfNotExists((TableRequestOptions) null, (OperationContext) null);
        TableQuery<DocumentLibrarySettingEntity> query = new TableQuery<DocumentLibrarySettingEntity>().Where(TableQuery.GenerateFilterCondition("PartitionKey", "eq", accountID));
        IEnumerable<DocumentLibrarySettingEntity> result = tableReference.ExecuteQuery<DocumentLibrarySettingEntity>(query, (TableRequestOptions) null, (OperationContext) null);

        // The query result is enumerated once by Count and again by FirstOrDefault. With zero rows
        // the entity stays null.
        if (result.Count<DocumentLibrarySettingEntity>() > 0)
          librarySettingEntity = result.FirstOrDefault<DocumentLibrarySettingEntity>();
      }
      catch (Exception ex)
      {
        if (this.objErrorLog == null)
          this.objErrorLog = new eContracts365ErrorLog();
        this.objErrorLog.LogError(ex, "oAuthManager : GetDocumentSettings", accountID, LogPriority.High.ToString(), ModuleType.Documents.ToString(), LogType.Exception.ToString());
      }
      return librarySettingEntity;
    }

    /// <summary>
    /// Finds a displayable document in the account whose DocumentUrl property equals the given URL,
    /// returning the first such row or null.
    /// </summary>
    public DocumentEntity GetDocumentsByDocumentUrl(string accountID, string documentUrl)
    {
      DocumentEntity documentEntity = null;
      try
      {
        if (this.objTableStorage == null)
          this.objTableStorage = new TableStorageHandler();
        CloudTable tableReference = this.objTableStorage.GetTableReference("ContractDocuments");
        tableReference.CreateIfNotExists((TableRequestOptions) null, (OperationContext) null);
        TableQuery<DocumentEntity> query = new TableQuery<DocumentEntity>().Where(TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey", "eq", accountID), "and", TableQuery.GenerateFilterCondition("DocumentUrl", "eq", documentUrl)));
        IEnumerable<DocumentEntity> result = tableReference.ExecuteQuery<DocumentEntity>(query, (TableRequestOptions) null, (OperationContext) null);
        // This filter runs on the client after the server query. Only a NotoDisplay value of
        // exactly "True" drops a row, so null, "False" or "true" in lower case all keep it.
        result = result.Where<DocumentEntity>(d => d.NotoDisplay != "True");
        if (result.Count<DocumentEntity>() > 0)
          documentEntity = result.FirstOrDefault<DocumentEntity>();
      }
      catch (Exception ex)
      {
        if (this.objErrorLog == null)
          this.objErrorLog = new eContracts365ErrorLog();
        this.objErrorLog.LogError(ex, "oAuthManager : GetDocumentsByDocumentUrl", accountID, LogPriority.High.ToString(), ModuleType.Documents.ToString(), LogType.Exception.ToString(), documentUrl);
      }
      return documentEntity;
    }

    /// <summary>
    /// Merges the record into ContractDocuments. The accountID and documentID arguments overwrite
    /// the record's own keys, and success means the handler's Merge returned a non-null result.
    /// </summary>
    public bool UpdateDocument(string accountID, string documentID, DocumentEntity documentRecord)
    {
      bool updated = false;
      try
      {
        if (this.objTableStorage == null)
          this.objTableStorage = new TableStorageHandler();
        documentRecord.PartitionKey = accountID;
        documentRecord.RowKey = documentID;
        // A record saved without a status is stored as "New".
        if (string.IsNullOrEmpty(documentRecord.DocumentStatus))
          documentRecord.DocumentStatus = "New";
        // An ETag of "*" makes the merge unconditional, so it applies whatever has changed in the
        // stored row since it was read.
        documentRecord.ETag = "*";
        if (this.objTableStorage.Merge("ContractDocuments", documentRecord, true) != null)
          updated = true;
      }
      catch (Exception ex)
      {
        if (this.objErrorLog == null)
          this.objErrorLog = new eContracts365ErrorLog();
        // The full record is serialized to XML and logged at Critical priority, so the data that
        // failed to save is kept in the log.
        StringWriter content = new StringWriter();
        XmlSerializer xmlSerializer = new XmlSerializer(documentRecord.GetType());
        xmlSerializer.Serialize(content, documentRecord);
        string error = content.ToString();
        this.objErrorLog.LogError(ex, "oAuthManager : UpdateDocument", accountID, LogPriority.Critical.ToString(), ModuleType.Documents.ToString(), LogType.Exception.ToString(), documentID, error);
      }
      return updated;
    }

    /// <summary>
    /// Performs a point lookup by partition and row key, returning null when the document does not
    /// exist or the query fails.
    /// </summary>
    public DocumentEntity GetDocumentDetails(string accountID, string documentID)
    {
      DocumentEntity documentEntity = null;
      try
      {
        if (this.objTableStorage == null)
          this.objTableStorage = new TableStorageHandler();
        CloudTable tableReference = this.objTableStorage.GetTableReference("ContractDocuments");
        tableReference.CreateIfNotExists((TableRequestOptions) null, (OperationContext) null);
        TableQuery<DocumentEntity> query = new TableQuery<DocumentEntity>().Where(TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey", "eq", accountID), "and", TableQuery.GenerateFilterCondition("RowKey", "eq", documentID)));
        IEnumerable<DocumentEntity> result = tableReference.ExecuteQuery<DocumentEntity>(query, (TableRequestOptions) null, (OperationContext) null);
        if (result.Count<DocumentEntity>() > 0)
          documentEntity = result.FirstOrDefault<DocumentEntity>();
      }
      catch (Exception ex)
      {
        if (this.objErrorLog == null)
          this.objErrorLog = new eContracts365ErrorLog();
        this.objErrorLog.LogError(ex, "oAuthManager : GetDocumentDetails", accountID, LogPriority.High.ToString(), ModuleType.Documents.ToString(), LogType.Exception.ToString(), documentID);
      }
      return documentEntity;
    }

    /// <summary>
    /// Performs the same keyed, unconditional merge as UpdateDocument, but swallows every exception
    /// without logging, so a failure shows only as a false result.
    /// </summary>
    public bool UpdateDocumentWithout0365(string accountID, string documentID, DocumentEntity documentRecord)
    {
      bool updated = false;
      try
      {
        if (this.objTableStorage == null)
          this.objTableStorage = new TableStorageHandler();
        documentRecord.PartitionKey = accountID;
        documentRecord.RowKey = documentID;
        if (string.IsNullOrEmpty(documentRecord.DocumentStatus))
          documentRecord.DocumentStatus = "New";
        documentRecord.ETag = "*";
        if (this.objTableStorage.Merge("ContractDocuments", documentRecord, true) != null)
          updated = true;
      }
      catch
      {
      }
      return updated;
    }

    /// <summary>
    /// Inserts or merges a batch of users into the Users table and returns the handler's result.
    /// The accountID argument is used only in the error log entry.
    /// </summary>
    public bool UpdateUserBulk(string accountID, IEnumerable<UsersEntity> user)
    {
      bool saved = false;
      try
      {
        if (this.objTableStorage == null)
          this.objTableStorage = new TableStorageHandler();
        saved = this.objTableStorage.InsertOrMergeBulk("Users", (IEnumerable<TableEntity>) user, true);
      }
      catch (Exception ex)
      {
        if (this.objErrorLog == null)
          this.objErrorLog = new eContracts365ErrorLog();
        string usersXml = "";
        // Each user in the batch is serialized and appended to one string, so the log entry holds
        // the whole batch rather than just the failing user.
        foreach (UsersEntity usersEntity in user)
        {
          StringWriter content = new StringWriter();
          XmlSerializer xmlSerializer = new XmlSerializer(usersEntity.GetType());
          xmlSerializer.Serialize(content, usersEntity);
          usersXml += content.ToString();
        }
        // This method logs under the AccountManager label and the Accounts module, unlike the
        // other methods here, so its errors are grouped with account operations.
        this.objErrorLog.LogError(ex, "AccountManager : UpdateUserBulk", accountID, LogPriority.Critical.ToString(), ModuleType.Accounts.ToString(), LogType.Exception.ToString(), usersXml);
      }
      return saved;
    }
  }
}
