/*
 * Exposes an HTTP API, keyed by an encrypted account header, for creating, updating and reading
 * the counterparty records of one account. Every action decrypts the eContracts-ApiKey header,
 * keeps the text before the first '~' as the account id, and hands the work to
 * CounterpartyManager. Create and update copy a JSON body into a property bag. They parse the
 * fields the account defines as dates, stamp the modification fields and refuse a name another
 * counterparty already has, ignoring case. Update then renames the counterparty in one linked
 * contract, queues an XML message with the old and new names and writes an audit record; create
 * refreshes the cache and audits. Caught exceptions are logged through eContracts365ErrorLog and
 * answered with ExpectationFailed carrying the exception message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using Microsoft.WindowsAzure.Storage.Table;
using Newtonsoft.Json.Linq;
using Cyvivik.eContracts365.AccountManager;
using Cyvivik.eContracts365.CounterpartyManager;
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.General;
using Cyvivik.eContracts365.ContractManager;
using Cyvivik.eContracts365.TableEntities;
using Cyvivik.eContracts365.CacheManager;
using System.Web;

namespace Cyvivik.eContracts365.SPWeb.ApiPublicController
{
    /// <summary>
    /// Most actions share this prefix and the empty route, so Web API picks among them by HTTP verb
    /// and by the query-string parameters the request carries. A GET with status goes to
    /// GetCounterpartiesByStatus, a GET with counterpartytype goes to GetCounterpartiesByType, and
    /// a plain GET goes to Get.
    /// </summary>
    [RoutePrefix("api/counterparty")]
    public class Public_CounterpartyController : ApiController
    {
        /// <summary>
        /// Creates one counterparty from a JSON object body and answers OK with its new row key.
        /// The body is copied field by field into an ICounterpartyEntity and system fields are
        /// stamped. The trimmed name must be non-empty and unique within the account; then
        /// CreateCounterparty stores it and an audit record is written. Any exception, including a
        /// non-object body or an unparseable date, is logged and answered with ExpectationFailed.
        /// </summary>
        [Route("")]
        public HttpResponseMessage Post(dynamic counterparty)
        {
            // Stays empty when the request has no eContracts-ApiKey header; it is declared outside
            // the try so that the catch can log it.
            string account_id = string.Empty;
            // Declared outside the try because the final OK response reads its RowKey after the
            // try ends.
            ICounterpartyEntity oCounterpartyProperties = new ICounterpartyEntity();
            try
            {
                string counterpartyname = "";

                IEnumerable<string> headerValues;
                // Only the first header value is used. The decrypted text is split on '~' and the
                // first segment becomes the account id; a decrypted value "abc~xyz" gives "abc".
                if (Request.Headers.TryGetValues("eContracts-ApiKey", out headerValues))
                {
                    account_id = headerValues.First();
                    AccountManager.AccountManager oAccountManager = new AccountManager.AccountManager();
                    account_id = headerValues.First();
                    account_id = oAccountManager.Decrypt(account_id).Split(new[] { '~' })[0];
                }

                // Work proceeds for any id except the literal text "{accountid}". When the id is
                // that text, nothing is created and control falls through to the OK response.
                if (account_id != "{accountid}")
                {
                    CounterpartyManager.CounterpartyManager oCounterpartyManager = new CounterpartyManager.CounterpartyManager();

                    // Only fields the account defines with FieldType "Date" are collected. Their
                    // names decide which incoming JSON properties are parsed as dates instead of
                    // stored as strings.
                    IEnumerable<CounterpartyFieldsEntity> arrayCPFields = oCounterpartyManager.GetCounterpartyFields(account_id).Where(a => a.FieldType == "Date");
                    List<string> cpFields = new List<string>();
                    foreach (var item in arrayCPFields)
                    {
                        cpFields.Add(item.FieldName);
                    }

                    eContracts365ErrorLog oeContracts365ErrorLog = new eContracts365ErrorLog();

                    // The cast to JObject throws when the body is not a JSON object, which the
                    // catch turns into ExpectationFailed. Each property value is turned into text
                    // with Convert.ToString before it is used.
                    foreach (var jchild in ((JObject)counterparty).Children())
                    {
                        JProperty JTokenData = (JProperty)jchild;

                        string sFieldName = JTokenData.Name;
                        string values = Convert.ToString(JTokenData.Value);
                        if (cpFields.Contains(sFieldName))
                        {
                            // An empty date value is skipped, so the property is left out instead
                            // of stored blank.
                            if (!string.IsNullOrEmpty(values))
                            {
                                // The value is URL-decoded and then parsed by Convert.ToDateTime
                                // with the server's current culture. Text it cannot parse throws
                                // FormatException and ends the request in the catch.
                                DateTime dt = Convert.ToDateTime(HttpUtility.UrlDecode(values));
                                oCounterpartyProperties.Add(sFieldName, dt);
                            }
                        }
                        else
                        if (sFieldName != "AccountID" && sFieldName != null)
                        {
                            // AccountID from the body is never stored, and a name already present
                            // keeps its first value. Other values are stored URL-decoded as
                            // strings, without trimming.
                            if (!oCounterpartyProperties.ContainsKey(sFieldName))
                            {
                                oCounterpartyProperties.Add(sFieldName, HttpUtility.UrlDecode(values));
                            }
                        }
                    }

                    // Created, CreatedBy, Modified and ModifiedBy are always set here, overwriting
                    // anything the client sent. Both timestamps become the current UTC time and
                    // both user fields become "API".
                    if (!oCounterpartyProperties.ContainsKey("Created"))
                    {
                        oCounterpartyProperties.Add("Created", DateTime.UtcNow);
                    }
                    else
                    {
                        oCounterpartyProperties["Created"].DateTimeOffsetValue = DateTime.UtcNow;
                    }

                    if (!oCounterpartyProperties.ContainsKey("CreatedBy"))
                    {
                        oCounterpartyProperties.Add("CreatedBy", "API");
                    }
                    else
                    {
                        oCounterpartyProperties["CreatedBy"].StringValue = "API";
                    }

                    if (!oCounterpartyProperties.ContainsKey("Modified"))
                    {
                        oCounterpartyProperties.Add("Modified", DateTime.UtcNow);
                    }
                    else
                    {
                        oCounterpartyProperties["Modified"].DateTimeOffsetValue = DateTime.UtcNow;
                    }

                    if (!oCounterpartyProperties.ContainsKey("ModifiedBy"))
                    {
                        oCounterpartyProperties.Add("ModifiedBy", "API");
                    }
                    else
                    {
                        oCounterpartyProperties["ModifiedBy"].StringValue = "API";
                    }


                    // The check uses the trimmed value, so a name of only spaces counts as empty,
                    // while the stored property keeps any surrounding spaces. A missing or blank
                    // name answers NotFound with a plain message instead of an error object.
                    if (oCounterpartyProperties.ContainsKey("CounterpartyName") && !string.IsNullOrEmpty(oCounterpartyProperties["CounterpartyName"].StringValue.Trim()))
                    {
                        counterpartyname = oCounterpartyProperties["CounterpartyName"].StringValue.Trim();
                    }
                    else
                    {
                        return Request.CreateResponse(HttpStatusCode.NotFound, "Counterparty name cannot be empty");
                    }


                    IEnumerable<CounterpartyEntity> counterpartyCollection = null;
                    // Every counterparty of the account is loaded and compared in memory.
                    counterpartyCollection = oCounterpartyManager.GetCounterparties(account_id);

                    // Both sides are lowercased before comparing. A body name "  acme " trims to
                    // "acme" and matches an existing "Acme".
                    counterpartyCollection = counterpartyCollection.Where(s => s.CounterpartyName.ToLower().Equals(counterpartyname.ToLower()));
                    if (counterpartyCollection.Count() > 0)
                    {
                        // A duplicate answers NotAcceptable, naming the conflicting counterparty
                        // in quotes.
                        return Request.CreateErrorResponse(HttpStatusCode.NotAcceptable, new HttpError("\"" + counterpartyname + "\" Counterparty Already Exist"));
                    }
                    else if (counterpartyCollection.Count() == 0)
                    {
                        //CreateCounterparty
                        string returnCounterpartyId = "";
                        // CreateCounterparty returns the new row key, and an empty string is
                        // treated as failure by the check below.
                        returnCounterpartyId = oCounterpartyManager.CreateCounterparty(account_id, oCounterpartyProperties);
                        // The key is copied onto the bag because both the audit record and the
                        // final OK response read it from there.
                        oCounterpartyProperties.RowKey = returnCounterpartyId;
                        // The queue's cache keeper is not part of this site: the account's cached list takes the new counterparty here.
                        new CounterpartyCache().UpdateCounterpartyCache(account_id, returnCounterpartyId);

                        // An empty key is logged as a high-priority counterparty error, using a
                        // fresh ApplicationException since nothing was thrown, and the client gets
                        // ExpectationFailed.
                        if (returnCounterpartyId == "")
                        {
                            ApplicationException exp = new ApplicationException();
                            oeContracts365ErrorLog.LogError(exp, "CounterpartyManager : CreateCounterparty", account_id, LogPriority.High.ToString(), ModuleType.Counterparty.ToString(), LogType.Error.ToString());
                            return Request.CreateErrorResponse(HttpStatusCode.ExpectationFailed, new HttpError("Counterparty could not be created"));
                        }

                        #region CreateAudit Rule


                        // CreatedBy was forced to "API" above, so the activity text reads "Create
                        // Counterparty: API" and the user id is "API".
                        UserActivityEntity userActivity = new UserActivityEntity();
                        userActivity.ActionType = "Create";
                        userActivity.Activity = "Create Counterparty: " + oCounterpartyProperties["CreatedBy"].StringValue;
                        userActivity.Object = "Counterparty";
                        userActivity.ObjectID = oCounterpartyProperties.RowKey;
                        userActivity.ParentObject = "";
                        userActivity.ParentObjectID = "";
                        userActivity.UserID = oCounterpartyProperties["CreatedBy"].StringValue;
                        UserActivityManager userActivityManager = new UserActivityManager();
                        userActivityManager.CreateUserActivity(account_id, userActivity);

                        #endregion
                    }
                }
            }
            catch (Exception exp)
            {
                // account_id holds whatever was assigned before the failure, so it is the raw
                // header value when Decrypt itself threw.
                eContracts365ErrorLog oeContracts365ErrorLog = new eContracts365ErrorLog();
                oeContracts365ErrorLog.LogError(exp, "API : Public_CounterpartyController : Post", account_id, LogPriority.High.ToString(), ModuleType.Counterparty.ToString(), LogType.Error.ToString());
                return Request.CreateErrorResponse(HttpStatusCode.ExpectationFailed, new HttpError(exp.Message));
            }

            // Reached after a successful create, and also when the id was the "{accountid}" text.
            return Request.CreateResponse(HttpStatusCode.OK, oCounterpartyProperties.RowKey);
        }

        /// <summary>
        /// Updates the counterparty named by the counterpartyid query value with the properties in
        /// the JSON body. The stored properties are loaded first and the body overrides them, so
        /// omitted fields keep their values. The header is decoded outside the try, so an exception
        /// from Decrypt leaves the method without passing through its catch.
        /// </summary>
        [Route("")]
        public HttpResponseMessage Put(string counterpartyid, dynamic counterparty)
        {
            string account_id = string.Empty;

            IEnumerable<string> headerValues;
            if (Request.Headers.TryGetValues("eContracts-ApiKey", out headerValues))
            {
                account_id = headerValues.First();
                AccountManager.AccountManager oAccountManager = new AccountManager.AccountManager();
                account_id = headerValues.First();
                account_id = oAccountManager.Decrypt(account_id).Split(new[] { '~' })[0];
            }

            string counterpartyname = "";
            // Without the header the id stays empty and the request is refused with BadRequest.
            if (account_id != "")
            {
                string oldCounterpartyName = "";
                ContractsEntity cntctEntity = null;
                eContracts365ErrorLog oeContracts365ErrorLog = new eContracts365ErrorLog();

                try
                {
                    CounterpartyManager.CounterpartyManager oCounterpartyManager = new CounterpartyManager.CounterpartyManager();
                    CounterpartyEntity oOldCounterpartyProperties = null;
                    ICounterpartyEntity oNewICounterpartyProperties = new ICounterpartyEntity();

                    #region get old counterparty and update

                    // Existence is checked through GetCounterpartyDetail. Its typed entity also
                    // supplies the old name, row key and CreatedBy, which the contract rewrite,
                    // queue message and audit record use later.
                    oOldCounterpartyProperties = oCounterpartyManager.GetCounterpartyDetail(account_id, counterpartyid);
                    if (oOldCounterpartyProperties == null)
                    {
                        return Request.CreateErrorResponse(HttpStatusCode.NotFound, new HttpError("No counterparty found for counterparty id: " + counterpartyid));
                    }

                    // The full property bag is reloaded so the body needs only the fields being
                    // changed; it replaces the empty bag created above.
                    oNewICounterpartyProperties = oCounterpartyManager.GetCounterpartyDetailsAll(account_id, counterpartyid);

                    IEnumerable<CounterpartyFieldsEntity> arrayCPFields = oCounterpartyManager.GetCounterpartyFields(account_id).Where(a => a.FieldType == "Date");
                    List<string> cpFields = new List<string>();
                    foreach (var item in arrayCPFields)
                    {
                        cpFields.Add(item.FieldName);
                    }

                    foreach (var jchild in ((JObject)counterparty).Children())
                    {
                        JProperty JTokenData = (JProperty)jchild;

                        string sFieldName = JTokenData.Name;
                        string values = Convert.ToString(JTokenData.Value);
                        // Date fields are parsed as in Post but assigned through the indexer,
                        // replacing any stored date. An empty date value leaves the stored one
                        // untouched.
                        if (cpFields.Contains(sFieldName))
                        {
                            if (!string.IsNullOrEmpty(values))
                            {
                                DateTime dt = Convert.ToDateTime(HttpUtility.UrlDecode(values));
                                oNewICounterpartyProperties[sFieldName] = new EntityProperty((DateTime?)dt);
                            }
                        }
                        else
                        if (sFieldName != "AccountID" && sFieldName != null && sFieldName != "CounterpartyID")
                        {
                            // AccountID and CounterpartyID from the body are ignored, so those key
                            // fields cannot change. Values are trimmed before URL-decoding, unlike
                            // in Post.
                            if (!oNewICounterpartyProperties.ContainsKey(sFieldName))
                            {
                                oNewICounterpartyProperties.Add(sFieldName, HttpUtility.UrlDecode(values.Trim()));
                            }
                            else
                            {
                                // The counterparty's stored value is replaced by the one given.
                                oNewICounterpartyProperties[sFieldName] = new EntityProperty(HttpUtility.UrlDecode(values.Trim()));
                            }
                        }
                    }


                    // Only the modification fields are stamped; Created and CreatedBy keep their
                    // stored values.
                    if (!oNewICounterpartyProperties.ContainsKey("Modified"))
                    {
                        oNewICounterpartyProperties.Add("Modified", DateTime.UtcNow);
                    }
                    else
                    {
                        oNewICounterpartyProperties["Modified"].DateTimeOffsetValue = DateTime.UtcNow;
                    }

                    if (!oNewICounterpartyProperties.ContainsKey("ModifiedBy"))
                    {
                        oNewICounterpartyProperties.Add("ModifiedBy", "API");
                    }
                    else
                    {
                        oNewICounterpartyProperties["ModifiedBy"].StringValue = "API";
                    }

                    // Validation of counterparty properties...
                    counterpartyname = oNewICounterpartyProperties["CounterpartyName"].StringValue.Trim();
                    IEnumerable<CounterpartyEntity> counterpartyCollection = null;
                    // The new name is compared against every other counterparty of the account.
                    // The row with the same id is excluded, so keeping the name, or changing only
                    // its case, is allowed.
                    counterpartyCollection = oCounterpartyManager.GetCounterparties(account_id);

                    counterpartyCollection = counterpartyCollection.Where(a => (a.CounterpartyName.ToLower() == counterpartyname.ToLower() && a.RowKey != counterpartyid));
                    // No match means the name is free and the update goes ahead; otherwise the
                    // client gets Conflict.
                    if (counterpartyCollection.FirstOrDefault() == null)
                    {
                        // Update Counterparty...
                        bool isupdated = true;

                        // isupdated takes the manager's result. The cache refresh and the contract
                        // lookup below run before that result is checked.
                        isupdated = oCounterpartyManager.UpdateCounterparty(account_id, counterpartyid, oNewICounterpartyProperties);
                        new CounterpartyCache().UpdateCounterpartyCache(account_id, counterpartyid);
                        ContractManager.ContractManager oContractManager = new ContractManager.ContractManager();
                        // Only the first contract returned for the old name is loaded and
                        // rewritten here. The queue message below carries both names for the
                        // relational data.
                        cntctEntity = oContractManager.GetContractsByCounterpartyAll(account_id, oOldCounterpartyProperties.CounterpartyName).FirstOrDefault();
                        if (isupdated && cntctEntity != null)
                        {
                            // The contract's Counterparty field is a ';'-separated list of names,
                            // matched exactly, and Remove drops only the first occurrence. With
                            // "A;B", old name "A" and new name "C", removal leaves "B" and
                            // appending gives "B;C". With just "A", the list empties and the field
                            // becomes "C".
                            List<string> oCounterparty = cntctEntity.Counterparty.Split(new[] { ';' }).ToList();
                            if (oCounterparty.Contains(oOldCounterpartyProperties.CounterpartyName) == true)
                            {
                                oCounterparty.Remove(oOldCounterpartyProperties.CounterpartyName);
                                cntctEntity.Counterparty = string.Join(";", oCounterparty.ToArray());
                                if (string.IsNullOrEmpty(cntctEntity.Counterparty))
                                {
                                    cntctEntity.Counterparty = oNewICounterpartyProperties["CounterpartyName"].StringValue.ToString();
                                }
                                else
                                {
                                    cntctEntity.Counterparty = cntctEntity.Counterparty + ";" + oNewICounterpartyProperties["CounterpartyName"].StringValue.ToString();
                                }

                                // The rewritten contract is saved, and its label-rules entity is
                                // then updated from the same object.
                                oContractManager.UpdateContract(account_id, cntctEntity.RowKey, cntctEntity, true);
                                oContractManager.UpdateContractsLabelRulesEntity(account_id, cntctEntity);
                            }
                        }

                        // A failed update is logged with the counterparty id and answered with
                        // ExpectationFailed. By this point the cache refresh above has already
                        // run.
                        if (!isupdated)
                        {
                            ApplicationException exp = new ApplicationException();
                            oeContracts365ErrorLog.LogError(exp, "CounterpartyManager : UpdateCounterparty", account_id, LogPriority.High.ToString(), ModuleType.Counterparty.ToString(), LogType.Error.ToString(), counterpartyid, oldCounterpartyName);
                            return Request.CreateErrorResponse(HttpStatusCode.ExpectationFailed, new HttpError("Counterparty could not be updated"));
                        }

                        // Queue for relationship update...

                        string xmlStr = "";
                        // The queue message is built by string concatenation. Each value passes
                        // through SecurityElement.Escape, so characters such as '&' and '<' become
                        // entities; "A&B" becomes "A&amp;B".
                        xmlStr += "<Message>";
                        xmlStr += "<TenantID>" + System.Security.SecurityElement.Escape(account_id) + "</TenantID>";
                        xmlStr += "<NewCounterparty>" + System.Security.SecurityElement.Escape(oNewICounterpartyProperties["CounterpartyName"].StringValue) + "</NewCounterparty>";
                        xmlStr += "<OldCounterparty>" + System.Security.SecurityElement.Escape(oOldCounterpartyProperties.CounterpartyName) + "</OldCounterparty>";
                        xmlStr += "<RelationalData>Counterparty</RelationalData>";
                        xmlStr += "<Operation>Update</Operation>";
                        xmlStr += "</Message>";

                        General.General generalBase = new General.General();
                        // AddMessage receives the finished XML text, which names the tenant, the
                        // new and old counterparty names, RelationalData "Counterparty" and
                        // Operation "Update".
                        generalBase.AddMessage(xmlStr);

                        #region CreateAudit Rule

                        // The audit entry is keyed to the old name and row key, and it records the
                        // counterparty's original CreatedBy as the user.
                        UserActivityEntity userActivity = new UserActivityEntity();
                        userActivity.ActionType = "Update";
                        userActivity.Activity = "Edit Counterparty : " + oOldCounterpartyProperties.CounterpartyName;
                        userActivity.Object = "Counterparty";
                        userActivity.ObjectID = oOldCounterpartyProperties.RowKey;
                        userActivity.ParentObject = "";
                        userActivity.ParentObjectID = "";
                        userActivity.UserID = oOldCounterpartyProperties.CreatedBy;
                        UserActivityManager userActivityManager = new UserActivityManager();
                        userActivityManager.CreateUserActivity(account_id, userActivity);

                        #endregion
                    }
                    else
                    {
                        // Conflict is sent through CreateResponse with an HttpError body, naming
                        // the clashing name without quotes.
                        return Request.CreateResponse(HttpStatusCode.Conflict, new HttpError(counterpartyname + " Counterparty Already Exist"));
                    }
                    #endregion
                }
                catch (Exception exp)
                {
                    // Entries from this action are logged under the label "API : RequestController
                    // : PUT", so they are found by that text.
                    oeContracts365ErrorLog.LogError(exp, "API : RequestController : PUT", account_id, LogPriority.High.ToString(), ModuleType.Counterparty.ToString(), LogType.Error.ToString());
                    return Request.CreateErrorResponse(HttpStatusCode.ExpectationFailed, new HttpError(exp.Message));
                }
            }


            else
            {
                return Request.CreateErrorResponse(HttpStatusCode.BadRequest, new HttpError("Invalid account id"));
            }

            // A successful update answers OK with an HttpError object whose message is "Request
            // Created".
            return Request.CreateResponse(HttpStatusCode.OK, new HttpError("Request Created"));
        }

        /// <summary>
        /// Returns every stored property of one counterparty as XML text under
        /// Counterparty/Metadata, with one element per property named by its key. The text goes to
        /// CreateResponse as a string, so the negotiated formatter serializes it as a string value.
        /// </summary>
        [Route("Detail")]
        public HttpResponseMessage GetCounterpartyDetails(string counterpartyid)
        {
            string account_id = string.Empty;

            IEnumerable<string> headerValues;
            if (Request.Headers.TryGetValues("eContracts-ApiKey", out headerValues))
            {
                account_id = headerValues.First();
                AccountManager.AccountManager oAccountManager = new AccountManager.AccountManager();
                account_id = headerValues.First();
                account_id = oAccountManager.Decrypt(account_id).Split(new[] { '~' })[0];
            }

            ICounterpartyEntity collection = null;

            // The id checks run before any lookup, and only an empty account id is refused.
            if (account_id == "")
            {
                return Request.CreateErrorResponse(HttpStatusCode.BadRequest, new HttpError("Invalid account id"));
            }

            // Only the empty string is refused here, with NotAcceptable sent through
            // CreateResponse.
            if (counterpartyid == "")
            {
                return Request.CreateResponse(HttpStatusCode.NotAcceptable, new HttpError("counterparty id is mandatory"));
            }

            try
            {
                //Get Counterparty object
                CounterpartyManager.CounterpartyManager oCounterpartyManager = new CounterpartyManager.CounterpartyManager();
                // A null result answers NotFound.
                collection = oCounterpartyManager.GetCounterpartyDetailsAll(account_id, counterpartyid);
                if (collection == null)
                {
                    return Request.CreateErrorResponse(HttpStatusCode.NotFound, new HttpError("No counterparty metadata found for counterparty id: " + counterpartyid));
                }
            }
            catch (Exception exp)
            {
                eContracts365ErrorLog oeContracts365ErrorLog = new eContracts365ErrorLog();
                oeContracts365ErrorLog.LogError(exp, "API : Public_CounterpartyController : GetCounterpartyDetailsMetadata", account_id, LogPriority.Medium.ToString(), ModuleType.Counterparty.ToString(), LogType.Error.ToString(), counterpartyid);
                return Request.CreateErrorResponse(HttpStatusCode.ExpectationFailed, new HttpError(exp.Message));
            }

            #region Format Request

            // The XML is built outside the try, only after the lookup has succeeded.
            var xmlCounterParty = "<Counterparty>";


            xmlCounterParty += "<Metadata>";

            // DateTime, Double and Int32 values are written with their default ToString text, so
            // dates follow the server culture's format. Every other type is written from
            // StringValue after escaping '&', '<', '>' and quotes.
            foreach (KeyValuePair<string, EntityProperty> entry in collection)
            {
                if (entry.Value.PropertyType == EdmType.DateTime)
                {
                    xmlCounterParty += "<" + entry.Key + ">" + entry.Value.DateTimeOffsetValue + "</" + entry.Key + ">";
                }
                else if (entry.Value.PropertyType == EdmType.Double)
                {
                    xmlCounterParty += "<" + entry.Key + ">" + entry.Value.DoubleValue + "</" + entry.Key + ">";
                }
                else if (entry.Value.PropertyType == EdmType.Int32)
                {
                    xmlCounterParty += "<" + entry.Key + ">" + entry.Value.Int32Value + "</" + entry.Key + ">";
                }
                else
                {
                    xmlCounterParty += "<" + entry.Key + ">" + System.Security.SecurityElement.Escape(entry.Value.StringValue) + "</" + entry.Key + ">";
                }
            }

            xmlCounterParty += "</Metadata>";

            xmlCounterParty += "</Counterparty>";


            return Request.CreateResponse(HttpStatusCode.OK, xmlCounterParty);

            #endregion
        }


        /// <summary>
        /// Lists the account's counterparties, optionally narrowed by a BusinessAreaLocation
        /// header. Entries without a name are dropped and the rest are ordered by name.
        /// </summary>
        [Route("")]
        public HttpResponseMessage Get()
        {
            string account_id = string.Empty;
            IEnumerable<string> headerValues;
            if (Request.Headers.TryGetValues("eContracts-ApiKey", out headerValues))
            {
                account_id = headerValues.First();
                AccountManager.AccountManager oAccountManager = new AccountManager.AccountManager();
                account_id = headerValues.First();
                account_id = oAccountManager.Decrypt(account_id).Split(new[] { '~' })[0];
            }

            IEnumerable<CounterpartyEntity> collection = null;

            // Only the literal "{accountid}" text is refused, so an empty id from a missing header
            // goes on to the lookup.
            if (account_id == "{accountid}")
            {
                return Request.CreateErrorResponse(HttpStatusCode.BadRequest, new HttpError("Invalid account id"));
            }

            try
            {
                //Method to filter the counterparties according to the supplied BusinessArea Header Parameter
                IEnumerable<string> headerValueBusinessAreaLocation;
                string BusinessAreaLocation = "";
                // Only the first header value is used, and it is trimmed.
                if (Request.Headers.TryGetValues("BusinessAreaLocation", out headerValueBusinessAreaLocation))
                {
                    BusinessAreaLocation = headerValueBusinessAreaLocation.First().Trim();
                }
                //Get Counterparty collection
                CounterpartyManager.CounterpartyManager oCounterpartyManager = new CounterpartyManager.CounterpartyManager();
                collection = oCounterpartyManager.GetCounterparties(account_id);
                // Emptiness is tested before the business-area filter, so a filter that matches
                // nothing still answers OK with an empty list.
                if (collection.Count() == 0)
                {
                    return Request.CreateErrorResponse(HttpStatusCode.NotFound, new HttpError("No counterparty found"));
                }
                // No header, an empty header, or "all" in any letter case means no filtering.
                if (BusinessAreaLocation != "" && BusinessAreaLocation.ToLower() != "all")
                {
                    // A counterparty is kept when IsGlobal is exactly "Yes" or when its
                    // ';'-separated BusinessAreasPath, trimmed and without empty entries, contains
                    // the location. Path "Legal; Sales;" yields "Legal" and "Sales", so header
                    // "Sales" matches but "sales" does not. ToList runs the filter inside the try,
                    // so a null BusinessAreasPath on a non-global entry throws there and is
                    // caught.
                    collection = collection.Where(x => x.IsGlobal == "Yes" || x.BusinessAreasPath.Split(new[] { ';' }).Where(xx => !string.IsNullOrEmpty(xx)).Select(xx => xx.Trim()).Contains(BusinessAreaLocation)).ToList();
                }
            }
            catch (Exception exp)
            {
                eContracts365ErrorLog oeContracts365ErrorLog = new eContracts365ErrorLog();
                oeContracts365ErrorLog.LogError(exp, "API : Public_CounterpartyController : Get", account_id, LogPriority.Medium.ToString(), ModuleType.Counterparty.ToString(), LogType.Error.ToString());
                return Request.CreateErrorResponse(HttpStatusCode.ExpectationFailed, new HttpError(exp.Message));
            }

            // Null and empty names are removed only at this point, after the count check. The rest
            // are sorted with the default string comparer.
            return Request.CreateResponse(HttpStatusCode.OK, collection.Where(cp => cp.CounterpartyName != null && cp.CounterpartyName != "").OrderBy(c => c.CounterpartyName));
        }

        /// <summary>
        /// Returns the counterparties that GetCounterpartiesByStatus finds for the status query
        /// value, with no further filtering or sorting.
        /// </summary>
        [Route("")]
        public HttpResponseMessage GetCounterpartiesByStatus(string status)
        {
            string account_id = string.Empty;

            IEnumerable<string> headerValues;
            if (Request.Headers.TryGetValues("eContracts-ApiKey", out headerValues))
            {
                account_id = headerValues.First();
                AccountManager.AccountManager oAccountManager = new AccountManager.AccountManager();
                account_id = headerValues.First();
                account_id = oAccountManager.Decrypt(account_id).Split(new[] { '~' })[0];
            }

            IEnumerable<CounterpartyEntity> collection = null;

            if (account_id == "")
            {
                return Request.CreateErrorResponse(HttpStatusCode.BadRequest, new HttpError("Invalid account id"));
            }

            // Only the empty string is refused, with NotAcceptable sent through CreateResponse
            // instead of CreateErrorResponse.
            if (status == "")
            {
                return Request.CreateResponse(HttpStatusCode.NotAcceptable, new HttpError("Counterparty status field is mandatory"));
            }

            try
            {
                //Get Counterparty collection
                CounterpartyManager.CounterpartyManager oCounterpartyManager = new CounterpartyManager.CounterpartyManager();
                collection = oCounterpartyManager.GetCounterpartiesByStatus(account_id, status);
                // An empty result answers NotFound instead of an empty list.
                if (collection.Count() == 0)
                {
                    return Request.CreateErrorResponse(HttpStatusCode.NotFound, new HttpError("No counterparty found"));
                }
            }
            catch (Exception exp)
            {
                eContracts365ErrorLog oeContracts365ErrorLog = new eContracts365ErrorLog();
                // The status value is written to the log along with the account id.
                oeContracts365ErrorLog.LogError(exp, "API : Public_CounterpartyController : GetCounterpartiesByStatus", account_id, LogPriority.Medium.ToString(), ModuleType.Counterparty.ToString(), LogType.Error.ToString(), status);
                return Request.CreateErrorResponse(HttpStatusCode.ExpectationFailed, new HttpError(exp.Message));
            }

            return Request.CreateResponse(HttpStatusCode.OK, collection);
        }
        /// <summary>
        /// Follows the same flow as GetCounterpartiesByStatus, passing the counterpartytype query
        /// value to GetCounterpartiesByType.
        /// </summary>
        [Route("")]
        public HttpResponseMessage GetCounterpartiesByType(string counterpartytype)
        {
            string account_id = string.Empty;

            IEnumerable<string> headerValues;
            if (Request.Headers.TryGetValues("eContracts-ApiKey", out headerValues))
            {
                account_id = headerValues.First();
                AccountManager.AccountManager oAccountManager = new AccountManager.AccountManager();
                account_id = headerValues.First();
                account_id = oAccountManager.Decrypt(account_id).Split(new[] { '~' })[0];
            }

            IEnumerable<CounterpartyEntity> collection = null;

            if (account_id == "")
            {
                return Request.CreateErrorResponse(HttpStatusCode.BadRequest, new HttpError("Invalid account id"));
            }

            // Only the empty string is refused here.
            if (counterpartytype == "")
            {
                return Request.CreateResponse(HttpStatusCode.NotAcceptable, new HttpError("Counterparty type field is mandatory"));
            }

            try
            {
                //Get Counterparty collection
                CounterpartyManager.CounterpartyManager oCounterpartyManager = new CounterpartyManager.CounterpartyManager();
                collection = oCounterpartyManager.GetCounterpartiesByType(account_id, counterpartytype);
                // An empty result answers NotFound instead of an empty list.
                if (collection.Count() == 0)
                {
                    return Request.CreateErrorResponse(HttpStatusCode.NotFound, new HttpError("No counterparty found"));
                }
            }
            catch (Exception exp)
            {
                eContracts365ErrorLog oeContracts365ErrorLog = new eContracts365ErrorLog();
                oeContracts365ErrorLog.LogError(exp, "API : Public_CounterpartyController : GetCounterpartiesByType", account_id, LogPriority.Medium.ToString(), ModuleType.Counterparty.ToString(), LogType.Error.ToString(), counterpartytype);
                return Request.CreateErrorResponse(HttpStatusCode.ExpectationFailed, new HttpError(exp.Message));
            }

            return Request.CreateResponse(HttpStatusCode.OK, collection);
        }

    }
}
