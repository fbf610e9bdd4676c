/*
 * Starts the connector against a URL where nothing answers and checks that it keeps running and
 * writes its log. Also checks that it ends on its own once the phone client it found has gone
 * away.
 */
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace CDCOCTI.Tests
{
    public class StartTests
    {
        [Fact]
        public void ConnectorStartsKeepsRunningAndLogs()
        {
            using (var connector = new Running("OCTI/CDCOCTI.exe", "http://127.0.0.1:9/OpenCTIWebService/OpenCTI.asmx/ someone secret"))
            {
                Assert.True(connector.WaitFor("CDCOCTI 1.0.0.0 started..."));
                Assert.True(connector.WaitFor("using URL http://127.0.0.1:9/OpenCTIWebService/OpenCTI.asmx/ for user someone"));
                // The 1.5-second wait shows that the connector did not exit right after starting
                // up.
                Thread.Sleep(1500);
                Assert.False(connector.Process.HasExited);
                string log = Path.Combine(TestEnv.Home, "CTI Data Connector for Salesforce 5", "logs", "CDCOCTI.log");
                Assert.Contains("CDCOCTI running for user", TestEnv.ReadShared(log));
            }
        }

        [Fact]
        public void ConnectorEndsWhenThePhoneClientEnds()
        {
            string log = Path.Combine(TestEnv.Home, "CTI Data Connector for Salesforce 5", "logs", "CDCOCTI.log");
            string found = "has been found for the first time";
            // The log outlives single tests, so the number of earlier "found" messages is taken as
            // a baseline, and only a new one counts.
            int seen = File.Exists(log) ? Regex.Matches(TestEnv.ReadShared(log), found).Count : 0;
            using (var phone = new Running("DALRIVIK", "200"))
            using (var connector = new Running("OCTI/CDCOCTI.exe", "http://127.0.0.1:9/OpenCTIWebService/OpenCTI.asmx/ someone secret"))
            {
                Assert.True(phone.WaitFor("ready"));
                Assert.True(TestEnv.WaitUntil(() => Regex.Matches(TestEnv.ReadShared(log), found).Count > seen, 15000));
                // Killing the phone client early is harmless here: the Dispose at the end of using
                // finds it already exited.
                phone.Dispose();
                Assert.True(connector.WaitFor("CDCOCTI ended.", 15000));
            }
        }
    }
}
