/*
 * Tests of low-level helpers: the library's own base-64 text coding, padding and key-based
 * encryption, SQL literals for dates, strings and floats, and reading a call from an XML node with
 * lenient parsing of numbers and yes/no words.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Xml;
using PelteLin.NET;
using PelreRel.Domain.Entities;
using Xunit;

namespace CDCOCTI.Tests
{
    public class PelteLinTests
    {
        [Fact]
        public void PelteLin64EncodesAndPadsLongIntegers()
        {
            Assert.Equal("Hé!~", PelteLin64.decode64(PelteLin64.encode64("Hé!~")));
            // é survives the round trip but € comes back as "?", so the coding keeps one byte per
            // character.
            Assert.Equal("?", PelteLin64.decode64(PelteLin64.encode64("€")));
            // The single byte 0x48 encodes as "I0", with no padding; standard Base64 would give
            // "SA==".
            Assert.Equal("I0", PelteLin64.encode64(new byte[] { 0x48 }));
            // The result is padded with leading "0" to the width of 4, so 74 gives "001A", and the
            // reverse call reads it back as 74.
            Assert.Equal("001A", PelteLin64.getLongIntAsBase64(74, 4));
            Assert.Equal(74, PelteLin64.getBase64AsLongInt("001A"));
            string secret = PelteLin64.encryptBase64("Hallo0815", "Key-42");
            Assert.NotEqual("Hallo0815", secret);
            Assert.Equal("Hallo0815", PelteLin64.decryptBase64(secret, "Key-42"));
        }

        [Fact]
        public void SqlLiteralsOfDatesAndIsoStrings()
        {
            var dbp = new SJDBProperty("MSSQL", "Data Source=127.0.0.1");
            var dt = new DateTime(2002, 3, 18, 18, 5, 50);
            Assert.Equal("'2002-03-18 18:05:50.000'", dbp.getSQLTimestamp(dt));
            Assert.Equal("'2002-03-18'", dbp.getSQLDate(dt));
            // An ISO date-time becomes a convert call with only its date part; a text not in ISO
            // form becomes NULL.
            Assert.Equal("convert(datetime, '2002-03-18', 102)", SWUtilDB.asSQLDateinQuery("2002-03-18T18:05:50"));
            Assert.Equal("NULL", SWUtilDB.asSQLDateinQuery("18.03.2002"));
            // The string is cut to 3 characters before quoting, so "ab'" becomes 'ab''' with its
            // quote doubled.
            Assert.Equal("'ab'''", SWUtilDB.asSQLString("ab'c", 3));
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            // German culture uses a comma as its decimal separator, and the SQL literal must still
            // use a point; the culture is restored in finally.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                Assert.Equal("1.5", dbp.getSQLFloat(1.5f));
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void CallNodeNumbersAndYesWords()
        {
            var doc = new XmlDocument();
            // hTapiCall has spaces around 12, JobMode holds no number, and bIsInternalCall holds
            // "Ja".
            doc.LoadXml("<CALL_0001><hTapiCall> 12 </hTapiCall><JobMode>x</JobMode><bIsInternalCall>Ja</bIsInternalCall></CALL_0001>");
            var call = new DALRIVIKCall();
            Assert.True(call.readFromXMLNode(doc.DocumentElement));
            // Surrounding spaces are trimmed, a JobMode that does not parse reads as 0, and "Ja"
            // counts as true.
            Assert.Equal(12, call.hTapiCall);
            Assert.Equal(0, call.JobMode);
            Assert.True(call.IsInternalCall);
            doc.DocumentElement.SelectSingleNode("bIsInternalCall").InnerText = "nein";
            call.readFromXMLNode(doc.DocumentElement);
            // "nein" reads as false.
            Assert.False(call.IsInternalCall);
        }
    }
}
