using System;
using System.Globalization;

namespace talrorix.Laws
{
    /// <summary>
    /// Culture for the numbers written into the laws messages, so counts read the same whatever
    /// the user's locale.
    /// </summary>
    internal static class QavaneenRuntime
    {
        public static readonly IFormatProvider CA = CultureInfo.InvariantCulture;
    }
}
