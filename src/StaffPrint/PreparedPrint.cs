/*
 * Holds device-ready print items: pages of positioned rectangles and text that paint themselves
 * onto a Graphics. Split cuts one tall page into page-sized bands by each item's top edge, and
 * Print draws items grouped by ascending ZOrder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Drawing.Printing;
using Print1;

namespace StaffPrint
{
	public class PreparedPrint
	{
		public PreparedPrint()
		{
		}

		public class Page
		{
			public List<Item> Items
			{
				get { return items_; }
			}
			public void AddItem(Item it)
			{
				items_.Add(it);
			}

			/// <summary>
			/// The first band spans bounds.Top plus Height from 0, later bands one Height each;
			/// items are moved up by the band start, and after the first band down by bounds.Top.
			/// With Top 50 and Height 700, an item at 800 falls in band 750..1450 and is drawn at
			/// 100.
			/// </summary>
			static List<Item> TakePage(RectangleF bounds, ref List<Item> items, ref float begin)
			{
				List<Item> drop = new List<Item>();
				List<Item> ret = new List<Item>();

				float end = begin == 0f?begin + bounds.Top + bounds.Height:begin + bounds.Height;
				foreach (Item item in items)
				{
					if ((begin == 0f || item.Rectangle.Top > begin) && item.Rectangle.Top <= end)
					{
						// Only the top edge decides the band, and the item object itself is moved,
						// so the source page's items share the new positions.
						item.Rectangle = new RectangleF(item.Rectangle.X, item.Rectangle.Y - begin + (begin == 0f?0f:bounds.Top), item.Rectangle.Width, item.Rectangle.Height);
						ret.Add(item);
					}
					else
					{
						drop.Add(item);
					}
				}

				begin = end;
				items = drop;
				return ret;
			}
			/// <summary>
			/// Repeats TakePage until every item has been placed on some page.
			/// </summary>
			public List<Page> Split(RectangleF bounds)
			{
				List<Page> ret = new List<Page>();

				float begin = 0f;
				List<Item> inp = new List<Item>();
				inp.AddRange(items_);

				while (inp.Count > 0)
				{
					List<Item> items = TakePage(bounds, ref inp, ref begin);
					Page p = new Page();
					p.items_.AddRange(items);
					ret.Add(p);
				}
	
				return ret;
			}
			/// <summary>
			/// Groups items by ZOrder and draws the groups in ascending order, so higher values
			/// paint over lower ones; within a group the list order is kept.
			/// </summary>
			public void Print(Graphics gr)
			{
				Dictionary<int, List<Item>> zitems = new Dictionary<int, List<Item>>();
				foreach (Item item in Items)
				{
					if (!zitems.ContainsKey(item.ZOrder))
					zitems[item.ZOrder] = new List<Item>();
					zitems[item.ZOrder].Add(item);
				}

				List<int> zorders = zitems.Keys.ToList();
				zorders.Sort();
				foreach (int z in zorders)
				{
					foreach (Item item in zitems[z])
					{
						item.Print(gr);
					}
				}

			}
			protected List<Item> items_ = new List<Item>();
		}
		public abstract class Item
		{
			public abstract void Print(Graphics gr);
			public int ZOrder = 0;
			public virtual RectangleF Rectangle
			{
				get { return rectangle_; }
				set { rectangle_ = value; }
			}
			protected RectangleF rectangle_ = new RectangleF(0, 0, 0, 0);
		}

		public class Rect : Item
		{
			public bool ellipceBorder = false;
			public float outerBorderWidth_ = 0f;
			public float bottomBorderWidth_ = 0f;
			public float leftBorderWidth_ = 0f;
			public float rightBorderWidth_ = 0f;
			public float topBorderWidth_ = 0f;
			public Color backColor_ = Color.Empty;
			public Color color_ = Color.Black;
			/// <summary>
			/// Fills first, then draws side lines and the full outline, so borders stay on top of
			/// the fill.
			/// </summary>
			public override void Print(Graphics gr)
			{
				RectangleF r = Rectangle;

				if (backColor_ != Color.Empty)
				{
					using (Brush brush = new SolidBrush(backColor_)) gr.FillRectangle(brush, r);
				}

				// horizontal lines
				if (topBorderWidth_ > 0f)
				{
					using (Pen pen = new Pen(color_, topBorderWidth_))
						gr.DrawLine(pen, r.Left, r.Top, r.Right, r.Top);
				}

				if (bottomBorderWidth_ > 0f)
				{
					using (Pen pen = new Pen(color_, bottomBorderWidth_))
						gr.DrawLine(pen, r.Left, r.Bottom, r.Right, r.Bottom);
				}

				// vertical lines
				if (rightBorderWidth_ > 0f)
				{
					using (Pen pen = new Pen(color_, rightBorderWidth_))
						gr.DrawLine(pen, r.Right, r.Bottom, r.Right, r.Top);
				}

				if (leftBorderWidth_ > 0f)
				{
					using (Pen pen = new Pen(color_, leftBorderWidth_))
						gr.DrawLine(pen, r.Left, r.Bottom, r.Left, r.Top);
				}

				// whole rectangle
				if (outerBorderWidth_ > 0f)
				{
					using (Pen pen = new Pen(color_, outerBorderWidth_))
						if (ellipceBorder)
						{
							gr.DrawEllipse(pen, r.X, r.Y, r.Width, r.Height);
						}
						else
						{
							gr.DrawRectangle(pen, r.X, r.Y, r.Width, r.Height);
						}
				}
			}
		}
		public class Text : Item
		{
			private string text_ = "";
			private Font font_ = new Font("Arial", 8f);
			public StringFormat Format = new StringFormat();
			private Color color_ = Color.Black;
			/// <summary>
			/// Copies font, color and alignment at construction, so later changes to the style do
			/// not affect this item; left alignment keeps the format's default.
			/// </summary>
			public Text(string text, Style style)
			{
				text_ = text;
				font_ = style.Font;
				color_ = style.ForeColor;

				if (style.Align == Style.GAlignment.Center)
				{
					Format.Alignment = StringAlignment.Center;
				}
				else if (style.Align == Style.GAlignment.Right)
				{
					Format.Alignment = StringAlignment.Far;
				}

			}

			public override void Print(Graphics gr)
			{
				RectangleF rec = Rectangle;
				using (Brush brush = new SolidBrush(color_)) gr.DrawString(text_, font_, brush, rec, Format);
			}
		}

	}

}
