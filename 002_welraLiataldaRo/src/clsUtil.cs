/*
 * Turns string coordinates into an integer Point, rounding each one, and can shift the result by a
 * delta.
 */
using System;

namespace welraLia.taldaRo
{
    using System.Drawing;

    public class clsUtil
    {
        /// <summary>
        /// Math.Round rounds halves to even, so "2.5" becomes 2 and "3.5" becomes 4. Unparseable
        /// text throws.
        /// </summary>
        public static Point getPoint(string x, string y)
        {
            return new Point((int)System.Math.Round(Double.Parse(x)), (int)System.Math.Round(Double.Parse(y)));

        }
        
        /// <summary>
        /// The delta is subtracted: ("10.4", "20.6") with delta (3, 5) gives (7, 16).
        /// </summary>
        public static Point getPoint(string x, string y, Point oDelta)
        {
            Point oPntOriginal = getPoint(x, y);


            oPntOriginal.X = oPntOriginal.X - oDelta.X;

            oPntOriginal.Y = oPntOriginal.Y - oDelta.Y;

            
            return oPntOriginal;
        }
    }
}
