using System;

namespace WebService
{
    public static class ConvertSafe
    {
        /// <summary>True for a true bool, a nonzero number, or the text "true" or "1"; false for anything else, null and DBNull included.</summary>
        public static bool ToBoolean(object value)
        {
            if (value is bool flag) return flag;
            string text = ToString(value).Trim();
            if (decimal.TryParse(text, out decimal number)) return number != 0;
            return text.Equals("true", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The value as text, "" for null and DBNull.</summary>
        public static string ToString(object value)
        {
            return value == null || value is DBNull ? "" : value.ToString();
        }
    }
}
