/*
 * Integration tests for the connector's web-service side, which share one ConnectorFixture and
 * belong to the "connector" collection, so xUnit never runs them in parallel with each other. They
 * cover how the switch resolves the web-service URL per user and how server settings are synced
 * into the current user's registry profile and static fields. They also cover how polling reads
 * commands, and how status and call history reach the server. Several tests change static
 * connector state or registry values and restore them in finally blocks, so later tests again see
 * the fixture's defaults.
 */
using System;
using System.Threading;
using Microsoft.Win32;
using OpenCTILibrary.Domain.Entities;
using PelreRel.Domain.Entities;
using PelreRel.Domain.Services;
using PelreRel.Impl;
using Xunit;
using Connector = PelreRel.CDCOCTI;

namespace CDCOCTI.Tests
{
    [Collection("connector")]
    public class WebServiceTests
    {
        /// <summary>
        /// Injected fixture providing the shared connector, the server URLs and helpers for queuing
        /// commands and counting requests.
        /// </summary>
        private readonly ConnectorFixture f;

        public WebServiceTests(ConnectorFixture fixture)
        {
            f = fixture;
        }

        [Fact]
        public void SwitchDeliversTheWebServiceUrl()
        {
            try
            {
                // The switch is expected to move user "moved" to another service path, so
                // WebServiceURL becomes BaseUrl + "Moved/OpenCTI.asmx/".
                new Connector(f.SwitchUrl, f.Url, "moved", "pw", "1.0.0.0", "10", 1, "", "", "");
                Assert.Equal(f.BaseUrl + "Moved/OpenCTI.asmx/", Connector.WebServiceURL);
                // The resolved URL must also be stored as OCTIURL in the profile, checked both
                // with and without the extra flag.
                Assert.Equal(Connector.WebServiceURL, TestEnv.UserValue("OCTIURL"));
                Assert.Equal(Connector.WebServiceURL, TestEnv.UserValue("OCTIURL", true));
                Registry.CurrentUser.OpenSubKey(TestEnv.Profile, true).DeleteValue("OCTIURL");
                // With OCTIURL removed, the base service builds its URL from the value "77" it was
                // given.
                Assert.Equal("https://octi.example/OpenCTIWebService77/OpenCTI.asmx/", new DALRIVIKBaseService("77", null, null, null).OCTIURL);
                // Puts OCTIURL back so the profile matches the connector again.
                Registry.SetValue(@"HKEY_CURRENT_USER\" + TestEnv.Profile, "OCTIURL", Connector.WebServiceURL);

                new Connector(f.SwitchUrl, f.Url, "nobody", "pw", "1.0.0.0", "10", 1, "", "", "");
                // A user the switch does not redirect keeps the fallback URL passed as the second
                // argument.
                Assert.Equal(f.Url, Connector.WebServiceURL);

                Registry.SetValue(@"HKEY_CURRENT_USER\" + TestEnv.Profile, "OCTIC", 1);
                new Connector(f.SwitchUrl, f.Url, "cloud", "pw", "1.0.0.0", "10", 1, "", "", "");
                // With OCTIC set to 1, user "cloud" resolves to an empty URL.
                Assert.Equal("", Connector.WebServiceURL);
            }
            finally
            {
                // Passing false means no exception if OCTIC is missing, so cleanup also works when
                // an assertion failed before it was set.
                Registry.CurrentUser.OpenSubKey(TestEnv.Profile, true).DeleteValue("OCTIC", false);
                // The constructor changes the static WebServiceURL, so the connector is rebuilt
                // for "agent" to restore the state the other tests rely on.
                new Connector(f.SwitchUrl, f.Url, "agent", "pw", "1.0.0.0", "10", 1, "", "", "");
            }
            Assert.Equal(f.Url, Connector.WebServiceURL);
        }

        [Fact]
        public void SettingsAreReadAndSyncedIntoTheProfile()
        {
            Assert.Null(WSCom.readSettings(f.Url, "agent", "wrong", 5000, "10"));
            Assert.Equal("200", TestEnv.UserValue("OCTIWSPollInterval", true));
            Assert.Equal("1", TestEnv.UserValue("CallerIDOwnerTel", true));
            Assert.Equal("5", TestEnv.UserValue("ExternalMinLen", true));
            Assert.Equal("0", TestEnv.UserValue("PresetIn", true));
            Assert.Equal("0", TestEnv.UserValue("PresetOut", true));
            Assert.Equal("2", TestEnv.UserValue("PresetMode", true));
            Assert.Equal("1", TestEnv.UserValue("RestartDALRIVIK"));
            Assert.Equal("0", DALRIVIKBaseService.addPrefixInbound);
            Assert.Equal("49", DALRIVIKPhoneNumber.LocalCountryCode);
            Assert.Equal("0", DALRIVIKPhoneNumber.LocalLongDistRule);
            // The measured offset to the local test server must stay under five seconds.
            Assert.True(Connector.ServerDelta.Duration() < TimeSpan.FromSeconds(5));
        }

        [Fact]
        public void CountryCodeFallsBackToTheRegistry()
        {
            // Regional country code that user "local" is expected to fall back to.
            Registry.SetValue(@"HKEY_CURRENT_USER\Control Panel\International", "iCountry", "43");
            // Kept so the finally block can wait until a new settings object replaces it.
            var settings = Connector.Settings;
            try
            {
                Connector.WebServiceUser = "local";
                Connector.WebServicePassword = "pw";
                // Queuing perform=7 for "local" makes the polling connector re-read settings as
                // that user.
                TestEnv.Get(f.BaseUrl + "AddCommand?participantId=local&perform=7");
                Assert.True(TestEnv.WaitUntil(() => DALRIVIKPhoneNumber.LocalCountryCode == "43"));
            }
            finally
            {
                Connector.WebServiceUser = "agent";
                f.AddCommand("perform=7");
                // Waits for both a fresh settings object and the fixture's country code 49, so
                // later tests start from the agent's settings.
                Assert.True(TestEnv.WaitUntil(() => Connector.Settings != settings && DALRIVIKPhoneNumber.LocalCountryCode == "49"));
            }
        }

        [Fact]
        public void SoftphoneModePinsTheDialingOptions()
        {
            Registry.SetValue(@"HKEY_CURRENT_USER\" + TestEnv.Profile, "UseDialingOptionsForInbound", "1");
            // Preset values that the softphone settings are expected to override.
            Registry.SetValue(@"HKEY_CURRENT_USER\" + TestEnv.Profile, "RestartDALRIVIK", "0");
            var settings = WSCom.readSettings(f.Url, "softphone", "pw", 5000, "10");
            // Syncing the softphone settings must clear ExternalDigit and the inbound prefix, set
            // UseDialingOptionsForInbound to 0 and flag a restart.
            Assert.True(f.Connector.dalrivikBaseService.syncSettingsWithDALRIVIKRegistry(settings));
            Assert.Equal("", TestEnv.UserValue("ExternalDigit", true));
            Assert.Equal("0", TestEnv.UserValue("UseDialingOptionsForInbound", true));
            Assert.Equal("1", TestEnv.UserValue("RestartDALRIVIK"));
            Assert.Equal("", DALRIVIKBaseService.addPrefixInbound);
            // Syncing the fixture's own settings again restores the inbound prefix 0 for later
            // tests.
            Assert.True(f.Connector.dalrivikBaseService.syncSettingsWithDALRIVIKRegistry(Connector.Settings));
            Assert.Equal("0", DALRIVIKBaseService.addPrefixInbound);
        }

        [Fact]
        public void CommandsAreReadHandledOnceAndNotWhenObsolete()
        {
            var settings = Connector.Settings;
            int updates = f.Count("UpdateStatus");
            f.AddCommand("perform=7");
            Assert.True(TestEnv.WaitUntil(() => Connector.Settings != settings));
            Assert.True(TestEnv.WaitUntil(() => f.Count("UpdateStatus") > updates));

            settings = Connector.Settings;
            // A nextPoll of long.MaxValue holds polling off, and the 600 ms pause lets a poll
            // already running finish before reads are counted.
            Connector.nextPoll = long.MaxValue;
            Thread.Sleep(600);
            int reads = f.Count("ReadCommands");
            // The id is entered as handled before the server delivers it, so the command must be
            // read but not run again, and Settings must stay the same object.
            Connector.Commands.AddToList(new OpenCTICommand { CommandId = int.Parse(f.AddCommand("perform=7")) });
            Connector.nextPoll = 0;
            // More than one further read makes sure the poll that fetched the command has
            // completed.
            Assert.True(TestEnv.WaitUntil(() => f.Count("ReadCommands") > reads + 1));
            Assert.Same(settings, Connector.Settings);

            // Shifting the server time offset by a minute makes the next queued command count as
            // obsolete, so it is read but not executed.
            Connector.ServerDelta = TimeSpan.FromMinutes(-1);
            try
            {
                reads = f.Count("ReadCommands");
                f.AddCommand("perform=7");
                Assert.True(TestEnv.WaitUntil(() => f.Count("ReadCommands") > reads + 1));
                Assert.Same(settings, Connector.Settings);
            }
            finally
            {
                Connector.ServerDelta = TimeSpan.Zero;
            }

            // With a 3000 ms interval, at most one read may fall within the 2000 ms window; the
            // 600 ms pause first lets a poll still scheduled under the old interval pass.
            f.Connector.dalrivikBaseService.OCTIWSPollInterval = 3000;
            Thread.Sleep(600);
            reads = f.Count("ReadCommands");
            Thread.Sleep(2000);
            Assert.True(f.Count("ReadCommands") - reads <= 1);
            // Restores the 200 ms interval the other tests expect.
            f.Connector.dalrivikBaseService.OCTIWSPollInterval = 200;
        }

        [Fact]
        public void StatusCarriesTheActionsAndTheVersion()
        {
            string callId = f.Ring("301112222");
            Assert.True(f.WaitForPerform(callId, 10));
            Assert.True(TestEnv.WaitUntil(() => TestEnv.Get(f.BaseUrl + "ReadStatus?participantId=agent").Contains("\"CallId\":\"" + callId + "\"")));
            string status = TestEnv.Get(f.BaseUrl + "ReadStatus?participantId=agent");
            Assert.Contains("\"OCTISettings\":{\"OCTIVersion\":", status);
            // The status must carry the rung number with a leading 0 added.
            Assert.Contains("\"Number\":\"0301112222\"", status);
            // Hangs up and waits until the connector has handled the end of the call, so no call
            // is left open for later tests.
            f.Phone.Send("hangup " + callId);
            Assert.True(f.WaitForPerform(callId, 50));
        }

        [Fact]
        public void CallHistoryReachesTheServer()
        {
            // A number in international form with spaces must come back from the history
            // unchanged.
            var call = new OpenCTIObject_Call { CallId = "4711", CallDirection = 2, DialedNumber = new OpenCTIObject_Number { Number = "+49 30 1234" } };
            Assert.True(WSCom.updateCallHistory(call, f.Url, "agent", 5000));
            string history = TestEnv.Get(f.BaseUrl + "ReadCallHistory?participantId=agent");
            Assert.Contains("\"CallId\":\"4711\"", history);
            Assert.Contains("\"Number\":\"+49 30 1234\"", history);
        }
    }
}
