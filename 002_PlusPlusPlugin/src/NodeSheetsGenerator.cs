/*
 * Renders a cabinet's connections and nodes as A4 node-sheet tables, one AutoCAD layout per sheet.
 * DrawSheets first prepares the shared text and table styles and deletes earlier draft layouts in
 * one committed transaction. In a second transaction it walks each sub-cabinet's CICs, arms, poles
 * and nodes. Each connection gets a one-row heading and each node an eight-row block. The
 * rowCounter and nodeSheetCounter fields, shared by all helpers, track the next free row and the
 * sheet number. When a sheet would pass its row limit, the current table is laid out and a new
 * layout and table are created. A non-zero build version changes the layout names and adds a title
 * row to every sheet.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using System;

namespace PlusPlusPlugin
{
    using Autodesk.AutoCAD.ApplicationServices;
    using NLog;

    /// <summary>
    /// Holds per-run state in its counters, so each instance draws the sheets for one cabinet in
    /// one DrawSheets call.
    /// </summary>
    public class NodeSheetsGenerator
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();

        // Internal constants
        private const string DeviceType = "AutoCAD PDF (General Documentation).pc3";
        private const string ISOA4PaperSize = "ISO_A4_(210.00_x_297.00_MM)";
        private const string PenSettings = "monochrome.ctb";
        private const string NodeSheetTextStyleName = "Plus+ Node Sheet Text Style";
        private const string NodeSheetTextFont = "Arial Narrow";
        private const int NodeSheetTextHeight = 3;
        private const string NodeSheetTableStyleName = "Plus+ Node Sheet Table Style";
        /// <summary>
        /// Evaluates to 7 (DataRow, TitleRow and HeaderRow) so style calls apply to every row type.
        /// </summary>
        private const int AllRowTypes = (int)(RowType.DataRow | RowType.TitleRow | RowType.HeaderRow);
        /// <summary>
        /// Row limit per table, used only in the space checks in DrawSheets.
        /// </summary>
        private const int MaxRowsPerSheet = 53;

        // Column index constants
        private const int LocationColumn = 0;
        private const int NodeTypeColumn = 1;
        private const int DataNameColumn = 2;
        private const int DataValueColumn = 3;
        private const int PhaseColumn = 4;
        private const int SerialColumn = 5;

        // Drawing layout names
        private const string NodeSheetDraftPrefix = "NodeSheetDraft";
        private const string NodeSheetDraftNameFormat = "NodeSheetDraft_{0}";
        private const string NodeSheetVersionNameFormat = "NodeSheet_Version{0}_{1}";

        // Objects representing AutoCAD database objects
        private ObjectId nodeSheetTableStyle = ObjectId.Null;
        private Cabinet cabinet = null;
        /// <summary>
        /// Zero means draft sheets. A non-zero value names the layouts by version and adds the
        /// title row.
        /// </summary>
        private int buildVersion = 0;

        // Rolling counters for tracking progress generating drawing.
        private int nodeSheetCounter = 1;
        /// <summary>
        /// One more than the index of the last filled row, which is also where the next rows are
        /// inserted. It is reset to 1 for each new table.
        /// </summary>
        private int rowCounter = 1;

        public NodeSheetsGenerator(Cabinet cabinet, bool build = false)
        {
            this.cabinet = cabinet;
            // When a build is requested but cabinet.Version is 0, the sheets are still drawn as
            // drafts, because every check compares buildVersion with 0.
            buildVersion = build ? cabinet.Version : 0;
        }

        public void DrawSheets(Document doc, Database db)
        {
            // Set up the Node Sheet Table and Text styles
            using (var tr = db.TransactionManager.StartTransaction())
            {
                // Styles and the removal of old layouts are committed before any new layout is
                // created, so the drawing loop starts from a clean set of draft layouts and
                // existing styles.
                SetUpTableStyles(db, tr);
                RemovePreviousNodeSheets(doc, db, tr);
                tr.Commit();
            }

            using (var tr = db.TransactionManager.StartTransaction())
            {
                foreach (var subCabinet in cabinet.Cabinets)
                {
                    // Create the first sheet and table object for this cabinet.
                    Table table = CreateNodeSheet(db, tr, cabinet);
                    // Tells the first heading and node on a table to reuse the table's existing
                    // empty row instead of inserting one.
                    bool firstRow = true;
                    foreach (Cic cic in subCabinet.Cics)
                    {
                        foreach (Arm arm in cic.Connections)
                        {
                            // A heading needs 1 row and a node block 8, so the +9 requires room
                            // for a heading plus its first node. For example, at rowCounter 44, 44
                            // + 9 = 53 is not below 53, so a new sheet is started.
                            if (rowCounter + 9 < MaxRowsPerSheet)
                            {
                                DrawConnectionHeader(table, subCabinet, cic, arm, firstRow);
                                firstRow = false;
                            }
                            else
                            {
                                // The finished table is laid out before the variable is replaced
                                // by the next sheet's table.
                                table.GenerateLayout();
                                // Each new sheet is built with the main cabinet, whose
                                // BuildAndVersionLabel appears in the title row. The sub-cabinet
                                // only appears in the connection heading.
                                table = CreateNodeSheet(db, tr, cabinet);
                                DrawConnectionHeader(table, subCabinet, cic, arm, true);
                            }

                            foreach (Pole pole in arm.AllPoles)
                            {
                                foreach (Node node in pole.Nodes)
                                {
                                    // Needs room for one 8-row node block. Only the first node on
                                    // a brand-new table draws 7 new rows, because it reuses the
                                    // existing row.
                                    if (rowCounter + 8 < MaxRowsPerSheet)
                                    {
                                        DrawNodeData(table, pole, node, firstRow);
                                        firstRow = false;
                                    }
                                    else
                                    {
                                        // Create a new sheet and table object
                                        table.GenerateLayout();
                                        table = CreateNodeSheet(db, tr, cabinet);
                                        DrawNodeData(table, pole, node, true);
                                    }
                                }
                            }
                        }
                    }

                    // Lays out the last table of this sub-cabinet. The next sub-cabinet always
                    // starts on a new sheet.
                    table.GenerateLayout();
                }

                tr.Commit();
            }
        }

        /// <summary>
        /// Deletes only layouts whose names start with the draft prefix. Versioned layouts
        /// ("NodeSheet_Version...") do not match the prefix and are kept.
        /// </summary>
        private void RemovePreviousNodeSheets(Document doc, Database db, Transaction tr)
        {
            foreach (DBDictionaryEntry entry in tr.GetObject(db.LayoutDictionaryId, OpenMode.ForRead) as DBDictionary)
            {
                if (entry.Key.StartsWith(NodeSheetDraftPrefix))
                {
                    LayoutManager.Current.DeleteLayout(entry.Key);
                }
            }
        }

        /// <summary>
        /// Creates a layout, places an empty table on the space that is current after that layout
        /// was made current, and adds the title row for builds. It then advances nodeSheetCounter,
        /// so the title row shows the page number of the sheet being created.
        /// </summary>
        private Table CreateNodeSheet(Database db, Transaction tr, Cabinet mainCabinet)
        {
            // Generate a new drawing for the node sheet and find the boundary of the view.
            Extents2d ext = CreateNodeSheetAndSelectForDrawing(tr);

            // Get the model space block and write the table to it.
            BlockTableRecord btr = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);

            Table table = InitialiseTableForSheet(btr, tr, db, ext);

            if (buildVersion != 0)
            {
                // Add the build version to the drawing.
                DrawBuildVersionHeader(table, mainCabinet);
            }

            nodeSheetCounter++;

            return table;
        }

        /// <summary>
        /// Creates the text style, or resets the font and height on an existing one, then gets or
        /// creates the table style and reapplies alignment, margins and text style. Settings are
        /// therefore refreshed on every run, even when both styles already exist.
        /// </summary>
        private void SetUpTableStyles(Database db, Transaction tr)
        {
            TextStyleTable styleTable = (TextStyleTable)tr.GetObject(db.TextStyleTableId, OpenMode.ForRead);
            if (!styleTable.Has(NodeSheetTextStyleName))
            {
                styleTable.UpgradeOpen();
                TextStyleTableRecord newStyleTable = new TextStyleTableRecord()
                {
                    Name = NodeSheetTextStyleName,
                    Font = new Autodesk.AutoCAD.GraphicsInterface.FontDescriptor(NodeSheetTextFont, false, false, 1, 0),
                    TextSize = NodeSheetTextHeight
                };

                styleTable.Add(newStyleTable);
                tr.AddNewlyCreatedDBObject(newStyleTable, true);
                styleTable.DowngradeOpen();
            }
            else
            {
                TextStyleTableRecord existingTextStyle = (TextStyleTableRecord)tr.GetObject(styleTable[NodeSheetTextStyleName], OpenMode.ForWrite);
                existingTextStyle.Font = new Autodesk.AutoCAD.GraphicsInterface.FontDescriptor(NodeSheetTextFont, false, false, 1, 0);
                existingTextStyle.TextSize = NodeSheetTextHeight;
            }

            // Opened for write because a missing table style is added with SetAt, and that call
            // returns the id kept in nodeSheetTableStyle.
            DBDictionary tableStyles = (DBDictionary)tr.GetObject(db.TableStyleDictionaryId, OpenMode.ForWrite);
            if (tableStyles.Contains(NodeSheetTableStyleName))
            {
                nodeSheetTableStyle = tableStyles.GetAt(NodeSheetTableStyleName);
            }
            else
            {
                TableStyle table = new TableStyle();
                nodeSheetTableStyle = tableStyles.SetAt(NodeSheetTableStyleName, table);
                tr.AddNewlyCreatedDBObject(table, true);
            }

            TableStyle tableStyle = (TableStyle)tr.GetObject(nodeSheetTableStyle, OpenMode.ForWrite);
            tableStyle.SetAlignment(CellAlignment.MiddleLeft, AllRowTypes);

            // Default size margin for text size 1, 2 wraps text awkwardly and height 3 gives too much
            // vertical padding.
            tableStyle.SetMargin(CellMargins.Left | CellMargins.Right, 1.5, "Data");
            tableStyle.SetMargin(CellMargins.Left | CellMargins.Right, 1.5, "Header");
            tableStyle.SetMargin(CellMargins.Left | CellMargins.Right, 1.5, "Title");
            tableStyle.SetMargin(CellMargins.Top | CellMargins.Bottom, 0.5, "Data");
            tableStyle.SetMargin(CellMargins.Top | CellMargins.Bottom, 0.5, "Header");
            tableStyle.SetMargin(CellMargins.Top | CellMargins.Bottom, 0.5, "Title");

            // Looked up after the possible add above, so the name resolves to the text style
            // record created earlier in this transaction.
            tableStyle.SetTextStyle(styleTable[NodeSheetTextStyleName], AllRowTypes);
        }

        /// <summary>
        /// Builds the layout name from the sheet counter. For example, sheet 3 is
        /// "NodeSheetDraft_3", or "NodeSheet_Version5_3" when building version 5. The method
        /// returns the layout's maximum extents, which InitialiseTableForSheet uses to place the
        /// table.
        /// </summary>
        private Extents2d CreateNodeSheetAndSelectForDrawing(Transaction tr)
        {
            // Generate a new draft and associated layout to draw onto.
            string layoutName = string.Format(NodeSheetDraftNameFormat, nodeSheetCounter);
            if (buildVersion != 0)
            {
                layoutName = string.Format(NodeSheetVersionNameFormat, buildVersion, nodeSheetCounter);
            }

            // The new layout becomes current, so db.CurrentSpaceId in CreateNodeSheet refers to
            // the space where the table is placed.
            ObjectId layoutId = LayoutManager.Current.CreateAndMakeLayoutCurrent(layoutName, true);
            var layout = (Layout)tr.GetObject(layoutId, OpenMode.ForWrite);

            // Set layout details.
            layout.SetPlotSettings(DeviceType, ISOA4PaperSize, PenSettings, PlotRotation.Degrees000);

            // Remove the pre-generated viewport from the layout and set the table in the space
            // created above.
            layout.RemoveViewports(tr);
            return layout.GetMaximumExtents();
        }

        /// <summary>
        /// Builds a six-column table using the node sheet style and resets rowCounter for the new
        /// sheet.
        /// </summary>
        private Table InitialiseTableForSheet(BlockTableRecord btr, Transaction tr, Database db, Extents2d ext)
        {
            // Create a table to position the node sheet on
            Table table = new Table();
            table.TableStyle = nodeSheetTableStyle;

            // Set the table position to be the top left of the page
            var minPoint = ext.MinPoint;
            var maxPoint = ext.MaxPoint;
            // The Y position equals the height of the extents, with X at 0.
            table.Position = new Point3d(0, maxPoint.Y - minPoint.Y, 0);

            // Add columns for rendered data
            table.InsertColumns(LocationColumn, 30, 1);
            table.InsertColumns(NodeTypeColumn, 30, 1);
            table.InsertColumns(DataNameColumn, 30, 1);
            // The column widths are 30, 30, 30, 36, 36 and 36, a total of 198 drawing units.
            table.InsertColumns(DataValueColumn, 36, 1);
            table.InsertColumns(PhaseColumn, 36, 1);
            table.InsertColumns(SerialColumn, 36, 1);

            // Row 0 is the row the table starts with, so counting resumes at 1.
            rowCounter = 1;

            // Remove the default column to get the correct table width
            table.DeleteColumns(table.Columns.Count - 1, 1);

            // Add the table to the model space
            btr.AppendEntity(table);
            tr.AddNewlyCreatedDBObject(table, true);
            return table;
        }

        /// <summary>
        /// Writes "&lt;label&gt;  -  Page &lt;n&gt;" into row 0 and merges it across all six
        /// columns. It then inserts one row at index 1 and moves rowCounter to 2, so the first
        /// heading on the sheet uses row 1.
        /// </summary>
        private void DrawBuildVersionHeader(Table table, Cabinet cabinet)
        {
            table.Cells[0, 0].TextString = string.Format("{0}  -  Page {1}", cabinet.BuildAndVersionLabel, nodeSheetCounter);
            table.MergeCells(CellRange.Create(table, 0, 0, 0, 5));
            table.Cells[0, 0].Alignment = CellAlignment.MiddleCenter;
            table.InsertRows(rowCounter++, 3, 1);
        }

        /// <summary>
        /// A heading that is not first inserts one row at rowCounter and then writes to rowCounter
        /// - 1. For example, with rowCounter 9, row 9 is inserted and filled and rowCounter becomes
        /// 10.
        /// </summary>
        private void DrawConnectionHeader(Table table, Cabinet cabinet, Cic cic, Arm arm, bool firstRow)
        {
            if (!firstRow)
            {
                table.InsertRows(rowCounter++, 3, 1);
            }

            // The text reads, for example, "Cabinet 2 - CIC1 - A", and the cell is merged across
            // columns 0 to 5.
            table.Cells[rowCounter - 1, 0].TextString = string.Format("Cabinet {0} - CIC{1} - {2}", cabinet.ID, cic.ID, arm.ID);

            table.MergeCells(CellRange.Create(table, rowCounter - 1, 0, rowCounter - 1, 5));
            table.Cells[rowCounter - 1, 0].Alignment = CellAlignment.MiddleLeft;
        }

        /// <summary>
        /// Fills an 8-row block whose rows are rowCounter - 8 to rowCounter - 1 after the insert.
        /// Every later offset is relative to the advanced rowCounter.
        /// </summary>
        private void DrawNodeData(Table table, Pole pole, Node node, bool firstRow)
        {
            // if the row is the first row on a fresh sheet, there are no rows that are
            // merged from the connection header.
            if (firstRow)
            {
                // The reused row may have been merged by an earlier call, so it is split back into
                // single cells before it becomes the block's top row.
                table.UnmergeCells(table.Rows[rowCounter - 1]);
            }

            // With firstRow at rowCounter 1, 7 rows are inserted at index 1 and rowCounter becomes
            // 8, so the block is rows 0 to 7. Otherwise, at rowCounter 10, 8 rows are inserted and
            // rowCounter becomes 18, giving rows 10 to 17.
            table.InsertRows(rowCounter, 3, (firstRow) ? 7 : 8);

            rowCounter += (firstRow) ? 7 : 8; // Used to get most cells in the middle of range of rows to merge.

            // The pole ID goes in the block's top row. The type-specific writer then adds the node
            // type, phase label and data pairs to that row and the rows below.
            table.Cells[rowCounter - 8, LocationColumn].TextString = string.Format("Pole {0}", pole.ID);

            // Write the Node data.
            if (node is RagNode)
            {
                WriteRagNodeData(table, node as RagNode);
            }
            else if (node is WaitPduNode)
            {
                WriteWaitPduNodeData(table, node as WaitPduNode);
            }
            else if (node is NearsideNode)
            {
                WriteNearsideNodeData(table, node as NearsideNode);
            }
            else
            {
                // An unsupported node type is only logged; the order, ID, name, phase and serial
                // cells are still written below.
                logger.Error("Unknown node type used: {0}", node.GetType().ToString());
            }

            // Write the node name, order and ID.
            table.Cells[rowCounter - 7, 1].TextString = "Order: " + node.OrderID;
            table.Cells[rowCounter - 6, 1].TextString = "ID: " + node.NodeIdentifier;
            table.Cells[rowCounter - 5, 0].TextString = node.NodeName;
            table.MergeCells(CellRange.Create(table, rowCounter - 5, 0, rowCounter - 1, 1));

            // Write the node phase.
            table.Cells[rowCounter - 7, PhaseColumn].TextString = node.Phase;
            table.Cells[rowCounter - 7, PhaseColumn].TextHeight = 9; // Currently fixed size based on table style sizes for 3.
            table.Cells[rowCounter - 7, PhaseColumn].Alignment = CellAlignment.MiddleCenter;
            // The phase value sits under the phase label and is merged down the remaining seven
            // rows of the block.
            table.MergeCells(CellRange.Create(table, rowCounter - 7, PhaseColumn, rowCounter - 1, PhaseColumn));

            // Write the node serial number.
            table.Cells[rowCounter - 8, SerialColumn].TextString = "Serial:";
            // This sets the alignment for the whole serial column again on every node, not only
            // for this block.
            table.Columns[SerialColumn].Alignment = CellAlignment.TopLeft;
            // Only the "Serial:" label is written. The seven rows below it are merged into one
            // empty cell.
            table.MergeCells(CellRange.Create(table, rowCounter - 7, SerialColumn, rowCounter - 1, SerialColumn));
        }

        /// <summary>
        /// Uses all eight rows of the block: the G2 phase in the top row, then two regulatory signs
        /// and four detector inputs. A solar cell row is added only when one is fitted.
        /// </summary>
        private void WriteRagNodeData(Table table, RagNode ragNode)
        {
            table.Cells[rowCounter - 8, NodeTypeColumn].TextString = "RAG Node";
            table.Cells[rowCounter - 8, PhaseColumn].TextString = "RAG Phase:";
            table.Cells[rowCounter - 8, DataNameColumn].TextString = "G2 Phase";
            table.Cells[rowCounter - 8, DataValueColumn].TextString = ragNode.Phase4thOutput;

            table.Cells[rowCounter - 7, DataNameColumn].TextString = "Reg Sign 1";
            // A missing sign at index 0 or 1 leaves the value cell empty instead of reading a
            // name.
            table.Cells[rowCounter - 7, DataValueColumn].TextString = ragNode.BoxSigns[0] == null ? string.Empty : ragNode.BoxSigns[0].Name;

            table.Cells[rowCounter - 6, DataNameColumn].TextString = "Reg Sign 2";
            table.Cells[rowCounter - 6, DataValueColumn].TextString = ragNode.BoxSigns[1] == null ? string.Empty : ragNode.BoxSigns[1].Name;

            table.Cells[rowCounter - 5, DataNameColumn].TextString = "Input 1";
            table.Cells[rowCounter - 5, DataValueColumn].TextString = ragNode.DetectorInputName1;

            table.Cells[rowCounter - 4, DataNameColumn].TextString = "Input 2";
            table.Cells[rowCounter - 4, DataValueColumn].TextString = ragNode.DetectorInputName2;

            table.Cells[rowCounter - 3, DataNameColumn].TextString = "Input 3";
            table.Cells[rowCounter - 3, DataValueColumn].TextString = ragNode.DetectorInputName3;

            table.Cells[rowCounter - 2, DataNameColumn].TextString = "Input 4";
            table.Cells[rowCounter - 2, DataValueColumn].TextString = ragNode.DetectorInputName4;

            // When the solar cell is not fitted, the block's last row is left blank.
            if (ragNode.SolarCell == SolarCellState.Fitted)
            {
                table.Cells[rowCounter - 1, DataNameColumn].TextString = "Solar Cell";
                table.Cells[rowCounter - 1, DataValueColumn].TextString = ragNode.SolarCell.ToString();
            }
        }

        /// <summary>
        /// Uses only the first three rows of the block: the push-button detector name, then the
        /// audible option and tactile flag written with ToString().
        /// </summary>
        private void WriteWaitPduNodeData(Table table, WaitPduNode waitPduNode)
        {
            table.Cells[rowCounter - 8, NodeTypeColumn].TextString = "Wait/PDU Node";
            table.Cells[rowCounter - 8, PhaseColumn].TextString = "Wait/Demand Phase:";
            table.Cells[rowCounter - 8, DataNameColumn].TextString = "Push Button";
            table.Cells[rowCounter - 8, DataValueColumn].TextString = waitPduNode.PduDetectorName;
            table.Cells[rowCounter - 7, DataNameColumn].TextString = "Audible";
            table.Cells[rowCounter - 7, DataValueColumn].TextString = waitPduNode.AudibleOption.ToString();
            table.Cells[rowCounter - 6, DataNameColumn].TextString = "Tactile";
            table.Cells[rowCounter - 6, DataValueColumn].TextString = waitPduNode.TactileRequired.ToString();
        }

        /// <summary>
        /// Writes the type and phase labels in the top row, leaves the next row empty and puts the
        /// equipment sub-type in the third row.
        /// </summary>
        private void WriteNearsideNodeData(Table table, NearsideNode nearsideNode)
        {
            table.Cells[rowCounter - 8, NodeTypeColumn].TextString = "Nearside Node:";
            table.Cells[rowCounter - 8, PhaseColumn].TextString = "Rm/Gm Phase";

            table.Cells[rowCounter - 6, DataNameColumn].TextString = "Type";
            table.Cells[rowCounter - 6, DataValueColumn].TextString = nearsideNode.NearsideEquipment.SubType;
        }
    }
}
