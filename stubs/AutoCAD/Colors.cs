// Stand-in for the AutoCAD .NET colour type (Autodesk.AutoCAD.Colors.Color).
namespace Autodesk.AutoCAD.Colors
{
    public sealed class Color
    {
        internal static readonly Color ByLayer = new Color(0, 0, 0, true);

        private Color(byte red, byte green, byte blue, bool byLayer)
        {
            Red = red;
            Green = green;
            Blue = blue;
            IsByLayer = byLayer;
        }

        public static Color FromRgb(byte red, byte green, byte blue) => new Color(red, green, blue, false);
        public byte Red { get; }
        public byte Green { get; }
        public byte Blue { get; }
        public bool IsByLayer { get; }

        public override bool Equals(object obj) =>
            obj is Color c && c.IsByLayer == IsByLayer && c.Red == Red && c.Green == Green && c.Blue == Blue;
        public override int GetHashCode() => IsByLayer ? -1 : (Red << 16) | (Green << 8) | Blue;
        public override string ToString() => IsByLayer ? "BYLAYER" : $"{Red},{Green},{Blue}";
    }
}
