using System;
using System.Data;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

namespace Cyvivik.eContracts365.ReportManager
{
    /// <summary>
    /// Writes a DataSet into an Excel (.xlsx) file with the Open XML SDK: one worksheet per
    /// DataTable, in DataSet order, named after the table, with the column names in the first row
    /// and every value below them as text.
    /// </summary>
    public static class ExportToExcel
    {
        /// <summary>
        /// Writes the report tables to excelFilename; an existing file with the same name is replaced.
        /// </summary>
        public static void CreateExcelDocument(DataSet ds, string excelFilename)
        {
            using (SpreadsheetDocument document = SpreadsheetDocument.Create(excelFilename, DocumentFormat.OpenXml.SpreadsheetDocumentType.Workbook))
            {
                WorkbookPart workbookPart = document.AddWorkbookPart();
                workbookPart.Workbook = new Workbook();
                Sheets sheets = workbookPart.Workbook.AppendChild(new Sheets());

                uint sheetId = 1;
                foreach (DataTable dt in ds.Tables)
                {
                    WorksheetPart worksheetPart = workbookPart.AddNewPart<WorksheetPart>();
                    SheetData sheetData = new SheetData();
                    worksheetPart.Worksheet = new Worksheet(sheetData);

                    // Excel refuses sheet names longer than 31 characters.
                    string sheetName = dt.TableName.Length > 31 ? dt.TableName.Substring(0, 31) : dt.TableName;
                    sheets.Append(new Sheet { Id = workbookPart.GetIdOfPart(worksheetPart), SheetId = sheetId, Name = sheetName });

                    uint rowIndex = 1;
                    Row headerRow = new Row { RowIndex = rowIndex };
                    for (int c = 0; c < dt.Columns.Count; c++)
                    {
                        headerRow.Append(TextCell(c, rowIndex, dt.Columns[c].ColumnName));
                    }
                    sheetData.Append(headerRow);

                    foreach (DataRow dr in dt.Rows)
                    {
                        rowIndex++;
                        Row row = new Row { RowIndex = rowIndex };
                        for (int c = 0; c < dt.Columns.Count; c++)
                        {
                            // DBNull values are written as empty text.
                            row.Append(TextCell(c, rowIndex, Convert.ToString(dr[c])));
                        }
                        sheetData.Append(row);
                    }
                    sheetId++;
                }
                workbookPart.Workbook.Save();
            }
        }

        /// <summary>
        /// Writes the tables of ds (for a sample file, only their column names) to excelFilename.
        /// </summary>
        public static void CreateExcelFile(DataSet ds, string excelFilename)
        {
            CreateExcelDocument(ds, excelFilename);
        }

        private static Cell TextCell(int columnIndex, uint rowIndex, string text)
        {
            return new Cell
            {
                CellReference = ColumnName(columnIndex) + rowIndex,
                DataType = CellValues.InlineString,
                InlineString = new InlineString(new Text(text ?? ""))
            };
        }

        /// <summary>
        /// Column letters from a zero-based index: 0 is "A", 25 is "Z", 26 is "AA".
        /// </summary>
        private static string ColumnName(int columnIndex)
        {
            string name = "";
            for (int n = columnIndex + 1; n > 0; n = (n - 1) / 26)
            {
                name = (char)('A' + (n - 1) % 26) + name;
            }
            return name;
        }
    }
}
