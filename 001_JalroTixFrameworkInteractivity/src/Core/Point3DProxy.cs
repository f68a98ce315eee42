/*
 * Holds a mutable X, Y, Z triple and turns it into a WPF Point3D value when needed.
 */
using System.Windows.Media.Media3D;

namespace JalroTix.Framework.Interactivity.Core
{
  internal class Point3DProxy
  {
    public double X;
    public double Y;
    public double Z;

    public Point3DProxy(double x, double y, double z)
    {
      X = x;
      Y = y;
      Z = z;
    }

    public Point3D ToPoint3D()
    {
      return new Point3D(X, Y, Z);
    }
  }
}
