using System;

using KSFeature = JalroTix.Framework.Interactivity.Features;

namespace PlusPlusPlugin
{
    /// <summary>
    /// Inherits from CableStart as a start cable which connects to a Cic.
    /// It has extra functionality as well as its arm ID, because versions can occur on and arm, meaning a node/s and junctions spurred off it.
    /// Therefore an offset ID is stored whilst the ArmID is a following number but also includes the version number.
    /// To clarify, &lt;arm ID&gt; stores to the offset ID as &lt;cableID_version&gt; with the version number
    /// e.g given cable ID: 1 (connecting to a Cic with id -1FA ) and version being created is 4 versions in: &lt;offset ID&gt; = 1_04, &lt;arm ID&gt; = -1FA-04. 
    /// </summary>
    public class Arm : CableStart
    {
        #region Private Fields
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        private ArmType connectionType;
        private int version;

        #endregion

        #region Construction
        /// <summary>
        /// No pole is passed because an arm starts at a Cic rather than a pole.
        /// </summary>
        public Arm(KSFeature.Cable cable) : base(cable, null)
        {
            PropertyChanged += CableStartID_PropertyChanged;       

            connectionType = ArmType.HighPowerArm;
            // A cable whose first and last vertices coincide is a ring, and this check wins over
            // PASSIVELY_SAFE. Any other cable without PASSIVELY_SAFE is a high power arm.
            if (Utility.LogicallyEqual(cable.Vertices[0], cable.Vertices[cable.Vertices.Length - 1]))
            {
                connectionType = ArmType.Ring;
            }
            else if (KSProperties.GetProperty<bool>(cable, "PASSIVELY_SAFE"))
            {
                connectionType = ArmType.LowPowerArm;
            }

            version = KSProperties.GetArmVersion(cable);

            logger.Debug("Arm type: {0} created., with start and end points: {1} - {2}{3}", ConnectionType.ToString(), cable.Vertices[0], cable.Vertices[cable.Vertices.Length - 1], version != 0 ? string.Format(", versioned at {0}", version) : string.Empty);
        } 
        #endregion

        #region Public Properties
        public int Version
        {
            get
            {
                return version;
            }
            internal set
            {
                version = value;
                KSProperties.SetArmVersion(CableEntity, value);
            }
        }

        /// <summary>
        /// Version 0 means the arm has not been versioned.
        /// </summary>
        public bool IsVersioned => version != 0;

        public override Cable StartCable
        {
            // Non-ring arms always start from DownstreamCable, since CalculationDirection is only
            // Reverse for rings.
            get
            {
                if (CalculationDirection == CalculationDirection.Reverse)
                {
                    logger.Debug("Starting cable for {0} is upstream cable.", ConnectionType.ToString());
                    return UpstreamCable;
                }
                else
                {
                    logger.Debug("Starting cable for {0} is downtstream cable.", ConnectionType.ToString());
                    return DownstreamCable;
                }
            }
        }

        public CalculationDirection CalculationDirection
        {
            get
            {
                // A ring is calculated in reverse only when its Loading compares lower than
                // LoadingReverse. Ties stay Original.
                if (connectionType == ArmType.Ring && Loading.CompareTo(LoadingReverse) < 0) return CalculationDirection.Reverse;
                else return CalculationDirection.Original;
            }
        }

        public string LeavingID
        {
            get
            {
                // For a ring, the leaving side gets 'a' when Original and 'b' when Reverse. For
                // example, -1FA-04 gives -1FA-04a or -1FA-04b. Other arms use ID unchanged.
                if (ConnectionType == ArmType.Ring)
                {
                    return ID + (CalculationDirection == CalculationDirection.Original ? "a" : "b");
                }
                return ID;
            }
        }

        public string ReturnID
        {
            get
            {
                // Always the opposite suffix to LeavingID. Non-ring arms get null.
                if (ConnectionType == ArmType.Ring)
                {
                    return ID + (CalculationDirection == CalculationDirection.Original ? "b" : "a");
                }

                return null;
            }
        }

        /// <summary>
        /// Cabinet Interface Cabinet associated with this arm, this property allows public methods to retrieve relevant cables in connection with this arm and nodes with IDs ending in "a" or "b" (CalculationDirection.Original and CalculationDirection.Reverse respectively)
        /// </summary>
        public Cic Cic { get; internal set; }

        public ArmType ConnectionType
        {
            get
            {
                return connectionType;
            }
            set
            {
                connectionType = value;
            }
        }

        public double MaxLoad
        {
            get
            {
                // Throws InvalidOperationException, after logging it, when Cic has not been set
                // yet.
                if (Cic == null)
                {
                    var ex = new InvalidOperationException("MaxLoad is being used without the CIC property having been initialised.");
                    logger.Error(ex);
                    throw ex;
                }

                var max = LoadingUtility.Instance.GetArmMaxCurrent(Cic.Cabinet.PowerRedundancy, ConnectionType);
                logger.Debug("Max Load for {0}{1} is {2:0.0000}A.", Cic.Cabinet.PowerRedundancy ? "Power Redundant " : string.Empty, ConnectionType, max);

                return max;
            }
        }

        /// <summary>
        /// Severity of the load on the Arm based on Voltage and Load Current -
        /// Made open access, as it needs to be accessed to lower the load of higher powered arms
        /// </summary>
        public LoadSeverity LoadSeverity
        {
            get
            {
                // With no poles on the main cable, the result is Undetermined. A voltage at or
                // above VoltageAtCtb gives VoltageInvalid before load is checked. Otherwise 100%
                // or more is Overloaded and 75% up to 100% is High, so 80% is High and 74.9%
                // Acceptable.
                if (MainCablePoleCount > 0)
                {
                    if (CumulativeVoltage < ProductReader.VoltageAtCtb)
                    {
                        if (PercentageLoadOnArm >= 100)
                        {
                            return LoadSeverity.Overloaded;
                        }
                        else if (PercentageLoadOnArm >= 75)
                        {
                            return LoadSeverity.High;
                        }
                        else
                        {
                            return LoadSeverity.Acceptable;
                        }
                    }
                    else
                    {
                        return LoadSeverity.VoltageInvalid;
                    }
                }
                else
                {
                    return LoadSeverity.Undetermined;
                }
            }
        }

        public LoadSeverity LoadSeverityForCableDiagram
        {
            get
            {
                // Checked first because both the bank and kit lookups go through Cic.
                if (Cic == null)
                {
                    var ex = new InvalidOperationException("LoadSeverityForCableDiagram is being used without the Cic property having been initialised.");
                    logger.Error(ex);
                    throw ex;
                }

                var severity = LoadSeverity;
                var bankSeverity = Cic.GetLoadSeverityOnPowerBank(Cic.GetBankForArm(this));      //gets swtich board severity whether its power redundant or not
                // A power redundant cabinet judges the kit serving the whole Cic; otherwise the
                // kit serving this arm is used.
                var kitSeverity = Cic.Cabinet.PowerRedundancy ? Cic.Cabinet.GetPowerKitForCIC(Cic).LoadSeverity : Cic.Cabinet.GetPowerKitForArm(this).LoadSeverity;

                // Reports the worst of the arm, bank and kit severities, relying on a greater
                // LoadSeverity meaning a worse one.
                if (bankSeverity > severity) severity = bankSeverity;
                if (kitSeverity > severity) severity = kitSeverity;

                logger.Debug("Overall load severity for Arm {0} is {1}.", ID, severity);

                return severity;
            }
        }

        /// <summary>
        /// Strictly greater, so a voltage exactly equal to VoltageAtCtb does not count here.
        /// </summary>
        public bool VoltageOverloaded => CumulativeVoltage > ProductReader.VoltageAtCtb;

        #endregion

        #region Public Functions

        /// <summary>
        /// More specific functionality for child class. Calculates the balanced load down the arm for 'Higher powered' arms
        /// </summary>
        public override void CalculateLoad()
        {
            base.CalculateLoad();

            // Only rings with poles on the main cable get the extra balanced pass, run in the
            // reverse direction from VoltageAtCtb. Other arm types keep the base result.
            if (connectionType == ArmType.Ring && MainCablePoleCount > 0)
            {
                CalculateBalancedLoad(ProductReader.VoltageAtCtb, CalculationDirection.Reverse, SystemNominalVoltage);
            }
            //nothing for lower powered arms as of now
        }

        /// <summary>
        /// Update method used to update the reference to the CIC and update the name of the cable for the arm
        /// </summary>
        /// <param name="armID">New arm ID which will update after IDs are refreshed, stored as a public property for subscription to handle this by the parent presenter </param>
        /// <param name="cic">CIC associated with the arm, retrieved with PopPoint controller using the linked cabinet ID which was correlated to the previous cabinet name of the arm and updated in #SaveChanges method</param>
        internal void UpdateAssociatedCicAndCableName(string armID, Cic cic)
        {
            Cic = cic;
            ID = armID;
        } 

        #endregion
    }
}
