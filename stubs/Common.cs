// Stand-in for the panel's psabackupcommon library: backup settings, temp names, file helpers and
// the running of the panel's utilities. On Linux a command line runs through /bin/sh -c, with the
// Windows shell's %VAR% expansion done first.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace psabackupcommon
{
    public static class Config
    {
        /// <summary>A backup setting: an Int32 for an integer value, as a registry DWORD comes back, else the string; null when unset.</summary>
        public static object GetValue(string name)
        {
            string value = HostSettings.Get(name);
            int number;
            if (value != null && int.TryParse(value, out number))
                return number;
            return value;
        }

        public static string DumpTempDir
        {
            get
            {
                string dir = HostSettings.Get("DumpTempDir") ?? Path.GetTempPath();
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        public static Version getPSAVersion()
        {
            return new Version(HostSettings.Get("PSA_VERSION") ?? "0.0");
        }
    }

    /// <summary>The panel resolves its configuration assemblies here; the stand-in settings file needs none.</summary>
    public static class AssemblyLoader
    {
        public static void Init()
        {
        }
    }

    public static class FileUtils
    {
        public static string generateTempFileName(string dir, string prefix)
        {
            return Path.Combine(dir, prefix + "-" + Guid.NewGuid().ToString("N"));
        }

        public static string generateTempDirName(string dir, string prefix)
        {
            return Path.Combine(dir, prefix + "-" + Guid.NewGuid().ToString("N") + ".d");
        }

        public static bool IsFileExists(string path)
        {
            return File.Exists(path);
        }

        public static void DeleteFile(string path)
        {
            File.Delete(path);
        }

        /// <summary>Deletes the file when it is there; a failure is swallowed.</summary>
        public static bool TryDeleteFile(string path)
        {
            try
            {
                if (!File.Exists(path))
                    return false;
                File.Delete(path);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    /// <summary>A started utility: its standard output and error are redirected.</summary>
    public class Process : System.Diagnostics.Process
    {
    }

    public static class ExecUtils
    {
        public class ExecResult
        {
            public ExecResult(int exitCode, string outputString)
            {
                ExitCode = exitCode;
                OutputString = outputString;
            }

            public int ExitCode { get; private set; }
            /// <summary>Standard output followed by standard error.</summary>
            public string OutputString { get; private set; }
        }

        /// <summary>Quotes one argument for the shell that execExtUtil runs.</summary>
        public static string escapeCmdArgument(string argument)
        {
            return "'" + (argument ?? string.Empty).Replace("'", "'\\''") + "'";
        }

        private static string expandVariables(string commandLine, Hashtable envs)
        {
            return Regex.Replace(commandLine, @"%([A-Za-z_][A-Za-z0-9_]*)%", m =>
            {
                string name = m.Groups[1].Value;
                object value = (envs != null && envs.ContainsKey(name)) ? envs[name] : Environment.GetEnvironmentVariable(name);
                return value != null ? value.ToString() : m.Value;
            });
        }

        private static Encoding outputEncoding(bool utf8Utility)
        {
            return utf8Utility ? new UTF8Encoding(false) : Encoding.Default;
        }

        /// <summary>Runs a command line as the Windows shell would: %VAR% expanded, "&gt; file" honoured.</summary>
        public static ExecResult execExtUtil(string utilName, string arguments, string inputString, Hashtable envs, bool utf8Utility)
        {
            string commandLine = expandVariables(escapeCmdArgument(utilName) + " " + (arguments ?? string.Empty), envs);
            using (Process process = start("/bin/sh", new[] { "-c", commandLine }, envs, utf8Utility))
            {
                var output = process.StandardOutput.ReadToEndAsync();
                var error = process.StandardError.ReadToEndAsync();
                writeInput(process, inputString);
                process.WaitForExit();
                return new ExecResult(process.ExitCode, output.Result + error.Result);
            }
        }

        /// <summary>
        /// Starts a utility with an argument list and hands its input to its standard input. A hidden
        /// window is a Windows matter: here no process has one.
        /// </summary>
        public static Process execExtUtilAsync(string utilName, IEnumerable<string> arguments, string inputString, bool utf8Utility, bool hideWindow)
        {
            Process process = start(utilName, arguments, null, utf8Utility);
            writeInput(process, inputString);
            return process;
        }

        private static void writeInput(Process process, string inputString)
        {
            if (inputString != null)
                process.StandardInput.Write(inputString);
            process.StandardInput.Close();
        }

        private static Process start(string fileName, IEnumerable<string> arguments, Hashtable envs, bool utf8Utility)
        {
            Process process = new Process();
            process.StartInfo.FileName = fileName;
            foreach (string argument in arguments)
                process.StartInfo.ArgumentList.Add(argument);
            if (envs != null)
                foreach (DictionaryEntry env in envs)
                    process.StartInfo.Environment[env.Key.ToString()] = env.Value == null ? null : env.Value.ToString();
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.RedirectStandardInput = true;
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.RedirectStandardError = true;
            process.StartInfo.StandardOutputEncoding = outputEncoding(utf8Utility);
            process.StartInfo.StandardErrorEncoding = outputEncoding(utf8Utility);
            process.Start();
            return process;
        }
    }
}
