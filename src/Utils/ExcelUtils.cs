/*
 * Writes DataTables into new Excel workbooks and reads the first worksheet of an existing workbook
 * back, all through Excel COM automation. Each public operation starts its own Excel instance and,
 * in a finally block, passes it to TryToKillXlApp, which finds the Excel process from its window
 * handle and kills it. ReadExcel produces a 1-based object array that ArrayToDT turns into a
 * DataTable named from its first row; GetExcelDT chains the two. The export methods report success
 * as "OK" and failure as the exception message or "notOk".
 */
using Logging;
using Microsoft.Office.Interop.Excel;
using System;
using System.Data;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using DataTable = System.Data.DataTable;

namespace PrilaLia.Utils
{
    internal class ExcelUtils
    {
        /// <summary>
        /// Win32 call used only to map Excel's main window handle to its process id.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern int GetWindowThreadProcessId(int hWnd, out int lpdwProcessId);

        /// <summary>
        /// Writes cells one at a time, setting text format before each value. The file name is
        /// appended to path with no separator, so path must end with one. Any existing file there
        /// is deleted before saving. Returns "OK" or the exception message.
        /// </summary>
        public static string Export(string path, DataTable dt, string fileName)
        {
            string myReturn = "OK";
            ApplicationClass xlApp = null;
            try
            {
                xlApp = new ApplicationClass();

                xlApp.Application.Workbooks.Add(true);

                Worksheet xlWorksheet = (Worksheet)xlApp.ActiveSheet;
                xlWorksheet.Activate();
                xlWorksheet.Name = "input-output";

                int rowCount = 1;
                int colCount = 1;

                foreach (DataRow dataRow in dt.Rows)
                {
                    colCount = 1;
                    foreach (DataColumn column in dt.Columns)
                    {
                        xlApp.Cells[rowCount, colCount].NumberFormat = "@";
                        xlApp.Cells[rowCount, colCount] = dataRow[column];
                        colCount++;
                    }
                    rowCount++;
                    // rowCount starts at 1 and is checked after incrementing, so at most 499 rows
                    // are written; a 600-row table stops after row 499.
                    if (rowCount == 500) break;
                }

                DirectoryInfo di = new DirectoryInfo(path);
                di.Create();

                FileInfo fi = new FileInfo(path + fileName);

                if (fi.Exists)
                {
                    fi.Delete();
                }
                xlWorksheet.SaveAs(path + fileName, Type.Missing, Type.Missing, Type.Missing,
                              Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                              Type.Missing, Type.Missing);
                xlApp.Workbooks.Close();
                xlApp.Quit();
            }
            catch (Exception e)
            {
                myReturn = e.Message;
            }

            finally
            {
                TryToKillXlApp(xlApp);
            }
            return myReturn;
        }

        /// <summary>
        /// Fills one object array and assigns it to a single range in one COM call instead of one
        /// call per cell. Returns "OK", or logs the exception and returns "notOk".
        /// </summary>
        public static string ExportDtToExcel(string path, DataTable dt, string fileName)
        {
            var myReturn = "OK";
            var xlFilePath = Path.Combine(path, fileName);
            ApplicationClass xlApp = null;

            try
            {
                xlApp = new ApplicationClass();

                xlApp.Visible = false;
                xlApp.DisplayAlerts = false; // Without this you will get two confirm overwrite prompts

                xlApp.Application.Workbooks.Add(XlWBATemplate.xlWBATWorksheet);
                Worksheet xlWorksheet = (Worksheet)xlApp.ActiveSheet;
                xlWorksheet.Activate();
                xlWorksheet.Name = "input-output";
                object[,] rawData = new object[dt.Rows.Count, dt.Columns.Count];

                for (int r = 0; r < dt.Rows.Count; r++)
                {
                    DataRow dataRow = dt.Rows[r];
                    for (int c = 0; c < dt.Columns.Count; c++)
                    {
                        rawData[r, c] = dataRow[c];
                    }
                }
                Range c1 = (Range)xlWorksheet.Cells[1, 1];
                // The range spans rows 1 to Rows.Count and columns 1 to Columns.Count; for 3 rows
                // and 4 columns it is A1:D3, matching rawData's 3x4 shape. Only data rows are
                // written, no header.
                Range c2 = (Range)xlWorksheet.Cells[1 + dt.Rows.Count - 1, dt.Columns.Count];
                Range range = xlWorksheet.get_Range(c1, c2);
                range.NumberFormat = "@";
                range.Value2 = rawData;
                range.Columns.AutoFit();
                DirectoryInfo di = new DirectoryInfo(path);
                if (!di.Exists)
                {
                    di.Create();
                }

                FileInfo fi = new FileInfo(xlFilePath);
                if (fi.Exists)
                {
                    fi.Delete();
                }

                // Saved in the xlExcel7 format whatever extension fileName carries.
                xlWorksheet.SaveAs(xlFilePath, XlFileFormat.xlExcel7);

                xlApp.Workbooks.Close();
                xlApp.Quit();
            }
            catch (Exception ex)
            {
                Logger.LogInfo(ex);
                myReturn = "notOk";
            }
            finally
            {
                TryToKillXlApp(xlApp);
            }
            return myReturn;
        }

        /// <summary>
        /// Opens the workbook, takes its first worksheet and reads the block from A1 to a computed
        /// corner as a 1-based object array. Returns null if any step fails, after logging the
        /// message.
        /// </summary>
        public static object[,] ReadExcel(string path, string filename)
        {
            object[,] arrData = null;
            var filePath = Path.Combine(path, filename);

            Microsoft.Office.Interop.Excel.Application xlApp = null;
            Microsoft.Office.Interop.Excel.Workbook xlWorkbook = null;
            Microsoft.Office.Interop.Excel.Worksheet xlWorksheet = null;
            Microsoft.Office.Interop.Excel.Range range = null;

            try
            {
                xlApp = new ApplicationClass();

                xlWorkbook = xlApp.Workbooks.Open(filePath, Missing.Value, Missing.Value, Missing.Value, Missing.Value,
                       Missing.Value, Missing.Value, XlPlatform.xlWindows, Missing.Value,
                       Missing.Value, Missing.Value, Missing.Value, Missing.Value,
                       Missing.Value, Missing.Value);

                xlWorksheet = (Microsoft.Office.Interop.Excel.Worksheet)xlWorkbook.Worksheets[1];

                range = xlWorksheet.get_Range("A1", Missing.Value);
                // The corner is found by jumping right from A1 to the last filled cell of row 1,
                // then down from there: row 1 filled A1 to F1 and column F filled to row 40 gives
                // A1:F40. A gap in row 1 or in that last column ends the block early.
                range = range.End[XlDirection.xlToRight];
                range = range.End[XlDirection.xlDown];

                var addr = range.get_Address(false, false, XlReferenceStyle.xlA1, Missing.Value, Missing.Value);
                range = xlWorksheet.get_Range("A1", addr);

                arrData = (object[,])range.Value2;
            }
            catch (Exception ex)
            {
                Logger.LogInfo(ex.Message);
            }
            finally
            {
                TryToKillXlApp(xlApp);
            }
            return arrData;
        }

        public static DataTable GetExcelDT(string path, string fileName)
        {
            var data = ReadExcel(path, fileName);
            return ArrayToDT(data);
        }

        /// <summary>
        /// The method parses the 2D arrys and assigns values in datatable.
        /// </summary>
        /// <param name="input">2D Array.</param>
        /// <returns>Returns a datatable containing the info from Excel file.</returns>
        public static DataTable ArrayToDT(object[,] input)
        {
            DataTable dt = new DataTable();

            // Column names come from row 1 of the 1-based input array, indices 1 to GetLength(1).
            // Duplicate header text makes Columns.Add throw.
            for (int i = 1; i <= input.GetLength(1); i++)
            {
                dt.Columns.Add(input[1, i].ToString());
            }

            // i starts at 0 and reads input row i+1, so the header row is also copied as the first
            // data row; later rows follow in order.
            for (int i = 0; i < input.GetLength(0); i++)
            {
                DataRow row = dt.NewRow();

                for (int j = 0; j < input.GetLength(1); j++)
                {
                    // The fifth column (index 4) of every row after the first holds an Excel date
                    // serial, converted with FromOADate and stored as a short date string. An
                    // empty cell unboxes null and text fails the double cast; both are logged and
                    // leave that cell empty.
                    if (i > 0 && j == 4)
                    {
                        try
                        {
                            row[j] = DateTime.FromOADate((double)input[(i + 1), j + 1]).ToShortDateString();
                        }
                        catch (NullReferenceException)
                        {
                            Logger.LogInfo("Null Reference Exception at reading input file cell: "+i+","+j);
                        }
                        catch (InvalidCastException e)
                        {
                            Logger.LogInfo(e.Message+"cell: " + i + "," + j);
                        }
                        catch (Exception e)
                        {
                            Logger.LogInfo(e);
                        }
                    }
                    else
                    {
                        try
                        {
                                // Values are copied as they come; a failure is logged with the
                                // zero-based cell position and leaves the cell empty.
                                row[j] = input[(i + 1), j + 1];

                        }catch(Exception e)
                        {
                            Logger.LogInfo(e.Message+"cell: " + i + "," + j);
                        }
                    }
                }
                dt.Rows.Add(row);
            }
            return dt;
        }


        /// <summary>
        /// Kills the Excel process behind the instance so it ends even when an exception skipped
        /// Quit; a null instance, as when construction failed, is ignored.
        /// </summary>
        private static void TryToKillXlApp(Microsoft.Office.Interop.Excel.Application xlApp)
        {
            if (xlApp != null)
            {
                int procId = 0;
                GetWindowThreadProcessId(xlApp.Hwnd, out procId);
                System.Diagnostics.Process process = System.Diagnostics.Process.GetProcessById(procId);
                process.Kill();
                xlApp = null;

            }
        }
    }
}
