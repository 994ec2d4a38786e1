using System;

namespace elnoTo
{
    internal static class ExtensionMethods
    {
        /// <summary>True when every bit of <paramref name="flag"/> is set in <paramref name="value"/>.</summary>
        public static bool BitCheck(this Enum value, Enum flag)
        {
            long bits = Convert.ToInt64(flag);
            return (Convert.ToInt64(value) & bits) == bits;
        }
    }
}
