namespace PlusPlusPlugin
{
    /// <summary>
    /// Issue severity, rising: NetworkIssueHandler keeps the highest level reported.
    /// </summary>
    public enum IssueLevel
    {
        OK = 0,
        Warning = 1,
        Required = 2,
        InvalidNetwork = 3
    }

    /// <summary>
    /// Load severity, rising: a greater value is worse and VoltageInvalid beats any load.
    /// </summary>
    public enum LoadSeverity
    {
        Undetermined,
        Acceptable,
        High,
        Overloaded,
        VoltageInvalid
    }

    public enum ArmType
    {
        NotUsed,
        Ring,
        HighPowerArm,
        LowPowerArm
    }

    public enum CalculationDirection
    {
        Original,
        Reverse
    }

    /// <summary>
    /// Written to and read from a cable's CABINET_ID, where a missing value reads 0, so no member is 0.
    /// </summary>
    public enum CabinetIdentifier
    {
        Main = 1,
        Expansion = 2
    }

    /// <summary>
    /// COLOUR names; the name is the controller and stool variant in the product list.
    /// </summary>
    public enum CabinetColour
    {
        Grey,
        Black
    }

    /// <summary>
    /// STOOL codes (a missing STOOL reads 0); the name is the controller stool id in the product list.
    /// </summary>
    public enum CabinetStool
    {
        Floor = 0,
        Retrofit = 1
    }

    /// <summary>
    /// Standard is the 2.5mm "Cable Plus+", Thin the 1.5mm "Cable Plus+ Thin".
    /// </summary>
    public enum CableType
    {
        Standard,
        Thin
    }

    /// <summary>
    /// Names are the SOLAR_CELL property values.
    /// </summary>
    public enum SolarCellState
    {
        Fitted = 0,
        Not_Fitted = 1
    }

    public enum AudibleType
    {
        None = 0,
        Normal = 1,
        LoudAndQuiet = 2
    }

    /// <summary>
    /// BUTTON_TYPE of push buttons; the value replaces "Y" in part numbers and forms the "PDB00n" modifier.
    /// </summary>
    public enum ButtonType
    {
        Mech = 0,
        EngWelsh = 1,
        WelshEng = 2
    }

    /// <summary>
    /// Parsed from a ButtonType name; the value replaces "Y" in wait part numbers and forms the "PDW00n"/"PDB00n" modifiers.
    /// </summary>
    public enum WaitYTypeVariant
    {
        Mech = 0,
        EngWelsh = 1,
        WelshEng = 2
    }

    /// <summary>
    /// HOOD_TYPE codes of traffic heads; other names than None, Special and Default are accessory ids.
    /// </summary>
    public enum TrafficHoodType
    {
        None = 0,
        Special = 1,
        Default = 2,
        HH001 = 3,
        HH002 = 4
    }

    /// <summary>
    /// HOOD_TYPE codes of farside and countdown heads; other names than None and Special are accessory ids.
    /// </summary>
    public enum PedHoodType
    {
        None = 0,
        Special = 1,
        HP001 = 2
    }

    /// <summary>
    /// BUTTON_TYPE codes of vehicle AGDs, matched by name to HeimdallVehicleDetectorTypeVariant.
    /// </summary>
    public enum HeimdallVehicleDetectorType
    {
        Standard = 0,
        HighSpeed = 1
    }

    /// <summary>
    /// The value replaces "Y" in vehicle AGD part numbers and forms the "PDD00n" modifier.
    /// </summary>
    public enum HeimdallVehicleDetectorTypeVariant
    {
        Standard = 1,
        HighSpeed = 2
    }

    /// <summary>
    /// BUTTON_TYPE codes of AGDs; the value replaces "Z" in part numbers and forms the "PDD01n" modifier.
    /// </summary>
    public enum HeimdallAdditionalOptionVariant
    {
        None = 0,
        SpeedAssessment = 1
    }

    /// <summary>
    /// "PDB_" plus a box sign panel name without '+'; the value replaces "ZZ" in box sign part numbers.
    /// </summary>
    public enum RegSignVariant
    {
        PDB_AO = 1,
        PDB_RO = 2,
        PDB_LO = 3,
        PDB_NRT = 4,
        PDB_NLT = 5
    }
}
