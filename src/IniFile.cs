using System;
using System.IO;

namespace Dorrinex.Sys.Win32
{
    /// <summary>
    /// Reads an ini file the way the Windows profile API does, in managed code: section and key
    /// names are case-insensitive, values are trimmed and the first entry found counts.
    /// </summary>
    public class IniFile
    {
        private readonly string _fileName;

        public IniFile(string fileName)
        {
            _fileName = fileName;
        }

        /// <summary>
        /// Returns <paramref name="defaultValue"/> when the file, the section or the key is absent.
        /// </summary>
        public string ReadIni(string section, string key, string defaultValue)
        {
            if (File.Exists(_fileName))
            {
                var inSection = false;
                foreach (var rawLine in File.ReadAllLines(_fileName))
                {
                    var line = rawLine.Trim();
                    if (line.StartsWith(@"[") && line.EndsWith(@"]"))
                    {
                        inSection = line.Substring(1, line.Length - 2).Trim().Equals(section, StringComparison.OrdinalIgnoreCase);
                    }
                    else if (inSection)
                    {
                        var separator = line.IndexOf('=');
                        if (separator > 0 && line.Substring(0, separator).Trim().Equals(key, StringComparison.OrdinalIgnoreCase))
                        {
                            return line.Substring(separator + 1).Trim();
                        }
                    }
                }
            }

            return defaultValue;
        }
    }
}
