/*
 * Holds a rectangle's border widths, line and background colours, and an ellipse-border flag as
 * public fields that callers set directly; Checkbox sets outerBorderWidth_.
 */
using System.Drawing;
using System.Drawing.Drawing2D;

namespace StaffPrint
{
    public class RectangleStyle
    {
        public bool ellipceBorder = false;
        public float outerBorderWidth_ = 0.0f;
        public float innerBorderWidth_ = 0.0f;
        public float bottomBorderWidth_ = 0.0f;
        public float leftBorderWidth_ = 0.0f;
        public float rightBorderWidth_ = 0.0f;
        public float topBorderWidth_ = 0.0f;
        public Color lineColor_ = Color.Black;
        public Color backColor_ = Color.Empty;
    }
}
