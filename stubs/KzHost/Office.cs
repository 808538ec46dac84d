// Stand-in of the payroll host program's Office automation (the real host is not to be had): the
// workbook members the plug-in calls, handed on to NPOI. Workbooks are written as .xls; showing a
// workbook (Visible = true) writes it into $KZ_SHOWN_DIR (else the temp folder) and prints the path.
using System;
using System.Collections.Generic;
using System.IO;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.SS.Util;

namespace TelnoVik.KZ.OfficeInterop
{
    public enum OfficeType
    {
        Excel
    }

    public enum OverwriteMode
    {
        DontOverwrite,
        Overwrite
    }

    public class OfficeService
    {
        public OfficeType PreferredOffice { get; set; }

        /// <summary>A new workbook with one sheet, or a copy of the template.</summary>
        public IWorkbook CreateWorkbook(string template = null)
        {
            if (template != null)
                return OpenWorkbook(template);
            var book = new HSSFWorkbook();
            book.CreateSheet("Лист1");
            return new Workbook(book);
        }

        /// <summary>Reads an .xls or .xlsx file.</summary>
        public IWorkbook OpenWorkbook(string path)
        {
            using (var stream = File.OpenRead(path))
                return new Workbook(WorkbookFactory.Create(stream));
        }
    }

    public interface IWorkbook : IDisposable
    {
        int WorksheetsCount { get; }
        void DeleteWorksheet(int index);
        IWorksheet ActiveWorksheet { get; }
        IWorksheet GetWorksheet(int index);
        bool Visible { set; }
        void SaveAs(string path, OverwriteMode mode);
        void Close();
        void Detach();
    }

    public interface IWorksheet
    {
        void Activate();
        ICell Cell(int row, int column);
        ICell Cell(int row, string column);
        IRow Row(int row);
        IColumn Column(int column);
        IRange UsedRange();
    }

    public interface ICell
    {
        /// <summary>A number reads as double, an empty cell as "".</summary>
        object Value { get; set; }
    }

    public interface IFont
    {
        bool Bold { get; set; }
        /// <summary>ARGB</summary>
        int Color { get; set; }
    }

    public interface IRow
    {
        IFont Font { get; }
        void AutoFilter();
    }

    public interface IColumn
    {
        void AutoFitWidth();
        double ColumnWidth { set; }
        string NumberFormat { set; }
    }

    public interface IRange
    {
        int RowsCount { get; }
    }

    class Workbook : IWorkbook
    {
        static int _shown;
        readonly Dictionary<ISheet, Worksheet> _sheets = new Dictionary<ISheet, Worksheet>();

        public Workbook(NPOI.SS.UserModel.IWorkbook book)
        {
            Book = book;
        }

        public NPOI.SS.UserModel.IWorkbook Book { get; private set; }

        public int WorksheetsCount { get { return Book.NumberOfSheets; } }

        public void DeleteWorksheet(int index)
        {
            Book.RemoveSheetAt(index - 1);
        }

        Worksheet Wrap(ISheet sheet)
        {
            Worksheet ws;
            if (!_sheets.TryGetValue(sheet, out ws))
                _sheets.Add(sheet, ws = new Worksheet(this, sheet));
            return ws;
        }

        public IWorksheet ActiveWorksheet { get { return Wrap(Book.GetSheetAt(Book.ActiveSheetIndex)); } }

        public IWorksheet GetWorksheet(int index)
        {
            return Wrap(Book.GetSheetAt(index - 1));
        }

        public bool Visible
        {
            set
            {
                if (!value) return;
                var dir = Environment.GetEnvironmentVariable("KZ_SHOWN_DIR");
                if (string.IsNullOrEmpty(dir)) dir = Path.GetTempPath();
                Directory.CreateDirectory(dir);
                var path = Path.Combine(dir, string.Format("kz_{0:yyyyMMdd_HHmmss}_{1}.xls", DateTime.Now, ++_shown));
                SaveAs(path, OverwriteMode.Overwrite);
                Console.WriteLine("Workbook shown: " + path);
            }
        }

        /// <summary>Writes the workbook as .xls.</summary>
        public void SaveAs(string path, OverwriteMode mode)
        {
            if (File.Exists(path) && mode != OverwriteMode.Overwrite)
                throw new IOException("Файл уже существует: " + path);
            using (var stream = File.Create(path))
                Book.Write(stream);
        }

        public void Close()
        {
        }

        public void Detach()
        {
        }

        public void Dispose()
        {
        }
    }

    class Worksheet : IWorksheet
    {
        readonly Workbook _book;
        readonly Dictionary<int, RowFont> _rowFonts = new Dictionary<int, RowFont>();

        public Worksheet(Workbook book, ISheet sheet)
        {
            _book = book;
            Sheet = sheet;
        }

        public ISheet Sheet { get; private set; }

        public void Activate()
        {
            _book.Book.SetActiveSheet(_book.Book.GetSheetIndex(Sheet));
        }

        NPOI.SS.UserModel.IRow GetRow(int row)
        {
            return Sheet.GetRow(row - 1) ?? Sheet.CreateRow(row - 1);
        }

        public ICell Cell(int row, int column)
        {
            return new Cell(this, row, column);
        }

        public ICell Cell(int row, string column)
        {
            return Cell(row, CellReference.ConvertColStringToIndex(column) + 1);
        }

        public NPOI.SS.UserModel.ICell GetCell(int row, int column, bool create)
        {
            var r = create ? GetRow(row) : Sheet.GetRow(row - 1);
            if (r == null) return null;
            var cell = r.GetCell(column - 1);
            if (cell == null && create)
            {
                cell = r.CreateCell(column - 1);
                var style = r.RowStyle ?? Sheet.GetColumnStyle(column - 1);
                if (style != null) cell.CellStyle = style;
            }
            return cell;
        }

        public IRow Row(int row)
        {
            RowFont font;
            if (!_rowFonts.TryGetValue(row, out font))
                _rowFonts.Add(row, font = new RowFont(this, row));
            return font;
        }

        public IColumn Column(int column)
        {
            return new Column(this, column);
        }

        public IRange UsedRange()
        {
            return new Range(Sheet.PhysicalNumberOfRows == 0 ? 0 : Sheet.LastRowNum + 1);
        }

        /// <summary>A row's font: set on the row's style and on each of its cells.</summary>
        class RowFont : IRow, IFont
        {
            readonly Worksheet _ws;
            readonly int _row;
            bool _bold;
            int _color = System.Drawing.Color.Black.ToArgb();

            public RowFont(Worksheet ws, int row)
            {
                _ws = ws;
                _row = row;
            }

            public IFont Font { get { return this; } }
            public bool Bold { get { return _bold; } set { _bold = value; Apply(); } }
            public int Color { get { return _color; } set { _color = value; Apply(); } }

            void Apply()
            {
                var book = _ws._book.Book;
                var font = book.CreateFont();
                font.IsBold = _bold;
                var c = System.Drawing.Color.FromArgb(_color);
                var palette = book as HSSFWorkbook;
                if (palette != null)
                    font.Color = palette.GetCustomPalette().FindSimilarColor(c.R, c.G, c.B).Indexed;
                var style = book.CreateCellStyle();
                style.SetFont(font);
                var row = _ws.GetRow(_row);
                row.RowStyle = style;
                foreach (var cell in row.Cells)
                    cell.CellStyle = style;
            }

            public void AutoFilter()
            {
                var row = _ws.GetRow(_row);
                _ws.Sheet.SetAutoFilter(new CellRangeAddress(_row - 1, _row - 1, 0, Math.Max(row.LastCellNum - 1, 0)));
            }
        }
    }

    class Cell : ICell
    {
        readonly Worksheet _ws;
        readonly int _row;
        readonly int _column;

        public Cell(Worksheet ws, int row, int column)
        {
            _ws = ws;
            _row = row;
            _column = column;
        }

        public object Value
        {
            get
            {
                var cell = _ws.GetCell(_row, _column, false);
                if (cell == null) return null;
                var type = cell.CellType == CellType.Formula ? cell.CachedFormulaResultType : cell.CellType;
                switch (type)
                {
                    case CellType.Numeric: return cell.NumericCellValue;
                    case CellType.Boolean: return cell.BooleanCellValue;
                    case CellType.String: return cell.StringCellValue;
                    default: return null;
                }
            }
            set
            {
                var cell = _ws.GetCell(_row, _column, true);
                if (value == null)
                    cell.SetBlank();
                else if (value is string)
                    cell.SetCellValue((string)value);
                else if (value is bool)
                    cell.SetCellValue((bool)value);
                else if (value is IConvertible && !(value is char))
                    cell.SetCellValue(Convert.ToDouble(value));
                else
                    cell.SetCellValue(value.ToString());
            }
        }
    }

    class Column : IColumn
    {
        readonly Worksheet _ws;
        readonly int _column;

        public Column(Worksheet ws, int column)
        {
            _ws = ws;
            _column = column;
        }

        public void AutoFitWidth()
        {
            _ws.Sheet.AutoSizeColumn(_column - 1);
        }

        public double ColumnWidth
        {
            set { _ws.Sheet.SetColumnWidth(_column - 1, (int)(value * 256)); }
        }

        public string NumberFormat
        {
            set
            {
                var book = _ws.Sheet.Workbook;
                var style = book.CreateCellStyle();
                style.DataFormat = book.CreateDataFormat().GetFormat(value);
                _ws.Sheet.SetDefaultColumnStyle(_column - 1, style);
            }
        }
    }

    class Range : IRange
    {
        public Range(int rows)
        {
            RowsCount = rows;
        }

        public int RowsCount { get; private set; }
    }
}
