/*
 * Starts the database server executable for the test class on a free loopback port with a fresh
 * data folder. It waits until the server reports listening, builds the connection string and
 * creates the person table that the tests share. Dispose stops the server.
 */
using System;
using System.IO;
using PelteLin.NET;
using Xunit;

namespace CDCOCTI.Tests
{
    /// <summary>
    /// The SQL Server stand-in on a free loopback port, with its databases in a new folder.
    /// </summary>
    public sealed class DatabaseFixture : IDisposable
    {
        public readonly Running Server;
        public readonly string ConnectionString;

        public DatabaseFixture()
        {
            int port = TestEnv.FreePort();
            // The folder name carries the port, so every fixture gets a folder of its own.
            string folder = Path.Combine(TestEnv.Home, "databases-" + port);
            Server = new Running("SqlServer.exe", port + " \"" + folder + "\"");
            Assert.True(Server.WaitFor("listening"));
            ConnectionString = "Data Source=127.0.0.1," + port + ";Initial Catalog=pelte;User ID=sa;Password=pw";
            SWUtilDB.execQuery(ConnectionString, "CREATE TABLE person (id INTEGER PRIMARY KEY AUTOINCREMENT, name nvarchar(50), born datetime, score float, "
                + "amount decimal(10,2), small smallint, tiny tinyint, big bigint, n int, active bit, data varbinary)");
        }

        public void Dispose()
        {
            Server.Dispose();
        }
    }
}
