/*
 * Reads and writes contract type rows in the Azure table "ContractTypes", where each row is keyed
 * by account ID (PartitionKey) and a generated RowKey. Field metadata is persisted as UTF-8 bytes
 * in MetadataInBytes: writers move the Metadata string into those bytes and blank the string, and
 * readers decode the bytes back into Metadata. The methods share the class's lazily created
 * objTableStorage and objErrorLog fields, and every method catches its own exceptions and logs
 * them instead of throwing. Updates reuse GetContractTypeDetails, strip financial fields through
 * RemoveFinancialValue, propagate renames to contracts and queue change messages through General.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.TableEntities;
using Microsoft.WindowsAzure.Storage.Table;
using Cyvivik.eContracts365.ContractManager;
using Cyvivik.eContracts365.UtilityManager;
namespace Cyvivik.eContracts365.General
{
	//Class to manipulate Lookup Values for Application. This will be basically recalling all lookup values from Configuration data store.
	public partial class LookupValuesManager
	{
		/// <summary>
		/// Get All Contract Types
		/// </summary>
		/// <param name="accountID"></param>
		/// <returns>ContractTypesEntity</returns>
		public IEnumerable<ContractTypesEntity> GetContractTypesAll(string accountID)
		{
			// Stays null if anything in the try block throws, so callers get null rather than an
			// empty sequence on failure.
			IEnumerable<ContractTypesEntity> collection = null;
			try
			{
				// The storage handler is a shared field created on first use, so any method in
				// this class may be the one that initializes it.
				if (objTableStorage == null)
				{
					objTableStorage = new TableStorageHandler();
				}
				CloudTable table = objTableStorage.GetTableReference("ContractTypes");

				// Create the table if it doesn't exist.
				table.CreateIfNotExists();

				#region Version-2
				// Only the account's own partition is read, which keeps one tenant's contract
				// types separate from another's.
				var query = new TableQuery<ContractTypesEntity>().Where(TableQuery.GenerateFilterCondition("PartitionKey",
				QueryComparisons.Equal, accountID));
				// The query result is materialized with ToList, then ordered by the ContractType
				// name.
				collection = (from r in table.ExecuteQuery(query).ToList()
							  orderby r.ContractType ascending
							  select r);

				// The decoding Select is deferred, so Metadata is filled from MetadataInBytes each
				// time the caller enumerates the result. Rows with no bytes get "" so that later
				// string checks have a value to work on.
				collection = collection.Select(c =>
				{
					c.Metadata = c.MetadataInBytes != null ? Encoding.UTF8.GetString(c.MetadataInBytes) : "";
					return c;
				});
				#endregion
			}
			catch (Exception ex)
			{
				if (objErrorLog == null)
				{
					objErrorLog = new eContracts365ErrorLog();
				}
				objErrorLog.LogError(ex, "LookupValuesManager : GetContractTypesAll", accountID, LogPriority.Critical.ToString(), ModuleType.LookupValuesManager.ToString(),
					LogType.LookupValues.ToString());
			}
			return collection;
		}
		/// <summary>
		/// Returns the account's contract types whose metadata XML declares the given field, sorted
		/// by name, or null if an error is caught.
		/// </summary>
		public IEnumerable<ContractTypesEntity> GetContractTypesAllByFieldName(string accountID, string FieldName)
		{
			IEnumerable<ContractTypesEntity> collection = null;
			try
			{
				// The match is a plain substring test on the raw XML. For FieldName "Amount" the
				// text searched for is "<FieldName>Amount</FieldName>", so only an exact,
				// case-matching name inside those tags is found.
				var metaFieldName = "<FieldName>" + FieldName + "</FieldName>";
				if (objTableStorage == null)
				{
					objTableStorage = new TableStorageHandler();
				}
				CloudTable table = objTableStorage.GetTableReference("ContractTypes");

				// Create the table if it doesn't exist.
				table.CreateIfNotExists();

				var query = new TableQuery<ContractTypesEntity>().Where(TableQuery.GenerateFilterCondition("PartitionKey",
				QueryComparisons.Equal, accountID));
				collection = (from r in table.ExecuteQuery(query).ToList()
							  orderby r.ContractType ascending
							  select r);

				collection = collection.Select(c =>
				{
					c.Metadata = c.MetadataInBytes != null ? Encoding.UTF8.GetString(c.MetadataInBytes) : "";
					return c;
				});

				collection = collection.Select(c =>
				{
					c.Metadata = c.MetadataInBytes != null ? Encoding.UTF8.GetString(c.MetadataInBytes) : "";
					return c;
				});

				// Runs on the decoded Metadata, so a contract type whose MetadataInBytes was null
				// has "" and never matches.
				collection = collection.Where(c => c.Metadata.Contains(metaFieldName)).Select(c => c);
			}
			catch (Exception ex)
			{
				if (objErrorLog == null)
				{
					objErrorLog = new eContracts365ErrorLog();
				}
				objErrorLog.LogError(ex, "LookupValuesManager : GetContractTypesAllByFieldName", accountID, LogPriority.Critical.ToString(), ModuleType.LookupValuesManager.ToString(),
					LogType.LookupValues.ToString(), FieldName);
			}
			return collection;
		}
		/// <summary>
		/// Get Contract Type Details by ContractTypeID
		/// </summary>
		/// <param name="accountID"></param>
		/// <param name="contractTypeID"></param>
		/// <returns>ContractTypesEntity</returns>
		public ContractTypesEntity GetContractTypeDetails(string accountID, string contractTypeID)
		{
			ContractTypesEntity objContractTypesEntity = null;
			try
			{
				if (objTableStorage == null)
				{
					objTableStorage = new TableStorageHandler();
				}
				CloudTable table = objTableStorage.GetTableReference("ContractTypes");

				// Create the table if it doesn't exist.
				table.CreateIfNotExists();

				// Combines the account partition with the RowKey, so at most one row can match.
				var query = new TableQuery<ContractTypesEntity>().Where(TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID), TableOperators.And, TableQuery.GenerateFilterCondition("RowKey", QueryComparisons.Equal, contractTypeID)));
				var collection = table.ExecuteQuery(query);

				// When nothing matches, the method skips decoding and returns null, the same value
				// it returns after a logged error.
				if (collection.Count() > 0)
				{
					collection = collection.Select(c =>
					{
						c.Metadata = c.MetadataInBytes != null ? Encoding.UTF8.GetString(c.MetadataInBytes) : "";
						return c;
					});

					objContractTypesEntity = collection.First();
				}
			}
			catch (Exception ex)
			{
				if (objErrorLog == null)
				{
					objErrorLog = new eContracts365ErrorLog();
				}
				objErrorLog.LogError(ex, "LookupValuesManager : GetContractTypeDetails", accountID, LogPriority.Critical.ToString(), ModuleType.LookupValuesManager.ToString(),
					LogType.LookupValues.ToString(), contractTypeID);
			}
			return objContractTypesEntity;
		}


		/// <summary>
		/// Get Contract Type Details by ContractTypeName
		/// </summary>
		/// <param name="accountID"></param>
		/// <param name="contractTypeName"></param>
		/// <returns>ContractTypesEntity</returns>
		public ContractTypesEntity GetContractTypeDetailsByTypeName(string accountID, string contractTypeName)
		{
			ContractTypesEntity objContractTypesEntity = null;
			try
			{
				if (objTableStorage == null)
				{
					objTableStorage = new TableStorageHandler();
				}
				CloudTable table = objTableStorage.GetTableReference("ContractTypes");

				// Create the table if it doesn't exist.
				table.CreateIfNotExists();

				// Filters on the ContractType property instead of a key, so the match is an exact
				// comparison on the stored name within the account.
				var query = new TableQuery<ContractTypesEntity>().Where(TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID), TableOperators.And, TableQuery.GenerateFilterCondition("ContractType", QueryComparisons.Equal, contractTypeName)));
				var collection = table.ExecuteQuery(query);

				if (collection.Count() > 0)
				{
					collection = collection.Select(c =>
					{
						c.Metadata = c.MetadataInBytes != null ? Encoding.UTF8.GetString(c.MetadataInBytes) : "";
						return c;
					});

					// If several rows in the account share the name, the first one the query
					// yields is returned.
					objContractTypesEntity = collection.First();
				}
			}
			catch (Exception ex)
			{
				if (objErrorLog == null)
				{
					objErrorLog = new eContracts365ErrorLog();
				}
				objErrorLog.LogError(ex, "LookupValuesManager : GetContractTypeDetailsByTypeName", accountID, LogPriority.Critical.ToString(), ModuleType.LookupValuesManager.ToString(),
					LogType.LookupValues.ToString(), contractTypeName);
			}
			return objContractTypesEntity;
		}
		/// <summary>
		/// Add new ContractType
		/// </summary>
		/// <param name="accountID"></param>
		/// <param name="contractType"></param>
		public void AddContractType(string accountID, ContractTypesEntity contractType)
		{
			try
			{
				if (objTableStorage == null)
				{
					objTableStorage = new TableStorageHandler();
				}
				// The account ID becomes the partition and a freshly generated RowKey becomes the
				// contract type's ID. Any keys the caller set are overwritten.
				contractType.PartitionKey = accountID;
				contractType.RowKey = objTableStorage.GenerateRowKey();
				// The metadata string is stored as bytes and then cleared, so the caller's object
				// no longer holds its Metadata text after this call.
				contractType.MetadataInBytes = Encoding.UTF8.GetBytes(Convert.ToString(contractType.Metadata != null ? contractType.Metadata : ""));
				contractType.Metadata = "";
				// Every new contract type starts with the same single root folder, "Contract
				// Title" at RootFolder, with its own generated RowKey and an empty ParentFolderID.
				// Any folder structure the caller supplied is replaced.
				contractType.FolderStucture ="<ContractTypeFolderStructure><FolderStructure><FolderName>Contract Title</FolderName><FolderPath>RootFolder</FolderPath><RowKey>" + objTableStorage.GenerateRowKey() + "</RowKey><ParentFolderID></ParentFolderID></FolderStructure></ContractTypeFolderStructure>";
				contractType.FolderStuctureInByte = Encoding.UTF8.GetBytes(Convert.ToString(contractType.FolderStucture != null ? contractType.FolderStucture : ""));
				contractType.FolderStucture = "";
				objTableStorage.InsertItem("ContractTypes", contractType, true);
			}
			catch (Exception ex)
			{
				if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // The entity is serialized to XML only so the log entry records what was being
                // saved.
                StringWriter sw = new StringWriter();
                System.Xml.Serialization.XmlSerializer xs = new System.Xml.Serialization.XmlSerializer(contractType.GetType());
                xs.Serialize(sw, contractType);
				objErrorLog.LogError(ex, "LookupValuesManager : AddContractType", accountID, LogPriority.Medium.ToString(), ModuleType.LookupValuesManager.ToString(),
					LogType.LookupValues.ToString(), sw.ToString());
			}
		}


		/// <summary>
		/// Import ContractType
		/// </summary>
		/// <param name="accountID"></param>
		/// <param name="contractType"></param>
		public void ImportContractType(string accountID, ContractTypesEntity contractType)
		{
			try
			{
				if (objTableStorage == null)
				{
					objTableStorage = new TableStorageHandler();
				}
				// Unlike AddContractType, the caller's PartitionKey, RowKey and folder structure
				// are kept as given. Only the metadata is moved into bytes.
				contractType.MetadataInBytes = Encoding.UTF8.GetBytes(Convert.ToString(contractType.Metadata != null ? contractType.Metadata : ""));
				contractType.Metadata = "";
				objTableStorage.InsertItem("ContractTypes", contractType, true);
			}
			catch (Exception ex)
			{
				if (objErrorLog == null)
				{
					objErrorLog = new eContracts365ErrorLog();
				}
				StringWriter sw = new StringWriter();
				System.Xml.Serialization.XmlSerializer xs = new System.Xml.Serialization.XmlSerializer(contractType.GetType());
				xs.Serialize(sw, contractType);
				objErrorLog.LogError(ex, "LookupValuesManager : ImportContractType", accountID, LogPriority.Medium.ToString(), ModuleType.LookupValuesManager.ToString(),
					LogType.LookupValues.ToString(), sw.ToString());
			}
		}


		/// <summary>
		/// Update ContractType
		/// </summary>
		/// <param name="accountID"></param>
		/// <param name="contractTypeID"></param>
		/// <param name="contractType"></param>
		public void UpdateContractType(string accountID, string contractTypeID, ContractTypesEntity contractType)
		{
			try
			{
				if (objTableStorage == null)
				{
					objTableStorage = new TableStorageHandler();
				}

				// The stored row supplies the values the caller may not change. If no stored row
				// matches, the reads below throw, the catch block logs the error, and nothing is
				// saved.
				ContractTypesEntity objContractTypesEntity = new ContractTypesEntity();
				objContractTypesEntity = GetContractTypeDetails(accountID, contractTypeID);
				contractType.PartitionKey = accountID;
				contractType.RowKey = contractTypeID;
				// An ETag of "*" matches any stored version, so the merge proceeds without an
				// optimistic concurrency check.
				contractType.ETag = "*";
				// The creation fields always come from the stored row and never from the caller's
				// object.
				contractType.Created = objContractTypesEntity.Created;
				contractType.CreatedBy = objContractTypesEntity.CreatedBy;
				// Financial fields are stripped only when the transaction type is changing to
				// "Legal/General Agreement". Saving again with that type already set leaves the
				// metadata as it is.
				if (contractType.TransactionType != objContractTypesEntity.TransactionType
					&& contractType.TransactionType == "Legal/General Agreement")
				{
					objContractTypesEntity.Metadata = RemoveFinancialValue(Encoding.UTF8.GetBytes(Convert.ToString(objContractTypesEntity.Metadata != null ? objContractTypesEntity.Metadata : "")));
				}
				// The stored metadata, stripped or not, replaces whatever Metadata the caller
				// passed, so field definitions cannot be changed through this method.
				contractType.Metadata = objContractTypesEntity.Metadata;
				contractType.MetadataInBytes = Encoding.UTF8.GetBytes(Convert.ToString(contractType.Metadata != null ? contractType.Metadata : ""));
				contractType.Metadata = "";
				// Captured before the merge so that the second queued message can report the
				// approval sheet names before and after the update.
				string oldrelatedApprovals = objContractTypesEntity.RelatedApprovalSheetNames;

				// A default root folder is added only when the stored row has no folder structure
				// and the feature with RowKey "21" is ON. An existing structure is left untouched.
				if (objContractTypesEntity.FolderStuctureInByte == null || Encoding.UTF8.GetString(objContractTypesEntity.FolderStuctureInByte) == "")
				{
					var AllFeatures = GetAllFeatures(accountID);
					if (AllFeatures.Count() > 0)
					{
						AllFeatures = AllFeatures.Where<FeaturesEntity>(Fet => Fet.RowKey == "21" && Fet.Status == "ON");
						if (AllFeatures.Count() > 0)
						{
							contractType.FolderStucture = "<ContractTypeFolderStructure><FolderStructure><FolderName>Contract Title</FolderName><FolderPath>RootFolder</FolderPath><RowKey>" + objTableStorage.GenerateRowKey() + "</RowKey><ParentFolderID></ParentFolderID></FolderStructure></ContractTypeFolderStructure>";
							contractType.FolderStuctureInByte = Encoding.UTF8.GetBytes(Convert.ToString(contractType.FolderStucture != null ? contractType.FolderStucture : ""));
							contractType.FolderStucture = "";
						}
					}
				}
				// Runs before the rename propagation and the message queueing. If the merge
				// throws, neither of those happens.
				objTableStorage.Merge("ContractTypes", contractType, true);

				// A rename is pushed to contracts that still carry the old name.
				if (!objContractTypesEntity.ContractType.Equals(contractType.ContractType))
				{
					ContractManager.ContractManager objContractManager = new ContractManager.ContractManager();
					// GetSingleEntity returns a single contract, so only that one contract is
					// renamed and has its label rules updated here.
					ContractsEntity contractsEntity = objUtilityManager.GetSingleEntity<ContractsEntity>(accountID, "Contracts", "ContractType", objContractTypesEntity.ContractType);
					if (contractsEntity != null)
					{
						contractsEntity.ContractType = contractType.ContractType;
						objContractManager.UpdateContract(accountID, contractsEntity.RowKey, contractsEntity, true);
						objContractManager.UpdateContractsLabelRulesEntity(accountID, contractsEntity);
					}
				}

				// Both messages are queued on every update, even when the name has not changed.
				string Message = string.Empty;
				// Names are escaped with SecurityElement.Escape so that characters such as "&" or
				// "<" in a contract type name cannot break the message XML.
				Message += "<Message>";
				Message += "<TenantID>" + accountID + "</TenantID>";
				Message += "<OldContractType>" + System.Security.SecurityElement.Escape(objContractTypesEntity.ContractType) + "</OldContractType>";
				Message += "<NewContractType>" + System.Security.SecurityElement.Escape(contractType.ContractType) + "</NewContractType>";
				Message += "<RelationalData>ContractType</RelationalData>";
				Message += "<Operation>Update</Operation>";
				Message += "</Message>";
				// General is created lazily like the other shared fields and then used to queue
				// both messages.
				if (objGeneral == null) objGeneral = new General();
				objGeneral.AddMessage(Message);

				Message = "";
				Message += "<Message>";
				Message += "<TenantID>" + accountID + "</TenantID>";
				Message += "<OldContractType>" + System.Security.SecurityElement.Escape(objContractTypesEntity.ContractType) + "</OldContractType>";
				Message += "<NewContractType>" + System.Security.SecurityElement.Escape(contractType.ContractType) + "</NewContractType>";
				Message += "<OldRelatedApprovalSheets>" + System.Security.SecurityElement.Escape(oldrelatedApprovals) + "</OldRelatedApprovalSheets>";
				Message += "<NewRelatedApprovalSheets>" + System.Security.SecurityElement.Escape(contractType.RelatedApprovalSheetNames) + "</NewRelatedApprovalSheets>";
				Message += "<RelationalData>SummarySheetContractType</RelationalData>";
				Message += "<Operation>Update</Operation>";
				Message += "</Message>";
				objGeneral.AddMessage(Message);
			}
			catch (Exception ex)
			{
				if (objErrorLog == null)
				{
					objErrorLog = new eContracts365ErrorLog();
				}
				StringWriter sw = new StringWriter();
				System.Xml.Serialization.XmlSerializer xs = new System.Xml.Serialization.XmlSerializer(contractType.GetType());
				xs.Serialize(sw, contractType);
				objErrorLog.LogError(ex, "LookupValuesManager : UpdateContractType", accountID, LogPriority.Critical.ToString(), ModuleType.LookupValuesManager.ToString(),
					LogType.LookupValues.ToString(), contractTypeID, sw.ToString());
			}
		}
		/// <summary>
		/// Rebuilds contract type metadata XML without the "Value / Financials" and "Currency"
		/// fields, and with FinancialField set to "false" on the fields that remain. If an
		/// exception is caught, it logs the error and returns the input decoded as-is.
		/// </summary>
		public string RemoveFinancialValue(byte[] contracttypemetada)
		{
			string MetadataXml = string.Empty;
			try
			{
				// Read ContractFields List Entity.
				IEnumerable<ContractFieldsEntity> contractFieldslEntity = null;
				// Null or empty input skips parsing and produces an empty
				// "<ContractTypeMetadata></ContractTypeMetadata>".
				string metadata = contracttypemetada != null ? Encoding.UTF8.GetString(contracttypemetada) : "";

				if (!string.IsNullOrEmpty(metadata))
				{
					// Bare ampersands would make XDocument.Parse fail. For example, "R&D" becomes
					// "R&amp;D" before parsing.
					metadata = metadata.Replace("&", "&amp;");
					var metadataXML = System.Xml.Linq.XDocument.Parse(metadata);

					if (metadataXML.Root != null)
					{
						// Reads each "Metadata" child of whatever the root element is.
						contractFieldslEntity = (from r in metadataXML.Root.Elements("Metadata")
												 select new ContractFieldsEntity
												 {
													 // Newform, Finalizingfrom and Closeoutform default
													 // to "Show" when missing or empty. DefaultURL
													 // defaults to "", and the other fields may stay
													 // null.
													 FieldName = (string)r.Element("FieldName"),
													 FieldType = (string)r.Element("FieldType"),
													 FieldDisplayName = (string)r.Element("FieldDisplayName"),
													 ChoiceValues = (string)r.Element("ChoiceValues"),
													 Description = (string)r.Element("Description"),
													 FieldGroup = (string)r.Element("FieldGroup"),
													 FieldHelp = (string)r.Element("FieldHelp"),
													 HelpText = (string)r.Element("HelpText"),
													 FeaturedMetadata = (string)r.Element("FeaturedMetadata"),
													 FinancialField = (string)r.Element("FinancialField"),
													 Country = (string)r.Element("Country"),
													 CommentYes = (string)r.Element("CommentYes"),
													 CommentNo = (string)r.Element("CommentNo"),
													 CommentRequired = (string)r.Element("CommentRequired"),
													 Newform = (string)r.Element("Newform") != null && (string)r.Element("Newform") != "" ? (string)r.Element("Newform") : "Show",
													 Finalizingfrom = (string)r.Element("Finalizingfrom") != null && (string)r.Element("Finalizingfrom") != "" ? (string)r.Element("Finalizingfrom") : "Show",
													 Closeoutform = (string)r.Element("Closeoutform") != null && (string)r.Element("Closeoutform") != "" ? (string)r.Element("Closeoutform") : "Show",
													 CustomFieldsGroupName = (string)r.Element("CustomFieldsGroupName"),
													 DefaultURL = (string)r.Element("DefaultURL") != null ? (string)r.Element("DefaultURL") : ""
												 }).ToList();
						// For example, fields of type Text, Currency and Date leave Text and Date.
						// Because the comparison is an exact string match, a type spelled
						// differently is kept.
						contractFieldslEntity = contractFieldslEntity.Where(F => F.FieldType != "Value / Financials" && F.FieldType != "Currency").ToArray();
						// The remaining fields are marked as non-financial before being written
						// back out.
						contractFieldslEntity.ToList().ForEach(Fld => { Fld.FinancialField = "false"; });
					}
				}
				// The output root is always "ContractTypeMetadata", whatever the input root was
				// named.
				MetadataXml = "<ContractTypeMetadata>";
				if (contractFieldslEntity != null)
				{
					foreach (ContractFieldsEntity objcontractFieldsEntity in contractFieldslEntity)
					{
						// The three form flags fall back to "Show" again and are trimmed, so a
						// value of " Hide " is written as "Hide".
						var Newform = objcontractFieldsEntity.Newform != null && objcontractFieldsEntity.Newform != "" ? objcontractFieldsEntity.Newform.Trim() : "Show";
						var Finalizingfrom = objcontractFieldsEntity.Finalizingfrom != null && objcontractFieldsEntity.Finalizingfrom != "" ? objcontractFieldsEntity.Finalizingfrom.Trim() : "Show";
						var Closeoutform = objcontractFieldsEntity.Closeoutform != null && objcontractFieldsEntity.Closeoutform != "" ? objcontractFieldsEntity.Closeoutform.Trim() : "Show";
						// Values are concatenated without escaping, and the element order differs
						// from the input order. Readers that select elements by name, like the
						// parser above, are unaffected by the order.
						MetadataXml = MetadataXml + "<Metadata><FieldName>" + objcontractFieldsEntity.FieldName + "</FieldName><FieldType>" + objcontractFieldsEntity.FieldType + "</FieldType><ChoiceValues>" + objcontractFieldsEntity.ChoiceValues + "</ChoiceValues><Description>" + objcontractFieldsEntity.Description + "</Description><FieldGroup>" + objcontractFieldsEntity.FieldGroup + "</FieldGroup><FieldHelp>" + objcontractFieldsEntity.FieldHelp + "</FieldHelp><HelpText>" + objcontractFieldsEntity.HelpText + "</HelpText><FieldDisplayName>" + objcontractFieldsEntity.FieldDisplayName + "</FieldDisplayName><Newform>" + Newform.Trim() + "</Newform><Finalizingfrom>" + Finalizingfrom.Trim() + "</Finalizingfrom><Closeoutform>" + Closeoutform.Trim() + "</Closeoutform><CustomFieldsGroupName>" + objcontractFieldsEntity.CustomFieldsGroupName + "</CustomFieldsGroupName><DefaultURL>" + objcontractFieldsEntity.DefaultURL + "</DefaultURL><CommentYes>" + objcontractFieldsEntity.CommentYes + "</CommentYes><CommentNo>" + objcontractFieldsEntity.CommentNo + "</CommentNo><Country>" + objcontractFieldsEntity.Country + "</Country><CommentRequired>" + objcontractFieldsEntity.CommentRequired + "</CommentRequired><FinancialField>" + objcontractFieldsEntity.FinancialField + "</FinancialField><FeaturedMetadata>" + objcontractFieldsEntity.FeaturedMetadata + "</FeaturedMetadata></Metadata>";
					}
				}
				MetadataXml += "</ContractTypeMetadata>";
			}
			catch (Exception ex)
			{
				if (objErrorLog == null)
				{
					objErrorLog = new eContracts365ErrorLog();
				}
				objErrorLog.LogError(ex, "LookupValuesManager : RemoveFinancialValue", "", LogPriority.Critical.ToString(), ModuleType.LookupValuesManager.ToString(),
					LogType.LookupValues.ToString(), "");
				// The fallback decodes the original bytes, so the ampersand replacement made above
				// is not applied to the returned text.
				MetadataXml = contracttypemetada != null ? Encoding.UTF8.GetString(contracttypemetada) : "";
			}
			// If an exception occurs, the error is logged and the metadata is returned as it was
			// given, so that a caller saving the result keeps its fields.
			return MetadataXml;
		}
	}
}
