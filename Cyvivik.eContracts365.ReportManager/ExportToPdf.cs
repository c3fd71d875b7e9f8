/*
 * Writes each table of a DataSet into a landscape A4 PDF file, one iTextSharp table per DataTable,
 * with a row of column names followed by every data row's values as text. The file stream is
 * created first and bound to the document through PdfWriter. The document must then be opened
 * before any table is added and closed afterwards to finish the PDF. The stream is disposed in the
 * finally block on every path, and any failure is written to the error-log field and rethrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Data;
using Cyvivik.eContracts365.ErrorLogManager;
using iTextSharp.text.pdf;
using iTextSharp.text;

namespace Cyvivik.eContracts365.ReportManager
{
    public class ExportToPdf
    {
        /// <summary>
        /// Created with the instance; each catch block recreates it if it is null, so logging never
        /// runs on a null field.
        /// </summary>
        eContracts365ErrorLog objErrorLog = new eContracts365ErrorLog();

        public void ExportFileToPdf(DataSet ds, string pdfFileName)
        {
            // Rotating the A4 page size gives landscape pages, which leaves more width for wide
            // tables.
            Document document = new Document(PageSize.A4.Rotate());  
            FileStream fs = null;
            try
            {
                fs = new FileStream(pdfFileName, FileMode.Create);
                // The writer must be attached before Open so that everything added to the document
                // is written into fs.
                PdfWriter.GetInstance(document, fs);
                document.Open();

                // Both fonts are the same 10-point Courier, so header and data cells look alike.
                iTextSharp.text.Font headerFont = FontFactory.GetFont("Courier", 10);
                iTextSharp.text.Font normalFont = FontFactory.GetFont("Courier", 10);

                foreach (System.Data.DataTable dt in ds.Tables)
                {
                    //Craete instance of the pdf table and set the number of column in that table
                    PdfPTable PdfTable = new PdfPTable(dt.Columns.Count);
                    List<float> lstBInit = new List<float>();
                    #region SetWidth
                    // Every column gets the same relative width of 4, so the columns share the
                    // page evenly. With 5 columns and WidthPercentage 100, each takes 20% of the
                    // width.
                    for (int i = 0; i < dt.Columns.Count; i++)
                    {
                        lstBInit.Add(4f); //Default value if no width is set 
                    }
                    float[] fBWints = lstBInit.ToArray();
                    // The array length must equal the column count the PdfPTable was created with,
                    // which this loop guarantees.
                    PdfTable.SetWidths(fBWints);
                    #endregion

                    PdfTable.WidthPercentage = 100;
                    string cellText = string.Empty;
                    PdfPCell cell = new PdfPCell(new Phrase(dt.TableName));
                    cell.Border = 1;
                    cell.Colspan = dt.Columns.Count;
                    #region insert Header into PDF
                    // PdfPTable fills cells left to right and starts a new row after Columns.Count
                    // cells, so these names form the first row.
                    foreach (DataColumn c in dt.Columns)
                    {
                        PdfTable.AddCell(new Phrase(c.ColumnName, headerFont));
                    }
                    #endregion
                    #region insert rows into Pdf 
                    foreach (DataRow dr in dt.Rows)
                    {
                        if (dt.Rows.Count > 0)
                        {
                            for (int h = 0; h < dt.Columns.Count; h++)
                            {
                                // Each value is turned into text with ToString, so a DBNull field
                                // becomes an empty cell.
                                PdfTable.AddCell(new Phrase(dr[h].ToString(), normalFont));
                            }
                        }
                    }
                    #endregion
                    // Each DataTable is added as a separate table, placed after the previous one
                    // in the document.
                    document.Add(PdfTable);
                }
                // Close writes the remaining pages and ends the PDF. If an exception is thrown
                // earlier, this line is skipped and the file on disk stays incomplete.
                document.Close();
            }
            catch (DocumentException dex)
            {
                // Failures are logged as critical with the target file name and rethrown, so the caller
                // does not hand out a missing or unfinished file.
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                objErrorLog.LogError(dex, "ContractManager : ExportFileToPdf", "", LogPriority.Critical.ToString(), ModuleType.UTILITYMANAGER.ToString(), LogType.ERROR.ToString(), pdfFileName);
                // A bare throw keeps the original stack trace for the caller.
                throw;
            }
            catch (IOException ioex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                objErrorLog.LogError(ioex, "ContractManager : ExportFileToPdf", "", LogPriority.Critical.ToString(), ModuleType.UTILITYMANAGER.ToString(), LogType.ERROR.ToString(), pdfFileName);
                throw;
            }
            catch (Exception ex)
            {
                // This general handler has to come after the two specific ones, because both of
                // those exception types derive from Exception.
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                objErrorLog.LogError(ex, "ContractManager : ExportFileToPdf", "", LogPriority.Critical.ToString(), ModuleType.UTILITYMANAGER.ToString(), LogType.ERROR.ToString(), pdfFileName);
                throw;
            }
            finally
            {
                // fs is still null when the FileStream constructor itself threw, so there is
                // nothing to release.
                if (fs != null)
                {
                    fs.Dispose();
                }
            }        
        }
    }
}
