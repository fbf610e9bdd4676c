// Plain stand-in for DALRIVIKTerminate.exe, the phone client's restart helper that the connector
// starts after repeated web-service time-outs. It only says what it was asked, on its console and
// in DALRIVIKTerminate.txt beside it; it restarts nothing.
using System;
using System.IO;

namespace DALRIVIKTerminate
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            string line = DateTime.Now.ToString("s") + " DALRIVIKTerminate " + string.Join(" ", args);
            Console.WriteLine(line);
            File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DALRIVIKTerminate.txt"), line + Environment.NewLine);
        }
    }
}
