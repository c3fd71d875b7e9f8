/*
 * Turns HTML table markup into a DataSet with regular expressions and passes it to the Excel or
 * PDF exporter. Each table becomes a DataTable whose columns come from its th texts or, when it
 * has none, are named from the td count of its first row. Each remaining tr becomes a DataRow
 * filled with the inner text of its td cells, with surrounding markup cut away. Both HTML-based
 * generate methods use ConvertHTMLTablesToDataSetNew, which also decodes entities and treats
 * span-wrapped headers, "redirectToBA" cells and "data-cycletime" cells specially;
 * ConvertHTMLTablesToDataSet parses the same way without those cases.
 */
using System;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using System.Net;

namespace Cyvivik.eContracts365.ReportManager
{
    /// <summary>
    /// Holds no state; each call builds its own DataSet and exporter.
    /// </summary>
    public class GenerateFile
    {

        public void GenerateExcelFilefromHTML(string strTable, string fileName)
        {
            DataSet ds = ConvertHTMLTablesToDataSetNew(strTable);
            ExportToExcel.CreateExcelDocument(ds, fileName);
        }

        /// <summary>
        /// Exceptions from the PDF export are logged there and then reach the caller of this
        /// method.
        /// </summary>
        public void GeneratePdfFilefromHTML(string strTable, string fileName)
        {
            ExportToPdf pdf = new ExportToPdf();
            DataSet ds = ConvertHTMLTablesToDataSetNew(strTable);
            pdf.ExportFileToPdf(ds, fileName);
        }


        /// <summary>
        /// Produces a DataSet from HTML without entity decoding or any special handling of header
        /// or cell content.
        /// </summary>
        public DataSet ConvertHTMLTablesToDataSet(string HTML)
        {

            // remove <thead> from html text to parse it.
            // due to performance perpose , this is change instead of do it in the foreach loop
            HTML = HTML.Replace("<thead>", "");
            HTML = HTML.Replace("</thead>", "");


            // Declarations    
            DataSet ds = new DataSet();
            DataTable dt = null;
            DataRow dr = null;
            // The lazy (.*?) makes each match stop at the first matching closing tag, and
            // Singleline lets the content span lines. For example, "<td class='x'>5</td>" gives
            // group 1 = "5".
            const string TABLE_PATTERN = "<table[^>]*>(.*?)</table>";
            const string TH_PATTERN = "<th[^>]*>(.*?)</th>";
            const string TR_PATTERN = "<tr[^>]*>(.*?)</tr>";
            const string TD_PATTERN = "<td[^>]*>(.*?)</td>";
            bool bHeaderText = false;
            int Column = 0;
            int Row = 0;

            // Get All Tables 
            MatchCollection tables = Regex.Matches(HTML, TABLE_PATTERN, RegexOptions.Singleline | RegexOptions.Multiline | RegexOptions.IgnoreCase);


            // Perform for each table
            foreach (Match table in tables)
            {
                // Reset row counter
                Row = 0;
                // Header detection is reset for each table, so one table's th cells do not affect
                // the next.
                bHeaderText = false;

                // New table.
                dt = new DataTable();
                // Add header columns
                if (table.Value.Contains("<th"))
                {
                    // When any th is present, the first tr of the table is treated as the header
                    // row and skipped by the row loop below.
                    bHeaderText = true;
                    // Get all found header columns
                    MatchCollection headerColumn = Regex.Matches(table.Value, TH_PATTERN, RegexOptions.Singleline | RegexOptions.Multiline | RegexOptions.IgnoreCase);
                    foreach (Match headerCol in headerColumn)
                    {
                        // Add found header column
                        dt.Columns.Add(headerCol.Groups[1].ToString());
                    }
                }
                else
                {
                    // Add extra header column if none is found
                    for (int headercount = 1; headercount <= Regex.Matches(Regex.Matches(Regex.Matches(table.Value, TABLE_PATTERN, RegexOptions.Singleline | RegexOptions.Multiline | RegexOptions.IgnoreCase)[0].ToString(), TR_PATTERN, RegexOptions.Singleline | RegexOptions.Multiline | RegexOptions.IgnoreCase)[0].ToString(), TD_PATTERN, RegexOptions.Singleline | RegexOptions.Multiline | RegexOptions.IgnoreCase).Count; headercount++)
                        dt.Columns.Add("Column " + headercount);
                }


                // Get table row(s)
                MatchCollection rows = Regex.Matches(table.Value, TR_PATTERN, RegexOptions.Singleline | RegexOptions.Multiline | RegexOptions.IgnoreCase);

                // Without th cells, the column count is the number of td cells in the table's
                // first tr. A first row with 3 cells creates "Column 1" to "Column 3".
                foreach (Match row in rows)
                {
                    // Assign values to columns
                    if (!(Row == 0 & bHeaderText))
                    {
                        dr = dt.NewRow();
                        // The column index restarts for each row, because values are placed by
                        // position and not by header name.
                        Column = 0;

                        // Get td columns in each tr row(s)
                        MatchCollection columns = Regex.Matches(row.Value, TD_PATTERN, RegexOptions.Singleline | RegexOptions.Multiline | RegexOptions.IgnoreCase);

                        // The cut keeps the text after the first '>' up to the next '<'. "<a
                        // href='x'>Name</a>" becomes "Name". Without any '>', IndexOf returns -1,
                        // so the cut starts at 0 and only stops at a '<'.
                        foreach (Match column in columns)
                        {
                            // Assign found td column as row value
                            dr[Column] = Convert.ToString(column.Groups[1]);

                            // Cut down that not needed
                            dr[Column] = dr[Column].ToString().Substring(dr[Column].ToString().IndexOf('>') + 1).Split('<').First();
                            // A row with more td cells than the table has columns makes dr[Column]
                            // throw; a row with fewer leaves the remaining fields at their
                            // default.
                            Column++;
                        }

                        if (dr != null)
                        {
                            // Add new row
                            dt.Rows.Add(dr);
                        }
                    }



                    // Increment row
                    Row++;
                }

                // Add table
                ds.Tables.Add(dt);
            }

            // Holds one DataTable per matched table, in document order; HTML with no table yields
            // an empty DataSet.
            return ds;
        }

        /// <summary>
        /// Parses like ConvertHTMLTablesToDataSet, but decodes HTML entities in cells and strips
        /// span wrappers from header texts.
        /// </summary>
        public DataSet ConvertHTMLTablesToDataSetNew(string HTML)
        {

            // remove <thead> from html text to parse it.
            // due to performance perpose , this is change instead of do it in the foreach loop
            HTML = HTML.Replace("<thead>", "");
            HTML = HTML.Replace("</thead>", "");


            // Declarations    
            DataSet ds = new DataSet();
            DataTable dt = null;
            DataRow dr = null;
            const string TABLE_PATTERN = "<table[^>]*>(.*?)</table>";
            const string TH_PATTERN = "<th[^>]*>(.*?)</th>";
            const string TR_PATTERN = "<tr[^>]*>(.*?)</tr>";
            const string TD_PATTERN = "<td[^>]*>(.*?)</td>";
            bool bHeaderText = false;
            int Column = 0;
            int Row = 0;

            // Get All Tables 
            MatchCollection tables = Regex.Matches(HTML, TABLE_PATTERN, RegexOptions.Singleline | RegexOptions.Multiline | RegexOptions.IgnoreCase);


            // Perform for each table
            foreach (Match table in tables)
            {
                // Reset row counter
                Row = 0;
                // Header detection is reset for each table, so one table's th cells do not affect
                // the next.
                bHeaderText = false;

                // Get all found header columns
                MatchCollection headerColumn = Regex.Matches(table.Value, TH_PATTERN, RegexOptions.Singleline | RegexOptions.Multiline | RegexOptions.IgnoreCase);

                // New table.
                dt = new DataTable();
                // Add header columns
                if (table.Value.Contains("<th"))
                {
                    bHeaderText = true;
                    // Columns.Add throws if two headers in one table end up with the same name.
                    foreach (Match headerCol in headerColumn)
                    {
                        // Add found header column
                        string strText = headerCol.Groups[1].ToString();
                        if (strText.Contains("</span>"))
                        {
                            // Only the text just before the first "</span>" is kept. "<span
                            // class='s'>Name</span><i></i>" is split to "<span class='s'>Name",
                            // and the last part after '>' is "Name".
                            strText = (strText.Split(new string[] { "</span>" }, StringSplitOptions.None))[0].Split('>').Last();
                            dt.Columns.Add(strText);
                        }
                        else
                            dt.Columns.Add(strText);

                    }
                }
                else
                {
                    // Add extra header column if none is found
                    for (int headercount = 1; headercount <= Regex.Matches(Regex.Matches(Regex.Matches(table.Value, TABLE_PATTERN, RegexOptions.Singleline | RegexOptions.Multiline | RegexOptions.IgnoreCase)[0].ToString(), TR_PATTERN, RegexOptions.Singleline | RegexOptions.Multiline | RegexOptions.IgnoreCase)[0].ToString(), TD_PATTERN, RegexOptions.Singleline | RegexOptions.Multiline | RegexOptions.IgnoreCase).Count; headercount++)
                        dt.Columns.Add("Column " + headercount);
                }


                // Get table row(s)
                MatchCollection rows = Regex.Matches(table.Value, TR_PATTERN, RegexOptions.Singleline | RegexOptions.Multiline | RegexOptions.IgnoreCase);

                foreach (Match row in rows)
                {
                    // Assign values to columns
                    if (!(Row == 0 & bHeaderText))
                    {
                        dr = dt.NewRow();
                        Column = 0;

                        // Get td columns in each tr row(s)
                        MatchCollection columns = Regex.Matches(row.Value, TD_PATTERN, RegexOptions.Singleline | RegexOptions.Multiline | RegexOptions.IgnoreCase);

                        foreach (Match column in columns)
                        {
                            // The test looks at the whole td match, attributes included. Matching
                            // cells keep their decoded content unchanged, markup and all.
                            if (!column.Value.Contains("data-cycletime"))
                            {
                                // Decoding comes before cutting, so an encoded "&lt;" becomes '<'
                                // and ends the text: "a &lt; b" yields "a ".
                                string tdcontent = System.Net.WebUtility.HtmlDecode(Convert.ToString(column.Groups[1]));
                                // Cut down that not needed
                                if (tdcontent.IndexOf("redirectToBA") != -1)
                                {
                                    // Each pass drops everything up to the first '>' and stops at
                                    // the next '<'. "<a onclick=\"redirectToBA(1)\">Acme</a>"
                                    // gives "Acme" after the first pass, and the second pass
                                    // leaves it unchanged.
                                    tdcontent = tdcontent.Substring(tdcontent.IndexOf('>') + 1).Split('<').First();
                                    tdcontent = tdcontent.Substring(tdcontent.IndexOf('>') + 1).Split('<').First();
                                    if (tdcontent.IndexOf('>') > -1)
                                    {
                                        // Any '>' still left means a tag fragment remains, so only
                                        // the text after the last '>' is kept.
                                        tdcontent = tdcontent.Split('>').Last();
                                    }
                                }
                                else
                                {
                                    // The same single cut as in ConvertHTMLTablesToDataSet.
                                    tdcontent = tdcontent.Substring(tdcontent.IndexOf('>') + 1).Split('<').First();
                                }
                                dr[Column] = tdcontent;
                            }
                            else
                            {
                                string tdcontent = System.Net.WebUtility.HtmlDecode(Convert.ToString(column.Groups[1]));
                                dr[Column] = tdcontent;
                            }
                            // Increment column
                            Column++;
                        }

                        if (dr != null)
                        {
                            // Add new row
                            dt.Rows.Add(dr);
                        }
                    }



                    // Increment row
                    Row++;
                }

                // Add table
                ds.Tables.Add(dt);
            }

            // Holds one DataTable per matched table, in document order; HTML with no table yields
            // an empty DataSet.
            return ds;
        }

        /// <summary>
        /// Skips HTML parsing: the given DataSet goes straight to the Excel exporter.
        /// </summary>
        public void GenerateExcelFileWithColumn(DataSet ds, string fileName)
        {
            ExportToExcel.CreateExcelFile(ds, fileName);
        }
    }
}
