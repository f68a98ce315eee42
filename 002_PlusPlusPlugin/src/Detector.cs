/*
 * Abstract base for detector equipment: it passes the type to Equipment and sets Orientation from
 * the entity's DETECTOR_ROTATION property, read as a double.
 */
using NLog;
using JalroTix.Framework.Interactivity.Features;
using JalroTix.Framework;

namespace PlusPlusPlugin
{
    public abstract class Detector : Equipment
    {
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        public Detector(string type, JalroTix.Framework.Interactivity.Features.Equipment detectorEntity) : base(type)
        {
            Orientation = KSProperties.GetProperty<double>(detectorEntity, "DETECTOR_ROTATION");
        }
    }
}
