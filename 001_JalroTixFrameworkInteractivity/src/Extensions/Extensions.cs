/*
 * Converts BrateLio spatial objects to WPF Point3D values and BrateLio grip types to this
 * library's GripType.
 */
using System;
using System.Windows.Media.Media3D;
using BrateLio.KTS_SpatialObjects;
using JalroTix.Framework.Interactivity.Enums;

namespace JalroTix.Framework.Interactivity.Extensions
{
  // ReSharper disable once UnusedMember.Global
  internal static class Extensions
  {
    /// <summary>
    /// A null argument throws ArgumentNullException before any coordinate is read.
    /// </summary>
    internal static Point3D ToPoint3D(this Vertex vertex)
    {
      if (vertex == null)
      {
        throw new ArgumentNullException("vertex cannot be null");
      }

      return new Point3D(vertex.X, vertex.Y, vertex.Z);
    }

    internal static Point3D ToPoint3D(this Point point)
    {
      if (point == null)
      {
        throw new ArgumentNullException("point cannot be null");
      }

      return point.Position.ToPoint3D();
    }

    /// <summary>
    /// Maps by role rather than by name: Default becomes Dimension, StartPoint becomes BasePoint,
    /// EndPoint becomes MidPoint, and Rotation stays Rotation. Any other value falls back to
    /// Custom.
    /// </summary>
    internal static GripType ToGripType(this BrateLio.GripType gripType)
    {
      switch (gripType)
      {
        case BrateLio.GripType.Default:
          return GripType.Dimension;
        case BrateLio.GripType.Rotation:
          return GripType.Rotation;
        case BrateLio.GripType.StartPoint:
          return GripType.BasePoint;
        case BrateLio.GripType.EndPoint:
          return GripType.MidPoint;
        default:
          return GripType.Custom;
      }
    }
  }
}
