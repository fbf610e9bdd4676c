/*
 * Starts the web service, the phone client and the connector together and checks a full round
 * trip. A ring typed into the phone client must show up in the web service's status for the
 * participant. A command queued through the web service must then make the phone client place that
 * call.
 */
using System.IO;
using Xunit;

namespace CDCOCTI.Tests
{
    public class EndToEndTests
    {
        /// <summary>
        /// The three programs as the README starts them: a ring at the phone client reaches the web
        /// service's status, and a dial queued there rings at the phone client.
        /// </summary>
        [Fact]
        public void RingReachesTheServerAndDialRingsAtThePhone()
        {
            string baseUrl = "http://127.0.0.1:" + TestEnv.FreePort() + "/";
            string data = Path.Combine(TestEnv.Home, "end-to-end.json");
            // The participants file is copied with its {URL} placeholder replaced by the base URL
            // on the port just chosen, so the web service's data points at the address it really
            // listens on.
            File.WriteAllText(data, File.ReadAllText(Path.Combine(TestEnv.Data, "participants.json")).Replace("{URL}", baseUrl));
            using (var web = new Running("OCTIWebService.exe", baseUrl + " \"" + data + "\""))
            using (var phone = new Running("DALRIVIK", "200"))
            using (var connector = new Running("OCTI/CDCOCTI.exe", baseUrl + "OpenCTIWebService/OpenCTI.asmx/ agent pw"))
            {
                Assert.True(web.WaitFor("listening") && phone.WaitFor("ready"));
                // The ring is sent only after the web service has logged a ReadSettings request,
                // so the connector is already talking to it when the phone reports the call.
                Assert.True(web.WaitFor("ReadSettings"));
                phone.Send("ring 301234567");
                string status = baseUrl + "ReadStatus?participantId=agent";
                // The phone rings with 301234567 but the status is expected to carry 0301234567,
                // with the leading 0 added on the way; WaitUntil retries because the status is
                // updated by other processes.
                Assert.True(TestEnv.WaitUntil(() => TestEnv.Get(status).Contains("\"Number\":\"0301234567\"")));
                Assert.Contains("\"OCTISettings\":{\"OCTIVersion\":\"1.0.0.0\"}", TestEnv.Get(status));
                TestEnv.Get(baseUrl + "AddCommand?participantId=agent&perform=1&number=0897654321");
                // The phone client echoes the queued number as a MakeCall command; the text after
                // "result=" is not checked.
                Assert.True(phone.WaitFor("command MakeCall(0897654321, ): result="));
                Assert.True(TestEnv.WaitUntil(() => TestEnv.Get(status).Contains("\"Number\":\"0897654321\"")));
            }
        }
    }
}
