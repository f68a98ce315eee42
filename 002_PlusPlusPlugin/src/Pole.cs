using JalroTix.Framework.Interactivity.Features;
using System.Collections.Generic;
using System.Linq;
using FeaturePole = JalroTix.Framework.Interactivity.Features.Pole;

namespace PlusPlusPlugin
{
    /// <summary>
    /// A pole of the cable chain: the equipment mounted on it and the spurs leaving it.
    /// </summary>
    public class Pole : ConnectionPoint
    {
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        public Pole(FeaturePole poleEntity) : base()
        {
            PoleEntity = poleEntity;
            ID = KSProperties.GetPoleNumber(poleEntity);
            // A missing or unreadable POLE_HEIGHT reads as 0.
            KSProperties.TryGetValue(poleEntity, KSProperties.PoleHeight, out double height);
            Height = height;
        }

        public FeaturePole PoleEntity { get; }

        /// <summary>
        /// Pole height (m).
        /// </summary>
        public double Height { get; }

        public List<Equipment> PoleMounts { get; } = new List<Equipment>();

        /// <summary>
        /// Spurs starting at this pole.
        /// </summary>
        public List<Spur> Spurs { get; } = new List<Spur>();

        /// <summary>
        /// The mounts' nodes in mount order, each mount's nodes in its own order.
        /// </summary>
        public IEnumerable<Node> Nodes => PoleMounts.SelectMany(e => e.Nodes);

        public int NodeCount => Nodes.Count();

        /// <summary>
        /// Every pole on the spurs from this pole, including those on spurs of spurs.
        /// </summary>
        public List<Pole> PolesOnSpurs => Spurs.SelectMany(s => s.AllPoles).ToList();

        public double Power => PoleMounts.Sum(e => e.Power);

        public double CurrentRequired => LoadingWorstCase.CurrentRequiredForPole;

        public double MinVoltageRequired => PoleMounts.Select(e => e.MinimumVolts).DefaultIfEmpty(0).Max();

        public double SmartloopSpurCableLength { get; set; }

        public void Add(Equipment equipment) => PoleMounts.Add(equipment);

        public void Add(Spur spur) => Spurs.Add(spur);

        /// <summary>
        /// Gives each spur without a node ID the first node of this pole that can take a spur (a
        /// nearside node, or a RAG node with no PCAT name on a head other than 077A) and that no
        /// other spur names. Smartloops on a smartloop spur take the spur's node ID. Needs the
        /// pole's node identifiers, so it runs after node numbering.
        /// </summary>
        public void AutoConnectSpurs()
        {
            var namedNodes = Spurs.Select(s => s.ID).Where(id => !string.IsNullOrEmpty(id));
            foreach (Spur spur in Spurs.Where(s => string.IsNullOrEmpty(s.ID)))
            {
                Node node = Nodes.FirstOrDefault(n => (n is NearsideNode || (n is RagNode ragNode && string.IsNullOrEmpty(ragNode.PcatName) && KSProperties.GetFeatureType(n.FeatureEntity) != "077A"))
                    && !namedNodes.Contains(n.NodeIdentifier));
                if (node == null)
                {
                    throw new SpurAssociationException(string.Format("No free node on pole {0} can take a spur.", ID));
                }

                if (string.IsNullOrEmpty(node.NodeIdentifier))
                {
                    throw new NodeIDCreationException(string.Format("The node on pole {0} taking a spur has no node ID.", ID));
                }

                spur.UpdateAssociatedNodeID(node.NodeIdentifier);
                logger.Debug("Spur connected to node {0} on pole {1}.", spur.ID, ID);
            }

            foreach (Spur spur in Spurs.Where(s => s.IsSmartloopSpur))
            {
                var ductBoxIds = spur.CableEntity.DirectlyConnectedTo<DuctBox>().Select(d => d.Id).ToList();
                foreach (Smartloop smartloop in PoleMounts.OfType<Smartloop>().Where(s => ductBoxIds.Contains(s.SmartloopNode.FeatureEntity.Id)))
                {
                    smartloop.SmartloopNode.SpurredFrom = spur.ID;
                }
            }
        }
    }
}
