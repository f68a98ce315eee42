using LocationReferencingServices;
using System;
using System.Windows.Media.Media3D;

namespace JalroTix.Framework.Interactivity.Interfaces
{
    /// <summary>
    /// Feature with an ordered vertex list; Length and vertex distances derive from Vertices.
    /// </summary>
    public interface IPolyline : IFeature
    {
        /// <summary>
        /// Vertex order defines segment order, which DistanceTo(indices) relies on.
        /// </summary>
        Point3D[] Vertices { get; }
        double Length { get; }
        /// <summary>
        /// Returns distance to the given <paramref name="indices"/>
        /// https://stackoverflow.com/a/20938875
        /// </summary>
        /// <returns>The total distance between specified indices of <paramref name="indices">vertex</paramref> pair</returns>
        /// <exception cref="ArgumentException">
        /// - Throws ArgumentException if feature is not a polyline type i.e. line (polyline with 2 vertices) 
        /// vertex index is out of bounds. i.e. indices.Length > 2
        /// </exception>
        double DistanceTo(params int[] indices);
    }
}
