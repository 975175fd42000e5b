/*
 * Lays out printable items in a grid of rows and columns and resolves each row's and column's size
 * from its policy. Items are placed through Add, Append, Insert or AddItem, which grow the grid as
 * needed and store each item under a key built from its anchor row's and column's GUID keys. Sizes
 * flow from the table to its columns and rows and down to the items they hold, and each result is
 * cached in W or H until ClearSizes resets it. Positions come from adding the widths of earlier
 * columns, or heights of earlier rows, to the table's drawn left or top, offset by the page bounds
 * when the table belongs to a page. Nested tables are items themselves, and a table with
 * ExtendByParent takes its size from its parent's cell rectangle. Policy combinations that would
 * make two sizes depend on each other throw an exception.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace Print1
{
    public class Table : Item
    {
        public Table TakePage(ref float top, ref Table last, RectangleF bounds, Graphics gr)
        {
            Table tbl = new Table();





            return tbl;
        }

        /// <summary>
        /// Resets the cached sizes of every column, row and item of this table and of the tables
        /// nested in it. DrawedWidth and DrawedHeight return a cached value whenever one is set, so
        /// call this after content or size settings change.
        /// </summary>
        public void ClearSizes()
        {

            foreach (Column c in GetColumns()) c.W = null;
            foreach (TableRow r in GetRows()) r.H = null;
            foreach (Item it in GetItems())
            {
                it.W = null;
                it.H = null;
            }
        }

        /// <summary>
        /// Collects the columns of this table and of the nested tables found by GetItems(). The
        /// exact-type test means only objects whose runtime type is Table itself contribute, not
        /// subclasses.
        /// </summary>
        public List<Column> GetColumns()
        {
            List<Column> res = new List<Column>();
            foreach (Item it in GetItems())
            {
                if (it.GetType() == typeof(Table))
                {
                    res.AddRange((it as Table).Columns);
                }
            }
            return res;
        }
        /// <summary>
        /// Same walk as GetColumns, but collecting rows.
        /// </summary>
        private List<TableRow> GetRows()
        {
            List<TableRow> res = new List<TableRow>();
            foreach (Item it in GetItems())
            {
                if (it.GetType() == typeof(Table))
                {
                    res.AddRange((it as Table).Rows);
                    continue;
                }
            }

            return res;
        }
        /// <summary>
        /// Returns this table followed by its items at every nesting depth, so ClearSizes also
        /// resets the table's own W and H.
        /// </summary>
        public List<Item> GetItems()
        {
            List<Item> res = new List<Item>();
            res.Add(this);

            res.AddRange(GetItems(true));
            return res;
        }
        /// <summary>
        /// Policies given to rows and columns that AddRows and AddColumns create, and so to those
        /// that Add and AddItem create.
        /// </summary>
        public TableRow.SizePolicy DefaultRowSizePolicy = TableRow.SizePolicy.Autosize;
        public Column.SizePolicy DefaultColumnSizePolicy = Column.SizePolicy.Percent;
        /// <summary>
        /// When set, DrawedLeft and DrawedTop add the page bounds' origin, and ExtendByParent sizes
        /// take the page bounds' width or height.
        /// </summary>
        Page page_ = null;
        /// <summary>
        /// Keyed by "col_row" index text and created on demand in GetCellStyle. Unlike the items_
        /// keys, these keys follow positions, not row or column identities.
        /// </summary>
        Dictionary<string, RectangleStyle> cellStyles_ = new Dictionary<string, RectangleStyle>();
        public float innerBorderWidth_ = 0;
        /// <summary>
        /// Builds the items_ key from the row's GUID key followed by the column's. Returns null
        /// when either index is past the end, so lookups outside the grid simply miss.
        /// </summary>
        private string Key(int col, int row)
        {
            TableRow r = Rows.Count > row ? Rows[row] : null;
            Column c = Columns.Count > col ? Columns[col] : null;
            if (r == null || c == null) return null;
            return r.Key + "_" + c.Key;
        }

        /// <summary>
        /// Maps a cell key to the item anchored at that cell. There is one item per anchor cell,
        /// and cells covered only by a span have no entry.
        /// </summary>
        protected Dictionary<string, Item> items_ = new Dictionary<string, Item>();
        /// <summary>
        /// Finds an item only by its top-left cell. Asking for a cell that is covered by another
        /// item's span returns null.
        /// </summary>
        public Item GetItem(int col, int row)
        {
            string k = Key(col, row);
            return k != null && items_.ContainsKey(k) ? items_[k] : null;
        }

        List<TableRow> rows_ = new List<TableRow>();
        List<Column> columns_ = new List<Column>();
        /// <summary>
        /// With no indices given, this applies to every existing column. Otherwise each listed
        /// index is created first if it is missing.
        /// </summary>
        public void SetColumnWidth(float width, Column.SizePolicy pol, params int[] columns)
        {
            if (columns.Length == 0)
            {
                foreach (Column c in columns_)
                {
                    c.WidthPolicy = pol;
                    c.Width = width;
                }
            }
            else
                foreach (int col in columns)
                {
                    AddColumns(col);
                    // Width is set first because its setter switches the policy to Fixed.
                    // Assigning pol afterwards leaves the requested policy in place.
                    Columns[col].Width = width;
                    Columns[col].WidthPolicy = pol;
                }
        }

        /// <summary>
        /// Changes only the policy and keeps each column's stored width, which Fixed uses as the
        /// exact width and Grow as the minimum.
        /// </summary>
        public void SetColumnWidth(Column.SizePolicy pol, params int[] columns)
        {
            if (columns.Length == 0)
            {
                foreach (Column c in columns_)
                {
                    c.WidthPolicy = pol;
                }
            }
            else
                foreach (int col in columns)
                {
                    AddColumns(col);
                    Columns[col].WidthPolicy = pol;
                }
        }

        /// <summary>
        /// Row counterpart of SetColumnWidth. Listed indices past the end first create rows with
        /// DefaultRowSizePolicy.
        /// </summary>
        public void SetRowHeight(float height, TableRow.SizePolicy pol, params int[] rows)
        {
            if (rows.Length == 0)
            {
                foreach (TableRow c in rows_)
                {
                    c.HeightPolicy = pol;
                    c.Height = height;
                }
            }
            else
                foreach (int col in rows)
                {
                    AddRows(col);
                    Rows[col].Height = height;
                    // Height's setter forces Fixed, so HeightPolicy is assigned after it to keep
                    // pol.
                    Rows[col].HeightPolicy = pol;
                }
        }
        public void SetRowHeight(TableRow.SizePolicy pol, params int[] rows)
        {
            if (rows.Length == 0)
            {
                foreach (TableRow c in rows_)
                {
                    c.HeightPolicy = pol;

                }
            }
            else
                foreach (int col in rows)
                {
                    AddRows(col);

                    Rows[col].HeightPolicy = pol;
                }
        }


        /// <summary>
        /// Column.DrawedLeft builds on this value, so the page offset moves every column with the
        /// table.
        /// </summary>
        public override float DrawedLeft(Graphics gr)
        {
            float l = base.DrawedLeft(gr);
            if (page_ != null)
            {
                l += page_.Bounds.Left;
            }
            return l;
        }
        public override float DrawedTop(Graphics gr)
        {
            float t = base.DrawedTop(gr);
            if (page_ != null)
            {
                t += page_.Bounds.Top;
            }
            return t;
        }

        /// <summary>
        /// This form is used for nested tables: the table fills its cell's width, and its height
        /// comes from its rows.
        /// </summary>
        public Table() : this(null)
        {
            WidthPolicy = SizePolicy.ExtendByParent;
            HeightPolicy = SizePolicy.Autosize;
        }
        /// <summary>
        /// With a page and ExtendByParent, the table becomes exactly as wide as the page bounds.
        /// </summary>
        public Table(Page p)
        {
            WidthPolicy = SizePolicy.ExtendByParent;
            HeightPolicy = SizePolicy.Autosize;
            page_ = p;

        }

        /// <summary>
        /// Creates and stores an empty style the first time a cell is requested, so callers can
        /// change the returned object in place. Any integers are accepted, including ones outside
        /// the grid.
        /// </summary>
        public RectangleStyle GetCellStyle(int col, int row)
        {
            string k = col.ToString() + "_" + row.ToString();
            if (!cellStyles_.ContainsKey(k))
            {
                cellStyles_[k] = new RectangleStyle();
            }
            return cellStyles_[k];
        }


        /// <summary>
        /// Spans from the left edge of column col to the right edge of col1, and from the top of
        /// row to the bottom of row1. Example: with column widths 10, 20 and 30 and a table left of
        /// 5, col 0 to col1 1 gives x1 5, x2 15 and w2 20, for a width of 15+20-5 = 30.
        /// </summary>
        public RectangleF GetCellRectangle(int col, int row, int col1, int row1, Graphics gr)
        {
            float x1 = Columns[col].DrawedLeft(gr);
            float x2 = Columns[col1].DrawedLeft(gr);
            float w2 = Columns[col1].DrawedWidth(gr);
            float y1 = Rows[row].DrawedTop(gr);
            float y2 = Rows[row1].DrawedTop(gr);
            float h2 = Rows[row1].DrawedHeight(gr);
            RectangleF res = new RectangleF(x1, y1, x2 + w2 - x1, y2 + h2 - y1);
            return res;
        }
        /// <summary>
        /// The table's cell rectangle and its own rectangle come first, then the items of each
        /// direct child. Nested tables add their own children through their PrintItems, which is
        /// why the non-recursive GetItems is used here.
        /// </summary>
        public override List<PreparedPrint.Item> PrintItems(Graphics gr)
        {
            List<PreparedPrint.Item> res = new List<PreparedPrint.Item>();


            PreparedPrint.Item cl = PrintCellRect(gr);
            res.Add(cl);

            PreparedPrint.Item r = PrintRect(gr);
            res.Add(r);


            foreach (Item it in GetItems(false))
            {
                List<PreparedPrint.Item> l = it.PrintItems(gr);
                if (l.Count > 0)
                    res.AddRange(l);
            }

            return res;
        }


        public Table AddTable(int col, int row, params int[] list)
        {
            // The new table is the first argument, so Add places it at col, and integers after it
            // set its span. The table is then read back from the result under that column.
            return Add(col, row, new object[] { new Table() }.Concat(list.Cast<object>()).ToArray())[col] as Table;
        }
        public Table AppendTable(params int[] list)
        {
            // Like AddTable, but in a new row at column 0.
            return Append(new object[] { new Table() }.Concat(list.Cast<object>()).ToArray())[0] as Table;
        }
        public Dictionary<int, Item> Insert(int col, params object[] list)
        {
            // Rows.Count is one past the last row, and AddItem creates that row when the first
            // cell is placed.
            return Add(col, Rows.Count, list);
        }
        public Dictionary<int, Item> Append(params object[] list)
        {
            return Add(0, Rows.Count, list);
        }
        /// <summary>
        /// Parses a mixed argument list into cells of one row, left to right, and returns the
        /// placed items by start column. cnt is the column for the next cell and last is the item
        /// still open for settings. A string, bool or Item starts a new cell after the open item's
        /// span. An int with no open item picks the column; with an open item it sets that item's
        /// ColSpan. A Column.SizePolicy sets a column's policy, a Style is applied to the open
        /// item, and null closes the open item.
        /// </summary>
        public Dictionary<int, Item> Add(int startcol, int row, params object[] list)
        {
            Dictionary<int, Item> res = new Dictionary<int, Item>();
            int cnt = startcol;
            int i = 0;
            Item last = null;
            // added means a ColSpan was given, addStyle means a Style was given (it is preset for
            // Item arguments), and hasWidthPolicy means a column policy was given. Once all three
            // hold, the open item is closed, so the next int picks a column instead of changing
            // the span.
            bool added = false;
            bool addStyle = false;
            bool hasWidthPolicy = false;
            while (i < list.Length)
            {

                // Closing with null lets a following int choose the column. Example: Append("A",
                // null, 3, "B") puts "A" at column 0 and "B" at column 3.
                if (list[i] == null)
                {
                    if (last != null) cnt = last.Col + last.ColSpan;
                    last = null;
                    i++;

                    continue;
                }
                // An enum reports its underlying type code, so a Column.SizePolicy value arrives
                // in the Int32 branch and is told apart from a plain int by its exact type.
                TypeCode code = Convert.GetTypeCode(list[i]);
                Type t = list[i].GetType();
                if (code == TypeCode.Int32)      //start of cell - set cell parameters
                {
                    if (t == typeof(Column.SizePolicy))
                    {

                        if (last != null)
                        {
                            // The policy goes to the open item's first column, not to every column
                            // it spans.
                            Columns[last.Col].WidthPolicy = (Column.SizePolicy)list[i];
                            hasWidthPolicy = true;
                            if (added && addStyle && hasWidthPolicy)
                            {
                                cnt = last.Col + last.ColSpan;

                                last = null;

                            }
                        }
                        else
                        {
                            // With no open item, the policy configures column cnt itself, creating
                            // it if needed, and then moves past it so the next cell lands in the
                            // following column.
                            AddColumns(cnt);
                            Columns[cnt].WidthPolicy = (Column.SizePolicy)list[i];
                            cnt++;
                        }

                    }
                    else
                    {

                        if (last == null)
                        {
                            cnt = Convert.ToInt32(list[i]);
                            AddColumns(cnt);
                        }
                        else
                        {
                            // Example: Append("Name", 2, "Age") makes "Name" span columns 0 and 1,
                            // sets cnt to 0+2 = 2, and "Age" then goes to column 2.
                            last.ColSpan = Convert.ToInt32(list[i]);
                            cnt = last.Col + last.ColSpan;
                            added = true;

                            if (added && addStyle && hasWidthPolicy)
                            {
                                cnt = last.Col + last.ColSpan;

                                last = null;

                            }
                        }
                    }


                    i++;
                    continue;
                }
                if (code == TypeCode.Object)
                {
                    Item item = list[i] as Item;
                    if (item != null)
                    {
                        if (last != null) cnt = last.Col + last.ColSpan;
                        last = item;
                        added = false;
                        addStyle = true;
                        hasWidthPolicy = false;
                        AddItem(cnt, row, item);
                        // Dictionary.Add throws ArgumentException if two cells in one call start
                        // at the same column, for example after an int moves cnt back.
                        res.Add(cnt, item);
                    }
                    else if (t == typeof(Style) && last != null)
                    {
                        last.Style.ApplyStyle((list[i] as Style));
                        addStyle = true;
                        if (added && addStyle && hasWidthPolicy)
                        {
                            cnt = last.Col + last.ColSpan;

                            last = null;

                        }
                    }

                    i++;
                    continue;

                }
                if (code == TypeCode.String)
                {
                    if (last != null)
                    {
                        cnt = last.Col + last.ColSpan;

                        last = null;

                    }
                    // Text and checkbox cells start with addStyle false, so they stay open until a
                    // span, a Style and a policy have all been given, or until another cell or
                    // null arrives.
                    last = AddItem(cnt, row, new Text((list[i] as string), ""));
                    res.Add(cnt, last);
                    added = false;
                    addStyle = false;
                    hasWidthPolicy = false;

                }
                if (code == TypeCode.Boolean)
                {
                    if (last != null)
                    {
                        cnt = last.Col + last.ColSpan;

                        last = null;

                    }
                    last = AddItem(cnt, row, new Checkbox(Convert.ToBoolean(list[i]), ""));
                    res.Add(cnt, last);

                    added = false;
                    addStyle = false;
                    hasWidthPolicy = false;

                }
                i++;
            }//while(i<list.Length

            return res;
        }

        /// <summary>
        /// Grows the grid so the item's whole span exists, then anchors the item at (col, row),
        /// replacing any item already anchored there. The span used is the one the item has at this
        /// moment.
        /// </summary>
        public Item AddItem(int col, int row, Item it)
        {
            it.Table = this;
            AddRows(row + it.RowSpan - 1);
            AddColumns(col + it.ColSpan - 1);

            it.Col = col;
            it.Row = row;
            // The key cannot be null here, because the row and column were just ensured to exist.
            string k = Key(col, row);
            items_[k] = it;
            return it;
        }
        /// <summary>
        /// TableRow's constructor appends the row to rows_, so constructing it is enough to add it.
        /// </summary>
        public TableRow AddRow()
        {
            TableRow r = new TableRow(this, DefaultRowSizePolicy);
            return r;
        }
        /// <summary>
        /// Makes sure index row exists by creating rows with the default policy; does nothing if
        /// the row already exists.
        /// </summary>
        public void AddRows(int row)
        {
            while (rows_.Count < row + 1)
            {
                AddRow();
            }
        }

        public Column AddColumn()
        {
            Column c = new Column(this, DefaultColumnSizePolicy);
            return c;
        }
        /// <summary>
        /// Column counterpart of AddRows.
        /// </summary>
        public void AddColumns(int col)
        {
            while (columns_.Count < col + 1) AddColumn();
        }





        /// <summary>
        /// Returns the direct items first. If recursive, the items of each nested table, whether
        /// Table or a subclass, are appended after them, to any depth.
        /// </summary>
        public List<Item> GetItems(bool recursive)
        {
            List<Item> res = new List<Item>();
            res.AddRange(items_.Values);
            if (recursive)
            {
                foreach (Item it in items_.Values)
                {
                    Table t = it as Table;
                    if (t != null)
                        res.AddRange(t.GetItems(recursive));
                }
            }
            return res;
        }

        public PointF Location { get { return location_; } set { location_ = value; } }

        /// <summary>
        /// Checks in this order: a page with ExtendByParent gives the page width; no parent table,
        /// or Fixed, gives the stored width; ExtendByParent inside a parent gives the cell
        /// rectangle's width; otherwise the width comes from the columns. Every result is cached in
        /// W.
        /// </summary>
        public override float DrawedWidth(Graphics gr)
        {
            if (W != null)
                return W.Value;


            if (page_ != null && widthPolicy_ == SizePolicy.ExtendByParent)
            {
                W = new FloatEx(page_.Bounds.Width);
                return page_.Bounds.Width;
            }


            if (table_ == null || widthPolicy_ == SizePolicy.Fixed)
            {
                W = new FloatEx(width_);
                return width_;
            }


            if (widthPolicy_ == SizePolicy.ExtendByParent)
            {
                float w = CellRectangle(gr).Width;
                W = new FloatEx(w);
                return w;
            }


            // For a content-sized table the width is the sum of the column widths. Percent columns
            // would need this very width, so they throw. Example: columns of Fixed 40 and Autosize
            // 60 sum to 100; Autosize gives 100, and Grow with a stored width of 120 gives 120.
            float res = 0;
            {
                foreach (Column c in columns_)
                {
                    if (c.WidthPolicy == Column.SizePolicy.Percent)
                    {
                        throw new Exception("column " + c.Index.ToString() + " is percentable, but table is content depended");
                    }
                    res += c.DrawedWidth(gr);
                }

                if (widthPolicy_ == SizePolicy.Autosize)
                {
                    W = new FloatEx(res);
                    return res;
                }
                if (widthPolicy_ == SizePolicy.Grow)
                {
                    W = new FloatEx(Math.Max(res, width_));
                    return W.Value;
                }

                throw new Exception("unknown width policy of table");
            }
        }
        /// <summary>
        /// Mirrors DrawedWidth, using rows and the page height, and caches the result in H.
        /// </summary>
        public override float DrawedHeight(Graphics gr)
        {
            if (H != null)
                return H.Value;
            if (page_ != null && heightPolicy_ == SizePolicy.ExtendByParent)
            {
                H = new FloatEx(page_.Bounds.Height);
                return H.Value;
            }


            if (table_ == null || heightPolicy_ == SizePolicy.Fixed)
            {
                H = new FloatEx(height_);
                return height_;
            }
            if (heightPolicy_ == SizePolicy.ExtendByParent)
            {
                float h = CellRectangle(gr).Height;
                H = new FloatEx(h);
                return h;
            }
            float res = 0;
            {
                foreach (TableRow r in rows_)
                {
                    if (r.HeightPolicy == TableRow.SizePolicy.Percent)
                    {
                        throw new Exception("row " + r.Index.ToString() + " is percentable, but table is content depended");
                    }
                    res += r.DrawedHeight(gr);
                }


                if (heightPolicy_ == SizePolicy.Autosize)
                {
                    H = new FloatEx(res);
                    return res;
                }
                if (heightPolicy_ == SizePolicy.Grow)
                {
                    H = new FloatEx(Math.Max(res, height_));
                    return H.Value;
                }

                throw new Exception("unknown height policy of table");
            }
        }
        /// <summary>
        /// These are the live lists; their order is the index order used to compute positions.
        /// </summary>
        public List<TableRow> Rows { get { return rows_; } }
        /// <summary>
        /// Linear search by GUID key; returns null if no column has that key. A key stays tied to
        /// its column whatever its index.
        /// </summary>
        public Column GetColumn(string key)
        {
            foreach (Column c in columns_)
            {
                if (c.Key == key)
                    return c;
            }
            return null;
        }
        public TableRow GetRow(string key)
        {
            foreach (TableRow c in rows_)
            {
                if (c.Key == key)
                    return c;
            }
            return null;
        }
        public List<Column> Columns { get { return columns_; } }




        /// <summary>
        /// Holds a column's width policy, stored width, ExtendFactor and cached width. Creating a
        /// column appends it to the parent table.
        /// </summary>
        public class Column
        {


            /// <summary>
            /// Each column gets a new GUID, used in the items_ keys and by GetColumn.
            /// </summary>
            private string key = Guid.NewGuid().ToString();
            public string Key { get { return key; } }



            /// <summary>
            /// The left edge is the table's drawn left plus the widths of all earlier columns, so
            /// finding one column's position resolves every earlier column's width.
            /// </summary>
            public float DrawedLeft(Graphics gr)
            {
                float res = 0;
                for (int i = 0; i < Index; i++)
                {
                    res += table_.Columns[i].DrawedWidth(gr);
                }
                res += table_.DrawedLeft(gr);
                return res;
            }

            /// <summary>
            /// Null until DrawedWidth runs; ClearSizes sets it back to null.
            /// </summary>
            public FloatEx W = null;
            Table table_ = null;
            float width_ = 0;
            /// <summary>
            /// Weight among Percent columns; a value of 0 is treated as 1.
            /// </summary>
            int extendFactor_ = 1;
            SizePolicy widthPolicy_ = SizePolicy.Percent;
            public Column(Table parent, SizePolicy pol)
            {
                table_ = parent;
                widthPolicy_ = pol;
                table_.columns_.Add(this);
            }
            /// <summary>
            /// Found by scanning the parent's column list.
            /// </summary>
            public int Index
            {
                get
                {
                    int i = -1;
                    foreach (Column c in table_.columns_)
                    {
                        i++;
                        if (c == this)
                            return i;
                    }
                    return i;
                }
            }
            /// <summary>
            /// Setting a width makes the column Fixed.
            /// </summary>
            public float Width
            {
                get { return width_; }
                set
                {
                    width_ = value;
                    WidthPolicy = SizePolicy.Fixed;
                }
            }
            public int ExtendFactor
            {
                get { return extendFactor_; }
                set { extendFactor_ = value; }
            }
            public SizePolicy WidthPolicy
            {
                get { return widthPolicy_; }
                set
                {
                    widthPolicy_ = value;
                }
            }
            /// <summary>
            /// Returns the width that the items crossing this column need, and at least min. An
            /// ExtendByParent item would create a cycle, so it throws. For every other item, its
            /// width minus the Fixed widths and Grow stored widths in its span is split evenly
            /// among the span's Grow and Autosize columns. Example: an item 100 wide over a Fixed
            /// 30 column and two Autosize columns gives (100-30)/2 = 35. t is at least 1, because
            /// this column is Grow or Autosize and lies in the span.
            /// </summary>
            private float GrowWidth(float min, Graphics gr)
            {
                float max = min;
                foreach (Item it in table_.items_.Values)
                {
                    if (it.Col <= Index && it.Col + it.ColSpan - 1 >= Index)
                    {

                        if (it.WidthPolicy == Item.SizePolicy.ExtendByParent)
                        {
                            throw new Exception("Content depended width of item requested, but  item is parent depended");
                        }
                        float w = it.DrawedWidth(gr);
                        int t = 0;
                        for (int i = it.Col; i <= it.Col + it.ColSpan - 1; i++)
                        {
                            SizePolicy p = table_.Columns[i].WidthPolicy;
                            if (p == SizePolicy.Fixed) { w -= table_.Columns[i].DrawedWidth(gr); }
                            else if (p == SizePolicy.Grow) { w -= table_.Columns[i].Width; ++t; }
                            else if (p == SizePolicy.Autosize) { ++t; }
                        }
                        if (t > 0)
                            w /= t;
                        if (w > max)
                            max = w;
                    }
                }
                return max;
            }
            /// <summary>
            /// Fixed uses the stored width, Grow the larger of the stored width and the content
            /// width, Autosize the content width alone, and Percent a share of the table width. The
            /// result is cached in W.
            /// </summary>
            public float DrawedWidth(Graphics gr)
            {
                if (W != null)
                    return W.Value;
                float res = 0;
                switch (widthPolicy_)
                {
                    case SizePolicy.Fixed: res = width_; break;
                    case SizePolicy.Grow: res = GrowWidth(width_, gr); break;
                    case SizePolicy.Autosize: res = GrowWidth(0, gr); break;
                    // Takes the table width minus every non-Percent column's width and splits it
                    // by ExtendFactor. Example: a table 300 wide with a Fixed 100 column and
                    // Percent factors 1 and 3 leaves 200 over a total of 4, giving 50 and 150. A
                    // content-sized table throws, since its width would depend on this column.
                    case SizePolicy.Percent:
                        int partTotal = 0;
                        if (table_.WidthPolicy == Item.SizePolicy.Autosize || table_.WidthPolicy == Item.SizePolicy.Grow)
                        {
                            throw new Exception("table is content depended, but column is table depended");
                        }

                        float w = table_.DrawedWidth(gr);
                        foreach (Column c in table_.columns_)
                        {
                            if (c.WidthPolicy == SizePolicy.Percent)
                            {
                                partTotal += (c.ExtendFactor == 0 ? 1 : c.ExtendFactor);
                            }
                            else
                                w -= c.DrawedWidth(gr);//отняли estimated size
                        }

                        res = ((ExtendFactor == 0 ? 1 : ExtendFactor) * w) / (partTotal);
                        break;
                }
                W = new FloatEx(res);
                return res;

            }
            public enum SizePolicy
            {
                Fixed = 1,      //(W = const)
                Grow = 2,       //(W>=const), const depend on content
                Autosize = 3,   //содержимое определяет размер
                Percent = 4,        //W = part% of table content width, 100% - of special size

            }
        }
        /// <summary>
        /// Row counterpart of Column: it holds a height policy, stored height, ExtendFactor and
        /// cached H. Creating a row appends it to the parent's rows.
        /// </summary>
        public class TableRow
        {
            private string key = Guid.NewGuid().ToString();
            public string Key { get { return key; } }
            /// <summary>
            /// The top edge is the table's drawn top plus the heights of all earlier rows.
            /// </summary>
            public float DrawedTop(Graphics gr)
            {
                float res = 0;
                for (int i = 0; i < Index; i++)
                {
                    res += table_.Rows[i].DrawedHeight(gr);
                }
                res += table_.DrawedTop(gr);
                return res;
            }
            /// <summary>
            /// Same as GrowWidth, but over rows and RowSpan. Example: an item 50 tall spanning a
            /// Fixed 20 row and one Autosize row gives the Autosize row 30.
            /// </summary>
            private float GrowHeight(float min, Graphics gr)
            {
                float max = min;
                foreach (Item it in table_.items_.Values)
                {

                    if (it.Row <= Index && it.Row + it.RowSpan - 1 >= Index)
                    {
                        if (it.HeightPolicy == Item.SizePolicy.ExtendByParent)
                        {
                            throw new Exception("Content depended height of item requested, but  item is parent depended");
                        }
                        float h = it.DrawedHeight(gr);
                        int t = 0;
                        for (int i = it.Row; i <= it.Row + it.RowSpan - 1; i++)
                        {
                            SizePolicy p = table_.Rows[i].HeightPolicy;
                            if (p == SizePolicy.Fixed) { h -= table_.Rows[i].DrawedHeight(gr); }
                            else if (p == SizePolicy.Grow) { h -= table_.Rows[i].Height; ++t; }
                            else if (p == SizePolicy.Autosize) { ++t; }
                        }
                        if (t > 0)
                            h /= t;
                        if (h > max)
                            max = h;

                    }
                }
                return max;
            }
            /// <summary>
            /// Works like Column.DrawedWidth. For Percent rows, the table height minus the
            /// non-Percent rows' heights is split by ExtendFactor; partTotal is at least 1 because
            /// this row counts.
            /// </summary>
            public float DrawedHeight(Graphics gr)
            {
                if (H != null)
                    return H.Value;
                float res = 0;
                switch (heightPolicy_)
                {
                    case SizePolicy.Fixed: res = height_; break;
                    case SizePolicy.Grow: res = GrowHeight(height_, gr); break;
                    case SizePolicy.Autosize: res = GrowHeight(0, gr); break;
                    case SizePolicy.Percent:
                        int partTotal = 0;
                        float h = table_.DrawedHeight(gr);
                        foreach (TableRow r in table_.rows_)
                        {
                            if (r.HeightPolicy == SizePolicy.Percent)
                            {
                                partTotal += (r.ExtendFactor == 0 ? 1 : r.ExtendFactor);
                            }
                            else
                                h -= r.DrawedHeight(gr);
                        }
                        res = ((ExtendFactor == 0 ? 1 : ExtendFactor) * h) / (partTotal);
                        break;
                }
                H = new FloatEx(res);
                return res;
            }
            /// <summary>
            /// Position in the parent's row list, or -1 if the row is not there.
            /// </summary>
            public int Index
            {
                get
                {
                    int i = -1;
                    foreach (TableRow r in table_.rows_)
                    {
                        i++;
                        if (r == this)
                            return i;

                    }
                    return -1;
                }
            }

            /// <summary>
            /// Cached height; ClearSizes sets it back to null.
            /// </summary>
            public FloatEx H = null;
            Table table_ = null;
            SizePolicy heightPolicy_ = SizePolicy.Percent;
            float height_ = 0;
            int extendFactor_ = 1;
            public TableRow(Table parent, SizePolicy pol)
            {
                table_ = parent;
                heightPolicy_ = pol;
                table_.rows_.Add(this);
            }
            public SizePolicy HeightPolicy
            {
                get { return heightPolicy_; }
                set
                {
                    heightPolicy_ = value;
                }
            }
            /// <summary>
            /// Setting a height makes the row Fixed.
            /// </summary>
            public float Height
            {
                get { return height_; }
                set
                {
                    height_ = value;
                    HeightPolicy = SizePolicy.Fixed;
                }
            }
            /// <summary>
            /// Weight among Percent rows; a value of 0 is treated as 1.
            /// </summary>
            public int ExtendFactor
            {
                get { return extendFactor_; }
                set { extendFactor_ = value; }
            }
            public enum SizePolicy
            {
                Fixed = 1,      //(H = const)
                Grow = 2,       //(H>=const), const depend on content
                Autosize = 3,   //содержимое определяет размер
                Percent = 4,        //H = part% of table content height, 100% - of special size

            }

        }
    }
}
