// Stand-in for the panel's registry: one file of name=value lines, named by the PSA_SETTINGS
// environment variable. Config, Psafactory and the repository stand-in all read it.
using System;
using System.Collections.Generic;
using System.IO;

namespace psabackupcommon
{
    internal static class HostSettings
    {
        private static readonly object s_lock = new object();

        private static string FilePath
        {
            get { return Environment.GetEnvironmentVariable("PSA_SETTINGS"); }
        }

        private static List<string> ReadLines()
        {
            string path = FilePath;
            return (path != null && File.Exists(path)) ? new List<string>(File.ReadAllLines(path)) : new List<string>();
        }

        /// <summary>The value of a setting, or null when it is not set.</summary>
        public static string Get(string name)
        {
            lock (s_lock)
            {
                foreach (string line in ReadLines())
                {
                    int eq = line.IndexOf('=');
                    if (eq > 0 && line.Substring(0, eq).Trim() == name)
                        return line.Substring(eq + 1);
                }
                return null;
            }
        }

        /// <summary>Writes a setting back into the file, replacing an earlier value.</summary>
        public static void Set(string name, string value)
        {
            lock (s_lock)
            {
                if (FilePath == null)
                    throw new InvalidOperationException("PSA_SETTINGS names no settings file");
                List<string> lines = ReadLines();
                lines.RemoveAll(line => line.StartsWith(name + "="));
                lines.Add(name + "=" + value);
                File.WriteAllLines(FilePath, lines);
            }
        }
    }
}
