using System;
using JalroTix.Framework.Interactivity.Features;

namespace PlusPlusPlugin
{
    /// <summary>
    /// Class dedicated to adding accessibility to box signs part with region variant, this allows retrieval of part numbers to include region variant.
    /// </summary>
    public class BoxSign
    {
        #region Private Fields

        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        private PartEntry partEntry;
        private string panelName = string.Empty;

        #endregion

        #region Construction

        /// <summary>
        /// Constructor initiating part number for the box sign entity.
        /// </summary>
        /// <param name="partEntry">Part entry of the box sign</param>
        public BoxSign(PartEntry partEntry)
        {
            // partEntry must not be null, because its fields are read straight away for the log.
            this.partEntry = partEntry;
            logger.Debug("Created BoxSign object with partNumber: {0} and description: {1}", this.partEntry.PartNumber, this.partEntry.PartDescription);
        }

        #endregion

        public string Name => panelName;

        public PartEntry PartNumber => partEntry;

        #region Private Functions
        /// <summary>
        /// Method to set the panel and update the part number and related quantity countings for that box sign type
        /// </summary>
        /// <param name="boxSignName">Additional maximum two letter word following '+' to show what switch panel it resides in</param>
        internal void SetBoxSignPanel(string boxSignName, string entityType)
        {
            // A null name changes nothing, so Name stays empty and the slot still counts as free
            // in RagNode.
            if (boxSignName != null)
            {
                panelName = boxSignName;

                if (entityType != "077A")       //Directional sign is excludede to not be considered as a part of box signs (setting the panelname property to anything for groups would likely throw an error - this is easier)
                {
                    // 'ZZ' becomes the RegSignVariant value named PDB_ plus the panel name without
                    // '+', written in two digits; a value of 7 gives "07". Enum.Parse throws when
                    // no member matches, and panelName is already set by then.
                    partEntry.PartNumber = partEntry.PartNumber.Replace("ZZ", ((int)Enum.Parse(typeof(RegSignVariant), string.Format("PDB_{0}", boxSignName.Replace("+", string.Empty)))).ToString("D2"));        //D2 to display with leading zero
                    // Unlike the part number lookup, this modifier key keeps any '+' in the name.
                    partEntry.PartDescription = string.Format(partEntry.PartDescription, ProductReader.Instance.GetDescriptionModifier(string.Format("PDB_{0}", boxSignName)));
                }
                logger.Debug("Added {0} panel to BoxSign object giving partNumber: {1} and description: {2}", boxSignName, partEntry.PartNumber, partEntry.PartDescription);
            }
        } 

        #endregion
    }
}
