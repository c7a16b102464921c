namespace MelveVo.Plugin.Misc.TrackingCodeManager.Extensions
{
    /// <summary>
    /// Represents a string helper
    /// </summary>
    public static class StringExtensions
    {
        /// <summary>
        /// Deal with illegal characters in a JavaScript string
        /// </summary>
        /// <param name="text">The string to clean of characters illegal in JavaScript</param>
        /// <returns>Filtered string</returns>
        public static string FixIllegalJavaScriptChars(this string text)
        {
            // Null and empty input is returned unchanged.
            if (string.IsNullOrEmpty(text))
            {
                return text;
            }

            // Backslashes go first, so the backslashes added by the later escapes are not doubled
            // again.
            text = text.Replace("\\", "\\\\");

            // Only single quotes are escaped, so the result fits a single-quoted JavaScript
            // literal; double quotes pass through.
            text = text.Replace("'", "\\'");

            text = text.Replace("\r", "\\r").Replace("\n", "\\n");

            text = text.Replace("<script>", "");

            text = text.Replace("</script>", "");

            text = text.Replace("<script type=\"text/javascript\">", "");

            // Every remaining angle bracket is dropped. For example, "a<b" becomes "ab".
            text = text.Replace("<", "");

            text = text.Replace(">", "");

            return text;
        }
    }
}
