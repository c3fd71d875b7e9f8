/*
 * Reads, adds, updates and deletes request-type rows in the "RequestTypes" Azure table,
 * partitioned by account ID, and turns a row's XML metadata into lists of field descriptions.
 * Metadata text is stored as UTF-8 bytes in MetadataInBytes: writers encode it and blank Metadata
 * before storing, and every reader decodes it back into Metadata. The table-storage, error-log and
 * message helpers are shared fields created on first use by whichever method runs first. Update
 * and delete look the row up through GetRequestTypeDetails before writing, then queue an XML
 * message naming the request type. Every method catches its own exceptions, logs them and returns
 * null or nothing instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.TableEntities;
using Microsoft.WindowsAzure.Storage.Table;
using System.Xml.Linq;
using System.IO;
using System.Xml.Serialization;

namespace Cyvivik.eContracts365.RequestManager
{
    public partial class RequestManager
    {
        /// <summary>
        /// Description   : GetRequestTypesAllByFieldName.
        /// </summary>
        public IEnumerable<RequestTypesEntity> GetRequestTypesAllByFieldName(string accountID, string FieldName)
        {
            // Stays null only if the table calls fail before the first assignment; the catch then
            // logs the failure and null is returned.
            IEnumerable<RequestTypesEntity> objRequestEntityList = null;
            try
            {
                // The field name is wrapped in its XML tags so the test below matches whole
                // element text. For "Amount" it looks for "<FieldName>Amount</FieldName>", which a
                // field named "TotalAmount" does not contain.
                string metaFieldName = "<FieldName>" + FieldName + "</FieldName>";

                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                // Creating the table if it is absent lets a read for a new account return an empty
                // result rather than fail on a missing table.
                CloudTable objTable = objTableStorage.GetTableReference("RequestTypes");
                objTable.CreateIfNotExists();

                TableQuery<RequestTypesEntity> query = new TableQuery<RequestTypesEntity>().
                    Where(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID));
                // ToList runs the partition query now. The sorting, decoding and filtering below
                // are deferred LINQ steps that run only when the caller enumerates the result,
                // outside this try block, and again on each enumeration.
                objRequestEntityList = objTable.ExecuteQuery(query).ToList();
                objRequestEntityList = objRequestEntityList.OrderBy(a => a.RequestType);
                // Decoding into Metadata, with "" when no bytes were stored, gives the Contains
                // test a non-null string; this Select changes the entities it yields.
                objRequestEntityList = objRequestEntityList.Select(c => { c.Metadata = c.MetadataInBytes != null ? Encoding.UTF8.GetString(c.MetadataInBytes) : ""; return c; });

                // Contains is an ordinal, case-sensitive substring test, so
                // "<FieldName>amount</FieldName>" does not match a search for "Amount".
                objRequestEntityList = objRequestEntityList.Where(c => c.Metadata.Contains(metaFieldName)).Select(c => {return c;});
                           
                
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new ErrorLogManager.eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "RequestManager : GetRequestTypesAllByFieldName", accountID, ErrorLogManager.LogPriority.Low.ToString(), ErrorLogManager.ModuleType.RequestManager.ToString(), ErrorLogManager.LogType.DAL.ToString(),
                    new string[] { FieldName });
            }

            return objRequestEntityList;
        }


		/// <summary>
		/// Description : This method is used to get the details of the Request Type.
		/// </summary>
		public RequestTypesEntity GetRequestTypeDetails(string accountID, string requestTypeID)
		{
			RequestTypesEntity objRequestEntity = null;
			try
			{
				if (objTableStorage == null)
				{
					objTableStorage = new TableStorageHandler();
				}

				CloudTable objTable = null;
				objTable = objTableStorage.GetTableReference("RequestTypes");
				objTable.CreateIfNotExists();

				// PartitionKey plus RowKey identifies at most one row, so FirstOrDefault picks
				// that row when the account has it; with no match the method returns null.
				TableQuery<RequestTypesEntity> query = new TableQuery<RequestTypesEntity>().Where(TableQuery.CombineFilters(
					TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID),
					TableOperators.And,
					TableQuery.GenerateFilterCondition("RowKey", QueryComparisons.Equal, requestTypeID)));

				IEnumerable<RequestTypesEntity> objUserEntityList = objTable.ExecuteQuery(query);
				if (objUserEntityList.Count() > 0)
					objRequestEntity = objUserEntityList.FirstOrDefault();
                // Only a found row is decoded; callers see its Metadata text, or "" when no bytes
                // were stored.
                if (objRequestEntity != null)
                    objRequestEntity.Metadata = objRequestEntity.MetadataInBytes != null ? Encoding.UTF8.GetString(objRequestEntity.MetadataInBytes) : "";
			}
			catch (Exception ex)
			{
				// Failures are logged at low priority and swallowed, so a caller cannot tell a
				// storage error from a missing row: both give null.
				if (objErrorLog == null)
				{
					objErrorLog = new ErrorLogManager.eContracts365ErrorLog();
				}
				objErrorLog.LogError(ex, "RequestManager : GetRequestTypeDetails", accountID, ErrorLogManager.LogPriority.Low.ToString(), ErrorLogManager.ModuleType.RequestManager.ToString(), ErrorLogManager.LogType.DAL.ToString(),
					new string[] { requestTypeID });
			}

			return objRequestEntity;
		}

		/// <summary>
		/// Description : This method is used to get the details of the Request Type by Request Type Name.
		/// </summary>
		public RequestTypesEntity GetRequestTypeDetailsByTypeName(string accountID, string requestTypeName)
		{
			RequestTypesEntity objRequestEntity = null;
			try
			{
				if (objTableStorage == null)
				{
					objTableStorage = new TableStorageHandler();
				}

				CloudTable objTable = null;
				objTable = objTableStorage.GetTableReference("RequestTypes");
				objTable.CreateIfNotExists();

				// RequestType is not a key, so the service filters the account's partition by that
				// property. If several rows share the name, the first one the query returns is
				// used.
				TableQuery<RequestTypesEntity> query = new TableQuery<RequestTypesEntity>().Where(TableQuery.CombineFilters(
					TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID),
					TableOperators.And,
					TableQuery.GenerateFilterCondition("RequestType", QueryComparisons.Equal, requestTypeName)));

				IEnumerable<RequestTypesEntity> objUserEntityList = objTable.ExecuteQuery(query);
				if (objUserEntityList.Count() > 0)
					objRequestEntity = objUserEntityList.FirstOrDefault();
                if (objRequestEntity != null)
                    objRequestEntity.Metadata = objRequestEntity.MetadataInBytes != null ? Encoding.UTF8.GetString(objRequestEntity.MetadataInBytes) : "";
			}
			catch (Exception ex)
			{
				if (objErrorLog == null)
				{
					objErrorLog = new ErrorLogManager.eContracts365ErrorLog();
				}
				objErrorLog.LogError(ex, "RequestManager : GetRequestTypeDetailsByTypeName", accountID, ErrorLogManager.LogPriority.Low.ToString(), ErrorLogManager.ModuleType.RequestManager.ToString(), ErrorLogManager.LogType.DAL.ToString(),
					new string[] { requestTypeName });
			}

			return objRequestEntity;
		}


        /// <summary>
        /// Description : This method is used to Add new Request Type to a tenant's account.
        /// </summary>
        public void AddRequestType(string accountID, RequestTypesEntity requestType)
        {
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                // The caller's entity is filled in place. The partition becomes the account, and
                // any RowKey already set is replaced by a newly generated one, so the new ID is
                // read back from requestType.RowKey after the call.
                requestType.PartitionKey = accountID;
                requestType.RowKey = objTableStorage.GenerateRowKey();
                // Metadata is moved into MetadataInBytes as UTF-8, with null stored as an empty
                // byte array. Metadata is then blanked so the text is written only as bytes; the
                // readers in this class decode it back.
                requestType.MetadataInBytes = Encoding.UTF8.GetBytes(Convert.ToString(requestType.Metadata != null ? requestType.Metadata : ""));
                requestType.Metadata = "";

                TableResult result = objTableStorage.InsertItem("RequestTypes", requestType, true);

            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new ErrorLogManager.eContracts365ErrorLog();
                }

                // The entity is serialized to XML for the log entry. By this point its keys and
                // byte metadata may already have been set, so the log shows its state at the
                // moment of failure.
                StringWriter sw = new StringWriter();
                XmlSerializer xmlSearializer = new XmlSerializer(requestType.GetType());
                xmlSearializer.Serialize(sw, requestType);

                objErrorLog.LogError(ex, "RequestManager : AddRequestType", accountID, ErrorLogManager.LogPriority.Medium.ToString(), ErrorLogManager.ModuleType.RequestManager.ToString(), ErrorLogManager.LogType.DAL.ToString(),
                    new string[] { sw.ToString() });
            }
        }


		/// <summary>
		/// Description : This method is used to update the existing  Request Type.
		/// </summary>
		public void UpdateRequestType(string accountID, string requestTypeID,RequestTypesEntity requestType)
		{
			try
			{
				if (objTableStorage == null)
				{
					objTableStorage = new TableStorageHandler();
				}

				RequestTypesEntity objRequestType = new RequestTypesEntity();
				// The stored row is read first. Its Created and CreatedBy stay unchanged, its
				// Metadata is carried over so the caller's Metadata is not written, and its old
				// RequestType goes into the queue message.
				objRequestType = GetRequestTypeDetails(accountID, requestTypeID);
				requestType.PartitionKey = accountID;
				requestType.RowKey = requestTypeID;
				// The "*" ETag matches any stored version, so the write is not rejected when the
				// row changed after it was read.
				requestType.ETag = "*";
				// If no stored row matches requestTypeID, objRequestType is null, this line fails
				// and control goes to the catch, so nothing is written or queued.
				requestType.Created = objRequestType.Created;
				requestType.CreatedBy = objRequestType.CreatedBy;
                requestType.Metadata = objRequestType.Metadata;
                // Uses the same byte encoding as AddRequestType, applied to the carried-over
                // metadata.
                requestType.MetadataInBytes = Encoding.UTF8.GetBytes(Convert.ToString(requestType.Metadata != null ? requestType.Metadata : ""));
                requestType.Metadata = "";
               
                objTableStorage.Merge("RequestTypes", requestType,true);

				// Add the Message to Q
				string strMsg = string.Empty;
				// The message is built only after the write returns; an exception earlier skips
				// it. Each value is escaped for XML, so an account "A1" renaming "Lease" to "Lease
				// & Rent" yields <NewRequestType>Lease &amp; Rent</NewRequestType>.
				strMsg += "<Message>";
				strMsg += "<TenantID>" + System.Security.SecurityElement.Escape(accountID) + "</TenantID>";
				strMsg += "<OldRequestType>" + System.Security.SecurityElement.Escape(objRequestType.RequestType) + "</OldRequestType>";
				strMsg += "<NewRequestType>" + System.Security.SecurityElement.Escape(requestType.RequestType) + "</NewRequestType>";
				strMsg += "<RelationalData>RequestType</RelationalData>";
				strMsg += "<Operation>Update</Operation>";
				strMsg += "</Message>";

                if(objGeneral == null)
                    objGeneral = new Cyvivik.eContracts365.General.General();

				// RelationalData and Operation label the change as a RequestType update;
				// DeleteRequestType uses the same layout with a Delete operation.
				objGeneral.AddMessage(strMsg);
			}
			catch (Exception ex)
			{
				if (objErrorLog == null)
				{
					objErrorLog = new ErrorLogManager.eContracts365ErrorLog();
				}

				// Serializes the incoming entity for the log; after a failed write it already
				// carries the key, ETag and byte values set above.
				StringWriter sw = new StringWriter();
				XmlSerializer xmlSearializer = new XmlSerializer(requestType.GetType());
				xmlSearializer.Serialize(sw, requestType);

				objErrorLog.LogError(ex, "RequestManager : UpdateRequestType", accountID, ErrorLogManager.LogPriority.Medium.ToString(), ErrorLogManager.ModuleType.RequestManager.ToString(), ErrorLogManager.LogType.DAL.ToString(),
					new string[] { requestTypeID, sw.ToString() });
			}
		}

		/// <summary>
		/// Description : This method is used delete the existing Request Type.
		/// </summary>
		public void DeleteRequestType(string accountID, string requestTypeID)
		{
			try
			{
				if (objTableStorage == null)
				{
					objTableStorage = new TableStorageHandler();
				}

				// The entity is fetched because the delete call takes an entity and the message
				// needs its RequestType. With no matching row, objRequestType is null and the
				// method ends in the catch, at the latest when RequestType is read for the
				// message, so no message is queued.
				RequestTypesEntity objRequestType = GetRequestTypeDetails(accountID, requestTypeID);
				TableResult result = objTableStorage.Delete("RequestTypes", objRequestType, true);

				// Add the Message to Q
				string strMsg = string.Empty;
				// Same message layout as UpdateRequestType, but with a single RequestType element
				// and the Delete operation.
				strMsg += "<Message>";
				strMsg += "<TenantID>" + accountID + "</TenantID>";
				strMsg += "<RequestType>" + System.Security.SecurityElement.Escape(objRequestType.RequestType) + "</RequestType>";
				strMsg += "<RelationalData>RequestType</RelationalData>";
				strMsg += "<Operation>Delete</Operation>";
				strMsg += "</Message>";


                if (objGeneral == null)
                    objGeneral = new Cyvivik.eContracts365.General.General();

				objGeneral.AddMessage(strMsg);
			}
			catch (Exception ex)
			{
				if (objErrorLog == null)
				{
					objErrorLog = new ErrorLogManager.eContracts365ErrorLog();
				}
				objErrorLog.LogError(ex, "RequestManager : DeleteRequestType", accountID, ErrorLogManager.LogPriority.Medium.ToString(), ErrorLogManager.ModuleType.RequestManager.ToString(), ErrorLogManager.LogType.DAL.ToString(),
					new string[] { requestTypeID });
			}
		}

		/// <summary>
		/// Description : This method is used to get the existing Request Type's metadata.
		/// </summary>
		public List<RequestTypeMetadata> GetRequestTypeMetadata(string accountID, string requestTypeID)
		{
			RequestTypesEntity objRequestEntity = null;
			List<RequestTypeMetadata> objRequestTypeList = null;
			try
			{
				if (objTableStorage == null)
				{
					objTableStorage = new TableStorageHandler();
				}

				// Retrieve a reference to the table.
				CloudTable objTable = objTableStorage.GetTableReference("RequestTypes");
				objTable.CreateIfNotExists();

				TableQuery<RequestTypesEntity> query = new TableQuery<RequestTypesEntity>().Where(TableQuery.CombineFilters(
					TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID),
					TableOperators.And,
					TableQuery.GenerateFilterCondition("RowKey", QueryComparisons.Equal, requestTypeID)));

				// First throws when the account has no row with this ID; the catch logs it and the
				// method returns null.
				objRequestEntity = objTable.ExecuteQuery(query).First();
                objRequestEntity.Metadata = objRequestEntity.MetadataInBytes != null ? Encoding.UTF8.GetString(objRequestEntity.MetadataInBytes) : "";
				string strXML = Convert.ToString(objRequestEntity.Metadata);

				// Empty metadata leaves the result null rather than an empty list, so callers must
				// handle null both here and on failure.
				if (!string.IsNullOrEmpty(strXML))
				{
					// Every ampersand is escaped before parsing so that bare "&" in stored text
					// does not break XDocument.Parse. A stored "&amp;" becomes "&amp;amp;" and
					// reads back as the literal "&amp;".
					strXML = strXML.Replace("&", "&amp;");
					XDocument xDoc = XDocument.Parse(strXML);

					if (xDoc.Root != null)
					{
						// Only direct children of the root named Metadata are read, whatever the
						// root's own name. For
						// <Fields><Metadata><FieldName>A</FieldName></Metadata></Fields> the list
						// holds one item with FieldName "A".
						objRequestTypeList = (from r in xDoc.Root.Elements("Metadata")
											  select new RequestTypeMetadata
											  {
												  // Casting a missing element to string yields null,
												  // so absent sub-elements leave properties null
												  // instead of throwing.
												  FieldName = (string)r.Element("FieldName"),
												  FieldType = (string)r.Element("FieldType"),
												  FieldDisplayName = (string)r.Element("FieldDisplayName"),
												  ChoiceValues = (string)r.Element("ChoiceValues"),
												  Description = (string)r.Element("Description"),
												  FieldGroup = (string)r.Element("FieldGroup"),
												  FieldHelp = (string)r.Element("FieldHelp"),
												  HelpText = (string)r.Element("HelpText"),
												  Required = (string)r.Element("Required"),
                                                  Country = (string)r.Element("Country"),
                                                  CommentYes = (string)r.Element("CommentYes"),
                                                  CommentNo = (string)r.Element("CommentNo"),
                                                  CommentRequired = (string)r.Element("CommentRequired"),
                                                  ShowInCreateForm = (string)r.Element("ShowInCreateForm"),
                                                  ShowInEditForm = (string)r.Element("ShowInEditForm"),
                                                  DefaultURL = (string)r.Element("DefaultURL")
											  }).ToList();
					}
				}

			}
			catch (Exception ex)
			{
				if (objErrorLog == null)
				{
					objErrorLog = new ErrorLogManager.eContracts365ErrorLog();
				}
				objErrorLog.LogError(ex, "RequestManager : GetRequestTypeMetadata", accountID, ErrorLogManager.LogPriority.Low.ToString(), ErrorLogManager.ModuleType.RequestManager.ToString(), ErrorLogManager.LogType.DAL.ToString(),
					new string[] { requestTypeID });
			}
			return objRequestTypeList;
		}

        /// <summary>
        /// Description : This method is used to get the existing Request Type's metadata.
        /// </summary>
        public IEnumerable<RequestFieldsEntity> GetIEnumRequestTypeMetadata(string accountID, string RequestTypeID)
        {
            RequestTypesEntity objRequestEntity = null;
            List<RequestFieldsEntity> objRequestTypeList = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                // Retrieve a reference to the table.
                CloudTable objTable = objTableStorage.GetTableReference("RequestTypes");
                objTable.CreateIfNotExists();

                TableQuery<RequestTypesEntity> query = new TableQuery<RequestTypesEntity>().Where(TableQuery.CombineFilters(
                    TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID),
                    TableOperators.And,
                    TableQuery.GenerateFilterCondition("RowKey", QueryComparisons.Equal, RequestTypeID)));

                // Follows the same steps as GetRequestTypeMetadata, but builds RequestFieldsEntity
                // objects; ToList materializes them before the IEnumerable is returned.
                objRequestEntity = objTable.ExecuteQuery(query).First();
                objRequestEntity.Metadata = objRequestEntity.MetadataInBytes != null ? Encoding.UTF8.GetString(objRequestEntity.MetadataInBytes) : "";
                string strXML = Convert.ToString(objRequestEntity.Metadata);

                if (!string.IsNullOrEmpty(strXML))
                {
                    // The escaping matches the other metadata readers, so each returns the same
                    // field text for one stored row.
                    strXML = strXML.Replace("&", "&amp;");
                    XDocument xDoc = XDocument.Parse(strXML);

                    if (xDoc.Root != null)
                    {
                        objRequestTypeList = (from r in xDoc.Root.Elements("Metadata")
                                              select new RequestFieldsEntity
                                              {
                                                  FieldName = (string)r.Element("FieldName"),
                                                  FieldType = (string)r.Element("FieldType"),
                                                  FieldDisplayName = (string)r.Element("FieldDisplayName"),
                                                  ChoiceValues = (string)r.Element("ChoiceValues"),
                                                  Description = (string)r.Element("Description"),
                                                  FieldGroup = (string)r.Element("FieldGroup"),
                                                  FieldHelp = (string)r.Element("FieldHelp"),
                                                  HelpText = (string)r.Element("HelpText"),
                                                  Required = (string)r.Element("Required"),
                                                  Country = (string)r.Element("Country"),
                                                  CommentYes = (string)r.Element("CommentYes"),
                                                  CommentNo = (string)r.Element("CommentNo"),
                                                  CommentRequired = (string)r.Element("CommentRequired"),
                                                  ShowInCreateForm = (string)r.Element("ShowInCreateForm"),
                                                  ShowInEditForm = (string)r.Element("ShowInEditForm"),
                                                  DefaultURL = (string)r.Element("DefaultURL")
                                              }).ToList();
                    }
                }

            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new ErrorLogManager.eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "RequestManager : GetIEnumRequestTypeMetadata", accountID, ErrorLogManager.LogPriority.Low.ToString(), ErrorLogManager.ModuleType.RequestManager.ToString(), ErrorLogManager.LogType.DAL.ToString(),
                    new string[] { RequestTypeID });
            }
            // Null here means no matching row, empty metadata or a logged failure.
            return objRequestTypeList;
        }

		/// <summary>
		/// Description : This method is used to get the existing Request Type's metadata for given Request Type.
		/// </summary>
		public List<RequestTypeMetadata> GetRequestTypeMetadataByType(string accountID, string RequestTypeName)
		{
		    RequestTypesEntity objRequestEntity = null;
		    List<RequestTypeMetadata> objRequestTypeList = null;
            try
            {
				if (objTableStorage == null)
				{
					objTableStorage = new TableStorageHandler();
				}

                // Retrieve a reference to the table.
                CloudTable objTable = objTableStorage.GetTableReference("RequestTypes");
                objTable.CreateIfNotExists();

                TableQuery<RequestTypesEntity> query = new TableQuery<RequestTypesEntity>().Where(TableQuery.CombineFilters(
                    TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID),
                    TableOperators.And,
                    TableQuery.GenerateFilterCondition("RequestType", QueryComparisons.Equal, RequestTypeName)));

                // FirstOrDefault, unlike First in the ID-based readers, gives null when no row has
                // this name; the method then returns null without logging anything.
                objRequestEntity = objTable.ExecuteQuery(query).FirstOrDefault();
                if (objRequestEntity != null)
                {
                    objRequestEntity.Metadata = objRequestEntity.MetadataInBytes != null
                                                    ? Encoding.UTF8.GetString(objRequestEntity.MetadataInBytes)
                                                    : "";
                    string strXML = Convert.ToString(objRequestEntity.Metadata);

                    // Fetch the standard fields if the metadata is empty.
                    if (String.IsNullOrEmpty(strXML))
                    {
                        // When the row has no metadata, the XML from GetRequestFieldsAsXML for the
                        // account is parsed instead; if that is also empty, the result stays null.
                        strXML = GetRequestFieldsAsXML(accountID);
                    }

                    if (!string.IsNullOrEmpty(strXML))
                    {
                        strXML = strXML.Replace("&", "&amp;");
                        XDocument xDoc = XDocument.Parse(strXML);

                        if (xDoc.Root != null)
                        {
                            // Uses the same element-to-property mapping as GetRequestTypeMetadata,
                            // so a type with its own metadata and one using the fallback XML
                            // produce the same shape of list.
                            objRequestTypeList = (from r in xDoc.Root.Elements("Metadata")
                                                  select new RequestTypeMetadata
                                                             {
                                                                 FieldName = (string) r.Element("FieldName"),
                                                                 FieldType = (string) r.Element("FieldType"),
                                                                 FieldDisplayName =
                                                                     (string) r.Element("FieldDisplayName"),
                                                                 ChoiceValues = (string) r.Element("ChoiceValues"),
                                                                 Description = (string) r.Element("Description"),
                                                                 FieldGroup = (string) r.Element("FieldGroup"),
                                                                 FieldHelp = (string) r.Element("FieldHelp"),
                                                                 HelpText = (string) r.Element("HelpText"),
                                                                 Required = (string) r.Element("Required"),
                                                                 Country = (string) r.Element("Country"),
                                                                 CommentYes = (string) r.Element("CommentYes"),
                                                                 CommentNo = (string) r.Element("CommentNo"),
                                                                 CommentRequired =
                                                                     (string) r.Element("CommentRequired"),
                                                                 ShowInCreateForm =
                                                                     (string) r.Element("ShowInCreateForm"),
                                                                 ShowInEditForm = (string) r.Element("ShowInEditForm"),
                                                                 DefaultURL = (string) r.Element("DefaultURL")
                                                             }).ToList();
                        }
                    }
                }
			}
			catch (Exception ex)
			{
				if (objErrorLog == null)
				{
					objErrorLog = new ErrorLogManager.eContracts365ErrorLog();
				}
				// The type name is logged as the extra detail, since no row ID is known in this
				// method.
				objErrorLog.LogError(ex, "RequestManager : GetRequestTypeMetadataByType", accountID, ErrorLogManager.LogPriority.Low.ToString(), ErrorLogManager.ModuleType.RequestManager.ToString(), ErrorLogManager.LogType.DAL.ToString(),
					new string[] { RequestTypeName });
			}
			return objRequestTypeList;
		}
    }
}
