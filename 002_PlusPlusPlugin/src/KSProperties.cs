/*
 * Names the property keys used on framework features and wraps reading and writing them.
 * GetProperty returns a value only when its stored runtime type already matches, with bool handled
 * as a special case. TryGetValue converts instead, parsing enums and Guids and otherwise using
 * Convert.ChangeType. SetProperty writes only compatible values and calls Commit when something
 * really changed. The typed wrappers for cabinets, cables and nodes keep numbers as text and
 * convert them on each read and write. Where a key was renamed, they fall back to the older key
 * when the new one yields nothing.
 */
using JalroTix.Framework.Interactivity.Core;
using JalroTix.Framework.Interactivity.Features;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using KSFeature = JalroTix.Framework.Interactivity.Features;

namespace PlusPlusPlugin
{
    public static class KSProperties
    {
        #region Constants

        #region Cabinet

        public const string SiteName = "SITE_NAME";
        public const string AuthorName = "AUTHOR_NAME";
        public const string RevisionNumber = "REVISION_NUMBER";
        public const string PassiveSafety = "PASSIVELY_SAFE";
        public const string Type = "TYPE";
        public const string TypeOld = "HEADTYPE"; // Deprecated
        public const string Version = "VERSION";
        public const string Logging = "PP_LOGGING";
        public const string UseCustomDescriptor = "USE_CUSTOM_DESCRIPTOR";
        public const string CicID = "CIC_ID";
        public const string CtbID = "CTB_ID";
        public const string CabinetID = "CABINET_ID";
        public const string SpurredFromNodeID = "SPURRED_FROM";
        /// <summary>
        /// Holds one comma-separated string, split and joined by GetUsedNodeIdentifiers and
        /// SetUsedNodeIdentifiers.
        /// </summary>
        public const string UsedNodeIdentifiers = "USED_NODE_IDENTIFIERS";
        public const string Colour = "COLOUR";
        public const string CableType = "CABLE_TYPE";
        public const string Stool = "STOOL";
        public const string PowerRedundancy = "POWER_REDUNDANCY";
        public const string LightningProtection = "LIGHTNING_PROTECTION";
        public const string PassiveSafetyRelay = "PASSIVE_SAFETY_RELAY";
        public const string PoleNumber = "POLE_NUMBER";
        public const string PoleNumberOld = "POLENUMBER"; // Old
        public const string PoleHeight = "POLE_HEIGHT";

        // Used to source VA location
        public const string BoxSign = "BOX_SIGN_{0}";
        /// <summary>
        /// These are format strings: boxSignId 3 gives "BOX_SIGN_3", "BS3" and "BS3_REMOTE".
        /// </summary>
        public const string BoxSignOld = "BS{0}"; // Deprecated, used to source VA location
        public const string BoxSignRemote = "BS{0}_REMOTE";

        // Signal Head
        public const string SignalHeadOrientation = "ROTATION";
        public const string BackingBoards = "BACKING_BOARDS";
        public const string HoodType = "HOOD_TYPE";
        public const string IsSecondaryHead = "IS_SECONDARY_HEAD";
        public const string IsMimicBoardAttached = "MIMIC_BOARD_ATTACHED";

        // Node
        public const string Phase = "PHASE";
        /// <summary>
        /// Several constants share a value ("NAME", "PCAT_NAME", "RLM_LLF_CHANNEL"), so they
        /// address the same property on a feature.
        /// </summary>
        public const string SmartloopNodeName = "NAME";

        public const string Node1Name = "NODE_NAME";
        public const string Node1NodeIdentifier = "NODE_ID";
        public const string Node1Phase4thLeft = "PHASE_LEFT";
        public const string Node1Phase4thRight = "PHASE_RIGHT";
        public const string Node1Phase4thAhead = "PHASE_AHEAD";
        public const string Node1SwitchedSignNameFor4thOutput = "SWITCHED_SIGN_NAME_FOR_4TH_OUTPUT";
        public const string Node1RlmLlfChannel = "RLM_LLF_CHANNEL";
        public const string Node1DetectorInputName1 = "DETECTOR_INPUT_NAME_1";
        public const string Node1DetectorInputName2 = "DETECTOR_INPUT_NAME_2";
        public const string Node1DetectorInputName3 = "DETECTOR_INPUT_NAME_3";
        public const string Node1DetectorInputName4 = "DETECTOR_INPUT_NAME_4";
        public const string PCATLinkName = "PCAT_NAME";
        public const string SolarCell = "SOLAR_CELL";
        /// <summary>
        /// Values for the SOLAR_CELL property, not property names.
        /// </summary>
        public const string SolarCellFitted = "Fitted";
        public const string SolarCellNotFitted = "Not_Fitted";

        public const string Node2Phase = "PHASE_(NODE2)";
        public const string Node2Phase4thOutput = "PHASE_FOR_4TH_OUTPUT_(NODE2)";
        public const string Node2SwitchedSignNameFor4thOutput = "SWITCHED_SIGN_NAME_FOR_4TH_OUTPUT_(NODE2)";
        public const string Node2DetectorInputName1 = "DETECTOR_INPUT_NAME_1_(NODE2)";
        public const string Node2DetectorInputName2 = "DETECTOR_INPUT_NAME_2_(NODE2)";
        public const string Node2DetectorInputName3 = "DETECTOR_INPUT_NAME_3_(NODE2)";
        public const string Node2DetectorInputName4 = "DETECTOR_INPUT_NAME_4_(NODE2)";
        public const string Node2Name = "NODE_NAME_(NODE2)";
        public const string Node2NodeIdentifier = "NODE_ID_(NODE2)";
        public const string Node2Version = "VERSION_(NODE2)";

        // Pedestrian
        public const string PedEntityOrientation = "ROOT_POINT_ROTATION";

        // PDU
        public const string PduDetectorName = "DETECTOR_NAME";
        public const string PCATName = "PCAT_NAME";
        public const string NearsidePduNodeName = "PB_NODE_NAME";
        public const string RlmLlfChannel = "RLM_LLF_CHANNEL";
        public const string AmberSwitchedSign = "AMBER_SWITCHED_SIGN";
        public const string RedSwitchedSign = "RED_SWITCHED_SIGN";
        public const string PduWaitSwitchedSign = "PDUWAIT_SWITCHED_SIGN";
        public const string Audible = "AUDIBLE";
        public const string Tactile = "TACTILE_KNURLED_KNOB";
        public const string ButtonType = "BUTTON_TYPE";

        // Detector
        public const string DetectorOrientation = "DETECTOR_ROTATION";

        // AGD
        public const string AgdName = "NAME";
        public const string CableNumber = "CABLE_NUMBER";

        // Plus++ Specific
        public const string PlusCable = "Cable Plus";
        public const string PlusController = "P+ Controller";
        public const string PlusSmartloop = "Ductbox Type Loop+";
        public const string PlusLoop1Name = "LOOP_1_NAME";
        public const string PlusLoop2Name = "LOOP_2_NAME";
        public const string PlusLoop3Name = "LOOP_3_NAME";
        public const string PlusLoop4Name = "LOOP_4_NAME";

        public const string RemoteBoxSign = "Type 091";
        /// <summary>
        /// When a signal has this property, GetBoxSignName returns its value, and SignalHead uses
        /// it as the LLCS type for 077A heads.
        /// </summary>
        public const string LlcsBoxSign = "LLCS_BS";

        #endregion Cabinet

        #endregion Constants

        /// <summary>
        /// default(UseCustomDescriptorEnum), which a failed TryGetValue returns, is
        /// UseDefaultNameOnly.
        /// </summary>
        public enum UseCustomDescriptorEnum
        {
            UseDefaultNameOnly,
            UseBoth,
            UseCustomDescriptorOnly,
        }

        /// <summary>
        /// Used for both split and join, so an identifier that contains a comma reads back as two
        /// entries.
        /// </summary>
        private const char UsedNodesSeparator = ',';

        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        #region Generic property get and sets

        /// <summary>
        /// Only the first property whose name matches exactly (case-sensitive) is examined. Apart
        /// from bool, no conversion is done: a stored string "5" read as int returns 0 and is
        /// logged. The compiler fills memberName and lineNumber from the call site for the debug
        /// message.
        /// </summary>
        public static T GetProperty<T>(Feature feature, string name, [CallerMemberName] string memberName = "", [CallerLineNumber] int lineNumber = 0)
        {
            var success = false;
            var returnValue = default(T);

            foreach (var property in feature.Properties)
            {
                // Every branch below breaks, so a later property with the same name is never
                // reached.
                if (property.Name.Equals(name))
                {
                    // Have to manually convert Boolean as Convert.ChangeType barfs on "true" string values
                    if (typeof(T) == typeof(bool))
                    {
                        // An empty or null value reads as false. Any other string must be "true"
                        // or "false", ignoring case, or this fails and returns default.
                        try
                        {
                            returnValue = (T)(object)Convert.ToBoolean(string.Empty.Equals(property.Value) ? "false" : property.Value);
                            success = true;
                        }
                        catch (FormatException)
                        {
                        }
                        // The bool branch always ends the search here, whether or not parsing
                        // succeeded.
                        break;
                    }
                    else if (property.Value?.GetType() == typeof(T))
                    {
                        returnValue = (T)property.Value;
                        success = true;
                        break;
                    }

                    // The name matched but the type did not, so the search stops and the miss is
                    // logged below.
                    break;
                }
            }

            if (!success)
            {
                logger.Debug($"The property \"{name}\" as type {typeof(T)} could not be found for feature {feature.GetType()}. Calling method: {memberName}:{lineNumber}");
            }

            return returnValue;
        }

        /// <summary>
        /// Writes only when the stored value is null or already has type T, except
        /// USE_CUSTOM_DESCRIPTOR, which is written whatever its current type. It commits only on a
        /// real change.
        /// </summary>
        public static void SetProperty<T>(Feature feature, string name, T value, [CallerMemberName] string memberName = "", [CallerLineNumber] int lineNumber = 0)
        {
            var isDirty = false;
            var success = false;

            foreach (var property in feature.Properties)
            {
                if (property.Name.Equals(name))
                {
                    // For example, writing a string over a stored boxed int stops here and is only
                    // logged.
                    if (property.Value != null && property.Value.GetType() != typeof(T) && name != UseCustomDescriptor)
                        break;

                    success = true;

                    // object.Equals compares the boxed values, so writing "3" over "3" leaves
                    // isDirty false and skips the commit.
                    if (!Equals(property.Value, value))
                    {
                        // Value changed - mark feature as dirty
                        property.Value = value;
                        isDirty = true;
                    }

                    break;
                }
            }

            if (!success)
            {
                logger.Debug($"The property \"{name}\" could not be set as type {typeof(T)} for feature {feature.GetType()}. Calling method: {memberName}:{lineNumber}");
            }

            // Commit runs at most once per call, and never for a missing, mismatched or unchanged
            // property.
            if (isDirty)
                feature.Commit();
        }

        /// <summary>
        /// Unlike GetProperty, this converts the value. A stored "7" read as int gives 7, and enum
        /// values are parsed case-sensitively from their text. A missing property, or any exception
        /// while converting or casting, returns false with default(T).
        /// </summary>
        public static bool TryGetValue<T>(this Feature feature, string propertyName, out T value)
        {
            var property = feature.Properties.FirstOrDefault(prop => prop.Name.Equals(propertyName));

            if (property != null)
            {
                try
                {
                    // Convert.ChangeType cannot target Nullable<>, so the underlying type is
                    // converted; the boxed result still casts to T?.
                    Type targetType = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T); // Handling nullable
                    object convertedValue;
                    if (targetType.IsEnum)
                    {
                        convertedValue = Enum.Parse(targetType, $"{property.Value}");
                    }
                    else if (targetType == typeof(Guid))
                    {
                        convertedValue = Guid.Parse($"{property.Value}");
                    }
                    else
                    {
                        // A null value stays null: a reference T then returns true with null,
                        // while a non-nullable value type throws in the cast below and ends in the
                        // catch, returning false.
                        convertedValue = property.Value != null
                            ? Convert.ChangeType(property.Value, targetType)
                            : null;
                    }

                    value = (T)convertedValue;
                    return true;
                }
                catch { }
            }

            logger.Log(LogLevel.Debug, $"Could not get {propertyName} property from cabinet, using default value.");
            value = default(T);
            return false;
        }

        #endregion
        #region Cabinet property get and sets

        /// <summary>
        /// Falls back to POLENUMBER only when POLE_NUMBER is missing or unconvertible. A
        /// POLE_NUMBER that exists with a null value returns null without trying the fallback, and
        /// if both lookups fail the result is null.
        /// </summary>
        public static string GetPoleNumber(Feature feature)
        {
            if (!TryGetValue(feature, KSProperties.PoleNumber, out string poleNumber))
                TryGetValue(feature, KSProperties.PoleNumberOld, out poleNumber); // Cater for Old Pole Number property

            return poleNumber;
        }

        /// <summary>
        /// Uses GetProperty, so TYPE must hold a string. A missing or non-string TYPE gives null
        /// and triggers the HEADTYPE lookup.
        /// </summary>
        public static string GetFeatureType(Feature feature)
        {
            string type = GetProperty<string>(feature, KSProperties.Type);

            // Cater for Old Type property
            if (type == null)
                type = GetProperty<string>(feature, KSProperties.TypeOld);

            return type;
        }

        /// <summary>
        /// If LLCS_BS exists, even empty or null, its value is returned for every boxSignId. Only
        /// without it are BOX_SIGN_n and then BSn tried, and null results when neither holds a
        /// string.
        /// </summary>
        public static string GetBoxSignName(Signal signal, int boxSignId)
        {
            string boxSignType, boxSignName;
            if (signal.TryGetValue(KSProperties.LlcsBoxSign, out boxSignType))
                boxSignName = boxSignType;
            else
            {
                boxSignName = GetProperty<string>(signal, string.Format(KSProperties.BoxSign, boxSignId));

                // Cater for Old box sign property
                if (boxSignName == null)
                    boxSignName = GetProperty<string>(signal, string.Format(KSProperties.BoxSignOld, boxSignId));
            }

            return boxSignName;
        }

        /// <summary>
        /// A missing BSn_REMOTE gives an empty string, but one that exists with a null value
        /// returns null.
        /// </summary>
        public static string GetRemoteBoxSignName(Signal signal, int boxSignId)
        {
            if (!TryGetValue(signal, string.Format(BoxSignRemote, boxSignId), out string remoteBoxSignName))
            {
                return string.Empty;
            }

            return remoteBoxSignName;
        }

        internal static int GetCabinetVersion(Controller cabinet)
        {
            // A missing or non-numeric VERSION gives 0.
            TryGetValue(cabinet, KSProperties.Version, out int version);

            return version;
        }

        internal static bool GetLoggingEnabled(Controller cabinet)
        {
            TryGetValue(cabinet, KSProperties.Logging, out string value);

            // Logging is on only for the exact, case-sensitive text "Enabled"; a missing property
            // or any other text leaves it off.
            return value == "Enabled";
        }

        internal static void SetCabinetVersion(Feature cabinet, int version)
        {
            // Stored as text and read back by GetCabinetVersion through TryGetValue. SetProperty
            // writes only if VERSION currently holds a string or null.
            SetProperty<string>(cabinet, KSProperties.Version, version.ToString());
        }

        #endregion

        #region Cable Arm property get and sets

        internal static int GetArmVersion(KSFeature.Cable cable)
        {
            TryGetValue(cable, KSProperties.Version, out int version);

            return version;
        }

        internal static void SetArmVersion(KSFeature.Cable cable, int version)
        {
            // Cabinet property is a string type for some odd reason
            SetProperty<string>(cable, KSProperties.Version, version.ToString());
        }

        #endregion

        #region Node property get and sets

        /// <summary>
        /// secondaryNode selects the "(NODE2)" key; the primary node uses the plain VERSION key. A
        /// missing or non-numeric value gives 0.
        /// </summary>
        internal static int GetNodeVersion(Feature feature, bool secondaryNode = false)
        {
            string versionPropName = secondaryNode ? KSProperties.Node2Version : KSProperties.Version;
            TryGetValue(feature, versionPropName, out int version);

            return version;
        }

        internal static void SetNodeVersion(Feature feature, int version, bool secondaryNode = false)
        {
            string versionPropName = secondaryNode ? KSProperties.Node2Version : KSProperties.Version;
            // Property type is a string type for some odd reason
            SetProperty<string>(feature, versionPropName, version.ToString());
        }

        /// <summary>
        /// Returns null when the identifier property is missing.
        /// </summary>
        internal static string GetNodeIdentifier(Feature feature, bool secondaryNode = false)
        {
            string nodeIdentifierPropName = secondaryNode ? KSProperties.Node2NodeIdentifier : KSProperties.Node1NodeIdentifier;
            TryGetValue(feature, nodeIdentifierPropName, out string nodeIdentifier);

            return nodeIdentifier;
        }

        internal static void SetNodeIdentifier(Feature feature, string nodeIdentifier, bool secondaryNode = false)
        {
            string nodeIdentifierPropName = secondaryNode ? KSProperties.Node2NodeIdentifier : KSProperties.Node1NodeIdentifier;
            SetProperty<string>(feature, nodeIdentifierPropName, nodeIdentifier);
        }

        /// <summary>
        /// A missing or empty property gives an empty list, and "A,B" gives ["A", "B"]. Split keeps
        /// empty entries, so "A,,B" gives three items.
        /// </summary>
        internal static List<string> GetUsedNodeIdentifiers(Controller cabinet)
        {
            var usedIdentifiers = new List<string>();
            TryGetValue(cabinet, KSProperties.UsedNodeIdentifiers, out string usedIdentifiersString);

            if (!string.IsNullOrEmpty(usedIdentifiersString))
            {
                usedIdentifiers = usedIdentifiersString.Split(KSProperties.UsedNodesSeparator).ToList();
            }

            return usedIdentifiers;
        }

        /// <summary>
        /// Read-append-write with no duplicate check: "A" plus "B" becomes "A,B", and adding "A"
        /// again gives "A,B,A". SetProperty then commits the cabinet when the string changed.
        /// </summary>
        internal static void SetUsedNodeIdentifiers(Controller cabinet, string nodeIdentifier)
        {
            TryGetValue(cabinet, KSProperties.UsedNodeIdentifiers, out string usedIdentifiersString);

            if (string.IsNullOrEmpty(usedIdentifiersString))
            {
                usedIdentifiersString = nodeIdentifier;
            }
            else
            {
                usedIdentifiersString += KSProperties.UsedNodesSeparator + nodeIdentifier;
            }

            SetProperty<string>(cabinet, KSProperties.UsedNodeIdentifiers, usedIdentifiersString);
        }

        #endregion

        #region Cable property get and sets

        /// <summary>
        /// The cable IDs below are stored as text and read back as int. A missing or non-numeric
        /// value reads as 0, and each write commits only when the text changes.
        /// </summary>
        internal static int GetCableCabinetID(KSFeature.Cable cableEntity)
        {
            TryGetValue(cableEntity, KSProperties.CabinetID, out int id);

            return id;
        }

        internal static void SetCableCabinetID(KSFeature.Cable cableEntity, int cabinetID)
        {
            // Cabinet property is a string type for some odd reason
            SetProperty<string>(cableEntity, KSProperties.CabinetID, cabinetID.ToString());
        }

        internal static int GetCableCicID(KSFeature.Cable cableEntity)
        {
            TryGetValue(cableEntity, KSProperties.CicID, out int id);

            return id;
        }

        internal static void SetCableCicID(KSFeature.Cable cableEntity, int cicID)
        {
            // Cabinet property is a string type for some odd reason
            SetProperty<string>(cableEntity, KSProperties.CicID, cicID.ToString());
        }

        internal static int GetCableCtbID(KSFeature.Cable cableEntity)
        {
            TryGetValue(cableEntity, KSProperties.CtbID, out int id);

            return id;
        }

        internal static void SetCableCtbID(KSFeature.Cable cableEntity, int ctbID)
        {
            // Cabinet property is a string type for some odd reason
            SetProperty<string>(cableEntity, KSProperties.CtbID, ctbID.ToString());
        }

        /// <summary>
        /// Uses GetProperty, so SPURRED_FROM must hold a string, or this returns null.
        /// </summary>
        internal static string GetSpurredFromID(KSFeature.Cable cable)
        {
            return GetProperty<string>(cable, KSProperties.SpurredFromNodeID);
        }

        internal static void SetSpurredFromID(KSFeature.Cable cable, string nodeIdentifier)
        {
            SetProperty<string>(cable, KSProperties.SpurredFromNodeID, nodeIdentifier);
        }

        #endregion
    }
}
