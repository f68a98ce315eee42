using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using AutoCADStandIn;
using JalroTix.Framework.Interactivity;
using JalroTix.Framework.Interactivity.Core;
using JalroTix.Framework.Interactivity.Features;
using Newtonsoft.Json;
using PlusPlusPlugin;
using Xunit;

namespace Tests.Plugin
{
    /// <summary>A network over one cabinet's 32 A, so with an expansion cabinet: 2 arms of 30 heads at 60 m and 8 of 4 heads at 10 m.</summary>
    public class ExpansionTests : HostTest
    {
        /// <summary>
        /// Written once per process to a fixed temp path and shared by every instance.
        /// </summary>
        private static readonly string Drawing = Write();
        public ExpansionTests() : base(Drawing) { Host.Output = new StringWriter(); }

        private static object P(string tag, object value, string type = "string") => new { tag, value, type };

        private static string Write()
        {
            var f = new List<object>();
            // 2 arms of 30 heads at 60 m plus 8 arms of 4 heads at 10 m: 2 × 30 + 8 × 4 = 92
            // heads.
            var arms = Enumerable.Repeat((30, 60), 2).Concat(Enumerable.Repeat((4, 10), 8)).ToList();
            f.Add(new { kind = "SFController", alias = "P+ Controller", handle = 99, basePoint = new[] { 0d, -5, 0 } });
            var conns = new List<object> { new { to = 99, at = new[] { 0d, 0, 0 } } };
            for (int i = 0; i < arms.Count; i++)
            {
                // Each arm owns the block from 10000 + 100·i: duct b, cable b + 1, pole b + 2,
                // heads from b + 10.
                int b = 10000 + 100 * i, n = arms[i].Item1;
                // Arms are spread evenly round the origin, 36° apart for 10 arms.
                double a = i * 2 * Math.PI / arms.Count;
                // Rounded so the duct end, pole base and head points are identical values.
                var end = new[] { Math.Round(arms[i].Item2 * Math.Cos(a), 3), Math.Round(arms[i].Item2 * Math.Sin(a), 3), 0 };
                var verts = new[] { new[] { 0d, 0, 0 }, end };
                conns.Add(new { to = b, at = verts[0] });
                f.Add(new { kind = "SFDucting", alias = "Duct", handle = b, vertices = verts, connections = new[] { new { to = b + 1, at = verts[0] }, new { to = b + 2, at = end } } });
                f.Add(new { kind = "SFCabling", alias = "Cable Plus", handle = b + 1, vertices = verts, physical = new[] { new { to = b + 2, vertex = 1 } },
                    properties = new[] { P("VERSION", ""), P("CABINET_ID", ""), P("CIC_ID", ""), P("CTB_ID", ""), P("PASSIVELY_SAFE", false, "bool"), P("USE_CUSTOM_DESCRIPTOR", "UseDefaultNameOnly", "enum") } });
                f.Add(new { kind = "SFPole", alias = "Pole", handle = b + 2, basePoint = end, properties = new[] { P("POLE_NUMBER", $"{i + 1}", "attribute"), P("POLE_HEIGHT", 4.0, "double") },
                    connections = Enumerable.Range(b + 10, n).Select(h => new { to = h, at = end }) });
                f.AddRange(Enumerable.Range(b + 10, n).Select(h => new { kind = "SFSignal", alias = "Signal head", handle = h, basePoint = end, properties = new[] {
                    P("TYPE", "073"), P("PHASE", "A"), P("NODE_NAME", $"N{h}"), P("NODE_ID", ""), P("VERSION", ""), P("ROTATION", 0.0, "double"), P("BACKING_BOARDS", false, "bool"),
                    P("HOOD_TYPE", 0, "int"), P("IS_SECONDARY_HEAD", false, "bool"), P("SOLAR_CELL", "Not_Fitted"), P("DETECTOR_INPUT_NAME_1", $"D{h}") } }));
            }
            // Controller 100 connects to 99 and to every duct at the origin.
            f.Add(new { kind = "SFController", alias = "P+ Controller", handle = 100, basePoint = new[] { 0d, 0, 0 }, connections = conns, properties = new[] {
                P("SITE_NAME", "Big Junction"), P("AUTHOR_NAME", "A. Designer"), P("REVISION_NUMBER", "A"), P("VERSION", ""), P("USED_NODE_IDENTIFIERS", ""), P("COLOUR", "Grey"), P("CABLE_TYPE", "2.5mm"),
                P("STOOL", 0, "int"), P("LIGHTNING_PROTECTION", false, "bool"), P("PASSIVE_SAFETY_RELAY", false, "bool"), P("MIMIC_BOARD_ATTACHED", "No"), P("PP_LOGGING", "Disabled") } });
            var path = Path.Combine(Path.GetTempPath(), "PlusPlusExpansion.json");
            File.WriteAllText(path, JsonConvert.SerializeObject(new { features = f }));
            return path;
        }



        private static Cabinet Analyse(long handle, int version = 0)
        {
            // Cleared so Single only sees this run's bubble.
            Host.Bubbles.Clear();
            return new NetworkAnalyser().Analyse((Controller)F(handle), version);
        }

        [Fact]
        public void ExpansionCabinetHoldsItsOwnCicsNodesVersionsAndSheets()
        {
            var cabinet = Analyse(100);

            Assert.Equal("Success", Host.Bubbles.Single().Title);
            Assert.Equal(new[] { "CIC1", "CIC2" }, cabinet.Cabinets.Select(c => c.Cics.Single().Name));
            Assert.All(cabinet.Cabinets, c => Assert.Same(c, c.Cics.Single().Cabinet));
            Assert.Equal(92, cabinet.AllPoles.Sum(p => p.NodeCount));
            var nodes = cabinet.ExpansionCabinet.Poles.SelectMany(p => p.Nodes).Select(n => n.FeatureEntity.Handle).ToList();
            // The expansion cabinet takes poles 3, 8, 5 and 10 (4 heads each), then pole 1 (30
            // heads). Indices restart per pole.
            Assert.Equal(new[] { 3, 8, 5, 10 }.SelectMany(p => Enumerable.Range(1, 4).Select(i => $"{p}_A_{i}")).Concat(Enumerable.Range(1, 30).Select(i => $"1_A_{i}")),
                nodes.Select(h => Get(h, "NODE_ID")));

            Run("PPNodeSheets", "100");
            var sheets = DrawingContents.Entities(Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument.Database).OfType<Table>();
            Assert.Equal(new[] { "Cabinet 1 - CIC1 - R3a", "Cabinet 1 - CIC1 - R2b", "Cabinet 2 - CIC2 - R3a", "Cabinet 2 - CIC2 - R2b" },
                sheets.Select(t => t.Cells[0, 0].TextString).Where(s => s.StartsWith("Cabinet")));

            Analyse(100, 1);
            Assert.Equal("Success", Host.Bubbles.Single().Title);
            // The versioned run also stamps nodes held by the expansion cabinet.
            Assert.All(nodes, h => Assert.Equal("1", Get(h, "VERSION")));
            Assert.Equal(new[] { "CIC1", "CIC2" }, Analyse(100).Cabinets.Select(c => c.Cics.Single().Name));

            // 10201 is the third arm's cable (b = 10200). Clearing its version must not change how
            // the network splits, and each CIC must still point back to its own cabinet.
            var cable = F(10201);
            cable.Properties.Single(p => p.Name == "VERSION").Value = "";
            cable.Commit();
            var again = Analyse(100);
            Assert.Equal(new[] { "CIC1", "CIC2" }, again.Cabinets.Select(c => c.Cics.Single().Name));
            Assert.All(again.Cabinets, c => Assert.Same(c, c.Cics.Single().Cabinet));
        }
    }
}
