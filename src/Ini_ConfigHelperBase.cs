using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ViewImageKing360
{
    /// <summary>
    /// Reads and writes an ini file of [section] lines and key=value lines in managed code, so it
    /// also runs where kernel32 is absent. Section and key names match without regard to case.
    /// </summary>
    public class Ini_ConfigHelperBase
    {
        private readonly string iniPath;

        /// <summary>
        /// Initializes a new instance of the <see cref="Ini_ConfigHelperBase"/> class.
        /// </summary>
        /// <param name="iniPath">ini 文件路径.</param>
        public Ini_ConfigHelperBase(string iniPath)
        {
            this.iniPath = iniPath;
        }

        /// <summary>
        /// 读取配置. Returns "" when the file, the section or the key is missing.
        /// </summary>
        /// <param name="key">key.</param>
        /// <param name="section">section.</param>
        /// <returns>value.</returns>
        public string Read_ini(string key, string section)
        {
            try
            {
                if (!File.Exists(this.iniPath))
                {
                    return string.Empty;
                }

                var lines = File.ReadAllLines(this.iniPath).ToList();
                int index = FindKey(lines, FindSection(lines, section), key);
                if (index >= 0)
                {
                    return lines[index].Substring(lines[index].IndexOf('=') + 1).Trim();
                }
            }
            catch (Exception ex)
            {
                LogHelpBase.LogException(ex, "error_log");
            }

            return string.Empty;
        }

        /// <summary>
        /// 写入配置. Creates the file, the section or the key as needed, and keeps every other
        /// line. A new key goes after the last non-blank line of its section.
        /// </summary>
        /// <param name="key">key.</param>
        /// <param name="value">value.</param>
        /// <param name="section">section.</param>
        public void Write_ini(string key, string value, string section)
        {
            try
            {
                var lines = File.Exists(this.iniPath) ? File.ReadAllLines(this.iniPath).ToList() : new List<string>();
                int sectionIndex = FindSection(lines, section);
                int keyIndex = FindKey(lines, sectionIndex, key);
                if (keyIndex >= 0)
                {
                    lines[keyIndex] = $"{key}={value}";
                }
                else if (sectionIndex < 0)
                {
                    lines.Add($"[{section}]");
                    lines.Add($"{key}={value}");
                }
                else
                {
                    int insertIndex = sectionIndex + 1;
                    for (int i = sectionIndex + 1; i < lines.Count && !IsSection(lines[i]); i++)
                    {
                        if (!string.IsNullOrWhiteSpace(lines[i]))
                        {
                            insertIndex = i + 1;
                        }
                    }

                    lines.Insert(insertIndex, $"{key}={value}");
                }

                File.WriteAllLines(this.iniPath, lines);
            }
            catch (Exception ex)
            {
                LogHelpBase.LogException(ex, "error_log");
            }
        }

        private static bool IsSection(string line)
        {
            line = line.Trim();
            return line.StartsWith("[") && line.EndsWith("]");
        }

        private static int FindSection(List<string> lines, string section)
        {
            return lines.FindIndex(line => IsSection(line) && string.Equals(line.Trim().Trim('[', ']').Trim(), section, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Returns the index of the key's line within the section that starts at sectionIndex, or
        /// -1 when the section or the key is missing.
        /// </summary>
        private static int FindKey(List<string> lines, int sectionIndex, string key)
        {
            if (sectionIndex < 0)
            {
                return -1;
            }

            for (int i = sectionIndex + 1; i < lines.Count && !IsSection(lines[i]); i++)
            {
                int equalsIndex = lines[i].IndexOf('=');
                if (equalsIndex > 0 && string.Equals(lines[i].Substring(0, equalsIndex).Trim(), key, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }

            return -1;
        }
    }
}
