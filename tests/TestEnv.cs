/*
 * Shared test setup. TestEnv's static constructor checks the environment, sets up log4net, runs
 * the phone client once so that its registry profile exists, and adds a test country before any
 * member is used. Running starts a program from bin/ and collects its output lines. WaitUntil
 * polls for results that other processes produce.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CDCOCTI.Tests
{
    /// <summary>
    /// The README's test command points HOME (HKEY_CURRENT_USER, ApplicationData) and
    /// MONO_REGISTRY_PATH (HKEY_LOCAL_MACHINE) at a temporary folder; no test runs without it. Before
    /// any test reads the registry, the phone client stand-in lays down its profile and the Windows
    /// telephony country list there, and a test country 999 with a same-area rule is added.
    /// </summary>
    public static class TestEnv
    {
        public static readonly string Home = Environment.GetEnvironmentVariable("HOME");
        /// <summary>
        /// Bin is the parent of the test assembly's folder, where the programs are found.
        /// </summary>
        public static readonly string Bin = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".."));
        public static readonly string Data = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
        public static readonly string AppData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        /// <summary>
        /// Profile is read once in the static constructor, after the phone client has run.
        /// </summary>
        public static readonly string Profile;

        static TestEnv()
        {
            string machine = Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH");
            // StartsWith(Home) requires the machine registry to be inside the temporary home as
            // well, so the country added below stays there.
            if (string.IsNullOrEmpty(machine) || !machine.StartsWith(Home))
            {
                throw new InvalidOperationException("Run the tests with the README's command (HOME and MONO_REGISTRY_PATH in a temporary folder).");
            }
            var appender = new log4net.Appender.FileAppender { File = Path.Combine(Home, "tests.log"), Layout = new log4net.Layout.PatternLayout("%date [%thread] %-5level %logger - %message%newline%exception") };
            appender.ActivateOptions();
            log4net.Config.BasicConfigurator.Configure(appender);
            // The phone client is run until it reports "ready", which lets it write its profile
            // name for the next line; Dispose then kills it.
            using (var phone = new Running("DALRIVIK", "200"))
            {
                Assert.True(phone.WaitFor("ready"));
            }
            Profile = (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Mirage\Profiles", "DALRIVIK", null);
            // Country 999 and its same-area rule are what the phone number test relies on.
            RegistryKey country = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Telephony\Country List\999");
            country.SetValue("CountryCode", 999);
            country.SetValue("InternationalRule", "00EFG");
            country.SetValue("LongDistanceRule", "0FG");
            country.SetValue("SameAreaRule", "81G");
        }

        /// <summary>
        /// Calling it runs the static constructor if it has not run yet.
        /// </summary>
        public static void Init()
        {
        }

        public static string UserValue(string name, bool inOCTIarea = false)
        {
            // Reads a value under the phone client's profile in HKEY_CURRENT_USER, or under its
            // OCTI subkey; it gives null when the value is missing.
            return (string)Registry.GetValue(@"HKEY_CURRENT_USER\" + Profile + (inOCTIarea ? @"\OCTI" : ""), name, null);
        }

        /// <summary>
        /// Polls every 50 ms until the condition holds or ms milliseconds have passed (10 s by
        /// default); it returns false on timeout.
        /// </summary>
        public static bool WaitUntil(Func<bool> condition, int ms = 10000)
        {
            var watch = Stopwatch.StartNew();
            while (watch.ElapsedMilliseconds < ms)
            {
                try
                {
                    if (condition())
                    {
                        return true;
                    }
                }
                catch (Exception e) when (e is InvalidOperationException || e is IOException)
                {
                    // a list that the connector's tick changed while it was read, a file not there yet
                }
                Thread.Sleep(50);
            }
            return false;
        }

        public static int FreePort()
        {
            // Binding port 0 lets the system pick a free loopback port, which is released again
            // for the web service to bind.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static string Get(string url)
        {
            using (var client = new WebClient())
            {
                return client.DownloadString(url);
            }
        }

        /// <summary>
        /// Reads a file that a running program still writes.
        /// </summary>
        public static string ReadShared(string path)
        {
            // FileShare.ReadWrite allows the open while the writer still holds the file open for
            // writing.
            using (var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                return reader.ReadToEnd();
            }
        }
    }

    /// <summary>
    /// A program from bin/ (an .exe under Mono) with its output lines collected.
    /// </summary>
    public sealed class Running : IDisposable
    {
        public readonly Process Process;
        /// <summary>
        /// Filled on the output-reading thread and read by the tests, so both sides lock it.
        /// </summary>
        private readonly List<string> lines = new List<string>();

        public Running(string file, string args)
        {
            string path = Path.Combine(TestEnv.Bin, file);
            // .exe files run through mono with their path quoted; other files are started
            // directly.
            var psi = file.EndsWith(".exe") ? new ProcessStartInfo("mono", "\"" + path + "\" " + args) : new ProcessStartInfo(path, args);
            psi.UseShellExecute = false;
            psi.RedirectStandardInput = true;
            psi.RedirectStandardOutput = true;
            // MONO_IOMAP=all makes Mono tolerate case and separator differences in file paths.
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            Process = Process.Start(psi);
            // A null Data marks the end of output and is not stored.
            Process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
            Process.BeginOutputReadLine();
        }

        public string[] Lines
        {
            // Returns a copy, so callers can search it while more output arrives.
            get { lock (lines) return lines.ToArray(); }
        }

        public bool WaitFor(string text, int ms = 10000)
        {
            return TestEnv.WaitUntil(() => Lines.Any(l => l.Contains(text)), ms);
        }

        public void Send(string line)
        {
            Process.StandardInput.WriteLine(line);
        }

        public void Dispose()
        {
            // Kills a process that is still running and then waits for it to exit; a second call
            // only waits, because HasExited is already true.
            if (!Process.HasExited)
            {
                Process.Kill();
            }
            Process.WaitForExit();
        }
    }
}
