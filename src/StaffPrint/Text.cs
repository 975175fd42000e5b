/*
 * Lays out and prints one run of text in a cell. PrintItems emits the cell rectangle, the item's
 * rectangle and a text item placed in the drawn rectangle. Width and height follow the item's size
 * policies: Fixed, ExtendByParent, Autosize or Grow. Each result is stored in W or H on the first
 * call. Under Autosize or Grow the height measures the text wrapped at the computed width, so
 * DrawedHeight depends on DrawedWidth.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace StaffPrint
{
    /// <summary>
    /// 文字.不含换行
    /// Text 不含分页操作
    /// </summary>
    public class Text : Item
    {
        /// <summary>
        /// 按当前设置输出打印项的列表, 打印项可用绘制到Graphics上, 实现打印
        /// </summary>
        /// <param name="gr"></param>
        /// <returns></returns>
        public override List<PreparedPrint.Item> PrintItems(Graphics gr)
        {
            List<PreparedPrint.Item> printItems = new List<PreparedPrint.Item>();

            // Same item order as Checkbox, but the rectangle keeps its borders unchanged.
            var cellRect = PrintCellRect(gr);
            printItems.Add(cellRect);

            var rect = PrintRect(gr);
            printItems.Add(rect);

            var t = new PreparedPrint.Text(text_,Style) { ZOrder = ZOrder };
            t.Rectangle = DrawedRectangle(gr);
            printItems.Add(t);

            return printItems;
        }

        private string text_ = "";

        /// <summary>
        /// Text 的构造函数
        /// </summary>
        /// <param name="text"></param>
        /// <param name="style"></param>
        public Text(string text, string style)
        {
            style_ = new Style(style);
            text_ = text;
        }

        /// <summary>
        /// 在当前参数设置不变的情况下修缮元素的大小, 如 Text 自动调节其最小尺寸
        /// </summary>
        public override SizeF TrimSize(Graphics gr)
        {
            // Measured within the cell size, then padding is added on both sides of the width
            // only; the height stays unpadded.
            var size = gr.MeasureString(text_, Style.Font, CellRectangle(gr).Size);
            size.Width += WidthPadding * 2;
            return size;
        }
        
        /// <summary>
        /// 得到元素绘制的宽度
        /// 父元素会在排列子元素时把自己可供排列的空间(ClientRectangle)告诉子元素,
        /// 子元素根据此大小排列自己到父元素
        /// </summary>
        public override float DrawedWidth(System.Drawing.Graphics gr)
        {
            // A stored width is returned without measuring again.
            if (W != null) return W.Value;
            // With no table, the policy is ignored and the set width_ is used.
            if (table_ == null || widthPolicy_ == SizePolicy.Fixed)
            {
                W = new FloatEx(width_);
                return width_;
            }
            else if (widthPolicy_ == SizePolicy.ExtendByParent)
            {
                // The width runs from the first spanned column's left edge to the last one's right
                // edge: with Col 1 at left 50 and ColSpan 2 ending at column 2 (left 120, width
                // 80), it is 200 - 50 = 150.
                float l1 = table_.Columns[Col].DrawedLeft(gr);
                float l2 = table_.Columns[Col + ColSpan - 1].DrawedLeft(gr) + table_.Columns[Col + ColSpan - 1].DrawedWidth(gr);
                float w=l2- l1;
                W = new FloatEx(w);
                return w;
            }
            else
            {
                // Single-line text width plus padding on both sides, used by both Autosize and
                // Grow.
                var widthByWords = WidthPadding * 2 + gr.MeasureString(text_, Style.Font).Width;
                if (widthPolicy_ == SizePolicy.Autosize)
                {
                    W = new FloatEx(widthByWords);
                    return widthByWords;
                }
                else if (widthPolicy_ == SizePolicy.Grow)
                {
                    // Grow never shrinks below width_: if width_ is 80 and the text needs 95, the
                    // result is 95.
                    W = new FloatEx(Math.Max(widthByWords, width_));
                    return W.Value;
                }
                else
                {
                    // Any other policy value throws.
                    throw new Exception("unknown width policy of text");
                }
            }
        }

        public override float DrawedHeight(System.Drawing.Graphics gr)
        {
            if (H != null) return H.Value;
            if (table_ == null || heightPolicy_ == SizePolicy.Fixed)
            {
                H = new FloatEx(height_);
                return height_;
            }
            else if (heightPolicy_ == SizePolicy.ExtendByParent)
            {
                // ExtendByParent takes the full cell height.
                var h = CellRectangle(gr).Height;
                H = new FloatEx(h);
                return h;
            }
            else
            {
                // The text is wrapped at the drawn width with unbounded height, so the result is
                // the wrapped text's height.
                var h = gr.MeasureString(text_, Style.Font, new SizeF(DrawedWidth(gr),float.MaxValue)).Height;
                if (heightPolicy_ == SizePolicy.Autosize)
                {
                    H = new FloatEx(h);
                    return h;
                }
                else if (heightPolicy_ == SizePolicy.Grow)
                {
                    // Grow keeps at least height_, taking the wrapped text height when it is
                    // larger.
                    H = new FloatEx(Math.Max(h,height_));
                    return H.Value;
                }
                else
                {
                    throw new Exception("unknown height policy of text");
                }
            }
        }
    }
}
