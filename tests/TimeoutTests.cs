/*
 * Checks that one read timeout is tolerated, but a second one in a row makes the connector write a
 * restart line into DALRIVIKTerminate.txt in the test binary folder. A local loopback server
 * answers the first request with a minimal 200 response. It then accepts every later connection
 * and never replies, so each later readCommands call runs into its timeout.
 */
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using PelreRel.Impl;
using Xunit;

namespace CDCOCTI.Tests
{
    public class TimeoutTests
    {
        [Fact]
        public void TwoTimeoutsInARowRestartTheConnector()
        {
            string said = Path.Combine(TestEnv.Bin, "DALRIVIKTerminate.txt");
            // Removes output left by an earlier run, so the existence checks below reflect only
            // this run.
            File.Delete(said);
            // a server that answers the first request and then keeps every connection silent
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // Accepted sockets stay referenced in this list, which keeps them open without any
            // reply.
            var silent = new List<TcpClient>();
            new Thread(() =>
            {
                // The Content-Length of 9 matches the nine body bytes, and Connection: close ends
                // the exchange after them.
                byte[] answer = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 9\r\nConnection: close\r\n\r\ntemp([]);");
                using (TcpClient first = listener.AcceptTcpClient())
                {
                    // Reads and discards up to 4096 bytes of the request before answering.
                    first.GetStream().Read(new byte[4096], 0, 4096);
                    first.GetStream().Write(answer, 0, answer.Length);
                }
                while (true)
                {
                    silent.Add(listener.AcceptTcpClient());
                }
            }) { IsBackground = true }.Start();
            // Port 0 let the system pick a free port, so the URL is built from the port actually
            // bound.
            string url = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/";
            try
            {
                Assert.NotNull(WSCom.readCommands(url, "agent", "pw", 2000));
                Assert.Null(WSCom.readCommands(url, "agent", "pw", 300));
                // A single timeout must not trigger the restart yet.
                Assert.False(File.Exists(said));
                Assert.Null(WSCom.readCommands(url, "agent", "pw", 300));
                // The restart line is expected only after the second consecutive timeout, and it
                // is polled for rather than checked once.
                Assert.True(TestEnv.WaitUntil(() => File.ReadAllText(said).Contains("DALRIVIKTerminate /restartocti")));
            }
            finally
            {
                listener.Stop();
            }
        }
    }
}
