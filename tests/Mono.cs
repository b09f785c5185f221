/*
 * Helpers for the tests. Bin is the test output folder that holds the built programs, and
 * TempFolder makes a new folder with a random name. Start launches a program under mono with its
 * output redirected and Run waits for it. SetValues and GetValue write and read the registry files
 * kept under the folder that Start passes as MONO_REGISTRY_PATH, so each test can have a registry
 * of its own.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Runs the built programs under mono and writes Mono's registry files, which hold a key's
    /// values in values.xml in a folder of the lower-cased key path.
    /// </summary>
    static class Mono
    {
        public static string Bin = System.AppDomain.CurrentDomain.BaseDirectory;

        public static string TempFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// Mono splits the arguments as a POSIX shell does, so backslashes are doubled.
        /// </summary>
        public static Process Start(string exe, string arguments, string workingDirectory, string registry)
        {
            // The program path is quoted so a folder with spaces stays one argument. The arguments
            // keep whatever quoting the caller gave them.
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + exe + "\" " + arguments.Replace("\\", "\\\\"))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                WorkingDirectory = workingDirectory
            };
            // MONO_IOMAP=all lets Mono resolve paths case-insensitively and with backslashes, so
            // Windows-style paths such as logs\patch.log work.
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            if (registry != null)
                info.EnvironmentVariables["MONO_REGISTRY_PATH"] = registry;
            return Process.Start(info);
        }

        public static void Run(string exe, string arguments, string workingDirectory, string registry)
        {
            Process process = Start(exe, arguments, workingDirectory, registry);
            // Reading all the output before waiting keeps the child from blocking on a full output
            // pipe. The child must exit within 60 seconds.
            process.StandardOutput.ReadToEnd();
            Assert.True(process.WaitForExit(60000));
        }

        public static void SetValues(string registry, string key, params string[] nameValues)
        {
            // Only the LocalMachine hive is written. For example, SOFTWARE\Galtarix\Transformation
            // becomes registry/LocalMachine/software/galtarix/transformation.
            string folder = Path.Combine(registry, "LocalMachine", key.ToLowerInvariant().Replace('\\', '/'));
            Directory.CreateDirectory(folder);
            // Arguments are read as name, value pairs, and an odd last name is dropped by the
            // integer division. The whole values.xml is rewritten, so the key's earlier values are
            // replaced.
            IEnumerable<string> values = Enumerable.Range(0, nameValues.Length / 2)
                .Select(i => string.Format("<value name=\"{0}\" type=\"string\">{1}</value>", nameValues[2 * i], nameValues[2 * i + 1]));
            File.WriteAllText(Path.Combine(folder, "values.xml"), "<values>" + string.Concat(values) + "</values>");
        }

        public static string GetValue(string registry, string key, string name)
        {
            string file = Path.Combine(registry, "LocalMachine", key.ToLowerInvariant().Replace('\\', '/'), "values.xml");
            if (!File.Exists(file))
                return null;
            // Returns the first value with that name, or null when the key or the name is missing.
            return System.Xml.Linq.XDocument.Load(file).Root.Elements("value")
                .Where(v => (string)v.Attribute("name") == name).Select(v => v.Value).FirstOrDefault();
        }
    }
}
