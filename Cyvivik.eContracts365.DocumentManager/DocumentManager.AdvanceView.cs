/*
 * Returns one account's cached documents, narrowed by filter rules given as XML and optionally
 * ordered by one of three columns. Each enabled filter node is read by child position and turned
 * into a LINQ expression on DocumentType or CreationMode. That expression is folded into one
 * LinqKit predicate with And or Or: default filters always use Or, advance filters use the
 * operator named in the node. The combined predicate runs over the in-memory cache through
 * AsQueryable, and sorting then materializes the result into a list. Any exception is logged
 * through the class's shared error log field, and the method returns whatever it had assigned up
 * to that point.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.UtilityManager;
using Cyvivik.eContracts365.TableEntities;
using Cyvivik.eContracts365.CacheManager;
using Microsoft.WindowsAzure.Storage.Table;
using System.Xml;
using Cyvivik.eContracts365.oAuthManager;
using Cyvivik.eContracts365.ContractManager;
using System.Xml.Serialization;

using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Drawing.Wordprocessing;
using DocumentFormat.OpenXml.Wordprocessing;

using LinqKit;

namespace Cyvivik.eContracts365.DocumentManager
{
    public partial class DocumentManager
    {

        /// <summary>
        /// filterXml carries the filter elements and sortBy/orderBy set the ordering, while
        /// businessAreaPath, stage and userID reach only the error log here. When filterXml is null
        /// or empty nothing is loaded and the method returns null, so callers must handle a null
        /// result.
        /// </summary>
        public IEnumerable<DocumentEntity> GetAdvanceViewDocuments(string accountID, string businessAreaPath, string stage, string userID, string userName, string filterXml, string sortBy, string orderBy, string viewname)
        {
            // Stays null unless the filter branch runs. After the cache load it holds the last
            // assigned list or query, which is what the method returns even after a failure.
            IEnumerable<DocumentEntity> filteredDocs = null;
            try
            {
                // Filtering and sorting both sit inside this check, so a null or empty filterXml
                // skips sorting as well, even when sortBy is set.
                if (!string.IsNullOrEmpty(filterXml))
                {
                    ContractCache objContractCache = new ContractCache();
                    DocCache objDocCache = new DocCache();
                    // All documents of the account come from the document cache. Nothing below
                    // reads storage again; the filters only narrow this in-memory set.
                    filteredDocs = objDocCache.GetDocCache(accountID);
                    // This LinqKit starter begins empty. The first And or Or added becomes the
                    // whole predicate, and later calls fold onto it left to right. If no filter
                    // adds a condition, the documents are not filtered.
                    var predicate = PredicateBuilder.New<DocumentEntity>();
                    XmlDocument xmlFilters = new XmlDocument();
                    // LoadXml throws on malformed XML, and the catch then returns filteredDocs,
                    // which at that point still holds the full unfiltered cached list.
                    xmlFilters.LoadXml(filterXml);

                    // The XPath selects filter elements at any depth in document order, and that
                    // order decides how the And and Or calls nest.
                    XmlNodeList filtersList = xmlFilters.SelectNodes("//filter");
                    // Each node adds at most one condition, since every branch below tests a
                    // single column and a single condition.
                    foreach (XmlNode xmlNd in filtersList)
                    {
                        // Children are read by position, not by name, so every filter node must
                        // keep the same child order. Position 0 is the on switch and 1 is
                        // "default" or the joining operator; 3 is the column, 4 the column type, 5
                        // the value and 6 the condition. Only an exact "Yes" enables a filter. A
                        // node with too few children makes Item return null, and the InnerText
                        // access then throws.
                        if (xmlNd.ChildNodes.Item(0).InnerText == "Yes")
                        {
                            // Default filters are always joined with Or, whereas advance filters
                            // take their joining operator from this same child.
                            if (xmlNd.ChildNodes.Item(1).InnerText == "default")
                            {
                                #region Default Filters
                                // The column name is compared as exact, case-sensitive text, so
                                // "documenttype" matches no branch and adds nothing.
                                string defCol = xmlNd.ChildNodes.Item(3).InnerText;
                                string defCondtion = xmlNd.ChildNodes.Item(6).InnerText;
                                string defCtype = xmlNd.ChildNodes.Item(4).InnerText;
                                string defColVal;
                                // columnValue is declared inside the loop, so each lambda captures
                                // its own copy. The predicate only runs after the loop ends, and a
                                // variable shared across iterations would make every filter test
                                // the last node's value.
                                string columnValue = xmlNd.ChildNodes.Item(5).InnerText;
                                // eq and ne apply only when the column type is Choice, while
                                // empty, any, like and notlike ignore the type. Any column other
                                // than DocumentType or CreationMode, and any unlisted condition,
                                // adds nothing to the predicate.
                                switch (defCondtion)
                                {
                                    case "eq":
                                        {
                                            if (defCtype == "Choice")
                                            {
                                                if (defCol == "DocumentType")
                                                {
                                                    // Splits the document field on semicolons and the
                                                    // filter value on commas, trims and lower-cases
                                                    // both, and matches when the two sets share an
                                                    // entry. For example, "NDA; Lease" against
                                                    // "lease,MSA" gives {nda, lease} and {lease, msa},
                                                    // which share "lease", so the document passes. A
                                                    // null field becomes empty text that splits to one
                                                    // empty entry, so an empty value matches documents
                                                    // whose field is null or empty.
                                                    predicate = predicate.Or(p => (from s in (p.DocumentType ?? "").Split(';') select s.Trim().ToLower()).Intersect(from r in columnValue.Split(',') select r.Trim().ToLower()).Count() > 0);
                                                }
                                                else if (defCol == "CreationMode")
                                                {
                                                    predicate = predicate.Or(p => (from s in (p.CreationMode ?? "").Split(';') select s.Trim().ToLower()).Intersect(from r in columnValue.Split(',') select r.Trim().ToLower()).Count() > 0);
                                                }
                                            }
                                            break;
                                        }
                                    case "ne":
                                        {
                                            if (defCtype == "Choice")
                                            {
                                                if (defCol == "DocumentType")
                                                {
                                                    // ne is the exact negation of eq: the document
                                                    // passes when none of its semicolon entries equals
                                                    // any comma value. "NDA; Lease" against "MSA" shares
                                                    // nothing, so it passes.
                                                    predicate = predicate.Or(p => !((from s in (p.DocumentType ?? "").Split(';') select s.Trim().ToLower()).Intersect(from r in columnValue.Split(',') select r.Trim().ToLower()).Count() > 0));
                                                }
                                                else if (defCol == "CreationMode")
                                                {
                                                    predicate = predicate.Or(p => !((from s in (p.CreationMode ?? "").Split(';') select s.Trim().ToLower()).Intersect(from r in columnValue.Split(',') select r.Trim().ToLower()).Count() > 0));
                                                }
                                            }
                                            break;
                                        }
                                    // empty treats null and the empty string alike.
                                    // Whitespace-only text does not count as empty, since
                                    // IsNullOrEmpty does not trim.
                                    case "empty":
                                        {
                                            if (defCol == "DocumentType")
                                            {
                                                predicate = predicate.Or(p => string.IsNullOrEmpty(p.DocumentType));
                                            }
                                            if (defCol == "CreationMode")
                                            {
                                                predicate = predicate.Or(p => string.IsNullOrEmpty(p.CreationMode));
                                            }
                                            break;
                                        }
                                    case "any":
                                        {
                                            if (defCol == "DocumentType")
                                            {
                                                // any is the reverse of empty: the document passes
                                                // when the field holds at least one character, even
                                                // if that character is a space.
                                                predicate = predicate.Or(p => !string.IsNullOrEmpty(p.DocumentType));
                                            }
                                            if (defCol == "CreationMode")
                                            {
                                                predicate = predicate.Or(p => !string.IsNullOrEmpty(p.CreationMode));
                                            }
                                            break;
                                        }
                                    case "like":
                                        {
                                            defColVal = columnValue;
                                            string[] columnValueArr = null;
                                            // The value is split on commas and lower-cased once
                                            // here, and each piece is trimmed again inside the
                                            // lambda. So "Lease, NDA" yields "lease" and " nda",
                                            // and both still match after trimming.
                                            columnValueArr = defColVal.Split(',').Select(s => s.ToLower()).ToArray();
                                            if (columnValueArr != null)
                                            {
                                                if (defCol == "DocumentType")
                                                {
                                                    // Substring match: the document passes when its
                                                    // trimmed, lower-cased field contains any piece. For
                                                    // example, "Commercial Lease" against "lease,nda"
                                                    // contains "lease" and passes. An empty piece, such
                                                    // as one left by a trailing comma, is contained in
                                                    // every string and lets every document through.
                                                    predicate = predicate.Or(p => columnValueArr.Any(val => (p.DocumentType ?? "").Trim().ToLower().Contains(val.Trim().ToLower())));
                                                }
                                                if (defCol == "CreationMode")
                                                {
                                                    predicate = predicate.Or(p => columnValueArr.Any(val => (p.CreationMode ?? "").Trim().ToLower().Contains(val.Trim().ToLower())));
                                                }
                                            }
                                            else
                                            {
                                                if (defCol == "DocumentType")
                                                {
                                                    predicate = predicate.Or(p => p.DocumentType.Trim().ToLower().Contains(defColVal.Trim().ToLower()));
                                                }
                                                if (defCol == "CreationMode")
                                                {
                                                    predicate = predicate.Or(p => p.CreationMode.Trim().ToLower().Contains(defColVal.Trim().ToLower()));
                                                }
                                            }
                                            break;
                                        }
                                    case "notlike":
                                        {
                                            defColVal = columnValue;
                                            string[] columnValueArr1 = null;
                                            columnValueArr1 = defColVal.Split(',').Select(s => s.ToLower()).ToArray();
                                            if (columnValueArr1 != null)
                                            {
                                                if (defCol == "DocumentType")
                                                {
                                                    // notlike negates the whole Any, so the document
                                                    // passes only when its field contains none of the
                                                    // pieces. "Commercial Lease" passes against
                                                    // "nda,msa" but fails against "lease". A null field
                                                    // becomes empty text, which contains no non-empty
                                                    // piece, so it passes.
                                                    predicate = predicate.Or(p => !columnValueArr1.Any(val => (p.DocumentType ?? "").Trim().ToLower().Contains(val.Trim().ToLower())));
                                                }
                                                if (defCol == "CreationMode")
                                                {
                                                    predicate = predicate.Or(p => !columnValueArr1.Any(val => (p.CreationMode ?? "").Trim().ToLower().Contains(val.Trim().ToLower())));
                                                }
                                            }
                                            else
                                            {
                                                if (defCol == "DocumentType")
                                                {
                                                    predicate = predicate.Or(p => !p.DocumentType.Trim().ToLower().Contains(defColVal.Trim().ToLower()));
                                                }
                                                if (defCol == "CreationMode")
                                                {
                                                    predicate = predicate.Or(p => !p.CreationMode.Trim().ToLower().Contains(defColVal.Trim().ToLower()));
                                                }
                                            }
                                            break;
                                        }
                                }
                                #endregion
                            }
                            else
                            {
                                #region Advance Filters
                                // Advance filters read the same child positions as default ones,
                                // but position 1 holds the joining operator. It is compared as
                                // exact lower-case "and" or "or", and any other text adds no
                                // condition.
                                string advOprtr = xmlNd.ChildNodes.Item(1).InnerText;
                                string advCol = xmlNd.ChildNodes.Item(3).InnerText;
                                string advCondtion = xmlNd.ChildNodes.Item(6).InnerText;
                                string advCtype = xmlNd.ChildNodes.Item(4).InnerText;

                                string columnValue = xmlNd.ChildNodes.Item(5).InnerText;
                                // eq, ne and any unrecognised condition go through the column-type
                                // switch, while the four type-independent conditions are handled
                                // in the else branch.
                                if (advCondtion != "empty" && advCondtion != "any" && advCondtion != "like" && advCondtion != "notlike")
                                {
                                    // Only Choice is handled, so eq or ne on a column of another
                                    // type adds nothing. Choice matching uses the same set
                                    // intersection as the default eq and ne.
                                    switch (advCtype)
                                    {
                                        case "Choice":
                                            // And and Or fold left onto the predicate built so
                                            // far, so node order sets the grouping. Filters A,
                                            // then "and" B, then "or" C give ((A and B) or C), not
                                            // A and (B or C).
                                            if (advOprtr == "and")
                                            {
                                                if (advCondtion == "eq")
                                                {
                                                    if (advCol == "DocumentType")
                                                    {
                                                        predicate = predicate.And(p => (from s in (p.DocumentType ?? "").Split(';') select s.Trim().ToLower()).Intersect(from r in columnValue.Split(',') select r.Trim().ToLower()).Count() > 0);
                                                    }
                                                    else if (advCol == "CreationMode")
                                                    {
                                                        predicate = predicate.And(p => (from s in (p.CreationMode ?? "").Split(';') select s.Trim().ToLower()).Intersect(from r in columnValue.Split(',') select r.Trim().ToLower()).Count() > 0);
                                                    }

                                                }
                                                else if (advCondtion == "ne")
                                                {
                                                    if (advCol == "DocumentType")
                                                    {
                                                        predicate = predicate.And(p => !((from s in (p.DocumentType ?? "").Split(';') select s.Trim().ToLower()).Intersect(from r in columnValue.Split(',') select r.Trim().ToLower()).Count() > 0));
                                                    }
                                                    else if (advCol == "CreationMode")
                                                    {
                                                        predicate = predicate.And(p => !((from s in (p.CreationMode ?? "").Split(';') select s.Trim().ToLower()).Intersect(from r in columnValue.Split(',') select r.Trim().ToLower()).Count() > 0));
                                                    }
                                                }
                                            }
                                            else if (advOprtr == "or")
                                            {
                                                // Same tests as the and branch, joined with Or, so a
                                                // document that passes this filter is kept whatever
                                                // the earlier filters decided.
                                                if (advCondtion == "eq")
                                                {
                                                    if (advCol == "DocumentType")
                                                    {
                                                        predicate = predicate.Or(p => (from s in (p.DocumentType ?? "").Split(';') select s.Trim().ToLower()).Intersect(from r in columnValue.Split(',') select r.Trim().ToLower()).Count() > 0);
                                                    }
                                                    else if (advCol == "CreationMode")
                                                    {
                                                        predicate = predicate.Or(p => (from s in (p.CreationMode ?? "").Split(';') select s.Trim().ToLower()).Intersect(from r in columnValue.Split(',') select r.Trim().ToLower()).Count() > 0);
                                                    }
                                                }
                                                else if (advCondtion == "ne")
                                                {
                                                    if (advCol == "DocumentType")
                                                    {
                                                        // An or ne keeps any document whose field shares no
                                                        // entry with the value, regardless of the conditions
                                                        // built before it.
                                                        predicate = predicate.Or(p => !((from s in (p.DocumentType ?? "").Split(';') select s.Trim().ToLower()).Intersect(from r in columnValue.Split(',') select r.Trim().ToLower()).Count() > 0));
                                                    }
                                                    else if (advCol == "CreationMode")
                                                    {
                                                        predicate = predicate.Or(p => !((from s in (p.CreationMode ?? "").Split(';') select s.Trim().ToLower()).Intersect(from r in columnValue.Split(',') select r.Trim().ToLower()).Count() > 0));
                                                    }
                                                }
                                            }
                                            break;
                                    }
                                }
                                else
                                {
                                    // empty and any behave like the default versions, except that
                                    // the joining operator comes from the node instead of always
                                    // being Or.
                                    if (advCondtion == "empty")
                                    {
                                        if (advCol == "DocumentType")
                                        {
                                            if (advOprtr == "and")
                                            {
                                                predicate = predicate.And(p => string.IsNullOrEmpty(p.DocumentType));
                                            }
                                            else if (advOprtr == "or")
                                            {
                                                predicate = predicate.Or(p => string.IsNullOrEmpty(p.DocumentType));
                                            }
                                        }
                                        else if (advCol == "CreationMode")
                                        {
                                            if (advOprtr == "and")
                                            {
                                                predicate = predicate.And(p => string.IsNullOrEmpty(p.CreationMode));
                                            }
                                            else if (advOprtr == "or")
                                            {
                                                predicate = predicate.Or(p => string.IsNullOrEmpty(p.CreationMode));
                                            }
                                        }
                                    }
                                    else if (advCondtion == "any")
                                    {
                                        if (advCol == "DocumentType")
                                        {
                                            if (advOprtr == "and")
                                            {
                                                predicate = predicate.And(p => !string.IsNullOrEmpty(p.DocumentType));
                                            }
                                            else if (advOprtr == "or")
                                            {
                                                predicate = predicate.Or(p => !string.IsNullOrEmpty(p.DocumentType));
                                            }
                                        }
                                        else if (advCol == "CreationMode")
                                        {
                                            if (advOprtr == "and")
                                            {
                                                predicate = predicate.And(p => !string.IsNullOrEmpty(p.CreationMode));
                                            }
                                            else if (advOprtr == "or")
                                            {
                                                predicate = predicate.Or(p => !string.IsNullOrEmpty(p.CreationMode));
                                            }
                                        }
                                    }
                                    else if (advCondtion == "like")
                                    {
                                        // Split on commas and lower-cased here, with each piece
                                        // trimmed inside the lambda, exactly as in the default
                                        // like.
                                        string[] columnValueArr = columnValue.Split(',').Select(s => s.ToLower()).ToArray();
                                        if (columnValueArr != null)
                                        {
                                            if (advOprtr == "and")
                                            {
                                                if (advCol == "DocumentType")
                                                {
                                                    // With and, a like filter keeps only documents whose
                                                    // field contains at least one piece. Listing several
                                                    // pieces widens this one filter, because the pieces
                                                    // are combined with Any.
                                                    predicate = predicate.And(p => columnValueArr.Any(val => (p.DocumentType ?? "").Trim().ToLower().Contains(val.Trim().ToLower())));
                                                }
                                                else if (advCol == "CreationMode")
                                                {
                                                    predicate = predicate.And(p => columnValueArr.Any(val => (p.CreationMode ?? "").Trim().ToLower().Contains(val.Trim().ToLower())));
                                                }
                                            }
                                            else if (advOprtr == "or")
                                            {
                                                if (advCol == "DocumentType")
                                                {
                                                    predicate = predicate.Or(p => columnValueArr.Any(val => (p.DocumentType ?? "").Trim().ToLower().Contains(val.Trim().ToLower())));
                                                }
                                                else if (advCol == "CreationMode")
                                                {
                                                    predicate = predicate.Or(p => columnValueArr.Any(val => (p.CreationMode ?? "").Trim().ToLower().Contains(val.Trim().ToLower())));
                                                }
                                            }
                                        }
                                        else
                                        {
                                            if (advOprtr == "and")
                                            {
                                                if (advCol == "DocumentType")
                                                {
                                                    predicate = predicate.And(p => p.DocumentType.Trim().ToLower().Contains(columnValue.Trim().ToLower()));
                                                }
                                                else if (advCol == "CreationMode")
                                                {
                                                    predicate = predicate.And(p => p.CreationMode.Trim().ToLower().Contains(columnValue.Trim().ToLower()));
                                                }
                                            }
                                            else if (advOprtr == "or")
                                            {
                                                if (advCol == "DocumentType")
                                                {
                                                    predicate = predicate.Or(p => p.DocumentType.Trim().ToLower().Contains(columnValue.Trim().ToLower()));
                                                }
                                                else if (advCol == "CreationMode")
                                                {
                                                    predicate = predicate.Or(p => p.CreationMode.Trim().ToLower().Contains(columnValue.Trim().ToLower()));
                                                }
                                            }
                                        }
                                    }
                                    else if (advCondtion == "notlike")
                                    {
                                        // Pieces are prepared as in like; only the negation in the
                                        // lambdas below differs.
                                        string[] columnValueArr = columnValue.Split(',').Select(s => s.ToLower()).ToArray();
                                        if (columnValueArr != null)
                                        {
                                            if (advOprtr == "and")
                                            {
                                                if (advCol == "DocumentType")
                                                {
                                                    // Passes when the field contains none of the pieces,
                                                    // so joined with and it removes every document that
                                                    // matches any piece.
                                                    predicate = predicate.And(p => !columnValueArr.Any(val => (p.DocumentType ?? "").Trim().ToLower().Contains(val.Trim().ToLower())));
                                                }
                                                else if (advCol == "CreationMode")
                                                {
                                                    predicate = predicate.And(p => !columnValueArr.Any(val => (p.CreationMode ?? "").Trim().ToLower().Contains(val.Trim().ToLower())));
                                                }
                                            }
                                            else if (advOprtr == "or")
                                            {
                                                if (advCol == "DocumentType")
                                                {
                                                    predicate = predicate.Or(p => !columnValueArr.Any(val => (p.DocumentType ?? "").Trim().ToLower().Contains(val.Trim().ToLower())));
                                                }
                                                else if (advCol == "CreationMode")
                                                {
                                                    predicate = predicate.Or(p => !columnValueArr.Any(val => (p.CreationMode ?? "").Trim().ToLower().Contains(val.Trim().ToLower())));
                                                }
                                            }
                                        }
                                        else
                                        {
                                            if (advOprtr == "and")
                                            {
                                                if (advCol == "DocumentType")
                                                {
                                                    predicate = predicate.And(p => !p.DocumentType.Trim().ToLower().Contains(columnValue.Trim().ToLower()));
                                                }
                                                else if (advCol == "CreationMode")
                                                {
                                                    predicate = predicate.And(p => !p.CreationMode.Trim().ToLower().Contains(columnValue.Trim().ToLower()));
                                                }
                                            }
                                            else if (advOprtr == "or")
                                            {
                                                if (advCol == "DocumentType")
                                                {
                                                    predicate = predicate.Or(p => !p.DocumentType.Trim().ToLower().Contains(columnValue.Trim().ToLower()));
                                                }
                                                else if (advCol == "CreationMode")
                                                {
                                                    predicate = predicate.Or(p => !p.CreationMode.Trim().ToLower().Contains(columnValue.Trim().ToLower()));
                                                }
                                            }
                                        }
                                    }

                                }
                                #endregion
                            }
                        }
                    }
                    // AsQueryable over the in-memory list gives an EnumerableQuery that accepts
                    // LinqKit's expression predicate. Where is deferred, so the filters run only
                    // when the result is enumerated. Without a recognised sort column that
                    // enumeration happens in the caller, outside this try block.
                    var query = filteredDocs.AsQueryable();
                    // IsStarted stays false when every node was disabled or named an unrecognised
                    // column, condition or operator.
                    if (predicate.IsStarted)
                        filteredDocs = query.Where(predicate);
                    if (!string.IsNullOrEmpty(sortBy))
                    {
                        if (string.IsNullOrEmpty(orderBy))
                        {
                            // A missing order defaults to ascending. Any text other than exact
                            // upper-case "ASC", including "asc", sorts descending.
                            orderBy = "ASC";
                        }
                        // Only three column names are recognised; any other sortBy keeps the cache
                        // order and returns the deferred query as it stands.
                        switch (sortBy)
                        {
                            case "Timestamp":
                                {
                                    // ToList runs the deferred filter first and the ordering
                                    // applies to that list. The ordering is itself deferred and
                                    // sorts when the caller enumerates the result.
                                    if (orderBy == "ASC")
                                        filteredDocs = filteredDocs.ToList().OrderBy(lt => lt.Timestamp);
                                    else
                                        filteredDocs = filteredDocs.ToList().OrderByDescending(lt => lt.Timestamp);
                                    break;
                                }
                            // Created orders by its own type's default comparer, in the same way
                            // as Timestamp above.
                            case "Created":
                                {
                                    if (orderBy == "ASC")
                                        filteredDocs = filteredDocs.ToList().OrderBy(lt => lt.Created);
                                    else
                                        filteredDocs = filteredDocs.ToList().OrderByDescending(lt => lt.Created);
                                    break;
                                }
                            case "DocumentName":
                                {
                                    // DocumentName uses the default string comparer, so the order
                                    // follows the current culture's comparison rules.
                                    if (orderBy == "ASC")
                                        filteredDocs = filteredDocs.ToList().OrderBy(lt => lt.DocumentName);
                                    else
                                        filteredDocs = filteredDocs.ToList().OrderByDescending(lt => lt.DocumentName);
                                    break;
                                }

                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // objErrorLog is a field of the partial class. It is created on the first failure
                // here and reused for later logging.
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // Logs under this method's name with critical priority, passing the business area,
                // stage, user ID, filter XML and sort settings as context for the failure.
                objErrorLog.LogError(ex, "DocumentManager : GetAdvanceViewDocuments", accountID, LogPriority.AspDotNetCriticalError.ToString(), ModuleType.DocumentManager.ToString(), LogType.Exception.ToString(), new string[] { businessAreaPath, stage, userID, "", filterXml, sortBy, orderBy });
            }
            // After an exception this returns whatever filteredDocs last held: null if the error
            // came before the cache load, otherwise the cached list or the partly built query.
            return filteredDocs;
        }
    }
}
