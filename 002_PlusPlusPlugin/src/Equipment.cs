/*
 * Abstract base for equipment built from a product-type key: the constructor looks up type,
 * subtype, node type, parts, power and node count through ProductReader.Instance, fixes minimum
 * volts to a shared default, and logs the result at debug level. Subclasses set Orientation and
 * may override Nodes, Power and IsSecondaryEquipment.
 */
using NLog;
using System.Collections.Generic;

namespace PlusPlusPlugin
{
    public abstract class Equipment
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Kept private behind the virtual Power, so an override can build on base.Power while
        /// still reaching this product value.
        /// </summary>
        private double power;

        public Equipment(string entityType)
        {
            this.EntityType = entityType;
            this.Type = ProductReader.Instance.GetEquipmentType(entityType);
            this.SubType = ProductReader.Instance.GetEquipmentSubType(entityType);
            this.NodeType = ProductReader.Instance.GetEquipmentNodeType(entityType);
            this.PartNumbers = ProductReader.Instance.GetEquipmentParts(entityType);
            this.power = ProductReader.Instance.GetEquipmentPower(entityType);
            // Not looked up per type: every instance takes the shared default.
            this.MinimumVolts = ProductReader.MinimumVoltsDefault;
            this.NumberOfNodes = ProductReader.Instance.GetEquipmentNumberOfNodes(entityType);

            logger.Debug("Created Equipment object as type: {0}, power: {1}, min volts: {2}, no. nodes: {3}, node type: {4}",
                this.EntityType, power, this.MinimumVolts, this.NumberOfNodes, this.NodeType);

            logger.Debug("Associated Parts:");

            foreach (var partEntry in this.PartNumbers)
            {
                logger.Debug($"Part {partEntry.PartNumber}: Description: {partEntry.PartDescription}");
            }
        }

        public string EntityType { get; }

        public string Type { get; }

        public string SubType { get; }

        public string NodeType { get; }

        /// <summary>
        /// The constructor replaces this empty list with the one ProductReader returns, and
        /// subclasses then add to or remove from it.
        /// </summary>
        public List<PartEntry> PartNumbers { get; } = new List<PartEntry>();

        /// <summary>
        /// Returns a new empty list on each read, so additions are lost; subclasses that hold nodes
        /// override it.
        /// </summary>
        public virtual List<Node> Nodes => new List<Node>();

        public virtual double Power => this.power;

        public double MinimumVolts { get; }

        public int NumberOfNodes { get; }

        /// <summary>
        /// Stays 0 unless a subclass assigns it.
        /// </summary>
        public double Orientation { get; protected set; }

        public virtual bool IsSecondaryEquipment => false;
    }
}
