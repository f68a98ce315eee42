/*
 * Loads a product catalogue from an XML resource embedded in the assembly and answers lookups on
 * it: part lists, part descriptions, power totals, cable parts and cable resistance. It also keeps
 * a hard-coded table that maps entity-type codes to a type, sub-type, node type and aspect count,
 * plus a set of static electrical and cabinet limits exposed through read-only properties. Callers
 * usually reach the shared object through Instance, which runs the constructor on first use, so
 * the catalogue is deserialized and the table filled before any lookup runs. Most lookups scan a
 * catalogue list with Where and FirstOrDefault, so the first match wins, and they throw
 * MissingProductDataException when nothing matches. GetBoxSignPart is the exception: it returns a
 * custom placeholder part instead. Power totals and part lists for equipment are built recursively
 * through its component references, and node and accessory references are resolved along the way.
 */
using NLog;
using PlusPlusPlugin.Products;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Serialization;

namespace PlusPlusPlugin
{
    /// <summary>
    /// Some class to read in the product list
    /// </summary>
    public class ProductReader
    {
        // static fields
        private static NLog.Logger logger = LogManager.GetCurrentClassLogger();

        // Product Reference Prefixes
        public const string TypeTrafficSignal = "traffic";
        /// <summary>
        /// These type strings, with TypeTrafficSignal above, fill the first item of each
        /// equipmentCharacteristics tuple, and GetEquipmentType returns them unchanged. Comparisons
        /// against them must use the exact lower-case spelling, including the plus sign in the two
        /// combined nearside values.
        /// </summary>
        public const string TypeFarside = "farside";
        public const string TypeCountdown = "countdown";
        public const string TypeNearside = "nearside";
        /// <summary>
        /// "nearside+pdu" below is a leading substring of this value. A StartsWith test for
        /// TypeNearsideSepPdu would therefore also match TypeNearsideCombPdu, and only an equality
        /// test keeps the two apart.
        /// </summary>
        public const string TypeNearsideCombPdu = "nearside+pdunode";
        public const string TypeNearsideSepPdu = "nearside+pdu";
        /// <summary>
        /// TypePdu and SubTypePdu hold the same text "pdu", so a bare string cannot show which of
        /// the two constants produced it.
        /// </summary>
        public const string TypePdu = "pdu";
        public const string TypeDetector = "detector";

        /// <summary>
        /// Sub-type strings fill the second tuple item and are returned by GetEquipmentSubType.
        /// Some table entries use literal sub-types that have no constant here, such as
        /// "pedestrian", "cycle", "puffin" and "equestrain". A comparison against those must repeat
        /// the literal exactly.
        /// </summary>
        public const string SubTypeToucan = "toucan";
        /// <summary>
        /// "rag" is also used as the node-type value for every traffic and farside entry in the
        /// table. Its text is the same as NodeTypeRag, so either constant matches those entries.
        /// </summary>
        public const string SubTypeRag = "rag";
        /// <summary>
        /// Entries with this sub-type carry an aspect count of 4, while the "rag" signal entries
        /// carry 3.
        /// </summary>
        public const string SubTypeRagg = "ragg";
        public const string SubTypeG = "g";
        public const string SubTypeArrow = "arrow";
        /// <summary>
        /// Only the "091" entry uses this sub-type. It is a single-aspect traffic signal in the
        /// table.
        /// </summary>
        public const string SubTypeBoxSign = "boxsign";
        public const string SubTypeWait = "wait";
        /// <summary>
        /// Used as the sub-type of HD80F. The other HD80 entries use SubTypeWait.
        /// </summary>
        public const string SubTypePdu = "pdu";
        /// <summary>
        /// The detector sub-types from here down are used only by entries whose type is
        /// TypeDetector and whose node type is NodeTypeNA.
        /// </summary>
        public const string SubTypeSolarCell = "solarcell";
        public const string SubTypeVehicle = "vehicle";
        public const string SubTypeStopLine = "stopline";
        public const string SubTypeKerbside = "kerbside";
        public const string SubTypeOnCrossing = "oncrossing";

        /// <summary>
        /// Node-type strings fill the third tuple item, and GetEquipmentNodeType returns them. The
        /// table never references NodeTypeRag by name: the signal entries pass SubTypeRag, which
        /// has the same text.
        /// </summary>
        public const string NodeTypeRag = "rag";
        public const string NodeTypeNearside = "nearside";
        /// <summary>
        /// All six HD80 entries use this node type, whether their sub-type is wait or pdu.
        /// </summary>
        public const string NodeTypeWaitPdu = "waitpdu";
        /// <summary>
        /// Only SL1 uses this value, and it places it in all three string slots of its tuple.
        /// </summary>
        public const string NodeTypeSmartloop = "smartloop";
        /// <summary>
        /// Marks entries with no node type. Countdown and detector entries use it.
        /// </summary>
        public const string NodeTypeNA = "n/a";

        /// <summary>
        /// Product-reference prefixes. ProductRefPrefixPdu ("wait-80F") begins with
        /// ProductRefPrefixWait ("wait"), so a StartsWith test for the wait prefix also matches PDU
        /// references. Check the longer prefix first whenever both must be told apart.
        /// </summary>
        public const string ProductRefPrefixBackingBoard = "backboard";
        public const string ProductRefPrefixWait = "wait";
        public const string ProductRefPrefixPdu = "wait-80F";
        public const string ProductRefPrefixNearside = "nearside";
        /// <summary>
        /// This prefix differs from SubTypeBoxSign in letter case ("boxSign" against "boxsign"). A
        /// case-sensitive comparison between the two never matches. The custom part built by
        /// GetBoxSignPart uses a product reference that starts with this prefix.
        /// </summary>
        public const string ProductRefPrefixBoxSign = "boxSign";
        public const string ProductRefPrefixLLCSBoxSign = "signalHead-77A";
        /// <summary>
        /// PowerDifference below is defined as this constant, so both names give 3, and changing
        /// this value changes both.
        /// </summary>
        public const int LLCS3To4AspectPowerDifference = 3;
        public const string ProductRefPrefixAgd = "agd";

        // Wait Catalogue Settings
        public const string WaitUkNoAudioDescription = "PDW000";
        /// <summary>
        /// Format strings with one placeholder. For example, string.Format(WaitWelshVariant, 1)
        /// gives "PDW001". A two-digit argument such as 12 gives "PDW0012", because the fixed text
        /// already holds two zeros.
        /// </summary>
        public const string WaitWelshVariant = "PDW00{0}";
        public const string PedestrianButtonVariant = "PDB00{0}";
        /// <summary>
        /// Same pattern as above. string.Format(HeimdallVehicleDetectorTypeVariant, 3) gives
        /// "PDD003", and the additional-option form below gives "PDD013" for the same argument.
        /// </summary>
        public const string HeimdallVehicleDetectorTypeVariant = "PDD00{0}";
        public const string HeimdallAdditionalOptionVariant = "PDD01{0}";


        // Controller Catalogue Settings
        public const string IDCableExpansion = "HC001";
        /// <summary>
        /// Controller accessory and kit identifiers. The lookups in this class compare ids with ==,
        /// which is ordinal and case-sensitive. An id must therefore match its catalogue entry
        /// character for character, leading zeros included.
        /// </summary>
        public const string IDCic = "HC002";
        public const string IDCtb = "HC003";
        public const string IDPsu = "HC004";
        public const string IDMasterSwitchStandard = "HC005";
        public const string IDMasterSwitchHighLoad = "HC006";
        public const string IDInRush = "HC007";
        public const string IDLightningProtection = "HC009";
        public const string IDPassiveSafetyRelay = "HC010";
        public const string IDCTBCommsCableKitPosition2 = "HC011";
        public const string IDCTBCommsCableKitPosition3 = "HC012";
        public const string IDMimic = "HC013";
        /// <summary>
        /// Format string for box sign ids. string.Format(IDBoxSign, "X") gives "PDB_X". If the
        /// resulting id is not in the accessory list, GetBoxSignPart returns the custom placeholder
        /// rather than throwing.
        /// </summary>
        public const string IDBoxSign = "PDB_{0}";
        public const string IDPedestrianTactileKit = "PA001";
        public const string IDPedestrianAudibleKit = "PA002";
        /// <summary>
        /// This value is also a key of equipmentCharacteristics ("077A", a three-aspect traffic
        /// signal), so it can be passed straight to the Get... lookups on that table.
        /// </summary>
        public const string IDLlcs = "077A";


        /// <summary>
        /// Alias of LLCS3To4AspectPowerDifference, so it is 3 as well.
        /// </summary>
        public const int PowerDifference = LLCS3To4AspectPowerDifference; //This is for LLCS Max Power Calc
        public const int LLCSMAXBS = 1; //MAX Battery Stacks for LLCS

        // Latest Crossing Manual Settings:
        // Controller Catalogue Constants
        public const string LLCSThreeAspectsType = "N/A";

        // static fields
        private static int cabinetMaxPSU = 6;
        /// <summary>
        /// These limits are private static fields that are not const and have no setters. The
        /// getter-only properties below are the only way to read them, and no shown code changes
        /// them after type initialisation.
        /// </summary>
        private static int cabinetMaxCics = 3;
        /// <summary>
        /// SystemVoltage returns this value and VoltageAtCtb returns the one below. As stored, they
        /// differ by 48.0 − 47.2 = 0.8.
        /// </summary>
        private static double systemVoltage = 48.0;
        private static double voltageAtCtb = 47.2;

        /// <summary>
        /// The CIC limits are read through MaxNonRedundantPsuPerCic, CicPowerBankMaxCurrent,
        /// CicLowPowerArmMaxCurrent, MaxNodesOnHighPowerArm and MaxNodesOnLowPowerArm.
        /// </summary>
        private static int maxNonRedundantPsuPerCic = 3;
        private static double cicPowerBankMaxCurrent = 10.0;
        /// <summary>
        /// CicPowerBank1LowPowerMaxCurrent is derived from this value by doubling it, so changing
        /// it changes both properties.
        /// </summary>
        private static double cicLowPowerArmMaxCurrent = 3.0;
        private static int maxNodesOnHighPowerArm = 30;
        private static int maxNodesOnLowPowerArm = 10;

        /// <summary>
        /// Power-kit limits. The two redundant-kit currents differ by kit size: a 2-PSU kit gives
        /// 9.0 and a 3-PSU kit gives 16.0, against 7.0 for a single non-redundant PSU.
        /// </summary>
        private static int maxRedundantPsuPerPowerKit = 3;
        private static double nonRedundantPsuMaxCurrent = 7.0;
        private static double redundant2PsuKitMaxCurrent = 9.0;
        private static double redundant3PsuKitMaxCurrent = 16.0;

        private static double minimumVoltsDefault = 28.0;
        /// <summary>
        /// Exposed as MaxCableLengthBetweenThreeNodes. It is an int, so any fractional limit would
        /// need a type change here and in the property.
        /// </summary>
        private static int maxCableLengthBetweenThreeNodes = 350;

        // Cable Types
        public const string CableTypeStandard = "Cable Plus+";
        /// <summary>
        /// These two strings are matched exactly against each cable entityType in the catalogue.
        /// GetCablePart picks one of them from the CableType enum, and GetCableResistance expects
        /// the caller to pass one of them directly.
        /// </summary>
        public const string CableTypeThin = "Cable Plus+ Thin";

        // The product list resource
        private const string ProductListResource = "PlusPlusPlugin.ProductList.ProductList.xml";

        // internal fields
        private static ProductReader instance = null;

        // private fields
        private ProductList productList;
        /// <summary>
        /// Maps an entity-type code to (type, sub-type, node type, aspect count) in Item1 to Item4.
        /// Only the constructor adds entries, and the four GetEquipment... and GetNumberOfAspects
        /// lookups only read it. It uses the default case-sensitive string comparer, so "hd81" does
        /// not find "HD81".
        /// </summary>
        private Dictionary<string, Tuple<string/*type*/, string /*sub-type*/, string/*node type*/, int /*aspects*/>> equipmentCharacteristics
             = new Dictionary<string, Tuple<string, string, string, int>>();

        /// <summary>
        /// Getter-only auto-property initialised to 2.5. Unlike the limits above it has no backing
        /// field of its own, but it is equally fixed after type initialisation.
        /// </summary>
        public static double PoleTopPCBCableLength { get; } = 2.5;

        /// <summary>
        /// Constructor
        /// </summary>
        public ProductReader()
        {
            // Read in the product list
            XmlSerializer serializer = new XmlSerializer(typeof(ProductList));

            // Any exception from opening or deserializing the resource lands in the catch below.
            // GetManifestResourceStream returns null when no resource has the given name, and the
            // deserialize call that follows then fails as well.
            try
            {
                // The manifest name is matched exactly, case included. Renaming the XML file, its
                // folder or the assembly's default namespace breaks this lookup, and the
                // constructor then throws. The using block disposes the stream once
                // deserialization finishes.
                using (Stream configStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(ProductListResource))
                {
                    // ProductList is the XML-mapped root. Every lookup below navigates its nested
                    // lists, such as productList.equipment.equipment and productList.cables.cable.
                    productList = (ProductList)serializer.Deserialize(configStream);
                }
            }
            catch
            {
                // The bare catch drops the original exception, so a malformed document and a
                // missing resource both surface as the same "could not be found" message. Because
                // the throw happens in the constructor, Instance propagates it and the lookup
                // table is never filled.
                throw new MissingProductDataException("The Product List could not be found.");
            }

            // Populate those parts of the plan library that are to data driven i.e. detectors are simply hard coded into a dictionary
            // part, type, sub-type, node type, num of aspects (for signals)
            equipmentCharacteristics.Add("001", new Tuple<string, string, string, int>(TypeTrafficSignal, SubTypeRag, SubTypeRag, 3));
            // Dictionary.Add throws ArgumentException on a repeated key. Adding an existing code a
            // second time anywhere in this list would make the constructor, and so Instance, fail.
            // Use a new key, or change the existing line instead.
            equipmentCharacteristics.Add("002", new Tuple<string, string, string, int>(TypeTrafficSignal, SubTypeRag, SubTypeRag, 3));
            equipmentCharacteristics.Add("003", new Tuple<string, string, string, int>(TypeTrafficSignal, SubTypeRag, SubTypeRag, 3));
            // "03R" is a distinct key sitting between 003 and 004. Lookups must pass the letter in
            // upper case.
            equipmentCharacteristics.Add("03R", new Tuple<string, string, string, int>(TypeTrafficSignal, SubTypeRag, SubTypeRag, 3));
            equipmentCharacteristics.Add("004", new Tuple<string, string, string, int>(TypeTrafficSignal, SubTypeRag, SubTypeRag, 3));
            // First four-aspect entry. GetEquipmentSubType("005") gives "ragg",
            // GetEquipmentNodeType("005") gives "rag", and GetNumberOfAspects("005") gives 4.
            equipmentCharacteristics.Add("005", new Tuple<string, string, string, int>(TypeTrafficSignal, SubTypeRagg, SubTypeRag, 4));
            equipmentCharacteristics.Add("006", new Tuple<string, string, string, int>(TypeTrafficSignal, SubTypeRagg, SubTypeRag, 4));
            equipmentCharacteristics.Add("007", new Tuple<string, string, string, int>(TypeTrafficSignal, SubTypeRagg, SubTypeRag, 4));
            equipmentCharacteristics.Add("008", new Tuple<string, string, string, int>(TypeTrafficSignal, SubTypeRagg, SubTypeRag, 4));
            equipmentCharacteristics.Add("009", new Tuple<string, string, string, int>(TypeTrafficSignal, SubTypeRag, SubTypeRag, 3));
            equipmentCharacteristics.Add("010", new Tuple<string, string, string, int>(TypeTrafficSignal, SubTypeRag, SubTypeRag, 3));
            equipmentCharacteristics.Add("011", new Tuple<string, string, string, int>(TypeTrafficSignal, SubTypeRag, SubTypeRag, 3));
            equipmentCharacteristics.Add("012", new Tuple<string, string, string, int>(TypeTrafficSignal, SubTypeRag, SubTypeRag, 3));
            equipmentCharacteristics.Add("013", new Tuple<string, string, string, int>(TypeTrafficSignal, SubTypeRag, SubTypeRag, 3));
            equipmentCharacteristics.Add("014", new Tuple<string, string, string, int>(TypeTrafficSignal, SubTypeRag, SubTypeRag, 3));
            equipmentCharacteristics.Add("015", new Tuple<string, string, string, int>(TypeTrafficSignal, SubTypeRag, SubTypeRag, 3));
            equipmentCharacteristics.Add("016", new Tuple<string, string, string, int>(TypeTrafficSignal, SubTypeRag, SubTypeRag, 3));
            equipmentCharacteristics.Add("017", new Tuple<string, string, string, int>(TypeTrafficSignal, SubTypeRagg, SubTypeRag, 4));
            equipmentCharacteristics.Add("018", new Tuple<string, string, string, int>(TypeTrafficSignal, SubTypeRagg, SubTypeRag, 4));
            equipmentCharacteristics.Add("019", new Tuple<string, string, string, int>(TypeTrafficSignal, SubTypeRagg, SubTypeRag, 4));
            equipmentCharacteristics.Add("020", new Tuple<string, string, string, int>(TypeTrafficSignal, SubTypeRagg, SubTypeRag, 4));
            equipmentCharacteristics.Add("021", new Tuple<string, string, string, int>(TypeTrafficSignal, SubTypeRagg, SubTypeRag, 4));
            equipmentCharacteristics.Add("022", new Tuple<string, string, string, int>(TypeTrafficSignal, SubTypeRagg, SubTypeRag, 4));
            equipmentCharacteristics.Add("023", new Tuple<string, string, string, int>(TypeTrafficSignal, SubTypeRagg, SubTypeRag, 4));
            equipmentCharacteristics.Add("024", new Tuple<string, string, string, int>(TypeTrafficSignal, SubTypeRagg, SubTypeRag, 4));
            // The numbering skips 025 and 026 here, and 055 and 066 further down. A lookup for any
            // code that was never added throws MissingProductDataException rather than returning a
            // default.
            equipmentCharacteristics.Add("027", new Tuple<string, string, string, int>(TypeTrafficSignal, SubTypeRag, SubTypeRag, 3));
            equipmentCharacteristics.Add("028", new Tuple<string, string, string, int>(TypeTrafficSignal, SubTypeRag, SubTypeRag, 3));
            equipmentCharacteristics.Add("029", new Tuple<string, string, string, int>(TypeTrafficSignal, SubTypeRag, SubTypeRag, 3));
            equipmentCharacteristics.Add("030", new Tuple<string, string, string, int>(TypeTrafficSignal, SubTypeRag, SubTypeRag, 3));
            equipmentCharacteristics.Add("031", new Tuple<string, string, string, int>(TypeTrafficSignal, SubTypeRag, SubTypeRag, 3));
            equipmentCharacteristics.Add("032", new Tuple<string, string, string, int>(TypeTrafficSignal, SubTypeRag, SubTypeRag, 3));
            equipmentCharacteristics.Add("033", new Tuple<string, string, string, int>(TypeTrafficSignal, SubTypeRag, SubTypeRag, 3));
            equipmentCharacteristics.Add("034", new Tuple<string, string, string, int>(TypeTrafficSignal, SubTypeRag, SubTypeRag, 3));
            equipmentCharacteristics.Add("035", new Tuple<string, string, string, int>(TypeTrafficSignal, SubTypeRagg, SubTypeRag, 4));
            equipmentCharacteristics.Add("036", new Tuple<string, string, string, int>(TypeTrafficSignal, SubTypeRagg, SubTypeRag, 4));
            equipmentCharacteristics.Add("037", new Tuple<string, string, string, int>(TypeTrafficSignal, SubTypeRagg, SubTypeRag, 4));
            equipmentCharacteristics.Add("038", new Tuple<string, string, string, int>(TypeTrafficSignal, SubTypeRagg, SubTypeRag, 4));
            equipmentCharacteristics.Add("039", new Tuple<string, string, string, int>(TypeTrafficSignal, SubTypeRagg, SubTypeRag, 4));
            equipmentCharacteristics.Add("040", new Tuple<string, string, string, int>(TypeTrafficSignal, SubTypeRagg, SubTypeRag, 4));
            equipmentCharacteristics.Add("041", new Tuple<string, string, string, int>(TypeTrafficSignal, SubTypeRag, SubTypeRag, 3));
            equipmentCharacteristics.Add("042", new Tuple<string, string, string, int>(TypeTrafficSignal, SubTypeRagg, SubTypeRag, 4));
            equipmentCharacteristics.Add("043", new Tuple<string, string, string, int>(TypeTrafficSignal, SubTypeRagg, SubTypeRag, 4));
            equipmentCharacteristics.Add("044", new Tuple<string, string, string, int>(TypeTrafficSignal, SubTypeRag, SubTypeRag, 3));
            equipmentCharacteristics.Add("045", new Tuple<string, string, string, int>(TypeTrafficSignal, SubTypeRag, SubTypeRag, 3));
            equipmentCharacteristics.Add("046", new Tuple<string, string, string, int>(TypeTrafficSignal, SubTypeRag, SubTypeRag, 3));
            equipmentCharacteristics.Add("047", new Tuple<string, string, string, int>(TypeTrafficSignal, SubTypeRag, SubTypeRag, 3));
            equipmentCharacteristics.Add("048", new Tuple<string, string, string, int>(TypeTrafficSignal, SubTypeRag, SubTypeRag, 3));
            equipmentCharacteristics.Add("049", new Tuple<string, string, string, int>(TypeTrafficSignal, SubTypeRagg, SubTypeRag, 4));
            equipmentCharacteristics.Add("050", new Tuple<string, string, string, int>(TypeTrafficSignal, SubTypeRagg, SubTypeRag, 4));
            equipmentCharacteristics.Add("051", new Tuple<string, string, string, int>(TypeTrafficSignal, SubTypeRagg, SubTypeRag, 4));
            equipmentCharacteristics.Add("052", new Tuple<string, string, string, int>(TypeTrafficSignal, SubTypeRagg, SubTypeRag, 4));
            equipmentCharacteristics.Add("053", new Tuple<string, string, string, int>(TypeTrafficSignal, SubTypeRagg, SubTypeRag, 4));
            equipmentCharacteristics.Add("054", new Tuple<string, string, string, int>(TypeTrafficSignal, SubTypeRagg, SubTypeRag, 4));
            equipmentCharacteristics.Add("056", new Tuple<string, string, string, int>(TypeTrafficSignal, SubTypeRagg, SubTypeRag, 4));
            equipmentCharacteristics.Add("057", new Tuple<string, string, string, int>(TypeTrafficSignal, SubTypeRagg, SubTypeRag, 4));
            equipmentCharacteristics.Add("058", new Tuple<string, string, string, int>(TypeTrafficSignal, SubTypeRagg, SubTypeRag, 4));
            equipmentCharacteristics.Add("059", new Tuple<string, string, string, int>(TypeTrafficSignal, SubTypeRagg, SubTypeRag, 4));
            equipmentCharacteristics.Add("060", new Tuple<string, string, string, int>(TypeTrafficSignal, SubTypeRag, SubTypeRag, 3));
            equipmentCharacteristics.Add("061", new Tuple<string, string, string, int>(TypeTrafficSignal, SubTypeRagg, SubTypeRag, 4));
            equipmentCharacteristics.Add("062", new Tuple<string, string, string, int>(TypeTrafficSignal, SubTypeRagg, SubTypeRag, 4));
            equipmentCharacteristics.Add("063", new Tuple<string, string, string, int>(TypeTrafficSignal, SubTypeRag, SubTypeRag, 3));
            equipmentCharacteristics.Add("064", new Tuple<string, string, string, int>(TypeTrafficSignal, SubTypeRag, SubTypeRag, 3));
            equipmentCharacteristics.Add("065", new Tuple<string, string, string, int>(TypeTrafficSignal, SubTypeRag, SubTypeRag, 3));
            equipmentCharacteristics.Add("067", new Tuple<string, string, string, int>(TypeTrafficSignal, SubTypeRagg, SubTypeRag, 4));
            equipmentCharacteristics.Add("068", new Tuple<string, string, string, int>(TypeTrafficSignal, SubTypeRagg, SubTypeRag, 4));
            equipmentCharacteristics.Add("069", new Tuple<string, string, string, int>(TypeTrafficSignal, SubTypeRagg, SubTypeRag, 4));
            equipmentCharacteristics.Add("070", new Tuple<string, string, string, int>(TypeTrafficSignal, SubTypeRagg, SubTypeRag, 4));
            equipmentCharacteristics.Add("071", new Tuple<string, string, string, int>(TypeTrafficSignal, SubTypeRag, SubTypeRag, 3));
            equipmentCharacteristics.Add("072", new Tuple<string, string, string, int>(TypeTrafficSignal, SubTypeRagg, SubTypeRag, 4));
            equipmentCharacteristics.Add("073", new Tuple<string, string, string, int>(TypeTrafficSignal, SubTypeRagg, SubTypeRag, 4));
            equipmentCharacteristics.Add("074", new Tuple<string, string, string, int>(TypeTrafficSignal, SubTypeRag, SubTypeRag, 3));
            equipmentCharacteristics.Add("075", new Tuple<string, string, string, int>(TypeTrafficSignal, SubTypeRag, SubTypeRag, 3));
            equipmentCharacteristics.Add("076", new Tuple<string, string, string, int>(TypeTrafficSignal, SubTypeRag, SubTypeRag, 3));
            equipmentCharacteristics.Add("077", new Tuple<string, string, string, int>(TypeTrafficSignal, SubTypeRag, SubTypeRag, 3));
            // Key "077A" is the value of IDLlcs. It is a three-aspect rag traffic signal like its
            // neighbour "077".
            equipmentCharacteristics.Add("077A", new Tuple<string, string, string, int>(TypeTrafficSignal, SubTypeRag, SubTypeRag, 3));

            // Single-aspect traffic signals. 088 and 090 are arrows, 089 is a lone green, and 091
            // is a box sign. All four keep "rag" as their node type.
            equipmentCharacteristics.Add("088", new Tuple<string, string, string, int>(TypeTrafficSignal, SubTypeArrow, SubTypeRag, 1));
            equipmentCharacteristics.Add("089", new Tuple<string, string, string, int>(TypeTrafficSignal, SubTypeG, SubTypeRag, 1));
            equipmentCharacteristics.Add("090", new Tuple<string, string, string, int>(TypeTrafficSignal, SubTypeArrow, SubTypeRag, 1));
            equipmentCharacteristics.Add("091", new Tuple<string, string, string, int>(TypeTrafficSignal, SubTypeBoxSign, SubTypeRag, 1));

            // Farside entries. The pedestrian, cycle and equestrian groups each have A to C
            // variants with 2 aspects, while the toucan entries 93A to 94B have 3.
            equipmentCharacteristics.Add("78A", new Tuple<string, string, string, int>(TypeFarside, "pedestrian", SubTypeRag, 2));
            equipmentCharacteristics.Add("78B", new Tuple<string, string, string, int>(TypeFarside, "pedestrian", SubTypeRag, 2));
            equipmentCharacteristics.Add("78C", new Tuple<string, string, string, int>(TypeFarside, "pedestrian", SubTypeRag, 2));
            equipmentCharacteristics.Add("79A", new Tuple<string, string, string, int>(TypeFarside, "cycle", SubTypeRag, 2));
            equipmentCharacteristics.Add("79B", new Tuple<string, string, string, int>(TypeFarside, "cycle", SubTypeRag, 2));
            equipmentCharacteristics.Add("79C", new Tuple<string, string, string, int>(TypeFarside, "cycle", SubTypeRag, 2));
            equipmentCharacteristics.Add("87A", new Tuple<string, string, string, int>(TypeFarside, "equestrain", SubTypeRag, 2));
            equipmentCharacteristics.Add("87B", new Tuple<string, string, string, int>(TypeFarside, "equestrain", SubTypeRag, 2));
            equipmentCharacteristics.Add("87C", new Tuple<string, string, string, int>(TypeFarside, "equestrain", SubTypeRag, 2));
            equipmentCharacteristics.Add("93A", new Tuple<string, string, string, int>(TypeFarside, SubTypeToucan, SubTypeRag, 3));
            equipmentCharacteristics.Add("93B", new Tuple<string, string, string, int>(TypeFarside, SubTypeToucan, SubTypeRag, 3));
            equipmentCharacteristics.Add("94A", new Tuple<string, string, string, int>(TypeFarside, SubTypeToucan, SubTypeRag, 3));
            equipmentCharacteristics.Add("94B", new Tuple<string, string, string, int>(TypeFarside, SubTypeToucan, SubTypeRag, 3));

            // Countdown units put TypeCountdown in both the type and sub-type slots, use the "n/a"
            // node type and count as one aspect.
            equipmentCharacteristics.Add("99L", new Tuple<string, string, string, int>(TypeCountdown, TypeCountdown, NodeTypeNA, 1));
            equipmentCharacteristics.Add("99R", new Tuple<string, string, string, int>(TypeCountdown, TypeCountdown, NodeTypeNA, 1));

            // The HD80 entries share type pdu and node type waitpdu with 0 aspects. Only HD80F has
            // sub-type pdu; the rest are wait. There is no HD80D key.
            equipmentCharacteristics.Add("HD80A", new Tuple<string, string, string, int>(TypePdu, SubTypeWait, NodeTypeWaitPdu, 0));
            equipmentCharacteristics.Add("HD80B", new Tuple<string, string, string, int>(TypePdu, SubTypeWait, NodeTypeWaitPdu, 0));
            equipmentCharacteristics.Add("HD80C", new Tuple<string, string, string, int>(TypePdu, SubTypeWait, NodeTypeWaitPdu, 0));
            equipmentCharacteristics.Add("HD80E", new Tuple<string, string, string, int>(TypePdu, SubTypeWait, NodeTypeWaitPdu, 0));
            // This code's trailing "80F" also appears at the end of ProductRefPrefixPdu
            // ("wait-80F").
            equipmentCharacteristics.Add("HD80F", new Tuple<string, string, string, int>(TypePdu, SubTypePdu, NodeTypeWaitPdu, 0));
            equipmentCharacteristics.Add("HD80G", new Tuple<string, string, string, int>(TypePdu, SubTypeWait, NodeTypeWaitPdu, 0));

            // Each nearside group comes in three forms: plain nearside, nearside with a combined
            // PDU node, and nearside with a separate PDU. All have 0 aspects and node type
            // nearside.
            equipmentCharacteristics.Add("HD81", new Tuple<string, string, string, int>(TypeNearside, "puffin", NodeTypeNearside, 0));
            equipmentCharacteristics.Add("HD81A", new Tuple<string, string, string, int>(TypeNearsideCombPdu, "puffin", NodeTypeNearside, 0));
            equipmentCharacteristics.Add("HD82", new Tuple<string, string, string, int>(TypeNearsideSepPdu, "puffin", NodeTypeNearside, 0));

            equipmentCharacteristics.Add("HD83", new Tuple<string, string, string, int>(TypeNearside, SubTypeToucan, NodeTypeNearside, 0));
            equipmentCharacteristics.Add("HD83A", new Tuple<string, string, string, int>(TypeNearsideCombPdu, SubTypeToucan, NodeTypeNearside, 0));
            equipmentCharacteristics.Add("HD84", new Tuple<string, string, string, int>(TypeNearsideSepPdu, SubTypeToucan, NodeTypeNearside, 0));

            equipmentCharacteristics.Add("HD85", new Tuple<string, string, string, int>(TypeNearside, "equestrain", NodeTypeNearside, 0));
            equipmentCharacteristics.Add("HD85A", new Tuple<string, string, string, int>(TypeNearsideCombPdu, "equestrain", NodeTypeNearside, 0));
            equipmentCharacteristics.Add("HD86", new Tuple<string, string, string, int>(TypeNearsideSepPdu, "equestrain", NodeTypeNearside, 0));

            // The HD95 series repeats the same three-form pattern for puffin, toucan and the
            // equestrian literal, lettered A to J without an I.
            equipmentCharacteristics.Add("HD95A", new Tuple<string, string, string, int>(TypeNearside, "puffin", NodeTypeNearside, 0));
            equipmentCharacteristics.Add("HD95B", new Tuple<string, string, string, int>(TypeNearsideCombPdu, "puffin", NodeTypeNearside, 0));
            equipmentCharacteristics.Add("HD95C", new Tuple<string, string, string, int>(TypeNearsideSepPdu, "puffin", NodeTypeNearside, 0));
            equipmentCharacteristics.Add("HD95D", new Tuple<string, string, string, int>(TypeNearside, SubTypeToucan, NodeTypeNearside, 0));
            equipmentCharacteristics.Add("HD95E", new Tuple<string, string, string, int>(TypeNearsideCombPdu, SubTypeToucan, NodeTypeNearside, 0));
            equipmentCharacteristics.Add("HD95F", new Tuple<string, string, string, int>(TypeNearsideSepPdu, SubTypeToucan, NodeTypeNearside, 0));
            equipmentCharacteristics.Add("HD95G", new Tuple<string, string, string, int>(TypeNearside, "equestrain", NodeTypeNearside, 0));
            equipmentCharacteristics.Add("HD95H", new Tuple<string, string, string, int>(TypeNearsideCombPdu, "equestrain", NodeTypeNearside, 0));
            equipmentCharacteristics.Add("HD95J", new Tuple<string, string, string, int>(TypeNearsideSepPdu, "equestrain", NodeTypeNearside, 0));

            // Detector keys are free text containing spaces, and they are matched exactly. Note
            // the different spacing around the hyphen in "det - sml" and "det -sml"; a caller's
            // string must reproduce whichever form its key uses.
            equipmentCharacteristics.Add("PEC", new Tuple<string, string, string, int>(TypeDetector, SubTypeSolarCell, NodeTypeNA, 0));
            equipmentCharacteristics.Add("Vehicle det", new Tuple<string, string, string, int>(TypeDetector, SubTypeVehicle, NodeTypeNA, 0));
            equipmentCharacteristics.Add("Vehicle det - sml", new Tuple<string, string, string, int>(TypeDetector, SubTypeVehicle, NodeTypeNA, 0));
            equipmentCharacteristics.Add("Stop line det", new Tuple<string, string, string, int>(TypeDetector, SubTypeStopLine, NodeTypeNA, 0));
            equipmentCharacteristics.Add("Stop line det -sml", new Tuple<string, string, string, int>(TypeDetector, SubTypeStopLine, NodeTypeNA, 0));
            equipmentCharacteristics.Add("Kerbside det", new Tuple<string, string, string, int>(TypeDetector, SubTypeKerbside, NodeTypeNA, 0));
            equipmentCharacteristics.Add("Kerbside det -sml", new Tuple<string, string, string, int>(TypeDetector, SubTypeKerbside, NodeTypeNA, 0));
            equipmentCharacteristics.Add("On Xing det", new Tuple<string, string, string, int>(TypeDetector, SubTypeOnCrossing, NodeTypeNA, 0));
            equipmentCharacteristics.Add("On Xing det - sml", new Tuple<string, string, string, int>(TypeDetector, SubTypeOnCrossing, NodeTypeNA, 0));
            // Smartloop puts NodeTypeSmartloop in all three string slots, so type, sub-type and
            // node type all read "smartloop".
            equipmentCharacteristics.Add("SL1", new Tuple<string, string, string, int>(NodeTypeSmartloop, NodeTypeSmartloop, NodeTypeSmartloop, 0));
        }

        /// <summary>
        /// Singleton instance of the <see cref="ProductReader"/>.
        /// </summary>
        public static ProductReader Instance
        {
            // Lazily creates the shared reader on first read and returns the same object
            // afterwards. If the constructor throws, instance stays null and the next read tries
            // again. The constructor is public, so new ProductReader() builds a separate copy that
            // re-reads the resource.
            get
            {
                if (instance == null)
                {
                    instance = new ProductReader();
                }

                return instance;
            }
        }

        /// <summary>
        /// The maximum number of power supply units that can be installed in a cabinet.
        /// </summary>
        public static int CabinetMaxPSU
        {
            // Static limits like this one are reached through the class, for example
            // ProductReader.CabinetMaxPSU, not through Instance.
            get
            {
                return cabinetMaxPSU;
            }
        }

        /// <summary>
        /// The maximum number of Controller Interface Cards supported in a single cabinet.
        /// </summary>
        public static int CabinetMaxCics
        {
            get
            {
                return cabinetMaxCics;
            }
        }

        /// <summary>
        /// The electrical voltage used. In volts.
        /// </summary>
        public static double SystemVoltage
        {
            get
            {
                return systemVoltage;
            }
        }

        /// <summary>
        /// The voltage at the Crossing Terminal Board. In Volts.
        /// </summary>
        public static double VoltageAtCtb
        {
            get
            {
                return voltageAtCtb;
            }
        }

        /// <summary>
        /// Returns the stored limit of 3.
        /// </summary>
        public static int MaxNonRedundantPsuPerCic
        {
            get
            {
                return maxNonRedundantPsuPerCic;
            }
        }

        public static double CicPowerBankMaxCurrent
        {
            get
            {
                return cicPowerBankMaxCurrent;
            }
        }

        public static double CicLowPowerArmMaxCurrent
        {
            get
            {
                return cicLowPowerArmMaxCurrent;
            }
        }

        /// <summary>
        /// Derived rather than stored: CicLowPowerArmMaxCurrent (3.0) × 2 gives 6.0. It reads
        /// through the property, so it follows any change to cicLowPowerArmMaxCurrent.
        /// </summary>
        public static double CicPowerBank1LowPowerMaxCurrent
        {
            get
            {
                return CicLowPowerArmMaxCurrent * 2;
            }
        }

        public static int MaxNodesOnHighPowerArm
        {
            get
            {
                return maxNodesOnHighPowerArm;
            }
        }

        public static int MaxNodesOnLowPowerArm
        {
            get
            {
                return maxNodesOnLowPowerArm;
            }
        }

        public static int MaxRedundantPsuPerPowerKit
        {
            get
            {
                return maxRedundantPsuPerPowerKit;
            }
        }

        public static double NonRedundantPsuMaxCurrent
        {
            get
            {
                return nonRedundantPsuMaxCurrent;
            }
        }

        public static double Redundant2PsuKitMaxCurrent
        {
            get
            {
                return redundant2PsuKitMaxCurrent;
            }
        }

        public static double Redundant3PsuKitMaxCurrent
        {
            get
            {
                return redundant3PsuKitMaxCurrent;
            }
        }

        public static double MinimumVoltsDefault
        {
            get
            {
                return minimumVoltsDefault;
            }
        }

        /// <summary>
        /// Returns the stored int 350. The unit is not stated in the code.
        /// </summary>
        public static int MaxCableLengthBetweenThreeNodes
        {
            get
            {
                return maxCableLengthBetweenThreeNodes;
            }
        }

        /// <summary>
        /// Gets the type associated with an 'entity type' e.g. 001 gives Traffic
        /// </summary>
        /// <param name="entityType">The 'entity type' to find.</param>
        /// <returns>The type associated with the entity type.</returns>
        internal string GetEquipmentType(string entityType)
        {
            // The string.Empty start value is never returned: the key is either found and read, or
            // the method throws. Example: GetEquipmentType("78A") returns "farside". A null
            // argument makes ContainsKey throw ArgumentNullException before the custom exception
            // is reached.
            string ret = string.Empty;

            if (this.equipmentCharacteristics.ContainsKey(entityType))
            {
                ret = this.equipmentCharacteristics[entityType].Item1;
            }
            else
            {
                throw new MissingProductDataException("Cannot find type for equipment type: " + entityType);
            }

            return ret;
        }

        /// <summary>
        /// Gets the sub-type associated with an 'entity type' e.g. 005 gives Ragg
        /// </summary>
        /// <param name="entityType">The 'entity type' to find.</param>
        /// <returns>The sub-type associated with the entity type.</returns>
        internal string GetEquipmentSubType(string entityType)
        {
            // Same lookup on Item2. GetEquipmentSubType("HD80F") returns "pdu", while "HD80A"
            // returns "wait".
            string ret = string.Empty;

            if (this.equipmentCharacteristics.ContainsKey(entityType))
            {
                ret = this.equipmentCharacteristics[entityType].Item2;
            }
            else
            {
                throw new MissingProductDataException("Cannot find sub-type for equipment type: " + entityType);
            }

            return ret;
        }

        /// <summary>
        /// Gets the node type associated with an 'entity type' e.g. HD81 gives nearside
        /// </summary>
        /// <param name="entityType">The 'entity type' to find.</param>
        /// <returns>The node type associated with the entity type.</returns>
        internal string GetEquipmentNodeType(string entityType)
        {
            // Reads Item3. GetEquipmentNodeType("PEC") returns "n/a" and "HD81" returns
            // "nearside".
            string ret = string.Empty;

            if (this.equipmentCharacteristics.ContainsKey(entityType))
            {
                ret = this.equipmentCharacteristics[entityType].Item3;
            }
            else
            {
                throw new MissingProductDataException("Cannot find number of nodes for equipment type: " + entityType);
            }

            return ret;
        }

        /// <summary>
        /// Gets the numbe rof aspects associated with an 'entity type' e.g. 001 gives 3
        /// </summary>
        /// <param name="entityType">The 'entity type' to find.</param>
        /// <returns>The number of aspects associated with the entity type.</returns>
        internal int GetNumberOfAspects(string entityType)
        {
            // Reads Item4. A result of 0 is a real value held by all nearside, PDU, detector and
            // smartloop entries, not a sign of a missing key; a missing key throws instead.
            int ret = 0;

            if (this.equipmentCharacteristics.ContainsKey(entityType))
            {
                ret = this.equipmentCharacteristics[entityType].Item4;
            }
            else
            {
                throw new MissingProductDataException("Cannot find number of aspects for equipment type: " + entityType);
            }

            return ret;
        }

        /// <summary>
        /// Gets the list of parts associated with the given 'entity type'
        /// </summary>
        /// <param name="entityType">The 'entity type' to find.</param>
        /// <returns>The list of parts associated with the entity type.</returns>
        internal List<PartEntry> GetEquipmentParts(string entityType)
        {
            // This list is replaced by the result of the private overload when the equipment is
            // found, so the empty start value is never returned.
            List<PartEntry> ret = new List<PartEntry>();

            // This searches the XML catalogue, not equipmentCharacteristics. The two sources are
            // independent, so a code can resolve in the table yet throw here, or the reverse. If
            // several equipment entries share an entityType, only the first is used.
            Products.Equipment product = this.productList.equipment.equipment.Where(s => s.entityType == entityType).FirstOrDefault();
            if (product != null)
            {
                // Delegates to the private overload below, which recursively collects the
                // equipment's own part numbers, its components' parts and its accessories.
                ret = this.GetEquipmentParts(product);
            }
            else
            {
                throw new MissingProductDataException("Cannot find part numbers for product with entity type: " + entityType);
            }

            return ret;
        }

        /// <summary>
        /// Gets the part associated with the given ID
        /// </summary>
        /// <param name="id">The ID to use.</param>
        /// <returns>The part associated with the id.</returns>
        internal PartEntry GetEquipmentAccessoryPart(string id)
        {
            PartEntry ret;

            // Finds the first accessory whose id matches. GetPartNumberDescription can still throw
            // afterwards if the accessory's part number has no description entry.
            EquipmentAccessory product = this.productList.equipmentAccessories.equipmentAccessory.Where(s => s.id == id).FirstOrDefault();
            if (product != null)
            {
                ret = new PartEntry(product.productRef, product.partNumber, GetPartNumberDescription(product.partNumber));
            }
            else
            {
                throw new MissingProductDataException("Cannot find accessory with id: " + id);
            }

            return ret;
        }

        /// <summary>
        /// Gets the box sign part associated with the given ID
        /// </summary>
        /// <param name="id">The ID to use.</param>
        /// <returns>The box sign part associated with the id.</returns>
        internal PartEntry GetBoxSignPart(string id)
        {
            PartEntry ret;

            // Same search as GetEquipmentAccessoryPart, but a missing id is not an error here.
            EquipmentAccessory product = this.productList.equipmentAccessories.equipmentAccessory.Where(s => s.id == id).FirstOrDefault();
            if (product != null)
            {
                ret = new PartEntry(product.productRef, product.partNumber, GetPartNumberDescription(product.partNumber));
            }
            else
            {
                // The placeholder is built from literals, so it needs no description entry in the
                // catalogue. The Info log records that the placeholder was used.
                ret = new PartEntry("boxSign-CUSTOM", "667/?/53???/CUSTOM", "BOX SIGN CUSTOM");
                logger.Info("Box Sign part added to indicate custom box sign used by user.");
            }

            return ret;
        }

        /// <summary>
        /// Gets the parts for the controller with the given entity type and variant,
        /// including the parts of its components.
        /// </summary>
        /// <param name="entityType">Type of product.</param>
        /// <param name="variant">Variant of the controller to retrieve.</param>
        /// <returns>The parts associated with the controller.</returns>
        internal List<PartEntry> GetControllerPart(string entityType, string variant)
        {
            // The result starts with the controller's own part, followed by one entry per
            // component in the order listed.
            List<PartEntry> ret = new List<PartEntry>();
            PartEntry toAdd;

            // Both entityType and variant must match. A controller found under another variant is
            // not used as a fallback; the method throws below instead.
            Controller controller = this.productList.controllers.controller.Where(c => c.entityType == entityType && c.variant == variant).FirstOrDefault();
            if (controller != null)
            {

                // add the controller part
                toAdd = new PartEntry(controller.productRef, controller.partNumber, GetPartNumberDescription(controller.partNumber));
                ret.Add(toAdd);

                // add controller.components
                if (controller.components != null)
                {
                    foreach (string productRef in controller.components.productRef)
                    {
                        // Component references are resolved by productRef in the controller
                        // accessory list. A reference that resolves to no accessory throws, but an
                        // accessory with a null partNumber is skipped without any entry.
                        ControllerAccessory controllerAccessory = this.productList.controllerAccessories.controllerAccessory.Where(s => s.productRef == productRef).FirstOrDefault();
                        if (controllerAccessory != null)
                        {
                            if (controllerAccessory.partNumber != null)
                            {
                                // Resolves the accessory a second time, by its id, through
                                // GetControllerAccessoryPart, which builds the PartEntry and its
                                // description.
                                ret.Add(GetControllerAccessoryPart(controllerAccessory.id));
                            }
                        }
                        else
                        {
                            throw new MissingProductDataException(
                                string.Format(
                                "Cannot find controller accessory with productRef: {0} associated with controller with productRef: {1}.",
                                productRef,
                                controller.productRef));
                        }
                    }
                }
            }
            else
            {
                throw new MissingProductDataException(
                    string.Format(
                    "Cannot find controller with entityType: {0} and variant: {1}.",
                    entityType,
                    variant));
            }

            return ret;
        }

        /// <summary>
        /// Gets the part associated with the given controller stool ID
        /// </summary>
        /// <param name="id">The controller stool ID to use.</param>
        /// <param name="variant">The variant to search for.</param>
        /// <returns>The controller stool part associated with the id.</returns>
        internal PartEntry GetControllerStoolPart(string id, string variant)
        {
            PartEntry ret;

            // Matches on both id and variant. There is no fallback to another variant of the same
            // stool.
            ControllerStool controllerStool = this.productList.controllerStools.controllerStool.Where(cs => cs.id == id && cs.variant == variant).FirstOrDefault();
            if (controllerStool != null)
            {
                ret = new PartEntry(controllerStool.productRef, controllerStool.partNumber, GetPartNumberDescription(controllerStool.partNumber));
            }
            else
            {
                throw new MissingProductDataException(string.Format("Cannot find stool with ID: {0} and variant: {1}.", id, variant));

            }

            return ret;
        }

        /// <summary>
        /// Gets the part associated with the given controller accessory ID
        /// </summary>
        /// <param name="id">The controller accessory ID to use.</param>
        /// <returns>The controller accessory part associated with the id.</returns>
        internal PartEntry GetControllerAccessoryPart(string id)
        {
            PartEntry ret;

            // Finds the first controller accessory with this id. A missing part-number description
            // throws from GetPartNumberDescription even when the accessory exists.
            ControllerAccessory controllerAccessory = this.productList.controllerAccessories.controllerAccessory.Where(ca => ca.id == id).FirstOrDefault();
            if (controllerAccessory != null)
            {
                ret = new PartEntry(controllerAccessory.productRef, controllerAccessory.partNumber, GetPartNumberDescription(controllerAccessory.partNumber));
            }
            else
            {
                throw new MissingProductDataException(string.Format("Cannot find controller accessory with ID: {0}.", id));
            }

            return ret;
        }

        /// <summary>
        /// Gets the desription associated with a given 'part number'.
        /// </summary>
        /// <param name="partNumber">The 'part number'.</param>
        /// <returns>The parts descriptions.</returns>
        internal string GetPartNumberDescription(string partNumber)
        {
            // The ?. operator yields null both when no entry exists and when an entry's
            // description is null, and either case throws below. An empty description is returned
            // as is.
            string ret = this.productList.partNumberDescriptions.partNumberEntry.Where(p => p.partNumber == partNumber).FirstOrDefault()?.description;

            if (ret == null)
            {
                throw new MissingProductDataException("Cannot find description for part number: " + partNumber);
            }

            return ret;
        }

        /// <summary>
        /// Gets the description associated with a given 'id' for a descriptionModifier
        /// </summary>
        /// <param name="id">The 'id'.</param>
        /// <returns>The modifier's description.</returns>
        internal string GetDescriptionModifier(string id)
        {
            // Same pattern as GetPartNumberDescription, applied to the description modifier list
            // and keyed by id.
            string ret = this.productList.descriptionModifiers.descriptionModifier.Where(d => d.id == id).FirstOrDefault()?.description;

            if (ret == null)
            {
                throw new MissingProductDataException("Cannot find description modifier for id: " + id);
            }

            return ret;
        }

        /// <summary>
        /// Gets the power associated with a given 'entity type'.
        /// </summary>
        /// <param name="entityType">The 'entity type' to find.</param>
        /// <returns>The power associated with the product.</returns>
        internal double GetEquipmentPower(string entityType)
        {
            // Public wrapper: finds the first equipment with this entityType and hands it to the
            // private recursive GetEquipmentPower.
            double ret = 0.0;

            Products.Equipment product = this.productList.equipment.equipment.Where(s => s.entityType == entityType).FirstOrDefault();
            if (product != null)
            {
                ret = GetEquipmentPower(product);
            }
            else
            {
                throw new MissingProductDataException("Cannot find power for product with entity type: " + entityType);
            }

            return ret;
        }

        /// <summary>
        /// Gets the power associated with a given accessory id.
        /// </summary>
        /// <param name="id">The id to find.</param>
        /// <returns>The power associated with the product.</returns>
        internal double GetEquipmentAccessoryPower(string id)
        {
            double ret = 0.0;

            // Returns the accessory's stored power as is, including 0.0. Unlike
            // GetCableResistance, a zero value is not treated as missing.
            EquipmentAccessory product = this.productList.equipmentAccessories.equipmentAccessory.Where(s => s.id == id).FirstOrDefault();
            if (product != null)
            {
                ret = product.power;
            }
            else
            {
                throw new MissingProductDataException("Cannot find power for accessory with id: " + id);
            }

            return ret;
        }
        /// <summary>
        /// Gets the number of nodes associated with an equipment e.g. HD95A returns 1.
        /// </summary>
        /// <param name="entityType">The entity type to find.</param>
        /// <returns>The number of nodes.</returns>
        internal int GetEquipmentNumberOfNodes(string entityType)
        {
            // The result is the number of node productRef entries, or 0 when the equipment has no
            // nodes element. The node references are counted, not resolved, so a reference to an
            // absent node still counts. For example, two references give 2.
            int ret = 0;

            Products.Equipment product = this.productList.equipment.equipment.Where(s => s.entityType == entityType).FirstOrDefault();
            if (product != null)
            {
                if (product.nodes != null)
                {
                    ret = product.nodes.productRef.Count();
                }
            }
            else
            {
                throw new MissingProductDataException("Cannot find number of nodes product with entity type: " + entityType);
            }

            return ret;
        }

        /// <summary>
        /// Gets the part for a cable of the given 'entity type' e.g. "Cable Plus+ Thin".
        /// </summary>
        /// <param name="type">The 'entity type' to look for.</param>
        /// <returns>The part for a cable of 'entity type'.</returns>
        internal PartEntry GetCablePart(CableType type)
        {
            // Any CableType other than Standard maps to the thin cable.
            string cableType = (type == CableType.Standard ? CableTypeStandard : CableTypeThin);

            PartEntry ret;

            // Searches by the mapped string, "Cable Plus+" or "Cable Plus+ Thin". The error
            // message shows the enum name rather than that string.
            Products.Cable cable = this.productList.cables.cable.Where(c => c.entityType == cableType).FirstOrDefault();
            if (cable != null)
            {
                ret = new PartEntry(cable.productRef, cable.partNumber, GetPartNumberDescription(cable.partNumber));
            }
            else
            {
                throw new MissingProductDataException("Cannot find part numbers for product with entity type: " + type.ToString());
            }

            return ret;
        }

        /// <summary>
        /// Gets the resistance of a given cable's type'.
        /// </summary>
        /// <param name="cableType">The 'entity type' to find.</param>
        /// <returns>The resistance of the cable.</returns>
        internal double GetCableResistance(string cableType)
        {
            double ret = 0.0;

            // Takes the catalogue string directly, so callers pass CableTypeStandard or
            // CableTypeThin, not the enum.
            Products.Cable cable = this.productList.cables.cable.Where(c => c.entityType == cableType).FirstOrDefault();
            if (cable != null)
            {
                // A stored resistance of exactly 0.0 is treated as missing and throws, so a
                // zero-resistance cable cannot be represented. For example, 0.02 is returned as
                // is, while 0.0 raises MissingProductDataException.
                if (cable.resistanceOhms != 0.0)
                {
                    ret = cable.resistanceOhms;
                }
                else
                {
                    throw new MissingProductDataException(
                        string.Format(
                        "Cannot find resistance for cable: {0}.",
                        cableType));
                }
            }
            else
            {
                throw new MissingProductDataException("Cannot find cable with entity type: " + cableType);
            }

            return ret;
        }

        /// <summary>
        /// Gets the power associated with a given product.
        /// </summary>
        /// <param name="equipment">The product to process.</param>
        /// <returns>The power for the product.</returns>
        private double GetEquipmentPower(Products.Equipment equipment)
        {
            // The total is the equipment's own power, plus each node's power, plus each
            // component's recursive total, plus each accessory's power. Example: own 2.0, one node
            // 1.5, one component 3.0 with an accessory of 0.5, and a direct accessory of 0.25 give
            // 2.0 + 1.5 + (3.0 + 0.5) + 0.25 = 7.25.
            double ret = equipment.power;

            if (equipment.nodes != null)
            {
                foreach (string productRef in equipment.nodes.productRef)
                {
                    // Nodes are matched by productRef in the node list. A reference with no
                    // matching node throws rather than counting as zero.
                    Products.Node node = this.productList.nodes.node.Where(s => s.productRef == productRef).FirstOrDefault();
                    if (node != null)
                    {
                        if (node.power != 0.0)
                        {
                            ret = ret + node.power;
                        }
                    }
                    else
                    {
                        throw new MissingProductDataException(
                            string.Format(
                            "Cannot find node with productRef {0} associated with equipment with productRef: {1}.",
                            productRef,
                            equipment.productRef));
                    }
                }
            }

            if (equipment.components != null)
            {
                foreach (string productRef in equipment.components.productRef)
                {
                    // Components are matched by productRef in the equipment list, not by
                    // entityType. Component references must not form a cycle, or the recursion
                    // below never ends.
                    Products.Equipment comp = this.productList.equipment.equipment.Where(s => s.productRef == productRef).FirstOrDefault();
                    if (comp != null)
                    {
                        // A component whose own power is 0.0 is skipped whole, so its nodes,
                        // sub-components and accessories add nothing to the total, even when they
                        // carry power.
                        if (comp.power != 0.0)
                        {
                            ret = ret + GetEquipmentPower(comp);
                        }
                    }
                    else
                    {
                        throw new MissingProductDataException(
                            string.Format(
                            "Cannot find component with productRef: {0} associated with equipment with productRef: {1}.",
                            productRef,
                            equipment.productRef));
                    }
                }
            }

            if (equipment.accessories != null)
            {
                foreach (string productRef in equipment.accessories.productRef)
                {
                    // Accessories are matched by productRef here, whereas
                    // GetEquipmentAccessoryPower looks them up by id.
                    EquipmentAccessory acc = this.productList.equipmentAccessories.equipmentAccessory.Where(s => s.productRef == productRef).FirstOrDefault();
                    if (acc != null)
                    {
                        if (acc.power != 0.0)
                        {
                            ret = ret + acc.power;
                        }
                    }
                    else
                    {
                        throw new MissingProductDataException(
                            string.Format(
                            "Cannot find component with productRef: {0} associated with equipment with productRef: {1}.",
                            productRef,
                            equipment.productRef));
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Gets the parts list associated with a given product.
        /// </summary>
        /// <param name="equipment">The product to process.</param>
        /// <returns>The parts list for the product.</returns>
        private List<PartEntry> GetEquipmentParts(
            Products.Equipment equipment)
        {
            // The list is built in a fixed order: the equipment's own part numbers, then each
            // component's parts depth-first, then the accessories. Example: own parts p1 and p2, a
            // component with p3 and an accessory with p4 give p1, p2, p3, p4.
            List<PartEntry> parts = new List<PartEntry>();
            PartEntry toAdd;

            if (equipment.partNumbers != null)
            {
                foreach (string partNumber in equipment.partNumbers.partNumber)
                {
                    string description = GetPartNumberDescription(partNumber);
                    // Every own part number is labelled with the equipment's productRef, so one
                    // equipment can produce several entries that share that reference.
                    toAdd = new PartEntry(equipment.productRef, partNumber, description);
                    parts.Add(toAdd);
                }
            }
            else
            {
                // Missing part numbers are only logged. The method goes on to components and
                // accessories, so the result can still be non-empty.
                logger.Warn("Did not find any part numbers for equipment with productRef: " + equipment.productRef);
            }

            if (equipment.components != null)
            {
                foreach (string productRef in equipment.components.productRef)
                {
                    Products.Equipment comp = this.productList.equipment.equipment.Where(s => s.productRef == productRef).FirstOrDefault();
                    if (comp != null)
                    {
                        // A component without part numbers is skipped whole, so its own
                        // sub-components and accessories are not listed. A component with part
                        // numbers goes through this same method recursively.
                        if (comp.partNumbers != null)
                        {
                            parts.AddRange(GetEquipmentParts(comp));
                        }
                    }
                    else
                    {
                        throw new MissingProductDataException(
                            string.Format(
                            "Cannot find component with productRef: {0} associated with equipment with productRef: {1}.",
                            productRef,
                            equipment.productRef));
                    }
                }
            }

            if (equipment.accessories != null)
            {
                foreach (string productRef in equipment.accessories.productRef)
                {
                    EquipmentAccessory acc = this.productList.equipmentAccessories.equipmentAccessory.Where(s => s.productRef == productRef).FirstOrDefault();
                    if (acc != null)
                    {
                        // Accessories are not checked for a null part number. Any accessory
                        // without a matching description entry makes GetPartNumberDescription
                        // throw, which aborts the whole list.
                        string description = GetPartNumberDescription(acc.partNumber);
                        toAdd = new PartEntry(acc.productRef, acc.partNumber, description);
                        parts.Add(toAdd);
                    }
                    else
                    {
                        throw new MissingProductDataException(
                            string.Format(
                            "Cannot find accessory with productRef: {0} associated with equipment with productRef: {1}.",
                            productRef,
                            equipment.productRef));
                    }
                }
            }

            return parts;
        }
    }
}
