using System.Globalization;

namespace MelveVo.Plugin.Misc.TrackingCodeManager.Core
{
    /// <summary>
    /// Represents a string format helper of the pixel helpers
    /// </summary>
    public static class FormatExtensions
    {
        /// <summary>
        /// Formats the string with the arguments (invariant culture)
        /// </summary>
        public static string FormatWith(this string format, params object[] args)
        {
            return string.Format(CultureInfo.InvariantCulture, format, args);
        }
    }
}
