/*
 * Parses "key:value;key:value" strings into a dictionary and turns known keys into drawing
 * settings such as alignment, Font and cell colours, with fixed fallbacks when a key is missing.
 * Styles are merged by ApplyStyle, which only fills keys not already present, so whatever is
 * applied first wins. Element is an abstract printable item that owns such a Style and takes its
 * position from its parent cell's rectangle or from its own Location.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace RepTable
{
    public class Style
    {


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
                        case "right": f.Alignment = StringAlignment.Far; break;
                        case "near": f.Alignment = StringAlignment.Near; break;
                        case "left": f.Alignment = StringAlignment.Near; break;
                        case "center": f.Alignment = StringAlignment.Center; break;
                    }
                }
                return f;
            }
        }


        private Dictionary<string, string> values_ = new Dictionary<string, string>();

        /// <summary>
        /// Set only by the literal style string "-", which marks a separator and adds no keys.
        /// </summary>
        private bool sep_ = false;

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
            sep_ = style.sep_;
        }

        public bool Separator { get { return sep_; } }

        /// <summary>
        /// Example: " fontSize:12; align:center;;" gives fontSize "12" and align "center". Empty
        /// segments are dropped, a segment without a colon is ignored, and "a:b:c" stores only "b".
        /// A key already present, whether set earlier in the same call or before it, is never
        /// overwritten. Null or blank input leaves the style unchanged.
        /// </summary>
        public void ApplyStyle(string style)
        {
            if (style == "-")
            {
                sep_ = true;
            }
            else
            {
                style = (style == null) ? "" : style.Trim();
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
        }

        /// <summary>
        /// Copies only the keys the receiver lacks, so the receiver's own values take precedence.
        /// The separator flag is not carried here, which is why the copy constructor copies it
        /// separately.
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
                    // Words are comma separated and combined, so "bold,italic" gives Bold and
                    // Italic, and unknown words are ignored. The words are not trimmed, so a space
                    // after a comma stops that word from matching.
                    string[] styles = values_["fontStyle"].ToLower().Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (string fs in styles)
                    {
                        switch (fs)
                        {
                            case "bold":
                                style |= System.Drawing.FontStyle.Bold;
                                break;
                            case "italic":
                                style |= FontStyle.Italic;
                                break;
                        }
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
                if (values_.ContainsKey("fontFamily"))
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

        public Color CellBackColor
        {
            get
            {
                Color color = Color.White;
                if (values_.ContainsKey("cellBackColor"))
                {
                    // The colour is looked up by name through Color.FromName, e.g. "LightGray".
                    color = Color.FromName(values_["cellBackColor"]);
                }
                return color;

            }
        }

        public Color CellForeColor
        {
            get
            {
                Color color = Color.Black;
                if (values_.ContainsKey("fontColor"))
                {
                    color = Color.FromName(values_["fontColor"]);
                }
                return color;

            }
        }
        public Font Font
        {
            get
            {
                // A new Font is built on every read; with no keys set this gives Tahoma 10
                // regular.
                return new Font(this.FontFamilyName, this.FontSize, this.FontStyle);
            }
        }
    }

    public abstract class Element
    {
        protected Table.Cell parent_ = null;
        public Table.Cell Parent
        {
            get
            {
                return parent_;
            }
            set
            {
                parent_ = value;
            }
        }

        protected Style style_ = new RepTable.Style();

        public Style Style
        {
            get
            {
                return style_;
            }
        }

        public Element(string style)
        {
            style_.ApplyStyle(style);

        }

        public Element()
        {
        }

        public abstract bool Print(Graphics g, ref RectangleF rf);

        private PointF location_ = new PointF(0, 0);
        public PointF Location
        {
            get
            {
                return location_;
            }
            set
            {
                location_ = value;
            }
        }

        /// <summary>
        /// When a parent is set, the parent cell's rectangle supplies the position and Location is
        /// ignored. Left follows the same rule for X.
        /// </summary>
        public float Top
        {
            get
            {
                float top = 0;
                if (parent_ != null)
                {
                    top = parent_.Rectangle.Top;
                }
                else
                {
                    top = location_.Y;
                }

                return top;
            }
        }

        public float Left
        {
            get
            {
                float left = 0;
                if (parent_ != null)
                {
                    left = parent_.Rectangle.Left;
                }
                else
                {
                    left = location_.X;
                }

                return left;
            }
        }
    }
}
