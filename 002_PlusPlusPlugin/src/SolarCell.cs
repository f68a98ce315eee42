/*
 * Represents a solar cell as a detector that always uses the "PEC" type identifier and takes its
 * orientation from the entity through Detector. BoQTable counts its parts by entity type.
 */
using Autodesk.Windows;
using JalroTix.Framework.Interactivity.Features;
using NLog;

namespace PlusPlusPlugin
{
    public class SolarCell : Detector
    {
        public const string SolarCellTypeIdentifier = "PEC";
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        public SolarCell(JalroTix.Framework.Interactivity.Features.Equipment solarCellEntity) : base(SolarCellTypeIdentifier, solarCellEntity)
        {
            logger.Debug("Created SolarCell object as type: {0} with orientation {1}.", SolarCellTypeIdentifier, Orientation);
        }
    }
}
