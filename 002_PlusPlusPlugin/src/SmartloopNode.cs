/*
 * Represents a smartloop duct box as a node with rotation 0. The constructor reads four loop
 * names, the pole number, the spurred-from value and the node name from the entity. Missing values
 * become empty strings, or "0" for the pole number. The PoleNumber and SpurredFrom setters update
 * both the cached field and the entity property, so the drawing stays in step with the object.
 */
using JalroTix;
using JalroTix.Framework;
using JalroTix.Framework.Interactivity.Features;
using NLog;

namespace PlusPlusPlugin
{
    public class SmartloopNode : Node
    {
        private string poleNumber, spurredFrom;
        public static Logger Logger { get; } = LogManager.GetCurrentClassLogger();

        public SmartloopNode(DuctBox smartloopEntity) : base(0, smartloopEntity)
        {
            // The same out variable val is reused for each TryGetValue call below. Each missing
            // property gives an empty string.
            LoopInputName1 = KSProperties.TryGetValue(FeatureEntity, "LOOP_1_NAME", out string val) ? val : string.Empty;
            LoopInputName2 = KSProperties.TryGetValue(FeatureEntity, "LOOP_2_NAME", out val) ? val : string.Empty;
            LoopInputName3 = KSProperties.TryGetValue(FeatureEntity, "LOOP_3_NAME", out val) ? val : string.Empty;
            LoopInputName4 = KSProperties.TryGetValue(FeatureEntity, "LOOP_4_NAME", out val) ? val : string.Empty;
            // A null pole number is stored as "0".
            poleNumber = KSProperties.GetPoleNumber(FeatureEntity) ?? "0";
            spurredFrom = KSProperties.TryGetValue(FeatureEntity, "SPURRED_FROM", out val) ? val : string.Empty;
            NodeName = KSProperties.TryGetValue(FeatureEntity, "NAME", out val) ? val : string.Empty;

            Logger.Debug($"Created Smartloop Node {NodeName}, Phase {Phase}, Pole {PoleNumber}");
        }

        public string LoopInputName1 { get; private set; }
        public string LoopInputName2 { get; private set; }
        public string LoopInputName3 { get; private set; }
        public string LoopInputName4 { get; private set; }

        public string PoleNumber
        {
            // The getter returns the cached field, so changes made directly on the entity after
            // construction are not seen here.
            get => poleNumber; set
            {
                poleNumber = value;
                KSProperties.SetProperty<string>(FeatureEntity, "POLE_NUMBER", value, "PoleNumber");
            }
        }

        public string SpurredFrom
        {
            get => spurredFrom; set
            {
                spurredFrom = value;
                KSProperties.SetProperty(FeatureEntity, "SPURRED_FROM", value, "SpurredFrom");
            }
        }
    }
}
