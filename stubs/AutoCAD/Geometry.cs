// Stand-in for the AutoCAD .NET geometry types (Autodesk.AutoCAD.Geometry): points, vectors, the UCS matrix and planes.
using System;
using System.Globalization;

namespace Autodesk.AutoCAD.Geometry
{
    public struct Point3d
    {
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public static Point3d Origin => new Point3d(0, 0, 0);
        public Vector3d GetAsVector() => new Vector3d(X, Y, Z);
        public static Point3d operator +(Point3d p, Vector3d v) => new Point3d(p.X + v.X, p.Y + v.Y, p.Z + v.Z);
        public static Point3d operator -(Point3d p, Vector3d v) => new Point3d(p.X - v.X, p.Y - v.Y, p.Z - v.Z);
        public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0},{1},{2})", X, Y, Z);
    }

    public struct Point2d
    {
        public Point2d(double x, double y) { X = x; Y = y; }
        public double X { get; }
        public double Y { get; }
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0},{1})", X, Y);
    }

    public struct Vector3d
    {
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public static Vector3d XAxis => new Vector3d(1, 0, 0);
        public static Vector3d YAxis => new Vector3d(0, 1, 0);
        public static Vector3d ZAxis => new Vector3d(0, 0, 1);
        public double Length => Math.Sqrt(DotProduct(this));
        public double DotProduct(Vector3d v) => X * v.X + Y * v.Y + Z * v.Z;
        public Vector3d CrossProduct(Vector3d v) => new Vector3d(Y * v.Z - Z * v.Y, Z * v.X - X * v.Z, X * v.Y - Y * v.X);
        public Vector3d GetNormal() => this / Length;
        public static Vector3d operator *(double s, Vector3d v) => new Vector3d(s * v.X, s * v.Y, s * v.Z);
        public static Vector3d operator /(Vector3d v, double s) => new Vector3d(v.X / s, v.Y / s, v.Z / s);
        public static Vector3d operator -(Vector3d v) => new Vector3d(-v.X, -v.Y, -v.Z);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0},{1},{2})", X, Y, Z);
    }

    public struct CoordinateSystem3d
    {
        public CoordinateSystem3d(Point3d origin, Vector3d xAxis, Vector3d yAxis)
        {
            Origin = origin;
            Xaxis = xAxis;
            Yaxis = yAxis;
            Zaxis = xAxis.CrossProduct(yAxis);
        }
        public Point3d Origin { get; }
        public Vector3d Xaxis { get; }
        public Vector3d Yaxis { get; }
        public Vector3d Zaxis { get; }
    }

    /// <summary>Only the coordinate system a transform maps the world axes to is kept.</summary>
    public struct Matrix3d
    {
        private readonly bool set;
        private readonly CoordinateSystem3d system;
        public Matrix3d(CoordinateSystem3d system) { set = true; this.system = system; }
        public static Matrix3d Identity => new Matrix3d(new CoordinateSystem3d(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis));
        public CoordinateSystem3d CoordinateSystem3d => set ? system : Identity.system;
    }

    public class PointOnSurface
    {
        private readonly Point3d point;
        internal PointOnSurface(Point3d point) { this.point = point; }
        public Point3d GetPoint() => point;
    }

    public class Plane
    {
        private const double Tolerance = 1e-10;
        public Plane(Point3d origin, Vector3d normal) { Set(origin, normal); }
        public Plane(Point3d origin, Vector3d uAxis, Vector3d vAxis) : this(origin, uAxis.CrossProduct(vAxis)) { }
        public Plane(Plane source) : this(source.PointOnPlane, source.Normal) { }
        public Point3d PointOnPlane { get; private set; }
        public Vector3d Normal { get; private set; }

        public void Set(Point3d origin, Vector3d normal)
        {
            PointOnPlane = origin;
            Normal = normal.GetNormal();
        }

        public double DistanceTo(Point3d point) => Math.Abs((point - PointOnPlane).DotProduct(Normal));

        public PointOnSurface GetClosestPointTo(Point3d point) =>
            new PointOnSurface(point - (point - PointOnPlane).DotProduct(Normal) * Normal);

        public bool IsCoplanarTo(Plane other) =>
            Normal.CrossProduct(other.Normal).Length < Tolerance && DistanceTo(other.PointOnPlane) < Tolerance;
    }
}
