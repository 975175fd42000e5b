/*
 * Draws the same small table, a header row over two data rows that each carry a checkbox, through
 * one of four layout libraries picked by the first argument. The result lands on a 600×300 white
 * bitmap, which is saved to the second argument. Every case works inside the shared 560×260 bounds
 * at (20,20) and draws on the one Graphics. The Print1 and StaffPrint cases first lay out with
 * PreparePrintPages and then print page 0, while the RepTable case prints each element itself
 * through the nested Label and Box types.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;

// One example per library: each lays out a few text cells with a checked and an
// unchecked box and draws them into a PNG (Graphics left in pixel units).
// Usage: Examples.exe print1|staffprint|staffreport|reptable out.png [--preview]
class Examples
{
    static void Main(string[] args)
    {
        Bitmap bmp = new Bitmap(600, 300);
        using (Graphics g = Graphics.FromImage(bmp))
        {
            g.Clear(Color.White);
            RectangleF bounds = new RectangleF(20, 20, 560, 260);
            // An unrecognised first argument matches no case, so a blank white image is still
            // saved; fewer than two arguments fail with an index error.
            switch (args[0])
            {
                case "print1":
                    Print1.Document doc = new Print1.Document();
                    Print1.Table t = doc.AddPage().Table;
                    t.Append("Name", new Print1.Style("fontStyle:bold"), "Medicaid", "Active");
                    t.Append("John Smith", "12345678", true);
                    t.Append("Ann Lee", "87654321", false);
                    doc.PreparePrintPages(g, bounds);
                    doc.PrintPages[0].Print(g);
                    // The --preview flag may appear anywhere among the arguments.
                    if (Array.IndexOf(args, "--preview") >= 0)
                    {
                        doc.Pages[0].ClearSizes(); // the layout above was measured in pixels, the printer measures in inches
                        doc.Preview();
                    }
                    break;
                case "staffprint":
                    StaffPrint.Document sdoc = new StaffPrint.Document();
                    StaffPrint.Table st = sdoc.AddPage().Table;
                    string[] cells = { "Name", "Medicaid", "Active", "John Smith", "12345678", "Ann Lee", "87654321" };
                    // Cells 0 to 2 fill row 0, and later cells fill columns 0 and 1 of rows 1 and
                    // 2; for example i=5 gives column (5-3)%2=0 and row 1+(5-3)/2=2.
                    for (int i = 0; i < cells.Length; i++)
                        st.AddItem(i < 3 ? i : (i - 3) % 2, i < 3 ? 0 : 1 + (i - 3) / 2, new StaffPrint.Text(cells[i], ""));
                    // The checkboxes take column 2 of the two data rows, and AddItem grows the
                    // grid to cover them.
                    st.AddItem(2, 1, new StaffPrint.Checkbox(true, ""));
                    st.AddItem(2, 2, new StaffPrint.Checkbox(false, ""));
                    sdoc.PreparePrintPages(g, bounds);
                    sdoc.PrintPages[0].Print(g);
                    break;
                case "staffreport":
                    StaffReport.Table rt = new StaffReport.Table();
                    rt.Style.Size = new SizeF(bounds.Width, 0);
                    rt.Style.Location = bounds.Location;
                    rt.Add("Name", "fontStyle:bold", 0, 0);
                    rt.Add("Medicaid", 0, 1);
                    rt.Add("Active", 0, 2);
                    rt.Add("John Smith", 1, 0);
                    rt.Add("12345678", 1, 1);
                    rt.Add(true, 1, 2);
                    rt.Add("Ann Lee", 2, 0);
                    rt.Add("87654321", 2, 1);
                    rt.Add(false, 2, 2);
                    rt.Print(g);
                    break;
                case "reptable":
                    // The label parented to this cell takes its 200-unit rectangle width as the
                    // width of its text box.
                    RepTable.Table.Cell cell = new RepTable.Table.Cell { Rectangle = new RectangleF(20, 20, 200, 30) };
                    new Label("Name", "fontStyle:bold;align:center") { Parent = cell }.Print(g, ref bounds);
                    new Label("John Smith", "fontColor:Blue") { Location = new PointF(20, 60) }.Print(g, ref bounds);
                    new Box(true) { Location = new PointF(240, 60) }.Print(g, ref bounds);
                    new Box(false) { Location = new PointF(240, 100) }.Print(g, ref bounds);
                    break;
            }
        }
        // The file is written as PNG whatever extension args[1] has.
        bmp.Save(args[1], ImageFormat.Png);
    }

    class Label : RepTable.Element
    {
        string text_;
        public Label(string text, string style) : base(style) { text_ = text; }
        public override bool Print(Graphics g, ref RectangleF rf)
        {
            // Without a parent the text box is 200 wide; it is always 30 high, and DrawString
            // wraps or clips the text inside that rectangle.
            RectangleF r = new RectangleF(Left, Top, Parent != null ? Parent.Rectangle.Width : 200, 30);
            using (Brush brush = new SolidBrush(Style.CellForeColor)) g.DrawString(text_, Style.Font, brush, r, Style.Format);
            return true;
        }
    }

    class Box : RepTable.Element
    {
        bool checked_;
        public Box(bool check) { checked_ = check; }
        public override bool Print(Graphics g, ref RectangleF rf)
        {
            // The box is a 16×16 square at the element's top-left corner; a checked box adds a "V"
            // 2 units in from the left edge.
            g.DrawRectangle(Pens.Black, Left, Top, 16, 16);
            if (checked_) g.DrawString("V", Style.Font, Brushes.Black, Left + 2, Top);
            return true;
        }
    }
}
