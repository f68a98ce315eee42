/*
 * Point matching for cables: two points match when their X and Y each differ by at most 0.5, and Z
 * is ignored. A feature's vertex on a polyline is the first vertex that matches its base point.
 */
using JalroTix.Framework.Interactivity.Core;
using JalroTix.Framework.Interactivity.Features;
using System;
using System.Windows.Media.Media3D;

namespace PlusPlusPlugin
{
    public static class Utility
    {
        public static bool LogicallyEqual(Point3D point1, Point3D point2)
        {
            var tolerance = 0.5;

            return Math.Abs(point1.X - point2.X) <= tolerance && Math.Abs(point1.Y - point2.Y) <= tolerance;
        }

        /// <summary>
        /// Returns -1 when no vertex matches.
        /// </summary>
        public static int GetCableVertexOfFeature(this Polyline cable, Feature feature)
        {
            var vertexIndex = -1;
            for (var i = 0; i < cable.Vertices.Length; i++)
            {
                if (Utility.LogicallyEqual(feature.BasePoint.Value, cable.Vertices[i]))
                {
                    vertexIndex = i;
                    break;
                }
            }

            return vertexIndex;
        }
    }
}
