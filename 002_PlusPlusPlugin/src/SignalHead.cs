/*
 * Builds a signal head from its product type and the signal feature. It reads orientation, backing
 * boards, hood type and the secondary flag from the feature, creates one or two RagNodes, and then
 * reshapes the inherited part list. That covers LLCS placeholder substitution, remote box sign
 * parts, box sign allocation to the nodes, backboard removal and hood parts. Nodes must exist
 * before allocation, which throws BoxSignAllocationException when no node accepts a sign. Power is
 * then derived from the LLCS type or the remote box sign count.
 */
using JalroTix.Framework.Interactivity.Features;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PlusPlusPlugin
{
    public class SignalHead : Equipment
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private int numberOfAspects;
        private List<Node> nodes = new List<Node>();
        private bool backingBoards;
        private int hoodType;
        private bool isSecondaryHead;
        /// <summary>
        /// Incremented for each non-blank BSn_REMOTE; Power adds one HR003 accessory power per
        /// count.
        /// </summary>
        private int noOfRemoteBoxSigns;
        /// <summary>
        /// Read only for type 077A; otherwise it stays null, which selects the plain box sign path.
        /// </summary>
        private string llcsBoxSignType;

        public SignalHead(string type, Signal signalEntity)
            : base(type)
        {
            this.numberOfAspects = ProductReader.Instance.GetNumberOfAspects(type);
            // The feature stores a Cartesian angle, converted here to a compass direction, e.g. 0
            // becomes 90.
            this.Orientation = ConvertCartesianAngleToDirection(KSProperties.GetProperty<double>(signalEntity, KSProperties.SignalHeadOrientation));
            this.backingBoards = KSProperties.GetProperty<bool>(signalEntity, KSProperties.BackingBoards);
            // Stays a raw int and is cast to TrafficHoodType or PedHoodType below, depending on
            // Type.
            this.hoodType = KSProperties.GetProperty<int>(signalEntity, KSProperties.HoodType);
            this.isSecondaryHead = KSProperties.GetProperty<bool>(signalEntity, KSProperties.IsSecondaryHead);
            if (type == "077A")
            {
                signalEntity.TryGetValue(KSProperties.LlcsBoxSign, out this.llcsBoxSignType);
            }

            if (!string.IsNullOrEmpty(this.llcsBoxSignType))
            {
                // Edits the first part whose ProductRef starts with "signalHead-77A" in place,
                // filling the Y and Z placeholders and formatting its description. For example,
                // "RO" replaces Y with 1 and Z with 3. An LLCS value not listed leaves the part
                // unchanged.
                var llcsPartEntry = PartNumbers.Where(pn => pn.ProductRef.StartsWith("signalHead-77A")).FirstOrDefault();

                if (llcsPartEntry != null)
                {
                    switch (this.llcsBoxSignType)
                    {
                        case "AO":
                            llcsPartEntry.PartNumber = llcsPartEntry.PartNumber.Replace("Y", "1");
                            llcsPartEntry.PartNumber = llcsPartEntry.PartNumber.Replace("Z", "2");
                            llcsPartEntry.PartDescription = string.Format(llcsPartEntry.PartDescription, " + Ahead Only (4 aspect)");
                            break;
                        case "RO":
                            llcsPartEntry.PartNumber = llcsPartEntry.PartNumber.Replace("Y", "1");
                            llcsPartEntry.PartNumber = llcsPartEntry.PartNumber.Replace("Z", "3");
                            llcsPartEntry.PartDescription = string.Format(llcsPartEntry.PartDescription, " + Right Only (4 aspect)");
                            break;
                        case "LO":
                            llcsPartEntry.PartNumber = llcsPartEntry.PartNumber.Replace("Y", "1");
                            llcsPartEntry.PartNumber = llcsPartEntry.PartNumber.Replace("Z", "4");
                            llcsPartEntry.PartDescription = string.Format(llcsPartEntry.PartDescription, " + Left Only (4 aspect)");
                            break;
                        case "NRT":
                            llcsPartEntry.PartNumber = llcsPartEntry.PartNumber.Replace("Y", "1");
                            llcsPartEntry.PartNumber = llcsPartEntry.PartNumber.Replace("Z", "5");
                            llcsPartEntry.PartDescription = string.Format(llcsPartEntry.PartDescription, " + No Right Turn (4 aspect)");
                            break;
                        case "NLT":
                            llcsPartEntry.PartNumber = llcsPartEntry.PartNumber.Replace("Y", "1");
                            llcsPartEntry.PartNumber = llcsPartEntry.PartNumber.Replace("Z", "6");
                            llcsPartEntry.PartDescription = string.Format(llcsPartEntry.PartDescription, " + No Left Turn (4 aspect)");
                            break;
                        case "N/A":
                            llcsPartEntry.PartNumber = llcsPartEntry.PartNumber.Replace("Y", "0");
                            llcsPartEntry.PartNumber = llcsPartEntry.PartNumber.Replace("Z", "1");
                            llcsPartEntry.PartDescription = string.Format(llcsPartEntry.PartDescription, "(3 aspect)");
                            break;
                    }
                }
            }

            // Only counts of 1 and 2 are distinguished: 0 creates no nodes, so any box sign part
            // then throws, and any other positive count gives one node.
            if (this.NumberOfNodes > 0)
            {
                this.nodes.Add(new RagNode(signalEntity, this.Orientation));
            }

            if (this.NumberOfNodes == 2)
            {
                this.nodes.Add(new RagNode(signalEntity, this.Orientation, secondaryNode: true));
            }

            // Work out how many box signs required and allocate them to the nodes
            for (var boxSignId = 1; boxSignId <= 9; boxSignId++)
            {
                // Checks ids 1 to 9. Each non-blank BSn_REMOTE appends the "091" parts and counts
                // one remote box sign.
                if (!string.IsNullOrWhiteSpace(KSProperties.GetRemoteBoxSignName(signalEntity, boxSignId)))
                {
                    this.PartNumbers.AddRange(ProductReader.Instance.GetEquipmentParts("091"));
                    noOfRemoteBoxSigns++;
                }
            }
   
            // For LLCS heads the 77A part itself is allocated as a box sign, and none is allocated
            // for "N/A". Every other head allocates each part whose ProductRef starts with
            // "boxSign".
            if (!string.IsNullOrEmpty(this.llcsBoxSignType))
            {
                if (this.llcsBoxSignType != "N/A")
                {
                    this.CreateAndAllocateBoxSigns(this.PartNumbers.Where(pn => pn.ProductRef.StartsWith("signalHead-77A")));
                }
            }
            else
            {
                this.CreateAndAllocateBoxSigns(this.PartNumbers.Where(pn => pn.ProductRef.StartsWith("boxSign")));
            }
            // BACKING_BOARDS false, or unreadable (read as false), removes every part whose
            // ProductRef starts with "backboard".
            if (!this.backingBoards)
            {
                this.PartNumbers.RemoveAll((pn) => pn.ProductRef.StartsWith("backboard"));
            }

            // Hood parts are added once per aspect, so a 3-aspect head with HH001 gets three
            // entries. Default resolves by IS_SECONDARY_HEAD. Enumerable.Repeat repeats the same
            // PartEntry instance.
            if (this.Type == "traffic")
            {
                // Add hood types
                TrafficHoodType trafficHoodType = (TrafficHoodType)hoodType;
                if (trafficHoodType != TrafficHoodType.None)
                {
                    if (trafficHoodType == TrafficHoodType.Special)
                    {
                        this.PartNumbers.AddRange(Enumerable.Repeat(new PartEntry("N/A", "Special Traffic Hoods", "Special Traffic Hoods Required"), this.numberOfAspects));
                    }
                    else
                    {
                        if (trafficHoodType == TrafficHoodType.Default)
                        {
                            // Determine Default Hood Type
                            if (KSProperties.GetProperty<bool>(signalEntity, KSProperties.IsSecondaryHead) == true)
                            {
                                trafficHoodType = TrafficHoodType.HH002; // Default Secondary
                            }
                            else
                            {
                                trafficHoodType = TrafficHoodType.HH001; // Default Primary
                            }
                        }
                        this.PartNumbers.AddRange(Enumerable.Repeat(ProductReader.Instance.GetEquipmentAccessoryPart(trafficHoodType.ToString()), this.numberOfAspects));
                    }
                }
            }
            else if (this.Type == "farside" || this.Type == "countdown")
            {
                // Farside and countdown heads read the same HOOD_TYPE integer as PedHoodType;
                // other types add no hood parts.
                var pedHoodType = (PedHoodType)hoodType;
                if (pedHoodType != PedHoodType.None)
                {
                    if (pedHoodType == PedHoodType.Special)
                    {
                        this.PartNumbers.AddRange(Enumerable.Repeat(new PartEntry("N/A", "Special Ped Hoods", "Special Traffic Ped Required"), this.numberOfAspects));
                    }
                    else
                    {
                        this.PartNumbers.AddRange(Enumerable.Repeat(ProductReader.Instance.GetEquipmentAccessoryPart(pedHoodType.ToString()), this.numberOfAspects));
                    }
                }
            }

            logger.Debug("Created SignalHead object as type: {0} with {1} aspects, {2} RAG nodes, orientation: {3} and backing boards: {4}.",
                type, this.numberOfAspects, this.NumberOfNodes, this.Orientation, this.backingBoards);
        }

        /// <summary>
        /// The five listed LLCS types replace base power with 077A power plus the 3-to-4 aspect
        /// difference and ignore remote box signs. Otherwise each remote box sign adds one HR003
        /// accessory power, e.g. two remote signs add twice that.
        /// </summary>
        public override double Power
        {
            get
            {
                if (this.llcsBoxSignType == "AO" || this.llcsBoxSignType == "RO" || this.llcsBoxSignType == "LO" || this.llcsBoxSignType == "NRT" || this.llcsBoxSignType == "NLT")
                {
                    return ProductReader.Instance.GetEquipmentPower("077A") + ProductReader.LLCS3To4AspectPowerDifference; // 77A + 3W
                }
                else
                {
                    return base.Power + (ProductReader.Instance.GetEquipmentAccessoryPower("HR003") * noOfRemoteBoxSigns);
                }
            }
        }

        public override bool IsSecondaryEquipment => this.isSecondaryHead;

        /// <summary>
        /// Builds a new list on each read; the constructor adds only RagNodes, so every entry
        /// casts.
        /// </summary>
        public List<RagNode> RagNodes
        {
            get
            {
                List<RagNode> ragNodes = new List<RagNode>();

                this.nodes.ForEach(node => ragNodes.Add(node as RagNode));

                return ragNodes;
            }
        }

        /// <summary>
        /// Returns the live list, so callers' changes affect this head.
        /// </summary>
        public override List<Node> Nodes => this.nodes;

        public static double ConvertCartesianAngleToDirection(double cartesianAngle)
        {
            // Cartesian angle starts at East and goes CCW
            // Direction starts at North and goes CW
            // 450 - cartesian = direction
            var direction = 450 - cartesianAngle;

            // e.g. 90 gives 360, folded to 0, and 270 gives 180. Inputs above 450 give negative
            // results, which are left as they are.
            if (direction >= 360)
            {
                direction -= 360;
            }

            return direction;
        }

        /// <summary>
        /// Offers the panel to each node in order and stops at the first that accepts it. It throws
        /// if none does, including when the head has no nodes.
        /// </summary>
        public void AddBoxSignPanel(string panelName)
        {
            bool success = false;
            BoxSign boxSign = null;
            foreach (Node node in this.nodes)
            {
                if ((node as RagNode).TryAddBoxSignPanel(panelName, out boxSign, this.EntityType))
                {
                    success = true;
                    logger.Debug("BoxSign {0} added to SignalHead type: {1}.", panelName, this.EntityType);
                    break;
                }
            }

            if (!success)
            {
                throw new BoxSignAllocationException("There are not enough Box Signs to support the required Box Sign screen on this head. The Product List may be out of date.");
            }
        }

        /// <summary>
        /// Each part becomes one BoxSign, offered to the nodes in order (primary before secondary)
        /// until one TryAddBoxSign accepts it. One that fits nowhere throws, and signs already
        /// placed stay allocated.
        /// </summary>
        private void CreateAndAllocateBoxSigns(IEnumerable<PartEntry> partEntries)
        {
            foreach (PartEntry partEntry in partEntries)
            {
                bool success = false;
                var boxSign = new BoxSign(partEntry);

                foreach (Node node in this.nodes)
                {
                    if ((node as RagNode).TryAddBoxSign(boxSign))
                    {
                        success = true;
                        logger.Debug("BoxSign {0} added to SignalHead type: {1}.", boxSign.Name, this.EntityType);
                        break;
                    }
                }

                if (!success)
                {
                    throw new BoxSignAllocationException("There are not enough RAG nodes to support the required Box Signs for this head. The Product List may be out of date.");
                }
            }
        }
    }
}
