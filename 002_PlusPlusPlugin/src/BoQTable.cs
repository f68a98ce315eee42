/*
 * Builds a bill of quantities for a cabinet as an AutoCAD Table. The table has an optional
 * build/version title row, a heading row, one row per distinct part number with its count, and a
 * final cable row. Draw places that table in a block table record within the caller's transaction.
 * ExportToCsv builds the same table only to read its cells, writes them as CSV and then disposes
 * of the table. A folder chosen in the picker is kept in outputDirectory, so later exports from
 * the same instance reuse it without asking again.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Microsoft.WindowsAPICodePack.Dialogs;
using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using static PlusPlusPlugin.CableType;
using static PlusPlusPlugin.ProductReader;

namespace PlusPlusPlugin
{
    public class BoQTable
    {
        /// <summary>
        /// A cell containing any of these characters is wrapped in quotes when written to CSV.
        /// </summary>
        private static readonly char[] CharsThatRequireEscaping = new char[] { ',', '\"', '\n' };
        private const string Quote = "\"";
        private const string EscapedQuote = "\"\"";

        private readonly Cabinet cabinet;
        /// <summary>
        /// Zero means no version title row and no version label in the file name; non-zero values
        /// come from cabinet.Version.
        /// </summary>
        private readonly int buildVersion;

        private readonly string[] tableHeadings = new string[] { "Part No.", "Description", "Quantity" };
        private static Logger logger = LogManager.GetCurrentClassLogger();
        private string outputDirectory;

        public BoQTable(Cabinet cabinet, string outputDirectory = null, bool build = false)
        {
            this.cabinet = cabinet;
            this.outputDirectory = outputDirectory;

            // If the cabinet's Version is 0, a build request behaves exactly like a non-build one.
            this.buildVersion = build ? cabinet.Version : 0;

            logger.Debug("BoQTable object created.");
        }


        /// <summary>
        /// The table is appended to btr and registered with the transaction, so it is saved only if
        /// the caller commits tr.
        /// </summary>
        public void Draw(Database db, Transaction tr, BlockTableRecord btr, double xCoord, double yCoord)
        {
            Table table = CreateTable(db, tr);
            table.Position = new Point3d(xCoord, yCoord, 0.0);

            // Add the table to the block table record and the transaction
            btr.AppendEntity(table);
            tr.AddNewlyCreatedDBObject(table, true);
        }


        /// <summary>
        /// The CSV starts with the drawing name on its own line, followed by one comma-separated
        /// line per table row, each cell escaped by EscapeCharacters.
        /// </summary>
        public void ExportToCsv(Database db, Transaction tr, string drawingName)
        {
            using (Table table = CreateTable(db, tr))
            {
                StringBuilder stringBuilder = new StringBuilder();

                stringBuilder.AppendLine(drawingName);
                for (int row = 0; row < table.Rows.Count; row++)
                {
                    for (int column = 0; column < table.Columns.Count; column++)
                    {
                        if (column > 0)
                        {
                            stringBuilder.Append(",");
                        }

                        string text = table.Cells[row, column].GetTextString(FormatOption.ForEditing);
                        stringBuilder.Append(EscapeCharacters(text));
                    }

                    stringBuilder.AppendLine();
                }

                // Prompt the user to select a folder to save to if one hasn't already been provided.
                if (outputDirectory == null)
                {
                    using CommonOpenFileDialog folderPicker = new CommonOpenFileDialog
                    {
                        IsFolderPicker = true,
                        // Set the initial directory to the user's desktop, as a default. 
                        InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop)
                    };

                    // Cancelling the picker returns without writing anything.
                    if (folderPicker.ShowDialog() == CommonFileDialogResult.Ok)
                    {
                        outputDirectory = folderPicker.FileName;

                        if (stringBuilder.ToString().Length == 0)
                        {
                            logger.Debug("BoQ Table nothing to export.");
                            StatusBarHelper.WriteStatusBubble("BoQ Export", "There is no BoQ information to export.", Autodesk.AutoCAD.Windows.IconType.Warning);
                            return;
                        }
                    }
                    else
                    {
                        return;
                    }
                }

                var fileName = drawingName;
                if(buildVersion != 0)
                {
                    // For example, drawing "D1" with label "L" gives the file "D1_L.csv".
                    fileName += string.Format("_{0}", cabinet.BuildAndVersionFileLabel);
                }
                // The path is joined with a backslash, and append is false, so an existing file of
                // the same name is overwritten.
                using (StreamWriter outfile = new StreamWriter(string.Format(@"{0}\{1}.csv", outputDirectory, fileName), false, Encoding.UTF8))
                {
                    outfile.WriteLine(stringBuilder.ToString());
                }

                logger.Debug("BoQ Export CSV file generated at {0}.", outputDirectory);

                
            }
        }

        /// <summary>
        /// Quotes are doubled first, and then the whole text is quoted if needed. For example, a"b
        /// becomes "a""b" and 1,2 becomes "1,2". Text with none of the listed characters is
        /// returned unchanged.
        /// </summary>
        private string EscapeCharacters(string text)
        {
            // Escape quotes in the text
            if (text.Contains(Quote))
            {
                text = text.Replace(Quote, EscapedQuote);
            }

            // Enclose in quotes if there are any characters that require escaping e.g. ','.
            if (text.IndexOfAny(CharsThatRequireEscaping) > -1)
            {
                text = Quote + text + Quote;
            }

            return text;
        }

        private Table CreateTable(Database db, Transaction tr)
        {
            Table table = new Table
            {
                // 2D Table 
                TableStyle = db.Tablestyle // set style to default table style
            };

            // Specify actual text height
            TableStyle defaultStyleInfo = (TableStyle)tr.GetObject(db.Tablestyle, OpenMode.ForRead);
            // Column widths and row heights below are multiples of the default style's data-row
            // text height, so the table scales with that style.
            double textHeight = defaultStyleInfo.TextHeight(RowType.DataRow);

            // Setup the column widths to match the BoQ object width of 120.0 i.e: 18.0 + 50.0 + 8.0 + 8 padding * 3 cells.

            // Make Part No. column 18.0 wide (padding == 4.0).
            table.InsertColumns(0, textHeight * 18.0, 1);
            // Make Description column 50.0 wide (padding == 4.0).
            table.InsertColumns(1, textHeight * 50.0, 1);
            // Make Quantity column 8.0 wide (padding == 4.0).
            table.InsertColumns(2, textHeight * 8.0, 1);

            // delete additional columns that might have been created if an old table style is used!
            table.DeleteColumns(tableHeadings.Length, 1);

            //Setup the row heights
            table.InsertRows(0, textHeight * 2.0, 1);
            table.DeleteRows(1, 1);
            int row = 0;
            // In build mode row 0 holds the version label, and a fresh row is inserted so that the
            // headings go on row 1.
            if (buildVersion != 0)
            {
                table.Cells[row, 0].TextString = cabinet.BuildAndVersionLabel;
                // This arrangement of the InsertRows() avoids extra empty rows appearing at the beginning
                row++;
                table.InsertRows(row, textHeight * 2.0, 1);
            }

            // Enter the column headings
            int column = 0;
            foreach (string heading in tableHeadings)
            {
                table.Cells[row, column++].TextString = heading;
            }

            // Add further row for each part number
            int startIndex = ++row;
            // Parts are collected from the cabinet itself and from the mounts on its poles,
            // including the expansion cabinet's poles when there is one. Solar cells contribute
            // the parts ProductReader lists for their entity type rather than their own
            // PartNumbers.
            List<PartEntry> parts = new List<PartEntry>();
            parts.AddRange(cabinet.PartNumbers);
            List<Pole> polesToCount = new List<Pole>();
            polesToCount.AddRange(cabinet.Poles);
            if (cabinet.HasExpansion)
            {
                polesToCount.AddRange(cabinet.ExpansionCabinet.Poles);
            }
            foreach (Pole p in polesToCount)
            {
                var signalHeadsOnPole = from detector in p.PoleMounts where detector is SignalHead select (SignalHead)detector;
                foreach (SignalHead signalHead in signalHeadsOnPole)
                {
                    parts.AddRange(signalHead.PartNumbers);
                }
                var solarCellsOnPanel = from detector in p.PoleMounts where detector is SolarCell select (SolarCell)detector;
                foreach (SolarCell item in solarCellsOnPanel)
                {
                    parts.AddRange(ProductReader.Instance.GetEquipmentParts(item.EntityType));
                }

                var agdOnPanel = from detector in p.PoleMounts where detector is Agd select (Agd)detector;
                foreach (Agd agd in agdOnPanel)
                {
                    parts.AddRange(agd.PartNumbers);
                }

                var nearsideOnPanel = from detector in p.PoleMounts where detector is Nearside select (Nearside)detector;
                foreach (Nearside nearside in nearsideOnPanel)
                {
                    parts.AddRange(nearside.PartNumbers);
                }

                var pdusOnPanel = from detector in p.PoleMounts where detector is Pdu select (Pdu)detector;
                foreach (Pdu pdu in pdusOnPanel)
                {
                    parts.AddRange(pdu.PartNumbers);
                }

                var waitsOnPanel = from detector in p.PoleMounts where detector is Wait select (Wait)detector;
                foreach (Wait wait in waitsOnPanel)
                {
                    parts.AddRange(wait.PartNumbers);
                }

                var smartloopOnPanel = from detector in p.PoleMounts where detector is Smartloop select (Smartloop)detector;
                foreach (Smartloop smartloop in smartloopOnPanel)
                {
                    parts.AddRange(smartloop.PartNumbers);
                }
            }

            // Entries are grouped by exact PartNumber string. GroupBy keeps the order in which
            // each part number first appears, so rows follow collection order.
            var groupedPartNums = from item in parts group item by item.PartNumber;

            foreach (var g in groupedPartNums)
            {
                // add row as required
                table.InsertRows(row, textHeight * 2.0, 1);
                // The description comes from the first entry in the group. The quantity is the
                // group size, so three entries with the same part number give one row with
                // quantity 3.
                table.Cells[row, 0].TextString = g.ElementAt(0).PartNumber;
                table.Cells[row, 1].TextString = g.ElementAt(0).PartDescription;
                table.Cells[row, 2].TextString = g.Count().ToString();
                ++row;
            }

            // add cable type here
            var cablePart = ProductReader.Instance.GetCablePart(cabinet.CableType);
            // The cable row is always added, even when no parts were found.
            table.InsertRows(row, textHeight * 2.0, 1);
            table.Cells[row, 0].TextString = cablePart.PartNumber;
            table.Cells[row, 1].TextString = cablePart.PartDescription;
            // Length is the total cable length minus a fixed per-pole allowance for each pole,
            // rounded up and suffixed "m". For example, 123.4 total with 5 poles at 2.0 gives
            // ceil(113.4) = "114m". The result is not clamped at zero.
            table.Cells[row, 2].TextString = $"{Math.Ceiling(cabinet.TotalCableLength - cabinet.PoleCount * ProductReader.PoleTopPCBCableLength)}m";

            // The layout is generated before styling so that the merge and alignment apply to the
            // final cell grid.
            table.GenerateLayout();
            StyleTable(table);

            return table;
        }

        /// <summary>
        /// Left-aligns the part number and description, and right-aligns the quantity. In build
        /// mode it merges row 0 across all heading columns and centres the version label.
        /// </summary>
        private void StyleTable(Table table)
        {
            logger.Debug("Styling table...");

            // Column Text Styling
            table.Columns[0].Alignment = CellAlignment.MiddleLeft;
            table.Columns[1].Alignment = CellAlignment.MiddleLeft;
            table.Columns[2].Alignment = CellAlignment.MiddleRight;

            if(buildVersion != 0)
            {
                table.MergeCells(CellRange.Create(table, 0, 0, 0, tableHeadings.Length -1));
                // Header Styling
                table.Cells[0, 0].Alignment = CellAlignment.MiddleCenter;
            }
            
        }

    }
}
