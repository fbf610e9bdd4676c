// Plain stand-in for the phone client DALRIVIK (a host program), so that the connector's code can
// run here: it writes what the client's installation and Windows keep in the registry, answers the
// command files (ApplicationData/RenvoNex/TempDALRIVIK), writes every change of a call into the calls
// file, and takes console lines for the person at the phone. No telephony behind it.
// Usage: DALRIVIK.exe [own extension number]; console: ring <number> | answer|hold|unhold|hangup <call id>
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml;
using Microsoft.Win32;

namespace DALRIVIK
{
    public class Call
    {
        public int Id;
        public int Mode;     // 1 inbound, 2 outbound
        public int State;    // 1 ring, 2 active, 3 ended, 4 on hold
        public string Foreign;
        public string TransferTo;
    }

    public static class Program
    {
        private const string PROFILE = @"SOFTWARE\Mirage\DALRIVIK\Profile";
        private static readonly object sync = new object();
        private static readonly Dictionary<int, Call> calls = new Dictionary<int, Call>();
        private static int lastId = 1000;
        private static string extension = "200";
        private static string callsFile;

        public static void Main(string[] args)
        {
            if (args.Length > 0)
            {
                extension = args[0];
            }
            string profile = WriteRegistry();
            string xmlDir = (string)Registry.GetValue(@"HKEY_CURRENT_USER\" + profile, "XMLDirectory", null);
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            callsFile = string.IsNullOrEmpty(xmlDir) ? Path.Combine(appData, "DALRIVIK", "DALRIVIKCalls.xml") : Path.Combine(xmlDir, "DALRIVIKCalls.xml");
            Directory.CreateDirectory(Path.GetDirectoryName(callsFile));
            string commandDir = Path.Combine(appData, "RenvoNex", "TempDALRIVIK");
            Directory.CreateDirectory(commandDir);
            new Thread(ReadConsole) { IsBackground = true }.Start();
            Console.WriteLine("DALRIVIK ready, extension " + extension + ", calls file " + callsFile);
            while (true)
            {
                foreach (string file in Directory.GetFiles(commandDir, "*.command"))
                {
                    AnswerCommandFile(file);
                }
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// The profile, the Windows telephony country list and the local country, where missing.
        /// </summary>
        private static string WriteRegistry()
        {
            RegistryKey profiles = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Mirage\Profiles");
            if (profiles.GetValue("DALRIVIK") == null)
            {
                profiles.SetValue("DALRIVIK", PROFILE);
            }
            string profile = (string)profiles.GetValue("DALRIVIK");
            RegistryKey machineProfile = Registry.LocalMachine.CreateSubKey(profile);
            if (machineProfile.GetValue("CDCEXENAME") == null)
            {
                machineProfile.SetValue("CDCEXENAME", "DALRIVIK");
            }
            Registry.CurrentUser.CreateSubKey(profile).Flush();
            RegistryKey countries = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Telephony\Country List");
            string[] lines;
            using (var reader = new StreamReader(typeof(Program).Assembly.GetManifestResourceStream("countries.txt")))
            {
                lines = reader.ReadToEnd().Split('\n');
            }
            foreach (string line in lines)
            {
                string[] f = line.Trim().Split(';');
                if (line.StartsWith("#") || f.Length < 6 || countries.OpenSubKey(f[0]) != null)
                {
                    continue;
                }
                RegistryKey country = countries.CreateSubKey(f[0]);
                country.SetValue("CountryCode", int.Parse(f[1]));
                country.SetValue("Name", f[2]);
                country.SetValue("InternationalRule", f[3]);
                country.SetValue("LongDistanceRule", f[4]);
                country.SetValue("SameAreaRule", f[5]);
                country.Flush();
            }
            RegistryKey international = Registry.CurrentUser.CreateSubKey(@"Control Panel\International");
            if (international.GetValue("iCountry") == null)
            {
                international.SetValue("iCountry", "49");
            }
            international.Flush();
            profiles.Flush();
            machineProfile.Flush();
            return profile;
        }

        private static void ReadConsole()
        {
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] w = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (w.Length == 2 && w[0] == "ring")
                {
                    Call call = NewCall(1, w[1]);
                    Console.WriteLine("call " + call.Id + " rings from " + w[1]);
                }
                else if (w.Length == 2 && Array.IndexOf(new[] { "answer", "hold", "unhold", "hangup" }, w[0]) >= 0)
                {
                    string cmd = w[0] == "answer" ? "AnswerCall" : w[0] == "hold" ? "HoldCall" : w[0] == "unhold" ? "UnHoldCall" : "DropCall";
                    Console.WriteLine(w[0] + " " + w[1] + ": " + Execute(cmd, w[1], ""));
                }
                else
                {
                    Console.WriteLine("usage: ring <number> | answer|hold|unhold|hangup <call id>");
                }
            }
        }

        private static void AnswerCommandFile(string file)
        {
            string[] lines;
            try
            {
                lines = File.ReadAllLines(file);
            }
            catch (IOException)
            {
                return;
            }
            if (lines.Length < 3)
            {
                return;
            }
            string result = Execute(lines[0], lines[1], lines[2]);
            Console.WriteLine("command " + lines[0] + "(" + lines[1] + ", " + lines[2] + "): result=" + result);
            File.WriteAllLines(file + ".tmp", new[] { lines[0], lines[1], lines[2], "result=" + result });
            File.Move(file + ".tmp", file + ".bak");
            File.Delete(file);
        }

        private static Call NewCall(int mode, string number)
        {
            lock (sync)
            {
                Call call = new Call { Id = ++lastId, Mode = mode, State = 1, Foreign = number };
                calls[call.Id] = call;
                WriteCall(call);
                return call;
            }
        }

        /// <summary>
        /// Carries out one call command; "1" when done, "0" for an unknown call or a command that
        /// does not fit the call's state, the new call id for MakeCall.
        /// </summary>
        private static string Execute(string cmd, string param1, string param2)
        {
            if (cmd == "MakeCall")
            {
                return NewCall(2, param1).Id.ToString();
            }
            lock (sync)
            {
                int id;
                Call call;
                if (!int.TryParse(param1, out id) || !calls.TryGetValue(id, out call))
                {
                    return "0";
                }
                int newState;
                switch (cmd)
                {
                    case "AnswerCall": newState = call.State == 1 ? 2 : 0; break;
                    case "DropCall": newState = 3; break;
                    case "HoldCall": newState = call.State == 2 ? 4 : 0; break;
                    case "UnHoldCall": newState = call.State == 4 ? 2 : 0; break;
                    case "SetupTransfer": newState = call.State == 2 || call.State == 4 ? 4 : 0; call.TransferTo = newState == 4 ? param2 : call.TransferTo; break;
                    case "CompleteTransfer": newState = call.TransferTo != null ? 3 : 0; break;
                    case "BlindTransfer": newState = call.State == 2 || call.State == 4 ? 3 : 0; break;
                    default: newState = 0; break;
                }
                if (newState == 0)
                {
                    return "0";
                }
                call.State = newState;
                WriteCall(call);
                if (newState == 3)
                {
                    calls.Remove(id);
                }
                return "1";
            }
        }

        /// <summary>
        /// Adds the call's state to the calls file, or starts a new one where the connector has
        /// taken the last one away.
        /// </summary>
        private static void WriteCall(Call call)
        {
            XmlDocument doc = new XmlDocument();
            try
            {
                doc.Load(callsFile);
            }
            catch (Exception)
            {
                doc.LoadXml("<DALRIVIK/>");
            }
            XmlElement node = doc.CreateElement("CALL_" + (doc.DocumentElement.ChildNodes.Count + 1).ToString("0000"));
            string[,] values = {
                { "JobKey", "JOB" + call.Id }, { "hTapiCall", call.Id.ToString() }, { "JobMode", call.Mode.ToString() },
                { "JobState", call.State.ToString() }, { "ForeignTel", call.Foreign }, { "OwnerTel", extension },
                { "ConnectedID", "" }, { "bIsInternalCall", call.Foreign.Length <= 4 ? "1" : "0" } };
            for (int i = 0; i < values.GetLength(0); i++)
            {
                node.AppendChild(doc.CreateElement(values[i, 0])).InnerText = values[i, 1];
            }
            doc.DocumentElement.AppendChild(node);
            doc.Save(callsFile + ".tmp");
            File.Delete(callsFile);
            File.Move(callsFile + ".tmp", callsFile);
            Console.WriteLine("call " + call.Id + " state " + call.State);
        }
    }
}
