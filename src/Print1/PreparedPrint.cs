/*
 * Holds a print job as pages of positioned items and cuts one tall page into printer-sized pages.
 * Split copies the item list and calls TakePage repeatedly. Each call carries the running top
 * offset forward by reference and hands back the items not yet placed. Page.Print draws items in
 * ascending ZOrder, and each Item subclass draws itself: Rect as a fill plus border lines, Text as
 * a formatted string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;

namespace Print1
{
    public class PreparedPrint
    {


        public class Page
        {

            protected List<Item> items_ = new List<Item>();
            public List<Item> Items { get { return items_; } }

            public void AddItem(Item it)
            {
                items_.Add(it);
            }

            /// <summary>
            /// Takes the items whose top edge lies in the current band, rebases them onto a new
            /// page, returns the rest through items and moves begin to the band's end. On the first
            /// call (begin 0) the band also covers bounds.Top and items keep their Y. Later bands
            /// are bounds.Height tall and add bounds.Top back. Example with Top 50 and Height 700:
            /// the first band ends at 750, the next at 1450, and an item at Y 800 moves to 800 -
            /// 750 + 50 = 100.
            /// </summary>
            static List<Item> TakePage(RectangleF bounds, ref List<Item> items, ref float begin)
            {
                List<Item> cur = new List<Item>();
                List<Item> other = new List<Item>();

                float end = (begin == 0 ? begin + bounds.Top + bounds.Height : begin + bounds.Height);

                foreach (Item i in items)
                {
                    // The first band takes any item whose Top is no greater than end, negative
                    // tops included. Later bands skip items whose top equals begin, because the
                    // previous band already took them.
                    if ((begin == 0 || i.Rectangle.Top > begin) && i.Rectangle.Top <= end)
                    {
                        // The shifted rectangle is written onto the same Item object, so the
                        // source page's list sees the new position too.
                        i.Rectangle = new RectangleF(i.Rectangle.X, i.Rectangle.Y - begin + (begin == 0 ? 0 : bounds.Top), i.Rectangle.Width, i.Rectangle.Height);
                        cur.Add(i);
                    }
                    else
                    {
                        other.Add(i);
                    }
                }
                begin = end;
                items = other;

                return cur;
            }

            public List<Page> Split(RectangleF bounds)
            {
                List<Page> res = new List<Page>();

                float begin = 0;
                List<Item> items = new List<Item>();
                items.AddRange(items_); 
                // An empty page yields an empty list. An item taller than a band stays whole on
                // the page where its top falls.
                while (items.Count > 0)
                {
                    List<Item> cur = TakePage(bounds, ref items, ref begin);
                    Page p = new Page();
                    p.items_.AddRange(cur);
                    res.Add(p);

                }

                return res;

            }

            public void Print(System.Drawing.Graphics gr)
            {
                // Items sharing a ZOrder keep their insertion order within their bucket. The
                // sorted keys then order the buckets, e.g. -1 before 0 before 5, so higher values
                // are drawn on top.
                Dictionary<int, List<Item>> zOrders = new Dictionary<int, List<Item>>();
                foreach (Item it in Items)
                {
                    if (!zOrders.ContainsKey(it.ZOrder)) zOrders[it.ZOrder] = new List<Item>();
                    zOrders[it.ZOrder].Add(it);
                }

                List<int> oz = zOrders.Keys.ToList();
                oz.Sort();
                foreach (int o in oz)
                {
                    foreach (Item it in zOrders[o])
                    {
                        it.Print(gr);
                    }
                }
            }
        }

        public abstract class Item
        {
            public int ZOrder = 0;
            protected RectangleF rectangle_ = new RectangleF(0, 0, 0, 0);
            public virtual RectangleF Rectangle
            {
                get { return rectangle_; }
                set { rectangle_ = value; }
            }

            public abstract void Print(System.Drawing.Graphics gr);
        }

        public class Rect : Item
        {
            public bool ellipceBorder = false;
            public float outerBorderWidth_ = 0;
            public float bottomBorderWidth_ = 0;
            public float leftBorderWidth_ = 0;
            public float rightBorderWidth_ = 0;
            public float topBorderWidth_ = 0;
            public Color backColor_ = Color.Empty;
            public Color color_ = Color.Black;
            /// <summary>
            /// The fill comes first so the borders stay visible, and Color.Empty means no fill.
            /// Each side line is drawn only when its width is positive, and the outer outline comes
            /// last as an ellipse or a rectangle in the same bounds.
            /// </summary>
            public override void Print(System.Drawing.Graphics gr)
            {
                RectangleF rf = Rectangle;
                if (backColor_ != Color.Empty)
                {
                    using (Brush brush = new SolidBrush(backColor_)) gr.FillRectangle(brush, rf);
                }

                if (topBorderWidth_ > 0)
                {
                    using (Pen pen = new Pen(color_, topBorderWidth_))
                        gr.DrawLine(pen, rf.Left, rf.Top, rf.Right, rf.Top);
                }

                if (bottomBorderWidth_ > 0)
                {
                    using (Pen pen = new Pen(color_, bottomBorderWidth_))
                        gr.DrawLine(pen, rf.Left, rf.Bottom, rf.Right, rf.Bottom);
                }

                if (rightBorderWidth_ > 0)
                {
                    using (Pen pen = new Pen(color_, rightBorderWidth_))
                        gr.DrawLine(pen, rf.Right, rf.Bottom, rf.Right, rf.Top);
                }

                if (leftBorderWidth_ > 0)
                {
                    using (Pen pen = new Pen(color_, leftBorderWidth_))
                        gr.DrawLine(pen, rf.Left, rf.Bottom, rf.Left, rf.Top);
                }

                if (outerBorderWidth_ > 0)
                {
                    using (Pen pen = new Pen(color_, outerBorderWidth_))
                        if (ellipceBorder)
                        {
                            gr.DrawEllipse(pen, rf.X, rf.Y, rf.Width, rf.Height);
                        }
                        else
                        {
                            gr.DrawRectangle(pen, rf.X, rf.Y, rf.Width, rf.Height);
                        }
                }
            }
        }

        public class Text : Item
        {
            string text_ = "";
            Font font_ = new Font("Arial", 8);
            public StringFormat Format = new StringFormat();
            Color color_ = Color.Black;
            /// <summary>
            /// Font and colour come from the style. Alignment becomes Center or Far for the two
            /// matching values and otherwise keeps the StringFormat default.
            /// </summary>
            public Text(string text, Style style)
            {
                this.text_ = text;
                this.font_ = style.Font;
                this.color_ = style.ForeColor;
                if (style.Align == Style.GAlignment.Center)
                {
                    this.Format.Alignment = StringAlignment.Center;
                }
                else if (style.Align == Style.GAlignment.Right)
                {
                    this.Format.Alignment = StringAlignment.Far;
                }
            }

            public override void Print(Graphics gr)
            {
                RectangleF rf = Rectangle;
                using (Brush brush = new SolidBrush(color_)) gr.DrawString(text_, font_, brush, rf, Format);
            }

        }
    }
}
