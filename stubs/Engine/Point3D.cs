// Stand-in for WPF's System.Windows.Media.Media3D.Point3D (PresentationCore is not on Mono).
namespace System.Windows.Media.Media3D
{
    public struct Point3D : IEquatable<Point3D>
    {
        public Point3D(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }

        public bool Equals(Point3D other) => X.Equals(other.X) && Y.Equals(other.Y) && Z.Equals(other.Z);
        public override bool Equals(object obj) => obj is Point3D other && Equals(other);
        public override int GetHashCode() => X.GetHashCode() ^ Y.GetHashCode() ^ Z.GetHashCode();
        /// <summary>
        /// Here == compares through Equals, so NaN coordinates count as equal, unlike WPF, whose ==
        /// compares with the double == operator.
        /// </summary>
        public static bool operator ==(Point3D a, Point3D b) => a.Equals(b);
        public static bool operator !=(Point3D a, Point3D b) => !a.Equals(b);

        public override string ToString()
        {
            var culture = Globalization.CultureInfo.CurrentCulture;
            var separator = culture.NumberFormat.NumberDecimalSeparator == "," ? ";" : ",";
            return string.Format(culture, "{0}{3}{1}{3}{2}", X, Y, Z, separator);
        }
    }
}
