/*
 * Lays out and draws a grid of cells with GDI+. A Table holds cells keyed by row and column, sizes
 * its columns and rows, and prints each cell at offsets summed from those sizes. Cells register
 * themselves with their table in the Cell constructor, which grows its dimensions; a Table can
 * itself be a cell of another table. Layout must run before printing: CalculateWidth shares the
 * width among columns and widens columns for cells whose minimum does not fit, then
 * CalculateHeight derives row heights and recurses into nested tables. A root Table's Print starts
 * this from its Style.Size.Width, and later width and position queries read the cached column and
 * row lists.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Drawing;

namespace StaffReport
{
    public class Style
    {
        /// <summary>
        /// Only "far", "near" and "center" change the alignment; any other align value keeps the
        /// StringFormat default.
        /// </summary>
        public StringFormat Format
        {
            get
            {
                StringFormat f = new StringFormat();
                if (values_.ContainsKey("align"))
                {
                    switch (values_["align"])
                    {
                        case "far": f.Alignment = StringAlignment.Far; break;
                        case "near": f.Alignment = StringAlignment.Near; break;
                        case "center": f.Alignment = StringAlignment.Center; break;
                    }
                }
                return f;
            }
        }

        /// <summary>
        /// A missing key and an unknown value both give Auto.
        /// </summary>
        private SizePolicy ParseSizePolicy(string key)
        {
            SizePolicy val = SizePolicy.Auto;

            if (values_.ContainsKey(key))
            {
                switch (values_[key])
                {
                    case "max":
                        val = SizePolicy.Maximum;
                        break;
                    case "fixed":
                        val = SizePolicy.Fixed;
                        break;
                    case "auto":
                        val = SizePolicy.Auto;
                        break;
                }
            }
            return val;
        }

        /// <summary>
        /// Unlike ApplyStyle, this always overwrites the stored value, so assigning WidthPolicy or
        /// HeightPolicy replaces a policy that came from a style string.
        /// </summary>
        private void SetSizePolicy(string key, SizePolicy value)
        {
            string val = "";
            switch (value)
            {
                case SizePolicy.Auto:
                    val = "auto";
                    break;
                case SizePolicy.Fixed:
                    val = "fixed";
                    break;
                case SizePolicy.Maximum:
                    val = "max";
                    break;

            }
            values_[key] = val;
        }

        public SizePolicy WidthPolicy
        {
            get
            {
                return ParseSizePolicy("wpolicy");
                
            }
            set
            {
                SetSizePolicy("wpolicy", value);
            }
        }

        public SizePolicy HeightPolicy
        {
            get
            {
                return ParseSizePolicy("hpolicy");

            }
            set
            {
                SetSizePolicy("hpolicy", value);
            }
        }

        /// <summary>
        /// Size and Location are plain fields outside values_, so ApplyStyle and the copy
        /// constructor carry only keyed settings. A style built from another, such as a new row or
        /// column style, starts with zero size and position.
        /// </summary>
        public SizeF Size = new SizeF(0, 0);
        public PointF Location = new PointF(0,0);

        private Dictionary<string, string> values_ = new Dictionary<string, string>();

        public enum SizePolicy
        {
            Fixed,
            Auto,
            Maximum
        }

        public Style()
        {
        }

        public Style(string style)
        {
            this.ApplyStyle(style);
        }

        public Style(Style style)
        {
            this.ApplyStyle(style);
        }

        /// <summary>
        /// Segments are split on ';' and then on ':', with key and value trimmed. A segment without
        /// a colon is skipped and "a:b:c" keeps only "b". Keys already present are never replaced,
        /// so applying "align:near" after "align:center" leaves center.
        /// </summary>
        public void ApplyStyle(string style)
        {
            if (style != null && style.Length > 0)
            {
                string[] words = style.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string w in words)
                {
                    string[] ww = w.Split(new char[] { ':' });
                    if (ww.Length > 1 && !values_.ContainsKey(ww[0].Trim()))
                    {
                        values_[ww[0].Trim()] = ww[1].Trim();
                    }
                }
            }
        }
        /// <summary>
        /// Fills in only the keys this style lacks, which gives the receiver precedence over the
        /// argument.
        /// </summary>
        public void ApplyStyle(Style style)
        {
            foreach (string k in style.values_.Keys)
            {
                if (!values_.ContainsKey(k))
                {
                    values_[k] = style.values_[k];
                }
            }
        }
        public System.Drawing.FontStyle FontStyle
        {
            get
            {
                FontStyle style = System.Drawing.FontStyle.Regular;
                if (values_.ContainsKey("fontStyle"))
                {
                    // Only one value is matched, so "bold,italic" falls through to Regular. Only
                    // exactly "bold" or "italic", in any letter case, changes the result.
                    switch (values_["fontStyle"].ToLower())
                    {
                        case "bold":
                            style = System.Drawing.FontStyle.Bold;
                            break;
                        case "italic":
                            style = FontStyle.Italic;
                            break;
                    }

                }
                return style;
            }
        }

        public string FontFamilyName
        {
            get
            {
                string family = "Tahoma";
                if( values_.ContainsKey("fontFamily"))
                {
                    family = values_["fontFamily"];
                }
                return family;
            }
        }

        public float FontSize
        {
            get
            {
                float size = 10;
                if (values_.ContainsKey("fontSize"))
                {
                    // The invariant culture means "10.5" is read with a dot on any locale.
                    // Non-numeric text makes Convert.ToSingle throw.
                    size = Convert.ToSingle(values_["fontSize"], CultureInfo.InvariantCulture);
                }
                return size;
            }
        }

        public Font Font
        {
            get
            {
                return new Font(this.FontFamilyName, this.FontSize, this.FontStyle);
            }
        }

    }


    public class Text : Cell 
    {
        private string text_ = "";

        public Text(string text, Table t, int row, int col) :
            base(t, row, col)
        {
            text_ = text;
        }
        /// <summary>
        /// A Fixed width policy uses the cell's own Style.Size.Width. Otherwise the widths of every
        /// column the cell spans are summed, which needs the column widths already computed by
        /// CalculateWidth. For example, column widths 1.5 and 2 with a ColumnSpan of 2 starting at
        /// the first give 3.5.
        /// </summary>
        public override float RealWidth(System.Drawing.Graphics g)
        {
            float w = 0;

            Style st = this.Style;
            if (st.WidthPolicy == Style.SizePolicy.Fixed)
            {
                w = st.Size.Width;
            }
            else
            {
                for (int i = base.Column; i < base.Column + this.ColumnSpan; i++)
                {
                    w += parent_.ColumnWidth(i);
                }
            }

            return w;
        }

        /// <summary>
        /// Only a fixed width imposes a minimum; other text reports 0 because it can wrap to any
        /// width.
        /// </summary>
        public override float MinimumWidth(Graphics g)
        {
            float w = 0;
            if (this.Style.WidthPolicy == Style.SizePolicy.Fixed)
            {
                w = this.Style.Size.Width;
            }
            return w;
        }

        /// <summary>
        /// The widest the text needs is its unwrapped single-line width, raised to the fixed width
        /// when that is larger.
        /// </summary>
        public override float MaximumWidth(Graphics g)
        {
            float w = 0;
            if (this.Style.WidthPolicy == Style.SizePolicy.Fixed)
            {
                w = this.Style.Size.Width;
            }
            float maxw = g.MeasureString(text_, Font).Width;
            if (maxw > w) w = maxw;
            return w;
        }

        public override float RealHeight(System.Drawing.Graphics g, float w)
        {
            // Measuring against the given width with unbounded height gives the height of the
            // wrapped text.
            float h = g.MeasureString(text_, Font, new SizeF(w, float.MaxValue)).Height;

            return h;
        }

        /// <summary>
        /// The font comes from the merged RealStyle, while the StringFormat is read from the cell's
        /// own Style; the text is drawn in black.
        /// </summary>
        public override void Print(System.Drawing.Graphics g)
        {
            float width = this.RealWidth(g);
            float height = this.RealHeight(g, width);
            float x = this.RealLeft(g);
            float y = this.RealTop(g);
            RectangleF rf = new RectangleF(x, y, width, height);

            g.DrawString(text_, Font, Brushes.Black, rf, Style.Format);
        }

    }

    public class CheckBox : Cell
    {
        private bool val_ = false;
        /// <summary>
        /// These keys are set before the caller's style. Because ApplyStyle never replaces a key, a
        /// style passed through Table.Add cannot change the bold weight or the centred alignment.
        /// </summary>
        public CheckBox(bool v, Table t, int row, int col) :
            base(t, row, col)
        {
            val_ = v;
            this.Style.ApplyStyle("fontStyle:bold;align:center");
        }

        public override float MinimumWidth(Graphics g)
        {
            return GetSize(g);
        }

        public override float MaximumWidth(Graphics g)
        {
            return GetSize(g);
        }

        public override float RealWidth(System.Drawing.Graphics g)
        {
            return GetSize(g);
        }

        public override float RealHeight(System.Drawing.Graphics g, float w)
        {
            return GetSize(g);
        }

        /// <summary>
        /// The box is a square whose side equals the line height of "v" in the cell's font. Both
        /// widths and the height therefore report this value whatever width is offered.
        /// </summary>
        private float GetSize(System.Drawing.Graphics g)
        {
            float w = 0;
            string text = "v";
            w = g.MeasureString(text, Font).Height;
            return w;

        }
        public override void Print(System.Drawing.Graphics g)
        {
            float width = this.RealWidth(g);
            float height = this.RealHeight(g, width);
            float x = this.RealLeft(g);
            float y = this.RealTop(g);
            RectangleF rf = new RectangleF(x, y, width, height);
            // A thin outline is always drawn; the mark appears only when the value is true.
            using (Pen pen = new Pen(Brushes.Black, 0.01f)) g.DrawRectangle(pen, x, y, width, height);
            if (val_)
            {
                g.DrawString("v", Font, Brushes.Black, rf, Style.Format);
            }

        }
    }


    /// <summary>
    /// Base of every grid element. It holds its table, its row and column, its spans and its own
    /// style, and derives its position from the table's cached column widths and row heights.
    /// </summary>
    public abstract class Cell
    {
        private Style style_ = new Style();
        protected Table parent_ = null;
        private int row_ = -1;
        private int col_ = -1;

        public abstract void Print(System.Drawing.Graphics g);
        public abstract float RealWidth(System.Drawing.Graphics g);
        public abstract float RealHeight(System.Drawing.Graphics g, float w);

        public Font Font
        {
            get
            {
                return RealStyle.Font;
            }
        }

        private RectangleF Rectangle(Graphics g)
        {
            RectangleF r = new RectangleF(RealLeft(g), RealTop(g), RealWidth(g), RealHeight(g, RealWidth(g)));
            return r;
        }

        public Style Style
        {
            get
            {
                return style_;
            }
        }

        /// <summary>
        /// Builds a fresh merged style on each read, applying in order the cell's own keys, its row
        /// style, its column style, the table's default column style and the table's merged style.
        /// The last step recurses up through enclosing tables. Earlier keys win, so a cell with
        /// fontSize:12 in a row with fontSize:14;fontStyle:bold ends up size 12 and bold.
        /// </summary>
        public Style RealStyle
        {
            get
            {
                Style s = new Style(style_);
                if (parent_ != null)
                {
                    s.ApplyStyle(parent_.RowStyle(row_));
                    s.ApplyStyle(parent_.ColumnStyle(col_));
                    s.ApplyStyle(parent_.DefaultColumnStyle);
                    s.ApplyStyle(parent_.RealStyle);
                }
                return s;
            }
        }

        private int colspan_ = 1;
        private int rowspan_ = 1;

        /// <summary>
        /// The table must be non-null, because the cell registers itself through Add straight away.
        /// This happens before the derived constructor's body runs.
        /// </summary>
        public Cell(Table t, int row, int col)
        {
            row_ = row;
            col_ = col;
            parent_ = t;
            parent_.Add(this);
        }

        public int Row
        {
            get
            {
                return row_;
            }
        }

        public int Column
        {
            get
            {
                return col_;
            }
        }

        public int RowSpan
        {
            get
            {
                return rowspan_;
            }
            // Values below 1 are ignored. A span reaching past the table grows it: row 3 with
            // RowSpan 2 needs 5 rows. Growing never removes cells.
            set
            {
                if (value >= 1)
                {
                    rowspan_ = value;
                    if (parent_ != null && parent_.RowCount < row_ + rowspan_)
                    {
                        parent_.SetRowCount(row_ + rowspan_);
                    }
                }
            }
        }

        public int ColumnSpan
        {
            get
            {
                return colspan_;
            }
            // Same rule as RowSpan, applied to columns.
            set
            {
                if (value >= 1)
                {
                    colspan_ = value;
                    if (parent_ != null && parent_.ColumnCount < col_ + colspan_)
                    {
                        parent_.SetColumnCount(col_ + colspan_);
                    }
                }
            }
        }

        /// <summary>
        /// Used by a root table: it sits at row and column 0 with no parent, so only its
        /// Style.Location offsets it.
        /// </summary>
        public Cell()
        {
            row_ = 0;
            col_ = 0;
        }

        public abstract float MinimumWidth(Graphics g);

        public abstract float MaximumWidth(Graphics g);

        
        /// <summary>
        /// Sums the style's X offset, the table's own left and the widths of every column before
        /// this one. For example, column widths 1 and 2 with Column 2 and a table left of 0.5 give
        /// 3.5 plus the offset.
        /// </summary>
        protected float RealLeft(System.Drawing.Graphics g)
        {
            float l = style_.Location.X;
            if (parent_ != null)
            {
                l += parent_.RealLeft(g);
                for (int i = 0; i < Column; i++)
                {
                    l += parent_.ColumnWidth(i);
                }
            }
            return l;
        }

        /// <summary>
        /// Same summation, using the row heights above this row.
        /// </summary>
        protected float RealTop(System.Drawing.Graphics g)
        {
            float l = style_.Location.Y;
            if (parent_ != null)
            {
                l += parent_.RealTop(g);
                for (int i = 0; i < Row; i++)
                {
                    l += parent_.RowHeight(i);
                }
            }
            return l;
        }
    }

    public class Table : Cell
    {
        /// <summary>
        /// The Text constructor registers the cell at row, col and replaces any cell already stored
        /// there. The style string is then applied to the cell's own Style.
        /// </summary>
        public Cell Add(string text, string style, int row, int col)
        {
            Cell c = new Text(text, this, row, col);
            c.Style.ApplyStyle(style);
            return c;
        }
        public Cell Add(string text, int row, int col)
        {
            return Add(text, "", row, col);
        }
        public Cell Add(bool b, string style, int row, int col)
        {
            Cell c = new CheckBox(b, this, row, col);
            c.Style.ApplyStyle(style);
            return c;
        }
        public Cell Add(bool b, int row, int col)
        {
            return Add(b, "", row, col);
        }

        /// <summary>
        /// A root or fixed-width table reports its Style.Size.Width. Otherwise each column takes
        /// its fixed width or the largest minimum among cells starting in it, and the columns are
        /// summed. A spanning cell counts entirely against its first column.
        /// </summary>
        public override float MinimumWidth(Graphics g)
        {
            float w = 0;
            if (parent_ == null || this.Style.WidthPolicy == Style.SizePolicy.Fixed)
            {
                w = this.Style.Size.Width;
            }
            else
            {
                List<float> cols = new List<float>();
                for (int i = 0; i < this.ColumnCount; i++)
                {
                    cols.Add(0);
                    if (this.ColumnStyle(i).WidthPolicy == Style.SizePolicy.Fixed)
                    {
                        cols[i] = this.ColumnStyle(i).Size.Width;
                    }
                }
                foreach (Cell c in cells_.Values)
                {
                    if (this.ColumnStyle(c.Column).WidthPolicy != Style.SizePolicy.Fixed)
                    {
                        float cw = c.MinimumWidth(g);
                        if (cols[c.Column] < cw) cols[c.Column] = cw;
                    }

                }
                foreach (float c in cols)
                {
                    w += c;
                }

            }
            return w;
        }

        /// <summary>
        /// Uses the same column rule with each cell's maximum, then raises the result to at least
        /// MinimumWidth.
        /// </summary>
        public override float MaximumWidth(Graphics g)
        {
            float w = 0;
            if (parent_ == null || this.Style.WidthPolicy == Style.SizePolicy.Fixed)
            {
                w = this.Style.Size.Width;
            }
            else
            {
                List<float> cols = new List<float>();
                for (int i = 0; i < this.ColumnCount; i++)
                {
                    cols.Add(0);
                    if (this.ColumnStyle(i).WidthPolicy == Style.SizePolicy.Fixed)
                    {
                        cols[i] = this.ColumnStyle(i).Size.Width;
                    }
                }
                foreach (Cell c in cells_.Values)
                {
                    if (this.ColumnStyle(c.Column).WidthPolicy != Style.SizePolicy.Fixed)
                    {
                        float cw = c.MaximumWidth(g);
                        if (cols[c.Column] < cw) cols[c.Column] = cw;
                    }

                }
                foreach (float c in cols)
                {
                    w += c;
                }

            }

            float minWidth = this.MinimumWidth(g);
            if (w < minWidth) w = minWidth;

            return w;
        }

        private List<float> columnsWidth_ = new List<float>();
        private List<float> rowHeight_ = new List<float>();
        private float colSpace = 0.02f;
        private float rowSpace = 0.02f;

        /// <summary>
        /// Fixed columns take their Size.Width out of w, and the remainder is split evenly among
        /// the other columns; when nothing remains, those stay at 0. Example: w 10 and three
        /// columns with the first fixed at 2 give 2, 4, 4. Cell minimums are fitted next, and row
        /// heights are computed last.
        /// </summary>
        public void CalculateWidth(Graphics g, float w)
        {
            float total = w;
            float flexiblecols = 0;
            columnsWidth_.Clear();
            for (int i = 0; i < this.ColumnCount; i++)
            {
                Style cs = this.ColumnStyle(i);
                columnsWidth_.Add(0);
                if (cs.WidthPolicy == Style.SizePolicy.Fixed)
                {
                    columnsWidth_[i] = cs.Size.Width;
                    total -= columnsWidth_[i];
                }
                else
                {
                    flexiblecols++;
                }

            }

            if (flexiblecols > 0 && total > 0)
            {
                for (int i = 0; i < this.ColumnCount; i++)
                {
                    Style cs = this.ColumnStyle(i);
                    if (cs.WidthPolicy != Style.SizePolicy.Fixed)
                    {
                        columnsWidth_[i] = total / flexiblecols;
                    }
                }


            }


            // Each cell's minimum, less any fixed columns it spans, is compared with the flexible
            // width it spans. A shortfall is added evenly to the spanned flexible columns and
            // taken evenly from the other flexible ones, so the total is kept. Continuing the
            // example, a cell in column 1 needing 5 turns 2, 4, 4 into 2, 5, 3. Each cell works on
            // the widths left by the cells before it.
            foreach (Cell c in cells_.Values)
            {
                float cw = c.MinimumWidth(g);
                int maximum = 0;
                float c_width = 0;
                for (int i = c.Column; i < c.Column + c.ColumnSpan; i++)
                {
                    if (ColumnStyle(i).WidthPolicy == Style.SizePolicy.Fixed)
                    {
                        cw -= columnsWidth_[i];
                    }
                    else
                    {
                        c_width += columnsWidth_[i];
                        maximum++;
                    }
                }
                if (maximum > 0 && c_width < cw && cw > 0)
                {
                    float w_flex = cw - c_width;

                    for (int i = 0; i < this.ColumnCount; i++)
                    {
                        Style cs = this.ColumnStyle(i);
                        if (cs.WidthPolicy != Style.SizePolicy.Fixed)
                        {
                            if (i >= c.Column && i < c.Column + c.ColumnSpan)
                            {
                                columnsWidth_[i] += w_flex / maximum;
                            }
                            else
                            {
                                // Reached only when some flexible column lies outside the span, so
                                // flexiblecols - maximum is at least 1 here.
                                columnsWidth_[i] -= w_flex / (flexiblecols - maximum);
                            }
                        }
                    }

                }
            }
            this.CalculateHeight(g);

        }
        private void CalculateHeight(System.Drawing.Graphics g)
        {
            rowHeight_.Clear();
            for (int i = 0; i < this.RowCount; i++)
            {
                rowHeight_.Add(0);
            }

            foreach (Cell c in cells_.Values)
            {
                float h = 0;
                float w = 0;
                for (int i = c.Column; i < c.Column + c.ColumnSpan; i++)
                {
                    w += this.columnsWidth_[i];
                }
                // A nested table is laid out with its span's width before its height is read,
                // because its RealHeight sums its own row heights.
                if (c is Table) (c as Table).CalculateWidth(g, w);
                // The height is spread evenly over the spanned rows, and each row keeps its
                // tallest share. A cell 30 high over 2 rows makes each row at least 15.
                h = c.RealHeight(g, w) / c.RowSpan;
                for (int i = c.Row; i < c.Row + c.RowSpan; i++)
                {
                    if (this.rowHeight_[i] < h) this.rowHeight_[i] = h;
                }
            }


        }

        public override void Print(System.Drawing.Graphics g)
        {

            // Only the root table starts layout; nested tables were already laid out by their
            // parent's CalculateHeight.
            if (parent_ == null)
            {
                this.CalculateWidth(g, this.Style.Size.Width);
            }
            float width = this.RealWidth(g);
            float height = this.RealHeight(g, width);
            float x = this.RealLeft(g);
            float y = this.RealTop(g);

            using (Pen pen = new Pen(Brushes.Black, 0.01f)) g.DrawRectangle(pen, x, y, width, height);


            // Nested Table cells print recursively, drawing their own outline and cells.
            foreach (Cell c in cells_.Values)
            {
                c.Print(g);

            }


        }

        public float ColumnWidth(int col)
        {
            return this.columnsWidth_[col];
        }

        public float RowHeight(int row)
        {
            return this.rowHeight_[row];
        }

        public override float RealWidth(System.Drawing.Graphics g)
        {
            float w = 0;
            Style.SizePolicy p = this.Style.WidthPolicy;
            // A root table always reports its Style.Size.Width, even when its columns sum to
            // something else.
            if (p == Style.SizePolicy.Fixed || parent_ == null)
            {
                w = this.Style.Size.Width;
            }
            else
            {

                for (int i = 0; i < this.ColumnCount; i++)
                {
                    float cw = ColumnWidth(i);
                    w += cw;
                }

            }

            return w;
        }

        /// <summary>
        /// The offered width is not used; the result is the sum of the cached row heights.
        /// </summary>
        public override float RealHeight(System.Drawing.Graphics g, float w)
        {
            float h = 0;

            for (int i = 0; i < RowCount; i++)
            {
                float rh = RowHeight(i);

                h += rh;
            }
            return h;
        }

        private Dictionary<string, Cell> cells_ = new Dictionary<string, Cell>();

        private Dictionary<int, Style> rowStyles = new Dictionary<int, Style>();
        private Dictionary<int, Style> colStyles = new Dictionary<int, Style>();

        private Style defaultRowStyle_ = new Style();
        public Style DefaultCellStyle { get { return defaultCellStyle_; } }
        public Style DefaultRowStyle { get { return defaultRowStyle_; } }
        private Style defaultColumnStyle_ = new Style();
        public Style DefaultColumnStyle { get { return defaultColumnStyle_; } }
        private Style defaultCellStyle_ = new Style();

        private int rowCount_ = 0;
        private int colCount_ = 0;

        public Table(Table parent, int row, int col) :
            base(parent, row, col)
        {

        }
        public Table()
        {
        }

        /// <summary>
        /// Created on first request from the default row style's keys, so keys added to the default
        /// later do not reach rows already requested. ColumnStyle works the same way, and layout
        /// queries that call it create entries as a side effect.
        /// </summary>
        public Style RowStyle(int row)
        {
            if (!rowStyles.ContainsKey(row))
            {
                rowStyles[row] = new Style(DefaultRowStyle);
            }
            return rowStyles[row];
        }

        public Style ColumnStyle(int col)
        {
            if (!colStyles.ContainsKey(col))
            {
                colStyles[col] = new Style(DefaultColumnStyle);
            }
            return colStyles[col];
        }

        /// <summary>
        /// Keys look like "2,3" for row 2, column 3.
        /// </summary>
        private string CellKey(int row, int col)
        {
            return string.Format("{0},{1}", row, col);
        }

        /// <summary>
        /// Returns null when no cell is stored at those coordinates.
        /// </summary>
        public Cell Cell(int row, int col)
        {
            string key = CellKey(row, col);
            return (cells_.ContainsKey(key)) ? cells_[key] : null;
        }
        /// <summary>
        /// Counts only grow here, to one past the largest row and column seen. A cell at occupied
        /// coordinates replaces the previous one.
        /// </summary>
        public Cell Add(Cell cell)
        {
            cells_[CellKey(cell.Row, cell.Column)] = cell;
            int nr = (this.RowCount <= cell.Row) ? cell.Row + 1 : this.RowCount;
            int nc = (this.ColumnCount <= cell.Column) ? cell.Column + 1 : this.ColumnCount;
            this.SetDimension(nr, nc);
            return cell;
        }

        public int RowCount { get { return rowCount_; } }
        public int ColumnCount { get { return colCount_; } }

        /// <summary>
        /// Shrinking drops every cell whose row or column falls outside the new bounds. Cached
        /// widths and heights stay as they are until the next CalculateWidth.
        /// </summary>
        public void SetDimension(int row, int col)
        {
            rowCount_ = row;
            colCount_ = col;
            AdjustMatrix();
        }

        public void SetRowCount(int row)
        {
            rowCount_ = row;

            AdjustMatrix();
        }

        public void SetColumnCount(int col)
        {
            colCount_ = col;

            AdjustMatrix();

        }

        private void AdjustMatrix()
        {
            // Keys are collected first because removing from cells_ while enumerating its values
            // would throw.
            List<string> keysToDelete = new List<string>();
            foreach (Cell c in cells_.Values)
            {
                if (c.Row >= rowCount_ || c.Column >= colCount_)
                {
                    keysToDelete.Add(CellKey(c.Row, c.Column));
                }
            }
            foreach (string key in keysToDelete)
            {
                cells_.Remove(key);
            }
        }

    }


}
