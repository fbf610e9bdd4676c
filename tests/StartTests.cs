using System.IO;
using System.Threading;
using Xunit;

namespace CDCOCTI.Tests
{
    public class StartTests
    {
        [Fact]
        public void ConnectorStartsKeepsRunningAndLogs()
        {
            var p = TestEnv.Start("OCTI/CDCOCTI.exe", "http://127.0.0.1:9/OpenCTIWebService/OpenCTI.asmx/ someone secret");
            try
            {
                Assert.True(TestEnv.WaitForLine(p, "CDCOCTI 1.0.0.0 started..."));
                Assert.True(TestEnv.WaitForLine(p, "using URL http://127.0.0.1:9/OpenCTIWebService/OpenCTI.asmx/ for user someone"));
                Thread.Sleep(1500);
                Assert.False(p.HasExited);
                string log = Path.Combine(TestEnv.Home, "CTI Data Connector for Salesforce 5", "logs", "CDCOCTI.log");
                Assert.Contains("CDCOCTI running for user", TestEnv.ReadShared(log));
            }
            finally
            {
                TestEnv.Stop(p);
            }
        }
    }
}
