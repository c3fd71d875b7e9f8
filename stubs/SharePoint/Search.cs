// Stand-in for SharePoint Online's client object model (Microsoft.SharePointOnline.CSOM, not served here): keyword
// search over the store. A row is a list item of the site whose file name or any field value holds every word of the
// query text (a quoted query must hold the whole phrase); the search index's ranking and file-content search are not here.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.SharePoint.Client.Search.Query
{
    public class KeywordQuery : ClientObject
    {
        public KeywordQuery(ClientRuntimeContext context)
        {
            Context = context;
            RowLimit = 500;
        }

        public string QueryText { get; set; }
        public bool TrimDuplicates { get; set; }
        public int RowLimit { get; set; }
        public int StartRow { get; set; }
    }

    public class SearchExecutor : ClientObject
    {
        public SearchExecutor(ClientRuntimeContext context)
        {
            Context = context;
        }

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
                        string[] texts = item.FieldValues.Values.Select(FieldStringValues.AsText).Where(s => !string.IsNullOrEmpty(s)).ToArray();
                        if (words.Length == 0 || !words.All(w => texts.Any(t => t.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0))) continue;
                        string path = Convert.ToString(item["FileRef"]);
                        if (string.IsNullOrEmpty(path)) path = list.RootFolderData.ServerRelativeUrl + "/DispForm.aspx?ID=" + item.Id;
                        string hit = texts.First(t => t.IndexOf(words[0], StringComparison.OrdinalIgnoreCase) >= 0);
                        rows.Add(new Dictionary<string, object>
                        {
                            { "Title", item["Title"] ?? item["FileLeafRef"] },
                            { "Path", site.GetLeftPart(UriPartial.Authority) + path },
                            { "HitHighlightedSummary", hit },
                            { "FileExtension", System.IO.Path.GetExtension(Convert.ToString(item["FileLeafRef"])).TrimStart('.') },
                            { "ListId", list.Id.ToString() },
                            { "ListItemId", item.Id }
                        });
                    }
                }
            }
            int total = rows.Count;
            rows = rows.Skip(query.StartRow).Take(query.RowLimit).ToList();
            ResultTable table = new ResultTable { TableType = "RelevantResults", ResultRows = rows, RowCount = rows.Count, TotalRows = total };
            return new ClientResult<ResultTableCollection>(new ResultTableCollection(new List<ResultTable> { table }));
        }
    }

    public class ResultTable
    {
        public string TableType { get; internal set; }
        public IEnumerable<IDictionary<string, object>> ResultRows { get; internal set; }
        public int RowCount { get; internal set; }
        public int TotalRows { get; internal set; }
    }

    public class ResultTableCollection : IEnumerable<ResultTable>
    {
        private readonly List<ResultTable> tables;
        internal ResultTableCollection(List<ResultTable> tables) { this.tables = tables; }

        public ResultTable this[int index] { get { return tables[index]; } }
        public int Count { get { return tables.Count; } }
        public IEnumerator<ResultTable> GetEnumerator() { return tables.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }
}
