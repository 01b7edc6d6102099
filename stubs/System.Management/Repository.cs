// Stands in for the WMI service (CIMV2 namespace) behind System.Management: it evaluates the WQL
// the programs send against a repository of instances kept in the JSON file named by HWMON_WMI,
// e.g. {"Win32_ComputerSystem":[{"Model":"X"}], "Win32_BIOS":[{"SMBIOSBIOSVersion":"1.0"}]}.
// Each class maps to an array of instances, each instance to its properties. JSON strings become
// string, booleans bool, integers int (long when too big), other numbers double, arrays string[]
// (object[] if not all strings) and null stays null. The file is read at every query.
// WQL handled: SELECT * FROM <class> [WHERE <property> LIKE '<pattern>'], keywords and names
// case-insensitive; in the literal \\ is a backslash and \' a quote; in the pattern % is any run
// of characters and _ any one character, matched case-insensitively.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace System.Management
{
    internal static class Repository
    {
        internal const string DefaultScope = "root\\cimv2";

        /// <summary>
        /// Only SELECT * with at most one LIKE condition is accepted; real WQL also takes property
        /// lists, other operators such as = and AND/OR, all of which give "Invalid query" here.
        /// </summary>
        private static readonly Regex QueryPattern = new Regex(
            @"\A\s*SELECT\s+\*\s+FROM\s+([A-Za-z_][A-Za-z0-9_]*)" +
            @"(?:\s+WHERE\s+([A-Za-z_][A-Za-z0-9_]*)\s+LIKE\s+(?:'((?:[^'\\]|\\.)*)'|""((?:[^""\\]|\\.)*)""))?\s*\z",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Singleline);

        internal static List<ManagementBaseObject> Query(string scope, string query)
        {
            Match m = QueryPattern.Match(query ?? string.Empty);
            if (!m.Success)
            {
                throw new ManagementException("Invalid query ");
            }
            List<ManagementBaseObject> all = Instances(scope, m.Groups[1].Value);
            if (!m.Groups[2].Success)
            {
                return all;
            }

            string property = m.Groups[2].Value;
            string literal = m.Groups[3].Success ? m.Groups[3].Value : m.Groups[4].Value;
            Regex like = LikeToRegex(Regex.Replace(literal, @"\\(.)", "$1", RegexOptions.Singleline));

            List<ManagementBaseObject> result = new List<ManagementBaseObject>();
            // With no instances the property name cannot be checked, so any name gives an empty
            // list, whereas real WMI checks it against the class definition and fails.
            bool known = all.Count == 0;
            foreach (ManagementBaseObject o in all)
            {
                object value;
                try
                {
                    value = o[property];
                    known = true;
                }
                catch (ManagementException)
                {
                    continue;
                }
                if (value != null && !(value is Array) &&
                    like.IsMatch(Convert.ToString(value, CultureInfo.InvariantCulture)))
                {
                    result.Add(o);
                }
            }
            // A property that no instance of the class has is not part of the class.
            if (!known)
            {
                throw new ManagementException("Invalid query ");
            }
            return result;
        }

        internal static List<ManagementBaseObject> Instances(string scope, string className)
        {
            CheckScope(scope);
            JObject root = Load();
            JProperty cls = null;
            foreach (JProperty p in root.Properties())
            {
                if (string.Equals(p.Name, className, StringComparison.OrdinalIgnoreCase))
                {
                    cls = p;
                }
            }
            if (cls == null)
            {
                throw new ManagementException("Invalid class ");
            }
            JArray instances = cls.Value as JArray;
            if (instances == null)
            {
                throw new ManagementException("Invalid repository: " + cls.Name + " is not an array");
            }

            List<ManagementBaseObject> result = new List<ManagementBaseObject>();
            foreach (JToken t in instances)
            {
                JObject inst = t as JObject;
                if (inst == null)
                {
                    throw new ManagementException("Invalid repository: an instance of " + cls.Name + " is not an object");
                }
                List<PropertyData> props = new List<PropertyData>();
                foreach (JProperty p in inst.Properties())
                {
                    props.Add(new PropertyData(p.Name, ToValue(p.Value)));
                }
                result.Add(new ManagementObject(props));
            }
            return result;
        }

        private static void CheckScope(string scope)
        {
            // Accepts "root\cimv2", "\\.\root\cimv2", "\\localhost\root\CIMV2" and the like.
            string s = (scope ?? DefaultScope).Replace('/', '\\').TrimEnd('\\');
            // The machine part of the scope is ignored, so \\server\root\cimv2 reads the same
            // local file where real WMI would connect to that machine.
            if (!s.EndsWith("root\\cimv2", StringComparison.OrdinalIgnoreCase))
            {
                throw new ManagementException("Invalid namespace ");
            }
        }

        private static JObject Load()
        {
            string path = Environment.GetEnvironmentVariable("HWMON_WMI");
            if (string.IsNullOrEmpty(path))
            {
                throw new ManagementException("HWMON_WMI does not name a WMI repository file");
            }
            try
            {
                using (JsonTextReader reader = new JsonTextReader(new StreamReader(path, Encoding.UTF8)))
                {
                    reader.DateParseHandling = DateParseHandling.None;
                    reader.FloatParseHandling = FloatParseHandling.Double;
                    return JObject.Load(reader);
                }
            }
            catch (Exception e)
            {
                if (e is IOException || e is UnauthorizedAccessException || e is JsonException)
                {
                    throw new ManagementException("Cannot read WMI repository " + path + ": " + e.Message, e);
                }
                throw;
            }
        }

        private static object ToValue(JToken t)
        {
            switch (t.Type)
            {
                case JTokenType.Null:
                case JTokenType.Undefined:
                    return null;
                case JTokenType.String:
                    return (string)t;
                case JTokenType.Boolean:
                    return (bool)t;
                // Integers come back as int or long, never as the unsigned or 16-bit types real
                // WMI boxes for CIM uint32, uint16 and the like, so a cast such as (uint)o["X"]
                // that works on Windows throws InvalidCastException here.
                case JTokenType.Integer:
                    long l = (long)t;
                    if (l >= int.MinValue && l <= int.MaxValue)
                    {
                        return (int)l;
                    }
                    return l;
                case JTokenType.Float:
                    return (double)t;
                case JTokenType.Array:
                    JArray a = (JArray)t;
                    bool strings = true;
                    foreach (JToken e in a)
                    {
                        strings &= e.Type == JTokenType.String || e.Type == JTokenType.Null;
                    }
                    if (strings)
                    {
                        string[] s = new string[a.Count];
                        for (int i = 0; i < a.Count; i++)
                        {
                            s[i] = (string)a[i];
                        }
                        return s;
                    }
                    object[] o = new object[a.Count];
                    for (int i = 0; i < a.Count; i++)
                    {
                        o[i] = ToValue(a[i]);
                    }
                    return o;
                default:
                    throw new ManagementException("Invalid repository value: " + t.ToString(Formatting.None));
            }
        }

        // Turns a LIKE pattern into an anchored, case-insensitive regular expression.
        private static Regex LikeToRegex(string pattern)
        {
            StringBuilder sb = new StringBuilder("\\A");
            foreach (char c in pattern)
            {
                if (c == '%')
                {
                    sb.Append(".*");
                }
                else if (c == '_')
                {
                    sb.Append('.');
                }
                else
                {
                    sb.Append(Regex.Escape(c.ToString()));
                }
            }
            sb.Append("\\z");
            return new Regex(sb.ToString(), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Singleline);
        }
    }
}
