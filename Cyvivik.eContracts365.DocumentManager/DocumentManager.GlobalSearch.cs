/*
 * Searches an account's cached contract documents by keyword, full-text hits and column filters,
 * and records documents sent for signature in table storage. GlobalDocumentSearch first narrows
 * the cache by business area and recycle-bin state. It then filters by keywords, either through a
 * Dynamic LINQ string built over caller-named DocumentEntity properties, which IsDocumentField
 * checks first, or through a fixed set of ten text fields. When the full-text pseudo-field is
 * named, hits from oAuthManager.SearchDocument are mapped back to cached documents by URL, given
 * their highlighted summaries and merged in. Permission, column, date and folder filters follow in
 * that order, and both public methods log failures through the shared error-log field and return
 * null or false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Web;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.TableEntities;
using Microsoft.WindowsAzure.Storage.Table;
using System.Linq.Expressions;
using System.Linq.Dynamic.Core;
using System.Reflection;
using LinqKit;
using Cyvivik.eContracts365.ErrorLogManager;
using Microsoft.Azure;
using System.Xml.Serialization;
using System.Data;
using Cyvivik.eContracts365.CacheManager;
using System.Dynamic;
using Cyvivik.eContracts365.oAuthManager;

namespace Cyvivik.eContracts365.DocumentManager
{
    public partial class DocumentManager
    {
        /// <summary>
        /// Searches the account's cached documents and returns the non-folder, non-recycled ones
        /// that match, newest first. searchKeyword has the form "Field1~Field2:keywords".
        /// MatchExact is "Any Keyword", "Exact Keyword" or "All Keyword". customQuery has the form
        /// "Column:v1,v2;Column:Date:start,end". On any exception the error is logged and null is
        /// returned.
        /// </summary>
        public IEnumerable<DocumentEntity> GlobalDocumentSearch(string accountID, string businessAreaPath, string userID, string customQuery, string searchKeyword, string MatchExact)
        {
            // Declared outside the try so the catch can set the result to null and the single
            // return at the end serves both the success and failure paths.
            IEnumerable<DocumentEntity> DocumentList = null;
            IEnumerable<DocumentEntity> CachedDocList = null;

            try
            {
                DocCache docCache = new DocCache();

                // The cache is read once per call, and every later filter works on this sequence
                // in memory.
                CachedDocList = docCache.GetDocCache(accountID);

                // An empty path or the literal "All" keeps every business area; otherwise only
                // documents whose path equals the argument exactly, including case, remain.
                if (!string.IsNullOrEmpty(businessAreaPath) && businessAreaPath != "All")
                {
                    // Reassigning CachedDocList means the full-text lookups further down also see
                    // only this business area.
                    CachedDocList = CachedDocList.Where(d => d.BusinessAreaPath == businessAreaPath);
                }

                // ToList materialises the non-recycled documents once; dlist later keeps this list
                // so the full-text branch can filter it independently of the keyword filters
                // applied to DocumentList.
                DocumentList = CachedDocList.Where(d => d.InRecycleBin != "Yes").ToList().OrderByDescending(a => a.Timestamp);
                if (!string.IsNullOrEmpty(searchKeyword))
                {
                    // Only the first segment (the field list) and the last segment (the keyword
                    // text) are used, so "ContractTitle:lease" gives field list "ContractTitle"
                    // and keyword text "lease".
                    string[] searchKeyArr = searchKeyword.Split(new char[] { ':' });
                    string searchParameter = "";
                    // This tests the length of the raw string, not the segment count: a
                    // one-character keyword such as "x" leaves searchParameter empty and skips
                    // tokenising, so it is handled by the fixed-field search below.
                    if (searchKeyword.Length > 1)
                    {
                        searchParameter = searchKeyArr.First();
                        // Any and All split the keyword text on commas, trim, drop empties and
                        // de-duplicate, and split a single remaining term again on spaces: "lease,
                        // renewal" gives [lease, renewal], while "office lease" gives [office,
                        // lease].
                        switch (MatchExact)
                        {
                            case "Any Keyword":
                                searchKeyArr = searchKeyArr.Last().Split(new char[] { ',' });
                                searchKeyArr = searchKeyArr.Where(n => !string.IsNullOrEmpty(n)).Select(nt => nt.Trim()).Distinct().ToArray();
                                if (searchKeyArr.Length == 1)
                                {
                                    searchKeyArr = searchKeyArr.Last().Split(new char[] { ' ' });
                                }
                                break;
                            // Exact keeps the whole text after the colon as one phrase, because
                            // the last segment holds no colon, so "Master Services" stays a single
                            // term.
                            case "Exact Keyword":
                                searchKeyArr = searchKeyArr.Last().Split(new char[] { ':' });
                                break;
                            case "All Keyword":
                                searchKeyArr = searchKeyArr.Last().Split(new char[] { ',' });
                                searchKeyArr = searchKeyArr.Where(n => !string.IsNullOrEmpty(n)).Select(nt => nt.Trim()).Distinct().ToArray();
                                if (searchKeyArr.Length == 1)
                                {
                                    searchKeyArr = searchKeyArr.Last().Split(new char[] { ' ' });
                                }
                                break;
                        }
                        // Final normalisation for every mode: blank terms are dropped and the rest
                        // trimmed, lowercased and de-duplicated, so "Lease, lease" yields the one
                        // term "lease".
                        searchKeyArr = searchKeyArr.Where(n => !string.IsNullOrEmpty(n.Trim())).Select(nt => nt.Trim().ToLower()).Distinct().ToArray();
                    }
                    bool documentContent = false;
                    var dlist = DocumentList;

                    // Field names are separated by tildes, so "ContractTitle~Description" names
                    // two fields.
                    var Params = searchParameter.Split(new char[] { '~' }).ToList();

                    string condition = string.Empty;
                    List<object> conditionValues = new List<object>();
                    // Content search runs only when the pseudo-field "Document Content /
                    // Full-text" is listed; it is removed next so the remaining names can be
                    // checked as properties.
                    if (Params.Contains("Document Content / Full-text")) documentContent = true;
                    Params = Params.Where(s => s != "Document Content / Full-text").ToList();
                    // With at least one real field named, a Dynamic LINQ predicate is built over
                    // those properties. Keywords never enter the predicate text: each gets a
                    // placeholder @n whose n is the current count of conditionValues, so
                    // placeholder and value positions always line up.
                    if (!string.IsNullOrEmpty(searchParameter) && Params.Count > 0)
                    {
                        foreach (string param in Params)
                        {
                            // Field names are spliced into the predicate text, so each must name a
                            // public DocumentEntity property; an unknown one throws, which the
                            // catch turns into a logged error and a null result.
                            if (!IsDocumentField(param))
                            {
                                throw new ArgumentException("Unknown search field: " + param);
                            }
                            switch (MatchExact)
                            {
                                // Exact ORs one Contains test per field, each against the single
                                // phrase; an empty keyword list, as from "ContractTitle: ", makes
                                // First throw, which is caught below.
                                case ("Exact Keyword"):
                                    if (condition == "")
                                    {
                                        string exactFirstValue = searchKeyArr.First().ToLower();
                                        condition = param + ".ToLower().Contains(@" + conditionValues.Count + ")";
                                        conditionValues.Add(exactFirstValue.ToLower());
                                    }
                                    else
                                    {
                                        string exactNthValue = searchKeyArr.First().ToLower();
                                        condition = condition + " || " + param + ".ToLower().Contains(@" + conditionValues.Count + ")";
                                        conditionValues.Add(exactNthValue.ToLower());
                                    }
                                    break;
                                // Any ORs every keyword against every field, so two fields and two
                                // keywords give four alternatives using @0 to @3.
                                case ("Any Keyword"):
                                    foreach (string anyPhase in searchKeyArr)
                                    {
                                        if (condition == "")
                                        {
                                            condition = param + ".ToLower().Contains(@" + conditionValues.Count + ")";
                                        }
                                        else
                                        {
                                            condition = condition + " || " + param + ".ToLower().Contains(@" + conditionValues.Count + ")";
                                        }
                                        conditionValues.Add(anyPhase.ToLower());
                                    }
                                    break;
                                // All ANDs the keywords within one field and ORs the fields, so
                                // one field must contain every keyword. Two fields with [lease,
                                // renewal] give "(ContractTitle.ToLower().Contains(@0) &&
                                // ContractTitle.ToLower().Contains(@1)) ||
                                // (Description.ToLower().Contains(@2) &&
                                // Description.ToLower().Contains(@3))" with values [lease,
                                // renewal, lease, renewal].
                                case ("All Keyword"):
                                    string allPhase = string.Empty;
                                    foreach (string phase in searchKeyArr)
                                    {
                                        if (allPhase == "")
                                        {
                                            allPhase = param + ".ToLower().Contains(@" + conditionValues.Count + ")";
                                        }
                                        else
                                        {
                                            allPhase = allPhase + " && " + param + ".ToLower().Contains(@" + conditionValues.Count + ")";
                                        }
                                        conditionValues.Add(phase.ToLower());
                                    }
                                    if (condition != "")
                                    {
                                        condition = condition + " || ";
                                    }
                                    condition = condition + "(" + allPhase + ")";
                                    allPhase = string.Empty;
                                    break;
                            }
                        }

                        var query = DocumentList.AsQueryable();

                        // The predicate string is parsed when Where is called, so a malformed
                        // condition throws inside the try, while the filter itself runs only when
                        // the result is enumerated.
                        DocumentList = query.Where(condition, conditionValues.ToArray());
                    }
                    else
                    {
                        // Reached when no real field is named, for example ":lease" or a field
                        // list holding only the full-text pseudo-field; the ten fixed fields are
                        // searched instead.
                        searchKeyArr = searchKeyArr.Where(n => !string.IsNullOrEmpty(n.Trim())).Select(n => n.Trim().ToLower()).Distinct().ToArray();
                        if (MatchExact == "Any Keyword")
                        {
                            // Any: a document matches when some keyword occurs in some field.
                            // Field values lose their spaces before the test, so the keyword
                            // "officelease" matches the title "Office Lease".
                            DocumentList = DocumentList.Where(u =>
                                   searchKeyArr.Any(s =>
                                   u.ContractTitle.Replace(" ", "").ToLower().Contains(s) ||
                                   u.DocumentName.Replace(" ", "").ToLower().Contains(s) ||
                                   u.Counterparty.Replace(" ", "").ToLower().Contains(s) ||
                                   u.TemplateName.Replace(" ", "").ToLower().Contains(s) ||
                                   u.BusinessArea.Replace(" ", "").ToLower().Contains(s) ||
                                   u.BusinessAreaPath.Replace(" ", "").ToLower().Contains(s) ||
                                   u.ContractArea.Replace(" ", "").ToLower().Contains(s) ||
                                   u.Description.Replace(" ", "").ToLower().Contains(s) ||
                                   u.DocumentAuthor.Replace(" ", "").ToLower().Contains(s) ||
                                   u.DocumentType.Replace(" ", "").ToLower().Contains(s)));
                        }
                        else if (MatchExact == "Exact Keyword")
                        {
                            // Exact tests only the first term against field values with spaces
                            // kept, so "office lease" matches "Office Lease" but not
                            // "OfficeLease".
                            DocumentList = DocumentList.Where(u => u.ContractTitle.ToLower().Contains(searchKeyArr.First().ToLower()) ||
                                       u.DocumentName.ToLower().Contains(searchKeyArr.First().ToLower()) ||
                                       u.Counterparty.ToLower().Contains(searchKeyArr.First().ToLower()) ||
                                       u.TemplateName.ToLower().Contains(searchKeyArr.First().ToLower()) ||
                                       u.BusinessArea.ToLower().Contains(searchKeyArr.First().ToLower()) ||
                                       u.BusinessAreaPath.ToLower().Contains(searchKeyArr.First().ToLower()) ||
                                       u.ContractArea.ToLower().Contains(searchKeyArr.First().ToLower()) ||
                                       u.Description.ToLower().Contains(searchKeyArr.First().ToLower()) ||
                                       u.DocumentAuthor.ToLower().Contains(searchKeyArr.First().ToLower()) ||
                                       u.DocumentType.ToLower().Contains(searchKeyArr.First().ToLower()));
                        }
                        else if (MatchExact == "All Keyword")
                        {
                            // All: every keyword must occur in the document, but different
                            // keywords may be found in different fields.
                            DocumentList = DocumentList.Where(u =>
                                    searchKeyArr.All(s =>
                                    u.ContractTitle.Replace(" ", "").ToLower().Contains(s) ||
                                    u.DocumentName.Replace(" ", "").ToLower().Contains(s) ||
                                    u.Counterparty.Replace(" ", "").ToLower().Contains(s) ||
                                    u.TemplateName.Replace(" ", "").ToLower().Contains(s) ||
                                    u.BusinessArea.Replace(" ", "").ToLower().Contains(s) ||
                                    u.BusinessAreaPath.Replace(" ", "").ToLower().Contains(s) ||
                                    u.ContractArea.Replace(" ", "").ToLower().Contains(s) ||
                                    u.Description.Replace(" ", "").ToLower().Contains(s) ||
                                    u.DocumentAuthor.Replace(" ", "").ToLower().Contains(s) ||
                                    u.DocumentType.Replace(" ", "").ToLower().Contains(s)));
                        }
                    }

                    // Content matches start from dlist, the list before any keyword filter, so
                    // documents found by field search and by content search are unioned rather
                    // than intersected.
                    if (documentContent)
                    {
                        IEnumerable<DocumentEntity> documentContentList = dlist;

                        if (MatchExact == "Any Keyword")
                        {
                            documentContentList = documentContentList.Where(u =>
                                   searchKeyArr.Any(s =>
                                   u.ContractTitle.Replace(" ", "").ToLower().Contains(s) ||
                                   u.DocumentName.Replace(" ", "").ToLower().Contains(s) ||
                                   u.Counterparty.Replace(" ", "").ToLower().Contains(s) ||
                                   u.TemplateName.Replace(" ", "").ToLower().Contains(s) ||
                                   u.BusinessArea.Replace(" ", "").ToLower().Contains(s) ||
                                   u.BusinessAreaPath.Replace(" ", "").ToLower().Contains(s) ||
                                   u.ContractArea.Replace(" ", "").ToLower().Contains(s) ||
                                   u.Description.Replace(" ", "").ToLower().Contains(s) ||
                                   u.DocumentAuthor.Replace(" ", "").ToLower().Contains(s) ||
                                   u.DocumentType.Replace(" ", "").ToLower().Contains(s)));
                        }
                        else if (MatchExact == "Exact Keyword")
                        {
                            // Unlike the Exact branch above, every term is tested with Any, though
                            // Exact tokenising normally leaves one term.
                            documentContentList = documentContentList.Where(u => searchKeyArr.Any(s => u.ContractTitle.ToLower().Contains(s) ||
                                       u.DocumentName.ToLower().Contains(s) ||
                                       u.Counterparty.ToLower().Contains(s) ||
                                       u.TemplateName.ToLower().Contains(s) ||
                                       u.BusinessArea.ToLower().Contains(s) ||
                                       u.BusinessAreaPath.ToLower().Contains(s) ||
                                       u.ContractArea.ToLower().Contains(s) ||
                                       u.Description.ToLower().Contains(s) ||
                                       u.DocumentAuthor.ToLower().Contains(s) ||
                                       u.DocumentType.ToLower().Contains(s)));
                        }
                        else if (MatchExact == "All Keyword")
                        {
                            documentContentList = documentContentList.Where(u =>
                                    searchKeyArr.All(s =>
                                    u.ContractTitle.Replace(" ", "").ToLower().Contains(s) ||
                                    u.DocumentName.Replace(" ", "").ToLower().Contains(s) ||
                                    u.Counterparty.Replace(" ", "").ToLower().Contains(s) ||
                                    u.TemplateName.Replace(" ", "").ToLower().Contains(s) ||
                                    u.BusinessArea.Replace(" ", "").ToLower().Contains(s) ||
                                    u.BusinessAreaPath.Replace(" ", "").ToLower().Contains(s) ||
                                    u.ContractArea.Replace(" ", "").ToLower().Contains(s) ||
                                    u.Description.Replace(" ", "").ToLower().Contains(s) ||
                                    u.DocumentAuthor.Replace(" ", "").ToLower().Contains(s) ||
                                    u.DocumentType.Replace(" ", "").ToLower().Contains(s)));
                        }

                        var ou = new oAuthManager.oAuthManager("");
                        // Only the text after the last colon is sent to the full-text search,
                        // together with the same match mode.
                        searchKeyword = searchKeyword.Split(new char[] { ':' }).Last();

                        List<DocumentEntity> newDocList = null;
                        // A null result skips the merge, leaving only the fixed-field cache
                        // matches in documentContentList.
                        newDocList = ou.SearchDocument(accountID, searchKeyword, MatchExact);
                        List<DocumentEntity> newDocCacheLst = documentContentList.ToList();
                        if (newDocList != null)
                        {
                            if (newDocCacheLst.Count() > 0)
                            {
                                // DocumentUrl is the join key between full-text hits and cached
                                // entities; hits already among the cache matches are excluded so
                                // they are not added twice.
                                var excludedIDs = new HashSet<string>(newDocCacheLst.Select(p => p.DocumentUrl));

                                string[] DocumentUrlArr = newDocList.Where(p => !excludedIDs.Contains(p.DocumentUrl)).Select(p => p.DocumentUrl).Distinct().ToArray();

                                // Hits are resolved to cached entities, so a hit with no
                                // non-recycled document in the business-area-narrowed cache is
                                // dropped.
                                List<DocumentEntity> crList = CachedDocList.Where(x => x.InRecycleBin != "Yes" && DocumentUrlArr.Contains(x.DocumentUrl)).ToList();

                                if (newDocCacheLst.Count() > 0)
                                {
                                    newDocCacheLst = newDocCacheLst.Concat(crList).ToList();
                                }
                                else
                                {
                                    newDocCacheLst = crList;
                                }

                                List<DocumentEntity> newDocCacheLstUpdate = new List<DocumentEntity>();

                                // Each document with a full-text hit of the same URL takes that
                                // hit's HighlightedSummary, written onto the entity instance
                                // itself; documents without a hit keep their current value.
                                foreach (var doc in newDocCacheLst)
                                {
                                    var docSummary = (newDocList.Where(x => x.DocumentUrl == doc.DocumentUrl)).FirstOrDefault();
                                    if (docSummary != null)
                                    {
                                        doc.HighlightedSummary = docSummary.HighlightedSummary;
                                    }
                                    newDocCacheLstUpdate.Add(doc);
                                }

                                newDocCacheLst = newDocCacheLstUpdate;
                            }
                            else
                            {
                                // With no cache matches every distinct hit URL is resolved, giving
                                // the same merge as above without the exclusion step.
                                string[] DocumentUrlArr = newDocList.Select(p => p.DocumentUrl).Distinct().ToArray();
                                List<DocumentEntity> crList = CachedDocList.Where(x => x.InRecycleBin != "Yes" && DocumentUrlArr.Contains(x.DocumentUrl)).ToList();

                                if (newDocCacheLst.Count() > 0)
                                {
                                    newDocCacheLst = newDocCacheLst.Concat(crList).ToList();
                                }
                                else
                                {
                                    newDocCacheLst = crList;
                                }

                                List<DocumentEntity> newDocCacheLstUpdate = new List<DocumentEntity>();

                                foreach (var doc in newDocCacheLst)
                                {
                                    var docSummary = (newDocList.Where(x => x.DocumentUrl == doc.DocumentUrl)).FirstOrDefault();
                                    if (docSummary != null)
                                    {
                                        doc.HighlightedSummary = docSummary.HighlightedSummary;
                                    }
                                    newDocCacheLstUpdate.Add(doc);
                                }

                                newDocCacheLst = newDocCacheLstUpdate;

                            }
                        }

                        // Keyword matches come first and content matches after; the final sort by
                        // Timestamp restores newest-first order.
                        documentContentList = newDocCacheLst;
                        // Append Document content and Document search results
                        List<DocumentEntity> docContentSet = DocumentList.ToList();
                        docContentSet.AddRange(documentContentList);

                        // Distinct uses DocumentEntity's equality, so a document found both ways
                        // is kept once only when its two entries compare equal.
                        DocumentList = docContentSet.Distinct();
                    }
                }
                // Permission filtering runs after the full-text merge, so added content matches
                // are checked too; an empty userID skips it.
                if (!string.IsNullOrEmpty(userID))
                {
                    var permittedDocuments = GetDocumentsByPermission(accountID, userID, DocumentList);
                    DocumentList = permittedDocuments;
                }

                string condstr = "";
                string finalQuery = string.Empty;
                List<object> queryValues = new List<object>();
                if (!string.IsNullOrEmpty(customQuery))
                {
                    // Segments are separated by semicolons; each is "Column:v1,v2" for equality or
                    // "Column:Date:start,end" for an inclusive date range.
                    string[] querys = customQuery.Split(new char[] { ';' });
                    foreach (var query in querys)
                    {
                        string queryType = "";
                        string columnName = query.Split(new char[] { ':' }).First();
                        // Only a segment with exactly three colon-separated parts can be a date
                        // filter; any other shape is treated as equality.
                        if (query.Split(new char[] { ':' }).Length == 3)
                            queryType = query.Split(new char[] { ':' })[1];

                        if (queryType != "Date")
                        {
                            // As with search fields, the column name is spliced into predicate
                            // text, so an unknown one throws and ends in a logged null result.
                            if (!IsDocumentField(columnName))
                            {
                                throw new ArgumentException("Unknown filter field: " + columnName);
                            }
                            // Values come from after the last colon, split on commas; empty ones
                            // are skipped and each other one becomes a placeholder equality ORed
                            // within the segment.
                            string[] columnValue = query.Split(new char[] { ':' }).Last().Split(new char[] { ',' });
                            foreach (string str in columnValue)
                            {
                                if (!string.IsNullOrEmpty(str))
                                {
                                    if (string.IsNullOrEmpty(condstr))
                                        condstr = columnName + " = @" + queryValues.Count;
                                    else
                                        condstr = condstr + " OR " + columnName + " = @" + queryValues.Count;
                                    queryValues.Add(str);
                                }
                            }
                            // Segments are ANDed: "DocumentType:NDA,MSA;ContractArea:Sales" gives
                            // "(DocumentType = @0 OR DocumentType = @1) AND (ContractArea = @2)"
                            // with values [NDA, MSA, Sales]. A segment with no non-empty values
                            // adds nothing.
                            if (!string.IsNullOrEmpty(condstr))
                            {
                                if (string.IsNullOrEmpty(finalQuery))
                                    finalQuery = "(" + condstr + ")";
                                else
                                    finalQuery = finalQuery + " AND (" + condstr + ")";
                            }
                        }
                        else if (queryType == "Date")
                        {
                            string[] dates = query.Split(new char[] { ':' }).Last().Split(new char[] { ',' });
                            // Convert.ToDateTime parses with the current culture; a missing end
                            // date or unparsable text throws and is caught below.
                            DateTime startDate = Convert.ToDateTime(dates[0]);
                            DateTime endDate = Convert.ToDateTime(dates[1]);

                            // Both bounds are inclusive, and a date segment for any other column
                            // is ignored. Date filters apply at once and equality filters after
                            // the loop; both only narrow the list, so the order does not change
                            // the result.
                            if (columnName == "ValidFrom")
                            {
                                DocumentList = DocumentList.Where(x => x.ValidFrom >= startDate && x.ValidFrom <= endDate);
                            }
                            else if (columnName == "ValidTill")
                            {
                                DocumentList = DocumentList.Where(x => x.ValidTill >= startDate && x.ValidTill <= endDate);
                            }
                        }

                        // Reset so one segment's OR group does not carry into the next segment.
                        condstr = string.Empty;
                    }
                }

                if (!string.IsNullOrEmpty(finalQuery))
                {
                    var query = DocumentList.AsQueryable();
                    DocumentList = query.Where(finalQuery, queryValues.ToArray());
                }

                // IsFolder is compared as text, so only entries holding exactly "False" remain.
                // The returned sequence is deferred and is evaluated when the caller enumerates
                // it, outside this try.
                DocumentList = DocumentList.Where(p => p.IsFolder == "False").OrderByDescending(c => c.Timestamp);
            }
            catch (Exception Ex)
            {
                // objErrorLog is a class field created on the first failure and reused afterwards.
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(Ex, "DocumentManager : GlobalDocumentSearch", accountID, LogPriority.High.ToString(), ModuleType.DocumentManager.ToString(), LogType.Background.ToString(), new string[] { businessAreaPath, userID, customQuery, searchKeyword });
                // Callers must treat null as the failure signal, distinct from an empty result.
                DocumentList = null;
            }

            return DocumentList;
        }

        /// <summary>
        /// Trims the name and looks for a public instance property of DocumentEntity ignoring case,
        /// so "contracttitle" passes while null, empty or whitespace names fail.
        /// </summary>
        private static bool IsDocumentField(string name)
        {
            return !string.IsNullOrWhiteSpace(name)
                && typeof(DocumentEntity).GetProperty(name.Trim(), BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase) != null;
        }

       

        /// <summary>
        /// Inserts the record into the "DocumentInSignature" table and returns true; on failure it
        /// logs the record as XML and returns false.
        /// </summary>
        public bool AddDocumentSendForSignature(string tenantID, DocumentInSignature documentRecord)
        {
            try
            {
                // The storage handler is a class field created on first use and then reused.
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                TableResult result = objTableStorage.InsertItem("DocumentInSignature", documentRecord, true);
                return true;
            }
            catch (Exception Ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // Serialize text content
                StringWriter sw = new StringWriter();
                // The record is serialised to XML so the log holds its full contents; a null
                // documentRecord makes GetType throw here, and that exception leaves the method
                // instead of false being returned.
                XmlSerializer xmls = new XmlSerializer(documentRecord.GetType());
                xmls.Serialize(sw, documentRecord);

                string textContentRequest = sw.ToString();

                objErrorLog.LogError(Ex, "DocumentManager : AddDocumentSendForSignature", tenantID, LogPriority.Medium.ToString(), ModuleType.DocumentManager.ToString(), LogType.Background.ToString(), new string[] { textContentRequest });
                // False is returned only after the error has been logged.
                return false;
            }
        }
    }
}
