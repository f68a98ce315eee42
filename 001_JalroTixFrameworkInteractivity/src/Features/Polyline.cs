/*
 * Abstract base for line-like features that caches the feature's geometry as a Point3D array and
 * measures distances along it. Vertices come from the geometry tree in one of three ways: the
 * PolyCurve of an SFGContainable, the PolyCurve of an SFGCurve, or, for any other tree, every
 * geometry vertex selected by the position mask. The constructor and GetLatestChanges run the same
 * extraction, so the cache changes only when GetLatestChanges is called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media.Media3D;
using BrateLio.KTS_SpatialObjects;
using BrateLio.StreetFeatureEngineDomain.StreetFeature;
using JalroTix.Framework.Interactivity.Extensions;
using JalroTix.Framework.Interactivity.Interfaces;
using KTS_FrameworkTools.Types;
using Geometries = BrateLio.StreetFeatureEngineDomain.StreetFeatureGeometry.Geometries;

// ReSharper disable once CheckNamespace
namespace JalroTix.Framework.Interactivity.Features
{
    #region Base Features

    public abstract class Polyline : Core.Feature, IPolyline
    {
        #region Fields

        // ReSharper disable once InconsistentNaming

        internal Polyline(Guid engineId, SFStreetFeature instance) : base(engineId, instance)
        {
            if (instance.GeometryTree is Geometries.SFGContainable)
            {
                // When the primitive curve is not a PolyCurve or has no vertex list, the feature
                // gets an empty array rather than null. DistanceTo and Length rely on that.
                var curve = (instance.GeometryTree as Geometries.SFGContainable)?.PrimitiveCurve as PolyCurve;
                if (curve?.Vertices == null)
                {
                    vertices = new Point3D[0];
                    return;
                }
                // Entries that are not Vertex objects are skipped, so the array can be shorter
                // than the curve's vertex list.
                vertices = curve.Vertices.OfType<Vertex>().Select(vertex => vertex.ToPoint3D()).ToArray();
                return;
            }

            if (instance.GeometryTree is Geometries.SFGCurve)
            {
                var geoTree = instance.GeometryTree as Geometries.SFGCurve;
                var curve = (geoTree?.PrimitiveCurve as PolyCurve);
                if (curve?.Vertices == null)
                {
                    vertices = new Point3D[0];
                    return;
                }

                vertices = curve.Vertices.OfType<Vertex>().Select(vertex => vertex.ToPoint3D()).ToArray();
                return;
            }
            // Fallback for any other geometry tree: gathers all vertices that the feature's
            // position mask selects.
            vertices = instance.GeometryTree
              .FindAllGeometryVertices(instance.GetGeometryMask(GeometryMaskType.Position))
              .Select(vertex => vertex.ToPoint3D()).ToArray();
        }

        #endregion

        // ReSharper disable once InconsistentNaming

        #region Inheritance

        public override void GetLatestChanges()
        {
            base.GetLatestChanges();

            var target = featureRef.Target;
            if (target == null)
            {
                throw new ArgumentNullException("Instance is null");
            }

            // Same three-way extraction as the constructor, applied to the current target. Both
            // must stay in step so that a refreshed feature matches a newly built one.
            if (target.GeometryTree is Geometries.SFGContainable)
            {
                var curve = (target.GeometryTree as Geometries.SFGContainable)?.PrimitiveCurve as PolyCurve;
                if (curve?.Vertices == null)
                {
                    vertices = new Point3D[0];
                    return;
                }
                vertices = curve.Vertices.OfType<Vertex>().Select(vertex => vertex.ToPoint3D()).ToArray();
                return;
            }

            if (target.GeometryTree is Geometries.SFGCurve)
            {
                var geoTree = target.GeometryTree as Geometries.SFGCurve;
                var curve = (geoTree?.PrimitiveCurve as PolyCurve);
                if (curve?.Vertices == null)
                {
                    vertices = new Point3D[0];
                    return;
                }

                vertices = curve.Vertices.OfType<Vertex>().Select(vertex => vertex.ToPoint3D()).ToArray();
                return;
            }

            vertices = target.GeometryTree
              .FindAllGeometryVertices(target.GetGeometryMask(GeometryMaskType.Position))
              .Select(vertex => vertex.ToPoint3D()).ToArray();
        }

        #endregion

        #region Properties

        private Point3D[] vertices;

        public Point3D[] Vertices => vertices;

        #endregion

        #region Methods

        /// <summary>
        /// Expands the given waypoint indices into every vertex index passed through, then sums
        /// DistanceBetweenPoints over consecutive pairs. For indices {0, 3, 1}, the path is
        /// 0,1,2,3,2,1 and five segments are summed. A single index gives 0.
        /// </summary>
        public double DistanceTo(params int[] indices)
        {
            if (indices == null || indices.Length == 0)
            {
                throw new ArgumentException();
            }

            if (vertices.Length == 0)
            {
                throw new ArgumentOutOfRangeException();
            }

            if (indices.Any(at => at < 0 || at > vertices.Length - 1))
            {
                throw new ArgumentOutOfRangeException();
            }

            var i = 0;
            var partitionedIndices = new List<int>();
            // Each waypoint pair contributes its start index up to, but not including, the next
            // waypoint. This way a shared waypoint appears only once.
            while (i < indices.Length - 1)
            {
                partitionedIndices.AddRange(Range(indices[i], indices[i + 1]));
                i++;
            }

            // Adds the final waypoint, which Range never includes.
            partitionedIndices.Add(indices.Last());
            var length = 0d;
            i = 0;
            while (i < partitionedIndices.Count - 1)
            {
                length += DistanceBetweenPoints(vertices[partitionedIndices[i]], vertices[partitionedIndices[i + 1]]);
                i++;
            }

            return length;
        }

        /// <summary>
        /// Returns a inclusive up to b exclusive, stepping up or down. When a equals b the do-loop
        /// still runs once and yields just [a], so {2, 2} becomes the path 2,2.
        /// </summary>
        private static List<int> Range(int a, int b)
        {
            var result = new List<int>();

            if (b > a)
            {
                do
                {
                    result.Add(a++);
                } while (a < b);
            }
            else
            {
                do
                {
                    result.Add(a--);
                } while (a > b);
            }

            return result;
        }

        /// <summary>
        /// Walks from the first vertex to the last through every vertex in between. It returns 0
        /// when the array is empty.
        /// </summary>
        public double Length => vertices.Length != 0 ? DistanceTo(new int[] { 0, vertices.Length - 1 }) : 0;

        #endregion
    }

    #endregion

}
