using System;
using System.Globalization;

namespace PelteLin.NET
{
    /// <summary>
    /// General string, number and date helpers.
    /// </summary>
    public class SWUtil
    {
        private static readonly string[] isoFormats = new string[] { "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-dd" };
        private static readonly string[] yesWords = new string[] { "1", "y", "yes", "j", "ja", "t", "true" };

        /// <summary>
        /// The trimmed text as an int; def when it is null or no whole number.
        /// </summary>
        public static int strToIntDef(String s, int def)
        {
            int i;
            if (s != null && int.TryParse(s.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out i))
            {
                return i;
            }
            return def;
        }

        /// <summary>
        /// True for 1, y, yes, j, ja, t and true in any case; false for anything else and null.
        /// </summary>
        public static bool isStrYes(String s)
        {
            return s != null && Array.IndexOf(yesWords, s.Trim().ToLower()) >= 0;
        }

        /// <summary>
        /// The text after the first sFrom up to the next sTo (to the end when sTo is empty); "" when
        /// sFrom is not found. Example: getStrFrom("temp(1);", "temp(", ")") gives "1".
        /// </summary>
        public static String getStrFrom(String s, String sFrom, String sTo)
        {
            if (String.IsNullOrEmpty(s) || String.IsNullOrEmpty(sFrom))
            {
                return "";
            }
            int iStart = s.IndexOf(sFrom, StringComparison.Ordinal);
            if (iStart < 0)
            {
                return "";
            }
            String sRest = s.Substring(iStart + sFrom.Length);
            if (!String.IsNullOrEmpty(sTo))
            {
                int iEnd = sRest.IndexOf(sTo, StringComparison.Ordinal);
                if (iEnd >= 0)
                {
                    sRest = sRest.Substring(0, iEnd);
                }
            }
            return sRest;
        }

        /// <summary>
        /// The number with leading zeroes up to len digits, e.g. intTo0Str(7, 3) gives "007".
        /// </summary>
        public static String intTo0Str(int i, int len)
        {
            return i.ToString(CultureInfo.InvariantCulture).PadLeft(len, '0');
        }

        /// <summary>
        /// s with count copies of c added at the left (atLeft) or at the right.
        /// </summary>
        public static String fillString(String s, char c, int count, bool atLeft)
        {
            String sFill = count > 0 ? new String(c, count) : "";
            return atLeft ? sFill + s : s + sFill;
        }

        public static String getDateTimeToISOStr(DateTime dt)
        {
            return dt.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Reads yyyy-MM-ddTHH:mm:ss or yyyy-MM-dd; DateTime.MinValue when the text does not parse.
        /// </summary>
        public static DateTime getDateTimeFromISOString(String s)
        {
            DateTime dt;
            if (s != null && DateTime.TryParseExact(s.Trim(), isoFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out dt))
            {
                return dt;
            }
            return DateTime.MinValue;
        }

        /// <summary>
        /// The value of sKey (any case) in a text of the form key=value;key=value, "" when absent.
        /// </summary>
        public static String extractParamValue(String sParams, String sKey)
        {
            if (sParams != null && sKey != null)
            {
                foreach (String sPair in sParams.Split(';'))
                {
                    int iPos = sPair.IndexOf('=');
                    if (iPos > 0 && sPair.Substring(0, iPos).Trim().Equals(sKey.Trim(), StringComparison.OrdinalIgnoreCase))
                    {
                        return sPair.Substring(iPos + 1).Trim();
                    }
                }
            }
            return "";
        }

        /// <summary>
        /// SQL Server datetime literal, e.g. '2002-03-18 18:05:50.000'.
        /// </summary>
        public static String getDateTimeToMSSQLStr(DateTime dt)
        {
            return "'" + dt.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + "'";
        }

        /// <summary>
        /// SQL Server date literal without time, e.g. '2002-03-18'.
        /// </summary>
        public static String getDateToMSSQLStr(DateTime dt)
        {
            return "'" + dt.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "'";
        }
    }
}
