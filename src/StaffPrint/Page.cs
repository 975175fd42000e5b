/*
 * Lays items out on a grid that fills a page's Bounds and collects their print items. A Page owns
 * one Table. AddItem places an item at a column and row and grows the column and row lists to
 * cover its span, and at print time items ask the table for cell rectangles. Column widths and row
 * heights come from the shared Line logic. A line's start is the sum of its earlier siblings'
 * sizes, and its size follows its SizePolicy. The size is cached in Measured on first use, so
 * later changes to Bounds, sizes or items do not move a line already measured.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace StaffPrint
{
    /// <summary>
    /// 文档的一页: 在 Bounds 内排列表格中的元素
    /// </summary>
    public class Page
    {
        /// <summary>
        /// The table's left, top, width and height are exactly these bounds.
        /// </summary>
        public RectangleF Bounds;
        public Table Table { get { return table_; } }

        /// <summary>
        /// 排版得到此页的打印项
        /// </summary>
        public PreparedPrint.Page PrintPage(Graphics gr)
        {
            var pg = new PreparedPrint.Page();
            // Print items are gathered in the order the items were added.
            foreach (Item it in table_.Items)
            {
                foreach (PreparedPrint.Item pi in it.PrintItems(gr))
                {
                    pg.AddItem(pi);
                }
            }
            return pg;
        }

        private Table table_;

        public Page()
        {
            table_ = new Table(this);
        }
    }

    /// <summary>
    /// 充满页面的表格, 列宽和行高按各自的策略计算
    /// </summary>
    public class Table
    {
        public Table(Page page)
        {
            page_ = page;
        }

        private Page page_;
        private List<Column> columns_ = new List<Column>();
        private List<TableRow> rows_ = new List<TableRow>();
        private List<Item> items_ = new List<Item>();
        private Dictionary<string, RectangleStyle> cellStyles_ = new Dictionary<string, RectangleStyle>();

        public List<Column> Columns { get { return columns_; } }
        public List<TableRow> Rows { get { return rows_; } }
        public List<Item> Items { get { return items_; } }

        public float DrawedLeft(Graphics gr) { return page_.Bounds.Left; }
        public float DrawedTop(Graphics gr) { return page_.Bounds.Top; }
        public float DrawedWidth(Graphics gr) { return page_.Bounds.Width; }
        public float DrawedHeight(Graphics gr) { return page_.Bounds.Height; }

        public Item AddItem(int col, int row, Item it)
        {
            // The item is attached and the grid grown before it joins the list; for example,
            // column 2 and row 1 with spans of 1 leave at least 3 columns and 2 rows.
            it.Table = this;
            AddRows(row + it.RowSpan - 1);
            AddColumns(col + it.ColSpan - 1);
            it.Col = col;
            it.Row = row;
            items_.Add(it);
            return it;
        }
        public void AddRows(int row)
        {
            while (rows_.Count < row + 1) rows_.Add(new TableRow(this));
        }
        public void AddColumns(int col)
        {
            while (columns_.Count < col + 1) columns_.Add(new Column(this));
        }

        public RectangleStyle GetCellStyle(int col, int row)
        {
            // The underscore keeps pairs such as (1,12) and (11,2) apart as "1_12" and "11_2"; a
            // style is created and kept on first request.
            var k = col + "_" + row;
            if (!cellStyles_.ContainsKey(k)) cellStyles_[k] = new RectangleStyle();
            return cellStyles_[k];
        }

        /// <summary>
        /// The ranges col..col1 and row..row1 are inclusive: with columns of 100 starting at 20,
        /// columns 1 to 2 give x 120 and width 200.
        /// </summary>
        public RectangleF GetCellRectangle(int col, int row, int col1, int row1, Graphics gr)
        {
            float x1 = Columns[col].DrawedLeft(gr);
            float x2 = Columns[col1].DrawedLeft(gr) + Columns[col1].DrawedWidth(gr);
            float y1 = Rows[row].DrawedTop(gr);
            float y2 = Rows[row1].DrawedTop(gr) + Rows[row1].DrawedHeight(gr);
            return new RectangleF(x1, y1, x2 - x1, y2 - y1);
        }

        public enum SizePolicy
        {
            Fixed = 1,      // 固定尺寸
            Grow = 2,       // 不小于固定尺寸, 随内容增长
            Autosize = 3,   // 内容决定尺寸
            Percent = 4,    // 按比例分配表格剩余的尺寸
        }

        /// <summary>
        /// 列 (horizontal) 和行 (vertical) 共用的尺寸计算
        /// </summary>
        public abstract class Line
        {
            protected Line(Table table) { table_ = table; }
            protected Table table_;
            protected abstract List<Line> Siblings { get; }
            protected abstract float TableStart(Graphics gr);
            protected abstract float TableSize(Graphics gr);
            protected abstract float ItemSize(Item it, Graphics gr);
            protected abstract int ItemStart(Item it);
            protected abstract int ItemSpan(Item it);

            /// <summary>
            /// Once set, this value is what DrawedSize returns, whatever Policy or Size say; it
            /// must go back to null before the line is measured again.
            /// </summary>
            public FloatEx Measured = null;
            /// <summary>
            /// Columns keep Percent by default, and rows switch to Autosize in their constructor.
            /// </summary>
            public SizePolicy Policy = SizePolicy.Percent;
            /// <summary>
            /// This is the weight of a Percent line in the space it shares; 0 counts as 1.
            /// </summary>
            public int ExtendFactor = 1;
            private float size_ = 0f;
            public float Size
            {
                get { return size_; }
                // Setting Size forces Fixed, so a Grow minimum must be set before Policy is
                // changed to Grow.
                set { size_ = value; Policy = SizePolicy.Fixed; }
            }
            /// <summary>
            /// Siblings builds a fresh list on each call, so Index costs a scan of all siblings.
            /// </summary>
            public int Index { get { return Siblings.IndexOf(this); } }

            public float DrawedStart(Graphics gr)
            {
                float res = TableStart(gr);
                // For example, columns of 100 and 150 after a table left of 20 put the third
                // column at 270.
                for (int i = 0; i < Index; i++) res += Siblings[i].DrawedSize(gr);
                return res;
            }

            /// <summary>
            /// Each item covering this line claims its content size, less the drawn size of Fixed
            /// lines and the minimum Size of Grow lines in its span. The remainder is shared evenly
            /// among the span's Grow and Autosize lines, and the result is the largest claim, never
            /// below min. An item 150 wide over a Fixed 50 column and an Autosize column gives 100;
            /// over two Autosize columns it gives 75 each. Percent lines in the span are neither
            /// subtracted nor counted.
            /// </summary>
            private float GrowSize(float min, Graphics gr)
            {
                float max = min;
                foreach (Item it in table_.items_)
                {
                    if (ItemStart(it) > Index || ItemStart(it) + ItemSpan(it) - 1 < Index) continue;
                    float s = ItemSize(it, gr);
                    int t = 0;
                    for (int i = ItemStart(it); i <= ItemStart(it) + ItemSpan(it) - 1; i++)
                    {
                        var p = Siblings[i].Policy;
                        if (p == SizePolicy.Fixed) s -= Siblings[i].DrawedSize(gr);
                        else if (p == SizePolicy.Grow) { s -= Siblings[i].Size; ++t; }
                        else if (p == SizePolicy.Autosize) ++t;
                    }
                    if (t > 0) s /= t;
                    if (s > max) max = s;
                }
                return max;
            }

            public float DrawedSize(Graphics gr)
            {
                // Measuring a Percent line also measures every non-Percent sibling, which fills
                // their caches as well.
                if (Measured != null) return Measured.Value;
                float res = 0f;
                switch (Policy)
                {
                    case SizePolicy.Fixed: res = size_; break;
                    case SizePolicy.Grow: res = GrowSize(size_, gr); break;
                    case SizePolicy.Autosize: res = GrowSize(0f, gr); break;
                    case SizePolicy.Percent:
                        int partTotal = 0;
                        // A width of 560 with a Fixed 100 column and Percent columns of factor 1
                        // and 3 leaves 460, split as 115 and 345; three plain Percent columns get
                        // 186.67 each.
                        float s = TableSize(gr);
                        foreach (var l in Siblings)
                        {
                            if (l.Policy == SizePolicy.Percent) partTotal += l.ExtendFactor == 0 ? 1 : l.ExtendFactor;
                            else s -= l.DrawedSize(gr);
                        }
                        res = (ExtendFactor == 0 ? 1 : ExtendFactor) * s / partTotal;
                        break;
                }
                Measured = new FloatEx(res);
                return res;
            }
        }

        public class Column : Line
        {
            public Column(Table table) : base(table) { }
            protected override List<Line> Siblings { get { return table_.columns_.ConvertAll(c => (Line)c); } }
            protected override float TableStart(Graphics gr) { return table_.DrawedLeft(gr); }
            protected override float TableSize(Graphics gr) { return table_.DrawedWidth(gr); }
            protected override float ItemSize(Item it, Graphics gr)
            {
                // An item sized by its parent cannot also size a content-based column, so
                // measuring a Grow or Autosize column it spans throws.
                if (it.WidthPolicy == Item.SizePolicy.ExtendByParent)
                    throw new Exception("Content depended width of item requested, but  item is parent depended");
                return it.DrawedWidth(gr);
            }
            protected override int ItemStart(Item it) { return it.Col; }
            protected override int ItemSpan(Item it) { return it.ColSpan; }
            public float DrawedLeft(Graphics gr) { return DrawedStart(gr); }
            public float DrawedWidth(Graphics gr) { return DrawedSize(gr); }
        }

        public class TableRow : Line
        {
            public TableRow(Table table) : base(table) { Policy = SizePolicy.Autosize; }
            protected override List<Line> Siblings { get { return table_.rows_.ConvertAll(r => (Line)r); } }
            protected override float TableStart(Graphics gr) { return table_.DrawedTop(gr); }
            protected override float TableSize(Graphics gr) { return table_.DrawedHeight(gr); }
            protected override float ItemSize(Item it, Graphics gr)
            {
                if (it.HeightPolicy == Item.SizePolicy.ExtendByParent)
                    throw new Exception("Content depended height of item requested, but  item is parent depended");
                return it.DrawedHeight(gr);
            }
            protected override int ItemStart(Item it) { return it.Row; }
            protected override int ItemSpan(Item it) { return it.RowSpan; }
            public float DrawedTop(Graphics gr) { return DrawedStart(gr); }
            public float DrawedHeight(Graphics gr) { return DrawedSize(gr); }
        }
    }
}
