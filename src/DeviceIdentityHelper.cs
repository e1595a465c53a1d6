/*
 * Strips dashes, colons and spaces, uppercases the result, and accepts it as a UID only with 16 to
 * 32 hex digits that are not all '0' or all 'F'.
 */
using System;
using System.Linq;

namespace ZalbeTra
{
    /// <summary>
    /// Device UID rules: the chip id in hex, 16 to 32 digits, never all '0' or all 'F'.
    /// </summary>
    public static class DeviceIdentityHelper
    {
        public static bool TryExtractValidUid(string text, out string uid)
        {
            string hex = StripSeparators(text).ToUpperInvariant();
            bool valid = hex.Length >= 16 && hex.Length <= 32 && hex.All(Uri.IsHexDigit) && !IsEmptyUid(hex);
            uid = valid ? hex : "";
            return valid;
        }

        public static bool IsEmptyUid(string text)
        {
            string hex = StripSeparators(text);
            // Text that is empty after stripping also counts as empty here.
            return hex.Trim('0').Length == 0 || hex.Trim('F', 'f').Length == 0;
        }

        private static string StripSeparators(string text)
        {
            // Null input becomes an empty string.
            return (text ?? "").Trim().Replace("-", "").Replace(":", "").Replace(" ", "");
        }
    }
}
