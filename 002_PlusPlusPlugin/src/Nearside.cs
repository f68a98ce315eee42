/*
 * Builds a nearside push-button unit and its list of nodes, chosen by the entity type string: a
 * combined unit with a wait PDU node, a nearside with a separate PDU, or the signal alone. For the
 * combined type it reads the button type property and writes it into the matching part number and
 * description. For the separate PDU it takes the PDU's nodes and its first part number.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using JalroTix.Framework.Interactivity.Features;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PlusPlusPlugin
{
    public class Nearside : Pedestrian
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Starts as Mech, but Enum.TryParse overwrites it with the enum's default value when the
        /// property fails to parse.
        /// </summary>
        private ButtonType buttonType = ButtonType.Mech;
        private List<Node> nodes = new List<Node>();

        public Nearside(string entityType, PushButton nearsideEntity) : base(entityType, nearsideEntity)
        {
            nodes.Add(NearsideNode = new NearsideNode(nearsideEntity, Orientation, this));
            if (WaitPduNodeRequired)
            {
                WaitPduNode = new WaitPduNode(nearsideEntity, Orientation);
                nodes.Add(WaitPduNode);

                Enum.TryParse(KSProperties.GetProperty<string>(nearsideEntity, "BUTTON_TYPE"), out buttonType);

                var waitPduPartEntry = this.PartNumbers.Where(pn => pn.ProductRef.StartsWith("nearside")).FirstOrDefault();

                if (waitPduPartEntry != null)
                {
                    //we're changing the part number for the nearside + pdu node and also the description on the shared signal base.
                    waitPduPartEntry.PartNumber = waitPduPartEntry.PartNumber.Replace("Y", ((int)buttonType).ToString());
                    // Each "Y" in the part number becomes the button type's integer, and that
                    // integer also keys the description modifier; for example, value 2 gives
                    // "PDB002". The modifier fills the description's {0} placeholder.
                    var descriptionModifier = ProductReader.Instance.GetDescriptionModifier(string.Format("PDB00{0}", ((int)buttonType)));
                    waitPduPartEntry.PartDescription = string.Format(waitPduPartEntry.PartDescription, descriptionModifier);
                }

                logger.Debug("Created a combined nearside object as type: {0}, with button type: {1} and orientation: {2}.", entityType, buttonType.ToString(), Orientation);
            }
            else if (PduRequired)
            {
                logger.Debug("Created a nearside and separate PDU object as type: {0}, with orientation: {1}.", entityType, Orientation);
                Pdu = new Pdu(nearsideEntity);
                nodes.AddRange(Pdu.Nodes);
                // Overwrites the second part entry, so the base part list needs at least two
                // entries.
                PartNumbers[1] = Pdu.PartNumbers.First();
            }
            else
            {
                logger.Debug("Created nearside (signal only) object as type: {0}, with orientation: {1}.", entityType, Orientation);
            }
        }

        /// <summary>
        /// Requires an exact, case-sensitive match on the entity type.
        /// </summary>
        public bool WaitPduNodeRequired { get => Type.Equals("nearside+pdunode"); } 
        public bool PduRequired { get => Type.Equals("nearside+pdu"); } 
        public NearsideNode NearsideNode { get; }
        public WaitPduNode WaitPduNode { get; }
        public Pdu Pdu { get; }
        public override List<Node> Nodes { get => nodes; }

    }
}
