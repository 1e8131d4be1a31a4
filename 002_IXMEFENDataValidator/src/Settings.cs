using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace IXMEFEN.DataValidator
{
    /// <summary>
    /// Parses "-Name value" or "/Name value" pairs. Names are case-insensitive, and for a repeated
    /// name the last value wins.
    /// </summary>
    internal class Settings
    {
        public string Manifest => GetString("Manifest", string.Empty);
        public string Template => GetString("Template", string.Empty);
        /// <summary>
        /// An absent, empty or unrecognised value falls back to Projects. The match on names is
        /// case-sensitive.
        /// </summary>
        public ProfileType ProfileType => Enum.TryParse(GetString("ProfileType", ProfileType.Projects.ToString()), out ProfileType pt) ? pt : ProfileType.Projects;
        public string Archive => GetString("Archive", string.Empty);

        private Dictionary<string, string> _settings = new Dictionary<string, string>();

        public Settings(string[] args)
        {
            var propNames = typeof(Settings).GetProperties().Select(x => x.Name.ToLowerInvariant()).ToList();
            var name = "";

            foreach (var arg in args)
            {
                if (arg.StartsWith("-") || arg.StartsWith("/"))
                {
                    // A flag with no value stores an empty string, which GetString returns instead
                    // of the default.
                    name = arg.Substring(1).ToLowerInvariant();
                    // Unknown names are reported but still stored.
                    if (!propNames.Contains(name)) Console.WriteLine($"Unknown parameter '{arg}'");
                    if (_settings.ContainsKey(name)) _settings[name] = string.Empty; else _settings.Add(name, string.Empty);
                }
                else if (_settings.ContainsKey(name)) _settings[name] = arg; else _settings.Add(name, arg);
            }
        }

        private string GetString(string key, string defaultValue)
        {
            return _settings.TryGetValue(key.ToLowerInvariant(), out string value) ? value : defaultValue;
        }
    }
}
