/*
 * Builds the print items for a checkbox: the cell rectangle, a square box with a thin outer
 * border, and a centred text item that holds the check symbol or a blank. Every size comes from
 * measuring the symbol with the style's font. The glyph's height is used for both sides, so the
 * box stays square. The width and height are stored in W and H on first use, and later calls
 * return those stored values.
 */
using System.Collections.Generic;
using System.Drawing;

namespace StaffPrint
{
    /// <summary>
    /// 复选框
    /// </summary>
    public class Checkbox : Item
    {
        /// <summary>
        /// 按当前设置输出打印项的列表, 打印项可用绘制到Graphics上, 实现打印
        /// </summary>
        /// <param name="gr"></param>
        /// <returns></returns>
        public override List<PreparedPrint.Item> PrintItems(Graphics gr)
        {
            // Items are added in a fixed order: cell rectangle, then box rectangle, then the
            // symbol text.
            List<PreparedPrint.Item> printItems = new List<PreparedPrint.Item>();

            var cellRect = PrintCellRect(gr);
            printItems.Add(cellRect);

            var rect= PrintRect(gr);
            // Gives the box a thin outer border of 0.01 on the returned rectangle before it is
            // added.
            rect.outerBorderWidth_ = 0.01f;
            printItems.Add(rect);

            // An unchecked box prints a space instead of symbol_, so the text item is still
            // emitted; appending "" turns the char into a string.
            var t = new PreparedPrint.Text((checked_ ? symbol_ : ' ')+"", Style) { Format = { Alignment = StringAlignment.Center }, ZOrder = ZOrder };
            var rc = DrawedRectangle(gr);
            var s=Size(gr);
            // Moves the text rectangle right by half the gap between glyph height and width; for a
            // glyph measured 16 high and 10 wide it moves 3 units.
            rc.X += (s.Height - s.Width) / 2;
            t.Rectangle = rc;
            printItems.Add(t);

            return printItems;
        }

        /// <summary>
        /// Only the constructor sets checked_; it picks which character PrintItems draws.
        /// </summary>
        private bool checked_ = false;
        /// <summary>
        /// No code here changes symbol_, so it stays 'V'.
        /// </summary>
        private char symbol_ = 'V';

        public Checkbox(bool check,string style)
        {
            style_ = new Style(style);
            checked_ = check;
        }

        /// <summary>
        /// 测量此画框中字符的大小, 不含 padding
        /// </summary>
        /// <param name="gr"></param>
        /// <returns></returns>
        private SizeF Size(Graphics gr)
        {
            // The cell rectangle's size is the layout bound, so a cell smaller than the glyph
            // limits the measured size.
            return gr.MeasureString(symbol_+"", Style.Font, CellRectangle(gr).Size);
        }
        /// <summary>
        /// 在当前参数设置不变的情况下修缮元素的大小, 如 Text 自动调节其最小尺寸
        /// </summary>
        public override SizeF TrimSize(Graphics gr)
        {
            // Height is used for both sides so the trimmed box is square.
            var s=Size(gr).Height;
            return new SizeF(s,s);
        }
        public override float DrawedWidth(Graphics gr)
        {
            float w = 0.0f;
            // A stored width is returned at once; nothing here clears W, so later changes to the
            // cell or font do not recompute it.
            if (W != null) return W.Value;
            else
            {
                if (widthPolicy_ == Item.SizePolicy.ExtendByParent)
                {
                    w = CellRectangle(gr).Width;
                }
                else
                {
                    // Uses the glyph's height, not its width, so a box that is not stretched to
                    // its cell stays square, matching TrimSize.
                    w = gr.MeasureString(symbol_+"", Style.Font).Height;
                }
                W = new FloatEx(w);
                return w;
            }
        }

        public override float DrawedHeight(Graphics gr)
        {
            float h = 0.0f;
            if (H != null) return H.Value;
            else
            {
                if (heightPolicy_ == Item.SizePolicy.ExtendByParent)
                {
                    h = CellRectangle(gr).Height;
                }
                else
                {
                    // Same measurement as DrawedWidth, so the width and height of a box that is
                    // not stretched match.
                    h = gr.MeasureString(symbol_+"", Style.Font).Height;
                }
                H = new FloatEx(h);
                return h;
            }
        }
    }
}
