/*
 * Picks one of three fixed RGB colours from a LoadSeverity by comparing against High in the enum's
 * numeric order.
 */
using Autodesk.AutoCAD.Colors;
using System.Drawing;

namespace PlusPlusPlugin
{
    public class Colours
    {
        public static Autodesk.AutoCAD.Colors.Color GetColourForLoadSeverity(LoadSeverity loadingSeverity)
        {
            // Any value above High takes this colour, including values with no name in the enum.
            if (loadingSeverity > LoadSeverity.High)
                return Autodesk.AutoCAD.Colors.Color.FromRgb(205, 32, 39);

            if (loadingSeverity == LoadSeverity.High)
                return Autodesk.AutoCAD.Colors.Color.FromRgb(204, 153, 0);

            // Everything below High falls through to this colour.
            return Autodesk.AutoCAD.Colors.Color.FromRgb(51, 204, 0);
        }
    }
}
