namespace PlusPlusPlugin
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq;

    /// <summary>
    /// A CIC connection block.
    /// </summary>
    public class Cic
    {
        /// <summary>
        /// Value used for an unallocated ID.
        /// </summary>
        public const int Unallocated = -1;

        /// <summary>
        /// The number of power banks on a CIC.
        /// </summary>
        public const int NumberOfPowerBanks = 3;

        /// <summary>
        /// Some arms are considered high power. There can be up to 6 high power arms. Ring main are considered 2 high power arms, and so count double towards the max number of high power arms. Higher current.
        /// Power bank IDs are used to divide the arms into three groups. Power banks 1 and 2 contain three high power arms each, and up to six high power arms can attach to power bank 3.
        /// </summary>
        private const int PowerBank1Id = 1;

        /// <summary>
        /// Some arms are considered high power. There can be up to 6 high power arms. Ring main are considered 2 high power arms, and so count double towards the max number of high power arms. Higher current.
        /// Power bank IDs are used to divide the arms into three groups. Power banks 1 and 2 contain three high power arms each, and up to six high power arms can attach to power bank 3.
        /// </summary>
        private const int PowerBank2Id = 2;

        /// <summary>
        /// Some arms are considered high power. There can be up to 6 high power arms. Ring main are considered 2 high power arms, and so count double towards the max number of high power arms. Higher current.
        /// Power bank IDs are used to divide the arms into three groups. Power banks 1 and 2 contain three high power arms each, and up to six high power arms can attach to power bank 3.
        /// </summary>
        private const int PowerBank3Id = 3;

        /// <summary>
        /// The number of high power connections on a CIC.
        /// </summary>
        private const int TotalHighPowerConnections = 6;

        /// <summary>
        /// The number of low power connections on a CIC.
        /// </summary>
        private const int TotalLowPowerConnections = 12;

        /// <summary>
        /// The amount of load for which a B arm can be reallocated so that the CIC is still valid.
        /// </summary>
        private const double AcceptableLoadAfterReallocation = 0.75;

        /// <summary>
        /// The <see cref="CicConnectionCombination"/>s.
        /// </summary>
        private static readonly List<CicConnectionCombination> CicConfigurations = new List<CicConnectionCombination>()
        {
            new CicConnectionCombination(6, 0),
            new CicConnectionCombination(4, 5),
            new CicConnectionCombination(2, 10),
            new CicConnectionCombination(0, 12),
        };

        /// <summary>
        /// Gets the <see cref="NLog.Logger"/> for the Cic class.
        /// </summary>
        [SuppressMessage("StyleCop.CSharp.NamingRules", "SA1311:Static readonly fields must begin with upper-case letter", Justification = "Conventional name.")]
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Backing field for the CIC ID.
        /// </summary>
        private int id;

        /// <summary>
        /// Backing field for the cabinet.
        /// </summary>
        private Cabinet cabinet;

        /// <summary>
        /// Backing field for the power redundancy parameter.
        /// </summary>
        private bool powerRedundancy;

        /// <summary>
        /// Backing field for the versioning flag.
        /// </summary>
        private bool isVersioned;

        /// <summary>
        /// Backing field for the cabinet identifier.
        /// </summary>
        private CabinetIdentifier? cabinetIdentifier = null;

        /// <summary>
        /// An array that represents the connection block, an array with 18 slots. A slot is nulled if a cable does not attach to a particular slot.
        /// Refer to:
        /// Acceptable CIC configurations: Figure 5-3-36.
        /// CTB tab assignments: Figure 10-2-8.
        /// </summary>
        private Arm[] ctbConnections = new Arm[18];

        /// <summary>
        /// Initializes a new instance of the <see cref="Cic"/> class.
        /// </summary>
        /// <param name="id">The CIC ID.</param>
        /// <param name="powerRedundancy">The PowerRedundancy property from the DRM catalog.</param>
        public Cic(int id, bool powerRedundancy)
        {
            this.id = id;
            this.powerRedundancy = powerRedundancy;
            logger.Debug("Created CIC object with ID: {0}.", id);
        }

        /// <summary>
        /// Gets the CIC ID.
        /// </summary>
        public int ID => this.id;

        /// <summary>
        /// Gets the CIC Name.
        /// </summary>
        public string Name => "CIC" + this.id;

        /// <summary>
        /// Gets or sets the <see cref="Cabinet"/> to which this CIC is allocated.
        /// </summary>
        public Cabinet Cabinet
        {
            get => this.cabinet;

            set
            {
                this.cabinet = value;
                foreach (var arm in this.Connections)
                {
                    if (!arm.IsVersioned)
                    {
                        // The identifier is set only when at least one connected arm is
                        // unversioned. With no arms, or only versioned ones, it keeps its earlier
                        // value, such as the one set by AddVersionedArm. Versioned arms keep the
                        // cabinet ID on their cable.
                        this.cabinetIdentifier = (CabinetIdentifier)this.cabinet.ID;
                        KSProperties.SetCableCabinetID(arm.CableEntity, this.cabinet.ID);
                    }
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether the CIC is versioned.
        /// </summary>
        public bool IsVersioned => this.isVersioned;

        /// <summary>
        /// Gets the <see cref="CabinetIdentifier"/>.
        /// </summary>
        public CabinetIdentifier? CabinetIdentifier => this.cabinetIdentifier;

        /// <summary>
        /// Gets the <see cref="Arm"/>s of which this CIC comprises.
        /// </summary>
        public List<Arm> Connections
        {
            get
            {
                List<Arm> connectedArms = new List<Arm>();
                // Arms come back in descending slot order, 17 down to 0. The list is new on each
                // call, so changing it does not change the CIC.
                for (int armIndex = this.ctbConnections.Length - 1; armIndex >= 0; armIndex--)
                {
                    Arm arm = this.ctbConnections[armIndex];
                    if (arm != null)
                    {
                        connectedArms.Add(arm);
                    }
                }

                return connectedArms;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the CIC has at least one unused power bank.
        /// </summary>
        public bool HasUnusedPowerBanks
        {
            get
            {
                // A bank counts as unused only when every one of its slots, high and low power
                // tabs alike, is empty. Bank 1 is 0, 1, 16, 17; bank 2 is 2, 3, 11-15; bank 3 is
                // 4-10.
                if (this.ctbConnections[0] == null && this.ctbConnections[1] == null && this.ctbConnections[16] == null && this.ctbConnections[17] == null)
                {
                    return true;
                }
                else if (this.ctbConnections[2] == null && this.ctbConnections[3] == null && this.ctbConnections[11] == null && this.ctbConnections[12] == null && this.ctbConnections[13] == null && this.ctbConnections[14] == null && this.ctbConnections[15] == null)
                {
                    return true;
                }
                else if (this.ctbConnections[4] == null && this.ctbConnections[5] == null && this.ctbConnections[6] == null && this.ctbConnections[7] == null && this.ctbConnections[8] == null && this.ctbConnections[9] == null && this.ctbConnections[10] == null)
                {
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Gets the total cumulative load measured in Amps of all arms on this CIC.
        /// </summary>
        public double TotalLoad
        {
            get
            {
                double totalCommittedLoad = 0;
                foreach (Arm arm in this.Connections)
                {
                    // An uncapped sum, unlike TotalCappedLoad; the 75% reallocation check uses
                    // this value.
                    totalCommittedLoad += arm.CumulativeCurrent;
                }

                return totalCommittedLoad;
            }
        }

        /// <summary>
        /// Gets the total cumulative power measured in Watts of all arms on this CIC.
        /// </summary>
        public double TotalPower
        {
            get
            {
                double totalPower = 0;
                foreach (Arm arm in this.Connections)
                {
                    // Uses the uncapped current, so an arm above its bank maximum adds its full
                    // power.
                    totalPower += ProductReader.SystemVoltage * arm.CumulativeCurrent;
                }

                return totalPower;
            }
        }

        /// <summary>
        /// Gets the total load measured in Amps of all arms on power bank 1.
        /// </summary>
        public double TotalLoadPowerBank1
        {
            get
            {
                return (this.ctbConnections[0] != null ? this.ctbConnections[0].CumulativeCurrent : 0) + (this.ctbConnections[1] != null ? this.ctbConnections[1].CumulativeCurrent : 0) + (this.ctbConnections[16] != null ? this.ctbConnections[16].CumulativeCurrent : 0) + (this.ctbConnections[17] != null ? this.ctbConnections[17].CumulativeCurrent : 0);
            }
        }

        /// <summary>
        /// Gets the total load measured in Amps of all arms on power bank 2.
        /// </summary>
        public double TotalLoadPowerBank2
        {
            get
            {
                return (this.ctbConnections[2] != null ? this.ctbConnections[2].CumulativeCurrent : 0) + (this.ctbConnections[3] != null ? this.ctbConnections[3].CumulativeCurrent : 0) + (this.ctbConnections[11] != null ? this.ctbConnections[11].CumulativeCurrent : 0) + (this.ctbConnections[12] != null ? this.ctbConnections[12].CumulativeCurrent : 0)
                                        + (this.ctbConnections[13] != null ? this.ctbConnections[13].CumulativeCurrent : 0) + (this.ctbConnections[14] != null ? this.ctbConnections[14].CumulativeCurrent : 0) + (this.ctbConnections[15] != null ? this.ctbConnections[15].CumulativeCurrent : 0);
            }
        }

        /// <summary>
        /// Gets the total load measured in Amps of all arms on power bank 3.
        /// </summary>
        public double TotalLoadPowerBank3
        {
            get
            {
                return (this.ctbConnections[4] != null ? this.ctbConnections[4].CumulativeCurrent : 0) + (this.ctbConnections[5] != null ? this.ctbConnections[5].CumulativeCurrent : 0) + (this.ctbConnections[6] != null ? this.ctbConnections[6].CumulativeCurrent : 0) + (this.ctbConnections[7] != null ? this.ctbConnections[7].CumulativeCurrent : 0)
                    + (this.ctbConnections[8] != null ? this.ctbConnections[8].CumulativeCurrent : 0) + (this.ctbConnections[9] != null ? this.ctbConnections[9].CumulativeCurrent : 0) + (this.ctbConnections[10] != null ? this.ctbConnections[10].CumulativeCurrent : 0);
            }
        }

        /// <summary>
        /// Gets the combined total of poles for all connected arms.
        /// </summary>
        public int Poles
        {
            get
            {
                int totalPoles = 0;
                foreach (Arm arm in this.Connections)
                {
                    totalPoles += arm.MainCablePoleCount;
                }

                return totalPoles;
            }
        }

        /// <summary>
        /// Gets the total load measured in Amps of all arms on this CIC, with each arm's load capped by their CIC bank's max current rating.
        /// </summary>
        private double TotalCappedLoad
        {
            get
            {
                double totalCappedLoad = 0;
                // Ring and high power arms are all capped at this one bank maximum, whatever their
                // bank. For example, with a 100 A maximum a 120 A ring adds 100 A.
                double highPowerCIcBankMaxCurrent = LoadingUtility.Instance.GetCicBankMaxCurrent(this.powerRedundancy, forBank1LowPowerArm: false, forPowerCalculation: true);
                foreach (Arm arm in this.Connections)
                {
                    if (arm.ConnectionType == ArmType.Ring || arm.ConnectionType == ArmType.HighPowerArm)
                    {
                        totalCappedLoad += arm.CumulativeCurrent > highPowerCIcBankMaxCurrent ? highPowerCIcBankMaxCurrent : arm.CumulativeCurrent;
                        if (arm.CumulativeCurrent > highPowerCIcBankMaxCurrent)
                        {
                            logger.Debug("Ring/High power arm load capped for CIC {0} from {1} to {2}", this.ID, arm.CumulativeCurrent, highPowerCIcBankMaxCurrent);
                        }
                    }
                    else
                    {
                        // Low power arms on bank 1 (slots 16 and 17) are capped with
                        // forBank1LowPowerArm set, as in CheckLoadsAreValid; those on banks 2 and 3
                        // are not.
                        double lowPowerCIcBankMaxCurrent = LoadingUtility.Instance.GetCicBankMaxCurrent(this.powerRedundancy, forBank1LowPowerArm: this.GetBankForArm(arm) == PowerBank1Id, forPowerCalculation: true);
                        totalCappedLoad += arm.CumulativeCurrent > lowPowerCIcBankMaxCurrent ? lowPowerCIcBankMaxCurrent : arm.CumulativeCurrent;
                        if (arm.CumulativeCurrent > lowPowerCIcBankMaxCurrent)
                        {
                            logger.Debug("Low power arm load capped for CIC {0} from {1} to {2}", this.ID, arm.CumulativeCurrent, lowPowerCIcBankMaxCurrent);
                        }
                    }
                }

                return totalCappedLoad;
            }
        }

        /// <summary>
        /// Check that a combination of high power arms and low power arms can be accomodated on a CIC.
        /// </summary>
        /// <param name="totalHighPowerArmCount">The combined total of high power arms for the arms which will be connected to the CIC.</param>
        /// <param name="lowPowerArmCount">The total of low power arms for the arms which will be connected to the CIC.</param>
        /// <returns>Whether a combination of high power arms and low power arms can be accomodated on a CIC.</returns>
        public static bool CheckConnections(int totalHighPowerArmCount, int lowPowerArmCount)
        {
            foreach (var cicConfiguration in CicConfigurations)
            {
                // A configuration (H, L) rejects any count with at least H - 1 high power arms and
                // more than L low power arms. For example, 3 high power and 6 low power fail
                // against (4, 5), while 3 and 5 pass all four. Five high power (two rings and one
                // high power arm) allow no low power arm at all, because of (6, 0). A high power
                // count with no low power arms never fails here.
                if (totalHighPowerArmCount >= cicConfiguration.HighPowerArmCount - 1 && lowPowerArmCount > cicConfiguration.LowPowerArmCount)
                {
                    logger.Debug("{0} high power and {1} low power arms cannot be accomodated by a CIC.", totalHighPowerArmCount, lowPowerArmCount);
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Gets the <see cref="Arm"/>s attached to the relevant power bank.
        /// Power bank 1: Arms connected to the following slots: 1, 2, 17, 18.
        /// Power bank 2: Arms connected to the following slots: 3, 4, 12, 13, 14, 15, 16.
        /// Power bank 3: Arms connected to the following slots: 5, 6, 7, 8, 9, 10, 11.
        /// </summary>
        /// <param name="powerBankId">A valid power bank ID.</param>
        /// <returns>The arms diverted from the relevant power bank.</returns>
        public List<Arm> GetArmsForBank(int powerBankId)
        {
            List<Arm> arms = new List<Arm>();
            var indicesForPowerBanks = new List<int>();
            switch (powerBankId)
            {
                case PowerBank1Id:
                    // These indices are the 1-based slots of the summary minus one; for example,
                    // slot 17 is index 16.
                    indicesForPowerBanks = new List<int>() { 0, 1, 16, 17 };
                    break;
                case PowerBank2Id:
                    indicesForPowerBanks = new List<int>() { 2, 3, 11, 12, 13, 14, 15 };
                    break;
                case PowerBank3Id:
                    indicesForPowerBanks = new List<int>() { 4, 5, 6, 7, 8, 9, 10 };
                    break;
                default:
                    ArgumentOutOfRangeException ex = new ArgumentOutOfRangeException(nameof(powerBankId), "Valid power bank IDs are 1, 2 and 3");
                    logger.Error(ex, "Power Bank ID: {0}", powerBankId);
                    throw ex;
            }

            foreach (int armIndex in indicesForPowerBanks)
            {
                if (this.ctbConnections[armIndex] != null)
                {
                    arms.Add(this.ctbConnections[armIndex]);
                }
            }

            return arms;
        }

        /// <summary>
        /// Get the power bank on which a given arm is connected.
        /// </summary>
        /// <param name="arm">The arm to get.</param>
        /// <returns>The power bank ID (1/2/3).</returns>
        public int GetBankForArm(Arm arm)
        {
            int bankId = -1;

            // IndexOf returns -1 when the arm is not on this CIC, which falls through to the
            // exception below.
            int indexOfArmInCtbConnections = this.ctbConnections.ToList().IndexOf(arm);

            if (indexOfArmInCtbConnections == 0 || indexOfArmInCtbConnections == 1 || indexOfArmInCtbConnections == 16 || indexOfArmInCtbConnections == 17)
            {
                bankId = PowerBank1Id;
            }
            else if (indexOfArmInCtbConnections == 2 || indexOfArmInCtbConnections == 3 || (indexOfArmInCtbConnections >= 11 && indexOfArmInCtbConnections <= 15))
            {
                bankId = PowerBank2Id;
            }
            else if (indexOfArmInCtbConnections >= 4 && indexOfArmInCtbConnections <= 10)
            {
                bankId = PowerBank3Id;
            }
            else
            {
                var ex = new ArgumentException($"Arm {arm.ID} could not be found on CIC {this.ID}", "arm");
                logger.Error(ex, ex.Message);
                throw ex;
            }

            return bankId;
        }

        /// <summary>
        /// Get the total load on the given power bank.
        /// </summary>
        /// <param name="powerBankId">The power bank to get.</param>
        /// <returns>The total load.</returns>
        public double GetTotalLoadOnPowerBank(int powerBankId)
        {
            switch (powerBankId)
            {
                case PowerBank1Id:
                    return this.TotalLoadPowerBank1;
                case PowerBank2Id:
                    return this.TotalLoadPowerBank2;
                case PowerBank3Id:
                    return this.TotalLoadPowerBank3;
                default:
                    ArgumentOutOfRangeException ex = new ArgumentOutOfRangeException(nameof(powerBankId), "Valid power bank IDs are 1, 2 and 3");
                    logger.Error(ex, "Power Bank ID: {0}", powerBankId);
                    throw ex;
            }
        }

        /// <summary>
        /// Get the total load on the given power bank as a percentage.
        /// </summary>
        /// <param name="powerBankId">The power bank to get.</param>
        /// <returns>The total load on the power bank.</returns>
        public double GetPercentageLoadOnPowerBank(int powerBankId)
        {
            // Rated with forPowerCalculation and forBank1LowPowerArm both false for every bank, while
            // the load checks pass forPowerCalculation true. For example, 150 A on a 200 A rating
            // gives 75%.
            return (this.GetTotalLoadOnPowerBank(powerBankId) / LoadingUtility.Instance.GetCicBankMaxCurrent(this.powerRedundancy, forBank1LowPowerArm: false, forPowerCalculation: false)) * 100;
        }

        /// <summary>
        /// Gets the load severity on the given power bank.
        /// </summary>
        /// <param name="powerBankId">The power bank to get.</param>
        /// <returns>The load severity.</returns>
        public LoadSeverity GetLoadSeverityOnPowerBank(int powerBankId)
        {
            double percentageLoad = this.GetPercentageLoadOnPowerBank(powerBankId);
            // A voltage overload on any arm of the bank takes priority over the current-based
            // severity.
            if (this.GetArmsForBank(powerBankId).Where(a => a.VoltageOverloaded).Count() != 0)
            {
                return LoadSeverity.VoltageInvalid;
            }

            // Both thresholds are inclusive: exactly 100% is Overloaded and exactly 75% is High.
            if (percentageLoad >= 100)
            {
                return LoadSeverity.Overloaded;
            }
            else if (percentageLoad >= 75)
            {
                return LoadSeverity.High;
            }

            return LoadSeverity.Acceptable;
        }

        /// <summary>
        /// Attempt to add an <see cref="Arm"/> to the CIC.
        /// </summary>
        /// <param name="arm">The <see cref="Arm"/> to add.</param>
        /// <param name="dedicatedBank">(default false) Whether a high power arm will receive a dedicated power bank.</param>
        /// <param name="reallocation">(default false) Whether the arm is being reallocation, i.e. whether to keep its designated CTB number.</param>
        /// <returns>A boolean value indicating whether the <see cref="Arm"/> was added or not.</returns>
        public bool TryAdd(Arm arm, bool dedicatedBank = false, bool reallocation = false)
        {
            int indexOfArmInCtbConnections = -1;

            if (arm.ConnectionType == ArmType.Ring)
            {
                logger.Debug("Trying to add arm {0} as ring to CIC {1}.", arm.ID, this.ID);

                // Ring mains use the outer tabs of the bank, so they fill the following indices first: index 1, index 3, index 5
                for (int i = 1; i < TotalHighPowerConnections; i += 2)
                {
                    // For rings the load check skips the power bank checks, so only the capped
                    // total must fit the CIC maximum. A failed check has already emptied the slot,
                    // and the next outer tab is tried.
                    if (this.ctbConnections[i] == null)
                    {
                        indexOfArmInCtbConnections = i;
                        this.ctbConnections[indexOfArmInCtbConnections] = arm;

                        if (this.CheckLoadsAreValid(indexOfArmInCtbConnections, checkPowerBanks: false))
                        {
                            break;
                        }

                        indexOfArmInCtbConnections = -1;
                    }
                }
            }
            else if (arm.ConnectionType == ArmType.HighPowerArm)
            {
                logger.Debug("Trying to add arm {0} as high power arm to{1} CIC {2}.", arm.ID, dedicatedBank ? " dedicated bank on" : string.Empty, this.ID);

                // High power arms use the middle tab of the bank only if there is not space available on the outside tab, but no other ring main arm is using it.
                // This way, the arm which would be placed at index 1 would be placed at index 0 if there is no other free space on the ring mains.
                int highPowerArmIndex = 1;
                // The probe order depends on dedicatedBank. Without it, tabs are tried as 1, 0, 3,
                // 2, 5, 4: the outer tab of each bank, then its middle tab, then the next bank.
                // With it, only the outer tabs 1, 3 and 5 are tried, one per bank. The loop ends
                // once the index passes 6.
                do
                {
                    if (this.ctbConnections[highPowerArmIndex] == null)
                    {
                        indexOfArmInCtbConnections = highPowerArmIndex;
                        this.ctbConnections[indexOfArmInCtbConnections] = arm;

                        // High power arms get the full check, per-bank loads included, unlike
                        // rings.
                        if (this.CheckLoadsAreValid(indexOfArmInCtbConnections))
                        {
                            break;
                        }

                        // CheckLoadsAreValid has already emptied the slot on failure; only the
                        // local index is reset here.
                        indexOfArmInCtbConnections = -1;
                    }
                    else if (this.ctbConnections[highPowerArmIndex].ConnectionType == ArmType.Ring)
                    {
                        // When the outer tab holds a ring, the middle tab of that bank is skipped
                        // as well and the walk moves straight to the next bank's outer tab.
                        highPowerArmIndex += 2;
                        continue;
                    }

                    if (dedicatedBank)
                    {
                        highPowerArmIndex += 2;
                    }
                    else
                    {
                        // Reached when the tab holds a non-ring arm or the load check failed and
                        // emptied it. An odd index steps back to that bank's middle tab. An even
                        // one jumps three to the next bank's outer tab, e.g. 0 to 3, 2 to 5, or 4
                        // to 7, which ends the loop.
                        highPowerArmIndex = (highPowerArmIndex % 2 != 0) ? highPowerArmIndex - 1 : highPowerArmIndex + 3;
                    }
                }
                while (highPowerArmIndex <= 6);
            }
            else if (arm.ConnectionType == ArmType.LowPowerArm)
            {
                logger.Debug("Trying to add arm {0} as low power arm to CIC {1}.", arm.ID, this.ID);
                for (int i = TotalHighPowerConnections; i < this.ctbConnections.Length; i++)
                {
                    if (this.ctbConnections[i] == null)
                    {
                        indexOfArmInCtbConnections = i;
                        this.ctbConnections[indexOfArmInCtbConnections] = arm;

                        if (this.CheckLoadsAreValid(indexOfArmInCtbConnections))
                        {
                            break;
                        }

                        indexOfArmInCtbConnections = -1;
                    }
                }
            }

            // The physical check runs only for the chosen slot and is not retried on others,
            // because it counts arms by type and does not depend on position. On failure it
            // empties that slot, so a false return always leaves the slots as they were before the
            // call.
            if (indexOfArmInCtbConnections != -1 && this.ArePhysicalConnectionsValid(indexOfArmInCtbConnections))
            {
                // Only update the arm with a new CTB number if the arm isn't being reallocated,
                // i.e. the arm has a new designated CTB number this time.
                if (!reallocation)
                {
                    this.UpdateArmTerminator(arm);
                }

                logger.Debug("Successfully added arm {0} to CIC {1}.", arm.ID, this.ID);
                return true;
            }
            else
            {
                logger.Debug("Arm {0} could not be accomodated on CIC {1}.", arm.ID, this.ID);
                return false;
            }
        }

        /// <summary>
        /// Attempt to add a <see cref="Arm"/> to a versioned CIC.
        /// </summary>
        /// <param name="arm">The <see cref="Arm"/> to add.</param>
        public void AddVersionedArm(Arm arm)
        {
            // The cable's stored CTB ID is used directly as the slot index, with no load or
            // configuration checks, and replaces any arm already in that slot. A value outside 0
            // to 17 throws IndexOutOfRangeException.
            int indexOfArmInCtbConnections = KSProperties.GetCableCtbID(arm.CableEntity);
            this.ctbConnections[indexOfArmInCtbConnections] = arm;
            this.UpdateArmTerminator(arm);
            this.isVersioned = true;
            // The CIC's cabinet identifier comes from the last versioned arm added.
            this.cabinetIdentifier = (CabinetIdentifier)KSProperties.GetCableCabinetID(arm.CableEntity);
            logger.Debug("Added versioned arm {0} to CIC {1} at CTB index {2}", arm.ID, this.ID, indexOfArmInCtbConnections);
        }

        /// <summary>
        /// Try to reallocate B arms to this CIC.
        /// This is done by removing the arm from its current CIC and checking if the arm can be placed; if it is the arm is kept at that new index, otherwise its is removed and restored at its current CIC.
        /// </summary>
        /// <param name="bPortArm">The B arm.</param>
        /// <returns>A value indicating whether or not the B arm was retained; true for retained, otherwise false.</returns>
        internal bool TryReallocate(Arm bPortArm)
        {
            logger.Debug("Trying to reallocate B arm {0} as on CIC {1}.", bPortArm.ID, this.ID);
            Cic bPortArmCIC = bPortArm.Cic;
            if (bPortArmCIC == this)
            {
                // Swap B port arm to a new power bank on the same CIC if possible,
                // or else put it back where it was.
                int oldIndexOfArmInCtbConnections = this.RemoveArm(bPortArm);
                // Removing first frees the old slot and takes the arm's load out of the checks.
                // With dedicatedBank only the outer tabs 1, 3 and 5 are tried.
                if (this.TryAdd(bPortArm, dedicatedBank: true, reallocation: true))
                {
                    this.UpdateArmTerminator(bPortArm);
                    return true;
                }
                else
                {
                    // A failed TryAdd leaves the slot it tried empty, so the arm goes straight
                    // back into its old slot. Its terminator and cable properties were not touched
                    // and need no update.
                    this.ctbConnections[oldIndexOfArmInCtbConnections] = bPortArm;
                }
            }
            else
            {
                if (this.TryAdd(bPortArm, dedicatedBank: true, reallocation: true))
                {
                    // The target CIC keeps the arm only while its uncapped total load stays below
                    // 75% of the CIC maximum. With a 400 A maximum the total must be under 300 A,
                    // and exactly 300 A is rejected. The arm leaves its old CIC only after this
                    // passes, so a rejected move leaves it where it was.
                    if (this.TotalLoad < AcceptableLoadAfterReallocation * LoadingUtility.Instance.GetCicMaxLoad(this.powerRedundancy))
                    {
                        bPortArmCIC.RemoveArm(bPortArm);
                        this.UpdateArmTerminator(bPortArm);
                        logger.Debug("B arm {0} successfully reallocated on CIC {1}.", bPortArm.ID, this.ID);
                        return true;
                    }
                    else
                    {
                        // RemoveArm finds the arm by IndexOf, so this undoes the placement TryAdd
                        // made above.
                        this.RemoveArm(bPortArm);
                    }
                }
            }

            logger.Debug("B arm {0} could not be reallocated on CIC {1}.", bPortArm.ID, this.ID);
            return false;
        }

        /// <summary>
        /// Gets the B arms, i.e. the arms on the middle tab of each power bank.
        /// </summary>
        /// <returns>The B arms connected to this CIC.</returns>
        internal List<Arm> GetBArms()
        {
            List<Arm> bArms = new List<Arm>();
            // The middle tabs 0, 2 and 4, returned in bank order 1, 2, 3.
            if (this.ctbConnections[0] != null)
            {
                bArms.Add(this.ctbConnections[0]);
            }

            if (this.ctbConnections[2] != null)
            {
                bArms.Add(this.ctbConnections[2]);
            }

            if (this.ctbConnections[4] != null)
            {
                bArms.Add(this.ctbConnections[4]);
            }

            return bArms;
        }

        /// <summary>
        /// Gets the type of connection used on the given power bank.
        /// </summary>
        /// <param name="powerBankId">A valid power bank ID.</param>
        /// <returns>The connection type of the power bank.</returns>
        private ArmType GetConnectionTypeForBank(int powerBankId)
        {
            ArmType connectionType = ArmType.NotUsed;
            switch (powerBankId)
            {
                // Each bank's type comes from its outer tab. If that is empty, the bank's first
                // low power tab (16, 11 or 6) marks it as low power. A bank with neither is
                // NotUsed, even when its middle tab holds an arm.
                case PowerBank1Id:
                    if (this.ctbConnections[1] != null)
                    {
                        connectionType = this.ctbConnections[1].ConnectionType;
                    }
                    else if (this.ctbConnections[16] != null)
                    {
                        connectionType = ArmType.LowPowerArm;
                    }

                    break;
                case PowerBank2Id:
                    if (this.ctbConnections[3] != null)
                    {
                        connectionType = this.ctbConnections[3].ConnectionType;
                    }
                    else if (this.ctbConnections[11] != null)
                    {
                        connectionType = ArmType.LowPowerArm;
                    }

                    break;
                case PowerBank3Id:
                    if (this.ctbConnections[5] != null)
                    {
                        connectionType = this.ctbConnections[5].ConnectionType;
                    }
                    else if (this.ctbConnections[6] != null)
                    {
                        connectionType = ArmType.LowPowerArm;
                    }

                    break;
                default:
                    ArgumentOutOfRangeException ex = new ArgumentOutOfRangeException(nameof(powerBankId), "Valid power bank IDs are 1, 2 and 3");
                    logger.Error(ex, "Power Bank ID: {0}", powerBankId);
                    throw ex;
            }

            return connectionType;
        }

        /// <summary>
        /// Remove the given arm from the CIC and adjust the CTB numbering.
        /// This should only be called from within the CIC class.
        /// </summary>
        /// <param name="arm">The arm to remove.</param>
        /// <returns>The index of the arm in CtbConnections which was removed.</returns>
        private int RemoveArm(Arm arm)
        {
            int indexOfArmInCtbConnections = this.ctbConnections.ToList().IndexOf(arm);
            // Only this slot is cleared; other arms keep their slots and nothing is renumbered.
            // The arm must be on this CIC, since an index of -1 throws IndexOutOfRangeException.
            this.ctbConnections[indexOfArmInCtbConnections] = null;

            logger.Trace("Removed arm {0} from CIC {1}.", arm.ID, this.ID);
            return indexOfArmInCtbConnections;
        }

        /// <summary>
        /// Updates the assigned CIC on the arm, and updates the arm's associated CIC ID and CTB ID.
        /// </summary>
        /// <param name="arm">The arm updated; the arm whose type indicates the terminator which is assigned.</param>
        private void UpdateArmTerminator(Arm arm)
        {
            int indexOfArmInCtbConnections = this.ctbConnections.ToList().IndexOf(arm);
            int ctbId;
            string terminatorAssignment = string.Empty;

            switch (arm.ConnectionType)
            {
                case ArmType.Ring:
                    // Ring main assignment:
                    // CTB Power capacity 500 A power bank.
                    // Index 0, 1                           - R1
                    // Index 2, 3                           - R2
                    // Index 4, 5                           - R3
                    ctbId = (indexOfArmInCtbConnections / 2) + 1;
                    terminatorAssignment = string.Format("R{0}", ctbId);
                    break;
                case ArmType.HighPowerArm:
                    // High power arm assignment:
                    // CTB Power capacity 500 A power bank.
                    // Index 0, 1                           - R1b and R1a
                    // Index 2, 3                           - R2b and R2a
                    // Index 4, 5                           - R3b and R3a
                    ctbId = (indexOfArmInCtbConnections / 2) + 1;
                    terminatorAssignment = string.Format(indexOfArmInCtbConnections % 2 == 0 ? "R{0}b" : "R{0}a", ctbId);
                    break;
                case ArmType.LowPowerArm:
                    // Low power arm assignment:
                    // CTB Power capacity 500 A power bank.
                    // Index 6 onward - A1, A2, ... up to A12
                    ctbId = indexOfArmInCtbConnections - TotalHighPowerConnections + 1;
                    terminatorAssignment = string.Format("A{0}", ctbId);
                    break;
                default:
                    break;
            }

            logger.Trace("Arm {0} terminator updated on CIC {1}.", arm.ID, this.ID);

            if (!arm.IsVersioned)
            {
                KSProperties.SetCableCicID(arm.CableEntity, this.id);
                // The stored CTB ID is the raw slot index 0 to 17, not the number in the
                // terminator name; AddVersionedArm reads it back as an index. Versioned arms keep
                // the IDs already on their cable.
                KSProperties.SetCableCtbID(arm.CableEntity, indexOfArmInCtbConnections);
            }

            // Versioned arms still get the terminator name and CIC assignment. An arm of any other
            // type gets an empty terminator name.
            arm.UpdateAssociatedCicAndCableName(terminatorAssignment, this);
        }

        /// <summary>
        /// Check that the combination of arms attached to the CIC is physically valid.
        /// </summary>
        /// <param name="lastAddedArmIndex">The index at which the last arm was added; this index is nulled if the connective arrangement is invalid.</param>
        /// <returns>A boolean value indicating whether the connective arrangement is possible or not.</returns>
        private bool ArePhysicalConnectionsValid(int lastAddedArmIndex)
        {
            int totalHighPowerArmCount = 0;
            int lowPowerArmCount = 0;

            // Iterate over CIC and accumulate the count of each type of arm.
            for (int i = 0; i < this.ctbConnections.Length; i++)
            {
                Arm arm = this.ctbConnections[i];
                if (arm != null)
                {
                    // A ring counts as two high power arms and a high power arm as one, so two
                    // rings and one high power arm make 5.
                    switch (arm.ConnectionType)
                    {
                        case ArmType.Ring:
                            totalHighPowerArmCount += 2;
                            break;
                        case ArmType.HighPowerArm:
                            totalHighPowerArmCount += 1;
                            break;
                        case ArmType.LowPowerArm:
                            lowPowerArmCount += 1;

                            // Low power arm count is used below in the check for valid connections.
                            break;
                        default:
                            break;
                    }
                }
            }

            if (!CheckConnections(totalHighPowerArmCount, lowPowerArmCount))
            {
                // Since arms can be added to a CIC one by one (including reallocated arms) reset the arm slot that was added last if the configuration ends up being invalid.
                this.ctbConnections[lastAddedArmIndex] = null;
                return false;
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// Check that the combination of arms and their distribution accross CIC banks does not result in an overloaded CIC.
        /// </summary>
        /// <param name="lastAddedArmIndex">The index at which the last arm was added; this index is nulled if the total load is higher than the CIC can handle.</param>
        /// <param name="checkPowerBanks">Whether to check the power bank loads.</param>
        /// <returns>A boolean value indicating whether the connection is valid with regards to loading or not.</returns>
        private bool CheckLoadsAreValid(int lastAddedArmIndex, bool checkPowerBanks = true)
        {
            logger.Debug("Checking loading is valid on CIC {0}...", this.ID);

            if (checkPowerBanks)
            {
                // Iterate over CIC CTB High Power Tabs accumulating the load of arms connected to each power bank - check against each power bank's max current using CIC type and arm type.
                int powerBank = PowerBank1Id;
                double highPowerArmsBankMaxCurrent = LoadingUtility.Instance.GetCicBankMaxCurrent(this.powerRedundancy, forBank1LowPowerArm: false, forPowerCalculation: true);
                // High power tabs are checked in pairs, (0, 1), (2, 3) and (4, 5), for banks 1, 2
                // and 3.
                for (int i = 0; i < TotalHighPowerConnections; i += 2)
                {
                    // Each arm is capped at the bank maximum before summing, so one arm alone can
                    // never fail this check. With a 100 A maximum, a lone 150 A arm counts as 100
                    // A and passes, while 80 A and 30 A sum to 110 A and fail.
                    if (this.ctbConnections.Skip(i).Take(2).Sum(arm => arm != null ? (arm.CumulativeCurrent > highPowerArmsBankMaxCurrent ? highPowerArmsBankMaxCurrent : arm.CumulativeCurrent) : 0) > highPowerArmsBankMaxCurrent)
                    {
                        logger.Trace("High Power Arms on bank {0} on CIC {1} exceed {2:0.0000}A, removing last arm added.", powerBank, this.ID, highPowerArmsBankMaxCurrent);
                        // Only the slot named by the caller is emptied; arms placed earlier stay.
                        this.ctbConnections[lastAddedArmIndex] = null;
                        return false;
                    }

                    powerBank++;
                }

                // Iterate over CIC CTB Low Power Tabs accumulating the load of arms connected to each power bank - check against each power bank's max current using CIC type and arm type.
                powerBank = PowerBank3Id;
                // Low power tabs are checked in groups of five from index 6: 6-10 for bank 3,
                // 11-15 for bank 2 and 16-17 for bank 1, which is why powerBank counts down. They
                // are checked apart from the high power tabs of the same bank; the two loads are
                // not added together here.
                for (int i = TotalHighPowerConnections; i < this.ctbConnections.Length; i += 5)
                {
                    var lowPowerArms = this.ctbConnections.Skip(i).Take(5);
                    // Skip/Take counts null slots too, so the count is 2 only for the last group,
                    // indices 16 and 17, the low power tabs of bank 1. Only that group is rated
                    // with forBank1LowPowerArm set.
                    double lowPowerArmsBankMaxCurrent = LoadingUtility.Instance.GetCicBankMaxCurrent(this.powerRedundancy, forBank1LowPowerArm: lowPowerArms.Count() == 2, forPowerCalculation: true);
                    if (lowPowerArms.Sum(arm => arm != null ? (arm.CumulativeCurrent > lowPowerArmsBankMaxCurrent ? lowPowerArmsBankMaxCurrent : arm.CumulativeCurrent) : 0) > lowPowerArmsBankMaxCurrent)
                    {
                        logger.Trace("Low Power Arms on bank {0} on CIC {1} exceed {2:0.0000}A, removing last arm added.", powerBank, this.ID, lowPowerArmsBankMaxCurrent);
                        this.ctbConnections[lastAddedArmIndex] = null;
                        return false;
                    }

                    powerBank--;
                }
            }

            // Total load - iterate over all CTB arms accumulating the capped total load.
            double maxCapacity = LoadingUtility.Instance.GetCicMaxLoad(this.powerRedundancy);
            // The total uses capped loads and a strict comparison, so a total exactly at the
            // maximum is accepted.
            if (this.TotalCappedLoad > maxCapacity)
            {
                logger.Trace("Total load for all arms exceeds {0:0.0000}A, removing last arm added.", maxCapacity);
                this.ctbConnections[lastAddedArmIndex] = null;
                return false;
            }

            logger.Debug("Loading on CIC {0} valid. Total load {1:0.0000}A, Total capped load {2:0.0000}A.", this.ID, this.TotalLoad, this.TotalCappedLoad);
            logger.Debug("Total load bank 1: {0:0.0000}A.", this.TotalLoadPowerBank1);
            logger.Debug("Total load bank 2: {0:0.0000}A.", this.TotalLoadPowerBank2);
            logger.Debug("Total load bank 3: {0:0.0000}A.", this.TotalLoadPowerBank3);
            return true;
        }
    }
}
