/*
 * Tests of the log check that scans a telephony log for phrases and decides whether the phone
 * client must be restarted. Restart times are stored in the current user's registry under the
 * given key path, one value per check name in upper case, holding ISO times separated by
 * semicolons. Each test uses its own check name, so their stored times do not mix.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml;
using Microsoft.Win32;
using PelreRel.Impl;
using PelteLin.NET;
using Xunit;

namespace CDCOCTI.Tests
{
    public class LogCheckTests
    {
        private const string RegPath = @"Software\Mirage\OCTI\LogCheck";

        /// <summary>
        /// Each log gets a unique name in the test home, so no test reads another test's lines.
        /// </summary>
        private static string TapiLog(params string[] lines)
        {
            string log = Path.Combine(TestEnv.Home, "tapi-" + Guid.NewGuid().ToString("N") + ".log");
            File.WriteAllLines(log, lines);
            return log;
        }

        [Fact]
        public void PhraseInTheNewestLinesAsksForARestartOnce()
        {
            TestEnv.Init();
            string log = TapiLog("2026-12-14 10:00:01 line ok", "2026-12-14 10:00:02 TAPI lineOpen failed", "2026-12-14 10:00:03 line ok");
            var check = new LogCheck();
            // The check is run again below after waiting 15.1 seconds, just past the 15 given
            // here.
            check.setValues(log, 60, 2, 15, RegPath, "Once", new List<string> { "lineOpen failed" });
            var newest = new LogCheck();
            newest.setValues(TapiLog("2026-12-14 10:00:04 TAPI lineOpen failed"), 60, 2, 15, RegPath, "Newest", new List<string> { "lineOpen failed" });
            // The phrase is in the only line of this log, so this check asks for a restart.
            Assert.True(newest.checkIfAppHasToRestart());
            // For this check the phrase sits in the middle of three lines and is still found.
            Assert.True(check.checkIfAppHasToRestart());
            // A restart request stores the current time under the check name in upper case.
            string stored = (string)Registry.CurrentUser.OpenSubKey(RegPath).GetValue("ONCE");
            Assert.True((DateTime.Now - SWUtil.getDateTimeFromISOString(stored)).TotalMinutes < 1);
            // An immediate second call does not search again and reports
            // LOGCHECK_SEARCH_NOT_DUE_YET.
            Assert.False(check.checkIfAppHasToRestart());
            Assert.Equal(LogCheck.LOGCHECK_SEARCH_NOT_DUE_YET, check.ErrorCode);
            Thread.Sleep(15100);
            // Once the search is due again, the log is analyzed, but the same lines do not ask for
            // a second restart, for either check.
            Assert.False(check.checkIfAppHasToRestart());
            Assert.True(check.LogHasBeenAnalyzed);
            Assert.False(newest.checkIfAppHasToRestart());
            Assert.True(newest.LogHasBeenAnalyzed);
        }

        [Fact]
        public void TooManyRestartsInTheTimeRangeStopTheCheck()
        {
            TestEnv.Init();
            string recent = SWUtil.getDateTimeToISOStr(DateTime.Now.AddMinutes(-5));
            // Two restarts from five minutes ago and one from long before are stored, so this
            // check answers no with LOGCHECK_OCCS_IN_TIMERANGE_REACHED even though the phrase is
            // present.
            Registry.CurrentUser.CreateSubKey(RegPath).SetValue("TWICE", recent + ";" + recent + ";2026-01-01T00:00:00");
            var check = new LogCheck();
            check.setValues(TapiLog("2026-12-14 10:00:02 TAPI lineOpen failed"), 60, 1, 15, RegPath, "Twice", new List<string> { "lineOpen failed" });
            Assert.False(check.checkIfAppHasToRestart());
            Assert.Equal(LogCheck.LOGCHECK_OCCS_IN_TIMERANGE_REACHED, check.ErrorCode);
        }

        [Fact]
        public void RunningConnectorRestartsThePhoneClientFromItsConfig()
        {
            string dir = Path.Combine(TestEnv.Home, "OCTI-logcheck");
            Directory.CreateDirectory(dir);
            // The connector's files are copied so that its config can be edited without changing
            // the copy other tests start.
            foreach (string file in Directory.GetFiles(Path.Combine(TestEnv.Bin, "OCTI")))
            {
                File.Copy(file, Path.Combine(dir, Path.GetFileName(file)), true);
            }
            var config = new XmlDocument();
            config.Load(Path.Combine(dir, "CDCOCTI.exe.config"));
            config.SelectSingleNode("//add[@key='LogCheckFile']/@value").Value = TapiLog("2026-12-14 10:00:02 TAPI lineOpen failed");
            // Phrases are separated by semicolons, and only the second one occurs in the log.
            config.SelectSingleNode("//add[@key='LogCheckPhrases']/@value").Value = "nothing;lineOpen failed";
            // The connector's log file is renamed to logcheck.log, the file read below in the logs
            // folder of the test home.
            config.SelectSingleNode("//file/@value").Value = "logcheck.log";
            config.Save(Path.Combine(dir, "CDCOCTI.exe.config"));
            string log = Path.Combine(TestEnv.Home, "CTI Data Connector for Salesforce 5", "logs", "logcheck.log");
            // No service of these tests listens on port 9; the test only watches the connector's
            // log.
            using (var connector = new Running(Path.Combine(dir, "CDCOCTI.exe"), "http://127.0.0.1:9/ someone secret"))
            {
                Assert.True(TestEnv.WaitUntil(() => TestEnv.ReadShared(log).Contains("Set DALRIVIK to restart.")));
                Assert.Contains("There are phrases in the TAPI logfile that require an automatic new start", TestEnv.ReadShared(log));
            }
        }
    }
}
