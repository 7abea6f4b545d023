/*
 * Keeps key=value settings from a text file in memory and writes them back, with case-insensitive
 * lookup and the order in which keys were first seen kept for Save.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace AutoUpdate
{
    public class AutoConfig
    {
        private readonly List<string> keys = new List<string>();
        private readonly Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public static AutoConfig Load(string path)
        {
            var config = new AutoConfig();
            if (!File.Exists(path)) return config;

            foreach (var line in File.ReadAllLines(path))
            {
                // Splits on the first '=' only, so a value like C:\a=b.exe survives; lines with no
                // '=' are dropped.
                var eq = line.IndexOf('=');
                if (eq < 0) continue;
                config.Set(line.Substring(0, eq).Trim(), line.Substring(eq + 1).Trim());
            }
            return config;
        }

        public string Get(string key)
        {
            return values.TryGetValue(key, out var v) ? v : "";
        }

        public void Set(string key, string value)
        {
            // A key seen again, in any casing, keeps its first position and spelling but takes the
            // new value.
            if (!values.ContainsKey(key))
                keys.Add(key);
            values[key] = value;
        }

        public void Save(string path)
        {
            File.WriteAllLines(path, keys.Select(k => k + "=" + values[k]));
        }
    }
}
