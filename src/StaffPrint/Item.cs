/*
 * Base class for printable page elements that may sit in a Table: subclasses give their drawn size
 * and print items, and this class places them. An item's position is its own location offset plus
 * the left of its column and the top of its row, or just the offset outside a table.
 * DrawedRectangle then moves the item within the whole spanned cell according to Style's
 * horizontal and vertical alignment. Table must be set before Col or Row, because those setters
 * grow the table to cover the span and then index its columns or rows. PrintRect and PrintCellRect
 * turn item and cell borders into print rectangles at the item's ZOrder.
 */
using System.Collections.Generic;
using System.Drawing;

namespace StaffPrint
{
    /// <summary>
    /// 页面表格中的元素 (Text, Checkbox)
    /// </summary>
    public abstract class Item
    {
        public enum SizePolicy { Fixed = 1, Grow = 2, Autosize = 3, ExtendByParent = 4 };

        public abstract float DrawedWidth(Graphics gr);
        public abstract float DrawedHeight(Graphics gr);
        public abstract List<PreparedPrint.Item> PrintItems(Graphics gr);

        /// <summary>
        /// The size that DrawedRectangle uses; by default the drawn width and height.
        /// </summary>
        public virtual SizeF TrimSize(Graphics gr)
        {
            return new SizeF(DrawedWidth(gr), DrawedHeight(gr));
        }

        public RectangleF CellRectangle(Graphics gr)
        {
            // Spans from the item's column and row to the last spanned ones, so Col 2 with ColSpan
            // 3 covers columns 2 to 4. Outside a table the result is an empty rectangle.
            return table_ != null ? table_.GetCellRectangle(Col, Row, Col + ColSpan - 1, Row + RowSpan - 1, gr) : new RectangleF();
        }

        public RectangleF DrawedRectangle(Graphics gr)
        {
            var rect = new RectangleF(new PointF(DrawedLeft(gr), DrawedTop(gr)), TrimSize(gr));
            if (table_ != null)
            {
                var cell = CellRectangle(gr);
                // Alignment moves the item by the gap between its right edge and the cell's: with
                // a cell right edge of 100 and an item right edge of 60, Right shifts it by 40 and
                // Center by 20. Bottoms work the same way vertically, and left or top alignment
                // keeps the location offset.
                if (Style.Align == Style.GAlignment.Right) rect.X += cell.Right - rect.Right;
                else if (Style.Align == Style.GAlignment.Center) rect.X += (cell.Right - rect.Right) / 2;
                if (Style.VAlign == Style.VAlignment.Bottom) rect.Y += cell.Bottom - rect.Bottom;
                else if (Style.VAlign == Style.VAlignment.Center) rect.Y += (cell.Bottom - rect.Bottom) / 2;
            }
            return rect;
        }

        public int ZOrder = 0;

        /// <summary>
        /// 单元格的边框和背景, 元素样式中的 cellBackColor 优先
        /// </summary>
        public RectangleStyle CellStyle
        {
            get
            {
                // Null outside a table. The back color override is written onto the style object
                // that GetCellStyle returns.
                if (table_ == null) return null;
                var rs = table_.GetCellStyle(Col, Row);
                if (style_.CellBackColor != Color.Empty) rs.backColor_ = style_.CellBackColor;
                return rs;
            }
        }

        public RectangleStyle ItemBorders = new RectangleStyle();
        public int Col
        {
            // Reads -1 while the item has no column.
            get { return col_ == null ? -1 : col_.Index; }
            // table_ must already be set. The table is grown to the last spanned column before
            // Columns[value] is read.
            set { table_.AddColumns(value + ColSpan - 1); col_ = table_.Columns[value]; }
        }
        public int Row
        {
            get { return row_ == null ? -1 : row_.Index; }
            set { table_.AddRows(value + RowSpan - 1); row_ = table_.Rows[value]; }
        }
        public int ColSpan
        {
            get { return colSpan_; }
            // Re-grows the table when the span widens after the item is placed.
            set { colSpan_ = value; if (table_ != null) table_.AddColumns(Col + ColSpan - 1); }
        }
        public int RowSpan
        {
            get { return rowSpan_; }
            set { rowSpan_ = value; if (table_ != null) table_.AddRows(Row + RowSpan - 1); }
        }
        public Table Table
        {
            get { return table_; }
            set { table_ = value; }
        }
        public SizePolicy WidthPolicy
        {
            get { return widthPolicy_; }
            set { widthPolicy_ = value; }
        }
        public SizePolicy HeightPolicy
        {
            get { return heightPolicy_; }
            set { heightPolicy_ = value; }
        }
        public FloatEx W = null;
        public FloatEx H = null;
        public float WidthPadding = 0.01f;
        public Style Style { get { return style_; } }

        public virtual float DrawedLeft(Graphics gr)
        {
            // The location offset is added to the column's left, so an offset of (0, 0) puts the
            // item at its cell's corner.
            return location_.X + (table_ != null ? table_.Columns[Col].DrawedLeft(gr) : 0f);
        }
        public virtual float DrawedTop(Graphics gr)
        {
            return location_.Y + (table_ != null ? table_.Rows[Row].DrawedTop(gr) : 0f);
        }

        /// <summary>
        /// 元素自身的边框
        /// </summary>
        public PreparedPrint.Rect PrintRect(Graphics gr)
        {
            return new PreparedPrint.Rect
            {
                Rectangle = DrawedRectangle(gr),
                ellipceBorder = ItemBorders.ellipceBorder,
                outerBorderWidth_ = ItemBorders.outerBorderWidth_,
                leftBorderWidth_ = ItemBorders.leftBorderWidth_,
                topBorderWidth_ = ItemBorders.topBorderWidth_,
                rightBorderWidth_ = ItemBorders.rightBorderWidth_,
                bottomBorderWidth_ = ItemBorders.bottomBorderWidth_,
                color_ = ItemBorders.lineColor_,
                backColor_ = ItemBorders.backColor_,
                ZOrder = ZOrder
            };
        }

        /// <summary>
        /// 元素所在单元格的边框和背景
        /// </summary>
        public PreparedPrint.Rect PrintCellRect(Graphics gr)
        {
            // Null outside a table, so callers must allow for it. Border widths and colors come
            // from CellStyle.
            if (table_ == null) return null;
            var cs = CellStyle;
            return new PreparedPrint.Rect
            {
                Rectangle = CellRectangle(gr),
                outerBorderWidth_ = cs.outerBorderWidth_,
                leftBorderWidth_ = cs.leftBorderWidth_,
                topBorderWidth_ = cs.topBorderWidth_,
                rightBorderWidth_ = cs.rightBorderWidth_,
                bottomBorderWidth_ = cs.bottomBorderWidth_,
                color_ = cs.lineColor_,
                backColor_ = cs.backColor_,
                ZOrder = ZOrder
            };
        }

        protected int colSpan_ = 1;
        protected int rowSpan_ = 1;
        private Table.TableRow row_ = null;
        private Table.Column col_ = null;
        protected Table table_ = null;
        protected float width_ = 0f;
        protected float height_ = 0f;
        /// <summary>
        /// Both size policies start as Autosize.
        /// </summary>
        protected SizePolicy widthPolicy_ = SizePolicy.Autosize;
        protected SizePolicy heightPolicy_ = SizePolicy.Autosize;
        protected Style style_ = new Style();
        protected PointF location_ = new PointF(0f, 0f);
    }
}
