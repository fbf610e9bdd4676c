using System;
using System.Diagnostics;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CDCOCTI.Tests
{
    /// <summary>
    /// The README's test command points HOME (HKEY_CURRENT_USER, ApplicationData) and
    /// MONO_REGISTRY_PATH (HKEY_LOCAL_MACHINE) at a temporary folder; no test runs without it.
    /// </summary>
    public static class TestEnv
    {
        public static readonly string Home = Environment.GetEnvironmentVariable("HOME");
        public static readonly string Bin = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "bin"));

        static TestEnv()
        {
            string machine = Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH");
            if (string.IsNullOrEmpty(machine) || !machine.StartsWith(Home))
            {
                throw new InvalidOperationException("Run the tests with the README's command (HOME and MONO_REGISTRY_PATH in a temporary folder).");
            }
        }

        /// <summary>
        /// Starts bin/[exe] under Mono with its output read by the test.
        /// </summary>
        public static Process Start(string exe, string args)
        {
            ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + Path.Combine(Bin, exe) + "\" " + args);
            psi.UseShellExecute = false;
            psi.RedirectStandardInput = true;
            psi.RedirectStandardOutput = true;
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            return Process.Start(psi);
        }

        /// <summary>
        /// Reads output lines until one contains text; false when the output ends first.
        /// </summary>
        public static bool WaitForLine(Process p, string text)
        {
            string line;
            while ((line = p.StandardOutput.ReadLine()) != null)
            {
                if (line.Contains(text))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Reads a file that a running program still writes.
        /// </summary>
        public static string ReadShared(string path)
        {
            using (var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                return reader.ReadToEnd();
            }
        }

        public static void Stop(Process p)
        {
            if (!p.HasExited)
            {
                p.Kill();
            }
            p.WaitForExit();
        }
    }
}
