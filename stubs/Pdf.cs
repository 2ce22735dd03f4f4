// Stand-in for Syncfusion.Pdf (paid; not to be used): the document, page, template, font, brush, string format,
// page-number fields and light table that Export/ExportGenerator.cs's PDF writers call, writing a real PDF through PDFsharp.
// Pages are A4 with a 40 pt margin; doc.Template.Top/Bottom sit inside the margin, above and below each page's client area.
using System.Data;
using System.Drawing;
using PdfSharp.Drawing;
using PdfSharp.Drawing.Layout;
using PdfSharp.Fonts;
using Syncfusion.Pdf.Graphics;

namespace Syncfusion.Pdf
{
    public enum PdfPageOrientation { Portrait, Landscape }
    public enum PdfLightTableBuiltinStyle { MediumShading1Accent5 }

    public class PdfDocument
    {
        internal const double Margin = 40;
        internal readonly PdfSharp.Pdf.PdfDocument Pdf = new();

        public PdfDocument() => Pages = new PdfPageCollection(this);

        public PdfPageSettings PageSettings { get; } = new();
        public PdfPageCollection Pages { get; }
        public PdfDocumentTemplate Template { get; } = new();

        /// <summary>Draws the templates on every page, now that the page count is known, and writes the file.</summary>
        public void Save(string fileName)
        {
            Pages.CloseGraphics();
            for (int i = 0; i < Pages.Count && (Template.Top ?? Template.Bottom) != null; i++)
            {
                var page = Pages[i].Page;
                using var gfx = XGraphics.FromPdfPage(page, XGraphicsPdfPageOptions.Append);
                Template.Top?.Graphics.Replay(gfx, new XPoint(Margin, Margin), i + 1, Pages.Count);
                Template.Bottom?.Graphics.Replay(gfx, new XPoint(Margin, page.Height.Point - Margin - Template.BottomHeight), i + 1, Pages.Count);
            }
            Pdf.Save(fileName);
        }

        public void Close(bool completely)
        {
            Pages.CloseGraphics();
            Pdf.Dispose();
        }
    }

    public class PdfPageSettings
    {
        public PdfPageOrientation Orientation { get; set; } = PdfPageOrientation.Portrait;
    }

    public class PdfDocumentTemplate
    {
        public PdfPageTemplateElement? Top { get; set; }
        public PdfPageTemplateElement? Bottom { get; set; }
        internal double TopHeight => Top?.Bounds.Height ?? 0;
        internal double BottomHeight => Bottom?.Bounds.Height ?? 0;
    }

    /// <summary>What is drawn on its Graphics is drawn again on every page of the document.</summary>
    public class PdfPageTemplateElement
    {
        public PdfPageTemplateElement(RectangleF bounds) => Bounds = bounds;

        public RectangleF Bounds { get; }
        public PdfGraphics Graphics { get; } = new(null);
    }

    public class PdfPageCollection
    {
        private readonly PdfDocument document;
        private readonly List<PdfPage> pages = new();
        private PdfPage? openPage;

        internal PdfPageCollection(PdfDocument document) => this.document = document;

        public PdfPage this[int index] => pages[index];
        public int Count => pages.Count;
        public PdfPage Add() => Insert(pages.Count);

        internal PdfPage Insert(int index)
        {
            var page = document.Pdf.InsertPage(index);
            bool landscape = document.PageSettings.Orientation == PdfPageOrientation.Landscape;
            page.Width = XUnit.FromPoint(landscape ? 842 : 595);
            page.Height = XUnit.FromPoint(landscape ? 595 : 842);
            var result = new PdfPage(document, page);
            pages.Insert(index, result);
            return result;
        }

        internal int IndexOf(PdfPage page) => pages.IndexOf(page);

        // One page has its drawing surface open at a time
        internal XGraphics Open(PdfPage page, ref XGraphics? gfx)
        {
            if (openPage != page) CloseGraphics();
            openPage = page;
            return gfx ??= XGraphics.FromPdfPage(page.Page, XGraphicsPdfPageOptions.Append);
        }

        internal void CloseGraphics()
        {
            openPage?.CloseGraphics();
            openPage = null;
        }
    }

    public class PdfPage
    {
        internal readonly PdfDocument Document;
        internal readonly PdfSharp.Pdf.PdfPage Page;
        private XGraphics? gfx;

        internal PdfPage(PdfDocument document, PdfSharp.Pdf.PdfPage page)
        {
            Document = document;
            Page = page;
            Graphics = new PdfGraphics(this);
        }

        public PdfGraphics Graphics { get; }

        /// <summary>The page less its margins and the document's top and bottom templates.</summary>
        public SizeF GetClientSize() => new(
            (float)(Page.Width.Point - 2 * PdfDocument.Margin),
            (float)(Page.Height.Point - 2 * PdfDocument.Margin - Document.Template.TopHeight - Document.Template.BottomHeight));

        internal XPoint ClientOrigin => new(PdfDocument.Margin, PdfDocument.Margin + Document.Template.TopHeight);
        internal XGraphics Open() => Document.Pages.Open(this, ref gfx);
        internal void CloseGraphics() { gfx?.Dispose(); gfx = null; }
    }

    public abstract class PdfAutomaticField
    {
        protected PdfAutomaticField(PdfFont font, PdfBrush brush) { Font = font; Brush = brush; }

        public PdfFont Font { get; }
        public PdfBrush Brush { get; }
        public RectangleF Bounds { get; set; }

        internal abstract string GetValue(int pageNumber, int pageCount);

        /// <summary>Drawn on a template, the value is worked out for each page it is drawn on.</summary>
        public void Draw(PdfGraphics graphics, PointF location) => graphics.Draw((gfx, origin, number, count) =>
            gfx.DrawString(GetValue(number, count), Font.XFont, Brush.XBrush, origin.X + Bounds.X + location.X, origin.Y + Bounds.Y + location.Y, XStringFormats.TopLeft));
    }

    public class PdfPageNumberField : PdfAutomaticField
    {
        public PdfPageNumberField(PdfFont font, PdfBrush brush) : base(font, brush) { }
        internal override string GetValue(int pageNumber, int pageCount) => pageNumber.ToString();
    }

    public class PdfPageCountField : PdfAutomaticField
    {
        public PdfPageCountField(PdfFont font, PdfBrush brush) : base(font, brush) { }
        internal override string GetValue(int pageNumber, int pageCount) => pageCount.ToString();
    }

    /// <summary>A format string ("Page {0} of {1}") filled with the values of its fields.</summary>
    public class PdfCompositeField : PdfAutomaticField
    {
        private readonly string text;
        private readonly PdfAutomaticField[] fields;

        public PdfCompositeField(PdfFont font, PdfBrush brush, string text, params PdfAutomaticField[] fields) : base(font, brush)
        {
            this.text = text;
            this.fields = fields;
        }

        internal override string GetValue(int pageNumber, int pageCount) =>
            string.Format(text, fields.Select(f => (object)f.GetValue(pageNumber, pageCount)).ToArray());
    }
}

namespace Syncfusion.Pdf.Graphics
{
    public enum PdfFontFamily { Helvetica, TimesRoman }
    public enum PdfFontStyle { Regular = 0, Bold = 1 }
    public enum PdfTextAlignment { Left, Center }

    public abstract class PdfFont
    {
        internal XFont XFont = null!;
    }

    public class PdfStandardFont : PdfFont
    {
        static PdfStandardFont()
        {
            // PDFsharp finds no fonts by itself: on Windows it takes the system's, elsewhere the font that ships with it
            if (OperatingSystem.IsWindows()) GlobalFontSettings.UseWindowsFontsUnderWindows = true;
            else if (GlobalFontSettings.FontResolver == null) GlobalFontSettings.FontResolver = new PdfSharp.Snippets.Font.FailsafeFontResolver();
        }

        public PdfStandardFont(PdfFontFamily family, float size) : this(family, size, PdfFontStyle.Regular) { }

        public PdfStandardFont(PdfFontFamily family, float size, PdfFontStyle style)
        {
            // Syncfusion writes Helvetica and Times as PDF standard fonts. This stub instead asks
            // PDFsharp for a TrueType font named Arial or Times New Roman, so text widths can
            // differ from Syncfusion's output.
            XFont = new XFont(family == PdfFontFamily.TimesRoman ? "Times New Roman" : "Arial", size, style == PdfFontStyle.Bold ? XFontStyleEx.Bold : XFontStyleEx.Regular);
        }
    }

    public class PdfBrush
    {
        internal readonly XBrush XBrush;
        internal PdfBrush(XBrush brush) => XBrush = brush;
    }

    public static class PdfBrushes
    {
        public static PdfBrush Black { get; } = new(XBrushes.Black);
        public static PdfBrush Blue { get; } = new(XBrushes.Blue);
    }

    public class PdfStringFormat
    {
        public PdfStringFormat(PdfTextAlignment alignment) => Alignment = alignment;
        public PdfTextAlignment Alignment { get; set; }
    }

    /// <summary>A page's graphics draw at once, in client coordinates; a template's are kept and drawn on every page.</summary>
    public class PdfGraphics
    {
        private readonly PdfPage? page;
        private readonly List<Action<XGraphics, XPoint, int, int>> recorded = new();

        internal PdfGraphics(PdfPage? page) => this.page = page;

        internal void Draw(Action<XGraphics, XPoint, int, int> draw)
        {
            if (page == null) recorded.Add(draw);
            else draw(page.Open(), page.ClientOrigin, page.Document.Pages.IndexOf(page) + 1, page.Document.Pages.Count);
        }

        internal void Replay(XGraphics gfx, XPoint origin, int pageNumber, int pageCount)
        {
            foreach (var draw in recorded) draw(gfx, origin, pageNumber, pageCount);
        }

        public void DrawString(string s, PdfFont font, PdfBrush brush, PointF point) => DrawString(s, font, brush, point, null);

        /// <summary>The point is the text's top left, or the middle of its top edge when centred.</summary>
        public void DrawString(string s, PdfFont font, PdfBrush brush, PointF point, PdfStringFormat? format) => Draw((gfx, origin, _, _) =>
        {
            double x = origin.X + point.X;
            if (format?.Alignment == PdfTextAlignment.Center) x -= gfx.MeasureString(s, font.XFont).Width / 2;
            gfx.DrawString(s, font.XFont, brush.XBrush, x, origin.Y + point.Y, XStringFormats.TopLeft);
        });

        /// <summary>Wraps the text within the rectangle's width; lines past its height are left out.</summary>
        public void DrawString(string s, PdfFont font, PdfBrush brush, RectangleF rect) => Draw((gfx, origin, _, _) =>
            new XTextFormatter(gfx).DrawString(s, font.XFont, brush.XBrush, new XRect(origin.X + rect.X, origin.Y + rect.Y, rect.Width, rect.Height), XStringFormats.TopLeft));
    }
}

namespace Syncfusion.Pdf.Tables
{
    public class PdfLightTableStyle
    {
        public bool ShowHeader { get; set; }
    }

    /// <summary>A table of a DataTable's text in equal columns across the page; it goes on over new pages as needed.</summary>
    public class PdfLightTable
    {
        private const double Padding = 2;
        private bool shaded;

        public object? DataSource { get; set; }
        public PdfLightTableStyle Style { get; } = new();

        /// <summary>Medium shading 1, accent 5: a blue header with white bold text, banded rows.</summary>
        public void ApplyBuiltinStyle(PdfLightTableBuiltinStyle style) => shaded = true;

        public void Draw(PdfPage page, PointF location)
        {
            // This stub draws only a DataTable that has at least one column. For any other source
            // it silently draws nothing, while Syncfusion's light table also accepts other data
            // sources such as arrays and lists.
            if (DataSource is not DataTable table || table.Columns.Count == 0) return;

            var font = new PdfStandardFont(PdfFontFamily.Helvetica, 8).XFont;
            var headerFont = new PdfStandardFont(PdfFontFamily.Helvetica, 8, PdfFontStyle.Bold).XFont;
            var pen = new XPen(shaded ? XColor.FromArgb(120, 192, 212) : XColors.Black, 0.5);
            var headerFill = shaded ? new XSolidBrush(XColor.FromArgb(75, 172, 198)) : null;
            var bandFill = shaded ? new XSolidBrush(XColor.FromArgb(210, 234, 241)) : null;
            var measure = XGraphics.CreateMeasureContext(new XSize(1000, 1000), XGraphicsUnit.Point, XPageDirection.Downwards);
            var widths = new Dictionary<(XFont, char), double>();
            double CharWidth(XFont f, char c) => widths.TryGetValue((f, c), out var w) ? w : widths[(f, c)] = measure.MeasureString(c.ToString(), f).Width;

            int columns = table.Columns.Count;
            double columnWidth = (page.GetClientSize().Width - location.X) / columns, lineHeight = font.GetHeight();
            double y = location.Y;

            // a row whose lines don't fit in what is left of the page goes on over the next page(s)
            void DrawRow(string[] cells, XFont f, XBrush? fill, XBrush textBrush)
            {
                double clientHeight = page.GetClientSize().Height;
                var lines = cells.Select(c => Wrap(c, ch => CharWidth(f, ch), columnWidth - 2 * Padding)).ToArray();
                int total = lines.Max(l => l.Count);
                for (int first = 0; first < total;)
                {
                    int fits = (int)((clientHeight - y - 2 * Padding) / lineHeight);
                    if (fits < 1 && y > 0)
                    {
                        page = page.Document.Pages.Insert(page.Document.Pages.IndexOf(page) + 1);
                        y = 0;
                        continue;
                    }
                    int rowLines = Math.Min(total - first, Math.Max(1, fits));
                    double height = rowLines * lineHeight + 2 * Padding;
                    var gfx = page.Open();
                    var origin = page.ClientOrigin;
                    for (int c = 0; c < columns; c++)
                    {
                        var cell = new XRect(origin.X + location.X + c * columnWidth, origin.Y + y, columnWidth, height);
                        if (fill != null) gfx.DrawRectangle(fill, cell);
                        gfx.DrawRectangle(pen, cell);
                        for (int l = first; l < Math.Min(first + rowLines, lines[c].Count); l++)
                            if (lines[c][l].Length > 0)
                                gfx.DrawString(lines[c][l], f, textBrush, cell.X + Padding, cell.Y + Padding + (l - first) * lineHeight, XStringFormats.TopLeft);
                    }
                    y += height;
                    first += rowLines;
                }
            }

            if (Style.ShowHeader)
                DrawRow(table.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToArray(), headerFont, headerFill, shaded ? XBrushes.White : XBrushes.Black);
            for (int r = 0; r < table.Rows.Count; r++)
                DrawRow(table.Rows[r].ItemArray.Select(v => Convert.ToString(v) ?? "").ToArray(), font, r % 2 == 0 ? bandFill : null, XBrushes.Black);
        }

        // Breaks after the last space that fits, or between characters when a word is wider than the cell
        private static List<string> Wrap(string text, Func<char, double> charWidth, double width)
        {
            var lines = new List<string>();
            foreach (var paragraph in text.Replace("\r", "").Split('\n'))
            {
                int start = 0, lastSpace = -1;
                double x = 0;
                for (int i = 0; i < paragraph.Length; i++)
                {
                    if (paragraph[i] == ' ') lastSpace = i;
                    x += charWidth(paragraph[i]);
                    if (x <= width || i == start) continue;
                    int end = lastSpace > start ? lastSpace : i;
                    lines.Add(paragraph[start..end]);
                    start = paragraph[end] == ' ' ? end + 1 : end;
                    lastSpace = -1;
                    x = 0;
                    for (int k = start; k <= i; k++) x += charWidth(paragraph[k]);
                }
                lines.Add(paragraph[start..]);
            }
            return lines;
        }
    }
}
