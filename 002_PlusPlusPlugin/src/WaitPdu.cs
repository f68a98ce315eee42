/*
 * Base for pedestrian units built around a wait PDU: the constructor creates one WaitPduNode from
 * the push-button entity and its orientation, and Nodes exposes that one-node list.
 */
using Autodesk.AutoCAD.Geometry;
using JalroTix.Framework.Interactivity.Features;
using NLog;
using System.Collections.Generic;

namespace PlusPlusPlugin
{
    public abstract class WaitPdu : Pedestrian
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();
        private List<Node> nodes = new List<Node>();

        public WaitPdu(string entityType, PushButton waitPduEntity) : base(entityType, waitPduEntity)
        {
            this.WaitPduNode = new WaitPduNode(waitPduEntity, Orientation);
            nodes.Add(this.WaitPduNode);

            logger.Debug("Created Pdu object as type: {0}, with orientation {1}.", entityType, Orientation);
        }

        public WaitPduNode WaitPduNode { get; }
        public override List<Node> Nodes { get => nodes; }
    }

}
