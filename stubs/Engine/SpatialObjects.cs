// Stand-in for the engine's spatial objects and small shared types: BrateLio.GripType,
// BrateLio.KTS_SpatialObjects (vertices, points, poly-curves, entity styles),
// KTS_FrameworkTools.Types (geometry masks) and LocationReferencingServices.
using System;
using System.Collections.Generic;

namespace BrateLio
{
    /// <summary>Kind of a grip; Vertex marks the inner vertices of a curve.</summary>
    public enum GripType { Default, Rotation, StartPoint, EndPoint, Vertex }
}

namespace KTS_FrameworkTools.Types
{
    /// <summary>Which vertices a geometry search returns: every positional vertex, or the clickable grips.</summary>
    public enum GeometryMaskType { Position, ScreenGripVertex }
}

namespace LocationReferencingServices
{
    /// <summary>Nothing here is used by the framework; the namespace is imported only.</summary>
    internal static class NamespaceMarker { }
}

namespace BrateLio.KTS_SpatialObjects
{
    public class Vertex
    {
        public Vertex(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }
    }

    public class Point
    {
        public Point(Vertex position) { Position = position; }

        public Vertex Position { get; }
    }

    public class PolyCurve
    {
        public PolyCurve(IEnumerable<Vertex> vertices) { Vertices = new List<Vertex>(vertices); }

        public List<Vertex> Vertices { get; }
    }

    /// <summary>Base of every style kept in an engine's EntityStyleStore.</summary>
    public class SFEntityStyle
    {
        public Guid ID { get; } = Guid.NewGuid();
        public string Name { get; set; }
        public string Description { get; set; }
        public string ColourPropertyGrid { get; set; }

        internal SFEntityStyle Copy() => (SFEntityStyle)MemberwiseClone();
    }

    public class SFTextStyle : SFEntityStyle
    {
        public string Font { get; set; }
        public bool IsSystemFont { get; set; }
        public double Height { get; set; }
        public double WidthScale { get; set; } = 1;
        public double LineSpacing { get; set; } = 1;
    }

    public class SFLineStyle : SFEntityStyle
    {
        /// <summary>Line type pattern name, e.g. "Continuous"; null when none.</summary>
        public string LineType { get; set; }
        public double Width { get; set; }
    }

    public class TableStyle : SFEntityStyle
    {
        public SFTextStyle TitleTextStyle { get; set; }
        public SFTextStyle HeadingTextStyle { get; set; }
        public SFTextStyle RowTextStyle { get; set; }
        public double HorizontalTitleMargin { get; set; }
        public double VerticleTitleMargin { get; set; }
        public double HorizontalHeaderMargin { get; set; }
        public double VerticleHeaderMargin { get; set; }
        public double HorizontalDataMargin { get; set; }
        public double VerticleDataMargin { get; set; }
        public SFLineStyle InternalBorderStyle { get; set; }
        public SFLineStyle BorderStyle { get; set; }
        public SFLineStyle BackgroundStyle { get; set; }
    }
}
