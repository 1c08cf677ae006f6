// Stand-in for Microsoft Excel's interop assembly (Microsoft.Office.Interop.Excel). Excel is a host
// program these machines lack, so this holds only the types and members that PrilaLia's ExcelUtils
// calls, and hands the workbook files to NPOI. ApplicationClass starts a placeholder process for
// EXCEL.EXE, and its Hwnd leads the user32 stand-in to it, so ExcelUtils.TryToKillXlApp ends that
// placeholder.
using NPOI.HSSF.UserModel;
using NPOI.SS;
using NPOI.SS.UserModel;
using NPOI.SS.Util;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace Microsoft.Office.Interop.Excel
{
    public enum XlDirection { xlDown = -4121, xlToRight = -4161 }
    public enum XlFileFormat { xlExcel7 = 39 }
    public enum XlPlatform { xlWindows = 2 }
    public enum XlReferenceStyle { xlA1 = 1 }
    public enum XlWBATemplate { xlWBATWorksheet = -4167 }

    public interface Application
    {
        Workbooks Workbooks { get; }
        int Hwnd { get; }
    }

    public class ApplicationClass : Application
    {
        public ApplicationClass()
        {
            Workbooks = new Workbooks();
            Hwnd = Process.Start(new ProcessStartInfo("sleep", "infinity") { UseShellExecute = false }).Id;
        }

        public Application Application { get { return this; } }
        public Workbooks Workbooks { get; }
        public int Hwnd { get; }
        public bool Visible { get; set; }
        public bool DisplayAlerts { get; set; }
        public object ActiveSheet { get { return Workbooks.Active.ActiveSheet; } }
        public Range Cells { get { return Workbooks.Active.ActiveSheet.Cells; } }

        /// <summary>
        /// Closes the workbooks. The placeholder process stays until it is killed, as Excel does
        /// while it is still referenced.
        /// </summary>
        public void Quit() { Workbooks.Close(); }
    }

    public class Workbooks
    {
        private readonly List<Workbook> open = new List<Workbook>();

        internal Workbook Active { get { return open[open.Count - 1]; } }

        /// <summary>
        /// A new workbook with one empty sheet, in the .xls format.
        /// </summary>
        public Workbook Add(object Template)
        {
            var book = new HSSFWorkbook();
            book.CreateSheet("Foglio1");
            return Keep(book);
        }

        /// <summary>
        /// Reads .xlsx and .xls files; the other options are Excel's and change nothing here.
        /// </summary>
        public Workbook Open(string Filename, params object[] options)
        {
            using (var stream = File.OpenRead(Filename))
            {
                return Keep(WorkbookFactory.Create(stream));
            }
        }

        public void Close() { open.Clear(); }

        private Workbook Keep(IWorkbook book)
        {
            var workbook = new Workbook(book);
            open.Add(workbook);
            return workbook;
        }
    }

    public class Workbook
    {
        private readonly IWorkbook book;

        internal Workbook(IWorkbook book) { this.book = book; Worksheets = new Sheets(book); }

        public Sheets Worksheets { get; }
        internal Worksheet ActiveSheet { get { return new Worksheet(book, book.ActiveSheetIndex); } }
    }

    public class Sheets
    {
        private readonly IWorkbook book;

        internal Sheets(IWorkbook book) { this.book = book; }

        /// <summary>
        /// Numbered from 1, as in Excel.
        /// </summary>
        public Worksheet this[object Index] { get { return new Worksheet(book, Convert.ToInt32(Index) - 1); } }
    }

    public class Worksheet
    {
        internal readonly IWorkbook Book;
        internal readonly ISheet Sheet;

        internal Worksheet(IWorkbook book, int index) { Book = book; Sheet = book.GetSheetAt(index); }

        public string Name
        {
            get { return Sheet.SheetName; }
            set { Book.SetSheetName(Book.GetSheetIndex(Sheet), value); }
        }

        internal SpreadsheetVersion Version
        {
            get { return Book is HSSFWorkbook ? SpreadsheetVersion.EXCEL97 : SpreadsheetVersion.EXCEL2007; }
        }

        public void Activate() { Book.SetActiveSheet(Book.GetSheetIndex(Sheet)); }

        public Range Cells
        {
            get { return new Range(this, 0, 0, Version.LastRowIndex, Version.LastColumnIndex); }
        }

        /// <summary>
        /// The block that spans both cells, each given as a Range or as an address such as "A1" or
        /// "A1:E20"; a missing second cell gives the first alone.
        /// </summary>
        public Range get_Range(object Cell1, object Cell2)
        {
            Range first = Cell1 as Range ?? Parse((string)Cell1);
            Range second = Cell2 as Range ?? (Cell2 is string ? Parse((string)Cell2) : first);
            return new Range(this, Math.Min(first.Top, second.Top), Math.Min(first.Left, second.Left),
                Math.Max(first.Bottom, second.Bottom), Math.Max(first.Right, second.Right));
        }

        /// <summary>
        /// Writes the whole workbook in its own format: a workbook made by Workbooks.Add is .xls.
        /// </summary>
        public void SaveAs(string Filename, object FileFormat, params object[] options)
        {
            using (var stream = File.Create(Filename))
            {
                Book.Write(stream);
            }
        }

        private Range Parse(string address)
        {
            CellRangeAddress block = CellRangeAddress.ValueOf(address);
            return new Range(this, block.FirstRow, block.FirstColumn, block.LastRow, block.LastColumn);
        }
    }

    /// <summary>
    /// A block of cells, its bounds numbered from 0 and inclusive.
    /// </summary>
    public class Range
    {
        private readonly Worksheet sheet;
        internal readonly int Top, Left, Bottom, Right;

        internal Range(Worksheet sheet, int top, int left, int bottom, int right)
        {
            this.sheet = sheet;
            Top = top; Left = left; Bottom = bottom; Right = right;
        }

        /// <summary>
        /// The cell at a row and column numbered from 1 within the block; setting it sets its value.
        /// </summary>
        public dynamic this[object RowIndex, object ColumnIndex]
        {
            get { return Cell(RowIndex, ColumnIndex); }
            set { Cell(RowIndex, ColumnIndex).Value2 = value; }
        }

        public Range Columns { get { return this; } }

        public RangeEnd End { get { return new RangeEnd(this); } }

        /// <summary>
        /// Read: numbers and dates as double, text as string, empty cells as null; one cell alone, or
        /// the block as an array numbered from 1. Written: one value for every cell, or an array as
        /// large as the block.
        /// </summary>
        public object Value2
        {
            get
            {
                if (Top == Bottom && Left == Right)
                    return Read(Top, Left);
                var values = (object[,])Array.CreateInstance(typeof(object), new[] { Bottom - Top + 1, Right - Left + 1 }, new[] { 1, 1 });
                for (int r = Top; r <= Bottom; r++)
                    for (int c = Left; c <= Right; c++)
                        values[r - Top + 1, c - Left + 1] = Read(r, c);
                return values;
            }
            set
            {
                var values = value as Array;
                for (int r = Top; r <= Bottom; r++)
                    for (int c = Left; c <= Right; c++)
                        Write(CellAt(r, c), values == null ? value : values.GetValue(values.GetLowerBound(0) + r - Top, values.GetLowerBound(1) + c - Left));
            }
        }

        public object NumberFormat
        {
            set
            {
                ICellStyle style = sheet.Book.CreateCellStyle();
                style.DataFormat = sheet.Book.CreateDataFormat().GetFormat((string)value);
                for (int r = Top; r <= Bottom; r++)
                    for (int c = Left; c <= Right; c++)
                        CellAt(r, c).CellStyle = style;
            }
        }

        public void AutoFit()
        {
            for (int c = Left; c <= Right; c++)
                sheet.Sheet.AutoSizeColumn(c);
        }

        public string get_Address(object RowAbsolute, object ColumnAbsolute, XlReferenceStyle ReferenceStyle, object External, object RelativeTo)
        {
            bool rowAbsolute = !false.Equals(RowAbsolute), columnAbsolute = !false.Equals(ColumnAbsolute);
            string address = new CellReference(Top, Left, rowAbsolute, columnAbsolute).FormatAsString();
            if (Top != Bottom || Left != Right)
                address += ":" + new CellReference(Bottom, Right, rowAbsolute, columnAbsolute).FormatAsString();
            return address;
        }

        /// <summary>
        /// The cell that Ctrl+arrow reaches from the block's first cell: the end of the filled run it
        /// stands in, else the next filled cell, else the sheet's edge.
        /// </summary>
        internal Range Move(XlDirection direction)
        {
            int down = direction == XlDirection.xlDown ? 1 : 0, right = 1 - down;
            int r = Top, c = Left;
            bool inRun = Read(r, c) != null && Read(r + down, c + right) != null;
            while (r + down <= sheet.Version.LastRowIndex && c + right <= sheet.Version.LastColumnIndex)
            {
                bool nextFilled = Read(r + down, c + right) != null;
                if (inRun && !nextFilled)
                    break;
                r += down;
                c += right;
                if (!inRun && nextFilled)
                    break;
            }
            return new Range(sheet, r, c, r, c);
        }

        private Range Cell(object rowIndex, object columnIndex)
        {
            int r = Top + Convert.ToInt32(rowIndex) - 1, c = Left + Convert.ToInt32(columnIndex) - 1;
            return new Range(sheet, r, c, r, c);
        }

        private ICell CellAt(int r, int c)
        {
            IRow row = sheet.Sheet.GetRow(r) ?? sheet.Sheet.CreateRow(r);
            return row.GetCell(c, MissingCellPolicy.CREATE_NULL_AS_BLANK);
        }

        private object Read(int r, int c)
        {
            ICell cell = sheet.Sheet.GetRow(r)?.GetCell(c);
            if (cell == null)
                return null;
            switch (cell.CellType == CellType.Formula ? cell.CachedFormulaResultType : cell.CellType)
            {
                case CellType.Numeric: return cell.NumericCellValue;
                case CellType.String: return cell.StringCellValue;
                case CellType.Boolean: return cell.BooleanCellValue;
                default: return null;
            }
        }

        private static void Write(ICell cell, object value)
        {
            if (value == null || value is DBNull)
                cell.SetCellType(CellType.Blank);
            else if (value is bool)
                cell.SetCellValue((bool)value);
            else if (value is double || value is int)
                cell.SetCellValue(Convert.ToDouble(value));
            else
                cell.SetCellValue(value.ToString());
        }
    }

    /// <summary>
    /// Range.End[direction], which Excel offers as an indexed property.
    /// </summary>
    public class RangeEnd
    {
        private readonly Range from;

        internal RangeEnd(Range from) { this.from = from; }

        public Range this[XlDirection Direction] { get { return from.Move(Direction); } }
    }
}
