/*
 * Tests of the phone client's number handling and its file housekeeping at start. Number formats
 * depend on static local data set by setLocalData. The test that switches to country 999 therefore
 * restores 49 in finally for the tests that follow.
 */
using System;
using System.IO;
using System.Linq;
using PelreRel.Domain.Aggregates;
using PelreRel.Domain.Entities;
using PelreRel.Domain.Services;
using Xunit;

namespace CDCOCTI.Tests
{
    public class PhoneClientTests
    {
        [Fact]
        public void NumbersAreSplitByTheCountryRules()
        {
            TestEnv.Init();
            // With country 49, +49301234567 splits into country 49 and local 301234567, from which
            // the nine formats are built; formats 2, 6 and 7 escape the plus sign with a
            // backslash.
            DALRIVIKPhoneNumber.setLocalData("49");
            var n = new DALRIVIKPhoneNumber("+49301234567");
            Assert.Equal(new[] { "0049301234567", "\\+49301234567", "0301234567", "00490301234567", "0049 (0) 301234567",
                "\\+490301234567", "\\+49 (0) 301234567", "301234567", "301234567" },
                new[] { n.getFormat1(), n.getFormat2(), n.getFormat3(), n.getFormat4(), n.getFormat5(), n.getFormat6(), n.getFormat7(), n.getFormat8(), n.getFormat9() });
            var foreign = new DALRIVIKPhoneNumber("0044201234");
            // A number with 00 and another country keeps its international form as format 3.
            Assert.Equal("44", foreign.CountryCode);
            Assert.Equal("0044201234", foreign.getFormat3());
            // A national number drops its leading 0, and a short internal number stays as it is.
            Assert.Equal("301234", new DALRIVIKPhoneNumber("0301234").LocalNumber);
            Assert.Equal("200", new DALRIVIKPhoneNumber("200").LocalNumber);
            try
            {
                DALRIVIKPhoneNumber.setLocalData("999");
                // Country 999 has the same-area rule 81G from TestEnv, so 81234 loses its 81 and
                // gives 234.
                Assert.Equal("234", new DALRIVIKPhoneNumber("81234").LocalNumber);
            }
            finally
            {
                DALRIVIKPhoneNumber.setLocalData("49");
            }
        }

        [Fact]
        public void StartSetsTheCallsFileAsideAndDeletesOldOnes()
        {
            TestEnv.Init();
            string dir = Path.Combine(TestEnv.AppData, "DALRIVIK");
            Directory.CreateDirectory(dir);
            string calls = Path.Combine(dir, "DALRIVIKCalls.xml");
            File.WriteAllText(calls, "<DALRIVIK/>");
            string old = Path.Combine(dir, "DALRIVIKCalls_old.bak");
            File.WriteAllText(old, "");
            // The old file's last access is moved three days back, so RemoveOldPollFiles(1)
            // deletes it but keeps the recent .ign file.
            File.SetLastAccessTime(old, DateTime.Now.AddDays(-3));
            string recent = Path.Combine(dir, "DALRIVIKCalls_recent.ign");
            File.WriteAllText(recent, "");
            // The .ign files are counted before the service starts, so the one it adds can be told
            // apart.
            var ignored = Directory.GetFiles(dir, "*.ign").Length;

            // Constructing the service moves DALRIVIKCalls.xml aside as a new DALRIVIKCalls_*.ign
            // file.
            var service = new DALRIVIKBaseService("10", new EndedCalls(), new DialedNumbers(), new SwitchedCallIds());
            Assert.False(File.Exists(calls));
            Assert.Equal(ignored + 1, Directory.GetFiles(dir, "DALRIVIKCalls_*.ign").Length);
            Assert.True(service.RemoveOldPollFiles(1));
            Assert.False(File.Exists(old));
            Assert.True(File.Exists(recent));
        }
    }
}
