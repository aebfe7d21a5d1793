using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Brimeto.Connect.Client.Common
{
    /// <summary>
    /// Keeps the settings in a file of name=value lines in the user's local application data folder.
    /// </summary>
    internal class ApplicationStorage : IApplicationStorage
    {
        /// <summary>
        /// Every instance reads and writes this one file, so instances share settings only through
        /// Save and a later read.
        /// </summary>
        private readonly string path = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Brimeto", "Connect", "settings.txt");

        private readonly Dictionary<string, string> settings = new Dictionary<string, string>();

        /// <summary>
        /// Initializes the storage with the settings saved in its file, if any.
        /// </summary>
        public ApplicationStorage()
        {
            if (File.Exists(path))
            {
                foreach (string line in File.ReadAllLines(path))
                {
                    int separator = line.IndexOf('=');
                    // Skips lines with no '=' or an empty name. The value keeps any later '=', so
                    // "a=b=c" gives a -> "b=c". A repeated name keeps its last value.
                    if (separator > 0)
                    {
                        settings[line.Substring(0, separator)] = line.Substring(separator + 1);
                    }
                }
            }
        }

        /// <inheritdoc />
        public bool TryReadSetting(string name, out string value)
        {
            return settings.TryGetValue(name, out value);
        }

        /// <inheritdoc />
        public void WriteSetting(string name, string value)
        {
            settings[name] = value;
        }

        /// <inheritdoc />
        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Rewrites the whole file from memory, dropping the lines the constructor skipped.
            File.WriteAllLines(path, settings.Select(setting => setting.Key + "=" + setting.Value));
        }
    }
}
