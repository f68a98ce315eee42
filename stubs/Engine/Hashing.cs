// Stand-in for JalroTix.Tools.Hashing: the FNV-1a 32-bit string hash the framework uses for feature ids.
using System.Text;

namespace JalroTix.Tools.Hashing
{
    public static class HashingExtensions
    {
        /// <summary>FNV-1a 32-bit over the UTF-8 bytes of the string, as eight upper-case hex digits.</summary>
        public static string GetHashCodeFNV1a32AsHexString(this string s)
        {
            uint hash = 2166136261;
            foreach (byte b in Encoding.UTF8.GetBytes(s))
            {
                hash = unchecked((hash ^ b) * 16777619);
            }
            return hash.ToString("X8");
        }
    }
}
