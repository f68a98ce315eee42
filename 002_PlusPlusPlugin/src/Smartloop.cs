/*
 * Equipment for a smartloop duct box. It is created with one SmartloopNode, and Nodes returns the
 * list holding it.
 */
using JalroTix.Framework.Interactivity.Features;
using System.Collections.Generic;

namespace PlusPlusPlugin
{
    internal class Smartloop : Equipment
    {
        private readonly List<Node> nodes = new List<Node>();

        public Smartloop(string type, DuctBox smartloopEntity) : base(type)
        {
            nodes.Add(SmartloopNode = new SmartloopNode(smartloopEntity));
        }

        public SmartloopNode SmartloopNode { get; }

        public override List<Node> Nodes => nodes;
    }
}
