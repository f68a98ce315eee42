using System.IO;
using System.Linq;
using AutoCADStandIn;
using JalroTix.Framework.Interactivity;
using JalroTix.Framework.Interactivity.Core;
using JalroTix.Framework.Interactivity.Features;
using PlusPlusPlugin;
using Xunit;

namespace Tests.Plugin
{
    public class ScratchTests : HostTest
    {
        public ScratchTests() : base("SampleDrawing.json") { }
        static Feature F(long h) => new Interaction().GetAllFeatures(new[] { h }).Single();
        static void Set(long h, string tag, object v) { var f = F(h); f.Properties.Single(p => p.Name == tag).Value = v; f.Commit(); }
        static string Get(long h, string tag) { var f = F(h); f.GetLatestChanges(); return f.Properties.Single(p => p.Name == tag).Value?.ToString(); }
        static Cabinet Analyse(int v = 0) => new NetworkAnalyser().Analyse((Controller)F(100), v);

        void Show(StringWriter o, string label, Cabinet cab)
        {
            o.WriteLine($"==== {label}: cab {cab != null} bubble {Host.Bubbles.LastOrDefault()?.Title}: {Host.Bubbles.LastOrDefault()?.Text}");
            if (cab != null) foreach (var a in cab.Connections) o.WriteLine($"  arm {a.LeavingID} {a.ConnectionType} v{a.Version} desc {a.CableEntity.CustomDescriptorExpression} poles {string.Join(",", a.AllPoles.Select(p => p.ID))}");
            foreach (long h in new long[] { 100, 102, 107, 110, 111, 113, 120, 123, 124, 125 }) { var f = F(h); f.GetLatestChanges(); o.WriteLine($"  {h}: " + string.Join(", ", f.Properties.Where(p => p.Name.Contains("ID") || p.Name.Contains("VERSION") || p.Name.Contains("SPURRED") || p.Name.Contains("USED")|| p.Name == "POLE_NUMBER").Select(p => p.Name + "=" + p.Value))); }
        }

        [Fact]
        public void Versioned()
        {
            var o = new StringWriter(); Host.Output = o;
            Show(o, "v1", Analyse(1));
            Show(o, "again v0", Analyse());
            Show(o, "again v2", Analyse(2));
            File.WriteAllText("/tmp/scratch/versioned.txt", o.ToString());
        }

        [Theory]
        [InlineData(100, "USED_NODE_IDENTIFIERS", "1_A_1,2_B_1")]
        [InlineData(107, "SPURRED_FROM", "2_B_9")]
        [InlineData(111, "NAME", "North")]
        [InlineData(120, "SOLAR_CELL", "Not_Fitted")]
        [InlineData(121, "NAME", "D9")]
        [InlineData(123, "AUDIBLE", "3")]
        [InlineData(124, "TYPE", "HD99")]
        [InlineData(125, "BOX_SIGN_2", "RO")]
        [InlineData(100, "CABLE_TYPE", "3mm")]
        public void Mistakes(long h, string tag, string value)
        {
            var o = new StringWriter(); Host.Output = o;
            if (tag == "BOX_SIGN_2") { tag = "BOX_SIGN_1"; h = 120; }
            Set(h, tag, value);
            try { Show(o, $"{h} {tag}={value}", Analyse()); } catch (System.Exception e) { o.WriteLine("EXC " + e.GetType() + " " + e.Message); }
            File.WriteAllText($"/tmp/scratch/m_{h}_{tag}.txt", o.ToString());
        }
    }
}
