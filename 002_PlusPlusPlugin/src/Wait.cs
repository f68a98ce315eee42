/*
 * Builds a wait push button on top of WaitPdu, then completes its wait part. The BUTTON_TYPE
 * property selects a WaitYTypeVariant, whose number replaces the Y placeholder in the first part
 * whose ProductRef starts with "wait". The part description is then formatted with modifiers from
 * the product data. MissingProductDataException is thrown when no wait part exists.
 */
using JalroTix.Framework.Interactivity.Features;
using NLog;
using System;
using System.Linq;

namespace PlusPlusPlugin
{
    /// <summary>
    /// Represents a Wait button with special behaviour to inherit from WaitPdu and also attempt to bind a correct part number.
    /// </summary>
    public class Wait : WaitPdu
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private readonly ButtonType buttonType = ButtonType.Mech;

        /// <summary>
        /// Initializes a new instance of the <see cref="Wait"/> class.
        /// </summary>
        /// <param name="entityType">The entity type.</param>
        /// <param name="waitEntity">The wait entity.</param>
        public Wait(string entityType, PushButton waitEntity)
            : base(entityType, waitEntity)
        {
            // Parses by exact, case-sensitive member name; a missing property passes null, and the
            // parse fails.
            Enum.TryParse(KSProperties.GetProperty<string>(waitEntity, KSProperties.ButtonType), out buttonType);

            var waitPartEntry = PartNumbers.Where(pn => pn.ProductRef.StartsWith("wait")).FirstOrDefault();

            if (waitPartEntry != null)
            {
                // Each ButtonType reaching here needs a WaitYTypeVariant member of the same name,
                // or Enum.Parse throws.
                var buttonTypeVariant = (WaitYTypeVariant)Enum.Parse(typeof(WaitYTypeVariant), this.buttonType.ToString());
                waitPartEntry.PartNumber = waitPartEntry.PartNumber.Replace("Y", ((int)buttonTypeVariant).ToString());

                string descriptionModifier;
                string engDescriptionModifier = string.Empty;
                // Bilingual types take a "PDW00n" modifier from the variant number and no English
                // suffix. Other types use "PDW000" plus a bracketed "PDB00n" modifier, e.g.
                // variant 2 looks up "PDB002".
                if (this.buttonType == ButtonType.EngWelsh || this.buttonType == ButtonType.WelshEng)
                {
                    descriptionModifier = ProductReader.Instance.GetDescriptionModifier(string.Format("PDW00{0}", (int)buttonTypeVariant));
                }
                else
                {
                    descriptionModifier = ProductReader.Instance.GetDescriptionModifier("PDW000");
                    engDescriptionModifier = " (" + ProductReader.Instance.GetDescriptionModifier(string.Format("PDB00{0}", (int)buttonTypeVariant)) + ")";
                }

                waitPartEntry.PartDescription = string.Format(waitPartEntry.PartDescription, descriptionModifier, engDescriptionModifier);
            }
            else
            {
                throw new MissingProductDataException("Could not find part number for Wait from part numbers read from Product List.");
            }

            logger.Debug("Created Wait object as type: {0}, with button type: {1}.", entityType, this.buttonType.ToString());
        }
    }
}
