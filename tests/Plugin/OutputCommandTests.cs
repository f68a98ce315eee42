using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Xml.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using AutoCADStandIn;
using JalroTix.Framework.Interactivity;
using JalroTix.Framework.Interactivity.Core;
using JalroTix.Framework.Interactivity.Tools;
using Xunit;

namespace Tests.Plugin
{
    /// <summary>The cabinet output commands run from the host's command table on the sample drawing, as a user types them.</summary>
    public class OutputCommandTests : HostTest, IDisposable
    {
        private static readonly string[] CabinetCommands = { "PPCables", "PPPower", "PPBillOfQuantity", "PPBillOfQuantityExport", "PPIOTable", "PPNodeSheets", "PPSiteLayout", "PPBuildAndVersion" };
        private static readonly string Green = "51,204,0";
        private readonly string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public OutputCommandTests() : base("SampleDrawing.json") { Directory.CreateDirectory(dir); }

        void IDisposable.Dispose()
        {
            Dispose();
            Directory.Delete(dir, true);
        }

        private static Database Db => Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument.Database;
        private static List<Entity> Drawn => DrawingContents.Entities(Db).Where(e => !(e is Viewport)).ToList();
        private static List<string> Lines(Entity entity) => DrawingContents.Describe(entity).ToList();
        private static IEnumerable<string> Column(Table table, int column) => Enumerable.Range(0, table.Rows.Count).Select(r => table.Cells[r, column].TextString);
        private static Table Single(Func<Table, bool> which = null) => Drawn.OfType<Table>().Single(which ?? (t => true));
        private string[] Files => Directory.GetFiles(dir).Select(Path.GetFileName).ToArray();



        private static string Sha256(string path) => string.Concat(SHA256.Create().ComputeHash(File.ReadAllBytes(path)).Select(b => b.ToString("x2")));

        [Fact]
        public void CabinetCommandsRefuseAPickThatIsNotACabinetAndNeedTheLicence()
        {
            foreach (var command in CabinetCommands)
                Assert.Contains("Select a Cabinet: 104", Run(command, "104"));
            Assert.Equal(CabinetCommands.Select(_ => "Cabinet Selection: The selection was not a PLUS+ cabinet."), Host.Bubbles.Select(b => b.Title + ": " + b.Text));

            Licensed(false);
            Assert.All(CabinetCommands, command => Assert.Throws<LicenceException>(() => Run(command, "100")));
        }

        [Fact]
        public void PPCablesDrawsTheSchematicAndACancelledPickDrawsNothing()
        {
            Run("PPCables", "100", "");
            Assert.Empty(Drawn);

            Run("PPCables", "100", "10,20");
            var lines = Drawn.SelectMany(Lines).ToList();
            Assert.Equal(new[] { "R2a", "R2b", "R1a", "CIC1", "Main" }, Drawn.OfType<DBText>().Select(t => t.TextString));
            Assert.Equal(new[] { (41.25, 6.25), (53.75, 6.25), (41.25, -3.125), (53.75, -3.125), (66.25, -3.125), (66.25, -12.5) },
                Drawn.OfType<Circle>().Select(c => (c.Center.X, c.Center.Y)).OrderBy(p => -p.Y).ThenBy(p => p.X));
            Assert.All(Drawn.OfType<Circle>(), c => Assert.Equal(3.125, c.Radius));
            // Poles and cables take the arm's severity colour; the outline and labels stay by layer.
            Assert.Equal(15, Drawn.Count(e => e.Color.ToString() == Green));
            Assert.All(Drawn.Where(e => e.Color.ToString() != Green), e => Assert.True(e.Color.IsByLayer));
            Assert.Contains("Line layer 0 (10,20)-(16.25,20)", lines);
            Assert.Contains("Line layer 0 (10,-10.625)-(10,20)", lines);
            Assert.Contains("DBText layer 0 \"CIC1\" at (19.375,4.688) height 2.5 rotated 90", lines);
            Assert.Contains("Line layer 0 colour 51,204,0 (53.75,-6.25)-(53.75,-12.5)", lines); // spur from pole 2 down to pole 6
            Assert.Contains("Line layer 0 colour 51,204,0 (53.75,12.5)-(22.5,12.5)", lines); // ring return to R2a
            Assert.Contains("DBText layer 0 \"R2a\" at (22.5,12.5) height 2.5", lines);
        }

        [Fact]
        public void PPPowerDrawsTheChartWithARowPerPoleAndRingReturn()
        {
            Run("PPPower", "100", "10,20");
            var table = Single();
            var lines = Lines(table);

            Assert.Equal("Table layer 0 at (10,20) 8 rows x 18 columns", lines[0]);
            Assert.Equal(new[] { "Connection", "CTB R2b", "5", "CTB R2a", "CTB R1a", "1", "2_B_1 (Spur)", "2" }, Column(table, 2));
            Assert.Equal(new[] { "Pole", "5", "4", "4", "1", "2", "6", "3" }, Column(table, 3));
            Assert.Equal(new[] { "Voltage at Pole (V)", "46.8", "46.6", "N/A", "46.6", "46.0", "45.9", "45.8" }, Column(table, 10));
            Assert.Equal("Power Kit Detail", table.Cells[0, 17].TextString);
            Assert.Contains("  row 1: Main | CIC1 | CTB R2b | 5 | 0.0 | 46.9 | 12.0 | 0.26 | 0.51 | 0.38 | 46.8 | 24.7 | 5.1 | 0.51 | 5.1 | 1.93 | 21.4 | 2xPSU + RM", lines);
            Assert.Contains("  row 7: Main | CIC1 | 2 | 3 | 4.0 | 32.0 | 20.0 | 0.44 | 0.44 | 0.22 | 45.8 | 51.3 | 14.1 | 1.41 | 14.1 | 1.93 | 21.4 | 2xPSU + RM", lines);
            Assert.Equal(new[] { "N/A", "N/A", "2xPSU + RM" }, new[] { table.Cells[3, 8].TextString, table.Cells[3, 9].TextString, table.Cells[3, 17].TextString });
            Assert.Subset(new HashSet<string>(lines), new HashSet<string> { "  merged rows 1-7 columns 0-0", "  merged rows 1-3 columns 12-12", "  merged rows 4-7 columns 12-12", "  merged rows 1-7 columns 17-17" });
            Assert.Equal(new[] { "row 1 column 12", "row 1 column 14", "row 1 column 16", "row 4 column 12", "row 4 column 14" }.Select(c => $"  background {c}: {Green}"),
                lines.Where(l => l.StartsWith("  background")).OrderBy(l => l));
        }

        [Fact]
        public void PPBillOfQuantityDrawsThePartsGroupedWithTheCableLast()
        {
            Run("PPBillOfQuantity", "100", "10,20");
            var table = Single();
            var lines = Lines(table);

            Assert.Equal("Table layer 0 at (10,20) 23 rows x 3 columns", lines[0]);
            Assert.Equal("  row 0: Part No. | Description | Quantity", lines[1]);
            Assert.Equal("  row 1: PN-CTRL-G | Siemens Plus+ Controller (Grey) | 1", lines[2]);
            Assert.Contains("  row 8: PN-HC004 | PSU | 2", lines);
            Assert.Contains("  row 11: PN-HH001 | Traffic hood (primary) | 7", lines);
            Assert.Equal("  row 22: PN-CP25 | Cable Plus+ 2.5mm | 251m", lines[23]);
            Assert.Equal(Column(table, 0).Distinct(), Column(table, 0));
        }

        [Fact]
        public void PPBillOfQuantityExportWritesTheCsvInTheChosenFolder()
        {
            Run("PPBillOfQuantityExport", "100", "");
            Assert.Empty(Files);

            Run("PPBillOfQuantityExport", "100", dir);
            Assert.Equal(new[] { "SampleDrawing.csv" }, Files);
            var csv = File.ReadAllLines(Path.Combine(dir, "SampleDrawing.csv"));
            Assert.Equal(new[] { "SampleDrawing", "Part No.,Description,Quantity", "PN-CTRL-G,Siemens Plus+ Controller (Grey),1" }, csv.Take(3));
            Assert.Equal("PN-HC004,PSU,2", csv[9]);
            Assert.Equal(new[] { "PN-CP25,Cable Plus+ 2.5mm,251m", "" }, csv.Skip(23));
            Assert.Empty(Drawn);
        }

        [Fact]
        public void PPIOTableDrawsARowPerNodeWithItsInputsAndOutputs()
        {
            Run("PPIOTable", "100", "10,20");
            var table = Single();
            var lines = Lines(table);

            Assert.Equal("Table layer 0 at (10,20) 10 rows x 16 columns", lines[0]);
            Assert.Equal("  row 0: Cabinet | CIC | Connection | Pole | Node ID | Name | Phase | Input 1 | Input 2 | Input 3 | Input 4 | 4th Output Phase | Switched Sign | Switched Sign (Amber) | Box Sign 1 | Box Sign 2", lines[1]);
            Assert.Equal(new[] { "Node ID", "5_G_1", "4_F_1", "1_A_1", "2_B_1", "2_B_1P", "2_C_1", "3_D_1", "3_D_2", "6_E_1" }, Column(table, 4));
            Assert.Contains("  row 1: Main | CIC1 | R2 | 5 | 5_G_1 |  | G |  |  |  |  |  |  |  |  | ", lines);
            Assert.Contains("  row 3: Main | CIC1 | R1a | 1 | 1_A_1 |  | A | D1 |  |  |  |  |  |  |  | ", lines);
            Assert.Contains("  row 5: Main | CIC1 | R1a | 2 | 2_B_1P | Crossing PB | B | PB1 |  |  |  |  |  |  |  | ", lines);
            Assert.Contains("  row 7: Main | CIC1 | R1a | 3 | 3_D_1 | North | D |  |  |  |  | H | SS1 |  | AO | ", lines);
            Assert.Contains("  row 8: Main | CIC1 | R1a | 3 | 3_D_2 | SL North | D | L1 | L2 |  |  |  |  |  |  | ", lines);
        }

        [Fact]
        public void PPNodeSheetsReplacesTheDraftLayoutsWithTheirTables()
        {
            Run("PPNodeSheets", "100");
            Run("PPNodeSheets", "100");

            using (var tr = Db.TransactionManager.StartTransaction())
            {
                var layouts = ((DBDictionary)tr.GetObject(Db.LayoutDictionaryId, OpenMode.ForRead)).ToList();
                Assert.Equal(new[] { "Layout1", "Model", "NodeSheetDraft_1", "NodeSheetDraft_2" }, layouts.Select(e => e.Key));
                foreach (var layout in layouts.Skip(2).Select(e => (Layout)tr.GetObject(e.Value, OpenMode.ForRead)))
                    Assert.Equal(("AutoCAD PDF (General Documentation).pc3", "ISO_A4_(210.00_x_297.00_MM)", "monochrome.ctb", PlotRotation.Degrees000),
                        (layout.PlotConfigurationName, layout.CanonicalMediaName, layout.CurrentStyleSheet, layout.PlotRotation));
                var style = ((DBDictionary)tr.GetObject(Db.TableStyleDictionaryId, OpenMode.ForRead)).GetAt("Plus+ Node Sheet Table Style");
                Assert.All(Drawn.OfType<Table>(), t => Assert.Equal(style, t.TableStyle));
            }
            Assert.Single(DrawingContents.Entities(Db).OfType<Viewport>()); // Layout1's; the sheets' viewports are removed
            var sheets = Drawn.OfType<Table>().Select(Lines).ToList();
            Assert.Equal(new[] { "Table [NodeSheetDraft_1] layer 0 at (0,287) 50 rows x 6 columns", "Table [NodeSheetDraft_2] layer 0 at (0,287) 24 rows x 6 columns" }, sheets.Select(s => s[0]));
            Assert.Subset(new HashSet<string>(sheets[0]), new HashSet<string> {
                "  row 0: Cabinet 1 - CIC1 - R2 |  |  |  |  | ", "  merged rows 0-0 columns 0-5",
                "  row 1: Pole 5 | RAG Node | G2 Phase |  | RAG Phase: | Serial:", "  row 2:  | Order: 2 | Reg Sign 1 |  | G | ", "  row 3:  | ID: 5_G_1 | Reg Sign 2 |  |  | ",
                "  merged rows 4-8 columns 0-1", "  merged rows 2-8 columns 4-4", "  merged rows 2-8 columns 5-5",
                "  row 17: Cabinet 1 - CIC1 - R1a |  |  |  |  | ", "  row 21:  |  | Input 1 | D1 |  | ", "  row 25:  |  | Solar Cell | Fitted |  | ",
                "  row 26: Pole 2 | Nearside Node: |  |  | Rm/Gm Phase | Serial:", "  row 28:  | ID: 2_B_1 | Type | puffin |  | ",
                "  row 34: Pole 2 | Wait/PDU Node | Push Button | PB1 | Wait/Demand Phase: | Serial:", "  row 36:  | ID: 2_B_1P | Tactile | True |  | " });
            Assert.Contains("  row 0: Pole 3 | RAG Node | G2 Phase | H | RAG Phase: | Serial:", sheets[1]);
            Assert.Contains("  row 16: Pole 6 | RAG Node | G2 Phase |  | RAG Phase: | Serial:", sheets[1]);
        }

        [Fact]
        public void PPSiteLayoutZipsTheTwoConfigsAndTheirHashesInTheChosenFolder()
        {
            Run("PPSiteLayout", "100", "");
            Assert.Empty(Files);

            Run("PPSiteLayout", "100", dir);
            Assert.Equal(new[] { "SampleDrawing.zip" }, Files);
            Assert.False(Directory.Exists(Path.Combine(Path.GetTempPath(), "SiteLayout")));
            var unzipped = Path.Combine(dir, "unzipped");
            ZipFile.ExtractToDirectory(Path.Combine(dir, "SampleDrawing.zip"), unzipped);
            Func<string, string> file = name => Path.Combine(unzipped, name);
            Assert.Equal(new[] { "Hash.xml", "Site_Config_As_Designed.xml", "Site_Config_As_Installed.xml" }, Directory.GetFiles(unzipped).Select(Path.GetFileName).OrderBy(n => n));

            var designed = XDocument.Load(file("Site_Config_As_Designed.xml")).Root;
            Assert.Equal(new[] { "1_A_1", "2_B_1", "2_B_1P", "2_C_1", "3_D_1", "3_D_2", "4_F_1", "5_G_1", "6_E_1" },
                designed.Element("nodeList").Elements("node").Select(n => n.Element("id").Value));
            Assert.Equal(new[] { "as_designed", "as_installed" }, new[] { designed, XDocument.Load(file("Site_Config_As_Installed.xml")).Root }.Select(x => x.Element("configType").Value));
            var hash = XDocument.Load(file("Hash.xml")).Root;
            Assert.Equal(new[] { Sha256(file("Site_Config_As_Designed.xml")), Sha256(file("Site_Config_As_Installed.xml")) },
                new[] { hash.Element("AsDesigned").Value, hash.Element("AsInstalled").Value });
        }

        [Fact]
        public void PPBuildAndVersionBuildsEveryOutputAtTheNextVersionAndADeclinedBuildNothing()
        {
            var controller = F(100);
            controller.Properties.Single(p => p.Name == "VERSION").Value = "3";
            controller.Commit();

            Assert.Contains("at issue 4. Continue? [Yes/No] <No>: No", Run("PPBuildAndVersion", "100", "No", dir));
            Assert.Empty(Drawn);
            Assert.Empty(Files);
            Assert.Equal("3", Get(100, "VERSION"));

            Run("PPBuildAndVersion", "100", "Yes", dir, "0,0", "100,0", "200,0", "300,0");
            Assert.Equal(new[] { "4", "4", "4", "4", "4" }, new[] { Get(100, "VERSION"), Get(120, "VERSION"), Get(123, "VERSION"), Get(102, "VERSION"), Get(113, "VERSION") });
            var date = DateTime.Now.Date;
            Assert.Equal(new[] { $"SampleDrawing_v4 ({date:yyyy-MM-dd}).csv", $"SampleDrawing_v4 ({date:yyyy-MM-dd}).zip" }, Files.OrderBy(n => n));

            // Power chart, IO table, BoQ, then the two node sheets, each with its title row.
            var label = "Version: 4 Built: " + date.ToShortDateString();
            var tables = Drawn.OfType<Table>().ToList();
            Assert.Equal(new[] { label, label, label, label + "  -  Page 1", label + "  -  Page 2" }, tables.Select(t => t.Cells[0, 0].TextString));
            Assert.Equal(new[] { "Table layer 0 at (0,0) 9 rows x 18 columns", "Table layer 0 at (200,0) 11 rows x 16 columns", "Table layer 0 at (300,0) 24 rows x 3 columns",
                "Table [NodeSheet_Version4_1] layer 0 at (0,287) 51 rows x 6 columns", "Table [NodeSheet_Version4_2] layer 0 at (0,287) 25 rows x 6 columns" }, tables.Select(t => Lines(t)[0]));
            Assert.Contains("  merged rows 0-0 columns 0-17", Lines(tables[0]));
            Assert.Contains(label, Drawn.OfType<DBText>().Select(t => t.TextString));
            Assert.Contains(Drawn.OfType<Circle>(), c => c.Center.X > 100);
        }
    }
}
