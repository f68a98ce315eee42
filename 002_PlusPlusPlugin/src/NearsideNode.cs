/*
 * Represents a nearside push-button node and links it to its Nearside equipment. It keeps the
 * optional RED_SWITCHED_SIGN property, reporting an absent value as an empty string.
 */
using JalroTix.Framework;
using JalroTix.Framework.Interactivity.Features;
using NLog;

namespace PlusPlusPlugin
{
    public class NearsideNode : Node
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();
        private string switchedSignNameForRed;

        public NearsideNode(PushButton nearsideEntity, double orientation, Nearside equipment) : base(orientation, nearsideEntity)
        {
            // The TryGetValue result is ignored. A missing property is handled by the getter,
            // which maps a null field to an empty string.
            KSProperties.TryGetValue<string>(nearsideEntity, "RED_SWITCHED_SIGN", out switchedSignNameForRed);
            this.NearsideEquipment = equipment;
            logger.Debug("Created NearsideNode object for nearside: {0}, Phase: {1}, SwitchedSignNameForRed: {2}.",
                nearsideEntity.Alias, Phase, SwitchedSignNameForRed);
        }

        /// <summary>
        /// Gets name of optional switched sign for LED
        /// </summary>
        public string SwitchedSignNameForRed
        {
            get
            {
                return (switchedSignNameForRed != null) ? switchedSignNameForRed : string.Empty;
            }
        }

        public Nearside NearsideEquipment { get; }

    }
}
