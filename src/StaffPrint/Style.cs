/*
 * Keeps a style as a string-to-string dictionary parsed from CSS-like text such as
 * "fontSize:12;align:right". Typed font, colour and alignment values are read from it, with a
 * default for any missing key. Styles combine by copying: the constructors, ApplyStyle and both +
 * operators lay keys over existing ones so the later value wins. Right, Left, Center, Bold and
 * Size each return a changed copy and leave the original alone. FloatEx is a small immutable float
 * box that items assign to W and H as a cached measurement.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Drawing;

namespace StaffPrint
{
    public class FloatEx
    {
        public float Value
        {
            get { return value_; }
        }
        private float value_ = 0.0f;
        public FloatEx(float v)
        {
            value_ = v;
        }
    }

    public class Style
    {
        public Style Right
        {
            get
            {
                Style style = new Style(this);
                style.Align = GAlignment.Right;
                return style;
            }
        }

        public Style Left
        {
            get
            {
                Style style = new Style(this);
                style.Align = GAlignment.Left;
                return style;
            }
        }
        
        public Style Center
        {
            get
            {
                Style style = new Style(this);
                style.Align = GAlignment.Center;
                return style;
            }
        }
        public Style Bold
        {
            get {
                Style style = new Style(this);
                // Adds Bold to the current style; Regular becomes "bold" and Italic becomes
                // "bold,italic" through the setter.
                style.FontStyle = style.FontStyle | FontStyle.Bold;
                return style;
            }
        }
        public Style Size(float size)
        {
            Style style = new Style(this);
            style.FontSize = size;
            return style;
        }
        public GAlignment Align
        {
            get
            {
                var a = GAlignment.Left;
                // "far" and "near" are aliases; an unknown or missing value gives Left.
                if (values_.ContainsKey("align"))
                {
                    switch (values_["align"])
                    {
                        case "far":
                        case "right":
                            a = GAlignment.Right;
                            break;
                        case "near":
                        case "left":
                            a = GAlignment.Left;
                            break;
                        case "center":
                            a = GAlignment.Center;
                            break;
                    }
                }
                return a;
            }
            set
            {
                // Writes the same lowercase names the getter reads, so a value survives a round
                // trip.
                if (value == GAlignment.Center) values_["align"] = "center";
                if (value == GAlignment.Left) values_["align"] = "left";
                if (value == GAlignment.Right) values_["align"] = "right";
            }
        }

        public VAlignment VAlign
        {
            get
            {
                var a = VAlignment.Top;
                // VAlign has no setter, so it can only come from style text; unknown values give
                // Top.
                if (values_.ContainsKey("valign"))
                {
                    switch (values_["valign"])
                    {
                        case "far":
                        case "bottom":
                            a = VAlignment.Bottom;
                            break;
                        case "near":
                        case "top":
                            a = VAlignment.Top;
                            break;
                        case "center":
                            a = VAlignment.Center;
                            break;
                    }
                }
                return a;
            }
        }

        public enum GAlignment { Left, Right, Center };
        
        public enum VAlignment { Top, Bottom, Center };

        /// <summary>
        /// Keys are matched case-sensitively, so style text must use exact spellings such as
        /// "fontSize" or "cellBackColor".
        /// </summary>
        private Dictionary<string, string> values_ = new Dictionary<string,string>();

        public Style() { }

        public Style(string style)
        {
            ApplyStyle(style);
        }

        public Style(Style style)
        {
            ApplyStyle(style);
        }

        public static Style operator + (Style s1, Style s2)
        {
            // Neither operand changes: s1 is copied, then the keys of s2 replace matching keys.
            Style s = new Style(s1);
            s.ApplyStyle(s2);
            return s;
        }

        public static Style operator + (Style s1, string s2)
        {
            Style s = new Style(s1);
            s.ApplyStyle(s2);
            return s;
        }

        public void ApplyStyle(string style)
        {
            // A null input is treated like an empty string and changes nothing.
            style = style == null ? "" : style.Trim();
            
            if (style != null && style.Length > 0)
            {
                // Parsing works like this: "fontSize: 12 ; align:right;" splits on ';' into two
                // entries, giving fontSize="12" and align="right". An entry with no ':' is
                // skipped, and only the text between the first and second ':' becomes the value.
                var ms = style.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var m in ms)
                {
                    var kv = m.Split(':');
                    if (kv.Length > 1) values_[kv[0].Trim()] = kv[1].Trim();
                }
            }
        }

        public void ApplyStyle(Style style)
        {
            // Every key of the other style is copied, overwriting any existing value.
            foreach (var k in style.values_.Keys)
            {
                values_[k] = style.values_[k];
            }
        }

        public FontStyle FontStyle
        {
            get
            {
                FontStyle s = FontStyle.Regular;
                if (values_.ContainsKey("fontStyle"))
                {
                    // The value is lowercased and split on commas, and each piece must equal
                    // "bold" or "italic" exactly to count.
                    var a = values_["fontStyle"].ToLower().Split(new char[]{','}, StringSplitOptions.RemoveEmptyEntries);
                    foreach (var v in a)
                    {
                        switch (v)
                        {
                            case "bold": s |= FontStyle.Bold; break;
                            case "italic": s |= FontStyle.Italic; break;
                        }
                    }
                }
                return s;
            }
            set
            {
                // Only Bold, Italic and Bold|Italic write a value; any other value, such as
                // Regular, leaves the stored fontStyle unchanged.
                if (value == FontStyle.Bold) values_["fontStyle"] = "bold";
                if (value == FontStyle.Italic) values_["fontStyle"] = "italic";
                if (value == (FontStyle.Bold | FontStyle.Italic)) values_["fontStyle"] = "bold,italic";
            }
        }

        public string FontFamilyName
        {
            get
            {
                // With no fontFamily key the font is Tahoma.
                string s = "Tahoma";
                if (values_.ContainsKey("fontFamily"))
                {
                    s = values_["fontFamily"];
                }
                return s;
            }
        }

        public float FontSize
        {
            get
            {
                float size = 10.0f;
                if (values_.ContainsKey("fontSize"))
                {
                    // Invariant culture means "10.5" parses the same on every locale; text that is
                    // not a number makes Convert.ToSingle throw.
                    size = Convert.ToSingle(values_["fontSize"], CultureInfo.InvariantCulture);
                }
                return size;
            }
            set {
                // Written with invariant culture so the getter reads back the same number.
                values_["fontSize"] = value.ToString(CultureInfo.InvariantCulture);
            }
        }

        public Color CellBackColor
        {
            get
            {
                Color bc = Color.Empty;
                if (values_.ContainsKey("cellBackColor"))
                {
                    // Colours are given by name, for example "LightGray"; with no key the value is
                    // Color.Empty.
                    bc = Color.FromName(values_["cellBackColor"]);
                }
                return bc;
            }
        }

        public Color ForeColor
        {
            get
            {
                Color c = Color.Black;
                if (values_.ContainsKey("fontColor"))
                {
                    c = Color.FromName(values_["fontColor"]);
                }
                return c;
            }
        }

        public Font Font
        {
            get
            {
                // Builds a new Font on every access from family, size and style.
                return new Font(FontFamilyName, FontSize, FontStyle);
            }
        }
    }
}
