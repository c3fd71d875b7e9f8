/*
 * Returns an account's cached, non-recycled documents after applying a field filter string, an
 * optional keyword search merged with full-text search hits, an optional sort, a folder and
 * finalization filter, and a per-user permission filter, in that order. The filter string is
 * turned into a Dynamic LINQ condition, and GetFilterPropertyName checks each field name against
 * DocumentEntity properties. Any exception, including an unknown filter field, is logged through
 * the shared objErrorLog field, and the method then returns an empty list instead of rethrowing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Web;
using System.Web.Services;
using System.Web.Services.Protocols;
using Cyvivik.eContracts365.TableEntities;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Presentation;
using Cyvivik.eContracts365.ErrorLogManager;
using System.Linq.Dynamic.Core;
using Cyvivik.eContracts365.UtilityManager;
using Cyvivik.eContracts365.CacheManager;
using Cyvivik.eContracts365.oAuthManager;

namespace Cyvivik.eContracts365.DocumentManager
{
    public partial class DocumentManager
    {
        public IEnumerable<DocumentEntity> GetFilteredDocumentsUser(string accountID, string UserId, string searchKeyword, string customQuery, string sortBy, string orderBy)
        {
            IEnumerable<DocumentEntity> lstDoc = null;

            try
            {
                DocCache docCache = new DocCache();
                IEnumerable<DocumentEntity> lstdocCache = null;

                lstdocCache = docCache.GetDocCache(accountID);



                // Recycled documents are dropped first, and the rest are ordered newest first by
                // Timestamp. That order is kept unless the keyword or sort steps below reorder
                // them.
                lstDoc = lstdocCache.Where(d => d.InRecycleBin != "Yes").ToList().OrderByDescending(a => a.Timestamp);

                var whereCondition = "";
                string subWhereCondition = string.Empty;
                if (!string.IsNullOrEmpty(customQuery))
                {
                    // customQuery has the form "Field:v1,v2;Field2:v3". Values within one field
                    // are joined with OR, and the field groups are joined with AND. For example,
                    // "DocumentType:NDA,MSA;IsFinalized:Yes" becomes (DocumentType = "NDA" OR
                    // DocumentType = "MSA") AND (IsFinalized = "Yes").
                    foreach (var filterCriteria in customQuery.Split(';'))
                    {
                        // The field name is the text before the first colon, and the values are
                        // the text after the last colon. A criterion with no colon uses the whole
                        // text as both field and value.
                        var fieldName = filterCriteria.Split(':').First();
                        foreach (var fieldValue in filterCriteria.Split(':').Last().Split(','))
                        {
                            // Empty values are skipped, such as those from "a,,b" or a trailing
                            // ';'. A criterion with no values adds no group and never looks up its
                            // field name.
                            if (!string.IsNullOrEmpty(fieldValue))
                            {
                                    var propertyName = GetFilterPropertyName(fieldName);
                                    if (string.IsNullOrEmpty(subWhereCondition))
                                        subWhereCondition = propertyName + " = \"" + fieldValue.Replace("\"", "\"\"") + "\"";
                                    else
                                        subWhereCondition = subWhereCondition + " OR " + propertyName + " = \"" + fieldValue.Replace("\"", "\"\"") + "\"";
                                
                            }
                        }

                        if (!string.IsNullOrEmpty(subWhereCondition))
                        {
                            // The first group starts the condition. Because customQuery is
                            // non-empty at this point, every later group is appended with AND,
                            // whichever branch below runs.
                            if (string.IsNullOrEmpty(whereCondition))
                                whereCondition = "(" + subWhereCondition + ")";
                            else
                            {
                                if (!string.IsNullOrEmpty(customQuery))
                                {
                                    if (customQuery.Contains("IsFolder:False;IsFinalized:Yes") || customQuery.Contains("IsFolder:False;IsFinalized:No") || customQuery.Contains("IsFolder:False"))
                                    {
                                        if (fieldName == "IsFolder" || fieldName == "IsFinalized")
                                            whereCondition = whereCondition + " AND (" + subWhereCondition + ")";
                                        else
                                            whereCondition = whereCondition + " AND (" + subWhereCondition + ")";
                                    }
                                    else
                                    {
                                        whereCondition = whereCondition + " AND (" + subWhereCondition + ")";
                                    }
                                }
                                else
                                {
                                    whereCondition = whereCondition + " OR (" + subWhereCondition + ")";
                                }
                                
                            }
                                
                        }
                        // The group is reset here so one field's values never carry into the next
                        // field's group.
                        subWhereCondition = string.Empty;
                    }
                        

                }
                if (!string.IsNullOrEmpty(whereCondition))
                    lstDoc = lstDoc.AsQueryable<DocumentEntity>().Where(whereCondition);
                if (!string.IsNullOrEmpty(searchKeyword))
                {
                    // Snapshot of the documents that passed the recycle-bin and field filters.
                    // Full-text hits are matched against this list, so a hit outside these filters
                    // is never added.
                    List<DocumentEntity> lstFilteredDoc = lstDoc.ToList();
                    // Case-insensitive substring match across many text fields, stopping at the
                    // first field that matches. A null in a field that gets checked raises an
                    // exception, which ends in the catch block's empty list.
                    lstDoc = lstDoc.Where(u => u.DocumentName.ToLower().Contains(searchKeyword.ToLower()) ||
                                                  u.ContractID.ToLower().Contains(searchKeyword.ToLower()) ||
                                                  u.ContractTitle.ToLower().Contains(searchKeyword.ToLower()) ||
                                                  u.Description.ToLower().Contains(searchKeyword.ToLower()) ||
                                                  u.DocumentAuthor.ToLower().Contains(searchKeyword.ToLower()) ||
                                                  u.DocumentLanguage.ToLower().Contains(searchKeyword.ToLower()) ||
                                                  u.DocumentLibraryName.ToLower().Contains(searchKeyword.ToLower()) ||
                                                  u.DocumentLocation.ToLower().Contains(searchKeyword.ToLower()) ||
                                                  u.DocumentType.ToLower().Contains(searchKeyword.ToLower()) ||
                                                  u.DocumentUrl.ToLower().Contains(searchKeyword.ToLower()) ||
                                                  u.Keywords.ToLower().Contains(searchKeyword.ToLower()) ||
                                                  u.TemplateName.ToLower().Contains(searchKeyword.ToLower()) ||
                                                  u.Counterparty.ToLower().Contains(searchKeyword.ToLower()));
                    //Below code is for the full text search from e-Search
                    oAuthManager.oAuthManager objAuth = new oAuthManager.oAuthManager("");
                    // Full-text search results are matched to documents by DocumentUrl only. Their
                    // other fields are not used.
                    var grpResult2 = objAuth.SearchDocument(accountID, searchKeyword, "");
                    List<DocumentEntity> enterpriseContracts = lstDoc.ToList();
                    if (grpResult2 != null)
                    {
                        //Checking the Search results with the documents that are already there in the FTS result.
                        //If any of new documents found from the results, it will add it to the documents list to return.

                        if (enterpriseContracts.Count() > 0)
                        {
                            // Example: the keyword matches A and B, and the search returns B, C, C
                            // and D, where D is not in the snapshot. B is excluded, the two Cs
                            // collapse into one, D finds no match, and the result is A, B, C.
                            var excludedIDs = new HashSet<string>(enterpriseContracts.Select(p => p.DocumentUrl));

                            var grpResult = grpResult2.Where(p => !excludedIDs.Contains(p.DocumentUrl)).GroupBy(p => p.DocumentUrl).Select(grp => grp.First());

                            List<DocumentEntity> searchDocuments = new List<DocumentEntity>(); ;
                            DocumentEntity dd = null;
                            foreach (DocumentEntity doc in grpResult)
                            {
                                dd = lstFilteredDoc.FirstOrDefault(x => x.DocumentUrl == doc.DocumentUrl);
                                if (dd != null)
                                {
                                    searchDocuments.Add(dd);
                                }
                            }                            
                            
                            if (enterpriseContracts.Count() > 0)
                            {
                                enterpriseContracts = enterpriseContracts.Concat(searchDocuments).ToList();
                            }
                            else
                            {
                                enterpriseContracts = searchDocuments;
                            }                          

                        }
                        else
                        {
                          // When the keyword matched nothing, the search hits are not grouped by
                          // URL. Each hit that maps to a snapshot document is added as returned.
                          List<DocumentEntity> searchDocuments = new List<DocumentEntity>(); ;
                            DocumentEntity dd = null;
                            foreach (DocumentEntity doc in grpResult2)
                            {
                                dd = lstFilteredDoc.FirstOrDefault(x => x.DocumentUrl == doc.DocumentUrl);
                                if (dd != null)
                                {
                                    searchDocuments.Add(dd);
                                }
                            }
                            if (enterpriseContracts.Count() > 0)
                            {
                                enterpriseContracts = enterpriseContracts.Concat(searchDocuments).ToList();
                            }
                            else
                            {
                                enterpriseContracts = searchDocuments;
                            }
                        }
                      
                    }

                   // The merged list is reordered newest first, because the appended search hits
                   // come after the keyword matches.
                   lstDoc = enterpriseContracts.OrderByDescending(a => a.Timestamp); 
                }

                if (!string.IsNullOrEmpty(sortBy))
                {
                    if (string.IsNullOrEmpty(orderBy))
                    {
                        // With no direction given, the sort defaults to ascending. The direction
                        // is uppercased and passed to OrderByHelper as "field DIR", and the result
                        // is materialized as an array.
                        orderBy = "ASC";
                    }
                    lstDoc = OrderByHelper.OrderBy<DocumentEntity>(lstDoc.ToList<DocumentEntity>(), sortBy + " " + orderBy.ToUpper()).ToArray();
                }

                if (!string.IsNullOrEmpty(customQuery))
                {
                    // The checks run from most to least specific, because "IsFolder:False" is also
                    // a substring of the two longer patterns. The first match wins. The bare
                    // "IsFolder:False" case also requires an empty ContractID.
                    if (customQuery.Contains("IsFolder:False;IsFinalized:Yes"))
                        lstDoc = lstDoc.Where(p => p.IsFolder == "False" && p.IsFinalized == "Yes");
                    else if (customQuery.Contains("IsFolder:False;IsFinalized:No"))
                        lstDoc = lstDoc.Where(p => p.IsFolder == "False" && p.IsFinalized == "No");
                    else if (customQuery.Contains("IsFolder:False"))
                        lstDoc = lstDoc.Where(p => p.IsFolder == "False" && p.ContractID=="");
                }
                if (!string.IsNullOrEmpty(UserId))
                {
                    // The permission filter runs last, on the sorted and filtered list, and only
                    // when a user is given.
                    lstDoc = EnumGetDocumentsByPermission(accountID, UserId, lstDoc);
                }

            }
            catch (Exception ex)
            {
                // On any failure the caller gets an empty list, not null. The error logger is
                // created on first use and then reused by this class.
                lstDoc = new List<DocumentEntity>();
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "DocumentManager : GetFilteredDocuments", accountID, LogPriority.HIGH.ToString(), ModuleType.Services.ToString(), LogType.StackTrace.ToString(),
                                                    searchKeyword, customQuery, sortBy, orderBy
                                              );
            }
            return lstDoc;
        }

        private static string GetFilterPropertyName(string fieldName)
        {
            // A null name is treated as empty, and the name is trimmed and matched
            // case-insensitively. The declared name is returned, so " isfolder" becomes "IsFolder"
            // in the built condition. An unknown name throws, and GetFilteredDocumentsUser catches
            // that and returns an empty result.
            var property = typeof(DocumentEntity).GetProperty((fieldName ?? string.Empty).Trim(), BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            if (property == null)
                throw new ArgumentException("Unknown filter field: " + fieldName);
            return property.Name;
        }
    }
}
