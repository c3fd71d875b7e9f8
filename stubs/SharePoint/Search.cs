// Stand-in for SharePoint Online's client object model (Microsoft.SharePointOnline.CSOM, not served here): keyword
// search over the store. A row is a list item of the site whose file name or other field values hold every word of the
// query text as a whole word (a quoted query: the whole phrase); the search index's ranking, stemming and file-content
// search are not here.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Microsoft.SharePoint.Client.Search.Query
{
    public class KeywordQuery : ClientObject
    {
        public KeywordQuery(ClientRuntimeContext context)
        {
            Context = context;
        }

        public string QueryText { get; set; }

        /// <summary>Kept; every matching item is a row of its own here in any case.</summary>
        public bool TrimDuplicates { get; set; }
    }

    public class SearchExecutor : ClientObject
    {
        public SearchExecutor(ClientRuntimeContext context)
        {
            Context = context;
        }

        private static readonly string[] Skipped = { "ID", "FileRef", "FileDirRef", "FSObjType", "ContentTypeId", "Created", "Modified", "_UIVersionString", "File_x0020_Size" };

        /// <summary>Whether the text holds the word as a whole word, or the phrase (with a space) anywhere.</summary>
        private static bool Holds(string text, string word)
        {
            if (word.Contains(" ")) return text.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0;
            return Regex.Split(text, @"\W+").Any(t => string.Equals(t, word, StringComparison.OrdinalIgnoreCase));
        }

        private static string Text(object value)
        {
            FieldLookupValue lookup = value as FieldLookupValue;
            if (lookup != null) return lookup.LookupValue;
            FieldUrlValue url = value as FieldUrlValue;
            if (url != null) return url.Description;
            return Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>One table (the relevant results) with a row for each matching item: Title, Path, HitHighlightedSummary.</summary>
        public ClientResult<ResultTableCollection> ExecuteQuery(KeywordQuery query)
        {
            string text = (query.QueryText ?? string.Empty).Trim();
            string[] words = text.StartsWith("\"") && text.EndsWith("\"") && text.Length > 1
                ? new[] { text.Trim('"') }
                : text.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
            Web web = SharePointStandIn.GetWeb(Context.Url);
            Uri site = new Uri(web.Url);
            List<IDictionary<string, object>> rows = new List<IDictionary<string, object>>();
            lock (SharePointStandIn.Sync)
            {
                foreach (List list in web.ListStore.ToList())
                {
                    foreach (ListItem item in list.ItemStore.ToList())
                    {
                        string[] texts = item.AllValues().Where(p => !Skipped.Contains(p.Key, StringComparer.OrdinalIgnoreCase))
                            .Select(p => Text(p.Value)).Where(s => !string.IsNullOrEmpty(s)).ToArray();
                        if (words.Length == 0 || !words.All(w => texts.Any(t => Holds(t, w)))) continue;
                        string path = Convert.ToString(item["FileRef"]);
                        if (string.IsNullOrEmpty(path)) path = list.RootFolderData.ServerRelativeUrl + "/DispForm.aspx?ID=" + item.Id;
                        string hit = texts.First(t => Holds(t, words[0]));
                        rows.Add(new Dictionary<string, object>
                        {
                            { "Title", item["Title"] ?? item["FileLeafRef"] },
                            { "Path", site.GetLeftPart(UriPartial.Authority) + path },
                            { "HitHighlightedSummary", hit }
                        });
                    }
                }
            }
            ResultTable table = new ResultTable { ResultRows = rows };
            return new ClientResult<ResultTableCollection>(new ResultTableCollection(new List<ResultTable> { table }));
        }
    }

    public class ResultTable
    {
        public IEnumerable<IDictionary<string, object>> ResultRows { get; internal set; }
    }

    public class ResultTableCollection : IEnumerable<ResultTable>
    {
        private readonly List<ResultTable> tables;
        internal ResultTableCollection(List<ResultTable> tables) { this.tables = tables; }

        public ResultTable this[int index] { get { return tables[index]; } }
        public IEnumerator<ResultTable> GetEnumerator() { return tables.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }
}
