using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using AutoCADStandIn;
using JalroTix.Framework.Interactivity;
using JalroTix.Framework.Interactivity.Core;
using JalroTix.Framework.Interactivity.Features;
using PlusPlusPlugin;
using Xunit;

namespace Tests.Plugin
{
    /// <summary>NetworkAnalyser.Analyse on the sample drawing (stubs/SampleDrawing.json), read back from the drawing.</summary>
    public class AnalysisTests : HostTest
    {
        /// <summary>
        /// Captures host output so the issue text written during analysis can be matched.
        /// </summary>
        private readonly StringWriter output = new StringWriter();

        public AnalysisTests() : base("SampleDrawing.json") { Host.Output = output; }


        /// <summary>
        /// The change only reaches analysis once Commit has run.
        /// </summary>
        private static void Set(long handle, string tag, object value)
        {
            var feature = F(handle);
            feature.Properties.Single(p => p.Name == tag).Value = value;
            feature.Commit();
        }


        private static Cabinet Analyse(int version = 0) => new NetworkAnalyser().Analyse((Controller)F(100), version);

        /// <summary>
        /// Reaches non-public ProductReader instance methods, matching the overload by the runtime
        /// types of the arguments. If a name or parameter type changes, GetMethod returns null and
        /// Invoke fails.
        /// </summary>
        private static object Lookup(string name, params object[] args) => typeof(ProductReader)
            .GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance, null, args.Select(a => a.GetType()).ToArray(), null).Invoke(ProductReader.Instance, args);

        [Fact]
        public void AnalyseBuildsTheSampleCabinet()
        {
            var cabinet = Analyse();

            Assert.Equal("Success", Host.Bubbles.Single().Title);
            // Pole order follows the network, not the pole numbers, so Poles[2] below is pole 1
            // and Poles[4] is pole 3.
            Assert.Equal(new[] { "5", "4", "1", "2", "3", "6" }, cabinet.Poles.Select(p => p.ID));
            var ring = cabinet.Connections[0];
            var arm = cabinet.Connections[1];
            Assert.Equal(new object[] { ArmType.Ring, "R2b", "R2a", ArmType.HighPowerArm, "R1a" }, new object[] { ring.ConnectionType, ring.LeavingID, ring.ReturnID, arm.ConnectionType, arm.LeavingID });
            Assert.Equal(new[] { "CIC1-R2", "CIC1-R1a", "CIC1-R1a : 2_B_1" }, new long[] { 113, 102, 107 }.Select(h => F(h).CustomDescriptorExpression));
            Assert.Equal(new[] { "1", "1", "3" }, new[] { "CABINET_ID", "CIC_ID", "CTB_ID" }.Select(t => Get(113, t)));

            // Mounts and nodes, with the identifiers written to the drawing and the spur links.
            var pole1 = cabinet.Poles[2];
            Assert.Equal(new[] { typeof(SignalHead), typeof(Agd), typeof(SolarCell) }, pole1.PoleMounts.Select(m => m.GetType()));
            Assert.Equal(new[] { "3_D_1", "3_D_2" }, cabinet.Poles[4].Nodes.Select(n => n.NodeIdentifier));
            // Identifiers read pole_phase_index, and a head's second node takes a P suffix
            // (2_B_1P).
            Assert.Equal(new[] { "1_A_1", "2_B_1", "2_B_1P", "2_C_1", "3_D_1", "3_D_2", "6_E_1", "4_F_1", "5_G_1" },
                new[] { Get(120, "NODE_ID"), Get(123, "NODE_ID"), Get(123, "NODE_ID_(NODE2)"), Get(124, "NODE_ID"), Get(125, "NODE_ID"), Get(111, "NODE_ID"), Get(126, "NODE_ID"), Get(127, "NODE_ID"), Get(128, "NODE_ID") });
            // Spur cables and their heads record the node they spur from, by its written
            // identifier.
            Assert.Equal(new[] { "2_B_1", "3_D_1", "3_D_1", "3" }, new[] { Get(107, "SPURRED_FROM"), Get(110, "SPURRED_FROM"), Get(111, "SPURRED_FROM"), Get(111, "POLE_NUMBER") });
            Assert.Equal(new[] { "3", "1" }, new[] { cabinet.Poles[4], cabinet.Poles[5] }.Select(p => p.Nodes.First().OrderID));

            // Lengths: segment + pole heights + 2.5 pole-top PCB (+ 3 spare on the first); smartloop spur: start pole height.
            Assert.Equal(new[] { 29.5, 34.5, 34.5, 33.5 }, arm.AllPoles.Select(p => p.UpstreamCable.Length));
            // Ring feed: the diagonal segment of sqrt(1800) ≈ 42.43 m, plus 4, plus 3, giving
            // about 49.43 m.
            Assert.Equal(Math.Sqrt(1800) + 4 + 3, ring.UpstreamCable.Length, 6);
            Assert.Equal(4, cabinet.Poles[4].SmartloopSpurCableLength);
            // 98.5 + 33.5 is the four arm feeds (29.5 + 34.5 + 34.5 + 33.5), and the 4 is the
            // smartloop spur.
            Assert.Equal(98.5 + 33.5 + 4 + 39.5 + 40.5 + Math.Sqrt(1800) + 7, cabinet.TotalCableLength, 6);

            // Loads: each pole draws its power at its own voltage; the arm carries the sum, balanced just under the CTB voltage.
            Assert.Equal(new[] { 16d, 17, 20, 12 }, arm.AllPoles.Select(p => p.Power));
            foreach (var a in cabinet.Connections)
            {
                // Per pole, the current is power over that pole's own cumulative voltage. The
                // connection current is the sum of these.
                Assert.All(a.AllPoles, p => Assert.Equal(p.Power / p.CumulativeVoltage, p.CurrentRequired, 9));
                Assert.Equal(a.AllPoles.Sum(p => p.CurrentRequired), a.CumulativeCurrent, 6);
                // Balancing must land within 0.05 V below VoltageAtCtb, never above it.
                Assert.InRange(a.CumulativeVoltage, ProductReader.VoltageAtCtb - 0.05, ProductReader.VoltageAtCtb);
                Assert.Equal(LoadSeverity.Acceptable, a.LoadSeverity);
            }
            // The arm voltage is pole 1's voltage plus the drop over its 29.5 m feed: current ×
            // 29.5 × 0.00741 × 2. Here 0.00741 is the Cable Plus+ resistance checked in the
            // product lookup test.
            Assert.Equal(pole1.CumulativeVoltage + arm.CumulativeCurrent * 29.5 * 0.00741 * 2, arm.CumulativeVoltage, 9);

            // Parts.
            Assert.Equal(new[] { "PN-CTRL-G", "PN-HC002", "PN-HC003", "PN-ST-F-G", "PN-HC009", "PN-HC013", "PN-HC005", "PN-HC004", "PN-HC004" },
                cabinet.PartNumbers.Select(p => p.PartNumber));
            Assert.Equal(new[] { "PN-005", "PN-BB4", "PN-BS-01", "PN-HH001", "PN-HH001", "PN-HH001", "PN-HH001" }, cabinet.Poles[4].PoleMounts[0].PartNumbers.Select(p => p.PartNumber));
            Assert.Equal("Box sign (Ahead Only)", cabinet.Poles[4].PoleMounts[0].PartNumbers[2].PartDescription);
            Assert.Equal(new[] { "PN-HD81A-0", "PN-PA002", "PN-PA001", "PN-HD80A-0" }, cabinet.Poles[3].PoleMounts.SelectMany(m => m.PartNumbers).Select(p => p.PartNumber));
            Assert.Equal("Wait indicator HD80A English (Mechanical)", cabinet.Poles[3].PoleMounts[1].PartNumbers[0].PartDescription);
            // After the signal head, pole 1's Agd and solar cell each carry exactly one part.
            Assert.Equal(new[] { "PN-AGDV-1-0", "PN-PEC" }, pole1.PoleMounts.Skip(1).Select(m => m.PartNumbers.Single().PartNumber));
            Assert.Equal(new[] { "PN-001" }, cabinet.Poles[5].PoleMounts[0].PartNumbers.Select(p => p.PartNumber));
        }

        /// <summary>
        /// Each case breaks one property. Analysis must then return null, log the issue, and show
        /// one bubble titled with its category.
        /// </summary>
        [Theory]
        [InlineData(100, "CABLE_TYPE", "3mm", "InvalidNetwork: Unknown cable type found: 3mm", "Network Not Fully Supported")]
        [InlineData(104, "POLE_HEIGHT", 300.0, "Required: The cable running from pole 1 through pole 2 to pole 3 exceeds 350m.", "Network Errors")]
        [InlineData(111, "NAME", "North", "Required: Node Names required to uniquely identify the nodes for phase D on pole 3.", "Network Errors")]
        [InlineData(120, "SOLAR_CELL", "Not_Fitted", "Warning: Pole 1 has a solar cell mounted but no RAG nodes marked as fitted with one.", "Network Warnings")]
        [InlineData(107, "SPURRED_FROM", "2_B_9", "Required: Node 2_B_9 associated with a spur on pole 2 is no longer available.", "Network Errors")]
        public void IssueIsReportedAndAnalyseReturnsNull(long handle, string tag, object value, string issue, string bubble)
        {
            Set(handle, tag, value);

            Assert.Null(Analyse());
            Assert.Contains(issue, output.ToString());
            Assert.Equal(bubble, Host.Bubbles.Single().Title);
        }

        [Fact]
        public void VersionedBuildStampsTheNetworkAndReanalysisKeepsIt()
        {
            Analyse(1);

            Assert.Equal("The network has been built at version 1 with no issues.", Host.Bubbles.Single().Text);
            // Identifiers are stored in pole order 5, 4, 1, 2, 3, 6, comma-separated.
            Assert.Equal("5_G_1,4_F_1,1_A_1,2_B_1,2_B_1P,2_C_1,3_D_1,3_D_2,6_E_1", Get(100, "USED_NODE_IDENTIFIERS"));
            Assert.All(new long[] { 100, 102, 113, 111, 120, 123, 124, 125, 126 }, h => Assert.Equal("1", Get(h, "VERSION")));
            // The spur cable 107 is left without a version stamp.
            Assert.Equal("", Get(107, "VERSION"));

            // A version 0 rerun keeps the stamped version 1 and the spur link.
            var cabinet = Analyse();
            Assert.Equal(new[] { "R2b", "R1a" }, cabinet.Connections.Select(a => a.LeavingID));
            Assert.All(cabinet.Poles.SelectMany(p => p.Nodes), n => Assert.Equal(1, n.Version));
            Assert.Equal("2_B_1", Get(107, "SPURRED_FROM"));
        }

        [Fact]
        public void NumberingSkipsUsedIdentifiersAndTheSpurFollowsItsNode()
        {
            // Identifiers already listed are skipped, so numbering moves to index 2 and the spur
            // reference follows the renamed node.
            Set(100, "USED_NODE_IDENTIFIERS", "1_A_1,2_B_1");

            Assert.NotNull(Analyse());
            Assert.Equal(new[] { "1_A_2", "2_B_2", "2_B_2P", "2_B_2" }, new[] { Get(120, "NODE_ID"), Get(123, "NODE_ID"), Get(123, "NODE_ID_(NODE2)"), Get(107, "SPURRED_FROM") });
        }

        [Fact]
        public void ProductListIsEmbeddedAndAnUnknownTypeEscapesAnalyse()
        {
            Assert.Equal(new[] { "PN-HD82", "PN-HD82-PDU" }, ((List<PartEntry>)Lookup("GetEquipmentParts", "HD82")).Select(p => p.PartNumber));
            Assert.Equal(17d, Lookup("GetEquipmentPower", "005"));
            Assert.Equal(3d, Lookup("GetEquipmentAccessoryPower", "HR003"));
            Assert.Equal(0.00741, Lookup("GetCableResistance", "Cable Plus+"));

            Set(124, "TYPE", "HD99");
            // An unknown equipment type escapes Analyse as an exception, with no bubble shown.
            Assert.Throws<MissingProductDataException>(() => Analyse());
            Assert.Empty(Host.Bubbles);
        }

        [Fact]
        public void ABoxSignOnAHeadWithoutSlotsEscapesAnalyse()
        {
            F(120).Properties.Add(new Property("BOX_SIGN_1", "Box sign 1", "AO"));

            Assert.Throws<BoxSignAllocationException>(() => Analyse());
        }

        [Fact]
        public void PropertyHelpersGiveDefaultsForNullAndUnreadableValues()
        {
            var pole = F(103);
            var height = pole.Properties.Single(p => p.Name == "POLE_HEIGHT");
            height.Value = null;
            // A null value reads as the type's default: 0 for double, false for bool.
            Assert.Equal((0d, false), (KSProperties.GetProperty<double>(pole, "POLE_HEIGHT"), KSProperties.GetProperty<bool>(pole, "POLE_HEIGHT")));
            height.Value = "maybe";
            Assert.False(KSProperties.GetProperty<bool>(pole, "POLE_HEIGHT"));

            height.Value = null;
            // SetProperty commits, since a freshly fetched wrapper sees the new value.
            KSProperties.SetProperty(pole, "POLE_HEIGHT", 5.0);
            Assert.Equal(5.0, KSProperties.GetProperty<double>(F(103), "POLE_HEIGHT"));
        }

        [Fact]
        public void ComparersAreConsistent()
        {
            var loading = new Loading { CumulativeVoltage = 30, CumulativeCurrent = 2 };
            Assert.Equal(0, loading.CompareTo(new Loading { CumulativeVoltage = 30, CumulativeCurrent = 2 }));
            Assert.Equal(0, new Loading().CompareTo(new Loading()));

            var ids = new List<string> { "b", "10", "a", "2", "b" };
            // Non-numeric strings sort first and numeric ones by value, so "2" comes before "10".
            // Duplicates are kept.
            ids.Sort(new StringNumberComparer());
            Assert.Equal(new[] { "a", "b", "b", "2", "10" }, ids);
        }
    }

    /// <summary>A spur off the last pole of an arm (data/lastspur.json).</summary>
    public class LastPoleSpurTests : HostTest
    {
        public LastPoleSpurTests() : base("lastspur.json") { Host.Output = new StringWriter(); }

        [Fact]
        public void TheArmCarriesTheSpurOffItsLastPole()
        {
            var arm = new NetworkAnalyser().Analyse((Controller)F(100), 0).Connections.Single();

            Assert.Equal(new[] { "1", "2" }, arm.AllPoles.Select(p => p.ID));
            // The spur off the last pole must still be counted in the arm's current.
            Assert.Equal(arm.AllPoles.Sum(p => p.CurrentRequired), arm.CumulativeCurrent, 6);
        }
    }
}
