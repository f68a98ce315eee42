// Stand-in for the AutoCAD .NET associative framework and 2D constraints (Autodesk.AutoCAD.DatabaseServices): constraints are recorded, not solved.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum SubentityType { Null = 0, Face = 1, Edge = 2, Vertex = 3 }

    public struct SubentityId
    {
        public SubentityId(SubentityType type, IntPtr index) { Type = type; IndexPtr = index; }
        public static SubentityId Null => default;
        public SubentityType Type { get; }
        public IntPtr IndexPtr { get; }
    }

    public struct FullSubentityPath
    {
        private readonly ObjectId[] objectIds;
        public FullSubentityPath(ObjectId[] objectIds, SubentityId subentityId) { this.objectIds = objectIds; SubentId = subentityId; }
        public static FullSubentityPath Null => default;
        public SubentityId SubentId { get; }
        public ObjectId[] GetObjectIds() => objectIds ?? new ObjectId[0];
    }

    /// <summary>
    /// Subentities: a line has one edge and the vertices start (1), end (2) and middle (3); a circle
    /// has one edge and its centre (vertex 1); a text or block reference has its insertion point (vertex 1).
    /// </summary>
    public class AssocPersSubentityIdPE : RXObject
    {
        internal AssocPersSubentityIdPE() { }

        public SubentityId[] GetAllSubentities(Entity entity, SubentityType subentityType)
        {
            if (subentityType == SubentityType.Edge)
                return entity is Line || entity is Circle ? new[] { Id(SubentityType.Edge, 1) } : new SubentityId[0];
            if (subentityType == SubentityType.Vertex)
                return entity is Line ? new[] { Id(SubentityType.Vertex, 1), Id(SubentityType.Vertex, 2), Id(SubentityType.Vertex, 3) } : new[] { Id(SubentityType.Vertex, 1) };
            return new SubentityId[0];
        }

        public void GetEdgeVertexSubentities(Entity entity, SubentityId edgeSubentityId, ref SubentityId startVertexSubentityId, ref SubentityId endVertexSubentityId, ref SubentityId[] otherVertexSubentityIds)
        {
            bool line = entity is Line;
            startVertexSubentityId = line ? Id(SubentityType.Vertex, 1) : SubentityId.Null;
            endVertexSubentityId = line ? Id(SubentityType.Vertex, 2) : SubentityId.Null;
            otherVertexSubentityIds = new[] { Id(SubentityType.Vertex, line ? 3 : 1) };
        }

        private static SubentityId Id(SubentityType type, int index) => new SubentityId(type, new IntPtr(index));
    }

    public abstract class AssocEvaluationCallback { }

    public class AssocAction : DBObject { }

    /// <summary>One network per owner object (and one top-level network per database), created on first request.</summary>
    public class AssocNetwork : AssocAction
    {
        private readonly List<ObjectId> actions = new List<ObjectId>();

        public ObjectId[] GetActions => actions.Where(id => id.IsValid && !id.IsErased).ToArray();

        /// <summary>
        /// alsoSetAsDatabaseOwner is ignored here. In AutoCAD a true value makes the network the
        /// database owner of the action.
        /// </summary>
        public void AddAction(ObjectId actionId, bool alsoSetAsDatabaseOwner) => actions.Add(actionId);

        /// <summary>The recorded constraints are not solved, so the geometry stays as drawn.</summary>
        public void Evaluate(AssocEvaluationCallback evaluationCallback) { }

        public static ObjectId GetInstanceFromObject(ObjectId owner, bool createIfDoesNotExist, bool addToTopLevelNetwork, string dictionaryKey)
        {
            var database = owner.Database;
            var id = Instance(database, owner.Handle.Value, dictionaryKey, createIfDoesNotExist);
            if (!id.IsNull && addToTopLevelNetwork)
            {
                var top = (AssocNetwork)GetInstanceFromDatabase(database, true, dictionaryKey).Object;
                if (!top.actions.Contains(id)) top.AddAction(id, true);
            }
            return id;
        }

        public static ObjectId GetInstanceFromDatabase(Database database, bool createIfDoesNotExist, string dictionaryKey) =>
            Instance(database, 0, dictionaryKey, createIfDoesNotExist);

        private static ObjectId Instance(Database database, long owner, string key, bool create)
        {
            if (database.Networks.TryGetValue((owner, key), out var id) && id.IsValid) return id;
            return create ? database.Networks[(owner, key)] = database.AddDBObject(new AssocNetwork()) : ObjectId.Null;
        }
    }

    public class ConstrainedGeometry
    {
        internal ConstrainedGeometry(FullSubentityPath path) { Path = path; }
        public FullSubentityPath Path { get; }
    }

    public class GeometricalConstraint
    {
        public enum ConstraintType { Horizontal, Vertical, Parallel, Perpendicular, Normal, Colinear, Coincident, Concentric, Tangent, EqualRadius, EqualLength, Symmetric, G2Smooth, Fix }

        internal GeometricalConstraint(ConstraintType? type, FullSubentityPath[] paths) { Type = type; Paths = paths; }
        public ConstraintType? Type { get; }
        public FullSubentityPath[] Paths { get; }
    }

    public class RadiusDiameterConstraint : GeometricalConstraint
    {
        public enum RadDiaConstrType { CircleRadius, CircleDiameter, MinorRadius, MajorRadius, ArcRadius, ArcDiameter }

        internal RadiusDiameterConstraint(RadDiaConstrType kind, FullSubentityPath path, ObjectId valueDependencyId) : base(null, new[] { path })
        {
            Kind = kind;
            ValueDependencyId = valueDependencyId;
        }
        public RadDiaConstrType Kind { get; }
        public ObjectId ValueDependencyId { get; }
    }

    public class Assoc2dConstraintGroup : AssocAction
    {
        private readonly List<ConstrainedGeometry> geometry = new List<ConstrainedGeometry>();
        private readonly List<GeometricalConstraint> constraints = new List<GeometricalConstraint>();

        public Assoc2dConstraintGroup(Plane plane) { WorkPlane = new Plane(plane); }
        public Plane WorkPlane { get; }
        public GeometricalConstraint[] Constraints => constraints.ToArray();

        public ConstrainedGeometry AddConstrainedGeometry(FullSubentityPath subentityPath)
        {
            var added = new ConstrainedGeometry(subentityPath);
            geometry.Add(added);
            return added;
        }

        public GeometricalConstraint AddGeometricalConstraint(GeometricalConstraint.ConstraintType type, FullSubentityPath[] subentityPaths)
        {
            var constraint = new GeometricalConstraint(type, subentityPaths);
            constraints.Add(constraint);
            return constraint;
        }

        public RadiusDiameterConstraint AddRadiusDiameterConstraint(ConstrainedGeometry constrainedGeometry, RadiusDiameterConstraint.RadDiaConstrType type, ObjectId valueDependencyId, ObjectId dimensionDependencyId)
        {
            var constraint = new RadiusDiameterConstraint(type, constrainedGeometry.Path, valueDependencyId);
            constraints.Add(constraint);
            return constraint;
        }
    }

    public class AssocVariable : AssocAction
    {
        public string Name { get; private set; }
        public string Expression { get; private set; }
        public ResultBuffer Value { get; set; }

        public void SetName(string newName, bool updateReferencingExpressions) => Name = newName;

        /// <summary>
        /// The text is stored unchecked and errorMessage is never set, unlike AutoCAD, which parses
        /// the expression and reports a problem there.
        /// </summary>
        public void SetExpression(string newExpression, string evaluatorId, bool checkForCyclicalDependencies, bool updateDependenciesOnReferencedSymbols, ref string errorMessage, bool silentMode) =>
            Expression = newExpression;

        /// <summary>Evaluates a numeric expression into a real (5001) value; returns the error message, empty on success.</summary>
        public string EvaluateExpression(ref ResultBuffer value)
        {
            // Only a plain number in the current culture parses here. AutoCAD also evaluates
            // operators, functions and names of other variables.
            if (!double.TryParse(Expression, NumberStyles.Float, CultureInfo.CurrentCulture, out double number)) return "Invalid expression: " + Expression;
            value = new ResultBuffer(new TypedValue(5001, number));
            return "";
        }
    }

    public class CompoundObjectId
    {
        public CompoundObjectId(ObjectId id, Database database) { LeafId = id; }
        public ObjectId LeafId { get; }
    }

    public class AssocValueDependency : DBObject
    {
        public CompoundObjectId AttachedObject { get; private set; }
        public void AttachToObject(CompoundObjectId compoundId) => AttachedObject = compoundId;
    }
}
