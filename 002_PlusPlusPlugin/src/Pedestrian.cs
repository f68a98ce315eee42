/*
 * Builds a pedestrian equipment entry from a push-button entity. It reads its orientation, tactile
 * and audible settings, and adds accessory parts and their extra power for the chosen options,
 * which the Power override then adds to the base power.
 */
using JalroTix.Framework.Interactivity.Features;

namespace PlusPlusPlugin
{
    /// <summary>
    /// Base class for pedestrian entity
    /// </summary>
    public abstract class Pedestrian : Equipment
    {
        #region Private fields

        private readonly double additionalPower; 

        #endregion

        #region Construction

        public Pedestrian(string entityType, PushButton pedEntity) : base(entityType)
        {
            Orientation = KSProperties.GetProperty<double>(pedEntity, "ROOT_POINT_ROTATION");

            TactileRequired = KSProperties.GetProperty<bool>(pedEntity, "TACTILE_KNURLED_KNOB");

            // If the AUDIBLE text does not parse, audibleOption keeps the enum's default value,
            // and that value decides whether the audible accessory is added.
            System.Enum.TryParse(KSProperties.GetProperty<string>(pedEntity, "AUDIBLE"), out AudibleType audibleOption);
            AudibleOption = audibleOption;
            if (AudibleOption == AudibleType.Normal || AudibleOption == AudibleType.LoudAndQuiet)
            {
                // Each accessory adds both its power and its part, so Power and PartNumbers stay
                // in step. With both options set, two parts are added.
                additionalPower += ProductReader.Instance.GetEquipmentAccessoryPower("PA002");
                PartNumbers.Add(ProductReader.Instance.GetEquipmentAccessoryPart("PA002"));
            }
            if (TactileRequired)
            {
                additionalPower += ProductReader.Instance.GetEquipmentAccessoryPower("PA001");
                PartNumbers.Add(ProductReader.Instance.GetEquipmentAccessoryPart("PA001"));
            }
        } 
        #endregion

        //Pedestrian power depends on if its has additional features such as tactile switch, anaudible handset
        public override double Power => base.Power + additionalPower;

        #region Public Properties

        public bool TactileRequired { get; private set; }

        public AudibleType AudibleOption { get; }

        #endregion
    }
}
