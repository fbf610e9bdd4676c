using System;
using System.IO;
using System.Linq;
using OpenCTILibrary.Domain.Entities;
using PelreRel;
using Xunit;

namespace CDCOCTI.Tests
{
    /// <summary>
    /// One running connector in the test process (its tick timer exists once per process), against
    /// the web-service stand-in and the phone client stand-in; it stops when the stand-in ends.
    /// </summary>
    public sealed class ConnectorFixture : IDisposable
    {
        public readonly string BaseUrl;
        public readonly string Url;
        public readonly string SwitchUrl;
        public readonly Running Web;
        public readonly Running Phone;
        public readonly PelreRel.CDCOCTI Connector;

        public ConnectorFixture()
        {
            BaseUrl = "http://127.0.0.1:" + TestEnv.FreePort() + "/";
            Url = BaseUrl + "OpenCTIWebService/OpenCTI.asmx/";
            SwitchUrl = BaseUrl + "CTISwitch/CTISwitch.asmx/";
            string data = Path.Combine(TestEnv.Home, "participants.json");
            File.WriteAllText(data, File.ReadAllText(Path.Combine(TestEnv.Data, "participants.json")).Replace("{URL}", BaseUrl));
            Web = new Running("OCTIWebService.exe", BaseUrl + " \"" + data + "\"");
            Assert.True(Web.WaitFor("listening"));
            Phone = new Running("DALRIVIK", "200");
            Assert.True(Phone.WaitFor("ready"));
            // The tick adds the entry assembly's version, and the test host has no entry assembly:
            // the version is set beforehand here (the end-to-end test sees the program add it).
            PelreRel.CDCOCTI.OpenCTIObject.Head.OCTISettings["OCTIVersion"] = "1.0.0.0";
            Connector = new PelreRel.CDCOCTI(SwitchUrl, Url, "agent", "pw", "1.0.0.0", "10", 1, "", "", "");
            Assert.True(TestEnv.WaitUntil(() => PelreRel.CDCOCTI.Settings != null));
        }

        /// <summary>
        /// Queues a command at the stand-in as the CRM does; returns its CommandId.
        /// </summary>
        public string AddCommand(string query)
        {
            string answer = TestEnv.Get(BaseUrl + "AddCommand?participantId=agent&" + query);
            return answer.Substring(5, answer.Length - 7);
        }

        /// <summary>
        /// Lets an inbound call ring at the phone client stand-in; returns its call id.
        /// </summary>
        public string Ring(string number)
        {
            Phone.Send("ring " + number);
            Assert.True(Phone.WaitFor("rings from " + number));
            return Phone.Lines.Last(l => l.EndsWith("rings from " + number)).Split(' ')[1];
        }

        public bool WaitForPerform(string callId, int perform)
        {
            return TestEnv.WaitUntil(() => PelreRel.CDCOCTI.getActionByCallID(callId) != null && PelreRel.CDCOCTI.getActionByCallID(callId).Perform == perform);
        }

        public int Count(string text)
        {
            return Web.Lines.Count(l => l.Contains(text));
        }

        public void Dispose()
        {
            Phone.Dispose();
            TestEnv.WaitUntil(() => Connector.doStopMe, 15000);
            Web.Dispose();
        }
    }

    [CollectionDefinition("connector")]
    public class ConnectorCollection : ICollectionFixture<ConnectorFixture>
    {
    }
}
