/*
 * Represents a wait/PDU push-button node. It reads the optional switched sign, detector name,
 * tactile flag and audible option from the entity. It then maps the entity's feature type through
 * ProductReader to decide whether the node is combined with a nearside push button. A combined
 * node reads its node identifier and NodeName using the combined form. CombinedNearside also
 * decides how a newly set NodeIdentifier is written back to the entity.
 */
using JalroTix.Framework.Interactivity.Features;
using JalroTix.Framework;
using NLog;
using System;
using System.CodeDom;

namespace PlusPlusPlugin
{
    public class WaitPduNode : Node
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();
        private string pduWaitSwitchedSign;

        public WaitPduNode(PushButton waitPduEntity, double orientation) : base(orientation, waitPduEntity)
        {
            KSProperties.TryGetValue<string>(waitPduEntity, "PDUWAIT_SWITCHED_SIGN", out pduWaitSwitchedSign);
            PduDetectorName = KSProperties.GetProperty<string>(waitPduEntity, "DETECTOR_NAME");
            TactileRequired = KSProperties.GetProperty<bool>(waitPduEntity, "TACTILE_KNURLED_KNOB");
            // Enum.TryParse is case-sensitive here. On failure audibleOption is
            // default(AudibleType), so an unrecognised AUDIBLE value is stored as that default
            // member.
            Enum.TryParse<AudibleType>(KSProperties.GetProperty<string>(waitPduEntity, "AUDIBLE"), out AudibleType audibleOption);
            AudibleOption = audibleOption;
            // identify if this is combined
            var featType = KSProperties.GetFeatureType(waitPduEntity);
            var equipType = ProductReader.Instance.GetEquipmentType(featType);
            // Only these two equipment types mark the node as combined. Other types leave
            // CombinedNearside false and keep the identifier and name set by the base constructor.
            if(equipType == "nearside+pdunode" || equipType == "nearside+pdu")
            {
                CombinedNearside = true;
                nodeIdentifier = KSProperties.GetNodeIdentifier(waitPduEntity, true);
                NodeName = KSProperties.GetProperty<string>(waitPduEntity, "PB_NODE_NAME");
            }

            logger.Debug("Created WaitPduNode object for wait: {0}, phase: {1}, switchedSignForLEDs: {2}, detectorName: {3}, tactile: {4}, audible {5}.",
                waitPduEntity.Alias, Phase, PduWaitSwitchedSign, PduDetectorName, TactileRequired, AudibleOption);
        }

        /// <summary>
        /// Gets a value indicating whether this node is part of a Combined Nearside Push Button Node as opposed to a separate Wait PDU Node
        /// </summary>
        public bool CombinedNearside { get; private set; }

        /// <summary>
        /// Only the setter is overridden. It updates the field and writes the value to the entity,
        /// passing CombinedNearside so the combined form is used when it applies.
        /// </summary>
        public override string NodeIdentifier
        {
            internal set
            {
                nodeIdentifier = value;
                KSProperties.SetNodeIdentifier(FeatureEntity, value, CombinedNearside);
            }
        }

        public string PduWaitSwitchedSign
        {
            get
            {
                // A null field, for example from a missing PDUWAIT_SWITCHED_SIGN property, is
                // reported as an empty string.
                return (pduWaitSwitchedSign != null) ? pduWaitSwitchedSign : string.Empty;
            }
        }

        public string PduDetectorName { get; }

        public bool TactileRequired { get; }

        public AudibleType AudibleOption { get; }
    }
}
