using NLog;
using System;
using System.Collections.Generic;

namespace PlusPlusPlugin
{
    /// <summary>
    /// Compares strings taking into account if they are numbers.
    /// </summary>
    public class StringNumberComparer : IComparer<string>
    {
        /// <summary>
        /// Integers sort numerically and after any non-integer string. Two non-integer strings
        /// compare ordinally.
        /// </summary>
        public int Compare(string x, string y)
        {
            int xNumber;
            int yNumber;
            bool xIsNumeric = int.TryParse(x, out xNumber);
            bool yIsNumeric = int.TryParse(y, out yNumber);

            if (xIsNumeric && yIsNumeric)
            {
                return xNumber.CompareTo(yNumber);
            }
            else if (xIsNumeric)
            {
                return 1;
            }
            else if (yIsNumeric)
            {
                return -1;
            }
            else
            {
                return string.CompareOrdinal(x, y);
            }
        }
    }
}
