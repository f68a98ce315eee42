using System.Linq;
using JalroTix.Framework.Interactivity;
using Xunit;

namespace Tests.Plugin
{
    /// <summary>PPAbout and PPLinkDetector, run from the host's command table as a user types them.</summary>
    public class CommandTests : HostTest
    {
        public CommandTests() : base("demo.json") { }

        /// <summary>
        /// Reads the n-th detector input name on the signal head.
        /// </summary>
        private static string Input(int signal, int n)
        {
            return Get(signal, "DETECTOR_INPUT_NAME_" + n);
        }

        private static string LastBubble => AutoCADStandIn.Host.Bubbles.Last().Title + ": " + AutoCADStandIn.Host.Bubbles.Last().Text;

        [Fact]
        public void PPAboutShowsTheNameAndVersion()
        {
            var output = Run("PPAbout", "");
            Assert.Contains("PlusPlusPlugin", output);
            Assert.Contains("Version 1.6.0.0", output);
        }

        [Fact]
        public void PPLinkDetectorFillsTheInputOfEachTypeFamily()
        {
            // Each detector lands in its own input slot (V1 in 1, X1 in 2, K1 in 3), and a
            // successful link raises no bubble.
            Run("PPLinkDetector", "206", "205");
            Run("PPLinkDetector", "207", "205");
            Run("PPLinkDetector", "208", "205");
            Assert.Equal(new[] { "V1", "X1", "K1" }, new[] { 1, 2, 3 }.Select(n => Input(205, n)));
            Assert.Empty(AutoCADStandIn.Host.Bubbles);
        }

        [Fact]
        public void PPLinkDetectorKeepsANamedInputAndRefusesAnUnnamedDetector()
        {
            Run("PPLinkDetector", "208", "205");
            // An unnamed detector is refused with a bubble.
            Run("PPLinkDetector", "209", "205");
            Assert.Equal("Detector Selection: The selected detector doesn't have a name.", LastBubble);
            Run("PPLinkDetector", "206", "205");
            // A repeated link is refused and the input already set is kept.
            Run("PPLinkDetector", "206", "205");
            Assert.Equal("Detector Signal Link: Signal head already has a detector assigned in input 3.", LastBubble);
            Assert.Equal("V1", Input(205, 1));
        }

        [Fact]
        public void PPLinkDetectorRefusesAPickThatIsNotADetector()
        {
            // Picking something other than a detector is refused with a bubble.
            Run("PPLinkDetector", "202");
            Assert.Equal("Detector Selection: The selection was not a detector.", LastBubble);
        }
    }
}
