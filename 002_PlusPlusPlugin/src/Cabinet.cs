/*
 * Models a controller cabinet read from an AutoCAD drawing entity and works out its electrical
 * layout and parts list. ProcessConnections takes the arms attached to the controller, computes
 * their loads, and packs them into CICs. It then places the CICs in this main cabinet or in an
 * expansion cabinet it creates, builds power kits from them, and appends accessory part entries.
 * The main Cabinet owns the expansion Cabinet, and aggregate members such as Cabinets, AllPoles,
 * AllConnections and TotalPower combine both. Most failures are recorded through the shared
 * NetworkIssueHandler and signalled by a false or null result; GetPowerKitForArm is the one place
 * that throws.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using JalroTix.Framework.Interactivity.Core;
using JalroTix.Framework.Interactivity.Features;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media.Media3D;

namespace PlusPlusPlugin
{
    public class Cabinet
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private const int MaxCabinetsIncludingExpansion = 1;
        private const int MaxPowerStandardMSP = 1000; // Watts
        private const int MaxPowerHighLoadMSP = 2560; // Watts
        /// <summary>
        /// Headroom added to TotalPower before it is compared with MaxPowerStandardMSP in
        /// IdentifyPartsRequired.
        /// </summary>
        private const int TotalPowerMargin = 100; // Watts
        /// <summary>
        /// Number of PSUs one in-rush part covers; each cabinet with more than this many PSUs adds
        /// another HC007 entry.
        /// </summary>
        private const int MaxPsuPerInRush = 3;

        private readonly CabinetIdentifier cabinetIdentifier;
        private readonly CabinetColour colour;
        private readonly CableType cableType;
        private readonly bool lightningProtection;
        private readonly bool passiveSafetyRelay;
        /// <summary>
        /// Read from the entity only for the main cabinet; an expansion cabinet keeps 0.
        /// </summary>
        private int version;
        private readonly NetworkIssueHandler issueHandler = NetworkIssueHandler.GetInstance();
        /// <summary>
        /// CICs owned by this cabinet. PopulateCabinets fills it, and when no expansion is needed
        /// it replaces it with the list PopulateCICs built.
        /// </summary>
        private List<Cic> cics = new List<Cic>();

        /// <summary>
        /// The expansion cabinet is built with this same constructor and the same controller
        /// entity, so it reads the same properties but picks the expansion controller part for its
        /// own PartNumbers.
        /// </summary>
        public Cabinet(CabinetIdentifier cabId, Controller cabinetEntity)
        {
            TotalCableLength = 0;
            cabinetIdentifier = cabId;
            CabinetEntity = cabinetEntity;
            // A missing site, author or revision value becomes an empty string rather than null,
            // so the labels and reports that use them need no null checks.
            if (KSProperties.TryGetValue(cabinetEntity, "SITE_NAME", out string siteName))
                SiteName = siteName;
            else
                SiteName = string.Empty;


            if (KSProperties.TryGetValue(cabinetEntity, "AUTHOR_NAME", out string authorName))
                AuthorName = authorName;
            else
                AuthorName = string.Empty;

            if (KSProperties.TryGetValue(cabinetEntity, "REVISION_NUMBER", out string revNumber))
                RevisionNumber = revNumber;
            else
                RevisionNumber = string.Empty;


            // Only the main cabinet reads its version and used node identifiers; for an expansion
            // cabinet UsedNodeIdentifiers stays null.
            if (cabId == CabinetIdentifier.Main)
            {
                version = KSProperties.GetCabinetVersion(cabinetEntity);
                UsedNodeIdentifiers = KSProperties.GetUsedNodeIdentifiers(cabinetEntity);
            }

            // Every cabinet is created with PowerRedundancy true, so the redundant branches in
            // PopulateCICs, PopulateCabinets and IdentifyPowerEquipment are the ones taken.
            PowerRedundancy = true; //Only allow redundancy cabinets now

            // If COLOUR does not parse as a CabinetColour, TryParse leaves colour at the enum's
            // default value, and that value then feeds the part lookups below.
            Enum.TryParse(KSProperties.GetProperty<string>(cabinetEntity, "COLOUR"), out colour);

            // The result of TryGetValue is ignored; a missing value reaches the switch and is
            // handled by its default case.
            KSProperties.TryGetValue(cabinetEntity, "CABLE_TYPE", out string cableTypeRaw);

            // Only the two listed gauge strings are recognised. Any other text records an
            // InvalidNetwork issue and leaves cableType at its default value.
            switch (cableTypeRaw)
            {
                case "2.5mm":
                    cableType = CableType.Standard;
                    break;
                case "1.5mm":
                    cableType = CableType.Thin;
                    break;
                default:
                    NetworkIssueHandler.GetInstance().AddIssue("Controller Properties", $"Unknown cable type found: {cableTypeRaw}", IssueLevel.InvalidNetwork, Logger);
                    break;
            }

            // STOOL is stored as an integer and cast straight to CabinetStool, so the stored
            // number must match the enum's values.
            CabinetStool = (CabinetStool)KSProperties.GetProperty<int>(cabinetEntity, "STOOL");

            // Main and expansion cabinets each look up their own controller part by product name
            // and colour text.
            if (cabinetIdentifier == CabinetIdentifier.Main)
                PartNumbers.AddRange(ProductReader.Instance.GetControllerPart("Siemens Plus+ Controller", colour.ToString()));
            else
                PartNumbers.AddRange(ProductReader.Instance.GetControllerPart("Siemens Plus+ Expansion Controller", colour.ToString()));
            PartNumbers.Add(ProductReader.Instance.GetControllerStoolPart(CabinetStool.ToString(), colour.ToString()));

            // Each optional accessory adds one part entry when its flag is set. The mimic board
            // counts only when its property is exactly "Attached".
            lightningProtection = KSProperties.GetProperty<bool>(cabinetEntity, "LIGHTNING_PROTECTION");
            if (lightningProtection)
                PartNumbers.Add(ProductReader.Instance.GetControllerAccessoryPart("HC009"));

            passiveSafetyRelay = KSProperties.GetProperty<bool>(cabinetEntity, "PASSIVE_SAFETY_RELAY");
            if (passiveSafetyRelay)
                PartNumbers.Add(ProductReader.Instance.GetControllerAccessoryPart("HC010"));

            if (KSProperties.TryGetValue(cabinetEntity, "MIMIC_BOARD_ATTACHED", out string mimic) && mimic == "Attached")
                PartNumbers.Add(ProductReader.Instance.GetControllerAccessoryPart("HC013"));

            Logger.Debug("{0} cabinet object created.", Name);
        }

        #region Properties
        public int ID => (int)cabinetIdentifier;
        public string Name => cabinetIdentifier.ToString();
        public Controller CabinetEntity { get; }
        public List<string> UsedNodeIdentifiers { get; }
        public bool PowerRedundancy { get; }
        public CabinetStool CabinetStool { get; }

        /// <summary>
        /// Setting Version also writes the value back to the controller entity, which keeps the
        /// drawing and this object in step.
        /// </summary>
        public int Version
        {
            get => version;
            internal set
            {
                version = value;
                KSProperties.SetCabinetVersion(CabinetEntity, value);
            }
        }

        /// <summary>
        /// Both labels read the current date each time they are called. The file label uses the
        /// sortable yyyy-MM-dd form.
        /// </summary>
        public string BuildAndVersionLabel => $"Version: {Version} Built: {DateTime.Now.Date.ToShortDateString()}";

        public string BuildAndVersionFileLabel => $"v{Version} ({DateTime.Now.Date.ToString("yyyy-MM-dd")})";

        public Point3D Location => CabinetEntity.BasePoint.Value;

        //Get the default cabinet, and any expansion cabinet, within a list
        public List<Cabinet> Cabinets
        {
            // Builds a new list on each read, with this cabinet first and then the expansion
            // cabinet once PopulateCabinets has created it.
            get
            {
                var allCabinets = new List<Cabinet>() { this };

                if (HasExpansion)
                {
                    allCabinets.Add(ExpansionCabinet);
                }

                return allCabinets;
            }
        }
        //Get a list of CICS, ordered by their ID
        public List<Cic> Cics => cics.OrderBy(c => c.ID).ToList();

        //Get the number of arms for the cabinet
        public int ArmCount
        {
            // Counts arms over the internal CIC list of this cabinet only; the expansion cabinet's
            // arms are not included.
            get
            {
                var armSum = 0;
                foreach (var cic in cics)
                {
                    armSum += cic.Connections.Count;
                }

                return armSum;
            }
        }

        //Get a list of the cabinets primary poles and spur poles
        public List<Pole> Poles
        {
            // Each arm contributes its main-cable poles, followed by the poles on those poles'
            // spurs, one level deep.
            get
            {
                var poles = new List<Pole>();
                foreach (Cic cic in cics)
                {
                    foreach (var arm in cic.Connections)
                    {
                        poles.AddRange(arm.MainCablePoles);

                        foreach (var pole in arm.MainCablePoles)
                        {
                            poles.AddRange(pole.PolesOnSpurs);
                        }
                    }
                }

                return poles;
            }
        }
        //Get the total number of primary and spur poles
        public int PoleCount
        {
            // Rebuilds the whole Poles list on every read just to count it.
            get
            {
                return Poles.Count;
            }
        }

        //Get both the poles for the main cabinet, as well as the expansion poles
        public List<Pole> AllPoles
        {
            // Main cabinet poles come first, then the expansion cabinet's poles.
            get
            {
                var allCabPoles = new List<Pole>();
                allCabPoles.AddRange(Poles);

                if (HasExpansion)
                    allCabPoles.AddRange(ExpansionCabinet.Poles);

                return allCabPoles;
            }
        }

        //Get the total of both all the cabinets primary and spur poles
        public int AllPoleCount
        {
            get
            {
                return AllPoles.Count;
            }
        }

        //Get a list of all connections i.e. arms on the cabinet
        public List<Arm> Connections
        {
            // Walks CICs in ID order, so the arms come out grouped by CIC ID.
            get
            {
                var allArms = new List<Arm>();

                foreach (var cic in Cics)
                {
                    allArms.AddRange(cic.Connections);
                }

                return allArms;
            }
        }

        //Get a list of the main and expansion cabinets' connections
        public List<Arm> AllConnections
        {
            // This cabinet's arms are listed first and the expansion cabinet's arms are appended
            // after them.
            get
            {
                var allArms = new List<Arm>();

                foreach (var cic in Cics)
                {
                    allArms.AddRange(cic.Connections);
                }

                if (HasExpansion && this != ExpansionCabinet)
                {
                    allArms.AddRange(ExpansionCabinet.Connections);
                }

                return allArms;
            }
        }

        //Get the total amperage load on the cabinet
        public double Load
        {
            // Sums the TotalLoad of each CIC in amps, recomputing and logging on every read.
            // PopulateCabinets reads it to rank the cabinets.
            get
            {
                var totalLoad = 0.0;
                foreach (Cic cic in Cics)
                {
                    totalLoad += cic.TotalLoad;
                }

                Logger.Debug("Total load for Cabinet {0} is {1:0.0000}A.", Name, totalLoad);

                return totalLoad;
            }
        }

        //Get the total power (W.) usage on the cabinet
        public double Power
        {
            get
            {
                var totalPower = 0.0;
                foreach (Cic cic in Cics)
                {
                    totalPower += cic.TotalPower;
                }

                Logger.Debug("Total power for Cabinet {0} is {1:0.0000}W.", Name, totalPower);

                return totalPower;
            }
        }

        //Get the total power (W.) usage between the main and expansion cabinets
        public double TotalPower
        {
            // Main cabinet power plus the expansion cabinet's own Power. IdentifyPartsRequired
            // adds TotalPowerMargin to this total before comparing it with MaxPowerStandardMSP.
            get
            {
                var totalPower = Power;
                if (HasExpansion && this != ExpansionCabinet)
                {
                    totalPower += ExpansionCabinet.Power;
                }

                Logger.Debug("Total power for Cabinet {0} is {1:0.0000}W.", Name, totalPower);

                return totalPower;
            }
        }

        //Get the expansion cabinet if available
        public Cabinet ExpansionCabinet { get; private set; }

        //Check if an expansion cabinet exists
        public bool HasExpansion => ExpansionCabinet != null;

        //Get the name of the site associated with this network
        public string SiteName { get; private set; }

        //Get the total length of cable for the cabinet
        public double TotalCableLength { get; internal set; }

        //Get the name of the author that creates the network on AutoCAD
        public string AuthorName { get; private set; }
        public string RevisionNumber { get; private set; }
        /// <summary>
        /// On the main cabinet this collects every part for the job, including the parts
        /// IdentifyPartsRequired counts for the expansion cabinet.
        /// </summary>
        public List<PartEntry> PartNumbers { get; } = new List<PartEntry>();
        /// <summary>
        /// Filled by IdentifyPowerEquipment during ProcessConnections and read by
        /// GetPowerKitForCIC, GetPowerKitForArm and CountPsusRequired.
        /// </summary>
        public List<PowerKit> PowerKits { get; } = new List<PowerKit>();
        public CableType CableType => cableType;
        #endregion

        //Try to add a CIC to the cabinet
        public bool TryAdd(Cic cic)
        {
            Logger.Debug("Trying to add CIC {0} to cabinet {1}.", cic.ID, Name);

            // Adds the CIC first and then tests the summed load of all CICs against the cabinet
            // limit, undoing the add on failure. Example: with a 10 A limit and 7 A already held,
            // a 4 A CIC gives 11 A, so it is removed and the method returns false.
            cics.Add(cic);

            if (cics.Sum(c => c.TotalLoad) > LoadingUtility.Instance.GetCabinetMaxLoad(PowerRedundancy))
            {
                Logger.Debug("Could not add CIC to this cabinet, would cause overload.");

                cics.Remove(cic);

                return false;
            }

            return true;
        }

        //Populate the CICs based on the arms attached to the controller
        public bool ProcessConnections(List<Arm> connections)
        {
            Logger.Debug("Processing connections...");

            var originalCount = connections.Count;
            if (originalCount > 0)
            {
                //work out the current for all the arms in the given list of arms
                foreach (var con in connections)
                {
                    // CumulativeCurrent has to be computed for each arm before the filter below
                    // and the sorts in PopulateCICs read it.
                    con.CalculateLoad();
                }
                // Removes unloaded arms from the caller's list itself, so the caller also sees the
                // shortened list.
                connections.RemoveAll(a => a.CumulativeCurrent == 0.0);
                if (originalCount != connections.Count)
                    Logger.Debug("Removed {0} connections as no load found on them.", originalCount - connections.Count);

                if (connections.Count > 0)
                {
                    //If new CICs are needed for allocation, create them and add the arms
                    var processedCics = PopulateCICs(connections, out bool expansionRequired);

                    // A null result means PopulateCICs hit a CIC-count or power limit and has
                    // already recorded an issue.
                    if (processedCics != null)
                    {
                        if (PopulateCabinets(processedCics, expansionRequired))
                        {
                            // Power kits must exist before IdentifyPartsRequired, because it
                            // counts PSUs from them.
                            IdentifyPowerEquipment();

                            IdentifyPartsRequired();

                            return true;
                        }
                    }
                }
                else
                    issueHandler.AddIssue("Connection Checks", "None of the connections have any load. Have poles been attached? Has equipment been attached?", IssueLevel.Required, Logger);
            }
            else
                issueHandler.AddIssue("Connection Checks", "No connections found.", IssueLevel.Required, Logger);

            return false;
        }

        public PowerKit GetPowerKitForCIC(Cic cic)
        {
            // Returns null when no power kit lists the CIC.
            return PowerKits.FirstOrDefault(pow => pow.Cics.Contains(cic));
        }

        public PowerKit GetPowerKitForArm(Arm arm)
        {
            // Only this cabinet's CICs are searched, so an arm held by the expansion cabinet makes
            // this method throw; call it on the cabinet that holds the arm.
            var cic = cics.FirstOrDefault(c => c.Connections.Contains(arm));
            if (cic == null)
            {
                var ex = new ArgumentException("Arm cannot be found for cabinet.", nameof(arm));
                Logger.Error(ex, "Arm: {0}, Cabinet CICs: {1}", arm.ID, string.Join(",", Cics.SelectMany(c => c.Connections)));
                throw ex;
            }

            var bankId = cic.GetBankForArm(arm);
            // Returns null if no kit matches both the CIC and the bank that holds the arm.
            return PowerKits.FirstOrDefault(pow => pow.Cics.Contains(cic) && pow.PowerBankID == bankId);
        }

        /// <summary>
        /// Builds the CIC list without placing anything in a cabinet. Versioned arms go to the CIC
        /// named on their cable. Unversioned arms are packed greedily, with one more CIC added each
        /// time an arm cannot fit. The out flag reports whether the CIC count or the load calls for
        /// an expansion cabinet.
        /// </summary>
        private List<Cic> PopulateCICs(List<Arm> connections, out bool expansionRequired)
        {
            Logger.Debug("Populating CICs with connections...");
            expansionRequired = false;
            var processedCics = new List<Cic>();

            var existingCicCount = 0;
            var cicCount = 1;

            // get all the multicore arms on the controller and allocate them to cics based on thier defined ID on their cable
            var multiCoreArms = connections.Where(c => c.IsVersioned).ToList();

            if (multiCoreArms.Count > 0)
            {
                //get the number of defined cics on the controller
                existingCicCount = multiCoreArms.Max(c => KSProperties.GetCableCicID(c.CableEntity));

                //Add Cics to partition the controller into
                for (var i = 1; i <= existingCicCount; i++)
                {
                    var newCic = new Cic(i, PowerRedundancy);

                    processedCics.Add((newCic));
                }
                //allocate existing connections to cics
                foreach (var arm in multiCoreArms)
                {
                    // Find depends on the CIC for every ID having been created in the loop above.
                    processedCics.Find(c => c.ID == KSProperties.GetCableCicID(arm.CableEntity))
                        .AddVersionedArm(arm);
                }
                Logger.Debug("Populated {0} CICs with versioned connections.", existingCicCount);
                // A CIC versioned into the expansion cabinet keeps the expansion.
                expansionRequired = processedCics.Any(c => c.CabinetIdentifier == CabinetIdentifier.Expansion);

                // Packing starts with only the versioned CICs. Without versioned arms, cicCount
                // stays 1 and existingCicCount stays 0, so the first pass creates one new CIC with
                // ID 1.
                cicCount = existingCicCount;
            }

            // withinCabinetCapacity stays true unless a limit check fails, and a list is
            // returned only while it is true.
            var successfullyPopulatedCics = true;
            var withinCabinetCapacity = true;

            //Get all the instances of non-multicore arms on the controller and sort by load in descneding order
            var unversionedArms =
                connections.Where(c => !c.IsVersioned).ToList();

            if (unversionedArms.Count > 0)
            {
                // Largest currents are placed first, so the heavy arms find room before smaller
                // ones fill up the CICs.
                var connDescOrdered = unversionedArms.OrderByDescending(a => a.CumulativeCurrent).ToList();

                //Start by trying to add the connections to the existing number of CICS
                //if this is not possible continue with a new CIC added to the system
                //if no cics are required simply attempt to add all connections to a single CIC
                do
                {
                    Logger.Debug("Starting process to populate {0} CICs with new connections.", cicCount);
                    successfullyPopulatedCics = true;

                    //remove all added unversioned CICS
                    processedCics.RemoveAll(cic => !cic.IsVersioned);
                    // Each pass discards the CICs made in the previous pass, so a retry repacks
                    // every unversioned arm from scratch with one more CIC.
                    if (existingCicCount > 0 && cicCount > existingCicCount)
                    {
                        if (processedCics.Count > existingCicCount)
                        {
                            Logger.Debug("Removing {0} newly added CICs and reattempt allocation.", processedCics.Count - existingCicCount);
                            processedCics.RemoveRange(existingCicCount, processedCics.Count - existingCicCount);
                        }
                    }

                    //add any previously added CICs back in
                    for (var i = existingCicCount; i < cicCount; i++)
                    {
                        // New CICs take the IDs after the versioned ones. With two versioned CICs
                        // and cicCount 4, a pass adds CICs 3 and 4.
                        var newCic = new Cic(i + 1, PowerRedundancy);
                        processedCics.Add((newCic));
                        Logger.Debug("Added a new CIC with ID: {0} to attempt allocation.", i + 1);
                    }

                    foreach (var connection in connDescOrdered)
                    {
                        var added = false;

                        //try to allocate the connection to a CIC in order based on its current CIC load (Ascending order)
                        var cicsAscLoad = processedCics.OrderBy(c => c.TotalLoad).ToList();
                        for (var j = 0; j < cicsAscLoad.Count && !added; j++)
                        {
                            added = cicsAscLoad[j].TryAdd(connection, false, false);
                            if (added)
                                break;
                        }

                        if (added)
                            continue;
                        //could not add a connection, re-add the previously removed CICS and go round loop again
                        Logger.Debug("Connection allocation not possible with {0} CICs. Adding a CIC to the system and attempting reallocation.", cicCount);

                        // One rejected arm ends the pass, and the do-while then retries with one
                        // more CIC.
                        successfullyPopulatedCics = false;
                        cicCount = cicCount + 1;
                        break;
                    }

                    var maxCics = ProductReader.CabinetMaxCics;
                    // maxCapacityCics equals maxCics here, so any cicCount above maxCics stops
                    // packing with a capacity issue and the method returns null.
                    var maxCapacityCics = maxCics; //Update if new cabinet / controller etc
                    if (cicCount > maxCics && cicCount <= maxCapacityCics)
                    {
                        expansionRequired = true;
                    }
                    else if (cicCount > maxCapacityCics)
                    {
                        withinCabinetCapacity = false;

                        issueHandler.AddIssue("Cable Allocation", "The number of connections cannot be supported. The number of CICs required for them exceeds cabinet capacity.", IssueLevel.InvalidNetwork, Logger);
                        break;
                    }

                    //check that cabinet power supply can accomadate the number of CICS required (including expansion)
                    if (processedCics.Sum(cic => cic.TotalLoad) > 1 * LoadingUtility.Instance.GetCabinetMaxLoad(PowerRedundancy) && processedCics.Sum(cic => cic.TotalLoad) <= 2 * LoadingUtility.Instance.GetCabinetMaxLoad(PowerRedundancy))
                    {
                        expansionRequired = true;
                    }
                    else if (processedCics.Sum(cic => cic.TotalLoad) > 2 * LoadingUtility.Instance.GetCabinetMaxLoad(PowerRedundancy))
                    {
                        issueHandler.AddIssue("Cable Allocation", "The number of connections cannot be supported. The number of CICs required exceeds cabinet power provisions.", IssueLevel.InvalidNetwork, Logger);
                        withinCabinetCapacity = false;

                        break;
                    }
                } while (!successfullyPopulatedCics);
            }

            // A break from either limit check leaves this false, and the method returns null.
            if (withinCabinetCapacity)
            {
                Logger.Debug("Successfully added {0} connections to {1} CICs. Expansion: {2:Yes;;No}.", connections.Count, cicCount, expansionRequired);

                if (PowerRedundancy)
                {
                    //Test we are not utilising the number of CICS for additional load, if they don't add any cabinets load (or power) then we don't need them
                    TryToRellocateBArmsToEmptyCicPowerBanks(processedCics);
                }


                return processedCics;
            }

            return null;
        }

        /// <summary>
        /// Moves unversioned B arms, largest current first, onto CICs that still have unused power
        /// banks, trying the least-loaded CIC first.
        /// </summary>
        private void TryToRellocateBArmsToEmptyCicPowerBanks(List<Cic> allCics)
        {
            Logger.Debug("Trying to rellocated B Arms...");
            var bArms = allCics.OrderByDescending(c => c.TotalLoad).SelectMany(cic => cic.GetBArms().Where(arm => !arm.IsVersioned))
                .OrderByDescending(arm => arm.CumulativeCurrent).ToList();

            if (bArms != null && bArms.Count > 0)
            {
                var allCicsWithUnusedBanks = allCics.Where(cic => cic.HasUnusedPowerBanks).OrderBy(c => c.TotalLoad).ToList();

                if (allCicsWithUnusedBanks != null && allCicsWithUnusedBanks.Count > 0)
                {
                    var itemsReallocated = 0;
                    foreach (var bArm in bArms)
                    {
                        // The candidate list is rebuilt for each arm, because a successful move
                        // changes the loads and which banks are still unused.
                        allCicsWithUnusedBanks = allCics.Where(cic => cic.HasUnusedPowerBanks).OrderBy(c => c.TotalLoad).ToList();

                        foreach (var cic in allCicsWithUnusedBanks)
                        {
                            // Relies on Cic.TryReallocate to move the arm. An arm that no CIC
                            // accepts stays where it was.
                            if (!cic.TryReallocate(bArm)) continue;

                            itemsReallocated++;
                            break;
                        }
                    }
                    Logger.Debug("{0} out of {1} B arms could be reallocated.", itemsReallocated, bArms.Count);
                }
                else
                {
                    Logger.Debug("No free banks for {0} B arms. No reallocation possible.", bArms.Count);
                }
            }
        }

        /// <summary>
        /// Assigns the packed CICs to cabinets and sets each CIC's Cabinet back-reference. It
        /// returns false only when an expansion is needed and some CIC fits in no cabinet.
        /// </summary>
        private bool PopulateCabinets(List<Cic> allCics, bool expansionRequired)
        {
            Logger.Debug("Populating Cabinets with CICs...");

            Editor ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;

            // The expansion cabinet is created here from the main controller entity, so its
            // constructor runs again on the same properties.
            if (expansionRequired)
            {
                // Create Expansion Cabinet
                ExpansionCabinet = new Cabinet(CabinetIdentifier.Expansion, CabinetEntity);

                var allCabs = new List<Cabinet>() { this, ExpansionCabinet };

                // Get any multi core arms with specified cic allocation
                var versionedCics = allCics.Where(c => c.IsVersioned).ToList();

                // Assign specified CICS to cabinets
                foreach (var cic in versionedCics)
                {
                    bool assignedCic = false;
                    // Versioned CICs go straight to the cabinet their identifier names, without
                    // TryAdd's load check. A CIC with any other identifier is only logged and
                    // stays unplaced.
                    switch (cic.CabinetIdentifier)
                    {
                        case CabinetIdentifier.Main:
                            cics.Add(cic);
                            cic.Cabinet = this;
                            assignedCic = true;
                            break;
                        case CabinetIdentifier.Expansion:
                            ExpansionCabinet.cics.Add(cic);
                            cic.Cabinet = ExpansionCabinet;
                            assignedCic = true;
                            break;
                    }

                    if (assignedCic == false)
                        Logger.Debug("Versioned CIC found but it doesn't have valid cabinet identification.");
                }
                Logger.Debug("Populated Main and Expansion Cabinets with {0} versioned CICs.", versionedCics.Count);

                //assign nonspecified CICs to cabinets
                var nonVersionedCicsAscLoad = allCics.Where(c => !c.IsVersioned).ToList()
                                                        .OrderBy(c => c.TotalLoad).ToList();
                var errorsAllocatingCics = 0;

                if (PowerRedundancy == false)
                {
                    Logger.Debug("Balancing new CICs across cabinets for Non-Redundant power system...");
                    foreach (var cic in nonVersionedCicsAscLoad)
                    {
                        bool passedTest = false;
                        // Try to add CIC to a Cab
                        var cabsAscLoad = allCabs.OrderBy(cab => cab.Load).ThenBy(c => c.Name).ToList();
                        for (int c = 0; c < cabsAscLoad.Count; c++)
                        {
                            var cab = cabsAscLoad[c];
                            passedTest = cab.TryAdd(cic);
                            if (passedTest == true)
                            {
                                cic.Cabinet = cab;
                                break;
                            }
                            else
                                Logger.Debug("Cabinet Allocation - Could not allocate CIC {0} to cabinet {1}.", cic.ID, cab.Name);
                        }

                        if (passedTest == false)
                        {
                            errorsAllocatingCics++;
                            Logger.Error($"Cabinet Allocation - Error allocating CIC {cic.ID} to any cabinet.");
                        }
                    }
                }
                else
                {
                    Logger.Debug("Balancing new CICs across cabinets for Redundant power system...");
                    var cicsAdded = new List<Cic>();
                    for (var j = 0; j < nonVersionedCicsAscLoad.Count; j++)
                    {
                        var cic = nonVersionedCicsAscLoad[j];
                        var passedTest = false;

                        // A CIC that was already placed as a power-kit partner is skipped when its
                        // own turn comes.
                        if (cicsAdded.Contains(cic))
                        {
                            Logger.Trace("CIC {0} already allocated skipping.", cic.ID);
                        }
                        else
                        {
                            // Try to add CIC to a Cab
                            var cabsAscLoad = allCabs.OrderBy(cab => cab.Load).ThenBy(c => c.Name).ToList();
                            for (int c = 0; c < cabsAscLoad.Count; c++)
                            {
                                var cab = cabsAscLoad[(c)];
                                passedTest = cab.TryAdd(cic);
                                if (passedTest == true)
                                {
                                    cic.Cabinet = cab;
                                    cicsAdded.Add(cic);

                                    // After placing a CIC, tries to pair it with the heaviest
                                    // still-unplaced CIC whose combined load stays below one
                                    // redundant CIC's limit and which the same cabinet accepts, so
                                    // the two can share a power kit.
                                    if (ProductReader.MaxRedundantPsuPerPowerKit >= 3 && !cic.IsVersioned)
                                    {
                                        Logger.Debug("Attempting to allocate CICs to share 3 PSU power kit if possible.");

                                        //Add an extra version ordering the cics by load, and run them again through the add functionality with a generic cic
                                        foreach (var additionalCic in nonVersionedCicsAscLoad.OrderByDescending(c => c.TotalLoad).ToList())
                                        {
                                            if (!cicsAdded.Contains(additionalCic) && cic.TotalLoad + additionalCic.TotalLoad < LoadingUtility.Instance.GetCicMaxLoad(true) && cab.TryAdd(additionalCic))
                                            {
                                                Logger.Debug("CIC {0} allocated to cabinet {1} to share power kit.", cic.ID, cab.Name);
                                                additionalCic.Cabinet = cab;
                                                cicsAdded.Add(additionalCic);
                                                break;
                                            }
                                        }
                                    }

                                    break;
                                }
                                else
                                    Logger.Debug("Cabinet Allocation - Could not allocate CIC {0} to cabinet {1}, attempting next.", cic.ID, cab.Name);
                            }

                            if (passedTest == false)
                            {
                                errorsAllocatingCics++;
                                Logger.Error($"Cabinet Allocation - Error allocating CIC {cic.ID} to any Cabinet.");
                            }
                        }
                    }
                }

                // Any unplaced CIC fails the whole placement, and the count is reported as a
                // single InvalidNetwork issue.
                if (errorsAllocatingCics != 0)
                {
                    issueHandler.AddIssue("CIC to Cabinet Allocation", $"Error allocating {errorsAllocatingCics} CICs to Cabinets.", IssueLevel.InvalidNetwork, Logger);

                    return false;
                }
            }
            else
            {
                Logger.Debug("No expansion so all {0} CICs will be within the Main cabinet.", cics.Count);
                //add the cics to the main cabinet
                cics = allCics;
                foreach (var c in cics)
                {
                    c.Cabinet = this;
                }
            }

            return true;
        }

        /// <summary>
        /// Creates power kits for the CICs of both cabinets and numbers the kit IDs 0, 1, 2 and so
        /// on, main cabinet first, then expansion.
        /// </summary>
        private void IdentifyPowerEquipment()
        {
            Logger.Debug("Identifying power equipment...");

            var cabs = new List<Cabinet>() { this };
            if (HasExpansion)
            {
                cabs.Add(ExpansionCabinet);
            }

            var powerKitId = 0;
            var totalPsuCount = 0;

            foreach (var cab in cabs)
            {
                foreach (var cic in cab.Cics)
                {
                    // A redundant cabinet gets one kit per CIC on bank 0, and its PSUs are
                    // counted. The other branch creates one kit per loaded bank, and its PSUs are
                    // not added to totalPsuCount.
                    if (cab.PowerRedundancy)
                    {
                        var powKit = new PowerKit(powerKitId++, cic, true, 0);
                        cab.PowerKits.Add(powKit);
                        totalPsuCount += powKit.NumberOfPsu;
                        Logger.Debug("CIC {0} associated with power kit {1}.", cic.ID, powKit.PowerKitId);
                    }
                    else
                    {
                        if (cic.TotalLoadPowerBank1 > 0)
                        {
                            var powKit = new PowerKit(powerKitId++, cic, false, 1);
                            cab.PowerKits.Add(powKit);
                            Logger.Debug("CIC {0} associated with power kit {1}.", cic.ID, powKit.PowerKitId);
                        }

                        if (cic.TotalLoadPowerBank2 > 0)
                        {
                            var powKit = new PowerKit(powerKitId++, cic, false, 2);
                            cab.PowerKits.Add(powKit);
                            Logger.Debug("CIC {0} associated with power kit {1}.", cic.ID, powKit.PowerKitId);
                        }

                        if (cic.TotalLoadPowerBank3 > 0)
                        {
                            var powKit = new PowerKit(powerKitId++, cic, false, 3);
                            cab.PowerKits.Add(powKit);
                            Logger.Debug("CIC {0} associated with power kit {1}.", cic.ID, powKit.PowerKitId);
                        }
                    }
                }
            }

            // The limit is checked against the PSU total of both cabinets together, and exceeding
            // it records a Required issue.
            if (totalPsuCount > ProductReader.CabinetMaxPSU)
            {
                issueHandler.AddIssue("Power Checks", $"Number of PSUs required by the junction exceeds cabinet limits: required {totalPsuCount}, allowed {ProductReader.CabinetMaxPSU}.", IssueLevel.Required, Logger);
            }
        }

        /// <summary>
        /// Appends accessory parts for both cabinets to this cabinet's PartNumbers. It reads
        /// PowerKits and the final CIC lists, so it must run after PopulateCabinets and
        /// IdentifyPowerEquipment.
        /// </summary>
        private void IdentifyPartsRequired()
        {
            CountAdditionalSealExpansions(CabinetIdentifier.Main);
            CountAdditionalSealExpansions(CabinetIdentifier.Expansion);

            var mainCabinetPsuCount = CountPsusRequired(CabinetIdentifier.Main);
            // More than three PSUs in the main cabinet adds one HC007 entry.
            if (mainCabinetPsuCount > MaxPsuPerInRush)
            {
                PartNumbers.Add(ProductReader.Instance.GetControllerAccessoryPart("HC007"));
            }

            // Example: a TotalPower of 950 W plus the 100 W margin gives 1050 W, which is over
            // 1000 W, so HC006 is chosen. Five or more main PSUs also select it. One entry is
            // added for each cabinet.
            if (TotalPower + TotalPowerMargin > MaxPowerStandardMSP || mainCabinetPsuCount > (MaxPsuPerInRush + 1))
            {
                PartNumbers.Add(ProductReader.Instance.GetControllerAccessoryPart("HC006"));
                if (HasExpansion)
                    PartNumbers.Add(ProductReader.Instance.GetControllerAccessoryPart("HC006"));
            }
            else
            {
                PartNumbers.Add(ProductReader.Instance.GetControllerAccessoryPart("HC005"));
                if (HasExpansion)
                    PartNumbers.Add(ProductReader.Instance.GetControllerAccessoryPart("HC005"));
            }

            var expansionCabinetPsuCount = 0;
            if (HasExpansion)
            {
                // An expansion cabinet always adds one HC007 entry, and a second one if it needs
                // more than three PSUs.
                PartNumbers.Add(ProductReader.Instance.GetControllerAccessoryPart("HC007"));

                expansionCabinetPsuCount = CountPsusRequired(CabinetIdentifier.Expansion);
                if (expansionCabinetPsuCount > MaxPsuPerInRush)
                    PartNumbers.Add(ProductReader.Instance.GetControllerAccessoryPart("HC007"));
            }

            int totalPsuCount = mainCabinetPsuCount + expansionCabinetPsuCount;
            // Adds one HC004 entry per PSU across both cabinets.
            PartNumbers.AddRange(Enumerable.Repeat(ProductReader.Instance.GetControllerAccessoryPart("HC004"), totalPsuCount));

            // The main cabinet's first CIC needs no add-in set. With three main CICs, this gives
            // two HC002 entries, two HC003 entries, and both HC011 and HC012.
            var addInRepeaterCardSets = (Cics.Count - 1);
            PartNumbers.AddRange(Enumerable.Repeat(ProductReader.Instance.GetControllerAccessoryPart("HC002"), addInRepeaterCardSets));
            PartNumbers.AddRange(Enumerable.Repeat(ProductReader.Instance.GetControllerAccessoryPart("HC003"), addInRepeaterCardSets));

            if (addInRepeaterCardSets >= 1)
                PartNumbers.Add(ProductReader.Instance.GetControllerAccessoryPart("HC011"));
            if (addInRepeaterCardSets >= 2)
                PartNumbers.Add(ProductReader.Instance.GetControllerAccessoryPart("HC012"));

            if (HasExpansion)
            {
                var expansionCabinetCics = ExpansionCabinet.Cics.Count;

                // Every expansion CIC gets a set, because the first one is not discounted here.
                // HC011 needs two expansion CICs and HC012 needs three.
                PartNumbers.AddRange(Enumerable.Repeat(ProductReader.Instance.GetControllerAccessoryPart("HC002"), expansionCabinetCics));
                PartNumbers.AddRange(Enumerable.Repeat(ProductReader.Instance.GetControllerAccessoryPart("HC003"), expansionCabinetCics));

                if (expansionCabinetCics >= 2)
                    PartNumbers.Add(ProductReader.Instance.GetControllerAccessoryPart("HC011"));
                if (expansionCabinetCics >= 3)
                    PartNumbers.Add(ProductReader.Instance.GetControllerAccessoryPart("HC012"));
            }
        }

        /// <summary>
        /// Sums NumberOfPsu over the chosen cabinet's kits, and returns 0 when asked about an
        /// expansion cabinet that does not exist.
        /// </summary>
        private int CountPsusRequired(CabinetIdentifier cabinetIdentifier)
        {
            int psuCount = 0;
            Cabinet cabinet = cabinetIdentifier == CabinetIdentifier.Main ? this : ExpansionCabinet;
            if (cabinet != null) //should only be null for expansion
            {
                foreach (var p in cabinet.PowerKits)
                {
                    psuCount += p.NumberOfPsu;
                }
            }
            return psuCount;
        }

        /// <summary>
        /// Only floor-stool cabinets get seal sets. The first 12 arms are covered, and each HC001
        /// set adds 8 more, rounded up.
        /// </summary>
        private void CountAdditionalSealExpansions(CabinetIdentifier cabinetIdentifier)
        {
            Cabinet cabinet = cabinetIdentifier == CabinetIdentifier.Main ? this : ExpansionCabinet;
            if (cabinet != null && cabinet.CabinetStool == CabinetStool.Floor)
            {
                var armCount = cabinet.Connections.Count;
                var startingSealCount = 12;
                var addInSetSealCount = 8;
                var addInSetsRequired = 0;

                // Example: 21 arms leave 9 extra, which is one full set of 8 with 1 left over, so
                // 2 sets are needed. 20 arms leave exactly 8 extra, so 1 set is needed.
                if (armCount > startingSealCount)
                {
                    var extraSealsReq = (armCount - startingSealCount);
                    addInSetsRequired = extraSealsReq / addInSetSealCount;
                    extraSealsReq = extraSealsReq - (addInSetSealCount * addInSetsRequired);
                    addInSetsRequired += extraSealsReq > 0 ? 1 : 0;
                }
                PartNumbers.AddRange(Enumerable.Repeat(ProductReader.Instance.GetControllerAccessoryPart("HC001"), addInSetsRequired));
            }
        }
    }
}
