/*
 * Reads a signal entity into one node, either the primary node or a secondary node stored on the
 * same signal under keys ending in "(NODE2)". The secondary flag is kept after construction and
 * picks which entity keys the identifier and version setters write back. The node also holds two
 * box-sign slots: TryAddBoxSign fills them with signs, and TryAddBoxSignPanel later gives an
 * unnamed sign in a slot its panel.
 */
using JalroTix.Framework.Interactivity.Features;
using System;

namespace PlusPlusPlugin
{
    /// <summary>
    /// Child class of Node dedicated to functions of RagNodes specifically. 
    /// This abstraction allows us to add an ordered list of RagNodes to a group of RagNodes (RagJunction).
    /// </summary>
    public class RagNode : Node
    {
        #region Constants

        /// <summary>
        /// Sets the length of the BoxSigns slot array. TryAddBoxSign and TryAddBoxSignPanel check
        /// only indexes 0 and 1, so both assume exactly two slots.
        /// </summary>
        private const int MaxBoxSigns = 2; 

        #endregion

        #region Private Fields

        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        private string phase4thOutput;
        private string swSignForRed;
        private string swSignForAmber;

        private string detectorInputName1;
        private string detectorInputName2;
        private string detectorInputName3;
        private string detectorInputName4;

        private string pcatName;

        private bool secondaryNode;

        private int rlmChannelNumber;

        private BoxSign[] boxSigns = new BoxSign[MaxBoxSigns]; 

        #endregion

        #region Construction

        /// <summary>
        /// The base constructor runs first and reads the primary-node identifier, version, phase
        /// and name. For a secondary node, the block further down overwrites those values with the
        /// NODE2 ones.
        /// </summary>
        public RagNode(Signal signalEntity, double orientation, bool secondaryNode = false) : base(orientation, signalEntity)
        {
            this.secondaryNode = secondaryNode;
            KSProperties.TryGetValue(signalEntity, "RLM_LLF_CHANNEL", out rlmChannelNumber);

            if (secondaryNode)
            {
                phase4thOutput = KSProperties.GetProperty<string>(signalEntity, "PHASE_FOR_4TH_OUTPUT_(NODE2)");
            }
            else
            {
                // A primary node takes the first non-null of left, right and ahead. For example,
                // if left is null and right is "B", the result is "B" whatever ahead holds.
                phase4thOutput = KSProperties.GetProperty<string>(signalEntity, "PHASE_LEFT") ??
                    KSProperties.GetProperty<string>(signalEntity, "PHASE_RIGHT") ??
                    KSProperties.GetProperty<string>(signalEntity, "PHASE_AHEAD");     //Use whichever direction phase is available
            }

            KSProperties.TryGetValue(signalEntity, "RED_SWITCHED_SIGN", out swSignForRed);
            KSProperties.TryGetValue(signalEntity, "AMBER_SWITCHED_SIGN", out swSignForAmber);

            detectorInputName1 = KSProperties.GetProperty<string>(signalEntity, secondaryNode ? "DETECTOR_INPUT_NAME_1_(NODE2)" : "DETECTOR_INPUT_NAME_1");
            detectorInputName2 = KSProperties.GetProperty<string>(signalEntity, secondaryNode ? "DETECTOR_INPUT_NAME_2_(NODE2)" : "DETECTOR_INPUT_NAME_2");
            detectorInputName3 = KSProperties.GetProperty<string>(signalEntity, secondaryNode ? "DETECTOR_INPUT_NAME_3_(NODE2)" : "DETECTOR_INPUT_NAME_3");
            detectorInputName4 = KSProperties.GetProperty<string>(signalEntity, secondaryNode ? "DETECTOR_INPUT_NAME_4_(NODE2)" : "DETECTOR_INPUT_NAME_4");

            KSProperties.TryGetValue(signalEntity, "PCAT_NAME", out pcatName);

            // If SOLAR_CELL cannot be read, an error is logged and the node falls back to
            // Not_Fitted instead of failing construction.
            if (KSProperties.TryGetValue(signalEntity, "SOLAR_CELL", out SolarCellState solarCell)) SolarCell = solarCell;
            else
            {
                logger.Error("{0} property not found.", "SOLAR_CELL");
                SolarCell = SolarCellState.Not_Fitted;
            }

            //If the secondary node, then it needs to have its own properties, otherwise use the parent node's properties
            if (secondaryNode)
            {
                // Assigning the fields directly, and not through the overridden setters, means
                // nothing is written back to the entity while the values are only being loaded.
                nodeIdentifier = KSProperties.GetNodeIdentifier(signalEntity, secondaryNode);
                version = KSProperties.GetNodeVersion(signalEntity, secondaryNode);

                Phase = KSProperties.GetProperty<string>(signalEntity, "PHASE_(NODE2)");
                NodeName = KSProperties.GetProperty<string>(signalEntity, "NODE_NAME_(NODE2)");

                // An empty secondary name gets a default value, and that value is also written to
                // the entity, so later loads read "Secondary Node" and do not reach this branch
                // again.
                if (string.IsNullOrEmpty(NodeName))       //Has not been populated because it has not yet been versioned, it has automatically created the node
                {
                    NodeName = "Secondary Node";
                    KSProperties.SetProperty(signalEntity, "NODE_NAME_(NODE2)", NodeName);
                }
            }
            
            logger.Debug("Created {0}RagNode object for signal head: {1}, Phase: {2}, RlmChannel: {3}, Phase4thOutput: {4}, det1Name: {5}, det2Name: {6}, det3Name: {7}, det4Name: {8}, solarCell: {9}, pcatname: {10}.",
                secondaryNode ? "secondary " : string.Empty, signalEntity.Alias, Phase, RlmChannelNumber, phase4thOutput, detectorInputName1, detectorInputName2, detectorInputName3, detectorInputName4, SolarCell, pcatName);
        } 

        #endregion

        #region Public Properties

        /// <summary>
        /// Only the setter is overridden; the getter comes from Node. The secondaryNode flag is
        /// passed so that a secondary node writes its NODE2 identifier and leaves the primary one
        /// untouched.
        /// </summary>
        public override string NodeIdentifier
        {
            internal set
            {
                nodeIdentifier = value;
                KSProperties.SetNodeIdentifier(FeatureEntity, value, secondaryNode);
            }
        }

        /// <summary>
        /// Works like NodeIdentifier: the version is stored under the key for the primary or the
        /// secondary node, as chosen by the flag.
        /// </summary>
        public override int Version
        {
            internal set
            {
                version = value;
                KSProperties.SetNodeVersion(FeatureEntity, value, secondaryNode);
            }
        }

        public int RlmChannelNumber => rlmChannelNumber;

        /// <summary>
        /// These read-only text properties return an empty string in place of null, so callers can
        /// compare or display them without null checks.
        /// </summary>
        public string Phase4thOutput => phase4thOutput ?? string.Empty;

        public string SwitchedSignForRed => swSignForRed ?? string.Empty;

        public string SwitchedSignAmber => swSignForAmber ?? string.Empty;

        public string DetectorInputName1 => detectorInputName1 ?? string.Empty;

        public string DetectorInputName2 => detectorInputName2 ?? string.Empty;

        public string DetectorInputName3 => detectorInputName3 ?? string.Empty;

        public string DetectorInputName4 => detectorInputName4 ?? string.Empty;

        public string PcatName => pcatName ?? string.Empty;

        public BoxSign[] BoxSigns { get; } = new BoxSign[MaxBoxSigns];

        public SolarCellState SolarCell { get; }
        
        #endregion

        #region Public Functions
        /// <summary>
        /// Fills the first null slot. With slot 0 taken, the next sign goes to slot 1, and a third
        /// call returns false and leaves both slots unchanged.
        /// </summary>
        public bool TryAddBoxSign(BoxSign boxSign)
        {
            if (BoxSigns[0] == null)
            {
                BoxSigns[0] = boxSign;
                return true;
            }
            else if (BoxSigns[1] == null)
            {
                BoxSigns[1] = boxSign;
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// A slot counts as free while its BoxSign's Name is empty; an empty slot takes no panel.
        /// SetBoxSignPanel ignores a null panelName, so passing null returns true yet leaves that
        /// slot free.
        /// </summary>
        public bool TryAddBoxSignPanel(string panelName, out BoxSign boxSign, string entityType)
        {
            // boxSign stays null whenever false is returned, meaning no slot held an unnamed sign.
            boxSign = null;

            // The null-conditional makes an empty slot compare as null, not as empty, so it is
            // skipped. Slot 0 is preferred: if slot 0 is named "+A" and slot 1 is unnamed, slot 1
            // takes the panel.
            if (BoxSigns[0]?.Name == string.Empty)
            {
                BoxSigns[0].SetBoxSignPanel(panelName, entityType);
                boxSign = BoxSigns[0];
                return true;
            }
            else if (BoxSigns[1]?.Name == string.Empty)
            {
                BoxSigns[1].SetBoxSignPanel(panelName, entityType);
                boxSign = BoxSigns[1];
                return true;
            }
            else
                return false;
        } 
        #endregion
    }
}
