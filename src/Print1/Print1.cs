/*
 * Builds a printable document model of pages, each holding one table of cell items (text and
 * checkboxes), and turns it into flat PreparedPrint pages of positioned rectangles and text.
 * Styles are bags of string settings parsed from "key:value;" text, and the fluent helper
 * properties return changed copies. Document.PreparePrintPages gives each page the print bounds,
 * then each Page asks its table and every item for PreparedPrint items, all measured with the same
 * Graphics. Items size themselves by their SizePolicy, place themselves inside their table cell by
 * the style's alignment, and keep a measured width or height once computed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Drawing;
using System.Drawing.Printing;
using StaffPrint;

namespace Print1
{
	/// <summary>
	/// Holds one float that never changes after construction, so a null reference can stand for
	/// "not measured yet" in the item size caches.
	/// </summary>
	public class FloatEx
	{
		public float Value
		{
			get { return value_; }
		}

		private float value_ = 0f;

		public FloatEx(float v)
		{
			value_ = v;
		}
	}

	/// <summary>
	/// Keeps every setting as a string under a key such as "fontSize", and each typed property
	/// parses it on read, falling back to Tahoma, 10pt, left/top alignment and black text when the
	/// key is absent.
	/// </summary>
	public class Style
	{
		#region Helper properties

		/// <summary>
		/// Each helper copies this style and changes one setting, so a chain like style.Bold.Right
		/// leaves the original style unchanged.
		/// </summary>
		public Style Right
		{
			get
			{
				Style ret = new Style(this);
				ret.Align = GAlignment.Right;
				return ret;
			}
		}
		public Style Left
		{
			get
			{
				Style ret = new Style(this);
				ret.Align = GAlignment.Left;
				return ret;
			}
		}
		public Style Center
		{
			get
			{
				Style ret = new Style(this);
				ret.Align = GAlignment.Center;
				return ret;
			}
		}
		public Style Bold
		{
			get
			{
				Style ret = new Style(this);
				// OR-ing keeps an existing italic flag: Italic followed by Bold gives Bold|Italic,
				// which the setter stores as "bold,italic".
				ret.FontStyle = ret.FontStyle | FontStyle.Bold;
				return ret;
			}
		}
		public Style Italic
		{
			get
			{
				Style ret = new Style(this);
				ret.FontStyle = ret.FontStyle | FontStyle.Italic;
				return ret;
			}
		}
		public Style BackColor(System.Drawing.Color clr)
		{
			Style ret = new Style(this);
			ret.CellBackColor = clr;
			return ret;
		}
		public Style Resize(float size)
		{
			Style ret = new Style(this);
			// Adds to the current size, so a default 10 with Resize(2) gives 12, whereas Size
			// replaces the value outright.
			ret.FontSize += size;
			return ret;
		}
		public Style Size(float size)
		{
			Style ret = new Style(this);
			ret.FontSize = size;
			return ret;
		}
		#endregion

		#region New style
		public enum GAlignment { Left, Right, Center };
		public enum VAlignment { Top, Bottom, Center };

		public GAlignment Align
		{
			get
			{
				GAlignment result = GAlignment.Left;
				if (values_.ContainsKey("align"))
				{
					// "far" and "near" are accepted as synonyms; any unrecognised value leaves the
					// result at Left.
					switch (values_["align"])
					{
						case "far":
						case "right":
							result = GAlignment.Right;
							break;
						case "near":
						case "left":
							result = GAlignment.Left;
							break;
						case "center":
							result = GAlignment.Center;
							break;
					}
				}
				return result;
			}

			// Writes the canonical word, so the getter reads back the same value.
			set
			{
				if (value == GAlignment.Center) values_["align"] = "center";
				if (value == GAlignment.Left) values_["align"] = "left";
				if (value == GAlignment.Right) values_["align"] = "right";
			}
		}
		/// <summary>
		/// Has no setter; bottom or center alignment comes only from style text such as
		/// "valign:bottom".
		/// </summary>
		public VAlignment VAlign
		{
			get
			{
				VAlignment result = VAlignment.Top;
				if (values_.ContainsKey("valign"))
				{
					switch (values_["valign"])
					{
						case "far":
						case "bottom":
							result = VAlignment.Bottom;
							break;
						case "near":
						case "top":
							result = VAlignment.Top;
							break;
						case "center":
							result = VAlignment.Center;
							break;
					}
				}
				return result;
			}
		}
		#endregion

		public Style()
		{
		}
		public Style(string style)
		{
			ApplyStyle(style);
		}

		public Style(Style style)
		{
			ApplyStyle(style);
		}
		/// <summary>
		/// Copies s1 and overlays s2, so keys present in s2 win and neither operand is modified.
		/// </summary>
		public static Style operator +(Style s1, Style s2)
		{
			Style ret = new Style(s1);
			ret.ApplyStyle(s2);
			return ret;
		}
		public static Style operator +(Style s1, string s2)
		{
			Style ret = new Style(s1);
			ret.ApplyStyle(s2);
			return ret;
		}

		/// <summary>
		/// Keys are compared case-sensitively, so "fontsize" and "fontSize" are different settings.
		/// </summary>
		private Dictionary<string, string> values_ = new Dictionary<string,string>();

		/// <summary>
		/// Splits on ';' and then ':' and trims both parts: "fontSize: 12; align:right" stores
		/// fontSize=12 and align=right. A segment with no colon is ignored, text after a second
		/// colon is dropped ("a:b:c" stores a=b), and a repeated key keeps its last value.
		/// </summary>
		public void ApplyStyle(string style)
		{
			style = style == null ? "" : style.Trim();
			if (style != null && style.Length > 0)
			{
				string[] pairs = style.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
				foreach (string p in pairs)
				{
					string[] val = p.Split(new char[] { ':' }, StringSplitOptions.None);
					if (val.Length > 1) values_[val[0].Trim()] = val[1].Trim();
				}
			}

		}
		/// <summary>
		/// Copies every entry of the other style over this one, replacing keys both share.
		/// </summary>
		public void ApplyStyle(Style style)
		{
			foreach (string s in style.values_.Keys)
			{
				values_[s] = style.values_[s];
			}
		}

		public FontStyle FontStyle
		{
			get 
			{
				FontStyle result = FontStyle.Regular;

				if (values_.ContainsKey("fontStyle"))
				{
					// The value is lowercased and split on commas; only "bold" and "italic" add
					// flags, other words are ignored.
					string[] fss = values_["fontStyle"].ToLower().Split(new char[]{','}, StringSplitOptions.RemoveEmptyEntries);
					foreach (string fs in fss)
					{
						switch (fs)
						{
							case "bold":
								result |= FontStyle.Bold;
								break;
							case "italic":
								result |= FontStyle.Italic;
								break;
						}
					}
				}
				
				return result;
			}
			// Only Bold, Italic or both together are written; any other value, including Regular,
			// leaves the stored entry as it was.
			set
			{
				if (value == FontStyle.Bold) values_["fontStyle"] = "bold";
				if (value == FontStyle.Italic) values_["fontStyle"] = "italic";
				if (value == (FontStyle.Bold | FontStyle.Italic)) values_["fontStyle"] = "bold,italic";
			}
		}
		public string FontFamilyName
		{
			get 
			{
				string result = "Tahoma";
				if (values_.ContainsKey("fontFamily"))
				{
					result = values_["fontFamily"];
				}
				return result;
			}
		}
		public float FontSize
		{
			get
			{
				float result = 10f;
				if (values_.ContainsKey("fontSize"))
				{
					// Invariant culture makes "10.5" parse the same on every machine locale; a
					// non-numeric value throws when read.
					result = Convert.ToSingle(values_["fontSize"], CultureInfo.InvariantCulture);
				}
				return result;
			}
			// Stored with invariant culture so the getter parses it back unchanged.
			set { values_["fontSize"] = value.ToString(CultureInfo.InvariantCulture); }
		}
		public Color CellBackColor
		{
			get
			{
				Color result = Color.Empty;
				if (values_.ContainsKey("cellBackColor"))
				{
					string v = values_["cellBackColor"];
					// A leading '#' selects HTML hex parsing, anything else is treated as a color
					// name.
					result = v.StartsWith("#") ? ColorTranslator.FromHtml(v) : Color.FromName(v);
				}
				return result;
			}
			// Named colors are stored by name and others as HTML hex, both of which the getter can
			// parse back.
			set { values_["cellBackColor"] = value.IsNamedColor ? value.Name : ColorTranslator.ToHtml(value); }
		}
		public Color ForeColor
		{
			get
			{
				Color result = Color.Black;
				if (values_.ContainsKey("fontColor"))
				{
					// Only color names are read here; hex text is not parsed for the font color.
					result = Color.FromName(values_["fontColor"]);
				}
				return result;
			}
		}
		public Font Font
		{
			get
			{
				// Builds a new Font object from family, size and style on every read.
				return new Font(FontFamilyName, FontSize, FontStyle);
			}
		}
	}

	/// <summary>
	/// Owns the editable pages and the prepared print pages made from them; Preview fills the pages
	/// through the overridable Create and hands the document to PrintEngine with orientation and
	/// duplex settings.
	/// </summary>
	public class Document
	{
		public void Preview()
		{
			// The flag makes Create run on the first Preview only, so later previews reuse the
			// pages already built.
			if (!created_)
			{
				Create();
				created_ = true;
			}
			PrintEngine pe = new PrintEngine(this);
			pe.Landscape = Landscape;
			pe.Duplex = Duplex;
			pe.Preview();
		}

		public virtual void Create()
		{
		}

		public List<PreparedPrint.Page> PrintPages
		{
			// Before preparation this returns a new empty list each time, so items added to it are
			// not kept.
			get { return printPages_ != null?printPages_:new List<PreparedPrint.Page>(); }
		}
		/// <summary>
		/// Resetting the cached lists makes the next PreparePrintPages call rebuild everything.
		/// </summary>
		public void ClearPrintPages()
		{
			printPages_ = null;
			splitPages_ = null;
		}
		public void PreparePrintPages(Graphics gr, RectangleF bounds)
		{
			// Preparation runs once; later calls keep the pages built with the first Graphics and
			// bounds until ClearPrintPages is called.
			if (printPages_ == null)
			{
				printPages_ = new List<PreparedPrint.Page>();

				foreach (Print1.Page p in pages_)
				{
					p.Bounds = bounds;
					// DefaultBounds starts at -1, so only a positive X or Y replaces the print
					// bounds' origin; width and height always come from the bounds.
					if (p.DefaultBounds.Y > 0f) p.Bounds.Y = p.DefaultBounds.Y;
					if (p.DefaultBounds.X > 0f) p.Bounds.X = p.DefaultBounds.X;
					PreparedPrint.Page rpp = p.PrintPage(gr);
					printPages_.Add(rpp);

				}
			}
		}
		public List<Print1.Page> Pages
		{
			get { return pages_; }
		}
		public Print1.Page AddPage()
		{
			Print1.Page p = new Print1.Page();
			pages_.Add(p);
			return p;
		}

		public bool Landscape = false;
		public System.Drawing.Printing.Duplex Duplex = System.Drawing.Printing.Duplex.Default;
		private bool created_ = false;
		private List<PreparedPrint.Page> printPages_ = null;
		private List<Print1.Page> splitPages_ = null;
		private List<Page> pages_ = new List<Page>();
	}

	/// <summary>
	/// Wraps a single table that fills the page and flattens it into one PreparedPrint page.
	/// </summary>
	public class Page
	{
		public RectangleF Bounds;
		public Table Table
		{
			get { return table_; }
		}
		/// <summary>
		/// Adds the table's own rectangle first and then every piece each item produces; drawing
		/// order is later decided by ZOrder, not by this list order.
		/// </summary>
		public PreparedPrint.Page PrintPage(Graphics gr)
		{
			PreparedPrint.Page pg = new PreparedPrint.Page();
			PreparedPrint.Rect r = table_.PrintRect(gr);
			pg.AddItem(r);

			foreach (Item ti in table_.GetItems(false))
			{
				foreach (PreparedPrint.Item pi in ti.PrintItems(gr))
				{
					pg.AddItem(pi);
				}
			}
			return pg;
		}
		/// <summary>
		/// -1 in any field means unset; Document.PreparePrintPages overrides only positive X and Y.
		/// </summary>
		public RectangleF DefaultBounds = new RectangleF(-1f, -1f, -1f, -1f);
		private Table table_ = new Table();
		public void ClearSizes()
		{
			table_.ClearSizes();
		}
		public Page()
		{
			// Replaces the field's initial table with one bound to this page, stretched to the
			// page on both axes.
			table_ = new Table(this);
			table_.WidthPolicy = Item.SizePolicy.ExtendByParent;
			table_.HeightPolicy = Item.SizePolicy.ExtendByParent;
		}
	}

	/// <summary>
	/// Border and fill settings copied into PreparedPrint.Rect; a width of zero draws no line and
	/// Color.Empty draws no fill.
	/// </summary>
	public class RectangleStyle
	{
		public bool ellipceBorder = false;
		public float outerBorderWidth_ = 0f;
		public float innerBorderWidth_ = 0f;
		public float bottomBorderWidth_ = 0f;
		public float leftBorderWidth_ = 0f;
		public float rightBorderWidth_ = 0f;
		public float topBorderWidth_ = 0f;
		public Color lineColor_ = Color.Black;
		public Color backColor_ = Color.Empty;
	}

	/// <summary>
	/// Base for anything placed in a table cell: position comes from its column and row offsets
	/// plus location_, size from the subclass, and the style's alignment shifts it inside the cell.
	/// </summary>
	public abstract class Item
	{
		#region constructors

		public enum SizePolicy { Fixed = 1, Grow = 2, Autosize = 3, ExtendByParent = 4 };
		protected Item() { }
		#endregion

		#region interface implementations (width, height, pages)
		public abstract float DrawedWidth(System.Drawing.Graphics gr);
		public abstract float DrawedHeight(System.Drawing.Graphics gr);
		public abstract List<PreparedPrint.Item> PrintItems(System.Drawing.Graphics gr);

		public virtual SizeF TrimSize(System.Drawing.Graphics gr)
		{
			return new SizeF(DrawedWidth(gr), DrawedHeight(gr));
		}
		#endregion

		#region helper routines
		/// <summary>
		/// Spans are inclusive: Col 2 with ColSpan 3 covers columns 2 to 4; with no table the
		/// result is an empty rectangle.
		/// </summary>
		public RectangleF CellRectangle(Graphics gr)
		{
			return table_ != null ? table_.GetCellRectangle(Col, Row, Col + ColSpan - 1, Row + RowSpan - 1, gr) : new RectangleF();
		}

		/// <summary>
		/// Starts at the item's column/row origin with its trimmed size, then shifts by the free
		/// space in the cell: with cell Right 100 and item Right 60, right alignment moves it 40
		/// and center moves it 20, and the same applies vertically.
		/// </summary>
		public RectangleF DrawedRectangle(Graphics gr)
		{
			RectangleF rect = new RectangleF(new PointF(DrawedLeft(gr), DrawedTop(gr)), TrimSize(gr));
			if (table_ != null)
			{
				RectangleF cell = CellRectangle(gr);
				if (Style.Align == Style.GAlignment.Right)
				{
					rect.X += cell.Right - rect.Right;
				}
				else if (Style.Align == Style.GAlignment.Center)
				{
					rect.X += (cell.Right - rect.Right) / 2;
				}
				if (Style.VAlign == Style.VAlignment.Bottom)
				{
					rect.Y += cell.Bottom - rect.Bottom;
				}
				else if (Style.VAlign == Style.VAlignment.Center)
				{
					rect.Y += (cell.Bottom - rect.Bottom) / 2;
				}

			}
			return rect;
		}
		public int ZOrder
		{
			// A zero ZOrder means the item takes its table's ZOrder.
			get { return zorder_ == 0 && table_ != null ? table_.ZOrder : zorder_; }
			set { zorder_ = value; }

		}
		private int zorder_ = 0;
		#endregion

		#region style - helper properties

		/// <summary>
		/// Asks the table for the style of this item's cell and, when the item's style sets a cell
		/// background, puts that color in place of the cell's.
		/// </summary>
		public RectangleStyle CellStyle
		{
			get
			{
				if (table_ == null)
					return null;
				else
				{
					RectangleStyle rs = table_.GetCellStyle(Col, Row);
					if (style_.CellBackColor != Color.Empty)
					{
						rs.backColor_ = style_.CellBackColor;
					}
					return rs;
				}
			}
		}
		#endregion

		#region properties (likely not to override)
		public RectangleStyle ItemBorders = new RectangleStyle();
		public int Col
		{
			get { return col_ == null ? -1 : col_.Index; }
			// Requires a table; the table is grown so the last spanned column exists before the
			// column is looked up, and the getter reports -1 until a column is set.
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
			// Growing the span also grows the table so the new last spanned column exists.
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
		public float Width
		{
			get { return width_; }
			// Setting a width also switches the width policy to Fixed, so the value is used as
			// given.
			set { width_ = value; widthPolicy_ = SizePolicy.Fixed; }
		}
		public FloatEx W = null;
		public FloatEx H = null;
		public FloatEx L = null;
		public FloatEx T = null;
		/// <summary>
		/// Added on each side of measured text width, so a 40-unit string becomes 40.02 wide.
		/// </summary>
		public float WidthPadding = 0.01f;
		public float Height
		{
			get { return height_; }
			set { height_ = value; heightPolicy_ = SizePolicy.Fixed; }
		}
		public Style Style
		{
			get { return style_; }
		}
		#endregion

		#region properties - virtual
		/// <summary>
		/// location_ is an offset from the column's drawn left edge, or the absolute position when
		/// there is no table.
		/// </summary>
		public virtual float DrawedLeft(System.Drawing.Graphics gr)
		{
			float left = location_.X;
			if (table_ != null)
			{
				left += table_.Columns[Col].DrawedLeft(gr);
			}
			return left;
		}
		public virtual float DrawedTop(System.Drawing.Graphics gr)
		{
			float top = location_.Y;
			if (table_ != null)
			{
				top += table_.Rows[Row].DrawedTop(gr);
			}
			return top;
		}
		#endregion

		#region ZPrint stuff
		/// <summary>
		/// Copies the item's own borders onto its drawn rectangle; the cell background comes
		/// separately from PrintCellRect.
		/// </summary>
		public PreparedPrint.Rect PrintRect(Graphics gr)
		{
			PreparedPrint.Rect p = new PreparedPrint.Rect();

			p.Rectangle = DrawedRectangle(gr);
			p.ellipceBorder = ItemBorders.ellipceBorder;
			p.outerBorderWidth_ = ItemBorders.outerBorderWidth_;
			p.leftBorderWidth_ = ItemBorders.leftBorderWidth_;
			p.topBorderWidth_ = ItemBorders.topBorderWidth_;
			p.rightBorderWidth_ = ItemBorders.rightBorderWidth_;
			p.bottomBorderWidth_ = ItemBorders.bottomBorderWidth_;
			p.color_ = ItemBorders.lineColor_;
			p.backColor_ = ItemBorders.backColor_;

			p.ZOrder = ZOrder;

			return p;
		}
		/// <summary>
		/// Returns null when the item has no table; otherwise uses the whole cell rectangle with
		/// the cell's borders and background.
		/// </summary>
		public PreparedPrint.Rect PrintCellRect(Graphics gr)
		{
			PreparedPrint.Rect p = null;
			if (table_ != null)
			{
				p = new PreparedPrint.Rect();

				p.Rectangle = CellRectangle(gr);
				p.outerBorderWidth_ = CellStyle.outerBorderWidth_;
				p.leftBorderWidth_ = CellStyle.leftBorderWidth_;
				p.topBorderWidth_ = CellStyle.topBorderWidth_;
				p.rightBorderWidth_ = CellStyle.rightBorderWidth_;
				p.bottomBorderWidth_ = CellStyle.bottomBorderWidth_;
				p.color_ = CellStyle.lineColor_;
				p.backColor_ = CellStyle.backColor_;

				p.ZOrder = ZOrder;
			}
			return p;
		}

		#endregion
		#region data
		protected int colSpan_ = 1;
		protected int rowSpan_ = 1;
		private Table.TableRow row_ = null;
		private Table.Column col_ = null;
		protected Table table_ = null;
		protected float width_ = 0f;
		protected float height_ = 0f;
		protected SizePolicy widthPolicy_ = SizePolicy.Autosize;
		protected SizePolicy heightPolicy_ = SizePolicy.Autosize;
		protected Style style_ = new Style();
		protected PointF location_ = new PointF(0f, 0f);
		#endregion
	}

	/// <summary>
	/// Draws the cell background, a thinly outlined square as tall as the symbol, and the symbol
	/// itself centered in it when checked.
	/// </summary>
	public class Checkbox : Item
	{
		public override List<PreparedPrint.Item> PrintItems(System.Drawing.Graphics gr)
		{
			List<PreparedPrint.Item> pp = new List<PreparedPrint.Item>();
			PreparedPrint.Item bg = PrintCellRect(gr);
			pp.Add(bg);

			PreparedPrint.Rect rect = PrintRect(gr);

			rect.outerBorderWidth_ = 0.01f;

			pp.Add(rect);

			// An unchecked box prints a space, so the text item is still produced.
			PreparedPrint.Text pt = new PreparedPrint.Text((checked_?symbol_:' ') + "", Style);
			pt.Format.Alignment = StringAlignment.Center;
			pt.ZOrder = ZOrder;

			RectangleF r = DrawedRectangle(gr);
			SizeF sz = Size(gr);
			// Shifts the text by half the gap between symbol height and width: a symbol 12 high
			// and 8 wide moves 2 to the right.
			r.X += ((sz.Height - sz.Width) / 2);

			pt.Rectangle = r;
			pp.Add(pt);
			return pp;
		}

		bool checked_ = false;
		char symbol_ = 'V';

		public Checkbox(bool check, string style)
		{
			style_ = new Style(style);
			checked_ = check;
		}
		private SizeF Size(Graphics gr)
		{
			// Measures the symbol wrapped to the cell's size.
			return gr.MeasureString(symbol_ + "", Style.Font, CellRectangle(gr).Size);
		}

		/// <summary>
		/// A square whose side is the symbol's height, so the drawn box stays square.
		/// </summary>
		public override SizeF TrimSize(System.Drawing.Graphics gr)
		{
			float size = Size(gr).Height;
			return new SizeF(size, size);
		}
		public override float DrawedWidth(System.Drawing.Graphics gr)
		{
			float w = 0;
			// A stored width is returned at once; otherwise the cell width is used for
			// ExtendByParent, or the symbol's height for any other policy, and the result is
			// stored.
			if (W != null) return W.Value;
			if (widthPolicy_ == SizePolicy.ExtendByParent)
			{
				w = CellRectangle(gr).Width;
			}
			else
			{
				w = gr.MeasureString(symbol_ + "", this.Style.Font).Height;
			}
			W = new FloatEx(w);
			return w;
		}
		public override float DrawedHeight(System.Drawing.Graphics gr)
		{
			float h = 0;
			if (H != null) return H.Value;
			if (heightPolicy_ == SizePolicy.ExtendByParent)
			{
				h = CellRectangle(gr).Height;
			}
			else
			{
				h = gr.MeasureString(symbol_ + "", this.Style.Font).Height;
			}
			H = new FloatEx(h);
			return h;
		}
	}

    /// <summary>
    /// A text cell item whose drawn box is measured from its string, wrapping inside the cell.
    /// </summary>
    public class Text : Item
	{
		public override List<PreparedPrint.Item> PrintItems(System.Drawing.Graphics gr)
		{
			List<PreparedPrint.Item> pp = new List<PreparedPrint.Item>();
			pp.Add(PrintCellRect(gr));
			pp.Add(PrintRect(gr));
			
			PreparedPrint.Text pt = new PreparedPrint.Text(text_, Style);
			pt.ZOrder = ZOrder;
			pt.Rectangle = DrawedRectangle(gr);
			pp.Add(pt);
			return pp;
		}

		private string text_ = "";

		public Text(string text, string style)
		{
			style_ = new Style(style);
			text_ = text;
		}

		/// <summary>
		/// Measures the text wrapped to the cell size plus padding on both sides; DrawedRectangle
		/// uses this size rather than DrawedWidth.
		/// </summary>
		public override SizeF TrimSize(Graphics gr)
		{
			SizeF ret = gr.MeasureString(text_, Style.Font, CellRectangle(gr).Size);
			ret.Width += WidthPadding * 2f;
			return ret;
		}
		public override float DrawedWidth(Graphics gr)
		{
			// Checked in order: stored value, no table or Fixed (width_), ExtendByParent (from the
			// first spanned column's left to the last one's right edge), then unwrapped measured
			// width for Autosize or at least width_ for Grow: a 40.02 measurement with width_ 50
			// gives 50 under Grow.
			if (W != null) return W.Value;
			if (table_ == null || widthPolicy_ == SizePolicy.Fixed)
			{
				W = new FloatEx(width_);
				return width_;
			}
			else if (widthPolicy_ == SizePolicy.ExtendByParent)
			{
				float l = table_.Columns[Col].DrawedLeft(gr);
				float r = table_.Columns[Col + ColSpan - 1].DrawedLeft(gr)
					+ table_.Columns[Col + ColSpan - 1].DrawedWidth(gr);
				float w = r - l;
				W = new FloatEx(w);
				return w;
			}
			else
			{
				float widthByWords = WidthPadding * 2f + gr.MeasureString(text_, Style.Font).Width;
				if (widthPolicy_ == SizePolicy.Autosize)
				{
					W = new FloatEx(widthByWords);
					return widthByWords;
				}
				else if (widthPolicy_ == SizePolicy.Grow)
				{
					W = new FloatEx(Math.Max(widthByWords, width_));
					return W.Value;
				}
				else
				{
					// Reached only for a SizePolicy value outside the four defined ones.
					throw new Exception("unknown width policy of text");
				}
			}
		}
		public override float DrawedHeight(Graphics gr)
		{
			if (H != null) return H.Value;
			if (table_ == null || heightPolicy_ == SizePolicy.Fixed)
			{
				H = new FloatEx(height_);
				return height_;
			}
			else if (heightPolicy_ == SizePolicy.ExtendByParent)
			{
				float w = CellRectangle(gr).Height;
				H = new FloatEx(w);
				return w;
			}
			else
			{
				// Wraps the text at the item's drawn width with unlimited height, so the height
				// follows the width policy.
				float heightByWords = gr.MeasureString(text_, Style.Font, new SizeF(DrawedWidth(gr), float.MaxValue)).Height;
				if (heightPolicy_ == SizePolicy.Autosize)
				{
					H = new FloatEx(heightByWords);
					return heightByWords;
				}
				else if (heightPolicy_ == SizePolicy.Grow)
				{
					H = new FloatEx(Math.Max(heightByWords, height_));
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
