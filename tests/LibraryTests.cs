/*
 * Exercises four printing libraries (Print1, StaffPrint, StaffReport and RepTable) by building
 * tables of text, checkboxes and nested tables, laying them out on a 600x400 bitmap's Graphics,
 * and asserting the measured column widths, row heights and drawn positions. Every test shares one
 * lazily created Graphics per test-class instance. Most tests follow the same order: add cells,
 * set size policies, then call PreparePrintPages or Print, and only then query the Drawed*
 * measurements. A few tests exercise style-string parsing and page splitting on their own.
 */
using System.Drawing;
using System.Linq;
using Xunit;

public class LibraryTests : System.IDisposable
{
    /// <summary>
    /// Off-screen drawing surface; it exists only so Graphics.FromImage can supply real font
    /// metrics for MeasureString and layout.
    /// </summary>
    readonly Bitmap bitmap_ = new Bitmap(600, 400);
    Graphics graphics_;

    Graphics NewGraphics()
    {
        // Created on first use and then reused, so a test that calls NewGraphics more than once
        // measures and draws with the same object.
        return graphics_ ?? (graphics_ = Graphics.FromImage(bitmap_));
    }

    /// <summary>
    /// xUnit calls Dispose after each test. The Graphics is released before the bitmap it draws on.
    /// </summary>
    public void Dispose()
    {
        if (graphics_ != null) graphics_.Dispose();
        bitmap_.Dispose();
    }
    /// <summary>
    /// Layout area for most tests: left 10, top 20, width 500, so half the width ends at x = 260.
    /// </summary>
    static readonly RectangleF Bounds = new RectangleF(10, 20, 500, 300);
    /// <summary>
    /// Ten newline-separated words, so the cell is ten lines tall. Tests compare the cell's height
    /// with MeasureString on this same string.
    /// </summary>
    const string ManyLines = "long\ntext\nwrapping\nover\nmany\nlines\nin\na\nnarrow\ncolumn";

    [Fact]
    public void Print1_DocumentLaysOutTextAndBoxesIntoRowsAndPrints()
    {
        var doc = new Print1.Document();
        var t = doc.AddPage().Table;
        t.Append("Name", "Active");
        t.Append("John", true);
        var g = NewGraphics();
        doc.PreparePrintPages(g, Bounds);
        // Two rows of two cells give four Text items, so the checkbox value is expected to be
        // prepared as text too.
        var texts = doc.PrintPages[0].Items.OfType<Print1.PreparedPrint.Text>().ToList();
        Assert.Equal(4, texts.Count);
        // With two equal columns, column 1 starts at 10 + 500 / 2 = 260.
        Assert.Equal(Bounds.Left + Bounds.Width / 2, t.Columns[1].DrawedLeft(g), 2);
        Assert.True(t.Rows[1].DrawedTop(g) > t.Rows[0].DrawedTop(g));
        doc.PrintPages[0].Print(g);
    }

    [Fact]
    public void Print1_ColumnPoliciesFixedAutosizeAndPercentShareTheWidth()
    {
        var doc = new Print1.Document();
        var t = doc.AddPage().Table;
        t.Append("a", "wide text here", "c", "d");
        // Column 0 is fixed at 100, column 1 fits its content, and columns 2 and 3 share what
        // remains by ExtendFactor, 1 and 3.
        t.SetColumnWidth(100, Print1.Table.Column.SizePolicy.Fixed, 0);
        t.SetColumnWidth(Print1.Table.Column.SizePolicy.Autosize, 1);
        t.Columns[3].ExtendFactor = 3;
        var g = NewGraphics();
        doc.PreparePrintPages(g, Bounds);
        float auto = t.Columns[1].DrawedWidth(g);
        Assert.Equal(100f, t.Columns[0].DrawedWidth(g));
        Assert.Equal(t.GetItems(false).Single(i => i.Col == 1).DrawedWidth(g), auto, 2);
        // The remaining 400 - auto is split 1:3, so column 2 gets a quarter of it and column 3
        // three quarters.
        Assert.Equal((Bounds.Width - 100 - auto) / 4, t.Columns[2].DrawedWidth(g), 2);
        Assert.Equal(3 * t.Columns[2].DrawedWidth(g), t.Columns[3].DrawedWidth(g), 2);
    }

    [Fact]
    public void Print1_RowPoliciesAndSpans()
    {
        var doc = new Print1.Document();
        var t = doc.AddPage().Table;
        // The integer after "spans two" gives that cell a span of 2, so "c" lands in column 2. The
        // keys are column indexes 0 and 2.
        var cells = t.Append("spans two", 2, "c");
        t.Append("x", "y", "z");
        t.SetRowHeight(50, Print1.Table.TableRow.SizePolicy.Fixed, 1);
        t.Append("grow");
        // Row 2 holds only the short "grow" cell, yet it is expected to reach 80.
        t.SetRowHeight(80, Print1.Table.TableRow.SizePolicy.Grow, 2);
        var box = t.Append("after text", new Print1.Checkbox(true, ""));
        var wrapped = t.Append(ManyLines)[0];
        var g = NewGraphics();
        doc.PreparePrintPages(g, Bounds);
        // Appending a checkbox after text yields cells keyed 0 and 1 in a new row.
        Assert.Equal(new[] { 0, 1 }, box.Keys);
        Assert.Equal(g.MeasureString(ManyLines, wrapped.Style.Font).Height, wrapped.DrawedHeight(g), 2);
        Assert.Equal(2, cells[0].ColSpan);
        Assert.Equal(2, cells.Keys.Last());
        // The spanning cell's rectangle ends exactly where column 2 begins.
        Assert.Equal(t.Columns[2].DrawedLeft(g), cells[0].CellRectangle(g).Right, 2);
        Assert.Equal(50f, t.Rows[1].DrawedHeight(g));
        Assert.Equal(80f, t.Rows[2].DrawedHeight(g));
    }

    [Fact]
    public void Print1_AlignmentPlacesTextInItsCell()
    {
        var doc = new Print1.Document();
        var t = doc.AddPage().Table;
        // The second cell holds two lines and makes the row taller, so bottom alignment is visible
        // in the first cell.
        var right = t.Append("r", new Print1.Style("align:right;valign:bottom"), "tall\ncell")[0];
        var center = t.Append("c", new Print1.Style().Center)[0];
        var g = NewGraphics();
        doc.PreparePrintPages(g, Bounds);
        Assert.Equal(right.CellRectangle(g).Right, right.DrawedRectangle(g).Right, 2);
        Assert.Equal(right.CellRectangle(g).Bottom, right.DrawedRectangle(g).Bottom, 2);
        var cr = center.CellRectangle(g);
        var dr = center.DrawedRectangle(g);
        // Centred text leaves equal gaps on the left and right of its cell.
        Assert.Equal(cr.Left - dr.Left, dr.Right - cr.Right, 2);
    }

    [Fact]
    public void Print1_NestedTableAndStyleStrings()
    {
        var doc = new Print1.Document();
        var t = doc.AddPage().Table;
        t.Append("left", "right");
        // Inner table placed in outer column 1. Its first column starts where that cell starts,
        // and its two columns split the width.
        var inner = t.AddTable(1, 1);
        inner.Append("in1", "in2");
        // Arguments 0, 2, 2 give a table whose ColSpan is expected to be 2.
        var spanned = t.AddTable(0, 2, 2);
        spanned.Append("wide");
        var g = NewGraphics();
        doc.PreparePrintPages(g, Bounds);
        Assert.Equal(t.Columns[1].DrawedLeft(g), inner.Columns[0].DrawedLeft(g), 2);
        Assert.Equal(t.Columns[1].DrawedWidth(g) / 2, inner.Columns[1].DrawedWidth(g), 2);

        // Adding a style string merges into the existing style. "far" is expected to map to Right
        // alignment.
        var s = new Print1.Style("fontSize:12;fontStyle:bold,italic;fontColor:Red") + "align:far";
        Assert.Equal(12f, s.Font.Size);
        Assert.Equal(FontStyle.Bold | FontStyle.Italic, s.FontStyle);
        Assert.Equal(Color.Red.ToArgb(), s.ForeColor.ToArgb());
        Assert.Equal(Print1.Style.GAlignment.Right, s.Align);
        // Resize(2) adds to the size: 12 becomes 14.
        Assert.Equal(14f, s.Resize(2).FontSize);
        Assert.Equal(2, spanned.ColSpan);
        var culture = System.Threading.Thread.CurrentThread.CurrentCulture;
        // German culture uses a comma as the decimal separator, so this checks that "10.5" is
        // parsed regardless of culture. The finally block restores the thread's culture for later
        // tests.
        System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
        try { Assert.Equal(10.5f, new Print1.Style("fontSize:10.5").FontSize); }
        finally { System.Threading.Thread.CurrentThread.CurrentCulture = culture; }
    }

    [Fact]
    public void Print1_PreparedPageSplitsByBounds()
    {
        var page = new Print1.PreparedPrint.Page();
        foreach (float y in new[] { 30f, 150f, 250f, 0f })
            page.AddItem(new Print1.PreparedPrint.Rect { Rectangle = new RectangleF(0, y, 10, 10) });
        // Bounds top 20 and height 100 give pages covering y 20–120, 120–220 and 220–320. Items at
        // 30 and 0 fall on the first page, 150 on the second and 250 on the third.
        var pages = page.Split(new RectangleF(0, 20, 100, 100));
        Assert.Equal(new[] { 2, 1, 1 }, pages.Select(p => p.Items.Count));
        Assert.Equal(30f, pages[0].Items[0].Rectangle.Top);
        // Moving to page 2 shifts y by -120 + 20, so 150 becomes 50, measured from the bounds top.
        Assert.Equal(150f - 120f + 20f, pages[1].Items[0].Rectangle.Top);
    }

    [Fact]
    public void StaffPrint_DocumentPagesLayOutTextAndCheckboxes()
    {
        var doc = new StaffPrint.Document();
        var t = doc.AddPage().Table;
        t.AddItem(0, 0, new StaffPrint.Text("Name", "fontStyle:bold"));
        t.AddItem(1, 0, new StaffPrint.Checkbox(true, ""));
        var right = t.AddItem(0, 1, new StaffPrint.Text("right", "align:right"));
        t.AddItem(1, 1, new StaffPrint.Checkbox(false, ""));
        var g = NewGraphics();
        doc.PreparePrintPages(g, Bounds);
        Assert.Equal(4, doc.PrintPages[0].Items.OfType<StaffPrint.PreparedPrint.Text>().Count());
        Assert.Equal(Bounds.Left + Bounds.Width / 2, t.Columns[1].DrawedLeft(g), 2);
        Assert.Equal(right.CellRectangle(g).Right, right.DrawedRectangle(g).Right, 2);
        Assert.True(t.Rows[1].DrawedTop(g) > Bounds.Top);
        doc.PrintPages[0].Print(g);
        // The height stops just above row 1, so preparing that row must push content onto a second
        // page.
        var split = doc.PrintPages[0].Split(new RectangleF(0, 0, 500, t.Rows[1].DrawedTop(g) - 1));
        Assert.True(split.Count > 1);
        var atTop = new StaffPrint.PreparedPrint.Page();
        atTop.AddItem(new StaffPrint.PreparedPrint.Rect { Rectangle = new RectangleF(0, 0, 10, 10) });
        // An item at y 0, above Bounds.Top 20, is expected to stay on a single page.
        Assert.Single(atTop.Split(Bounds));
    }

    [Fact]
    public void StaffPrint_ColumnAndRowPolicies()
    {
        var doc = new StaffPrint.Document();
        var t = doc.AddPage().Table;
        var wide = t.AddItem(0, 0, new StaffPrint.Text("some wide text", ""));
        t.AddItem(1, 0, new StaffPrint.Text("b", ""));
        t.AddItem(2, 0, new StaffPrint.Text("c", ""));
        // Column 0 sizes to its widest text, column 1 is 100, and column 2 is expected to take the
        // rest of the 500.
        t.Columns[0].Policy = StaffPrint.Table.SizePolicy.Autosize;
        t.Columns[1].Size = 100;
        t.Rows[0].Size = 40;
        var wrapped = t.AddItem(2, 1, new StaffPrint.Text(ManyLines, ""));
        var g = NewGraphics();
        doc.PreparePrintPages(g, Bounds);
        Assert.Equal(wide.DrawedWidth(g), t.Columns[0].DrawedWidth(g), 2);
        Assert.Equal(100f, t.Columns[1].DrawedWidth(g));
        // Remaining width is 500 - 100 - width of "some wide text".
        Assert.Equal(Bounds.Width - 100 - wide.DrawedWidth(g), t.Columns[2].DrawedWidth(g), 2);
        Assert.Equal(40f, t.Rows[0].DrawedHeight(g));
        Assert.Equal(g.MeasureString(ManyLines, wrapped.Style.Font).Height, t.Rows[1].DrawedHeight(g), 2);
    }

    [Fact]
    public void StaffReport_TableOfTextAndCheckboxesPrints()
    {
        var t = new StaffReport.Table();
        // Only the width (400) is set. Row heights come from content when Print runs.
        t.Style.Size = new SizeF(400, 0);
        t.Add("Name", "fontStyle:bold", 0, 0);
        t.Add(true, 0, 1);
        t.Add("John", 1, 0);
        t.Add(false, 1, 1);
        t.Add(ManyLines, 2, 0);
        var g = NewGraphics();
        t.Print(g);
        Assert.Equal(3, t.RowCount);
        Assert.Equal(g.MeasureString(ManyLines, t.Cell(2, 0).Font).Height, t.RowHeight(2), 2);
        // The two columns split 400 evenly, giving 200.
        Assert.Equal(200f, t.ColumnWidth(1));
        Assert.True(t.RowHeight(0) > 0);
    }

    [Fact]
    public void StaffReport_FixedColumnsSpansAndNestedTables()
    {
        var t = new StaffReport.Table();
        t.Style.Size = new SizeF(400, 0);
        t.ColumnStyle(0).WidthPolicy = StaffReport.Style.SizePolicy.Auto;
        // The assertions expect the final Fixed policy, with the 100 set next, to win over the
        // earlier Auto.
        t.ColumnStyle(0).WidthPolicy = StaffReport.Style.SizePolicy.Fixed;
        t.ColumnStyle(0).Size = new SizeF(100, 0);
        t.Add("a", 0, 0);
        t.Add("b", 0, 1);
        t.Add("c", 0, 2);
        // "spans" starts in column 1 and covers columns 1 and 2.
        t.Add("spans", 1, 1).ColumnSpan = 2;
        // The nested table is expected to sit in row 2 of the outer table within a 150-wide cell.
        // This gives a third row whose height is the inner table's height at that width, and inner
        // columns of 75.
        var inner = new StaffReport.Table(t, 2, 1);
        inner.Add("x", 0, 0);
        inner.Add(true, 0, 1);
        var g = NewGraphics();
        t.Print(g);
        Assert.Equal(100f, t.ColumnWidth(0));
        // After the fixed 100, the remaining 300 is split between columns 1 and 2, giving 150
        // each.
        Assert.Equal(150f, t.ColumnWidth(1));
        Assert.Equal(3, t.RowCount);
        Assert.Equal(inner.RealHeight(g, 150), t.RowHeight(2), 2);
        Assert.Equal(75f, inner.ColumnWidth(1));
    }

    [Fact]
    public void RepTable_StyleStringsAndElementPlacement()
    {
        var s = new RepTable.Style("align:right;fontSize:12;flag;fontColor:Blue;cellBackColor:Yellow");
        // A later fontSize is expected not to replace the 12 already set. The unknown "flag" key
        // is expected to be accepted without failing.
        s.ApplyStyle("fontSize:20");
        Assert.Equal(StringAlignment.Far, s.Format.Alignment);
        Assert.Equal(12f, s.FontSize);
        Assert.Equal(Color.Blue.ToArgb(), s.CellForeColor.ToArgb());
        Assert.Equal(Color.Yellow.ToArgb(), s.CellBackColor.ToArgb());
        // A default Style has a white cell background.
        Assert.Equal(Color.White.ToArgb(), new RepTable.Style().CellBackColor.ToArgb());
        // A style string of "-" marks the style as a separator.
        Assert.True(new RepTable.Style("-").Separator);

        var e = new Mark("fontStyle:bold") { Location = new PointF(5, 6) };
        Assert.Equal(5f, e.Left);
        Assert.Equal(6f, e.Top);
        // Once Parent is set, Left and Top follow the parent cell's rectangle origin (30, 40)
        // instead of Location (5, 6).
        e.Parent = new RepTable.Table.Cell { Rectangle = new RectangleF(30, 40, 10, 10) };
        Assert.Equal(30f, e.Left);
        Assert.Equal(40f, e.Top);
        var rf = new RectangleF();
        Assert.True(e.Print(NewGraphics(), ref rf));
        Assert.Equal(FontStyle.Bold, e.Style.FontStyle);
    }

    /// <summary>
    /// Minimal concrete Element for the tests: it draws a single glyph at its resolved Left and Top
    /// and reports success.
    /// </summary>
    class Mark : RepTable.Element
    {
        public Mark(string style) : base(style) { }
        public override bool Print(Graphics g, ref RectangleF rf)
        {
            g.DrawString("V", Style.Font, Brushes.Black, Left, Top);
            return true;
        }
    }
}
