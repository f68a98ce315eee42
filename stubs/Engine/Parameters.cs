// Stand-in for the engine's parameter model: KSS_Parameters.Parameters (typed parameters),
// KSS_Parameters.Interfaces and the BIM-tag lookups of BrateLio.KTS_SFtoGEDIUI.Parameters.
using System;
using BrateLio.StreetFeatureEngineDomain.StreetFeature;
using KSS_Parameters.Interfaces;
using KSS_Parameters.Parameters;

namespace KSS_Parameters.Interfaces
{
    public interface IPRMEnumParameter { }
}

namespace KSS_Parameters.Parameters
{
    /// <summary>What a committed change asks the engine to do.</summary>
    [Flags]
    public enum PRMChangeFlags { None = 0, UpdateLabels = 1 }

    /// <summary>
    /// A named, typed value of a feature. Value is declared once, in PRMParameter&lt;T&gt;, so
    /// reflection finds exactly one get_Value/set_Value on every runtime type.
    /// </summary>
    public abstract class PRMParameter
    {
        public Guid RuntimeID { get; } = Guid.NewGuid();
        public string Name { get; set; }
        public string Alias { get; set; }
        /// <summary>The tag the UI shows this parameter under; null or empty when untagged.</summary>
        public string BIMTag { get; set; }
        public PRMChangeFlags PropertyChangedFlags { get; set; } = PRMChangeFlags.UpdateLabels;

        internal abstract object ValueObject { get; }
    }

    public abstract class PRMParameter<T> : PRMParameter
    {
        public T Value { get; set; }

        internal override object ValueObject => Value;
    }

    public class PRMBoolParameter : PRMParameter<bool> { }

    public class PRMDoubleParameter : PRMParameter<double> { }

    public class PRMStringParameter : PRMParameter<string> { }

    public class PRMIntegerParameter : PRMParameter<int> { }

    public class PRMEnumParameter<TEnum> : PRMParameter<TEnum>, IPRMEnumParameter where TEnum : struct, Enum { }
}

namespace BrateLio.KTS_SFtoGEDIUI.Parameters
{
    public static class BIMTagExtensions
    {
        /// <summary>The parameter's tag as shown for the feature; false when it is untagged or not the feature's own.</summary>
        public static bool TryGetFormattedBIMTag(this PRMParameter parameter, SFStreetFeature feature, out string tag)
        {
            tag = string.IsNullOrEmpty(parameter.BIMTag) || !feature.Parameters.Contains(parameter) ? null : parameter.BIMTag;
            return tag != null;
        }

        public static bool TryGetFormattedBIMTag(this SFAttribute attribute, out string tag)
        {
            tag = string.IsNullOrEmpty(attribute.PRMContent.BIMTag) ? null : attribute.PRMContent.BIMTag;
            return tag != null;
        }
    }
}
