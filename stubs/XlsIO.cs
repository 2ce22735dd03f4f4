// Stand-in for Syncfusion.XlsIO (paid; not to be used): the engine, workbook, sheet, range, style and save members
// that Export/ExportGenerator.cs calls, writing a real .xlsx through ClosedXML. Only .xlsx is written, whatever the version.
using System.Collections;
using System.Globalization;
using ClosedXML.Excel;

namespace Syncfusion.XlsIO
{
    public enum ExcelVersion { Excel2016 }
    public enum ExcelBordersIndex { EdgeLeft, EdgeTop, EdgeBottom, EdgeRight }
    public enum ExcelLineStyle { None, Thin }

    /// <summary>Owns the workbooks it creates; Dispose closes those still open.</summary>
    public sealed class ExcelEngine : IDisposable
    {
        public ExcelApplication Excel { get; } = new();
        public void Dispose() => Excel.Workbooks.CloseAll();
    }

    public sealed class ExcelApplication
    {
        public ExcelVersion DefaultVersion { get; set; } = ExcelVersion.Excel2016;
        public ExcelWorkbooks Workbooks { get; } = new();
    }

    public sealed class ExcelWorkbooks
    {
        private readonly List<Workbook> created = new();

        public IWorkbook Create(int sheetCount)
        {
            var workbook = new Workbook(sheetCount);
            created.Add(workbook);
            return workbook;
        }

        internal void CloseAll() { foreach (var workbook in created) workbook.Close(); created.Clear(); }
    }

    public interface IWorkbook
    {
        WorksheetCollection Worksheets { get; }
        StyleCollection Styles { get; }
        void SaveAs(string fileName);
        void Close();
    }

    public interface IWorksheet
    {
        string Name { get; set; }
        /// <summary>Range[row, column] (1-based) or Range["A1:C9"].</summary>
        RangeIndexer Range { get; }
        IRange this[string address] { get; }
        /// <summary>One cell cursor moved with ResetRowColumn, for fast sequential writes.</summary>
        IMigrantRange MigrantRange { get; }
        /// <summary>Rows[i] is the i-th row (0-based) of the used range, over the used columns.</summary>
        RowCollection Rows { get; }
        AutoFilterCollection AutoFilters { get; }
        int FirstVisibleRow { get; set; }
        int FirstVisibleColumn { get; set; }
        void SetColumnWidthInPixels(int column, int pixels);
        void Activate();
    }

    public interface IRange
    {
        /// <summary>Sets the text as it is.</summary>
        string Text { get; set; }
        /// <summary>Sets a number or date when the text reads as one; a leading apostrophe keeps it text.</summary>
        string Value { get; set; }
        /// <summary>Get: the range's own style, changed in place. Set: applies a style's settings to every cell.</summary>
        IStyle CellStyle { get; set; }
        StyleBorders Borders { get; }
    }

    public interface IMigrantRange : IRange
    {
        void ResetRowColumn(int row, int column);
    }

    public interface IStyle
    {
        System.Drawing.Color Color { get; set; }
        StyleFont Font { get; }
        StyleBorders Borders { get; }
        void BeginUpdate();
        void EndUpdate();
    }

    internal sealed class Workbook : IWorkbook
    {
        private readonly XLWorkbook book = new();

        public Workbook(int sheetCount)
        {
            Worksheets = new WorksheetCollection(book);
            for (int i = 0; i < sheetCount; i++) Worksheets.Create();
        }

        public WorksheetCollection Worksheets { get; }
        public StyleCollection Styles { get; } = new();
        public void SaveAs(string fileName) => book.SaveAs(fileName);
        public void Close() => book.Dispose();
    }

    public sealed class WorksheetCollection : IEnumerable<IWorksheet>
    {
        private readonly XLWorkbook book;
        private readonly List<IWorksheet> sheets = new();

        internal WorksheetCollection(XLWorkbook book) => this.book = book;

        public IWorksheet this[int index] => sheets[index];
        public int Count => sheets.Count;

        public IWorksheet Create()
        {
            var sheet = new Worksheet(book.AddWorksheet("Sheet" + (sheets.Count + 1)));
            sheets.Add(sheet);
            return sheet;
        }

        public IEnumerator<IWorksheet> GetEnumerator() => sheets.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    internal sealed class Worksheet : IWorksheet
    {
        internal readonly IXLWorksheet Sheet;
        // The used range, as far as cells were written through this stand-in
        internal int FirstRow = int.MaxValue, FirstColumn = int.MaxValue, LastRow, LastColumn;

        public Worksheet(IXLWorksheet sheet)
        {
            Sheet = sheet;
            Range = new RangeIndexer(this);
            Rows = new RowCollection(this);
            AutoFilters = new AutoFilterCollection();
        }

        public string Name { get => Sheet.Name; set => Sheet.Name = value; }
        public RangeIndexer Range { get; }
        public IRange this[string address] => Range[address];
        public IMigrantRange MigrantRange => new CellRange(this, 1, 1, 1, 1);
        public RowCollection Rows { get; }
        public AutoFilterCollection AutoFilters { get; }

        private int firstVisibleRow, firstVisibleColumn;
        public int FirstVisibleRow { get => firstVisibleRow; set { firstVisibleRow = value; ScrollTo(); } }
        public int FirstVisibleColumn { get => firstVisibleColumn; set { firstVisibleColumn = value; ScrollTo(); } }
        private void ScrollTo() => Sheet.SheetView.TopLeftCellAddress = Sheet.Cell(firstVisibleRow + 1, firstVisibleColumn + 1).Address;

        // Excel shows a column of width w (in characters of 7 px) as 7w + 5 px
        public void SetColumnWidthInPixels(int column, int pixels) => Sheet.Column(column).Width = Math.Max(0, (pixels - 5) / 7.0);

        public void Activate()
        {
            foreach (var other in Sheet.Workbook.Worksheets) { other.TabActive = false; other.TabSelected = false; }
            Sheet.TabActive = true;
            Sheet.TabSelected = true;
        }

        internal void Used(int row, int column, int lastRow, int lastColumn)
        {
            FirstRow = Math.Min(FirstRow, row); FirstColumn = Math.Min(FirstColumn, column);
            LastRow = Math.Max(LastRow, lastRow); LastColumn = Math.Max(LastColumn, lastColumn);
        }
    }

    public sealed class RangeIndexer
    {
        private readonly Worksheet sheet;
        internal RangeIndexer(Worksheet sheet) => this.sheet = sheet;

        public IRange this[int row, int column] => new CellRange(sheet, row, column, row, column);

        public IRange this[string address]
        {
            get
            {
                var a = sheet.Sheet.Range(address).RangeAddress;
                return new CellRange(sheet, a.FirstAddress.RowNumber, a.FirstAddress.ColumnNumber, a.LastAddress.RowNumber, a.LastAddress.ColumnNumber);
            }
        }
    }

    public sealed class RowCollection
    {
        private readonly Worksheet sheet;
        internal RowCollection(Worksheet sheet) => this.sheet = sheet;

        public IRange this[int index]
        {
            get
            {
                int firstRow = sheet.LastRow == 0 ? 1 : sheet.FirstRow, firstColumn = sheet.LastColumn == 0 ? 1 : sheet.FirstColumn;
                return new CellRange(sheet, firstRow + index, firstColumn, firstRow + index, Math.Max(firstColumn, sheet.LastColumn));
            }
        }
    }

    public sealed class AutoFilterCollection
    {
        private IRange? filterRange;

        public IRange? FilterRange
        {
            get => filterRange;
            set { filterRange = value; (value as CellRange)?.Target.SetAutoFilter(); }
        }
    }

    internal sealed class CellRange : IMigrantRange
    {
        private readonly Worksheet sheet;
        private int row, column, lastRow, lastColumn;

        public CellRange(Worksheet sheet, int row, int column, int lastRow, int lastColumn)
        {
            this.sheet = sheet; this.row = row; this.column = column; this.lastRow = lastRow; this.lastColumn = lastColumn;
        }

        internal IXLRange Target => sheet.Sheet.Range(row, column, lastRow, lastColumn);

        public void ResetRowColumn(int row, int column) { this.row = lastRow = row; this.column = lastColumn = column; }

        public string Text { get => sheet.Sheet.Cell(row, column).GetFormattedString(); set => Set(value is null ? Blank.Value : value); }

        public string Value
        {
            get => sheet.Sheet.Cell(row, column).GetFormattedString();
            set
            {
                if (value is null) Set(Blank.Value);
                else if (value.StartsWith('\'')) Set(value[1..], quotePrefix: true);
                else if (double.TryParse(value, NumberStyles.Number, CultureInfo.CurrentCulture, out var number) && double.IsFinite(number)) Set(number);
                else if (DateTime.TryParse(value, CultureInfo.CurrentCulture, DateTimeStyles.None, out var date)) Set(date);
                else Set(value);
            }
        }

        /// <summary>
        /// Setting copies the named style's current settings into the cells once, so changes made
        /// to that style afterwards never reach those cells. In XlsIO, cells refer to the named
        /// style and follow its later changes.
        /// </summary>
        public IStyle CellStyle { get => new CellStyle(Target); set => ((CellStyle)value).ApplyTo(Target); }
        public StyleBorders Borders => CellStyle.Borders;

        private void Set(XLCellValue value, bool quotePrefix = false)
        {
            sheet.Used(row, column, lastRow, lastColumn);
            if (row == lastRow && column == lastColumn)
            {
                var cell = sheet.Sheet.Cell(row, column);
                cell.Value = value;
                if (quotePrefix) cell.Style.IncludeQuotePrefix = true;
            }
            else
            {
                foreach (var cell in Target.Cells(false))
                {
                    cell.Value = value;
                    if (quotePrefix) cell.Style.IncludeQuotePrefix = true;
                }
            }
        }
    }

    /// <summary>Named styles: property bags, applied to the cells a style is assigned to.</summary>
    public sealed class StyleCollection
    {
        private readonly Dictionary<string, IStyle> styles = new();

        public IStyle Add(string name)
        {
            var style = new CellStyle(null);
            styles.Add(name, style);
            return style;
        }

        public bool Contains(string name) => styles.ContainsKey(name);
        public IStyle this[string name] => styles[name];
    }

    /// <summary>A style's settings; with a target range every change is applied to it at once.</summary>
    internal sealed class CellStyle : IStyle
    {
        private readonly IXLRange? target;
        private System.Drawing.Color? color;
        internal bool? Bold;
        internal readonly Dictionary<ExcelBordersIndex, ExcelLineStyle> Edges = new();

        public CellStyle(IXLRange? target)
        {
            this.target = target;
            Font = new StyleFont(this);
            Borders = new StyleBorders(this);
        }

        /// <summary>
        /// Reads back only what was set through this object. A cell's existing fill or bold
        /// therefore reads as Color.Empty or false here, unlike XlsIO, which returns the cell's
        /// actual formatting.
        /// </summary>
        public System.Drawing.Color Color { get => color ?? System.Drawing.Color.Empty; set { color = value; Changed(); } }
        public StyleFont Font { get; }
        public StyleBorders Borders { get; }
        /// <summary>
        /// Both are empty here, and each change is written as soon as it is made. XlsIO holds a
        /// style's changes between BeginUpdate and EndUpdate.
        /// </summary>
        public void BeginUpdate() { }
        public void EndUpdate() { }

        internal void Changed() { if (target != null) ApplyTo(target); }

        internal void ApplyTo(IXLRange range)
        {
            var style = range.Style;
            if (color is { } c) style.Fill.BackgroundColor = XLColor.FromArgb(c.A, c.R, c.G, c.B);
            if (Bold is { } bold) style.Font.Bold = bold;
            foreach (var (edge, line) in Edges)
            {
                var value = line == ExcelLineStyle.Thin ? XLBorderStyleValues.Thin : XLBorderStyleValues.None;
                // Each cell of the range gets the edge, as a border on every cell
                switch (edge)
                {
                    case ExcelBordersIndex.EdgeLeft: style.Border.LeftBorder = value; break;
                    case ExcelBordersIndex.EdgeRight: style.Border.RightBorder = value; break;
                    case ExcelBordersIndex.EdgeTop: style.Border.TopBorder = value; break;
                    case ExcelBordersIndex.EdgeBottom: style.Border.BottomBorder = value; break;
                }
            }
        }
    }

    public sealed class StyleFont
    {
        private readonly CellStyle style;
        internal StyleFont(CellStyle style) => this.style = style;

        public bool Bold { get => style.Bold ?? false; set { style.Bold = value; style.Changed(); } }
    }

    public sealed class StyleBorders
    {
        private readonly CellStyle style;
        internal StyleBorders(CellStyle style) => this.style = style;

        public StyleBorder this[ExcelBordersIndex edge] => new(style, edge);
    }

    public sealed class StyleBorder
    {
        private readonly CellStyle style;
        private readonly ExcelBordersIndex edge;
        internal StyleBorder(CellStyle style, ExcelBordersIndex edge) { this.style = style; this.edge = edge; }

        public ExcelLineStyle LineStyle
        {
            get => style.Edges.GetValueOrDefault(edge);
            set { style.Edges[edge] = value; style.Changed(); }
        }
    }
}
