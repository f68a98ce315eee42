/*
 * Reads an AGD detector's name and two option codes from the drawing entity's properties, then
 * fills in that AGD's own part-number entry. It takes the first entry whose ProductRef starts with
 * "agd" and replaces the "Z" and "Y" placeholders with option numbers. It also formats the
 * description template with modifier texts looked up through ProductReader. If there is no such
 * entry, construction fails with MissingProductDataException.
 */
using Autodesk.Windows;
using JalroTix.Framework.Interactivity.Features;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PlusPlusPlugin
{
    public class Agd : Detector
    {
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        private readonly HeimdallVehicleDetectorType vehicleDetectorType;
        private readonly HeimdallAdditionalOptionVariant additionalOption;

        public Agd(string type, JalroTix.Framework.Interactivity.Features.Equipment agdEntity) : base(type, agdEntity)
        {
            Name = KSProperties.GetProperty<string>(agdEntity, "NAME");
            vehicleDetectorType = (HeimdallVehicleDetectorType)KSProperties.GetProperty<int>(agdEntity, "BUTTON_TYPE");
            additionalOption = (HeimdallAdditionalOptionVariant)KSProperties.GetProperty<int>(agdEntity, "BUTTON_TYPE");
            // The entry is changed in place, so later readers of PartNumbers, such as the BoQ
            // table, see the filled-in part number and description.
            var pn = PartNumbers.Where(part => part.ProductRef.StartsWith("agd")).FirstOrDefault();
            if(pn != null)
            {
                var heimdallOption = (int)additionalOption;
                // Every "Z" becomes the option's integer value; for example, option 3 turns each
                // "Z" into "3".
                pn.PartNumber = pn.PartNumber.Replace("Z", heimdallOption.ToString());
                var additionalOptionDescription = string.Empty;
                // Option 0 leaves the suffix empty. Any other option adds a leading space plus the
                // modifier stored under "PDD01" followed by the number, e.g. "PDD013".
                if (heimdallOption != 0)
                {
                    additionalOptionDescription = " " + ProductReader.Instance.GetDescriptionModifier($"PDD01{heimdallOption}");
                }
                // Vehicle AGDs map the detector type to the variant enum by member name.
                // Enum.Parse throws if no member of that name exists.
                if (SubType == "vehicle")
                {
                    // vehicle
                    var detectorType = (HeimdallVehicleDetectorTypeVariant)Enum.Parse(typeof(HeimdallVehicleDetectorTypeVariant), vehicleDetectorType.ToString());
                    pn.PartNumber = pn.PartNumber.Replace("Y", ((int)detectorType).ToString());
                    var description = ProductReader.Instance.GetDescriptionModifier($"PDD00{(int)detectorType}");
                    // The vehicle template is given two arguments (detector description, option
                    // suffix); the pedestrian template below is given only the option suffix.
                    pn.PartDescription = string.Format(pn.PartDescription, description, additionalOptionDescription);
                }
                else
                {
                    // pedestrian
                    pn.PartDescription = string.Format(pn.PartDescription, additionalOptionDescription);
                }
            }
            else
            {
                throw new MissingProductDataException($"Could not find part number for AGD from part numbers read from Product List.");
            }

            

            logger.Debug("Created Agd object as type: {0}, with orientation {1}, name: {2}.", type, Orientation, Name);
        }

        public string Name {get;}


    }
}
