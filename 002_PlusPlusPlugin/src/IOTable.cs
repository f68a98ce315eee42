using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using NLog;
using System.Collections.Generic;
using System.Linq;

namespace PlusPlusPlugin.BuildTeamOutput
{
    /// <summary>
    /// Draws the inputs and outputs of every node of a cabinet as one table, a row per node in
    /// cabinet, CIC, arm and pole order.
    /// </summary>
    public class IOTable
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();
        private readonly Cabinet cabinet;
        private readonly int buildVersion;

        /// <summary>
        /// Each node fills these columns in order; a node without a value leaves the cell blank.
        /// </summary>
        private readonly string[] columnHeadings = {
            "Cabinet",
            "CIC",
            "Connection",
            "Pole",
            "Node ID",
            "Name",
            "Phase",
            "Input 1",
            "Input 2",
            "Input 3",
            "Input 4",
            "4th Output Phase",
            "Switched Sign",
            "Switched Sign (Amber)",
            "Box Sign 1",
            "Box Sign 2"
        };

        public IOTable(Cabinet cabinet, bool build = false)
        {
            this.cabinet = cabinet;
            // A version of zero leaves out the title row, even when build is true.
            buildVersion = build ? cabinet.Version : 0;
            logger.Debug("IOTable object created.");
        }

        /// <summary>
        /// The table is appended to btr and registered in the caller's transaction, which the
        /// caller commits.
        /// </summary>
        public void Draw(BlockTableRecord btr, Transaction tr, Database db, double xCoord, double yCoord)
        {
            List<List<string>> nodeRows = new List<List<string>>();
            foreach (Cabinet cab in cabinet.Cabinets)
                foreach (Cic cic in cab.Cics)
                    foreach (Arm arm in cic.Connections)
                        foreach (Pole pole in arm.AllPoles)
                            foreach (Node node in pole.Nodes)
                                nodeRows.Add(CreateRow(cab, cic, arm, pole, node));

            Table table = new Table();
            table.TableStyle = db.Tablestyle;
            table.Position = new Point3d(xCoord, yCoord, 0);
            TableStyle style = (TableStyle)tr.GetObject(db.Tablestyle, OpenMode.ForRead);
            double textHeight = style.TextHeight(RowType.DataRow);

            // Inserted before the new table's own row and column, which the Delete calls then
            // remove from the end.
            int header = buildVersion == 0 ? 0 : 1;
            int totalRows = header + 1 + nodeRows.Count;
            logger.Debug("Drawing an IO Table with {0} rows.", totalRows);
            table.InsertColumns(0, textHeight * 10, columnHeadings.Length);
            table.InsertRows(0, textHeight * 2, totalRows);
            table.DeleteColumns(columnHeadings.Length, 1);
            table.DeleteRows(totalRows, 1);

            if (buildVersion != 0)
                table.Cells[0, 0].TextString = cabinet.BuildAndVersionLabel;

            List<List<string>> rows = new List<List<string>> { columnHeadings.ToList() };
            rows.AddRange(nodeRows);
            for (int row = 0; row < rows.Count; row++)
                for (int column = 0; column < rows[row].Count; column++)
                    table.Cells[header + row, column].TextString = rows[row][column] ?? string.Empty;

            table.GenerateLayout();

            table.Cells.Alignment = CellAlignment.MiddleLeft;
            if (buildVersion != 0)
            {
                // The title row spans all columns.
                table.MergeCells(CellRange.Create(table, 0, 0, 0, columnHeadings.Length - 1));
                table.Cells[0, 0].Alignment = CellAlignment.MiddleCenter;
            }

            btr.AppendEntity(table);
            tr.AddNewlyCreatedDBObject(table, true);
        }

        /// <summary>
        /// Inputs are a RAG node's detectors, a smartloop's loops or a wait/PDU's push button.
        /// Outputs are the 4th output phase, the switched signs and the box signs.
        /// </summary>
        private List<string> CreateRow(Cabinet cab, Cic cic, Arm arm, Pole pole, Node node)
        {
            List<string> row = new List<string> { cab.Name, cic.Name, arm.ID, pole.ID, node.NodeIdentifier, node.NodeName, node.Phase };
            if (node is RagNode ragNode)
            {
                row.AddRange(new[] { ragNode.DetectorInputName1, ragNode.DetectorInputName2, ragNode.DetectorInputName3, ragNode.DetectorInputName4,
                    ragNode.Phase4thOutput, ragNode.SwitchedSignForRed, ragNode.SwitchedSignAmber });
                row.AddRange(ragNode.BoxSigns.Select(boxSign => boxSign?.Name));
            }
            else if (node is SmartloopNode smartloopNode)
                row.AddRange(new[] { smartloopNode.LoopInputName1, smartloopNode.LoopInputName2, smartloopNode.LoopInputName3, smartloopNode.LoopInputName4 });
            else if (node is WaitPduNode waitPduNode)
                row.AddRange(new[] { waitPduNode.PduDetectorName, null, null, null, null, waitPduNode.PduWaitSwitchedSign });
            else if (node is NearsideNode nearsideNode)
                row.AddRange(new[] { null, null, null, null, null, nearsideNode.SwitchedSignNameForRed });
            return row;
        }
    }
}
