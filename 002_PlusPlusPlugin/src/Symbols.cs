using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using System;

namespace PlusPlusPlugin
{
    /// <summary>
    /// The axis a line symbol is drawn along.
    /// </summary>
    public enum Orientation
    {
        HORIZONTAL,
        VERTICAL
    }

    /// <summary>
    /// FORWARD is +X (right) or +Y (up); REVERSE is -X (left) or -Y (down).
    /// </summary>
    public enum Direction
    {
        FORWARD,
        REVERSE
    }

    /// <summary>
    /// A straight line of the schematic. Its length is in layout units, which the drawing cursor
    /// scales.
    /// </summary>
    public abstract class LineSymbol : IDisposable
    {
        public const double LINE_LENGTH = 0.5;

        private readonly Orientation orientation;
        private readonly double length;
        private readonly Direction direction;

        protected LineSymbol(Orientation orientation, double length, Direction direction = Direction.FORWARD)
        {
            this.orientation = orientation;
            this.length = length;
            this.direction = direction;
        }

        public Line Line { get; private set; }

        /// <summary>
        /// Appends the line from the cursor and moves the cursor to its end, so the next symbol
        /// carries on from there. Without a colour the line keeps the layer's.
        /// </summary>
        public void Draw(Database db, Transaction tr, BlockTableRecord btr, ref DrawingCursor cursor, Color colour = null)
        {
            double offset = direction == Direction.FORWARD ? cursor.ScaleLength(length) : -cursor.ScaleLength(length);
            Point3d start = new Point3d(cursor.X, cursor.Y, 0);
            Point3d end = orientation == Orientation.HORIZONTAL ? new Point3d(cursor.X + offset, cursor.Y, 0) : new Point3d(cursor.X, cursor.Y + offset, 0);

            Line = new Line(start, end);
            if (colour != null) { Line.Color = colour; }
            btr.AppendEntity(Line);
            tr.AddNewlyCreatedDBObject(Line, true);

            cursor.X = end.X;
            cursor.Y = end.Y;
        }

        /// <summary>
        /// A line already in the database belongs to it and is left alone.
        /// </summary>
        public void Dispose()
        {
            if (Line != null && Line.ObjectId.IsNull) { Line.Dispose(); }
        }
    }

    /// <summary>
    /// Outline line of a cabinet or CIC, drawn in the layer colour.
    /// </summary>
    public class BodySymbol : LineSymbol
    {
        public BodySymbol(Orientation orientation, double length, Direction direction = Direction.FORWARD) : base(orientation, length, direction) { }
    }

    /// <summary>
    /// A pole drawn as a circle of radius 0.25 around the cursor, on the current layer, where the
    /// cable run's collision search finds it.
    /// </summary>
    public class PoleSymbol
    {
        private Circle circle;

        public PoleSymbol(Pole pole)
        {
            Pole = pole;
        }

        public Pole Pole { get; }

        public void Draw(Database db, Transaction tr, BlockTableRecord btr, DrawingCursor cursor, Color colour)
        {
            circle = new Circle(new Point3d(cursor.X, cursor.Y, 0), Vector3d.ZAxis, cursor.ScaleLength(0.25));
            circle.Color = colour;
            btr.AppendEntity(circle);
            tr.AddNewlyCreatedDBObject(circle, true);
        }

        /// <summary>
        /// The cable's start sits on the circle's edge.
        /// </summary>
        public void ConstrainToStartOfCable(Database db, Transaction tr, BlockTableRecord btr, CableSymbol cable)
        {
            DrawingConstraintUtilities.Join(db, tr, btr, circle, cable.Line);
        }

        /// <summary>
        /// The cable's end sits on the circle's edge.
        /// </summary>
        public void ConstrainToEndOfCable(Database db, Transaction tr, BlockTableRecord btr, CableSymbol cable)
        {
            DrawingConstraintUtilities.Join(db, tr, btr, cable.Line, circle);
        }
    }

    /// <summary>
    /// An arm's CTB terminal on the CIC face: a text of the arm's leaving ID, or its return ID for
    /// the upper terminator of a ring, at the point where the face lines and the cable meet.
    /// </summary>
    public class CicTerminatorSymbol
    {
        private readonly Arm arm;
        private DBText text;

        public CicTerminatorSymbol(Cic cic, Arm arm)
        {
            this.arm = arm;
        }

        /// <summary>
        /// Read by Draw, so it is set before drawing.
        /// </summary>
        public bool RingReturn { get; set; }

        public void Draw(Database db, Transaction tr, BlockTableRecord btr, DrawingCursor cursor)
        {
            text = new DBText();
            text.TextString = RingReturn ? arm.ReturnID : arm.LeavingID;
            text.Justify = AttachmentPoint.MiddleLeft;
            text.AlignmentPoint = new Point3d(cursor.X, cursor.Y, 0);
            btr.AppendEntity(text);
            tr.AddNewlyCreatedDBObject(text, true);
        }

        /// <summary>
        /// The face line drawn down to the terminal ends on it.
        /// </summary>
        public void AttachToLineEnd(Database db, Transaction tr, BlockTableRecord btr, BodySymbol body)
        {
            DrawingConstraintUtilities.Join(db, tr, btr, body.Line, text);
        }

        /// <summary>
        /// The face line below the terminal starts on it.
        /// </summary>
        public void AttachToLineStart(Database db, Transaction tr, BlockTableRecord btr, BodySymbol body)
        {
            DrawingConstraintUtilities.Join(db, tr, btr, text, body.Line);
        }

        /// <summary>
        /// Cable runs are drawn leftwards, so the cable ends at the terminal.
        /// </summary>
        public void SetCable(Database db, Transaction tr, BlockTableRecord btr, CableSymbol cable)
        {
            DrawingConstraintUtilities.Join(db, tr, btr, cable.Line, text);
        }
    }
}
