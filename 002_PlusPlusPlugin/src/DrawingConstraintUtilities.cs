/*
 * Adds AutoCAD associative 2D constraints between lines, circles, text and block references inside
 * a transaction the caller supplies. Each public method turns its entities into persistent
 * subentity paths: a whole edge, or the start, middle or end vertex of a line. It then gets or
 * creates the model-space constraint group that lies in the current UCS plane, raised by
 * ELEVATION. It registers the geometry with that group, adds one geometrical or diameter
 * constraint, and evaluates the associative network so the solver moves the entities. All of this
 * goes through the caller's transaction, so the edits are kept or dropped with it.
 */
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using System;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;
using ResultBuffer = Autodesk.AutoCAD.DatabaseServices.ResultBuffer;
using TypedValue = Autodesk.AutoCAD.DatabaseServices.TypedValue;

namespace PlusPlusPlugin
{
    /// <summary>
    /// Holds no state of its own: every member is static, and all shared state is the model-space
    /// associative network reached through db and tr.
    /// </summary>
    public class DrawingConstraintUtilities
    {
        /// <summary>
        /// Chooses which vertex subentity of a line's edge takes part in a coincident constraint.
        /// MIDDLE reads the first entry of the extra vertex list that GetFullSubEntityPaths gets
        /// for the edge.
        /// </summary>
        public enum Vertex
        {
            START,
            MIDDLE,
            END
        }

        /// <summary>
        /// Constrains a single line through the one-line Constrain worker, which passes only the
        /// line's edge path to the group.
        /// </summary>
        public static void Horizontal(Database db, Transaction tr, BlockTableRecord btr, Line line)
        {
            Constrain(db, tr, btr, line, GeometricalConstraint.ConstraintType.Horizontal);
        }

        public static void Vertical(Database db, Transaction tr, BlockTableRecord btr, Line line)
        {
            Constrain(db, tr, btr, line, GeometricalConstraint.ConstraintType.Vertical);
        }

        /// <summary>
        /// Uses the API's spelling Colinear. Both lines are constrained by their whole edges, not
        /// by vertices.
        /// </summary>
        public static void Collinear(Database db, Transaction tr, BlockTableRecord btr, Line line1, Line line2)
        {
            Constrain(db, tr, btr, line1, line2, GeometricalConstraint.ConstraintType.Colinear);
        }

        public static void Perpendicular(Database db, Transaction tr, BlockTableRecord btr, Line line1, Line line2)
        {
            Constrain(db, tr, btr, line1, line2, GeometricalConstraint.ConstraintType.Perpendicular);
        }

        public static void Parallel(Database db, Transaction tr, BlockTableRecord btr, Line line1, Line line2)
        {
            Constrain(db, tr, btr, line1, line2, GeometricalConstraint.ConstraintType.Parallel);
        }

        /// <summary>
        /// The argument order picks the end of the line: with the line first, its END vertex is
        /// made coincident with the circle's edge.
        /// </summary>
        public static void Join(Database db, Transaction tr, BlockTableRecord btr, Line line, Circle circle)
        {
            Join(db, tr, btr, line, circle, Vertex.END);
        }

        /// <summary>
        /// With the circle first, the line's START vertex is made coincident with the circle's
        /// edge.
        /// </summary>
        public static void Join(Database db, Transaction tr, BlockTableRecord btr, Circle circle, Line line)
        {
            Join(db, tr, btr, line, circle, Vertex.START);
        }

        /// <summary>
        /// Puts the line's END vertex on the first vertex subentity that the text reports.
        /// </summary>
        public static void Join(Database db, Transaction tr, BlockTableRecord btr, Line line, DBText text)
        {
            Join(db, tr, btr, line, text, Vertex.END);
        }

        /// <summary>
        /// Same as the text Join but with the line's MIDDLE vertex, so the text's vertex is tied to
        /// the line's midpoint entry.
        /// </summary>
        public static void Middle(Database db, Transaction tr, BlockTableRecord btr, Line line, DBText text)
        {
            Join(db, tr, btr, line, text, Vertex.MIDDLE);
        }

        /// <summary>
        /// With the text first, the line's START vertex is used.
        /// </summary>
        public static void Join(Database db, Transaction tr, BlockTableRecord btr, DBText text, Line line)
        {
            Join(db, tr, btr, line, text, Vertex.START);
        }

        /// <summary>
        /// Puts the line's END vertex on the first vertex subentity reported for the block
        /// reference.
        /// </summary>
        public static void Join(Database db, Transaction tr, BlockTableRecord btr, Line line, BlockReference br)
        {
            Join(db, tr, btr, line, br, Vertex.END);
        }

        /// <summary>
        /// With the block reference first, the line's START vertex is used.
        /// </summary>
        public static void Join(Database db, Transaction tr, BlockTableRecord btr, BlockReference br, Line line)
        {
            Editor ed = Application.DocumentManager.MdiActiveDocument.Editor;
            Join(db, tr, btr, line, br, Vertex.START);
        }

        /// <summary>
        /// Makes the chosen vertices of two lines coincident. For example, END with START ties the
        /// end of line1 to the start of line2, as ConstrainCorner does by default. The group gets
        /// each line's edge path as geometry, while the constraint itself names the two vertex
        /// paths.
        /// </summary>
        public static void Join(Database db, Transaction tr, BlockTableRecord btr, Line line1, Line line2, Vertex vertex1, Vertex vertex2)
        {
            FullSubentityPath lineSubEntEdgePath1 = FullSubentityPath.Null;
            FullSubentityPath lineSubEntPath1 = FullSubentityPath.Null;
            GetFullSubEntityPaths(db, tr, line1, ref lineSubEntEdgePath1, ref lineSubEntPath1, vertex1);

            FullSubentityPath lineSubEntEdgePath2 = FullSubentityPath.Null;
            FullSubentityPath lineSubEntPath2 = FullSubentityPath.Null;
            GetFullSubEntityPaths(db, tr, line2, ref lineSubEntEdgePath2, ref lineSubEntPath2, vertex2);

            // Passing true makes sure a coplanar group exists, creating one if needed, before it
            // is opened for write.
            ObjectId constraintGroupId = GetConstraintGroup(db, tr, true);
            using (Assoc2dConstraintGroup constraintGroup = tr.GetObject(constraintGroupId, OpenMode.ForWrite) as Assoc2dConstraintGroup)
            {
                AddConstrainedGeometry(constraintGroup, lineSubEntEdgePath1);
                AddConstrainedGeometry(constraintGroup, lineSubEntEdgePath2);
                FullSubentityPath[] constrainedPaths = new FullSubentityPath[] { lineSubEntPath1, lineSubEntPath2 };
                constraintGroup.AddGeometricalConstraint(GeometricalConstraint.ConstraintType.Coincident, constrainedPaths);
            }

            // Evaluates the database-level network so the solver moves the entities to meet the
            // new constraint.
            Evaluate(db, tr);
        }
        /// <summary>
        /// Both the line and the circle take part as whole edges in the Normal constraint, with the
        /// line path first.
        /// </summary>
        public static void Normal(Database db, Transaction tr, BlockTableRecord btr, Line line, Circle circle)
        {
            FullSubentityPath lineSubEntEdgePath = GetFullSubEntityPath(line, SubentityType.Edge);
            FullSubentityPath circleSubEnt = GetFullSubEntityPath(circle, SubentityType.Edge);

            ObjectId constraintGroupId = GetConstraintGroup(db, tr, true);
            using (Assoc2dConstraintGroup constraintGroup = tr.GetObject(constraintGroupId, OpenMode.ForWrite) as Assoc2dConstraintGroup)
            {
                AddConstrainedGeometry(constraintGroup, lineSubEntEdgePath);
                AddConstrainedGeometry(constraintGroup, circleSubEnt);
                FullSubentityPath[] constrainedPaths = new FullSubentityPath[] { lineSubEntEdgePath, circleSubEnt };
                constraintGroup.AddGeometricalConstraint(GeometricalConstraint.ConstraintType.Normal, constrainedPaths);
            }

            Evaluate(db, tr);
        }
        /// <summary>
        /// Both circles are registered by their edges and then constrained tangent to each other.
        /// </summary>
        public static void Tangent(Database db, Transaction tr, BlockTableRecord btr, Circle circle1, Circle circle2)
        {
            FullSubentityPath circle1SubEnt = GetFullSubEntityPath(circle1, SubentityType.Edge);
            FullSubentityPath circle2SubEnt = GetFullSubEntityPath(circle2, SubentityType.Edge);

            ObjectId constraintGroupId = GetConstraintGroup(db, tr, true);
            using (Assoc2dConstraintGroup constraintGroup = tr.GetObject(constraintGroupId, OpenMode.ForWrite) as Assoc2dConstraintGroup)
            {
                AddConstrainedGeometry(constraintGroup, circle1SubEnt);
                AddConstrainedGeometry(constraintGroup, circle2SubEnt);
                FullSubentityPath[] constrainedPaths = new FullSubentityPath[] { circle1SubEnt, circle2SubEnt };
                constraintGroup.AddGeometricalConstraint(GeometricalConstraint.ConstraintType.Tangent, constrainedPaths);
            }

            Evaluate(db, tr);
        }

        /// <summary>
        /// Puts the text's first vertex subentity on the circle's edge. Here the constraint array
        /// lists the circle first, unlike the line Join workers, which list the line first.
        /// </summary>
        public static void Join(Database db, Transaction tr, BlockTableRecord btr, DBText text, Circle circle)
        {
            FullSubentityPath textSubEnt = GetFullSubEntityPath(text, SubentityType.Vertex);
            FullSubentityPath circleSubEnt = GetFullSubEntityPath(circle, SubentityType.Edge);

            ObjectId constraintGroupId = GetConstraintGroup(db, tr, true);
            using (Assoc2dConstraintGroup constraintGroup = tr.GetObject(constraintGroupId, OpenMode.ForWrite) as Assoc2dConstraintGroup)
            {
                AddConstrainedGeometry(constraintGroup, textSubEnt);
                AddConstrainedGeometry(constraintGroup, circleSubEnt);
                FullSubentityPath[] constrainedPaths = new FullSubentityPath[] { circleSubEnt, textSubEnt };
                constraintGroup.AddGeometricalConstraint(GeometricalConstraint.ConstraintType.Coincident, constrainedPaths);
            }

            Evaluate(db, tr);
        }

        /// <summary>
        /// Reads only the Line property of each BodySymbol. The defaults join body1's end to
        /// body2's start. When the perpendicular flag is set, a second constraint is added, and
        /// because each call evaluates on its own, the network is solved twice.
        /// </summary>
        public static void ConstrainCorner(Database db, Transaction tr, BlockTableRecord btr, BodySymbol body1, BodySymbol body2, Vertex body1Vertex = Vertex.END, Vertex body2Vertex = Vertex.START, bool addPerpendicularConstraint = false)
        {
            Join(db, tr, btr, body1.Line, body2.Line, body1Vertex, body2Vertex);

            if (addPerpendicularConstraint)
                Perpendicular(db, tr, btr, body1.Line, body2.Line);
        }

        /// <summary>
        /// Adds a driving diameter constraint. A network variable named "*Diam" is set to the
        /// circle's current diameter, a value dependency is attached to that variable, and the
        /// dependency drives a CircleDiameter constraint. Because the name is fixed, a later call
        /// finds the same variable and overwrites its expression with the new diameter.
        /// </summary>
        public static void Diameter(Database db, Transaction tr, BlockTableRecord btr, Circle circle)
        {
            FullSubentityPath circleSubEnt = GetFullSubEntityPath(circle, SubentityType.Edge);
            ObjectId assocNetId = AssocNetwork.GetInstanceFromObject(SymbolUtilityServices.GetBlockModelSpaceId(db), true, true, string.Empty);

            ObjectId variableId = default;
            ObjectId actionId = default;
            // The invariant culture keeps a dot as the decimal separator in every locale. A 12.5
            // diameter gives "12.5", not "12,5", so the variable's expression can be parsed.
            string circleDiam = circle.Diameter.ToString(System.Globalization.CultureInfo.InvariantCulture);

            variableId = AddOrModifyVariable(db, tr, btr, "*Diam", circleDiam);

            // actionId receives the dependency's database id. That id, not the variable's, is what
            // the constraint gets below as its value dependency.
            using (AssocValueDependency dependency = new AssocValueDependency())
            {
                actionId = db.AddDBObject(dependency);
                CompoundObjectId dependeeId = new CompoundObjectId(variableId, db);
                dependency.AttachToObject(dependeeId);
            }

            ObjectId constraintGroupId = GetConstraintGroup(db, tr, true);
            ConstrainedGeometry constrainedGeometry = null;
            using (Assoc2dConstraintGroup constraintGroup = tr.GetObject(constraintGroupId, OpenMode.ForWrite) as Assoc2dConstraintGroup)
            {
                // Calls the group directly instead of the exception-swallowing wrapper, because
                // the returned ConstrainedGeometry is needed. An exception from this call is not
                // caught here.
                constrainedGeometry = constraintGroup.AddConstrainedGeometry(circleSubEnt);
                constraintGroup.AddRadiusDiameterConstraint(constrainedGeometry, RadiusDiameterConstraint.RadDiaConstrType.CircleDiameter, actionId, ObjectId.Null);
            }

            // fromObject true makes Evaluate use the model-space network, the one that holds the
            // variable and the constraint group.
            Evaluate(db, tr, true);
        }

        /// <summary>
        /// Shared worker for the two-line constraints. Both edges are registered, and the
        /// constraint takes them in argument order.
        /// </summary>
        private static void Constrain(Database db, Transaction tr, BlockTableRecord btr, Line line1, Line line2, GeometricalConstraint.ConstraintType constraintType)
        {
            FullSubentityPath lineEntEdgePath1 = GetFullSubEntityPath(line1, SubentityType.Edge);
            FullSubentityPath lineEntEdgePath2 = GetFullSubEntityPath(line2, SubentityType.Edge);

            ObjectId constraintGroupId = GetConstraintGroup(db, tr, true);
            using (Assoc2dConstraintGroup constraintGroup = tr.GetObject(constraintGroupId, OpenMode.ForWrite) as Assoc2dConstraintGroup)
            {
                AddConstrainedGeometry(constraintGroup, lineEntEdgePath1);
                AddConstrainedGeometry(constraintGroup, lineEntEdgePath2);

                FullSubentityPath[] constrainedPaths = new FullSubentityPath[] { lineEntEdgePath1, lineEntEdgePath2 };
                constraintGroup.AddGeometricalConstraint(constraintType, constrainedPaths);
            }

            Evaluate(db, tr);
        }

        /// <summary>
        /// Worker for the line–circle joins. The line's edge path goes into the group as geometry,
        /// and its vertex path goes into the coincident constraint together with the circle's edge.
        /// </summary>
        private static void Join(Database db, Transaction tr, BlockTableRecord btr, Line line, Circle circle, Vertex vertex)
        {
            Editor ed = Application.DocumentManager.MdiActiveDocument.Editor;

            FullSubentityPath lineSubEntEdgePath = FullSubentityPath.Null;
            FullSubentityPath lineSubEntPath = FullSubentityPath.Null;
            GetFullSubEntityPaths(db, tr, line, ref lineSubEntEdgePath, ref lineSubEntPath, vertex);
            FullSubentityPath circleSubEnt = GetFullSubEntityPath(circle, SubentityType.Edge);

            ObjectId constraintGroupId = GetConstraintGroup(db, tr, true);
            using (Assoc2dConstraintGroup constraintGroup = tr.GetObject(constraintGroupId, OpenMode.ForWrite) as Assoc2dConstraintGroup)
            {
                AddConstrainedGeometry(constraintGroup, lineSubEntEdgePath);
                AddConstrainedGeometry(constraintGroup, circleSubEnt);
                FullSubentityPath[] constrainedPaths = new FullSubentityPath[] { lineSubEntPath, circleSubEnt };
                constraintGroup.AddGeometricalConstraint(GeometricalConstraint.ConstraintType.Coincident, constrainedPaths);
            }

            Evaluate(db, tr);
        }

        /// <summary>
        /// Same pattern as the circle worker, but the second entity is the text's first vertex
        /// subentity.
        /// </summary>
        private static void Join(Database db, Transaction tr, BlockTableRecord btr, Line line, DBText text, Vertex vertex)
        {
            Editor ed = Application.DocumentManager.MdiActiveDocument.Editor;

            FullSubentityPath lineSubEntEdgePath = FullSubentityPath.Null;
            FullSubentityPath lineSubEntPath = FullSubentityPath.Null;
            GetFullSubEntityPaths(db, tr, line, ref lineSubEntEdgePath, ref lineSubEntPath, vertex);
            FullSubentityPath textSubEnt = GetFullSubEntityPath(text, SubentityType.Vertex);

            ObjectId constraintGroupId = GetConstraintGroup(db, tr, true);
            using (Assoc2dConstraintGroup constraintGroup = tr.GetObject(constraintGroupId, OpenMode.ForWrite) as Assoc2dConstraintGroup)
            {
                AddConstrainedGeometry(constraintGroup, lineSubEntEdgePath);
                AddConstrainedGeometry(constraintGroup, textSubEnt);
                FullSubentityPath[] constrainedPaths = new FullSubentityPath[] { lineSubEntPath, textSubEnt };
                constraintGroup.AddGeometricalConstraint(GeometricalConstraint.ConstraintType.Coincident, constrainedPaths);
            }

            Evaluate(db, tr);
        }

        /// <summary>
        /// Same pattern again, using the block reference's first vertex subentity.
        /// </summary>
        private static void Join(Database db, Transaction tr, BlockTableRecord btr, Line line, BlockReference blockRef, Vertex vertex)
        {
            Editor ed = Application.DocumentManager.MdiActiveDocument.Editor;

            FullSubentityPath lineSubEntEdgePath = FullSubentityPath.Null;
            FullSubentityPath lineSubEntPath = FullSubentityPath.Null;
            GetFullSubEntityPaths(db, tr, line, ref lineSubEntEdgePath, ref lineSubEntPath, vertex);
            FullSubentityPath blockRefSubEnt = GetFullSubEntityPath(blockRef, SubentityType.Vertex);

            ObjectId constraintGroupId = GetConstraintGroup(db, tr, true);
            using (Assoc2dConstraintGroup constraintGroup = tr.GetObject(constraintGroupId, OpenMode.ForWrite) as Assoc2dConstraintGroup)
            {
                AddConstrainedGeometry(constraintGroup, lineSubEntEdgePath);
                AddConstrainedGeometry(constraintGroup, blockRefSubEnt);
                FullSubentityPath[] constrainedPaths = new FullSubentityPath[] { lineSubEntPath, blockRefSubEnt };
                constraintGroup.AddGeometricalConstraint(GeometricalConstraint.ConstraintType.Coincident, constrainedPaths);
            }

            Evaluate(db, tr);
        }

        /// <summary>
        /// One-entity constraints such as Horizontal and Vertical pass a single-element path array.
        /// </summary>
        private static void Constrain(Database db, Transaction tr, BlockTableRecord btr, Line line, GeometricalConstraint.ConstraintType constraintType)
        {
            FullSubentityPath lineEntEdgePath = GetFullSubEntityPath(line, SubentityType.Edge);

            ObjectId constraintGroupId = GetConstraintGroup(db, tr, true);
            using (Assoc2dConstraintGroup constraintGroup = tr.GetObject(constraintGroupId, OpenMode.ForWrite) as Assoc2dConstraintGroup)
            {
                AddConstrainedGeometry(constraintGroup, lineEntEdgePath);
                FullSubentityPath[] constrainedPaths = new FullSubentityPath[] { lineEntEdgePath };
                constraintGroup.AddGeometricalConstraint(constraintType, constrainedPaths);
            }

            Evaluate(db, tr);
        }

        /// <summary>
        /// Looks up the AssocPersSubentityIdPE protocol extension for the entity and lists all its
        /// subentities of the requested type. It returns a path to the first one. When any step
        /// fails it writes a message to the command line and returns FullSubentityPath.Null.
        /// </summary>
        private static FullSubentityPath GetFullSubEntityPath(Entity entity, SubentityType subEntityType)
        {
            Editor ed = Application.DocumentManager.MdiActiveDocument.Editor;
            if (entity == null)
            {
                ed.WriteMessage("\nEntity is null");
                return FullSubentityPath.Null;
            }

            IntPtr pSubEntIdPE = entity.QueryX(RXObject.GetClass(typeof(AssocPersSubentityIdPE)));
            if (pSubEntIdPE == IntPtr.Zero)
            {
                ed.WriteMessage("\nCannot get pSubEntIdPE");
                return FullSubentityPath.Null;
            }

            // The false argument wraps the native pointer without making the wrapper responsible
            // for deleting it.
            AssocPersSubentityIdPE subEntIdPE = (AssocPersSubentityIdPE)RXObject.Create(pSubEntIdPE, false);
            if (subEntIdPE == null)
            {
                ed.WriteMessage("\nCannot get subEntityIdPe");
                return FullSubentityPath.Null;
            }

            SubentityId[] subEntIds = subEntIdPE.GetAllSubentities(entity, subEntityType);
            if (subEntIds.Length == 0)
            {
                ed.WriteMessage("\nCannot get subEntityIds");
                return FullSubentityPath.Null;
            }

            // The path holds only the entity's own id, with no chain of containing block
            // references, so it points at the entity as it sits directly in its owner block.
            return new FullSubentityPath(new ObjectId[] { entity.ObjectId }, subEntIds[0]);
        }

        /// <summary>
        /// Fills two paths for the line's first edge: the whole edge, used to register geometry,
        /// and the vertex chosen by the enum, used in the constraint. If the protocol extension
        /// can't be obtained, it returns early and leaves both ref arguments as they were, which
        /// callers set to Null first.
        /// </summary>
        private static void GetFullSubEntityPaths(Database db, Transaction tr, Line line, ref FullSubentityPath lineSubEntEdgePath, ref FullSubentityPath lineSubEntPath, Vertex vertex)
        {
            Editor ed = Application.DocumentManager.MdiActiveDocument.Editor;

            IntPtr pLineSubEntIdPE = line.QueryX(RXObject.GetClass(typeof(AssocPersSubentityIdPE)));
            if (pLineSubEntIdPE == IntPtr.Zero)
            {
                ed.WriteMessage("\nCannot get pLineSubEntIdPE");
                return;
            }

            AssocPersSubentityIdPE lineSubEntIdPE = (AssocPersSubentityIdPE)RXObject.Create(pLineSubEntIdPE, false);
            if (lineSubEntIdPE == null)
            {
                ed.WriteMessage("\nCannot get lineSubEntIdPE");
                return;
            }

            SubentityId[] lineSubEntIds = lineSubEntIdPE.GetAllSubentities(line, SubentityType.Edge);

            SubentityId startVertex = SubentityId.Null;
            SubentityId endVertex = SubentityId.Null;
            SubentityId[] vertices = null;

            // Fills the start and end vertex ids plus an array of other vertices on the edge.
            // MIDDLE below reads the first element of that array.
            lineSubEntIdPE.GetEdgeVertexSubentities(line, lineSubEntIds[0], ref startVertex, ref endVertex, ref vertices);
            lineSubEntEdgePath = new FullSubentityPath(new ObjectId[] { line.ObjectId }, lineSubEntIds[0]);

            // Starting from startVertex means any enum value not matched by the switch falls back
            // to the start of the line.
            SubentityId id = startVertex;

            switch (vertex)
            {
                case Vertex.START:
                    id = startVertex;
                    break;
                case Vertex.MIDDLE:
                    id = vertices[0];
                    break;
                case Vertex.END:
                    id = endVertex;
                    break;
                default:
                    break;
            }

            lineSubEntPath = new FullSubentityPath(new ObjectId[] { line.ObjectId }, id);
        }

        /// <summary>
        /// Gets the model-space network when fromObject is true, or otherwise the database's
        /// network, creating it if it is missing. It then evaluates the network with no callback.
        /// </summary>
        private static void Evaluate(Database db, Transaction tr, bool fromObject = false)
        {
            ObjectId assocNetId = default;

            if (fromObject)
                assocNetId = AssocNetwork.GetInstanceFromObject(SymbolUtilityServices.GetBlockModelSpaceId(db), true, true, string.Empty);
            else 
                assocNetId = AssocNetwork.GetInstanceFromDatabase(db, true, string.Empty);

            AssocNetwork assocNet = tr.GetObject(assocNetId, OpenMode.ForWrite) as AssocNetwork;
            assocNet.Evaluate(null);
        }

        /// <summary>
        /// Any exception from adding the geometry is discarded, so the caller goes on to add its
        /// constraint even when this registration is refused.
        /// </summary>
        private static void AddConstrainedGeometry(Assoc2dConstraintGroup constraintGroup, FullSubentityPath subEntPath)
        {
            try
            {
                constraintGroup.AddConstrainedGeometry(subEntPath);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns the id of the model-space Assoc2dConstraintGroup whose work plane is coplanar
        /// with the current UCS XY plane shifted along the UCS Z axis by ELEVATION. For example, a
        /// UCS at the world origin with ELEVATION 5 gives the plane z = 5. It creates such a group
        /// when none exists and the flag is set. It returns ObjectId.Null if there is no network,
        /// or if no group matches and creation is off.
        /// </summary>
        private static ObjectId GetConstraintGroup(Database db, Transaction tr, bool createIfNotExists)
        {
            Editor ed = Application.DocumentManager.MdiActiveDocument.Editor;

            Matrix3d ucs = ed.CurrentUserCoordinateSystem;
            Vector3d xAxis = ucs.CoordinateSystem3d.Xaxis;
            Vector3d yAxis = ucs.CoordinateSystem3d.Yaxis;
            Vector3d zAxis = ucs.CoordinateSystem3d.Zaxis;
            Point3d origin = ucs.CoordinateSystem3d.Origin;
            // ELEVATION comes back as an object, so it is converted to a double before it scales
            // the Z axis.
            Plane plane = new Plane(origin + Convert.ToDouble(Application.GetSystemVariable("ELEVATION")) * zAxis, xAxis, yAxis);

            ObjectId constraintGroupId = ObjectId.Null;

            // This uses the network of the model-space block record, so groups always belong to
            // model space whatever btr the callers pass.
            ObjectId assocNetId = AssocNetwork.GetInstanceFromObject(SymbolUtilityServices.GetBlockModelSpaceId(db), createIfNotExists, true, string.Empty);
            if (assocNetId.IsNull)
            {
                ed.WriteMessage("\nNetwork Id is null");
                return constraintGroupId;
            }

            using (AssocNetwork assocNet = tr.GetObject(assocNetId, OpenMode.ForRead, false) as AssocNetwork)
            {
                if (assocNet == null)
                {
                    ed.WriteMessage("\nNetwork is null");
                    return constraintGroupId;
                }

                // Try to find a matching Assoc2dConstraintGroup
                foreach (ObjectId actionId in assocNet.GetActions)
                {
                    // Only actions whose runtime class derives from Assoc2dConstraintGroup are
                    // opened, so the cast below can't meet another action type.
                    if (actionId.ObjectClass.IsDerivedFrom(RXObject.GetClass(typeof(Assoc2dConstraintGroup))))
                    {
                        using (AssocAction action = tr.GetObject(actionId, OpenMode.ForRead, false) as AssocAction)
                        {
                            if (action != null)
                            {
                                Assoc2dConstraintGroup constraintGroup = (Assoc2dConstraintGroup)action;

                                // The loop doesn't stop at a match, so if several groups are
                                // coplanar the last one found is returned.
                                if (constraintGroup.WorkPlane.IsCoplanarTo(plane))
                                    constraintGroupId = actionId;
                            }
                        }
                    }
                }
            }

            // Add a new Assoc2dConstraintGroup
            if (constraintGroupId.IsNull & createIfNotExists)
            {
                // Reopens the network for write only in the creation branch, since the search
                // needed only read access.
                using (AssocNetwork assocNetWrite = tr.GetObject(assocNetId, OpenMode.ForWrite, false) as AssocNetwork)
                {
                    Plane workingPlane = new Plane(plane);
                    Point3d extMin = db.Extmin;
                    Point3d extMax = db.Extmax;
                    // When the drawing's minimum extent lies more than 1e7 units from the origin,
                    // the plane is moved to the point on it nearest the centre of the extents,
                    // keeping its normal. For example, extents from (2e7,0,0) to (2e7+100,50,0)
                    // give the centre (2e7+50,25,0), which is projected onto the plane.
                    if (extMin.GetAsVector().Length > 1e7)
                    {
                        Point3d planePoint = extMin + (extMax - extMin) / 2.0;
                        PointOnSurface closestPoint = plane.GetClosestPointTo(planePoint);
                        workingPlane.Set(closestPoint.GetPoint(), plane.Normal);
                    }
                    using (Assoc2dConstraintGroup constraintGroup = new Assoc2dConstraintGroup(workingPlane))
                    {
                        constraintGroupId = db.AddDBObject(constraintGroup);
                    }
                    // The true argument also makes the network the new group's database owner, so
                    // the group is saved with the network.
                    assocNetWrite.AddAction(constraintGroupId, true);
                }
            }

            return constraintGroupId;
        }

        /// <summary>
        /// Finds an AssocVariable in the model-space network by exact name, or creates, registers
        /// and names a new one. It then sets its expression and stores the evaluated result as its
        /// value, and returns the variable's id. For example, "*Diam" with "12.5" leaves a variable
        /// whose value is 12.5.
        /// </summary>
        private static ObjectId AddOrModifyVariable(Database db, Transaction tr, BlockTableRecord btr, string varName, string varExpression)
        {
            ObjectId variableId = ObjectId.Null;
            ObjectId assocNetId = AssocNetwork.GetInstanceFromObject(SymbolUtilityServices.GetBlockModelSpaceId(db), true, true, string.Empty);
            AssocNetwork assocNetWrite = tr.GetObject(assocNetId, OpenMode.ForWrite) as AssocNetwork;
            AssocVariable variable = null;
            int actionCount = assocNetWrite.GetActions.Length;

            // Try to find a matching AssocVariable with the same name
            foreach (ObjectId actionId in assocNetWrite.GetActions)
            {
                if (actionId.ObjectClass.IsDerivedFrom(RXObject.GetClass(typeof(AssocVariable))))
                {
                    // Every candidate variable is opened for write. A non-matching one is reset to
                    // null, so that after the loop a null variable means no name matched.
                    variable = tr.GetObject(actionId, OpenMode.ForWrite) as AssocVariable;
                    if (variable != null)
                    {
                        if (variable.Name == varName)
                        {
                            variableId = variable.Id;
                            break;
                        }
                        else
                        {
                            variable = null;
                            continue;
                        }
                    }
                }
            }


            if (variable == null)
            {
                // Add an new AssocVariable
                variable = new AssocVariable();
                // The new variable is added to the database first, because AddAction needs its id.
                // Registering it with the transaction ties it to tr's commit or abort, and the
                // name is set only after that.
                variableId = assocNetWrite.Database.AddDBObject(variable);
                assocNetWrite.AddAction(variableId, true);
                tr.AddNewlyCreatedDBObject(variable, true);
                variable.SetName(varName, true);
            }

            string strValue = string.Empty;
            // The expression is stored with an empty evaluator id. It is then evaluated into a
            // fresh ResultBuffer that becomes the variable's Value, so the value matches the new
            // expression before the network is evaluated.
            variable.SetExpression(varExpression, string.Empty, true, true, ref strValue, false);
            ResultBuffer evaluationResult = new ResultBuffer();
            strValue = variable.EvaluateExpression(ref evaluationResult);
            variable.Value = evaluationResult;

            return variableId;
        }
    }
}
