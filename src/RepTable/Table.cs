/*
 * Gives a table cell a rectangle that starts empty at the origin and is read and replaced through
 * a plain property with no checks.
 */
using System.Drawing;

namespace RepTable
{
    public class Table
    {
        public class Cell
        {
            private RectangleF rectangle_ = new RectangleF(0, 0, 0, 0);
            public RectangleF Rectangle
            {
                get
                {
                    return rectangle_;
                }
                set
                {
                    rectangle_ = value;
                }
            }
        }
    }
}
