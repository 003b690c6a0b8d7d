/*
 * Parses INI text into section-to-key-to-value dictionaries and looks single values up in them.
 * The comparer chosen at parse time also governs later lookups in getIniValueFromDic.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Update2
{
    public static class CommonFunction
    {
        /// <summary>
        /// Reads an INI file into section -> key -> value; empty when the file is missing.
        /// </summary>
        public static Dictionary<string, Dictionary<string, string>> getIniFileContentToDic(string file, bool ignoreCase) {
            StringComparer comparer = ignoreCase ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;
            Dictionary<string, Dictionary<string, string>> dic = new Dictionary<string, Dictionary<string, string>>(comparer);
            if (!File.Exists(file)) {
                return dic;
            }
            // Stays null until the first header, so key lines before any [section] are dropped.
            Dictionary<string, string> section = null;
            foreach (string line in File.ReadAllLines(file)) {
                string s = line.Trim();
                int eq = s.IndexOf('=');
                if (s.StartsWith("[") && s.EndsWith("]")) {
                    string name = s.Substring(1, s.Length - 2).Trim();
                    // A repeated header reuses the existing section, so its keys merge.
                    if (!dic.TryGetValue(name, out section)) {
                        section = new Dictionary<string, string>(comparer);
                        dic[name] = section;
                    }
                } else if (section != null && eq > 0 && !s.StartsWith(";")) {
                    // Splits at the first '=', so "a=b=c" gives key a and value b=c; eq > 0 skips
                    // lines like "=x" with an empty key, and a later duplicate key overwrites an
                    // earlier one.
                    section[s.Substring(0, eq).Trim()] = s.Substring(eq + 1).Trim();
                }
            }
            return dic;
        }

        /// <summary>
        /// The value of key in section, or "" when either is missing.
        /// </summary>
        public static string getIniValueFromDic(string section, string key, Dictionary<string, Dictionary<string, string>> dic) {
            Dictionary<string, string> keys;
            string value;
            if (dic.TryGetValue(section, out keys) && keys.TryGetValue(key, out value)) {
                return value;
            }
            return "";
        }
    }
}
