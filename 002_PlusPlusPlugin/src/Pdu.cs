using JalroTix.Framework.Interactivity.Features;
using System;
using System.Linq;

namespace PlusPlusPlugin
{
    /// <summary>
    /// PDU class as type HD80F which inherits from WaitPdu class in which the HD80F type extends this WaitPdu class to cover for the Mech type. 
    /// </summary>
    public class Pdu : WaitPdu
    {
        #region Private Fields
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        private readonly ButtonType buttonType = ButtonType.Mech;

        #endregion


        #region Constants

        public const string PduButtonEntityType = "HD80F";

        #endregion

        #region Construction

        public Pdu(PushButton pduEntity) : base(PduButtonEntityType, pduEntity)
        {
            System.Enum.TryParse(KSProperties.GetProperty<string>(pduEntity, "BUTTON_TYPE"), out buttonType);

            // Only the first part entry with ProductRef "wait-80F" is adjusted. Without one, the
            // part numbers stay unchanged.
            var pduPartEntry = PartNumbers.FirstOrDefault(pn => pn.ProductRef.Equals("wait-80F"));

            if (pduPartEntry != null)
            {
                // The 'Y' placeholder becomes the button type's numeric value. For example, a
                // value of 2 gives "2" here and the modifier key "PDB002". The description must
                // hold a {0} slot.
                pduPartEntry.PartNumber = pduPartEntry.PartNumber.Replace("Y", ((int)buttonType).ToString());
                pduPartEntry.PartDescription = string.Format(pduPartEntry.PartDescription, ProductReader.Instance.GetDescriptionModifier(string.Format("PDB00{0}", (int)buttonType)));
            }

            logger.Debug("Created Pdu object as type: {0}, with button type: {1}.", PduButtonEntityType, buttonType.ToString());
        }

        #endregion
    }
}
