/*
 * Builds a constrained schematic of a cabinet hierarchy in an AutoCAD block table record. Each
 * child cabinet becomes a closed outline, each CIC a box hung from the cabinet's right side, and
 * each arm of a CIC a terminator with a horizontal run of poles, spurs and cables. A DrawingCursor
 * carries the pen position and a scale taken from the database text size, and it is passed by ref
 * wherever a caller must continue from where a callee stopped. Each new line is tied to its
 * neighbours with geometric constraints so the outline stays connected when edited. Before a
 * vertical lead-in is drawn, circles on the current layer are searched for a clear band, and the
 * lead-in is lengthened until one is found.
 */
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Colors;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using NLog;
using PlusPlusPlugin;

namespace PlusPlusPlugin
{
    /// <summary>
    /// Line symbol used for every cable segment in an arm run, a spur run or a ring return; the
    /// constructor only forwards to LineSymbol.
    /// </summary>
    public sealed class CableSymbol : LineSymbol
    {
        public const double TerminatorLineLength = 1.25;

        /// <summary>
        /// Unscaled length of each cable between two poles; with the two 0.25 cursor steps around
        /// each pole, it puts consecutive poles 1.0 apart.
        /// </summary>
        public const double LineLength = 0.5;
        public CableSymbol(Orientation orientation, double length, Direction direction = Direction.FORWARD) : base(orientation, length, direction) { }
    }
    public class CabinetDrawing
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Root whose Cabinets list is drawn; the root itself gets no outline, and only its version
        /// label is read from it.
        /// </summary>
        private readonly Cabinet cabinet;
        /// <summary>
        /// Origin of the schematic in drawing units, used only to seat the first cursor in Draw.
        /// </summary>
        private readonly double xCoord;
        private readonly double yCoord;        
        /// <summary>
        /// Zero means no tag is drawn; it takes cabinet.Version only when build is true, so a
        /// cabinet whose Version is 0 also gets no tag.
        /// </summary>
        private readonly int buildVersion;
        public CabinetDrawing(Cabinet cabinet, double x, double y, bool build = false)
        {
            this.cabinet = cabinet;
            xCoord = x;
            yCoord = y;
            buildVersion = build ? cabinet.Version : 0;
            logger.Debug("CabinetChart object created.");
        }
        /// <summary>
        /// Needs an open transaction and a block table record that accepts new entities. Child
        /// cabinets are stacked in list order, each starting where DrawCabinet left the cursor, and
        /// finalBottom ends as the bottom line of the last one so the tag can hang from it.
        /// </summary>
        public void Draw(Database db, Transaction tr, BlockTableRecord btr)
        {
            TextStyleTableRecord textRecord =
            (TextStyleTableRecord)tr.GetObject(db.Textstyle, OpenMode.ForRead);

            // A text style with a fixed height overwrites the database's default text size; a
            // style with height 0 leaves db.Textsize as it is.
            if (textRecord.TextSize > 0) { db.Textsize = textRecord.TextSize; }

            // All symbol lengths are multiplied by this scale: with a text size of 2.5 the scale
            // is 12.5, so a 0.5 line is 6.25 drawing units.
            double scale = db.Textsize * 5;
            logger.Debug("Drawing a Cable Schematic. Setting up drawing cursor with db.TextSize set at {0}.", db.Textsize);
            DrawingCursor drawingCursor = new DrawingCursor(this.xCoord, this.yCoord, scale);
            BodySymbol finalBottom = null;
            foreach (Cabinet cab in cabinet.Cabinets)
            {
                DrawCabinet(db, tr, btr, cab, ref drawingCursor, ref finalBottom);
            }
            if (buildVersion != 0)
            {
                ApplyVersionAndDate(db, tr, btr, drawingCursor, finalBottom);
            }
        }
        /// <summary>
        /// Draws the top, then the right side as short segments with CIC boxes between them, then
        /// the bottom, then a back side sized to close the gap. Each line is constrained to the
        /// previous one so the four sides form one loop.
        /// </summary>
        private void DrawCabinet(Database db, Transaction tr, BlockTableRecord btr, Cabinet cabinet, ref DrawingCursor cabinetCursor, ref BodySymbol finalBottom)
        {
            BodySymbol topLine = new BodySymbol(Orientation.HORIZONTAL, 0.5, Direction.FORWARD);

            topLine.Draw(db, tr, btr, ref cabinetCursor);
            DrawingConstraintUtilities.Horizontal(db, tr, btr, topLine.Line);

            // Start of cabinet
            BodySymbol rhs = new BodySymbol(Orientation.VERTICAL, 0.1, Direction.REVERSE);

            rhs.Draw(db, tr, btr, ref cabinetCursor);

            DrawingConstraintUtilities.Vertical(db, tr, btr, rhs.Line);
            DrawingConstraintUtilities.ConstrainCorner(db, tr, btr, topLine, rhs, DrawingConstraintUtilities.Vertex.END, DrawingConstraintUtilities.Vertex.START, false);
            logger.Debug("{0} top and side to first connection drawn.", cabinet.Name);

            // rhs goes in by ref and comes back as the 0.1 gap drawn after the last CIC, so the
            // bottom corner attaches to the lowest right-side segment; with no CICs it is still
            // the segment drawn above.
            DrawCicsAndArms(db, tr, btr, cabinet.Cics, ref cabinetCursor, ref rhs);
            BodySymbol bottomLine = new BodySymbol(Orientation.HORIZONTAL, 0.5, Direction.REVERSE);
            bottomLine.Draw(db, tr, btr, ref cabinetCursor);

            DrawingConstraintUtilities.Parallel(db, tr, btr, topLine.Line, bottomLine.Line);
            DrawingConstraintUtilities.ConstrainCorner(db, tr, btr, rhs, bottomLine, DrawingConstraintUtilities.Vertex.END, DrawingConstraintUtilities.Vertex.START, false);
            logger.Debug("{0} bottom drawn and contrained.", cabinet.Name);

            // The height is unknown until the CICs and any collision offsets are drawn, so it is
            // measured from the top start to the bottom end and divided back into unscaled units.
            BodySymbol lhs = new BodySymbol(Orientation.VERTICAL, Math.Abs(topLine.Line.StartPoint.Y - bottomLine.Line.EndPoint.Y) / cabinetCursor.Scale, Direction.FORWARD);
            lhs.Draw(db, tr, btr, ref cabinetCursor);

            DrawingConstraintUtilities.Parallel(db, tr, btr, rhs.Line, lhs.Line);
            // These two corners close the loop: bottom to back, then back to the start of the top.
            DrawingConstraintUtilities.ConstrainCorner(db, tr, btr, bottomLine, lhs, DrawingConstraintUtilities.Vertex.END, DrawingConstraintUtilities.Vertex.START, false);
            DrawingConstraintUtilities.ConstrainCorner(db, tr, btr, lhs, topLine, DrawingConstraintUtilities.Vertex.END, DrawingConstraintUtilities.Vertex.START, false);

            logger.Debug("{0} rear drawn and contrained.", cabinet.Name);

            ApplyLabel(db, tr, btr, cabinet.Name, topLine, bottomLine);
            // set the max y point back to where it would be after the top line: this is to ensure we always move left or up any more than is required
            cabinetCursor.Y = lhs.Line.StartPoint.Y - 0.1 * cabinetCursor.Scale;
            // Handed back to Draw so the version tag attaches to the bottom of the last cabinet
            // drawn.
            finalBottom = bottomLine;
        }
        /// <summary>
        /// Draws each CIC as a box whose right face carries its arms. cabinetBody and cabinetCursor
        /// are both replaced per CIC, so the caller resumes below the last box.
        /// </summary>
        private void DrawCicsAndArms(Database db, Transaction tr, BlockTableRecord btr, List<Cic> cics, ref DrawingCursor cabinetCursor, ref BodySymbol cabinetBody)
        {
            // cicCursor walks down the CIC's outer face, while cabinetCursor stays at the cabinet
            // edge until the CIC's inner side is drawn from it.
            DrawingCursor cicCursor = cabinetCursor;
            foreach (Cic cic in cics)
            {
                BodySymbol cicTopLine = new BodySymbol(Orientation.HORIZONTAL, 0.5, Direction.FORWARD);
                cicTopLine.Draw(db, tr, btr, ref cicCursor);

                DrawingConstraintUtilities.Horizontal(db, tr, btr, cicTopLine.Line);
                DrawingConstraintUtilities.ConstrainCorner(db, tr, btr, cabinetBody, cicTopLine, DrawingConstraintUtilities.Vertex.END, DrawingConstraintUtilities.Vertex.START, false);

                BodySymbol cableToStartOfLink = null;

                CicTerminatorSymbol terminatorB = null;

                double cableToLinkLength = 0;
                for (int i = 0; i < cic.Connections.Count; i++)
                {
                    Arm arm = cic.Connections[i];
                    // The first arm's lead-in starts at 0.5 below the CIC top; each later arm
                    // starts at 0.75 below the previous terminator.
                    if (i == 0) { cableToLinkLength = 0.5; }
                    else { cableToLinkLength = 0.75; }

                    int poleCount = arm.MainCablePoleCount;
                    // The run's width from the terminator to the farthest pole: a 1.25 lead-in,
                    // 1.0 per extra pole (0.5 cable plus two 0.25 steps) and 0.25 past the last
                    // pole. For 3 poles: 1.25 + 1 + 1 + 0.25 = 3.5, with DrawCableRun placing
                    // poles at 3.5, 2.5 and 1.5.
                    double lengthToLastPole = 1.25 + (poleCount - 1) * 0.5 + 0.5 * (poleCount - 1) + 0.25;

                    // draw first cable
                    this.GetYOffsetForCableRun(db, tr, btr, cicCursor, ref cableToLinkLength, lengthToLastPole, i == 0);


                    // cableToLinkLength may have been increased in GetYOffsetForCableRun, so this
                    // segment reaches down to the first band free of existing circles.
                    cableToStartOfLink = new BodySymbol(Orientation.VERTICAL, cableToLinkLength, Direction.REVERSE);
                    cableToStartOfLink.Draw(db, tr, btr, ref cicCursor);

                    // The first lead-in hangs from the CIC top; each later one continues from the
                    // previous arm's terminator, whose far side is tied to this segment.
                    if (i == 0)
                    {
                        DrawingConstraintUtilities.ConstrainCorner(db, tr, btr, cicTopLine, cableToStartOfLink, DrawingConstraintUtilities.Vertex.END, DrawingConstraintUtilities.Vertex.START, false);
                        logger.Debug("CIC {0} top and side to first connection drawn.", cic.ID);
                    }
                    else if (terminatorB != null)
                    {
                        terminatorB.AttachToLineStart(db, tr, btr, cableToStartOfLink);
                        
                    }

                    CicTerminatorSymbol terminatorA = null;
                    // Set only for ring arms, to the position after the extra gap, where the
                    // return cable starts.
                    DrawingCursor cursorAfterHalfway = default(DrawingCursor);

                    // draw terminator
                    terminatorB = new CicTerminatorSymbol(cic, arm);
                    // Ring arms get two terminators: this first one is marked for the return
                    // cable, and the outgoing run attaches to a second one.
                    terminatorB.RingReturn = arm.ConnectionType == ArmType.Ring;
                    
                    terminatorB.Draw(db, tr, btr, cicCursor);
                    terminatorB.AttachToLineEnd(db, tr, btr, cableToStartOfLink);

                    logger.Debug("First connection {0} termination drawn and contrained to body.", arm.ID);

                    // For a ring, the terminator just drawn is kept as terminatorA, a 0.5 gap
                    // follows, and a fresh terminatorB below it takes the outgoing run.
                    if (arm.ConnectionType == ArmType.Ring)
                    {
                        // for a ring type we need an additional space
                        terminatorA = terminatorB;

                        cableToStartOfLink = new BodySymbol(Orientation.VERTICAL, 0.5, Direction.REVERSE);
                        cableToStartOfLink.Draw(db, tr, btr, ref cicCursor);
                        cursorAfterHalfway = new DrawingCursor(cicCursor);
                        
                        terminatorA.AttachToLineStart(db, tr, btr, cableToStartOfLink);

                        terminatorB = new CicTerminatorSymbol(cic, arm);
                        terminatorB.Draw(db, tr, btr, cicCursor);
                        terminatorB.AttachToLineEnd(db, tr, btr, cableToStartOfLink);

                        logger.Debug("Drawn extra gap to accomodate ring return cable.");


                    }

                    Color colour = Colours.GetColourForLoadSeverity(arm.LoadSeverityForCableDiagram);
                    PoleSymbol lastPoleSymbol;
                    // The run starts at the terminator's position and walks back to it from the
                    // farthest pole; the returned cable is the one that ends at the terminator, or
                    // null if the arm has no poles.
                    CableSymbol cable = DrawCableRun(db, tr, btr, arm, cicCursor, lengthToLastPole, colour, out lastPoleSymbol);

                    if (arm.ConnectionType == ArmType.Ring)
                    {
                        // lastPoleSymbol is null when the arm's LastPole is not a Pole, in which
                        // case no return cable can be drawn.
                        if (lastPoleSymbol != null)
                        {
                            CableSymbol returnCable = DrawRingReturnCable(db, tr, btr, cursorAfterHalfway, lengthToLastPole, lastPoleSymbol, colour);
                            terminatorA.SetCable(db, tr, btr, returnCable);                            
                        }
                        else { logger.Warn("Ring expected but lastPoleSymbol out parameter from DrawCableRun is null."); }
                        
                    }
                    terminatorB.SetCable(db, tr, btr, cable);

                    logger.Debug("Terminator constrained to connection {0}.", arm.ID);

                    // After the last arm, a closing 0.5 segment runs from its terminator down to
                    // where the CIC bottom starts.
                    if (i == cic.Connections.Count - 1)
                    {
                        cableToStartOfLink = new BodySymbol(Orientation.VERTICAL, 0.5, Direction.REVERSE);
                        cableToStartOfLink.Draw(db, tr, btr, ref cicCursor);
                        terminatorB.AttachToLineStart(db, tr, btr, cableToStartOfLink);

                        logger.Debug("All connections drawn for CIC {0}.", cic.ID);
                    }
                }

                BodySymbol cicBottomLine = new BodySymbol(Orientation.HORIZONTAL, 0.5, Direction.REVERSE);
                cicBottomLine.Draw(db, tr, btr, ref cicCursor);
                DrawingConstraintUtilities.ConstrainCorner(db, tr, btr, cableToStartOfLink, cicBottomLine, DrawingConstraintUtilities.Vertex.END, DrawingConstraintUtilities.Vertex.START, false);
                DrawingConstraintUtilities.Parallel(db, tr, btr, cicTopLine.Line, cicBottomLine.Line);

                logger.Debug("Drawn and contrained bottom of CIC {0}.", cic.ID);

                // Top to bottom of CIC. We need to carry on with the cursor, but down moving up.
                double lhsMax = Math.Abs(cabinetBody.Line.EndPoint.Y - cicBottomLine.Line.EndPoint.Y) / cicCursor.Scale;
                // lhsMax is the CIC's full height, from the end of the cabinet segment it hangs
                // from to its bottom, in unscaled units. The side is drawn from cabinetCursor,
                // which is still at that segment's end, so it lies along the cabinet edge.
                BodySymbol lhs = new BodySymbol(Orientation.VERTICAL, lhsMax, Direction.REVERSE);

                lhs.Draw(db, tr, btr, ref cabinetCursor);
                DrawingConstraintUtilities.Join(db, tr, btr, cabinetBody.Line, lhs.Line, DrawingConstraintUtilities.Vertex.END, DrawingConstraintUtilities.Vertex.START);
                DrawingConstraintUtilities.Vertical(db, tr, btr, lhs.Line);
                DrawingConstraintUtilities.Parallel(db, tr, btr, cableToStartOfLink.Line, lhs.Line);

                logger.Debug("Drawn and contrained back of CIC {0}.", cic.ID);

                // now we can move back to the cabinet
                cabinetBody = new BodySymbol(Orientation.VERTICAL, 0.1, Direction.REVERSE);

                // Replacing the ref cabinetBody makes the next CIC top, or the cabinet bottom,
                // attach to this 0.1 gap instead of the earlier segment.
                cabinetBody.Draw(db, tr, btr, ref cicCursor);
                // Hands the position below this CIC back through the ref parameter, so the next
                // CIC and DrawCabinet resume from there.
                cabinetCursor = cicCursor;

                DrawingConstraintUtilities.Join(db, tr, btr, lhs.Line, cabinetBody.Line, DrawingConstraintUtilities.Vertex.END, DrawingConstraintUtilities.Vertex.START);
                DrawingConstraintUtilities.Vertical(db, tr, btr, cabinetBody.Line);
                DrawingConstraintUtilities.ConstrainCorner(db, tr, btr, cicBottomLine, cabinetBody, DrawingConstraintUtilities.Vertex.END, DrawingConstraintUtilities.Vertex.START, false);

                logger.Debug("Drawn cabinet gap after CIC {0}.", cic.ID);

                // add a label
                ApplyLabel(db, tr, btr, cic.Name, cicTopLine, cicBottomLine);
                lhs.Dispose();
            }
                        
        }
        /// <summary>
        /// Draws one arm's or spur's run right to left, starting at cableStart.LastPole and
        /// following cables back toward cableStart. Spurs found on any pole are drawn by recursion
        /// through DrawSpurs. It returns the last cable drawn, which ends at the cable start, and
        /// reports the first pole drawn through lastPoleSymbol.
        /// </summary>
        private CableSymbol DrawCableRun(Database db, Transaction tr, BlockTableRecord btr, CableStart cableStart, DrawingCursor drawingCursor, double lengthToLastPole, Color colour, out PoleSymbol lastPoleSymbol)
        {
            CableSymbol currentCableSymbol = null;
            PoleSymbol currentPoleSymbol = null;

            Cable currentCable = null;
            lastPoleSymbol = null;

            ConnectionPoint currentConnectionPoint = cableStart.LastPole;

            logger.Debug("Drawing {0}:{1} cable run.", cableStart.GetType(), cableStart.ID);
            // Jumps right to where the farthest pole goes; all following steps move left.
            drawingCursor.AddXScaled(lengthToLastPole);

            // Stops at the first point that is not a Pole, which is the arm or spur the run begins
            // at; if LastPole is not a Pole, nothing is drawn and both results are null.
            while ((currentConnectionPoint is Pole currentPole))
            {
                currentPoleSymbol = new PoleSymbol(currentPole);

                // Poles are visited from the far end, so the first one drawn is the run's last
                // pole, later used to anchor a ring's return cable.
                if (lastPoleSymbol == null)
                {
                    // The first one is the last
                    lastPoleSymbol = currentPoleSymbol;
                }
                // Every pole after the first sits 0.25 left of the previous cable's end, and the
                // cursor moves another 0.25 left before the next cable.
                if (currentCable != null) { drawingCursor.AddXScaled(-0.25); }
                currentPoleSymbol.Draw(db, tr, btr, drawingCursor, colour);

                if (currentPole.Spurs.Count > 0) { DrawSpurs(db, tr, btr, currentPoleSymbol, drawingCursor, colour); }

                drawingCursor.AddXScaled(-0.25);

                if (currentCable == null && cableStart is Arm && (cableStart as Arm).ConnectionType == ArmType.Ring)
                {
                    // For rings we need to do an additional cable run
                    currentCable = cableStart.OtherCable(cableStart.StartCable);
                }
                // regular cable connected to the cable start
                currentCable = currentConnectionPoint.OtherCable(currentCable);

                // For a ring's first pole, currentCable was preset to the arm's cable other than
                // StartCable, so the pole's OtherCable call is made relative to that cable instead
                // of null; OtherEnd then yields the next point toward the start.
                currentConnectionPoint = currentCable.OtherEnd(currentConnectionPoint);

                // The first pole has no cable drawn before it, so it gets only the upstream
                // constraint below.
                if (currentCableSymbol != null)
                {
                    // we created a cable symbol previously: we want its start to align to the end of the pole
                    currentPoleSymbol.ConstrainToEndOfCable(db, tr, btr, currentCableSymbol);
                    logger.Debug("Constrain downstream cable to pole {0}.", currentConnectionPoint.ID);
                }

                logger.Debug("Find upstream cable for pole {0} to find upstream connection point {1}. Cable constrained.", currentPole.ID, currentConnectionPoint.ID);

                // The cable reaching the start is longer: LINE_LENGTH times 1.5 for spur runs and
                // 2.5 for arm runs, matching the lead-in part of each width formula.
                if (currentConnectionPoint is Arm || currentConnectionPoint is Spur)
                {
                    double lineLength;
                    if (cableStart is Spur)
                    {
                        lineLength = LineSymbol.LINE_LENGTH * 1.5;
                        logger.Debug("Cable run finished for spur from pole {0}.", currentConnectionPoint.ID);
                    }
                    else
                    {
                        lineLength = LineSymbol.LINE_LENGTH * 2.5;
                        logger.Debug("Cable run finished for arm {0}.", currentConnectionPoint.ID);
                    }
                    
                    currentCableSymbol = new CableSymbol(Orientation.HORIZONTAL, lineLength, Direction.REVERSE);
                    currentCableSymbol.Draw(db, tr, btr, ref drawingCursor, colour);
                }
                else
                {
                    // Cable to another pole uses the standard 0.5 unscaled length.
                    currentCableSymbol = new CableSymbol(Orientation.HORIZONTAL, CableSymbol.LineLength, Direction.REVERSE);
                    currentCableSymbol.Draw(db, tr, btr, ref drawingCursor, colour);
                    logger.Debug("Drawing cable symbol to pole {0}", currentConnectionPoint.ID);
                }
                // we now know the cable symbol: we want its end to align to the start of the pole
                currentPoleSymbol.ConstrainToStartOfCable(db, tr, btr, currentCableSymbol);
                logger.Debug("Constrain upstream cable to pole {0}.", currentPole.ID);
            }
            
            return currentCableSymbol;
        }
        /// <summary>
        /// Draws a ring's return path from the last pole back to terminatorA. Starting at the
        /// position after the ring gap, it moves right by the run width and up 0.25, draws a 0.25
        /// vertical constrained to the last pole, then a horizontal of the run width back, joined
        /// end to start. The horizontal is returned so the caller can attach it to terminatorA.
        /// </summary>
        private CableSymbol DrawRingReturnCable(Database db, Transaction tr, BlockTableRecord btr, DrawingCursor drawingCursor, double lengthToLastPole, PoleSymbol lastPoleSymbol, Color colour)
        {
            logger.Debug("Drawing ring return cable.");

            drawingCursor.AddXScaled(lengthToLastPole);
            drawingCursor.AddYScaled(0.25);
            double verticalLength = 0.25;
            CableSymbol returnCableVerticalSymbol = new CableSymbol(Orientation.VERTICAL, verticalLength, Direction.FORWARD);

            returnCableVerticalSymbol.Draw(db, tr, btr, ref drawingCursor, colour);
            lastPoleSymbol.ConstrainToStartOfCable(db, tr, btr, returnCableVerticalSymbol);

            CableSymbol returnCableHorizSymbol = new CableSymbol(Orientation.HORIZONTAL, lengthToLastPole, Direction.REVERSE);
            returnCableHorizSymbol.Draw(db, tr, btr, ref drawingCursor, colour);
            DrawingConstraintUtilities.Join(db, tr, btr, returnCableVerticalSymbol.Line, returnCableHorizSymbol.Line, DrawingConstraintUtilities.Vertex.END, DrawingConstraintUtilities.Vertex.START);

            return returnCableHorizSymbol;
        }
        /// <summary>
        /// Hangs each of a pole's spurs below it as a vertical drop plus its own cable run, using
        /// the same colour as the parent run.
        /// </summary>
        private void DrawSpurs(Database db, Transaction tr, BlockTableRecord btr, PoleSymbol poleSymbol, DrawingCursor drawingCursor, Color colour)
        {
            // Spurs are drawn from from points from the top of the pole point
            // We just need to work out how far down
            drawingCursor.AddYScaled(-0.25);
            // Position 0.25 below the pole, restored after each spur so every drop starts from the
            // pole.
            DrawingCursor spurOriginCursor = drawingCursor;

            // Shared by all spurs of this pole and only ever grows, so each spur drops lower than
            // the one before.
            double verticalLength = 0.5;
            foreach (Spur spur in poleSymbol.Pole.Spurs)
            {
                int poleCount = spur.MainCablePoleCount;
                int poleCounter = 1;

                // Spurs with no poles are skipped entirely: no drop, no constraint.
                if (poleCount >= 1)
                {
                    logger.Debug("Drawing spur with {0} poles.", poleCount);
                    // Same pole spacing as arms but with a 0.75 lead-in; for 2 poles: 0.75 + 0.5 +
                    // 0.5 + 0.25 = 2.0.
                    double lineLengthToLastPole = 0.75 + (poleCount - 1) * 0.5 + 0.5 * (poleCount - 1) + 0.25;
                    GetYOffsetForCableRun(db, tr, btr, drawingCursor, ref verticalLength, lineLengthToLastPole);
                    CableSymbol spurVertical = new CableSymbol(Orientation.VERTICAL, verticalLength, Direction.REVERSE);

                    spurVertical.Draw(db, tr, btr, ref drawingCursor, colour);

                    CableSymbol lastCable;
                    PoleSymbol lastPoleSymbol;
                    lastCable = DrawCableRun(db, tr, btr, spur, drawingCursor, lineLengthToLastPole, colour, out lastPoleSymbol);
                    if (lastCable != null)
                    {
                        // The run returns its final cable, which ends at the spur's start; its end
                        // is joined to the bottom end of the drop.
                        DrawingConstraintUtilities.Join(db, tr, btr, spurVertical.Line, lastCable.Line, DrawingConstraintUtilities.Vertex.END, DrawingConstraintUtilities.Vertex.END);
                        logger.Debug("Constraining spur cable run to spur vertical.");
                    }

                    // The next spur starts LINE_LENGTH times 1.5 lower, on top of any collision
                    // offset already added.
                    verticalLength += LineSymbol.LINE_LENGTH * 1.5;
                    drawingCursor = spurOriginCursor;
                    poleSymbol.ConstrainToStartOfCable(db, tr, btr, spurVertical);
                    logger.Debug("Constraining spur {0} of {1} pole {2}.", poleCounter++, poleCount, poleSymbol.Pole.ID);
                }
            }
        }
        /// <summary>
        /// Checks if the drawing cursor and a certain distance away there are any other drawing objects (like cables). 
        /// If it finds one that it has to offset the cursor and move to a safe place. This is achieved by changing the verticalLength parameter.
        /// </summary>
        private void GetYOffsetForCableRun(Database db, Transaction tr, BlockTableRecord btr, DrawingCursor drawingCursor, ref double verticalLength, double lengthToLastPole, bool useCicFaceLength = false)
        {
            // The search uses the active document's editor and current layer, which are read
            // independently of the db argument.
            Editor ed = Application.DocumentManager.MdiActiveDocument.Editor;

            string layerName = Application.GetSystemVariable("clayer").ToString();

            // Selection filter to select entities based on layer name
            SelectionFilter filter = new SelectionFilter(new TypedValue[] { new TypedValue((int)DxfCode.Start, "CIRCLE"), new TypedValue((int)DxfCode.LayerName, layerName) });
            // Selecting entities based on layer
            PromptSelectionResult selectionResult = ed.SelectAll(filter);
            // Left empty when the selection does not return OK, such as when no circles match, so
            // no collision is reported and the loop runs once.
            ObjectId[] circleIds = new ObjectId[0];
            if (selectionResult.Status == PromptStatus.OK)
            {
                circleIds = selectionResult.Value.GetObjectIds();
            }
            logger.Debug("{0} potential drawing collisions found in the drawning.", circleIds.Length);
            DrawingCursor movingCursor = drawingCursor;
            bool repositionRequired;
            do
            {
                // Each pass measures the full verticalLength from the original cursor, since
                // movingCursor is reset to drawingCursor after a collision.
                movingCursor.AddYScaled(-verticalLength);
                // The box spans the run's width plus 1.25, and LINE_LENGTH/2 scaled above and
                // below the candidate line. For a run width of 3.5 it is 4.75 units wide.
                double searchBoxWidth = lengthToLastPole + 1.25;
                double tlX = movingCursor.X;
                double tlY = movingCursor.Y + movingCursor.ScaleLength(LineSymbol.LINE_LENGTH / 2);
                double brX = movingCursor.X + movingCursor.ScaleLength(searchBoxWidth);
                double brY = movingCursor.Y - movingCursor.ScaleLength(LineSymbol.LINE_LENGTH / 2);


                Point3d topLeft = new Point3d(tlX, tlY, 0);
                Point3d bottomRight = new Point3d(brX, brY, 0);
                repositionRequired = false;
                foreach (ObjectId id in circleIds)
                {
                    Circle circle = tr.GetObject(id, OpenMode.ForRead) as Circle;
                    if (circle != null)
                    {
                        // Each circle is tested as a square of half-side 0.25 scaled, centred on
                        // its centre, regardless of the circle's radius.
                        double leftX = circle.Center.X - movingCursor.ScaleLength(0.25);
                        double topY = circle.Center.Y + movingCursor.ScaleLength(0.25);
                        double rightX = circle.Center.X + movingCursor.ScaleLength(0.25);
                        double bottomY = circle.Center.Y - movingCursor.ScaleLength(0.25);
                        Point3d tl = new Point3d(leftX, topY, 0);
                        Point3d topRight = new Point3d(rightX, topY, 0);
                        Point3d bl = new Point3d(leftX, bottomY, 0);
                        Point3d br = new Point3d(rightX, bottomY, 0);
                        // A collision is any of the square's four corners lying inside the search
                        // box, edges included.
                        if ((tl.X >= topLeft.X) && (tl.Y <= topLeft.Y) && (tl.X <= bottomRight.X) && (tl.Y >= bottomRight.Y) ||
                             (topRight.X >= topLeft.X) && (topRight.Y <= topLeft.Y) && (topRight.X <= bottomRight.X) && (topRight.Y >= bottomRight.Y) ||
                             (bl.X >= topLeft.X) && (bl.Y <= topLeft.Y) && (bl.X <= bottomRight.X) && (bl.Y >= bottomRight.Y) ||
                            (br.X >= topLeft.X) && (br.Y <= topLeft.Y) && (br.X <= bottomRight.X) && (br.Y >= bottomRight.Y))
                        {
                            // Collision found
                            repositionRequired = true;
                            break;
                        }
                    }
                }
                // if a collision was found, repeat until we find an empty space.
                if (repositionRequired)
                {
                    // Each collision pushes the line further down, 0.5 at a time for a CIC face's
                    // first arm and 0.75 otherwise: starting at 0.5 with two hits, the first arm
                    // ends at 1.5.
                    verticalLength = verticalLength + (useCicFaceLength ? 0.5 : 0.75);
                    movingCursor = drawingCursor;
                    logger.Debug("Collision found repositioning cursor.");
                }

            } while (repositionRequired);
        }
        /// <summary>
        /// Places text rotated to run up the side, centred between the two lines' start points, and
        /// pins it with a Middle constraint to a hidden line between their end points, so the label
        /// stays centred when the outline is resized.
        /// </summary>
        private void ApplyLabel(Database db, Transaction tr, BlockTableRecord btr, string labelText, BodySymbol symbolTop, BodySymbol symbolBottom)
        {
            // Create the DBText with the specified style
            DBText createdText = new DBText();
            createdText.TextString = labelText;
            createdText.Justify = AttachmentPoint.MiddleCenter;
            // The initial position is the midpoint of the two start points; the constraint below
            // then governs where it sits.
            createdText.AlignmentPoint = new Point3d((symbolTop.Line.StartPoint.X + symbolBottom.Line.StartPoint.X) / 2, (symbolTop.Line.StartPoint.Y + symbolBottom.Line.StartPoint.Y) / 2, 0);
            // Rotation is in radians: π/2 turns the text 90 degrees.
            createdText.Rotation = (Math.PI / 2);

            btr.AppendEntity(createdText);
            tr.AddNewlyCreatedDBObject(createdText, true);
            // We need a line from the end of the top to the end of the bottom to enable us to place the text in the middle (vertically) between the top and bottom symbols.
            Line line = new Line(symbolTop.Line.EndPoint, symbolBottom.Line.EndPoint);
            // Helper line only, kept invisible; it exists so the text can be constrained to a
            // midpoint.
            line.Visible = false;
            btr.AppendEntity(line);
            tr.AddNewlyCreatedDBObject(line, true);

            DrawingConstraintUtilities.Middle(db, tr, btr, line, createdText);

            // Joining both ends to the top and bottom lines keeps the helper, and so the label,
            // following those lines.
            DrawingConstraintUtilities.Join(db, tr, btr, symbolTop.Line, line, DrawingConstraintUtilities.Vertex.END, DrawingConstraintUtilities.Vertex.START);
            DrawingConstraintUtilities.Join(db, tr, btr, symbolBottom.Line, line, DrawingConstraintUtilities.Vertex.END, DrawingConstraintUtilities.Vertex.END);
            logger.Debug("Label {0} applied", labelText);
        }
        /// <summary>
        /// Hangs the build and version label from the last cabinet's bottom line through a hidden
        /// line ending 0.1 scaled below the cursor. The label is constrained to that line, so it
        /// moves with the cabinet.
        /// </summary>
        private void ApplyVersionAndDate(Database db, Transaction tr, BlockTableRecord btr, DrawingCursor drawingCursor, BodySymbol finalBottom)
        {
            // final bottom will be a cabinet or a CIC they will both end on the same x coordinate as the end of the drawn cursor
            Point3d finalY = new Point3d(drawingCursor.X, drawingCursor.Y - 0.1 * drawingCursor.Scale, 0);
            Line connectionLine = new Line(finalBottom.Line.EndPoint, finalY);
            connectionLine.Visible = false;
            btr.AppendEntity(connectionLine);
            tr.AddNewlyCreatedDBObject(connectionLine, true);
            DrawingConstraintUtilities.Join(db, tr, btr, finalBottom.Line, connectionLine, DrawingConstraintUtilities.Vertex.END, DrawingConstraintUtilities.Vertex.START);

            DBText createdText = new DBText();
            createdText.TextString = cabinet.BuildAndVersionLabel;
            // MiddleLeft places the text's left middle on the alignment point, so the label
            // extends right from the end of the helper line.
            createdText.Justify = AttachmentPoint.MiddleLeft;
            createdText.AlignmentPoint = new Point3d(connectionLine.EndPoint.X, connectionLine.EndPoint.Y, 0);            

            btr.AppendEntity(createdText);
            tr.AddNewlyCreatedDBObject(createdText, true);
            // Ties the text to the helper line so moving the cabinet outline carries the tag
            // along.
            DrawingConstraintUtilities.Join(db, tr, btr, connectionLine, createdText);
            logger.Debug("Tag {0} applied", cabinet.BuildAndVersionLabel);
        }
    }
}
