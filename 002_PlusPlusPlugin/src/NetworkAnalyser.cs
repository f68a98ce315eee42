/*
 * Checks a drawn signal network and turns it into an in-memory model of arms, spurs, poles and
 * nodes, starting from one controller entity. Analyse sets the logging state, gathers the cables
 * whose first vertex is at the cabinet, and repairs pole-to-cable links. It then runs the
 * pre-checks, builds each arm through BuildCableChain (which recurses into spurs), assigns node
 * identifiers and runs the post-checks. If a version is given, it stamps that version on the
 * result. All stages add to one shared issueHandler, and after each stage an issue at Warning
 * level or above stops the run and sets the cabinet to null. The build methods share the cabinet
 * field and the two node order counters, so they must run in the order Analyse calls them.
 */
using System;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Media.Media3D;
using System.Linq;
using System.Collections.Generic;
using JalroTix.Framework.Interactivity.Features;
using JalroTix.Framework.Interactivity;
using JalroTix.Framework.Interactivity.Core;
using System.Text.RegularExpressions;
using NLog;
using FeaturePole = JalroTix.Framework.Interactivity.Features.Pole;
using FeatureCable = JalroTix.Framework.Interactivity.Features.Cable;
using FeatureEquipment = JalroTix.Framework.Interactivity.Features.Equipment;

namespace PlusPlusPlugin
{
    /// <summary>
    /// Analyses the current drawing to check network integrity and collate all data ready for line drawings and instruction sequences.
    /// </summary>
    public class NetworkAnalyser
    {
        /// <summary>
        /// Collects the issues raised by every check and build step. Analyse reads its Checks level
        /// after each stage to decide whether to stop, and calls DisplayIssues once at the end of
        /// each run.
        /// </summary>
        private readonly NetworkIssueHandler issueHandler = NetworkIssueHandler.CreateNewInstance();
        /// <summary>
        /// Selects pole equipment that carries nodes: any Signal or PushButton, plus features whose
        /// runtime type is exactly FeatureEquipment (subclasses fail the GetType test). Features
        /// with alias "Type 091" are left out because remoteBoxSignFeatures handles them.
        /// </summary>
        private readonly Func<Feature, bool> featuresWithNodes = f =>
                f.Alias != "Type 091" && (f is Signal || f.GetType() == typeof(FeatureEquipment) || f is PushButton);

        /// <summary>
        /// Matches the features handled as remote box signs. CheckFeatures sends these to
        /// CheckRemoteBoxSigns, and BuildSignal and BuildPole match the same alias.
        /// </summary>
        private readonly Func<Feature, bool> remoteBoxSignFeatures = (f) => f.Alias == "Type 091";

        /// <summary>
        /// Shared by every instance. Analyse switches NLog logging on or off globally through
        /// LogManager before it logs anything, so this logger's output follows the cabinet's
        /// logging property.
        /// </summary>
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Gets the build version of the network.
        /// </summary>
        public static int VersionToBuild { get; private set; }

        /// <summary>
        /// Added once to the first cable segment of each arm or spur, and once to the closing
        /// segment of a ring. It is in the same length units as cable.DistanceTo and the pole
        /// heights.
        /// </summary>
        private const int SpareCable = 3;

        /// <summary>
        /// Replaced by a new Cabinet at the start of each Analyse call and set to null when the
        /// analysis fails. FindCables reads cabinet.CabinetEntity, so it must be assigned before
        /// any cables are gathered.
        /// </summary>
        private Cabinet cabinet;
        /// <summary>
        /// Order number for the next pole on the arm being built. BuildArm resets it to 1, and
        /// BuildCableChain gives it to every node on a pole and then increments it.
        /// </summary>
        private int nodeOrderIdMainCable = 1;
        /// <summary>
        /// Order number for the next pole on a spur. BuildSpur resets it to 1, and BuildCableChain
        /// increments it once for each pole built along a spur cable.
        /// </summary>
        private int nodeOrderIdSpurCable = 1;

        /// <summary>
        /// Parses the cabling starting at the specified cabinet entity.
        /// </summary>
        /// <param name="cabinetEntity">The cabinet entity.</param>
        /// <param name="versionToBuild">The version to build.</param>
        /// <returns>A <see cref="Cabinet"/> object containing the parsed data.</returns>
        public Cabinet Analyse(Controller cabinetEntity, int versionToBuild = 0)
        {
            // The cabinet's logging property controls NLog for the whole process. Each toggle is
            // called only when the current state differs from the wanted one, so repeated analyses
            // don't issue redundant enable or disable calls.
            if (KSProperties.GetLoggingEnabled(cabinetEntity))
            {
                if (!LogManager.IsLoggingEnabled())
                {
                    LogManager.EnableLogging();
                }
            }
            else
            {
                if (LogManager.IsLoggingEnabled())
                {
                    LogManager.DisableLogging();
                }
            }
            // Logged after the logging state is set, so this message and all later ones follow the
            // cabinet's setting.
            logger.Debug("Analysing cabinet... for version {0}.", versionToBuild);

            // Static, so every analyser instance and any other reader of the property sees the
            // version of the most recent run. It is set before anything is built.
            VersionToBuild = versionToBuild;
            // Created before the cable search because both FindCables overloads compare cable
            // vertices against cabinet.CabinetEntity.
            cabinet = new Cabinet(CabinetIdentifier.Main, cabinetEntity);
            // Gathers the arm cables: those whose vertex 0 is at this cabinet. It is passed by ref
            // to FindCables, which skips cables already in the list.
            var network = new List<FeatureCable>();

            logger.Debug("Finding cables associated with the ducting attached to the cabinet.");

            // Ducts attached straight to the cabinet are searched without an alias filter. Only
            // the cables inside them must have alias "Cable Plus".
            foreach (Duct duct in cabinetEntity.DirectlyConnectedTo<Duct>())
            {
                FindCables(ref network, duct);
            }

            // Ducts reached through a duct box must themselves have alias "Cable Plus" (see
            // FindCables(DuctBox)). A cable reachable by both routes is still added once.
            foreach (DuctBox ductBox in cabinetEntity.DirectlyConnectedTo<DuctBox>())
            {
                FindCables(ref network, ductBox);
            }

            // With no arm cables there is nothing to build. A Required issue is added and the
            // method returns null after the issues are displayed.
            if (network.Count > 0)
            {
                logger.Debug("{0} cables found.", network.Count);

                // Runs before PreChecks because the cabling and spur checks rely on
                // GetPhysicallyConnectedCables. This step can add or remove those pole-to-cable
                // links.
                AutoConnectPolesAndCables();

                // The pre-checks look at every cable, pole and smartloop in the drawing, not only
                // those reachable from this cabinet.
                PreChecks();

                // IssueLevel is compared by order, so any issue at Warning level or at a level
                // ordered above it stops the build before any model objects are created.
                if (issueHandler.Checks >= IssueLevel.Warning)
                {
                    cabinet = null;
                }
                else
                {
                    // BuildNetwork builds every arm and returns the result of
                    // cabinet.ProcessConnections. A false result discards the cabinet even if no
                    // issue was raised.
                    if (BuildNetwork(network))
                    {
                        // BuildCableChain raises issues while it builds (smartloop mixing, spare
                        // cable, spur capacity, cable lengths), so the level is checked again
                        // before the node identifiers are assigned.
                        if (issueHandler.Checks >= IssueLevel.Warning)
                        {
                            cabinet = null;
                        }
                        else
                        {
                            // Identifiers can only be assigned once every pole and node exists.
                            // They must be set before PostChecks, which compares spur IDs with
                            // node identifiers.
                            CheckAndUpdateNodeIDsAndSpurAssociations();

                            // The post-checks read the built model: cabinet metadata, voltage,
                            // spur association and node limits per arm.
                            PostChecks();

                            if (issueHandler.Checks >= IssueLevel.Warning)
                            {
                                cabinet = null;
                            }
                            else
                            {
                                // A version of 0 (the default) means no versioning, so nothing is
                                // stamped and no node identifiers are recorded on the cabinet
                                // entity.
                                if (versionToBuild != 0)
                                {
                                    VersionBuildData(versionToBuild);
                                }
                            }
                        }
                    }
                    else
                    {
                        cabinet = null;
                    }
                }
            }
            else
            {
                cabinet = null;
                issueHandler.AddIssue("No Cables Found", "No cables were found within the ducting connected to the cabinet.", IssueLevel.Required, logger);
            }

            // Called on every path, including early failures, so the user sees all issues gathered
            // during this run.
            issueHandler.DisplayIssues();

            // Null whenever an abort condition was hit. Otherwise it is the fully built and
            // checked cabinet.
            return cabinet;
        }

        #region Entity Building

        /// <summary>
        /// Builds a Signal object from the signal head entity.
        /// </summary>
        /// <param name="pole">The pole.</param>
        /// <param name="signalEntity">The signal entity.</param>
        private static void BuildSignal(Pole pole, Signal signalEntity)
        {
            // The feature type decides how box signs are read. Type "077A" reads only slot 1, with
            // "N/A" meaning none. Every other type reads slots 1 to 9, both local and remote.
            string type = KSProperties.GetFeatureType(signalEntity);
            var signalHead = new SignalHead(type, signalEntity);
            pole.Add(signalHead);
            // Build all associated box signs with the signal head.
            if (type == "077A")
            {
                // Only Type077A uses Box Sign 1 for a direction based box sign.
                string boxSignName1 = KSProperties.GetBoxSignName(signalEntity, 1);
                if (boxSignName1 != "N/A")
                {
                    signalHead.AddBoxSignPanel(boxSignName1);
                }
            }
            else
            {
                // A null name means the slot is absent. An empty string is still added as a panel
                // here; CheckRagNodeSignals reports empty names as an issue.
                for (int index = 1; index <= 9; index++)
                {
                    var boxSignName = KSProperties.GetBoxSignName(signalEntity, index);
                    if (boxSignName != null)
                    {
                        signalHead.AddBoxSignPanel(boxSignName);
                    }

                    // A remote name names a remote box sign entity. A panel is added only if some
                    // "Type 091" signal in the drawing has a matching NODE_NAME.
                    var remoteBoxSignName = KSProperties.GetRemoteBoxSignName(signalEntity, index);
                    if (!string.IsNullOrWhiteSpace(remoteBoxSignName))
                    {
                        // Search for a matching remote box sign in the document.
                        IEnumerable<Signal> remoteBoxSigns = new Interaction().GetAllFeatures<Signal>().Where(n => n.Alias == "Type 091");
                        foreach (Signal boxSignEntity in remoteBoxSigns)
                        {
                            if (KSProperties.TryGetValue(boxSignEntity, "NODE_NAME", out string remoteBoxSignNameCheck) && remoteBoxSignNameCheck == remoteBoxSignName)
                            {
                                // The panel name comes from the remote entity's box sign at the
                                // same slot index as the head's remote reference. For example, a
                                // reference in slot 2 reads the remote entity's box sign 2.
                                signalHead.AddBoxSignPanel(KSProperties.GetBoxSignName(boxSignEntity, index));
                                break;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds a Smartloop object from the smartloop equipment entity.
        /// </summary>
        /// <param name="smartloopEntity">The smartloop entity.</param>
        /// <param name="startFeature">The feature the smartloop is starting directly connected from.</param>
        /// <returns>A <see cref="Smartloop"/> node.</returns>
        private static Smartloop BuildSmartloop(DuctBox smartloopEntity, Feature startFeature = null)
        {
            // Every smartloop built here gets the same fixed name "SL1". Its pole number depends
            // on the kind of start feature, as the following comment describes.
            var smartloop = new Smartloop("SL1", smartloopEntity);
            // A start at a pole takes its pole number, and a start at a controller uses "0". Any
            // other start feature leaves the pole number unset.
            if (startFeature is FeaturePole)
            {
                smartloop.SmartloopNode.PoleNumber = KSProperties.GetPoleNumber(startFeature);
            }
            else if (startFeature is Controller)
            {
                smartloop.SmartloopNode.PoleNumber = "0";
            }
            return smartloop;
        }

        /// <summary>
        /// Builds a PED Nearside or Wait/PDU object from the ped equipment entity.
        /// </summary>
        /// <param name="pole">The pole.</param>
        /// <param name="pedEntity">The ped entity.</param>
        private static void BuildPedEquipment(Pole pole, PushButton pedEntity)
        {
            // The raw feature type is looked up in the ProductReader catalog. The equipment type
            // it returns, not the feature's class, decides which model object is added to the
            // pole.
            string type = KSProperties.GetFeatureType(pedEntity);
            string equipmentType = ProductReader.Instance.GetEquipmentType(type);

            switch (equipmentType)
            {
                // All three nearside variants become a plain Nearside. Whether it needs a Wait/PDU
                // node or a PDU is read from the Nearside itself (see CheckNearsides and the
                // identifier step).
                case "nearside":
                case "nearside+pdunode":
                case "nearside+pdu":
                    var nearside = new Nearside(type, pedEntity);
                    pole.Add(nearside);
                    break;
                case "pdu":
                    // Only the subtypes "wait" and "pdu" are handled. Any other subtype of a "pdu"
                    // equipment type adds nothing to the pole and logs nothing.
                    var pduSubType = ProductReader.Instance.GetEquipmentSubType(type);
                    switch (pduSubType)
                    {
                        case "wait":
                            var waitPdu = new Wait(type, pedEntity);
                            pole.Add(waitPdu);
                            break;
                        case "pdu":
                            var pdu = new Pdu(pedEntity);
                            pole.Add(pdu);
                            break;
                    }
                    break;
                default:
                    // Unknown equipment types are only logged. The pole gets no node for them, and
                    // no issue is raised here.
                    logger.Error("Unknown node type for Ped equipment {0}, Type: {1}", type, equipmentType);
                    break;
            }
        }

        /// <summary>
        /// Builds an AGD or Detector object from the detector equipment entity.
        /// </summary>
        /// <param name="pole">The pole.</param>
        /// <param name="detectorEntity">The detector entity.</param>
        private static void BuildDetector(Pole pole, FeatureEquipment detectorEntity)
        {
            string type = KSProperties.GetFeatureType(detectorEntity);
            Detector detector;

            // Type "PEC" becomes a SolarCell and every other detector type becomes an Agd.
            // BuildPole calls this only for equipment whose alias contains "detector" or "pec".
            if (type == "PEC")
            {
                detector = new SolarCell(detectorEntity);
            }
            else
            {
                detector = new Agd(type, detectorEntity);
            }

            pole.Add(detector);
        }

        #endregion Entity Building

        /// <summary>
        /// Walks sub-cabinets, CICs, arms and poles. For each pole it checks node names per phase
        /// and solar cell counts, assigns identifiers of the form poleID_phase_n to unversioned
        /// nodes, checks detector input names across the whole network, and auto-connects spurs.
        /// </summary>
        private void CheckAndUpdateNodeIDsAndSpurAssociations()
        {
            // Identifiers already recorded as used. A new identifier is never one of these, so
            // nodes numbered in earlier versions keep their numbers without clashing.
            List<string> usedIdentifiers = cabinet.UsedNodeIdentifiers;
            // Maps each detector input name to the (pole ID, phase) of its first use. It is shared
            // across every pole, arm and cabinet in the walk, so duplicates are found
            // network-wide.
            Dictionary<string, Tuple<string, string>> detectorNames = new Dictionary<string, Tuple<string, string>>(); // dictionary for storing detector name clashes.

            foreach (Cabinet subCabinet in cabinet.Cabinets)
            {
                foreach (Cic cic in subCabinet.Cics)
                {
                    foreach (Arm arm in cic.Connections)
                    {
                        foreach (Pole pole in arm.AllPoles)
                        {
                            // Per pole only. phaseNodeCounts starts each phase at 1 and is later
                            // used as the next number to try for that phase. phaseNodeNames lists
                            // the node names seen under each phase.
                            var phaseNodeCounts = new Dictionary<string, int>();
                            var phaseNodeNames = new Dictionary<string, List<string>>();
                            foreach (Node node in pole.Nodes)
                            {
                                if (!phaseNodeCounts.ContainsKey(node.Phase))
                                {
                                    phaseNodeNames.Add(node.Phase, new List<string> { node.NodeName });
                                    phaseNodeCounts.Add(node.Phase, 1);
                                }
                                else
                                {
                                    // Both dictionaries gain a key together on the first node of a
                                    // phase, so the lookup always finds a list here.
                                    phaseNodeNames.TryGetValue(node.Phase, out List<string> value);
                                    value.Add(node.NodeName);
                                }
                            }

                            // check for node name uniqueness for phases with more than one node.
                            foreach (KeyValuePair<string, List<string>> kvp in phaseNodeNames)
                            {
                                // Names only matter when a phase has two or more nodes on the
                                // pole. For example, phase A nodes named "N1" and "N1", or "N1"
                                // and "", raise a Required issue. A lone node with no name does
                                // not.
                                if (kvp.Value.Count() > 1 && (kvp.Value.Distinct().Count() != kvp.Value.Count() || kvp.Value.Any(n => string.IsNullOrEmpty(n))))
                                {
                                    issueHandler.AddIssue("Nodes", string.Format("Node Names required to uniquely identify the nodes for phase {0} on pole {1}.", kvp.Key, pole.ID), IssueLevel.Required, logger);
                                }
                            }

                            // The count of SolarCell mounts is reused below. Two or more mounts
                            // give a Warning. Exactly one must be matched by exactly one RAG node
                            // marked Fitted.
                            var solarCellsOnPole = pole.PoleMounts.Count(e => e is SolarCell);
                            if (solarCellsOnPole > 1)
                            {
                                issueHandler.AddIssue("Solar Cell", string.Format("Multiple solar cells present on Pole {0}.", pole.ID), IssueLevel.Warning, logger);
                            }

                            // Counts RAG nodes on this pole whose SolarCell state is Fitted, for
                            // the check after the loop.
                            int count = 0;
                            foreach (Node node in pole.Nodes)
                            {
                                // Versioned nodes keep their identifier and do not advance the
                                // phase counter. Clashes with their identifiers are avoided only
                                // through the usedIdentifiers check.
                                if (!node.IsVersioned)
                                {
                                    var combinedNodesDone = false;
                                    // Tries successive numbers until an unused identifier is
                                    // found. Example: pole "12", phase "A", counter 1. "12_A_1" is
                                    // already used, so the counter goes to 2. "12_A_2" is free and
                                    // is assigned, and the counter becomes 3 for the next A node.
                                    do
                                    {
                                        // Combined Nodes to have the same number so skip when numbering.
                                        if (node is WaitPduNode &&  (node as WaitPduNode).CombinedNearside)
                                        {
                                            // The continue jumps to the loop condition, which now
                                            // ends the loop. The combined node uses no number and
                                            // gets its identifier from its nearside below.
                                            combinedNodesDone = true;
                                            continue;
                                        }

                                        // A blank or whitespace phase appears as "0" in the
                                        // identifier, but the counter is still keyed by the raw
                                        // phase value.
                                        string nodeIdentifier = string.Format("{0}_{1}_{2}", pole.ID, string.IsNullOrWhiteSpace(node.Phase) ? "0" : node.Phase, phaseNodeCounts[node.Phase]);
                                        if (!usedIdentifiers.Contains(nodeIdentifier))
                                        {
                                            node.NodeIdentifier = nodeIdentifier;

                                            // The nearside's companion Wait/PDU node (or its PDU's
                                            // node) shares the number with a "P" suffix. Example:
                                            // "12_A_1" gives "12_A_1P". This is why combined nodes
                                            // are skipped above.
                                            if (node is NearsideNode)
                                            {
                                                if ((node as NearsideNode).NearsideEquipment.WaitPduNodeRequired)
                                                {
                                                    (node as NearsideNode).NearsideEquipment.WaitPduNode.NodeIdentifier = nodeIdentifier + "P";
                                                }
                                                else if ((node as NearsideNode).NearsideEquipment.PduRequired)
                                                {
                                                    (node as NearsideNode).NearsideEquipment.Pdu.WaitPduNode.NodeIdentifier = nodeIdentifier + "P";
                                                }
                                            }

                                            combinedNodesDone = true;
                                        }

                                        // Advances on both outcomes: after a clash it moves to the
                                        // next candidate, and after a success it reserves the next
                                        // number for the following node in this phase.
                                        phaseNodeCounts[node.Phase]++;
                                    }
                                    while (!combinedNodesDone);
                                }

                                // Runs for every node, versioned or not, so reused detector names
                                // are reported even among nodes that were not renumbered.
                                CheckDetectorNames(pole, node, ref detectorNames);

                                // A RAG node marked as fitted with a solar cell needs one mounted
                                // on the same pole. Otherwise a Warning is raised, but the node is
                                // still counted.
                                if (node is RagNode && (node as RagNode).SolarCell == SolarCellState.Fitted)
                                {
                                    count++;
                                    if (solarCellsOnPole == 0)
                                    {
                                        issueHandler.AddIssue("Solar Cell", string.Format("RAG node on Pole {0}, Phase {1} is set as assigned to a solar cell but none found mounted on the Pole", pole.ID, node.Phase), IssueLevel.Warning, logger);
                                    }
                                }
                            }

                            // Raised when the pole has exactly one solar cell but the number of
                            // fitted RAG nodes is not one. Example: zero fitted nodes, or two
                            // fitted nodes, with one cell.
                            if (count !=1 && solarCellsOnPole == 1)
                            {
                                issueHandler.AddIssue("Solar Cell", string.Format("Pole {0} has a solar cell mounted but no RAG nodes marked as fitted with one.", pole.ID), IssueLevel.Warning, logger);
                            }

                            // auto connect any orphaned spurs.
                            pole.AutoConnectSpurs();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Picks the detector name fields by node kind: the four detector inputs of a RAG node, the
        /// PDU detector of a Wait/PDU node, or the four loop inputs of a smartloop node. Other node
        /// kinds add nothing.
        /// </summary>
        private void CheckDetectorNames(Pole pole, Node node, ref Dictionary<string, Tuple<string, string>> detectorNames)
        {
            if (node is RagNode ragNode)
            {
                CheckDetectorName(pole, node, ragNode.DetectorInputName1, ref detectorNames);
                CheckDetectorName(pole, node, ragNode.DetectorInputName2, ref detectorNames);
                CheckDetectorName(pole, node, ragNode.DetectorInputName3, ref detectorNames);
                CheckDetectorName(pole, node, ragNode.DetectorInputName4, ref detectorNames);
            }
            else if (node is WaitPduNode waitPduNode)
            {
                CheckDetectorName(pole, node, waitPduNode.PduDetectorName, ref detectorNames);
            }
            else if (node is SmartloopNode smartloopNode)
            {
                CheckDetectorName(pole, smartloopNode, smartloopNode.LoopInputName1, ref detectorNames);
                CheckDetectorName(pole, smartloopNode, smartloopNode.LoopInputName2, ref detectorNames);
                CheckDetectorName(pole, smartloopNode, smartloopNode.LoopInputName3, ref detectorNames);
                CheckDetectorName(pole, smartloopNode, smartloopNode.LoopInputName4, ref detectorNames);
            }
        }

        /// <summary>
        /// Empty or null names are ignored. The first use registers the pole and phase, and any
        /// later use raises a Required issue that points back to the first. This includes a second
        /// use on the same node, such as input 1 and input 3 both set to "D1".
        /// </summary>
        private void CheckDetectorName(Pole pole, Node node, string detName, ref Dictionary<string, Tuple<string, string>> detectorNames)
        {
            if (!string.IsNullOrEmpty(detName))
            {
                if (detectorNames.Keys.Contains(detName))
                {
                    // The tuple holds (pole ID, phase) from the first registration, so the message
                    // reports the earlier pole and phase as Item1 and Item2.
                    var clash = detectorNames.First(n => n.Key == detName);
                    issueHandler.AddIssue("Detectors", 
                        string.Format("An input name used with phase {0} on pole {1} duplicates an input name for phase {2} on pole {3}.", node.Phase, pole.ID, clash.Value.Item2, clash.Value.Item1),
                        IssueLevel.Required,
                        logger);
                }
                else
                {
                    detectorNames.Add(detName, new Tuple<string, string>(pole.ID, node.Phase));
                }
            }
        }

        /// <summary>
        /// Stamps the given version on the cabinet, on every node not yet versioned, and on every
        /// arm not yet versioned. Items that already have a version keep it.
        /// </summary>
        private void VersionBuildData(int version)
        {
            cabinet.Version = version;
            logger.Debug("Versioned cabinet '{0}' at version {1}", cabinet.ID, version);

            foreach (Cabinet subCabinet in cabinet.Cabinets)
            {
                foreach (Cic cic in subCabinet.Cics)
                {
                    foreach (Arm arm in cic.Connections)
                    {
                        foreach (Pole pole in arm.AllPoles)
                        {
                            foreach (Node node in pole.Nodes)
                            {
                                if (!node.IsVersioned)
                                {
                                    node.Version = version;
                                    // Records each newly versioned node's identifier on the
                                    // cabinet entity, so it counts as used when identifiers are
                                    // assigned in later runs.
                                    KSProperties.SetUsedNodeIdentifiers(cabinet.CabinetEntity, node.NodeIdentifier);
                                    logger.Debug("Versioned node '{0}' at version {1}", node.NodeIdentifier, node.Version);
                                }
                            }
                        }

                        if (!arm.IsVersioned)
                        {
                            arm.Version = version;
                            logger.Debug("Versioned arm '{0}' at version {1}", arm.ID, arm.Version);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Repairs links between poles and cables before the checks run. A pole with no cable is
        /// linked only in the single unambiguous case: one duct box, then one duct, then one cable.
        /// For poles with cables, each cable that has no vertex at the pole's location is unlinked.
        /// </summary>
        private void AutoConnectPolesAndCables()
        {
            var allPoles = new Interaction().GetAllFeatures<FeaturePole>();
            foreach (FeaturePole pole in allPoles)
            {
                if (pole.GetPhysicallyConnectedCables().Count() == 0)
                {
                    // Zero or several duct boxes leave an unlinked pole unchanged. It is reported
                    // later as having no cable connection.
                    IEnumerable<DuctBox> ductBoxes = pole.DirectlyConnectedTo<DuctBox>();
                    if (ductBoxes.Count() == 1)
                    {
                        IEnumerable<Duct> ducting = ductBoxes.First().DirectlyConnectedTo<Duct>();
                        
                        // If the duct box has no ducts of its own, the pole's own ducts are tried
                        // instead.
                        if (ducting.Count() == 0)
                        {
                            ducting = pole.DirectlyConnectedTo<Duct>();
                        }

                        if (ducting.Count() == 1)
                        {
                            IEnumerable<FeatureCable> cables = ducting.First().DirectlyConnectedTo<FeatureCable>();
                            if (cables.Count() == 1)
                            {
                                // The link is added only when a cable vertex coincides with the
                                // pole (or its duct box, see GetCableVertexForPole). If none
                                // coincides, any existing link is removed.
                                if (GetCableVertexForPole(cables.First(), pole) != -1)
                                {
                                    pole.AddPhysicalConnectionWithEquipment(cables.First());
                                }
                                else
                                {
                                    pole.RemovePhysicalConnectionWithEquipment(cables.First());
                                }
                            }
                        }
                    }
                }
                else
                {
                    foreach (var cable in pole.GetPhysicallyConnectedCables())
                    {
                        // A link whose cable has no vertex at the pole or its duct box is dropped,
                        // so later vertex lookups don't see poles that aren't on the cable.
                        if (GetCableVertexForPole(cable, pole) == -1)
                        {
                            pole.RemovePhysicalConnectionWithEquipment(cable);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Finds the cables in the ducting connected to the ductbox that start at the cabinet.
        /// </summary>
        /// <param name="cableList">The current list of cables.</param>
        /// <param name="ductBox">A ductbox.</param>
        private void FindCables(ref List<FeatureCable> cableList, DuctBox ductBox)
        {
            // Only ducts with alias "Cable Plus" leaving the duct box are searched, and each is
            // handed to the duct overload.
            foreach (Duct duct in ductBox.DirectlyConnectedTo<Duct>().Where(c => c.Alias == "Cable Plus"))
            {
                FindCables(ref cableList, duct);
            }
        }

        /// <summary>
        /// Finds the cables within the duct that start at the cabinet.
        /// </summary>
        /// <param name="cableList">The current list of cables.</param>
        /// <param name="duct">A duct.</param>
        private void FindCables(ref List<FeatureCable> cableList, Duct duct)
        {
            // A cable counts as an arm only when its vertex 0 is at the cabinet. A cable drawn
            // ending at the cabinet is not picked up here, and CheckCabling reports it. The
            // Contains test keeps each cable once.
            foreach (FeatureCable cable in duct.DirectlyConnectedTo<FeatureCable>().Where(c => c.Alias == "Cable Plus"))
            {
                if (cable.GetCableVertexOfFeature(cabinet.CabinetEntity) == 0 && !cableList.Contains(cable))
                {
                    cableList.Add(cable);
                }
            }
        }

        /// <summary>
        /// Pre building checks;
        /// </summary>
        private void PreChecks()
        {
            // Each check gets every feature of its kind in the drawing. The checks only add
            // issues, so all four run even when an earlier one finds problems.
            var cables = new Interaction().GetAllFeatures<FeatureCable>();
            var poles = new Interaction().GetAllFeatures<FeaturePole>();
            // Smartloops are duct boxes told apart by the alias "Ductbox Type Loop+". The same
            // alias test is used in GetSmartloopsOnCable.
            var smartloops = new Interaction().GetAllFeatures<DuctBox>().Where(x => x.Alias.Equals("Ductbox Type Loop+"));

            logger.Debug("Running network pre-checks...");

            CheckCabling(cables, poles, smartloops);

            CheckFeatures(poles);

            CheckSmartloops(smartloops);

            CheckPoles(poles);
        }

        /// <summary>
        /// Post cable building checks;
        /// </summary>
        private void PostChecks()
        {
            // The arm list is taken from the built cabinet, so this must run after BuildNetwork
            // and the identifier step.
            var connections = cabinet.AllConnections;

            logger.Debug("Running network post-checks...");

            CheckCabinets();

            CheckNetworkCharacteristics(connections);
        }

        /// <summary>
        /// Checks the cabling. All cables should start at a valid Cabinet or Pole, and poles must not be connected
        /// to more than one spur cable or to more than one cable from the cabinet.
        /// </summary>
        /// <param name="cables">All cables in the drawing.</param>
        /// <param name="poles">All poles in the drawing.</param>
        /// <param name="smartloops">All smartloops in the drawing.</param>
        private void CheckCabling(IEnumerable<FeatureCable> cables, IEnumerable<FeaturePole> poles, IEnumerable<DuctBox> smartloops)
        {
            logger.Debug("Checking cabling...");

            // Reused as a per-cable flag in both classification loops and reset to false after
            // each cable.
            bool valid = false;
            List<FeatureCable> cabinetCables = new List<FeatureCable>();
            List<FeatureCable> otherCables = new List<FeatureCable>();
            List<FeatureCable> spurCables = new List<FeatureCable>();

            // Sorts cables by controllers. A cable with a controller at its first or last vertex
            // goes in cabinetCables if vertex 0 is this cabinet. If vertex 0 is another controller
            // it goes in neither list. If the controller is at its last vertex it raises a
            // Required issue. Cables touching no controller at an end go to otherCables.
            var controllers = new Interaction().GetAllFeatures<Controller>();
            foreach (var cable in cables)
            {
                foreach (var controller in controllers)
                {
                    int vertexIndex = cable.GetCableVertexOfFeature(controller);
                    // Only end vertices count. A controller at a middle vertex leaves the cable
                    // unclassified here.
                    if (vertexIndex == 0 || vertexIndex == cable.Vertices.Count() - 1)
                    {
                        if (vertexIndex == 0)
                        {
                            if (controller == cabinet.CabinetEntity)
                            {
                                cabinetCables.Add(cable);
                            }
                        }
                        else
                        {
                            // A cable drawn into a controller rather than out of it needs
                            // redrawing, because direction decides upstream and downstream in
                            // BuildCableChain.
                            issueHandler.AddIssue("Cabling", string.Format("Cable starting at {0} does not start at a cabinet. Please redraw. This is required for accurate network checking.", cable.BasePoint), IssueLevel.Required, logger);
                        }
                        valid = true;
                        break;
                    }
                }

                if (!valid)
                {
                    otherCables.Add(cable);
                }

                valid = false;
            }

            logger.Debug("{0} cabinet cables found.", cabinetCables.Count);

            // A cable that starts at no controller is a spur when its vertex 0 is at some pole.
            // Otherwise it gets a Warning as a loose cable.
            foreach (var cable in otherCables)
            {
                foreach (var pole in poles)
                {
                    if (cable.GetCableVertexOfFeature(pole) == 0)
                    {
                        spurCables.Add(cable);
                        valid = true;
                        break;
                    }
                }

                if (!valid)
                {
                    issueHandler.AddIssue("Unconnected Cables", string.Format("Cable starting at {0} does not start at a cabinet or pole. Please redraw. This is required for accurate network checking.", cable.BasePoint), IssueLevel.Warning, logger);
                }

                valid = false;
            }

            logger.Debug("{0} spur cables found.", spurCables.Count);

            var spurCablesPoles = new List<FeaturePole>();

            if (spurCables.Count > 0)
            {
                logger.Debug("Analysing spur cables...");
            }

            // Each spur is checked using vertex-indexed arrays, where index i holds the pole or
            // smartloop at vertex i, or null.
            foreach (var cable in spurCables)
            {
                FeaturePole[] polesOnCable = GetPolesOnCable(cable);
                DuctBox[] smartloopsOnCable = GetSmartloopsOnCable(cable);
                var fPoles = polesOnCable.Where(p => p != null);
                var fSmartloops = smartloopsOnCable.Where(s => s != null);
                // A usable spur has at least two poles, or one pole plus at least one smartloop.
                // One pole alone, or no pole at all, is reported by the else branches below.
                if (fPoles.Count() >= 2 || (fPoles.Count() == 1 && fSmartloops.Any()))
                {
                    // Taken from vertex 0, the vertex where this cable was found to start at a
                    // pole. The last pole is the non-null entry with the highest vertex index.
                    FeaturePole firstPole = polesOnCable[0];
                    FeaturePole lastPole = polesOnCable.Last(p => p != null); ;

                    // True for a smartloop-only spur, where the start pole is the only pole. Such
                    // spurs skip the end-pole checks.
                    bool onlySmartloops = firstPole.Equals(lastPole) && fSmartloops.Any();

                    var otherSpurCables = spurCables.ToList();
                    otherSpurCables.Remove(cable);

                    // Poles already reported for sharing a spur are skipped so the same problem is
                    // not reported twice.
                    if (!spurCablesPoles.Contains(firstPole) && !spurCablesPoles.Contains(lastPole) && !onlySmartloops)
                    {
                        var firstPoleCables = firstPole.GetPhysicallyConnectedCables();
                        var lastPoleCables = lastPole.GetPhysicallyConnectedCables();

                        // A start pole with fewer than two cables has only this spur, so no feed
                        // reaches it from the rest of the network.
                        if (firstPoleCables.Count() < 2)
                        {
                            issueHandler.AddIssue("Spur Cables", string.Format("Spur associated with pole {0} is not correctly connected to the network.", KSProperties.GetPoleNumber(firstPole)), IssueLevel.InvalidNetwork, logger);
                        }

                        // The spur association must start at pole connected to the cabinet.
                        if (!firstPoleCables.Any(c => cabinetCables.Contains(c)))
                        {
                            // Spurs from a spur are reported only when neither end pole is on a
                            // cabinet cable. Example: first pole fed only by another spur and last
                            // pole on no arm gives a Required issue.
                            if (!lastPoleCables.Any(c => cabinetCables.Contains(c)) && !onlySmartloops)
                            {
                                issueHandler.AddIssue("Spur Cables", string.Format("Cable starting at {0} cannot be spurred from pole {1} as it is already on a spur.", cable.BasePoint, KSProperties.GetPoleNumber(firstPole)), IssueLevel.Required, logger);
                            }
                        }

                        // Narrows both poles' cables to the other spur cables. If one of them
                        // touches both the first and the last pole, two spurs join the same pair
                        // of poles.
                        firstPoleCables = firstPoleCables.Where(c => otherSpurCables.Contains(c));
                        lastPoleCables = lastPoleCables.Where(c => otherSpurCables.Contains(c));

                        if (otherSpurCables.Any(s => firstPoleCables.Contains(s) && lastPoleCables.Contains(s)))
                        {
                            issueHandler.AddIssue("Spur Cables", string.Format("Pole {0} is connected to more than one spur cable.", KSProperties.GetPoleNumber(lastPole)),
                                IssueLevel.InvalidNetwork, logger);

                            spurCablesPoles.Add(firstPole);
                            spurCablesPoles.Add(lastPole);
                        }
                    }

                    // check any poles in the middle of this spur very their not connected to any other spurs.
                    List<FeaturePole> spurPoles = fPoles.ToList();
                    spurPoles.RemoveAll(p => p == null);
                    spurPoles.Remove(firstPole);
                    spurPoles.Remove(lastPole);
                    // Each middle pole may only start further cables. If the pole sits at any
                    // vertex other than 0 on another cable, that cable passes through or ends at
                    // it, and the issue is raised.
                    foreach (var pole in spurPoles)
                    {
                        var cablesOnPole = pole.GetPhysicallyConnectedCables().ToList();
                        cablesOnPole.Remove(cable);
                        if (cablesOnPole.Count > 0)
                        {
                            foreach (var spurCable in cablesOnPole)
                            {
                                polesOnCable = GetPolesOnCable(spurCable);

                                if (polesOnCable.ToList().IndexOf(pole) != 0)
                                {
                                    issueHandler.AddIssue("Spur Cables", string.Format("Pole {0} is connected to more than one spur cable.", KSProperties.GetPoleNumber(pole)),
                                        IssueLevel.InvalidNetwork, logger);
                                }
                            }
                        }
                    }
                }
                else if (fPoles.Count() == 1)
                {
                    // A spur starting at a pole but reaching no other pole or smartloop.
                    issueHandler.AddIssue("Spur Cables", string.Format("Spur associated with pole {0} is not correctly connected to the network.", KSProperties.GetPoleNumber(fPoles.ElementAt(0))), IssueLevel.InvalidNetwork, logger);
                }
                else
                {
                    // A spur cable for which no pole vertex match was found.
                    issueHandler.AddIssue("Spur Cables", string.Format("A Spur cable is not correctly connected to any poles."), IssueLevel.InvalidNetwork, logger);
                }
            }

            // Pole connection checks run only when the drawing has more than one pole. A pole with
            // no cable is accepted if it carries a remote box sign. Being on two or more arm
            // cables is always Required.
            if (poles.Count() > 1)
            {
                foreach (var pole in poles)
                {
                    if (!pole.GetPhysicallyConnectedCables().Any())
                    {
                        if (!pole.DirectlyConnectedTo<Signal>().Any(s => s.Alias == "Type 091"))
                        {
                            issueHandler.AddIssue("Pole Connections", string.Format("Pole {0} at {1} has no cable connection.", KSProperties.GetPoleNumber(pole), pole.BasePoint), IssueLevel.Warning, logger);
                        }
                    }

                    if (pole.GetPhysicallyConnectedCables().Intersect(cabinetCables).Count() > 1)
                    {
                        issueHandler.AddIssue("Pole Connections", string.Format("Pole {0} at {1} has been connected to more than one cable from the cabinet.", KSProperties.GetPoleNumber(pole), pole.BasePoint), IssueLevel.Required, logger);
                    }
                }
            }

            // A smartloop without a physically connected cable gets only a Warning. The build
            // would not reach it.
            if (smartloops.Any())
            {
                foreach (var smartloop in smartloops)
                {
                    if (!smartloop.GetPhysicallyConnectedEquipment<FeatureCable>().Any())
                    {
                        issueHandler.AddIssue("Smartloop Connections", string.Format("Smartloop at {0} has no cable connection.", smartloop.BasePoint), IssueLevel.Warning, logger);
                    }
                }
            }
        }

        /// <summary>
        /// Checks the equipment connected to each pole and sorts it by node type for the individual checks.
        /// </summary>
        /// <param name="poles">All poles in the drawing.</param>
        private void CheckFeatures(IEnumerable<FeaturePole> poles)
        {
            // Equipment checks run only when the drawing has more than one pole, so a single-pole
            // drawing skips every check below.
            if (poles.Count() > 1)
            {
                logger.Debug("Checking pole equipment...");

                var rags = new List<Signal>();
                var otherSignals = new List<Signal>();
                var nearsides = new List<PushButton>();
                var waitPdus = new List<PushButton>();
                var otherEquipment = new List<Tuple<FeatureEquipment, FeaturePole>>();
                var remoteBoxSigns = new List<Signal>();

                foreach (var pole in poles)
                {
                    // Node equipment and remote box signs are collected separately. A pole holding
                    // only remote box signs is still treated as equipped.
                    var equipment = pole.DirectlyConnectedTo().Where(featuresWithNodes);
                    var boxSigns = pole.DirectlyConnectedTo().Where(remoteBoxSignFeatures).Cast<Signal>();

                    remoteBoxSigns.AddRange(boxSigns);

                    if (!equipment.Any() && !boxSigns.Any())
                    {
                        issueHandler.AddIssue("Pole Equipment", string.Format("Pole {0} at {1} currently has no connected equipment.", KSProperties.GetPoleNumber(pole), pole.BasePoint),
                            IssueLevel.Warning, logger);
                    }
                    else
                    {
                        foreach (var feature in equipment)
                        {
                            // Equipment without a type property is logged and skipped, so it takes
                            // part in no later check.
                            string type = KSProperties.GetFeatureType(feature);
                            if (type != null)
                            {
                                // The catalog node type picks the bucket. Signals must map to
                                // "rag" or "n/a", and push buttons to "nearside" or "waitpdu".
                                // Plain equipment is kept with its pole whatever its node type.
                                string nodeType = ProductReader.Instance.GetEquipmentNodeType(type);
                                if (feature is Signal)
                                {
                                    switch (nodeType)
                                    {
                                        case "rag":
                                            rags.Add(feature as Signal);
                                            break;
                                        case "n/a":
                                            otherSignals.Add(feature as Signal);
                                            break;
                                        default:
                                            logger.Error("Unknown node type for Signal equipment {0}, NodeType: {1}", type, nodeType);
                                            break;
                                    }
                                }
                                else if (feature is PushButton)
                                {
                                    switch (nodeType)
                                    {
                                        case "nearside":
                                            nearsides.Add(feature as PushButton);
                                            break;
                                        case "waitpdu":
                                            waitPdus.Add(feature as PushButton);
                                            break;
                                        default:
                                            logger.Error("Unknown node type for Ped equipment {0}, NodeType: {1}", type, nodeType);
                                            break;
                                    }
                                }
                                else if (feature.GetType() == typeof(FeatureEquipment))
                                {
                                    otherEquipment.Add(new Tuple<FeatureEquipment, FeaturePole>(feature as FeatureEquipment, pole));
                                }
                            }
                            else
                            {
                                logger.Warn("Entity with alias '{0}' has no type property.", feature.Alias);
                                continue;
                            }
                        }
                    }
                }

                // The per-kind checks run only for buckets that have entries. The three cross
                // checks below run always and handle empty lists.
                if (rags.Count > 0)
                {
                    CheckRagNodeSignals(rags, poles);
                }

                if (otherSignals.Count > 0)
                {
                    CheckOtherSignals(otherSignals);
                }

                if (nearsides.Count > 0)
                {
                    CheckNearsides(nearsides);
                }

                if (waitPdus.Count > 0)
                {
                    CheckWaitPdus(waitPdus);
                }

                if (otherEquipment.Count > 0)
                {
                    CheckEquipment(otherEquipment);
                }

                // Runs after equipment checks. It compares farside PCAT faulty input names against
                // AGD names from otherEquipment.
                CheckPCATFaultyInputName(rags, otherEquipment);

                CheckPCATLinks(rags, otherSignals);

                CheckRemoteBoxSigns(remoteBoxSigns, rags);
            }
        }

        /// <summary>
        /// Each smartloop needs a name and at least one loop name. A phase may be missing, but if
        /// given it must pass CheckValidPhase.
        /// </summary>
        private void CheckSmartloops(IEnumerable<DuctBox> smartloops)
        {
            foreach (var loop in smartloops)
            {
                KSProperties.TryGetValue(loop, "NAME", out string name);
                if (string.IsNullOrWhiteSpace(name))
                {
                    issueHandler.AddIssue("Smartloops", "There is a smartloop with no name given.", IssueLevel.Required, logger);
                }

                KSProperties.TryGetValue(loop, "PHASE", out string phase);
                if (!string.IsNullOrWhiteSpace(phase) && !CheckValidPhase(phase))
                {
                    issueHandler.AddIssue("Smartloops", string.Format("Smartloop {0} has invalid phase {1}.", name, phase), IssueLevel.Required, logger);
                }

                KSProperties.TryGetValue(loop, "LOOP_1_NAME", out string loop1Name);
                KSProperties.TryGetValue(loop, "LOOP_2_NAME", out string loop2Name);
                KSProperties.TryGetValue(loop, "LOOP_3_NAME", out string loop3Name);
                KSProperties.TryGetValue(loop, "LOOP_4_NAME", out string loop4Name);
                // Missing properties are null, and concatenation treats null as empty. For
                // example, null, "", " " and null join to " ", which is whitespace, so an issue is
                // raised.
                var loopBits = loop1Name + loop2Name + loop3Name + loop4Name;
                if (string.IsNullOrWhiteSpace(loopBits))
                {
                    issueHandler.AddIssue("Smartloops", string.Format("Smartloop {0} does not have any loops assigned.", name), IssueLevel.Required, logger);
                }
            }
        }

        private void CheckPoles(IEnumerable<FeaturePole> poles)
        {
            if (poles.Any())
            {
                foreach (var pole in poles)
                {
                    // The pole number must parse as an int. For example "12" passes and "12A"
                    // fails.
                    if (!int.TryParse(KSProperties.GetPoleNumber(pole), out int poleNumber))
                    {
                        issueHandler.AddIssue("Poles", string.Format("Pole located at {0} has an incorrect pole number assigned.", pole.BasePoint.ToString()), IssueLevel.Required, logger);
                    }
                }
            }
        }

        private void CheckRagNodeSignals(IEnumerable<Signal> signals, IEnumerable<FeaturePole> poles)
        {
            logger.Debug("Checking RAG node Signals...");
            foreach (var signal in signals)
            {
                // A "077A" head must have no detector inputs. The || chain stops at the first of
                // the four properties that TryGetValue finds, and that is enough to raise the
                // issue.
                if (KSProperties.GetFeatureType(signal) == "077A")
                {
                    if (KSProperties.TryGetValue(signal, "DETECTOR_INPUT_NAME_1", out string detectorInputName)
                        || KSProperties.TryGetValue(signal, "DETECTOR_INPUT_NAME_2", out detectorInputName)
                        || KSProperties.TryGetValue(signal, "DETECTOR_INPUT_NAME_3", out detectorInputName)
                        || KSProperties.TryGetValue(signal, "DETECTOR_INPUT_NAME_4", out detectorInputName))
                    {
                        issueHandler.AddIssue("Signal Head Properties", string.Format("LLCS connected at pole: {0} cannot have detectors assigned to it.", KSProperties.GetPoleNumber(signal)), IssueLevel.Required, logger);
                    }
                }

                var poleNumber = KSProperties.GetPoleNumber(signal);

                logger.Debug("Checking RAG node signal {0} attached to pole {1}...", KSProperties.GetFeatureType(signal), poleNumber);

                // A head with no pole gets a Warning, and its phase and box sign checks are
                // skipped.
                if (!signal.DirectlyConnectedTo<FeaturePole>().Any())
                {
                    issueHandler.AddIssue("Signal Head Properties", string.Format("An unconnected Signal has been identified at: {0}", signal.BasePoint), IssueLevel.Warning, logger);
                }
                else
                {
                    var phase = KSProperties.GetProperty<string>(signal, "PHASE");
                    if (!CheckValidPhase(phase))
                    {
                        issueHandler.AddIssue("Signal Head Properties", string.Format("A signal on pole {0} has not been provided with or is an invalid 'Phase': {1}.", poleNumber, phase), IssueLevel.Required, logger);
                    }

                    // Built only to read the catalog Type and SubType. This head is not added to
                    // any pole.
                    SignalHead head = new SignalHead(KSProperties.GetFeatureType(signal), signal);
                    if (head.Type == "traffic" || head.SubType == "toucan")
                    {
                        // Only the first non-null of left, right and ahead is checked. For
                        // example, left null and right "B2" checks "B2", and ahead is not checked.
                        // A null or empty value means no fourth output.
                        string phase4Output = KSProperties.GetProperty<string>(signal, "PHASE_LEFT")
                            ?? KSProperties.GetProperty<string>(signal, "PHASE_RIGHT")
                            ?? KSProperties.GetProperty<string>(signal, "PHASE_AHEAD");

                        if (phase4Output != null && !string.IsNullOrEmpty(phase4Output) && !CheckValidPhase(phase4Output))
                        {
                            issueHandler.AddIssue("Signal Head Properties", string.Format("A Signal on pole {0} has not been provided with or is an invalid 'Phase 4th Output': {1}.", poleNumber, phase4Output), IssueLevel.Required, logger);
                        }
                    }

                    for (int index = 1; index <= 9; index++)
                    {
                        var boxSignName = KSProperties.GetBoxSignName(signal, index);
                        // Null means the slot is absent. An empty string means a box sign is
                        // attached but not named, and that is reported.
                        if (boxSignName != null && string.IsNullOrEmpty(boxSignName))
                        {
                            issueHandler.AddIssue("Signal Head Properties", string.Format("A Signal on pole {0} has not been provided with a valid name for an attached Box Sign: {1}.", poleNumber, boxSignName), IssueLevel.Required, logger);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Checks the non-RAG signals. An unconnected one gets a Warning but is still checked for
        /// its name. Node names are gathered so duplicates can be found across the drawing.
        /// </summary>
        private void CheckOtherSignals(IEnumerable<Signal> signals)
        {
            logger.Debug("Checking other Signals...");
            List<string> pCATNodeNames = new List<string>();

            foreach (Feature signal in signals)
            {
                var poleNumber = KSProperties.GetPoleNumber(signal);
                logger.Debug("Checking other signal {0} attached to pole {1}...", KSProperties.GetFeatureType(signal), poleNumber);
                if (signal.DirectlyConnectedTo<FeaturePole>().Count() == 0)
                {
                    issueHandler.AddIssue("Signal Head Properties", string.Format("An unconnected Signal has been identified at: {0}", signal.BasePoint), IssueLevel.Warning, logger);
                }

                KSProperties.TryGetValue(signal, "NODE_NAME", out string nodeName);
                var signalType = KSProperties.GetFeatureType(signal);

                // A name is required only for countdown products. Names of other signals, where
                // given, are still collected for the duplicate check.
                if (string.IsNullOrEmpty(nodeName) && ProductReader.Instance.GetEquipmentType(signalType) == "countdown")
                {
                    issueHandler.AddIssue("PCAT Properties", string.Format("PCAT found on pole {0} without a name.", KSProperties.GetPoleNumber(signal)), IssueLevel.Required, logger);
                }
                else if (!string.IsNullOrEmpty(nodeName))
                {
                    pCATNodeNames.Add(nodeName);
                    logger.Debug("PCAT Properties: PCAT Node name \"{0}\" is identified at pole: {1}.", nodeName, KSProperties.GetPoleNumber(signal));
                }
            }

            if (pCATNodeNames.Count >= 2)
            {
                // Groups names and keeps those seen more than once. For example "P1", "P2", "P1"
                // gives one issue naming "P1". All duplicates are joined into a single message.
                IEnumerable<string> duplicatedNames = from x in pCATNodeNames
                                                      group x by x into g
                                                      where g.Count() > 1
                                                      select g.Key;

                if (duplicatedNames.Any())
                {
                    issueHandler.AddIssue("PCAT Properties", string.Format("Duplicate PCAT name \"{0}\" has been identified.", string.Join(",", duplicatedNames)), IssueLevel.Required, logger);
                }
            }
        }

        /// <summary>
        /// Each connected nearside needs a valid phase. If the Nearside model reports that it needs
        /// a Wait/PDU node or a PDU, it also needs a detector name and an AUDIBLE value of
        /// AudibleType None, Normal or LoudAndQuiet.
        /// </summary>
        private void CheckNearsides(IEnumerable<PushButton> nearsides)
        {
            logger.Debug("Checking Nearsides...");
            foreach (PushButton nearside in nearsides)
            {
                var poleNumber = KSProperties.GetPoleNumber(nearside);
                logger.Debug("Checking Nearside {0} attached to pole {1}...", KSProperties.GetFeatureType(nearside), poleNumber);
                if (nearside.DirectlyConnectedTo<FeaturePole>().Count() == 0)
                {
                    issueHandler.AddIssue("Nearside Properties", string.Format("An unconnected Nearside has been identified at: {0}", nearside.BasePoint), IssueLevel.Warning, logger);
                }
                else
                {
                    string phase = KSProperties.GetProperty<string>(nearside, "PHASE");
                    if (!CheckValidPhase(phase))
                    {
                        issueHandler.AddIssue("Nearside Properties", string.Format("A Nearside on pole {0} has not been provided with or has been given an invalid 'Phase': {1}.", poleNumber, phase), IssueLevel.Required, logger);
                    }

                    var ped = new Nearside(KSProperties.GetFeatureType(nearside), nearside);
                    if (ped.WaitPduNodeRequired || ped.PduRequired)
                    {
                        string pedDetectorName = KSProperties.GetProperty<string>(nearside, "DETECTOR_NAME");
                        if (string.IsNullOrEmpty(pedDetectorName))
                        {
                            issueHandler.AddIssue("Nearside Properties", string.Format("A Nearside on pole {0} has not been provided with a push button 'Detector Name': {1}.", poleNumber, pedDetectorName), IssueLevel.Required, logger);
                        }

                        // A missing AUDIBLE property and an out-of-range value give the same
                        // Required issue.
                        if (KSProperties.TryGetValue(nearside, "AUDIBLE", out int audible))
                        {
                            if (audible != (int)AudibleType.None && audible != (int)AudibleType.Normal && audible != (int)AudibleType.LoudAndQuiet)
                            {
                                issueHandler.AddIssue("Nearside Properties", string.Format("A Wait/PDU on pole {0} has not been provided with a valid Audible value of 0 (None), 1 (Normal/Loud) or 2 (Loud and Quiet).", poleNumber), IssueLevel.Required, logger);
                            }
                        }
                        else
                        {
                            issueHandler.AddIssue("Nearside Properties", string.Format("A Wait/PDU on pole {0} has not been provided with a valid Audible value of 0 (None), 1 (Normal/Loud) or 2 (Loud and Quiet).", poleNumber), IssueLevel.Required, logger);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same checks as for nearsides, but a Wait/PDU always needs a phase, a detector name and a
        /// valid AUDIBLE value once it is connected to a pole.
        /// </summary>
        private void CheckWaitPdus(IEnumerable<PushButton> waitPdus)
        {
            logger.Debug("Checking WaitPDUs...");
            foreach (var wait in waitPdus)
            {
                var poleNumber = KSProperties.GetPoleNumber(wait);
                logger.Debug("Checking Wait/PDU {0} attached to pole {1}...", KSProperties.GetFeatureType(wait), poleNumber);
                if (wait.DirectlyConnectedTo<FeaturePole>().Count() == 0)
                {
                    issueHandler.AddIssue("Wait/PDU Properties", string.Format("An unconnected Wait/PDU has been identified at: {0}", wait.BasePoint), IssueLevel.Warning, logger);
                }
                else
                {
                    string phase = KSProperties.GetProperty<string>(wait, "PHASE");
                    if (!CheckValidPhase(phase))
                    {
                        issueHandler.AddIssue("Wait/PDU Properties", string.Format("A Wait/PDU on pole {0} has not been provided with or has been given an invalid 'Phase': {1}.", poleNumber, phase), IssueLevel.Required, logger);
                    }

                    string pedDetectorName = KSProperties.GetProperty<string>(wait, "DETECTOR_NAME");
                    if (string.IsNullOrEmpty(pedDetectorName))
                    {
                        issueHandler.AddIssue("Wait/PDU Properties", string.Format("A Wait/PDU on pole {0} has not been provided with a push button 'Detector Name': {1}.", poleNumber, pedDetectorName), IssueLevel.Required, logger);
                    }

                    if (KSProperties.TryGetValue(wait, "AUDIBLE", out int audible))
                    {
                        if (audible != (int)AudibleType.None && audible != (int)AudibleType.Normal && audible != (int)AudibleType.LoudAndQuiet)
                        {
                            issueHandler.AddIssue("Wait/PDU Properties", string.Format("A Wait/PDU on pole {0} has not been provided with a valid Audible value of 0 (None), 1 (Normal/Loud) or 2 (Loud and Quiet).", poleNumber), IssueLevel.Required, logger);
                        }
                    }
                    else
                    {
                        issueHandler.AddIssue("Wait/PDU Properties", string.Format("A Wait/PDU on pole {0} has not been provided with a valid Audible value of 0 (None), 1 (Normal/Loud) or 2 (Loud and Quiet).", poleNumber), IssueLevel.Required, logger);
                    }
                }
            }
        }

        private void CheckEquipment(IEnumerable<Tuple<FeatureEquipment, FeaturePole>> allEquipment)
        {
            logger.Debug("Checking Equipment...");
            foreach (var equipment in allEquipment)
            {
                var poleNumber = KSProperties.GetPoleNumber(equipment.Item1);
                var equipmentType = KSProperties.GetFeatureType(equipment.Item1);
                logger.Debug("Checking Equipment {0} attached to pole {1}...", equipmentType, poleNumber);

                ProductReader.Instance.GetEquipmentNumberOfNodes(equipmentType);

                if (equipment.Item1.DirectlyConnectedTo<FeaturePole>().Count() == 0)
                {
                    issueHandler.AddIssue("Equipment Properties", string.Format("An unconnected piece of equipiment has been identified at: {0}", equipment.Item1.BasePoint), IssueLevel.Warning, logger);
                }
                else
                {
                    // Only the four AGD subtypes are checked here. An AGD needs a NAME, and that
                    // name must appear exactly once among the detector inputs of signals connected
                    // to its pole.
                    var unitType = ProductReader.Instance.GetEquipmentSubType(equipmentType);
                    if (unitType == "vehicle" ||
                        unitType == "stopline" ||
                        unitType == "kerbside" ||
                        unitType == "oncrossing")
                    {
                        string agdName = KSProperties.GetProperty<string>(equipment.Item1, "NAME");
                        if (string.IsNullOrEmpty(agdName))
                        {
                            issueHandler.AddIssue("AGD Properties", string.Format("An AGD on pole {0} has not been provided with a 'Name': {1}.", poleNumber, agdName), IssueLevel.Required, logger);
                        }
                        else
                        {
                            // Item2 is the pole the equipment was found on. Each connected signal
                            // gives eight names: inputs 1 to 4 and the same four for "(NODE2)".
                            IEnumerable<Signal> connectedSignals = equipment.Item2.ConnectedTo<Signal>();
                            int inputNamesFound = 0;
                            for (int id = 0; id < connectedSignals.Count(); id++)
                            {
                                List<string> inputNames = new List<string>
                                {
                                    KSProperties.GetProperty<string>(connectedSignals.ElementAt(id), "DETECTOR_INPUT_NAME_1"),
                                    KSProperties.GetProperty<string>(connectedSignals.ElementAt(id), "DETECTOR_INPUT_NAME_2"),
                                    KSProperties.GetProperty<string>(connectedSignals.ElementAt(id), "DETECTOR_INPUT_NAME_3"),
                                    KSProperties.GetProperty<string>(connectedSignals.ElementAt(id), "DETECTOR_INPUT_NAME_4"),
                                    KSProperties.GetProperty<string>(connectedSignals.ElementAt(id), "DETECTOR_INPUT_NAME_1_(NODE2)"),
                                    KSProperties.GetProperty<string>(connectedSignals.ElementAt(id), "DETECTOR_INPUT_NAME_2_(NODE2)"),
                                    KSProperties.GetProperty<string>(connectedSignals.ElementAt(id), "DETECTOR_INPUT_NAME_3_(NODE2)"),
                                    KSProperties.GetProperty<string>(connectedSignals.ElementAt(id), "DETECTOR_INPUT_NAME_4_(NODE2)")
                                };

                                // Counts exact matches, with null entries never matching. For
                                // example, an AGD "D1" named on inputs 1 and 3 of one head gives
                                // 2, which is a Warning for being associated twice. A total of 0
                                // is a Warning for having no association.
                                inputNamesFound += inputNames.FindAll(n => agdName.Equals(n)).Count;
                            }

                            if (inputNamesFound == 0)
                            {
                                var polenumber = KSProperties.GetPoleNumber(equipment.Item2);
                                issueHandler.AddIssue("AGD Properties",
                                    string.Format("The AGD on pole {0} with name: {1}, requires association with a Signal Head using the Detector Name Input properties.", polenumber, agdName),
                                    IssueLevel.Warning, logger);
                            }
                            else if (inputNamesFound > 1)
                            {
                                var polenumber = KSProperties.GetPoleNumber(equipment.Item2);
                                issueHandler.AddIssue("AGD Properties",
                                    string.Format("The AGD on pole {0} with name: {1}, has an association with more than one Signal Head or Detector Input.", polenumber, agdName),
                                    IssueLevel.Warning, logger);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Cross-checks countdown PCAT node names against the PCAT_NAME links set on farside heads.
        /// Each must match exactly one on the other side.
        /// </summary>
        private void CheckPCATLinks(IEnumerable<Signal> signals, IEnumerable<Signal> otherSignals)
        {
            List<string> pCATNodeNames = new List<string>();
            List<string> linkNames = new List<string>();

            foreach (Signal otherSignal in otherSignals)
            {
                KSProperties.TryGetValue(otherSignal, "NODE_NAME", out string pCATName);
                var signalType = KSProperties.GetFeatureType(otherSignal);

                if (!string.IsNullOrEmpty(pCATName) && ProductReader.Instance.GetEquipmentType(signalType) == "countdown")
                {
                    pCATNodeNames.Add(pCATName);
                }
            }

            foreach (Signal signal in signals)
            {
                var type = KSProperties.GetFeatureType(signal);
                if (ProductReader.Instance.GetEquipmentType(type) == "farside")
                {
                    KSProperties.TryGetValue(signal, "PCAT_NAME", out string pcatName);
                    if (!string.IsNullOrEmpty(pcatName))
                    {
                        linkNames.Add(pcatName);
                    }
                }
            }

            foreach (string pcatName in pCATNodeNames)
            {
                // Matching uses substrings, not equality. For example, PCAT "P1" with links "P1"
                // and "P10" counts 2, because "P10" contains "P1", and is reported as linked to
                // several farsides.
                var foundCountInList = linkNames.Count(stringToCheck => stringToCheck.Contains(pcatName));

                if (foundCountInList == 0)
                {
                    issueHandler.AddIssue("PCAT Properties", string.Format("PCAT named \"{0}\" has not been associated with any farside.", pcatName), IssueLevel.Required, logger);
                }
                else if (foundCountInList > 1)
                {
                    issueHandler.AddIssue("PCAT Properties", string.Format("PCAT \"{0}\" appears connected to multiple farsides.", pcatName), IssueLevel.Required, logger);
                }
            }

            foreach (string linkName in linkNames)
            {
                // The reverse direction: each link must be contained in exactly one countdown
                // name. Zero matches means the linked PCAT is missing from the drawing.
                var foundCountInList = pCATNodeNames.Count(stringToCheck => stringToCheck.Contains(linkName));

                if (foundCountInList == 0)
                {
                    issueHandler.AddIssue("PCAT Properties", string.Format("PCAT named \"{0}\" not found in the drwaing.", linkName), IssueLevel.Required, logger);
                }
                else if (foundCountInList > 1)
                {
                    issueHandler.AddIssue("PCAT Properties", string.Format("PCAT \"{0}\" appears connected to multiple farsides.", linkName), IssueLevel.Required, logger);
                }
            }
        }

        /// <summary>
        /// A farside with a PCAT uses detector input 4 for the PCAT's faulty input. Those names
        /// must be unique and must not appear within any AGD name.
        /// </summary>
        private void CheckPCATFaultyInputName(IEnumerable<Signal> signals, IEnumerable<Tuple<FeatureEquipment, FeaturePole>> allEquipment)
        {
            List<string> invalidFaultyNames = new List<string>();

            foreach (Tuple<FeatureEquipment, FeaturePole> equipment in allEquipment)
            {
                var type = KSProperties.GetFeatureType(equipment.Item1);
                var unitType = ProductReader.Instance.GetEquipmentSubType(type);
                if (unitType == "vehicle" ||
                    unitType == "stopline" ||
                    unitType == "kerbside" ||
                    unitType == "oncrossing")
                {
                    KSProperties.TryGetValue(equipment.Item1, "NAME", out string agdName);
                    // AGD names are added even when missing (null). The comparison below skips
                    // nulls.
                    invalidFaultyNames.Add(agdName);
                }
            }

            List<string> validFaultyNames = new List<string>();
            foreach (Signal signal in signals)
            {
                var type = KSProperties.GetFeatureType(signal);
                KSProperties.TryGetValue(signal, "PCAT_NAME", out string pcatName);
                if (ProductReader.Instance.GetEquipmentType(type) == "farside" && !string.IsNullOrEmpty(pcatName))
                {
                    KSProperties.TryGetValue(signal, "DETECTOR_INPUT_NAME_4", out string pcatFaultyName);
                    if (!string.IsNullOrEmpty(pcatFaultyName))
                    {
                        validFaultyNames.Add(pcatFaultyName);
                    }
                }
            }

            IEnumerable<String> duplicatedNames = from x in validFaultyNames
                                                  group x by x into g
                                                  where g.Count() > 1
                                                  select g.Key;

            // Duplicates give one combined issue, and the AGD comparison is skipped for that run.
            if (duplicatedNames.Any())
            {
                issueHandler.AddIssue("PCAT Properties", string.Format("PCAT Faulty Input Name \"{0}\" is duplicated.", string.Join(",", duplicatedNames)), IssueLevel.Required, logger);
            }
            else
            {
                foreach (string faultName in validFaultyNames)
                {
                    // Substring test on AGD names. For example, faulty name "F1" flags AGD "F1"
                    // and also "AF12".
                    IEnumerable<String> wrongInput = from s in invalidFaultyNames where s != null && s.Contains(faultName) select s;
                    if (wrongInput.Any())
                    {
                        issueHandler.AddIssue("PCAT Properties", string.Format("Farside with PCAT attached has AGD \"{0}\" assigned to input 4.", string.Join(",", wrongInput)), IssueLevel.Required, logger);
                    }
                }
            }
        }

        /// <summary>
        /// Remote box signs need a unique NODE_NAME. The names used by the heads in signals (slots
        /// 1 and 2 only) must be unique, and both sets must match one to one.
        /// </summary>
        private void CheckRemoteBoxSigns(IEnumerable<Signal> boxSigns, IEnumerable<Signal> signals)
        {
            logger.Debug("Checking remote box signs...");
            List<string> boxSignNames = new List<string>();
            foreach (var boxSign in boxSigns)
            {
                KSProperties.TryGetValue(boxSign, "NODE_NAME", out string name);
                if (string.IsNullOrWhiteSpace(name))
                {
                    issueHandler.AddIssue("Remote Box Signs", string.Format("The remote box sign on pole {0} has no name assigned.", KSProperties.GetPoleNumber(boxSign)), IssueLevel.Required, logger);
                }
                else
                {
                    boxSignNames.Add(name);
                }
            }

            var duplicatedNames = boxSignNames.GroupBy(n => n).Any(c => c.Count() > 1);
            if (duplicatedNames)
            {
                issueHandler.AddIssue("Remote Box Signs", "Duplicate remote box sign names found.", IssueLevel.InvalidNetwork, logger);
            }

            List<string> boxSignNamesUsed = new List<string>();
            foreach (var sign in signals)
            {
                for (int index = 1; index <= 2; index++)
                {
                    var remoteBoxSignName = KSProperties.GetRemoteBoxSignName(sign, index);
                    if (!string.IsNullOrWhiteSpace(remoteBoxSignName))
                    {
                        boxSignNamesUsed.Add(remoteBoxSignName);
                    }
                }
            }

            var duplicatedNamesUsed = boxSignNamesUsed.GroupBy(n => n).Any(c => c.Count() > 1);
            if (duplicatedNamesUsed)
            {
                issueHandler.AddIssue("Remote Box Signs", "Duplicate remote box sign names found on signal heads.", IssueLevel.InvalidNetwork, logger);
                // Duplicate references end the check, so the set differences below aren't reported
                // on top of it.
                return;
            }

            // Example: entities named "R1" and "R2" with heads referencing only "R1" report "R2"
            // as unassigned. A head referencing "R3" is reported by the next loop.
            foreach (var unusedName in boxSignNames.Except(boxSignNamesUsed))
            {
                issueHandler.AddIssue("Remote Box Signs", string.Format("Box Sign {0} not assigned to a signal head.", unusedName), IssueLevel.InvalidNetwork, logger);
            }

            foreach (var unassignedName in boxSignNamesUsed.Except(boxSignNames))
            {
                issueHandler.AddIssue("Remote Box Signs", string.Format("Box sign {0} assigned to a signal head but does not have a valid remote box sign entity.", unassignedName), IssueLevel.InvalidNetwork, logger);
            }
        }

        /// <summary>
        /// Site name, author and revision number are required. Colour is optional but must equal
        /// the enum names Grey or Black exactly, with case counted.
        /// </summary>
        private void CheckCabinets()
        {
            logger.Debug("Checking Cabinets...");
            if (string.IsNullOrEmpty(cabinet.SiteName))
            {
                issueHandler.AddIssue("Cabinet", "The cabinet does not have a site name specified.", IssueLevel.Required, logger);
            }

            if (string.IsNullOrEmpty(cabinet.AuthorName))
            {
                issueHandler.AddIssue("Cabinet", "The cabinet does not have a site author name specified.", IssueLevel.Required, logger);
            }

            if (string.IsNullOrEmpty(cabinet.RevisionNumber))
            {
                issueHandler.AddIssue("Cabinet", "The cabinet does not have a revision number specified.", IssueLevel.Required, logger);
            }

            var colour = KSProperties.GetProperty<string>(cabinet.CabinetEntity, "COLOUR");
            if (!string.IsNullOrEmpty(colour))
            {
                if (colour != CabinetColour.Grey.ToString() &&
                    colour != CabinetColour.Black.ToString())
                {
                    issueHandler.AddIssue("Cabinet", "The cabinet has not been provided with a valid Colour: Grey or Black.", IssueLevel.Required, logger);
                }
            }

            // An expansion is needed when the built cabinet reports one and the cabinet entity is
            // connected to no other Controller.
            if (cabinet.HasExpansion && cabinet.CabinetEntity.ConnectedTo<Controller>().Count() == 0)
            {
                issueHandler.AddIssue("Cabinet Expansion", string.Format("The network connected to cabinet {0} requires an expansion cabinet. Please add to the drawing and connect via ducting.", cabinet.Name), IssueLevel.Required, logger);
            }
        }

        /// <summary>
        /// For each arm, checks voltage at each pole, spur-to-node associations and the total node
        /// count against the arm's power class limit.
        /// </summary>
        private void CheckNetworkCharacteristics(List<Arm> connections)
        {
            logger.Debug("Checking Network Characteristics...");
            foreach (var connection in connections)
            {
                int connectionNodeCount = 0;

                // An overloaded arm skips the pole walk, so its node count stays 0 and only the
                // overload issue is raised for it.
                if (connection.VoltageOverloaded == false)
                {
                    foreach (var pole in connection.AllPoles)
                    {
                        connectionNodeCount += pole.NodeCount;
                        // Stops the walk at the first pole whose minimum voltage exceeds the
                        // worst-case cumulative voltage, because later poles have no more voltage.
                        // Nodes after it are not counted.
                        if (pole.MinVoltageRequired > pole.LoadingWorstCase.CumulativeVoltage)
                        {
                            issueHandler.AddIssue("Minimum Voltage", string.Format("Insufficient voltage for pole {0} and those downstream using the current cabling design.", pole.ID), IssueLevel.InvalidNetwork, logger);
                            break;
                        }

                        if (pole.Spurs.Count > 0)
                        {
                            // make sure all the spurs are assigned to unique node ids.
                            var spurCountByNodeId = pole.Spurs.Where(s => !string.IsNullOrEmpty(s.ID)).GroupBy(s => s.ID).Select(s => new { NodeID = s.Key, Count = s.Count() }).ToDictionary(s => s.NodeID, s => s.Count);
                            var nodeIdsOnPole = pole.Nodes.Where(n => !string.IsNullOrEmpty(n.NodeIdentifier)).Select(s=>s.NodeIdentifier);
                            foreach (var spurAssoc in spurCountByNodeId)
                            {
                                if (spurAssoc.Value > 1)
                                {
                                    issueHandler.AddIssue("Spurs", string.Format("More than one spur has been associated with node {0} on pole {1}.", spurAssoc.Key, pole.ID), IssueLevel.Required, logger);
                                }

                                if (!nodeIdsOnPole.Contains(spurAssoc.Key))
                                {
                                    issueHandler.AddIssue("Spurs", string.Format("Node {0} associated with a spur on pole {1} is no longer available..", spurAssoc.Key, pole.ID), IssueLevel.Required, logger);
                                }
                            }
                        }
                    }
                }
                else
                {
                    issueHandler.AddIssue("Voltage Overload", string.Format("The voltage is overloaded on connection {0} on {1}", connection.ID, connection.Cic.Name), IssueLevel.InvalidNetwork, logger);
                }

                // High-power limit by default, replaced by the low-power limit for low-power arms.
                // The count includes nodes only up to any pole where a voltage break happened.
                var maxNodes = ProductReader.MaxNodesOnHighPowerArm;
                if (connection.ConnectionType == ArmType.LowPowerArm)
                {
                    maxNodes = ProductReader.MaxNodesOnLowPowerArm;
                }

                if (connectionNodeCount > maxNodes)
                {
                    issueHandler.AddIssue("Nodes", string.Format("The connection {0} on {1} can only support up to {2} nodes. This is required to maintain communication between nodes.", connection.ID, connection.Cic.Name, maxNodes), IssueLevel.Required, logger);
                }

            }
        }

        /// <summary>
        /// Checks that the phase is a single letter or A to F followed by 2.
        /// </summary>
        /// <param name="phase">The phase.</param>
        /// <returns>True if the phase is valid.</returns>
        private bool CheckValidPhase(string phase)
        {
            // Example: "A" and "Z" are valid, "B2" is valid, and "G2", "a", "AA" and null are
            // invalid.
            var validPhase = new Regex("^[A-Z]$|^[A-F]2$");
            return phase != null && validPhase.IsMatch(phase);
        }

        /// <summary>
        /// Generates an array of all poles for the cable with an index, which indicates the cable vertex of the pole.
        /// </summary>
        /// <param name="cable">The cable.</param>
        /// <returns></returns>
        private FeaturePole[] GetPolesOnCable(FeatureCable cable)
        {
            // The array is indexed by cable vertex: entry i is the pole at vertex i, or null. Only
            // poles physically linked to this cable whose location matches a vertex are placed.
            FeaturePole[] polesOnCable = new FeaturePole[cable.Vertices.Length];

            foreach (FeaturePole pole in GetPoleList(cable))
            {
                int index = GetCableVertexForPole(cable, pole);
                if (index != -1)
                {
                    polesOnCable[index] = pole;
                }
            }

            return polesOnCable;
        }

        /// <summary>
        /// Generates an array of all smartloops for the cable with an index, which indicates the cable vertex of the smartloop.
        /// </summary>
        /// <param name="cable">The cable.</param>
        /// <returns></returns>
        private DuctBox[] GetSmartloopsOnCable(FeatureCable cable)
        {
            // Same layout as GetPolesOnCable, filled from duct boxes directly connected to the
            // cable that carry the smartloop alias.
            DuctBox[] smartloopsOnCable = new DuctBox[cable.Vertices.Length];

            foreach (DuctBox smartloop in cable.DirectlyConnectedTo<DuctBox>().Where(x => x.Alias.Equals("Ductbox Type Loop+")))
            {
                int index = GetCableVertexForSmartloop(cable, smartloop);
                if (index != -1)
                {
                    smartloopsOnCable[index] = smartloop;
                }
            }

            return smartloopsOnCable;
        }

        /// <summary>
        /// Gets the index of this pole connection to the specified cable.
        /// </summary>
        /// <param name="cable">The cable.</param>
        /// <param name="pole">The pole.</param>
        /// <returns></returns>
        private int GetCableVertexForPole(FeatureCable cable, FeaturePole pole)
        {
            // Cable connects to a duct box which connects to a pole.
            Point3D polePoint = pole.BasePoint.Value;
            // A pole without its own ducts is matched at its first duct box's base point, since
            // the cable is drawn through the duct box, not to the pole.
            if (pole.DirectlyConnectedTo<Duct>().Count() == 0)
            {
                var ductBox = pole.DirectlyConnectedTo<DuctBox>().FirstOrDefault();
                if (ductBox != null)
                {
                    polePoint = ductBox.BasePoint.Value;
                }
            }

            // Returns the first vertex that LogicallyEqual reports as the same point, or -1 if
            // there is none. The -1 result triggers unlinking in AutoConnectPolesAndCables and is
            // skipped by the array builders.
            for (int vertexIndex = 0; vertexIndex < cable.Vertices.Length; vertexIndex++)
            {
                if (Utility.LogicallyEqual(polePoint, cable.Vertices[vertexIndex]))
                {
                    return vertexIndex;
                }
            }

            return -1;
        }

        /// <summary>
        /// Gets the index of this smartloop connection to the specified cable.
        /// </summary>
        /// <param name="cable">The cable.</param>
        /// <param name="smartloop">The smartloop.</param>
        /// <returns></returns>
        private int GetCableVertexForSmartloop(FeatureCable cable, DuctBox smartloop)
        {
            // Smartloops are matched at their own base point only, with no duct box fallback.
            Point3D smartloopPoint = smartloop.BasePoint.Value;
            for (int vertexIndex = 0; vertexIndex < cable.Vertices.Length; vertexIndex++)
            {
                if (Utility.LogicallyEqual(smartloopPoint, cable.Vertices[vertexIndex]))
                {
                    return vertexIndex;
                }
            }

            return -1;
        }

        /// <summary>
        /// Gets a list of poles that are attached to this cable.
        /// </summary>
        /// <param name="cable">The cable.</param>
        /// <returns></returns>
        private List<FeaturePole> GetPoleList(FeatureCable cable)
        {
            // Scans every pole in the drawing and compares cable Ids, so each GetPolesOnCable call
            // costs one pass over all poles and their cables.
            List<FeaturePole> polesOnThisCable = new List<FeaturePole>();

            var allPoles = new Interaction().GetAllFeatures<FeaturePole>();
            foreach (var pole in allPoles)
            {
                foreach (var connection in pole.GetPhysicallyConnectedCables())
                {
                    if (cable.Id.Equals(connection.Id))
                    {
                        polesOnThisCable.Add(pole);
                        break;
                    }
                }
            }

            return polesOnThisCable;
        }

        /// <summary>
        /// Builds a pole with its connected components.
        /// </summary>
        /// <param name="poleEntity">The pole entity.</param>
        /// <returns></returns>
        private Pole BuildPole(FeaturePole poleEntity)
        {
            // Build order sets the order of pole.Nodes, and with it the identifier numbering:
            // direct signals first, then push buttons, then bracket signals and detectors in
            // equipment order.
            var pole = new Pole(poleEntity);
            foreach (var signalEntity in poleEntity.DirectlyConnectedTo<Signal>().Where(s => s.Alias != "Type 091"))
            {
                BuildSignal(pole, signalEntity);
            }

            foreach (var pedEntity in poleEntity.DirectlyConnectedTo<PushButton>())
            {
                BuildPedEquipment(pole, pedEntity);
            }

            foreach (var otherEntity in poleEntity.DirectlyConnectedTo<FeatureEquipment>())
            {
                // Alias tests ignore case. Every signal hung from a bracket is built, with no
                // "Type 091" filter. Equipment matching neither "bracket" nor "detector"/"pec" is
                // ignored.
                if (otherEntity.Alias.ToLower().Contains("bracket"))
                {
                    foreach (var signalEntity in otherEntity.DirectlyConnectedTo<Signal>())
                    {
                        BuildSignal(pole, signalEntity);
                    }
                }
                else if (otherEntity.Alias.ToLower().Contains("detector") || otherEntity.Alias.ToLower().Contains("pec"))
                {
                    BuildDetector(pole, otherEntity);
                }
            }

            return pole;
        }

        /// <summary>
        /// Recursively builds a spur of cables.
        /// </summary>
        /// <param name="cable">The cable.</param>
        /// <param name="pole">The pole.</param>
        private Spur BuildSpur(FeatureCable cable, Pole pole)
        {
            // Each spur numbers its poles from 1, independent of the arm counter, which keeps
            // running after the spur returns.
            nodeOrderIdSpurCable = 1;

            Spur spur = new Spur(cable, pole);

            BuildCableChain(cable, spur, pole.PoleEntity);

            return spur;
        }

        /// <summary>
        /// Builds the network between the cabinet and poles.
        /// </summary>
        /// <param name="cableList">The cable list.</param>
        /// <returns></returns>
        private bool BuildNetwork(List<FeatureCable> cableList)
        {
            // One arm per cabinet cable, in the order FindCables collected them.
            // ProcessConnections on the cabinet decides whether the set of arms is accepted.
            var arms = new List<Arm>();
            foreach (var cable in cableList)
            {
                arms.Add(BuildArm(cable));
            }

            return cabinet.ProcessConnections(arms);
        }

        /// <summary>
        /// Builds the cabling starting at a cabinet feature.
        /// </summary>
        /// <param name="cable">The cable.</param>
        /// <returns></returns>
        private Arm BuildArm(FeatureCable cable)
        {
            // Each arm numbers its poles from 1.
            nodeOrderIdMainCable = 1;

            Arm arm = new Arm(cable);

            BuildCableChain(cable, arm, cabinet.CabinetEntity);

            return arm;
        }

        /// <summary>
        /// Recursively builds a chain of cables, poles and nodes.
        /// </summary>
        /// <param name="cable">The cable.</param>
        /// <param name="cableStart">The source of this cable, cabinet or pole.</param>
        /// <param name="startFeature">The start feature<see cref="Feature"/>.</param>
        private void BuildCableChain(FeatureCable cable, CableStart cableStart, Feature startFeature)
        {
            // Marks the upstream end of the next segment. It starts as the arm or spur and moves
            // to each pole as that pole is built.
            ConnectionPoint startPoint = cableStart;
            FeaturePole[] polesOnCable = GetPolesOnCable(cable);
            DuctBox[] smartloopsOnCable = GetSmartloopsOnCable(cable);

            bool hasSmartloops = smartloopsOnCable.Where(x => x != null).Any();
            bool hasPoles = polesOnCable.Where(x => x != null).Any();

            // Smartloops cannot be on a cable from a controller. If poles are also present, the
            // mixed-types message is used instead.
            if (startFeature is Controller)
            {
                if (hasSmartloops && hasPoles)
                {
                    issueHandler.AddIssue("Smartloop Connection", string.Format("Cable starting at {0} contains smartloops: smartloops cannot be mixed with other node types on the same cable.", cable.BasePoint), IssueLevel.Required, logger);
                }
                // smartloops are invalid if the cable comes directly from the controller.
                else if (hasSmartloops)
                {
                    issueHandler.AddIssue("Smartloop Connection", string.Format("Cable starting at {0} contains smartloops: smartloops cannot be connected directly to a controller.", cable.BasePoint), IssueLevel.Required, logger);
                }
            }
            else if (startFeature is FeaturePole && hasSmartloops)
            {
                // The starting pole sits at vertex 0, so more than one pole means the smartloops
                // share the cable with other poles.
                if (polesOnCable.Where(p => p != null).Count() > 1)
                {
                    issueHandler.AddIssue("Mixed node types", string.Format("Cable starting at {0} has a mixture of Smartloop and other node types.", cable.BasePoint), IssueLevel.Required, logger);
                }
            }

            if (hasPoles)
            {
                // Rings are exempt because their last segment returns to the cabinet. For other
                // arms and spurs, a cable whose last vertex has no pole (and that has no
                // smartloops) has extra cable at the end.
                if ((cableStart as Arm != null && (cableStart as Arm).ConnectionType != ArmType.Ring) || cableStart as Spur != null)
                {
                    if (polesOnCable.Last() == null && !hasSmartloops)
                    {
                        issueHandler.AddIssue("Unused Cable", string.Format("Extra cable has been found at the end of cable starting at {0} that is not attached to any poles.", cable.BasePoint), IssueLevel.Warning, logger);
                    }
                }
            }

            if (hasSmartloops)
            {
                if ((cableStart as Arm != null && (cableStart as Arm).ConnectionType != ArmType.Ring) || cableStart as Spur != null)
                {
                    if (smartloopsOnCable.Last() == null)
                    {
                        issueHandler.AddIssue("Unused Cable", string.Format("Extra cable has been found at the end of cable starting at {0} that is not attached to any Smartloops.", cable.BasePoint), IssueLevel.Warning, logger);
                    }
                }
            }

            // previousVertex is the vertex of the last pole built (0 at the start), so each
            // segment is measured from there.
            int previousVertex = 0;
            double smartloopSpurCableLength = 0;
            // Starts at 1 because vertex 0 is the start feature. The start pole of a spur is not
            // built again.
            for (int vertexIndex = 1; vertexIndex < cable.Vertices.Length; vertexIndex++)
            {
                if (hasPoles)
                {
                    FeaturePole poleEntity = polesOnCable[vertexIndex];
                    if (poleEntity != null)
                    {
                        Pole pole = BuildPole(poleEntity);

                        // Example: a 40 segment from the cabinet to a pole of height 5 gives 40 +
                        // 0 + 5 + PoleTopPCBCableLength + 3 spare. From a pole of height 4, the
                        // start pole's 4 is added and the spare is not.
                        double distance = cable.DistanceTo(new int[] { previousVertex, vertexIndex });
                        distance += (startPoint is Pole) ? (startPoint as Pole).Height : 0;
                        distance += pole.Height;
                        distance += ProductReader.PoleTopPCBCableLength;
                        // True only while startPoint is still the arm or spur, which is the first
                        // segment of the chain.
                        if (startPoint is CableStart)
                        {
                            distance += SpareCable;
                        }

                        cabinet.TotalCableLength += distance;
                        // The cable name follows the cabinet's cable type. The same choice is made
                        // for the closing ring segment.
                        Cable cableToStartPoint = new Cable(
                            cabinet.CableType == CableType.Standard ? "Cable Plus+" : "Cable Plus+ Thin",
                            startPoint,
                            pole,
                            distance);

                        // Both ends are linked so later checks can walk from a pole to its
                        // neighbours through UpstreamCable and DownstreamCable.
                        startPoint.DownstreamCable = cableToStartPoint;
                        pole.UpstreamCable = cableToStartPoint;

                        // build the spurs
                        foreach (var thisPoleCable in poleEntity.GetPhysicallyConnectedCables())
                        {
                            // Other cables starting at this pole are spurs. Each is built
                            // depth-first through BuildSpur before this cable continues. The
                            // current cable is excluded from that search.
                            if (thisPoleCable != cable && thisPoleCable.GetCableVertexOfFeature(poleEntity) == 0)
                            {
                                var spur = BuildSpur(thisPoleCable, pole);
                                spur.IsSmartloopSpur = GetSmartloopsOnCable(thisPoleCable).Where(x => x != null).Any();
                                pole.Add(spur);
                            }
                        }

                        // Counts the nodes that can carry a spur: nearside nodes, and RAG nodes
                        // without a PCAT name whose feature type is not "077A". More spurs than
                        // these is Required.
                        var spurCapableNodeCount = 0;
                        foreach (var n in pole.Nodes)
                        {
                            if (n is NearsideNode)
                            {
                                spurCapableNodeCount++;
                            }
                            else if (n is RagNode ragNode)
                            {
                                if (string.IsNullOrEmpty(ragNode.PcatName) && KSProperties.GetFeatureType(n.FeatureEntity) != "077A")
                                {
                                    spurCapableNodeCount++;
                                }
                            }
                        }

                        if (pole.Spurs.Count > spurCapableNodeCount)
                        {
                            issueHandler.AddIssue("Spurs and Nodes",
                                string.Format("{0} spur(s) found at pole {1} cannot be supported as there's only {2} node(s) available on that pole.", pole.Spurs.Count, pole.ID, spurCapableNodeCount),
                                IssueLevel.Required,
                                logger);
                        }

                        // Each solar cell needs a RAG node on the pole.
                        if (pole.PoleMounts.Where(pm => pm is SolarCell).Count() > pole.Nodes.Where(n => n is RagNode).Count())
                        {
                            issueHandler.AddIssue("Detectors", string.Format("A Solar Cell found at Pole {0} cannot be supported as there is no RAG node to support it.", pole.ID),
                                IssueLevel.Required,
                                logger);
                        }

                        // Move the upstream end to this pole for the next segment.
                        startPoint = pole;
                        previousVertex = vertexIndex;

                        // Every node on a pole gets the same order ID. Example: arm poles P5 then
                        // P7 get "1" and "2", and a spur from P5 restarts at "1".
                        if (cableStart is Arm)
                        {
                            // set node id's for the main cable flow
                            foreach (Node node in pole.Nodes)
                            {
                                node.OrderID = nodeOrderIdMainCable.ToString();
                            }
                            nodeOrderIdMainCable++;
                        }
                        else if (cableStart is Spur)
                        {
                            // set node id's for the spur.
                            foreach (Node node in pole.Nodes)
                            {
                                node.OrderID = nodeOrderIdSpurCable.ToString();
                            }
                            nodeOrderIdSpurCable++;
                        }
                    }
                }

                if (hasSmartloops)
                {
                    DuctBox smartloopOnCable = smartloopsOnCable[vertexIndex];
                    if (smartloopOnCable != null)
                    {
                        // BuildSmartloop takes its pole number from the cable's start feature.
                        Smartloop smartloop = BuildSmartloop(smartloopOnCable, startFeature);

                        // add a smartloop node to the pole
                        if (startFeature is FeaturePole)
                        {
                            (startPoint.StartingPoint as Pole).Add(smartloop);
                        }

                        // Adds the length of each segment that ends at a smartloop.
                        smartloopSpurCableLength += cable.DistanceTo(new int[] { vertexIndex - 1, vertexIndex });
                        // Only when a smartloop sits at the final vertex. Example: vertices pole,
                        // bend, SL, SL with segments 3, 5 and 7. The smartloop segments sum to 12
                        // of 15, so totalLength is 3 before the start pole's height is added.
                        if (vertexIndex == cable.Vertices.Length - 1)
                        {
                            double totalLength = cable.DistanceTo(new int[] { 0, vertexIndex }) - smartloopSpurCableLength;
                            if (startFeature is FeaturePole)
                            {
                                // add the height of the starting pole.
                                totalLength += (startPoint.StartingPoint as Pole).Height;
                                (startPoint.StartingPoint as Pole).SmartloopSpurCableLength += totalLength;
                            }

                            // Checked against the same limit used for the three-node pole check
                            // below.
                            if (totalLength > ProductReader.MaxCableLengthBetweenThreeNodes)
                            {
                                issueHandler.AddIssue("Cable Length", string.Format(
                                    "The spur cable containing smartloops running from pole {0} has a cable length of {1}m. This exceeds the maximum cable length of {2}m that is supported.",
                                    (startPoint.StartingPoint as Pole).ID, totalLength, ProductReader.MaxCableLengthBetweenThreeNodes), IssueLevel.Required, logger);
                            }

                            cabinet.TotalCableLength += totalLength;
                        }
                    }
                }
            }

            if (cableStart is Arm)
            {
                // A ring closes from the last pole back to the cable's last vertex at the cabinet.
                // That length, plus the last pole's height and the spare, becomes a cable back to
                // the arm.
                if ((cableStart as Arm).ConnectionType == ArmType.Ring)
                {
                    // finish off ring connection
                    double distance = cable.DistanceTo(new int[] { previousVertex, cable.Vertices.Length - 1 });
                    distance += (startPoint is Pole) ? (startPoint as Pole).Height : 0;
                    distance += SpareCable;

                    cabinet.TotalCableLength += distance;
                    Cable cableToStartPoint = new Cable(
                        cabinet.CableType == CableType.Standard ? "Cable Plus+" : "Cable Plus+ Thin",
                        startPoint,
                        cableStart,
                        distance);

                    startPoint.DownstreamCable = cableToStartPoint;
                    cableStart.UpstreamCable = cableToStartPoint;
                }

                // Runs only when the chain is an arm, over cableStart.AllPoles. Example: an
                // upstream length of 120 plus a downstream length of 90 is checked as 210 against
                // the maximum.
                foreach (var pole in cableStart.AllPoles)
                {
                    if (pole.DownstreamCable != null && (pole.UpstreamCable.Length + pole.DownstreamCable.Length) > ProductReader.MaxCableLengthBetweenThreeNodes)
                    {
                        var poleStart = pole.UpstreamCable.OtherEnd(pole);
                        var poleStartId = string.Format("pole {0}", poleStart.ID);
                        // An arm end is reported as "the cabinet", and a spur end as the pole the
                        // spur starts from.
                        if (poleStart as Arm != null)
                        {
                            poleStartId = "the cabinet";
                        }
                        else if (poleStart as Spur != null)
                        {
                            poleStartId = string.Format("pole {0}", poleStart.StartingPoint.ID);
                        }

                        var poleEnd = pole.DownstreamCable.OtherEnd(pole);
                        var poleEndId = string.Format("pole {0}", poleEnd.ID);
                        if (poleEnd as Arm != null)
                        {
                            poleEndId = "the cabinet";
                        }
                        else if (poleEnd as Spur != null)
                        {
                            poleEndId = string.Format("pole {0}", poleEnd.StartingPoint.ID);
                        }

                        issueHandler.AddIssue("Cable Length",
                            string.Format("The cable running from {0} through pole {1} to {2} exceeds {3}m. This exceeds the maximum cable length supported over three nodes.", poleStartId, pole.ID, poleEndId, ProductReader.MaxCableLengthBetweenThreeNodes), IssueLevel.Required, logger);
                    }
                }
            }
        }
    }
}
