/*
 * Turns command-line arguments into a lowercase key-to-value map and exposes typed options over
 * it. A token starting with - or / begins a key, and any other token becomes the value of the
 * latest key. Properties read the map with defaults, and numbers are clamped to ranges.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace IXMEFEN.DataExtractor
{
    internal class Settings
    {
        private Dictionary<string, string> _settings = new Dictionary<string, string>();
        public Settings(string[] args)
        {
            var properties = typeof(Settings).GetProperties().Select(x => x.Name.ToLowerInvariant()).ToList();
            // Values given before any key are stored under the empty key.
            string key = "";
            foreach (var a in args)
            {
                if (a.StartsWith("-") || a.StartsWith("/"))
                {
                    key = a.Substring(1).ToLowerInvariant();
                    // Unknown keys are reported but still stored.
                    if (!properties.Contains(key))
                    {
                        Console.WriteLine("Unknown parameter '" + a + "'");
                    }
                    // A key given without a value, or repeated, holds an empty string until a
                    // following token sets it; a negative number or a path starting with / is read
                    // as a new key.
                    if (_settings.ContainsKey(key))
                    {
                        _settings[key] = string.Empty;
                    }
                    else
                    {
                        _settings.Add(key, string.Empty);
                    }
                }
                else
                {
                    if (_settings.ContainsKey(key))
                    {
                        _settings[key] = a;
                    }
                    else
                    {
                        _settings.Add(key, a);
                    }
                }
            }
        }
        public string RepositoryName => GetString("RepositoryName", string.Empty);

        public string FilePath => GetString("FilePath", string.Empty);

        /// <summary>
        /// A value of 5 becomes 10, and a missing or non-numeric value gives 1000.
        /// </summary>
        public int RevisionsPerFile => GetInt("RevisionsPerFile", 1000, 10, 10000);

        /// <summary>
        /// A bare -NoHistory stores an empty string, which bool.TryParse rejects, so the flag needs
        /// an explicit true.
        /// </summary>
        public bool NoHistory => GetBool("NoHistory", false);
        public bool ShowEnvironment => GetBool("ShowEnvironment", false);

        public int TaskSize => GetInt("TaskSize", 500, 50, 5000);
        public int TaskNumber => GetInt("TaskNumber", 1, 1, 5);

        public bool RestoreRevisions => GetBool("RestoreRevisions", false);
        public int NextFile => GetInt("NextFile", 0, 0, int.MaxValue);
        public string DateTimeFormat => GetString("DateTimeFormat", string.Empty);

        private string GetString(string Key, string DefaultValue)
        {
            string sValue;
            _settings.TryGetValue(Key.ToLowerInvariant(), out sValue);
            // An empty string from a key given without a value is returned as is, and the default
            // applies only when the key is absent.
            if (sValue != null)
            {
                return sValue;
            }
            return DefaultValue;
        }
        private int GetInt(string Key, int DefaultValue, int Min, int Max)
        {
            int iValue = 0;
            string sValue;
            _settings.TryGetValue(Key.ToLowerInvariant(), out sValue);
            if (sValue == null || !int.TryParse(sValue, out iValue))
            {
                iValue = DefaultValue;
            }
            // Clamping also applies to the default value.
            if (iValue < Min)
            {
                iValue = Min;
            }
            else if (iValue > Max)
            {
                iValue = Max;
            }
            return iValue;
        }
        private bool GetBool(string Key, bool DefaultValue)
        {
            bool bValue = false;
            string sValue;
            _settings.TryGetValue(Key.ToLowerInvariant(), out sValue);
            if (sValue != null && bool.TryParse(sValue, out bValue))
            {
                return bValue;
            }
            return DefaultValue;
        }
    }
}
