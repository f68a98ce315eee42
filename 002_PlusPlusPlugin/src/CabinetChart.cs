/*
 * Builds an AutoCAD table that charts the power loading of a cabinet's network, with one row per
 * pole-facing cable and an extra return row for each ring, grouped by cabinet, CIC, arm, power
 * bank and power kit. Draw writes the rows by walking each arm's cable chain through
 * CreateRowsForArm and CreateRow. While it does so it records inclusive row ranges in the list
 * fields. StyleTable then reads those ranges to merge the grouping cells and colour them by load
 * severity. Only after that does it remove the power bank columns for non-redundant networks, so
 * the column constants stay valid while merging.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Resources;
using System.Runtime.CompilerServices;

namespace PlusPlusPlugin
{
    /// <summary>
    /// Each instance holds one cabinet, the insertion point and the row ranges that Draw gathers
    /// for StyleTable; the range lists start empty and only grow.
    /// </summary>
    public class CabinetChart
    {
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        private Cabinet cabinet;

        /// <summary>
        /// Table insertion point, passed to Table.Position with z fixed at 0.
        /// </summary>
        private double xCoord;
        private double yCoord;
        /// <summary>
        /// Taken from the top-level cabinet; it decides the bank columns and headings for the whole
        /// table, while the power kit choice per arm uses each child cabinet's own setting.
        /// </summary>
        private bool powerRedundancy;
        /// <summary>
        /// Zero means no label row; otherwise it holds the cabinet's Version, so a Version of 0
        /// also leaves the label out.
        /// </summary>
        private int buildVersion;

        /// <summary>
        /// Order is fixed: the column constants below index into this array and CreateRow fills
        /// cells in the same order. Draw may rewrite two entries in place for non-redundant
        /// networks.
        /// </summary>
        private string[] columnHeadings = {
            "Cabinet",
            "CIC",
            "Connection",
            "Pole",
            "Smartloop Spur Length (m)",
            "Cable Length (m)",
            "Power Required At Pole (W)",
            "Current Draw at Pole (A)",
            "Total Cable Current (A)",
            "Cable Voltage Drop (V)",
            "Voltage at Pole (V)",
            "Power at CTB Output (W)",
            "Load at CTB Output (%)",
            "Power Bank Load (A)",
            "Power Bank Load (%)",
            "Power Kit Load (A)",
            "Power Kit Load (%)",
            "Power Kit Detail"
        };

        /// <summary>
        /// Indices into columnHeadings used by StyleTable for merging and colouring; they refer to
        /// positions before the two power bank columns are deleted.
        /// </summary>
        private const int CabinetColumn = 0;
        private const int CicColumn = 1;
        private const int VoltageColumn = 10;
        private const int TotalPowerColumn = 11;
        private const int ArmPercentageLoadColumn = 12;
        private const int PowerBankLoadColumn = 13;
        private const int PowerBankPercentageLoadColumn = 14;
        private const int PowerKitLoadColumn = 15;
        private const int PowerKitPercentageLoadColumn = 16;
        private const int PowerKitDetailColumn = 17;

        /// <summary>
        /// Inclusive (first row, last row) ranges of data rows to merge in the cabinet column;
        /// cicRows does the same for the CIC column.
        /// </summary>
        private List<Tuple<int, int>> cabinetRows = new List<Tuple<int, int>>();
        private List<Tuple<int, int>> cicRows = new List<Tuple<int, int>>();
        /// <summary>
        /// Row range of each arm with the arm's severity, used to merge the total power and arm
        /// load cells and colour the load cell.
        /// </summary>
        private List<Tuple<int, int, LoadSeverity>> armRowsAndLoadSeverity = new List<Tuple<int, int, LoadSeverity>>();
        /// <summary>
        /// Rows whose voltage cell is highlighted because the pole's worst-case voltage is below
        /// its minimum.
        /// </summary>
        private List<int> voltageCells = new List<int>();
        /// <summary>
        /// Ranges of rows sharing one power bank; a range is closed when the bank or the power kit
        /// changes between consecutive arms.
        /// </summary>
        private List<Tuple<int, int, LoadSeverity>> powerBankLoadRowsAndSeverity = new List<Tuple<int, int, LoadSeverity>>();
        /// <summary>
        /// Ranges of rows sharing one power kit; a range is closed when the next arm's kit ID
        /// differs.
        /// </summary>
        private List<Tuple<int, int, LoadSeverity>> powerKitLoadRowsAndSeverity = new List<Tuple<int, int, LoadSeverity>>();

        public CabinetChart(Cabinet cabinet, double x, double y, bool build = false)
        {
            this.cabinet = cabinet;
            powerRedundancy = this.cabinet.PowerRedundancy;
            xCoord = x;
            yCoord = y;
            buildVersion = build ? cabinet.Version : 0;
            logger.Debug("CabinetChart object created.");
        }

        public void Draw(BlockTableRecord btr, Transaction tr, Database db)
        {
            Table table = new Table();
            table.TableStyle = db.Tablestyle;
            table.Position = new Point3d(xCoord, yCoord, 0);
            TableStyle style = (TableStyle)tr.GetObject(db.Tablestyle, OpenMode.ForRead);
            double textHeight = style.TextHeight(RowType.DataRow);

            // Every column is nine text heights wide.
            table.InsertColumns(0, textHeight * 9, columnHeadings.Length);
            var header = buildVersion == 0 ? 0 : 1;
            // One optional label row, one heading row, a row per pole and one extra row per ring
            // connection for its return cable. For example, a labelled chart with 5 poles and 1
            // ring needs 1 + 1 + 5 + 1 = 8 rows.
            int totalRows = header + 1 + cabinet.AllPoleCount + cabinet.AllConnections.Where(a => a.ConnectionType == ArmType.Ring).Count();
            logger.Debug("Drawing a Power Chart with {0} rows. Using Text Height of {1}.", totalRows, textHeight);
            table.InsertRows(0, textHeight * 2, totalRows);
            // Deletes the column at index columnHeadings.Length and the row at index totalRows,
            // the ones beyond the inserted counts.
            table.DeleteColumns(columnHeadings.Length, 1);
            table.DeleteRows(totalRows, 1);

            // Without redundancy the kit load is a single bank's load (see PowerKit), so those two
            // headings are renamed; the rename changes this instance's array.
            if (!powerRedundancy)
            {
                logger.Debug("Not using power redundancy, updating power bank/kit columns.");
                columnHeadings[PowerKitLoadColumn] = "Power Bank/Kit Load (A)";
                columnHeadings[PowerKitPercentageLoadColumn] = "Power Bank/Kit Load (%)";
            }

            int columnIdx = 0;
            int rowIdx = 0;

            // The label sits alone in row 0; StyleTable merges it across all columns.
            if (buildVersion != 0)
            {
                table.Cells[rowIdx, columnIdx].TextString = cabinet.BuildAndVersionLabel;
                rowIdx++;
            }

            foreach (var heading in columnHeadings)
                table.Cells[rowIdx, columnIdx++].TextString = heading;

            // The pre-increment steps past the heading row, so all range starts begin at the first
            // data row.
            int cabinetStart = ++rowIdx;
            int cicStart = cabinetStart;
            int armStartRow = cabinetStart;
            int powerBankLoadStart = cabinetStart;
            int powerKitLoadStart = cabinetStart;

            // State from the previous arm, carried across CIC and cabinet boundaries, so bank and
            // kit ranges can span several CICs or cabinets. A value of -1 or null means no arm has
            // been charted yet.
            int lastBank = -1;
            int currentBank = -1;
            Cic currentCic = null;
            PowerKit currentPowerKit = null;
            PowerKit nextPowerKit = null;

            foreach (var cab in cabinet.Cabinets)
            {
                logger.Debug("Charting {0} cabinet.", cab.Name);

                cabinetStart = rowIdx;

                foreach (var cic in cab.Cics)
                {
                    logger.Debug("Charting CIC {0}.", cic.ID);

                    cicStart = rowIdx;
            
                    foreach (var arm in cic.Connections)
                    {
                        logger.Debug("Charting Arm {0}.", arm.ID);

                        armStartRow = rowIdx;
                        // A redundant cabinet takes its kit per CIC; a non-redundant one looks it
                        // up per arm.
                        if (cab.PowerRedundancy)
                            nextPowerKit = cab.GetPowerKitForCIC(cic);
                        else
                            nextPowerKit = cab.GetPowerKitForArm(arm);

                        currentBank = cic.GetBankForArm(arm);
                        logger.Debug("Associated power bank ID: {0}.", currentBank);

                        // Ranges are only closed once a previous arm exists; the first arm just
                        // extends the ranges opened at the first data row.
                        if (currentPowerKit != null)
                        {
                            if (currentPowerKit.PowerKitId != nextPowerKit.PowerKitId)
                            {
                                logger.Debug("Start of next power kit.");
                                // Closes the previous kit's range at the row before this arm and
                                // tags it with the previous kit's severity.
                                powerKitLoadRowsAndSeverity.Add(new Tuple<int, int, LoadSeverity>(powerKitLoadStart, rowIdx - 1, currentPowerKit.LoadSeverity));
                                powerKitLoadStart = rowIdx;
                            }

                            if (lastBank != -1)
                            {
                                // A kit change also ends the bank range, even when the bank number
                                // is the same; the severity comes from the previous arm's CIC and
                                // bank.
                                if (lastBank != currentBank || currentPowerKit.PowerKitId != nextPowerKit.PowerKitId)
                                {
                                    logger.Debug("Start of next power bank.");
                                    powerBankLoadRowsAndSeverity.Add(new Tuple<int, int, LoadSeverity>(powerBankLoadStart, rowIdx - 1, currentCic.GetLoadSeverityOnPowerBank(lastBank)));
                                    powerBankLoadStart = rowIdx;
                                }
                            }
                        }

                        // Writes every row of this arm, spurs included, and leaves rowIdx on the
                        // next free row.
                        CreateRowsForArm(ref table, ref rowIdx, cab, cic, arm, currentBank, nextPowerKit);

                        // Arms with no main cable poles get no merged range.
                        if (arm.MainCablePoleCount > 0)
                            armRowsAndLoadSeverity.Add(new Tuple<int, int, LoadSeverity>(armStartRow, rowIdx - 1, arm.LoadSeverity));

                        lastBank = currentBank;
                        currentCic = cic;
                        currentPowerKit = nextPowerKit;
                    }

                    // Only CICs with connections and poles get a merged range.
                    if (cic.Connections.Count > 0 && cic.Poles > 0)
                    {
                        cicRows.Add(new Tuple<int, int>(cicStart, rowIdx - 1));
                        logger.Debug("Charting CIC {0} complete.", cic.ID);
                    }
                    else
                        logger.Debug("No connections or poles to chart for CIC {0}.", cic.ID);
                }

                // A cabinet's range covers all rows written for its CICs and is recorded whenever
                // it has any CIC.
                if (cab.Cics.Count > 0)
                {
                    cabinetRows.Add(new Tuple<int, int>(cabinetStart, rowIdx - 1));
                    logger.Debug("Charting {0} Cabinet complete.", cab.Name);
                }
                else
                    logger.Debug("No CICs associated with {0} cabinet.", cab.Name);
            }

            // Closes the last kit and bank ranges, which span at least one row. With no
            // arms, rowIdx - 1 is below the start, so the null kit and CIC are never read.
            if ((rowIdx - 1 >= powerKitLoadStart))
                powerKitLoadRowsAndSeverity.Add(new Tuple<int, int, LoadSeverity>(powerKitLoadStart, rowIdx - 1, currentPowerKit.LoadSeverity));

            if ((rowIdx - 1 >= powerBankLoadStart))
                powerBankLoadRowsAndSeverity.Add(new Tuple<int, int, LoadSeverity>(powerBankLoadStart, rowIdx - 1, currentCic.GetLoadSeverityOnPowerBank(lastBank)));

            // Layout is generated after all text is set and before merging. The table is then
            // appended to btr and afterwards registered with tr.
            table.GenerateLayout();

            StyleTable(table);

            btr.AppendEntity(table);
            tr.AddNewlyCreatedDBObject(table, true);
        }

        /// <summary>
        /// Walks one cable chain from cableStart. The far end of each cable, seen from the last
        /// connection point, yields one row. At a pole, rows for its spurs are written recursively
        /// right after the pole's row, and then the walk continues on the pole's other cable. It
        /// stops at an end that isn't a pole, such as the arm a ring returns to, or when a cable
        /// has no other end.
        /// </summary>
        private void CreateRowsForArm(ref Table table, ref int rowIdx, Cabinet cabinet, Cic cic, CableStart cableStart, int powerBankId, PowerKit powerKit)
        {
            ConnectionPoint lastConnection = cableStart;
            var cable = cableStart.StartCable;
            logger.Debug("Drawing rows for {0}:{1}", cableStart.GetType(), cableStart.ID);
            while (cable != null)
            {
                var next = cable.OtherEnd(lastConnection);
                if (next != null)
                {
                    CreateRow(ref table, rowIdx, cabinet, cic, cableStart, lastConnection, cable, next, powerBankId, powerKit);
                    
                    rowIdx++;
                    if (next is Pole)
                    {
                        var spurs = (next as Pole).Spurs;

                        foreach (var spur in spurs)
                            CreateRowsForArm(ref table, ref rowIdx, cabinet, cic, spur, powerBankId, powerKit);

                        // When the pole has no onward cable this is null and the loop ends.
                        cable = next.OtherCable(cable);
                        lastConnection = next;
                    }
                    else
                    {
                        logger.Debug("Reached the end of the arm.");
                        cable = null;
                    }
                    
                }
                else
                {
                    logger.Debug("No poles found.");
                    cable = null;
                }
            }
        }

        /// <summary>
        /// Fills one row in heading order. connectionPoint is the near end of cable and otherEnd
        /// the far end. The row describes the pole at the far end, except on a ring's return cable,
        /// where the far end is the arm and the row describes the last pole before it.
        /// </summary>
        private void CreateRow(ref Table table, int rowIdx, Cabinet cabinet, Cic cic, CableStart cableStart, ConnectionPoint connectionPoint, Cable cable, ConnectionPoint otherEnd, int powerBankId, PowerKit powerKit)
        {
            int columnIdx = 0;

            Pole pole = otherEnd as Pole;
            if (otherEnd is Arm)
                pole = connectionPoint as Pole;

            table.Cells[rowIdx, columnIdx++].TextString = cabinet.Name;
            table.Cells[rowIdx, columnIdx++].TextString = cic.Name;

            string connectionType;
            // The label is the arm's leaving CTB ID for the first cable and its return ID for a
            // ring's closing cable. Otherwise it is the feeding pole or spur ID; for example, a
            // spur S1 gives "S1 (Spur)".
            if (connectionPoint is Arm)
            {
                var arm = connectionPoint as Arm;
                connectionType = "CTB " + arm.LeavingID;
                logger.Debug("Drawing row for connection between Arm {0} and pole {1}.", connectionType, pole.ID);
            }
            else if (otherEnd is Arm)
            {
                var arm = otherEnd as Arm;
                connectionType = "CTB " + arm.ReturnID;
                logger.Debug("Drawing row for connection between Arm {0} and pole {1}.", connectionType, pole.ID);
            }
            else
            {
                connectionType = connectionPoint.ID;
                if (connectionPoint is Spur)
                    connectionType += " (Spur)";
                logger.Debug("Drawing row for connection between {0} and pole {1}.", connectionPoint is Spur ? connectionType : "pole " + connectionType, pole.ID);
            }

            table.Cells[rowIdx, columnIdx++].TextString = connectionType;
            table.Cells[rowIdx, columnIdx++].TextString = pole.ID;
            table.Cells[rowIdx, columnIdx++].TextString = string.Format("{0:0.0}", pole.SmartloopSpurCableLength);
            // The shown length excludes the fixed pole-top PCB cable length, rounded to one
            // decimal, so 12.36 prints as 12.4.
            table.Cells[rowIdx, columnIdx++].TextString = string.Format("{0:0.0}", cable.Length - ProductReader.PoleTopPCBCableLength);
            table.Cells[rowIdx, columnIdx++].TextString = string.Format("{0:0.0}", pole.Power);
            table.Cells[rowIdx, columnIdx++].TextString = string.Format("{0:0.00}", pole.CurrentRequired);

            // Return cable of a ring: the current, drop, voltage and CTB power cells read N/A.
            if (otherEnd is Arm)
            {
                table.Cells[rowIdx, columnIdx++].TextString = "N/A";
                table.Cells[rowIdx, columnIdx++].TextString = "N/A";
                table.Cells[rowIdx, columnIdx++].TextString = "N/A";
                table.Cells[rowIdx, columnIdx++].TextString = "N/A";
            
                //The arm load and the 2 power bank columns are skipped on the return end of a ring, so advance 3 columns in the table.
                columnIdx += 3;
            }
            else if (cableStart.CumulativeVoltage > ProductReader.VoltageAtCtb)
            {
                // The arm's start voltage exceeds the CTB voltage, so only the arm load is shown
                // and the bank cells read N/A.
                table.Cells[rowIdx, columnIdx++].TextString = "N/A";
                table.Cells[rowIdx, columnIdx++].TextString = "N/A";
                table.Cells[rowIdx, columnIdx++].TextString = "N/A";
                table.Cells[rowIdx, columnIdx++].TextString = "N/A";
                table.Cells[rowIdx, columnIdx++].TextString = string.Format("{0:0.00}", cableStart.Arm.PercentageLoadOnArm);
                table.Cells[rowIdx, columnIdx++].TextString = "N/A";
                table.Cells[rowIdx, columnIdx++].TextString = "N/A";
            }
            else
            {
                // Normal case: fills the current, voltage drop, pole voltage, CTB power and arm
                // load cells, then the bank cells.
                table.Cells[rowIdx, columnIdx++].TextString = string.Format("{0:0.00}", pole.CumulativeCurrent);
                table.Cells[rowIdx, columnIdx++].TextString = string.Format("{0:0.00}", cable.GetVoltageDrop(pole));
                table.Cells[rowIdx, columnIdx++].TextString = string.Format("{0:0.0}", pole.CumulativeVoltage);
                // Power at the CTB output is the system voltage times the cumulative current at
                // the cable's near end, not at the pole.
                table.Cells[rowIdx, columnIdx++].TextString = string.Format("{0:0.0}", ProductReader.SystemVoltage * connectionPoint.CumulativeCurrent);
                table.Cells[rowIdx, columnIdx++].TextString = string.Format("{0:0.0}", pole.Arm.PercentageLoadOnArm);

                // Non-redundant networks skip the two bank cells; StyleTable deletes those columns
                // afterwards.
                if (powerRedundancy)
                {
                    table.Cells[rowIdx, columnIdx++].TextString = string.Format("{0:0.00}", cic.GetTotalLoadOnPowerBank(powerBankId));
                    table.Cells[rowIdx, columnIdx++].TextString = string.Format("{0:0.0}", cic.GetPercentageLoadOnPowerBank(powerBankId));
                }
                else
                {
                    columnIdx += 2;
                }

                if (!(otherEnd is Arm) && pole.LoadingWorstCase.CumulativeVoltage < pole.MinVoltageRequired)
                    voltageCells.Add(rowIdx);
            }

            // The kit cells are written on every row; the kit ranges merge them so that one value
            // shows per kit.
            table.Cells[rowIdx, columnIdx++].TextString = powerKit.LoadOnPowerKitString;
            table.Cells[rowIdx, columnIdx++].TextString = powerKit.PercentageLoadOnPowerKitString;
            
            table.Cells[rowIdx, columnIdx++].TextString = powerKit.Detail;
        }

        /// <summary>
        /// Merges and colours cells using the ranges Draw collected. Colour goes on the first row
        /// of a range, which anchors the merged cell, and a null colour leaves the default
        /// background.
        /// </summary>
        private void StyleTable(Table table)
        {
            logger.Debug("Styling table...");

            table.Cells.Alignment = CellAlignment.MiddleCenter;

            // Spans the label across all heading columns before any column is deleted.
            if (buildVersion != 0)
                table.MergeCells(CellRange.Create(table, 0, 0, 0, columnHeadings.Length - 1));

            foreach (var row in cabinetRows)
                table.MergeCells(CellRange.Create(table, row.Item1, CabinetColumn, row.Item2, CabinetColumn));

            logger.Trace("Cabinet rows merged.");

            foreach (var row in cicRows)
                table.MergeCells(CellRange.Create(table, row.Item1, CicColumn, row.Item2, CicColumn));

            logger.Trace("CIC rows merged.");

            foreach (var row in armRowsAndLoadSeverity)
            {
                table.MergeCells(CellRange.Create(table, row.Item1, TotalPowerColumn, row.Item2, TotalPowerColumn));
                table.MergeCells(CellRange.Create(table, row.Item1, ArmPercentageLoadColumn, row.Item2, ArmPercentageLoadColumn));

                var colour = Colours.GetColourForLoadSeverity(row.Item3);
                if (colour != null)
                    table.Cells[row.Item1, ArmPercentageLoadColumn].BackgroundColor = colour;
            }

            logger.Trace("Watt and % Load rows merged.");

            // Low-voltage cells are coloured one by one, without merging.
            foreach (var cell in voltageCells)
                table.Cells[cell, VoltageColumn].BackgroundColor = Colours.GetColourForLoadSeverity(LoadSeverity.VoltageInvalid);

            logger.Trace("Voltage issues highlighted.");

            // Bank ranges are merged only with redundancy; otherwise those cells are empty and are
            // deleted below.
            if (powerRedundancy)
            {
                foreach (var row in powerBankLoadRowsAndSeverity)
                {
                    table.MergeCells(CellRange.Create(table, row.Item1, PowerBankLoadColumn, row.Item2, PowerBankLoadColumn));
                    table.MergeCells(CellRange.Create(table, row.Item1, PowerBankPercentageLoadColumn, row.Item2, PowerBankPercentageLoadColumn));

                    var colour = Colours.GetColourForLoadSeverity(row.Item3);
                    if (colour != null)
                        table.Cells[row.Item1, PowerBankPercentageLoadColumn].BackgroundColor = colour;
                }
                logger.Trace("Merged power bank rows for power redundant network.");
            }

            foreach (var row in powerKitLoadRowsAndSeverity)
            {
                table.MergeCells(CellRange.Create(table, row.Item1, PowerKitLoadColumn, row.Item2, PowerKitLoadColumn));
                table.MergeCells(CellRange.Create(table, row.Item1, PowerKitPercentageLoadColumn, row.Item2, PowerKitPercentageLoadColumn));
                table.MergeCells(CellRange.Create(table, row.Item1, PowerKitDetailColumn, row.Item2, PowerKitDetailColumn));

                var colour = Colours.GetColourForLoadSeverity(row.Item3);
                if (colour != null)
                    table.Cells[row.Item1, PowerKitPercentageLoadColumn].BackgroundColor = colour;
            }

            logger.Trace("Merged power kit rows.");

            // Deleted last so that the column constants used above still point at the right
            // columns; afterwards the kit columns shift left by two.
            if (!powerRedundancy)
            {
                table.DeleteColumns(PowerBankLoadColumn, 2);
                logger.Trace("Deleted Power Bank Load Columns for non-redundant network.");
            }
        }
    }
}
