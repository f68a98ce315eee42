/*
 * Reads and writes parameter values by looking up their get_Name, get_Alias, get_Value and
 * set_Value accessors through reflection on each parameter's runtime type, so no static knowledge
 * of the concrete parameter class is needed. GetValueType maps a parameter to the CLR type of its
 * value. ToPhysicalConnectionInfo turns a street-feature connection record into this framework's
 * PhysicalConnectionInfo, replacing the connected object's ID with the hex string from
 * GetHashCodeFNV1a32AsHexString.
 */
using BrateLio.StreetFeatureEngineDomain.StreetFeature;
using JalroTix.Framework.Interactivity.Enums;
using JalroTix.Framework.Interactivity.Extensions;
using JalroTix.Tools.Hashing;
using KSS_Parameters.Parameters;
using KSS_Parameters.Interfaces;
using System;
using System.Linq;
using SFPhysicalConnectionInfo = BrateLio.StreetFeatureEngineDomain.StreetFeature.PhysicalConnectionInfo;
using Direction = JalroTix.Framework.Interactivity.Enums.Direction;

namespace JalroTix.Framework.Interactivity.Core
{
    internal static class Helper
    {
        /// <summary>
        /// The checks run in order: bool, double, string, then the enum interface. For an enum
        /// parameter the value type is the single generic argument of its runtime type, and Single
        /// throws if there is not exactly one.
        /// </summary>
        internal static Type GetValueType(this PRMParameter param)
        {
            if (param is PRMBoolParameter)
                return typeof(bool);
            else if (param is PRMDoubleParameter)
                return typeof(double);
            else if (param is PRMStringParameter)
                return typeof(string);
            else if (param is IPRMEnumParameter)
                return param.GetType().GetGenericArguments().Single();
            // Reached for any other parameter kind and for a null param, because every is-test
            // fails on null.
            return null;
        }
        private static string GetName(PRMParameter param)
        {
            if (param == null)
                return null;
            // Convert.ToString turns a null result into an empty string. So a parameter with no
            // name yields "", while a null parameter yields null.
            return Convert.ToString(param.GetType().GetMethod("get_Name").Invoke(param, null));

        }
        internal static string GetAlias(PRMParameter param)
        {
            if (param == null)
                return null;
            return Convert.ToString(param.GetType().GetMethod("get_Alias").Invoke(param, null));
        }
        internal static object GetValue(this PRMParameter param)
        {
            if (param == null)
                return null;
            return param.GetType().GetMethod("get_Value").Invoke(param, null);
        }
        internal static bool SetValue(this PRMParameter param, object value)
        {
            if (param == null)
                return false;
            try
            {
                // Any failure here is reported as false instead of an exception. That covers both
                // a missing setter and a value of the wrong type.
                param.GetType().GetMethod("set_Value").Invoke(param, new object[] { value });
            }
            catch
            {
                return false;
            }
            return true;
        }
        internal static PhysicalConnectionInfo ToPhysicalConnectionInfo(this SFPhysicalConnectionInfo pci)
        {
            if (pci == null)
                throw new ArgumentNullException($"'{nameof(pci)}' cannot be null");
            // A null connection tag becomes "", so Equals and GetHashCode on the result never meet
            // a null tag from this path.
            return new PhysicalConnectionInfo(pci.ConnectedObjectID.ToString().GetHashCodeFNV1a32AsHexString(), pci.ConnectionTag ?? "", pci.ConnectedObjectsVertexIndex, pci.VertexIndex, pci.ConnectionDirection.ConvertTo<Direction>());
        }
    }
}
