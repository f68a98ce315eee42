// Stand-in for the engine's geometry tree: BrateLio.StreetFeatureEngineDomain.StreetFeatureGeometry
// (geometry base and grips) and its Geometries namespace (curves, closed curves, points).
using System;
using System.Collections.Generic;
using System.Linq;
using BrateLio.KTS_SpatialObjects;
using BrateLio.StreetFeatureEngineDomain.StreetFeatureGeometry;
using KTS_FrameworkTools.Types;

namespace BrateLio.StreetFeatureEngineDomain.StreetFeatureGeometry
{
    public class SFGrip
    {
        public SFGrip(Vertex position, GripType gripType)
        {
            Position = position;
            GripType = gripType;
        }

        public Vertex Position { get; }
        public GripType GripType { get; }
    }

    /// <summary>Root of a feature's geometry. A plain SFGeometry is empty: no vertices, no grips.</summary>
    public class SFGeometry
    {
        public Guid ID { get; } = Guid.NewGuid();

        /// <summary>The positional vertices in drawing order.</summary>
        internal virtual IEnumerable<Vertex> Positions => Enumerable.Empty<Vertex>();

        public virtual IEnumerable<SFGrip> Grips => Enumerable.Empty<SFGrip>();

        public IEnumerable<Vertex> FindAllGeometryVertices(GeometryMaskType mask) =>
            mask == GeometryMaskType.ScreenGripVertex ? Grips.Select(grip => grip.Position) : Positions;
    }
}

namespace BrateLio.StreetFeatureEngineDomain.StreetFeatureGeometry.Geometries
{
    /// <summary>An open curve: a grip on every vertex, the ends marked as start and end.</summary>
    public class SFGCurve : SFGeometry
    {
        public SFGCurve(PolyCurve curve) { PrimitiveCurve = curve; }

        public PolyCurve PrimitiveCurve { get; }

        internal override IEnumerable<Vertex> Positions => PrimitiveCurve.Vertices;

        public override IEnumerable<SFGrip> Grips => PrimitiveCurve.Vertices.Select((v, i) =>
            new SFGrip(v, i == 0 ? GripType.StartPoint : i == PrimitiveCurve.Vertices.Count - 1 ? GripType.EndPoint : GripType.Vertex));
    }

    /// <summary>A closed curve (last vertex on the first) bounding an area.</summary>
    public class SFGContainable : SFGCurve
    {
        public SFGContainable(PolyCurve curve) : base(curve) { }
    }

    /// <summary>A feature placed at one point: a single grip there.</summary>
    public class SFGPoint : SFGeometry
    {
        public SFGPoint(Point primitive) { Primitive = primitive; }

        public Point Primitive { get; }

        internal override IEnumerable<Vertex> Positions => new[] { Primitive.Position };

        public override IEnumerable<SFGrip> Grips => new[] { new SFGrip(Primitive.Position, GripType.StartPoint) };
    }
}
