/*
 * Unit tests for the connector library's helpers: named timers and counters, string cutting and
 * hashing, combo-box text handling, lookups in the static call service, removal of stale commands,
 * and a JSON round trip of the call model through a registered converter. The service test
 * replaces the static OpenCTIService state itself, so its outcome does not depend on what earlier
 * tests left there.
 */
using System;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using OpenCTILibrary.Domain.Aggregates;
using OpenCTILibrary.Domain.Entities;
using OpenCTILibrary.Domain.Services;
using OpenCTILibrary.Impl;
using PelteLin.NET;
using Xunit;

namespace CDCOCTI.Tests
{
    public class LibraryTests
    {
        [Fact]
        public void CountHelpersMeasureAndCount()
        {
            var counts = new CountHelpers();
            // An unknown timer name reports a zero duration rather than failing.
            Assert.Equal(TimeSpan.Zero, counts.GetDuration("load"));
            counts.Start("load", "rows");
            Thread.Sleep(30);
            // Split sets a mark, so the time since the last split right after it is small even
            // though about 30 ms have passed since Start.
            counts.Split("load", "half");
            Assert.True(counts.GetDurationSinceLastSplit("load") < TimeSpan.FromMilliseconds(25));
            Assert.Equal(1, counts.IncrementCounter("load", "rows"));
            // Names are matched regardless of case: "LOAD" and "Rows" continue the same counter,
            // which goes from 1 to 2.
            Assert.Equal(2, counts.IncrementCounter("LOAD", "Rows"));
            counts.End("load");
            TimeSpan duration = counts.GetDuration("load");
            Assert.True(duration >= TimeSpan.FromMilliseconds(30));
            Thread.Sleep(20);
            // After End the duration is frozen: another 20 ms of sleep leaves it unchanged.
            Assert.Equal(duration, counts.GetDuration("load"));
            // Once the timer has ended, the time since the last split reads zero.
            Assert.Equal(TimeSpan.Zero, counts.GetDurationSinceLastSplit("load"));
            counts.SetCounter("load", "rows", 10);
            Assert.Equal(10, counts.GetCounter("load", "rows"));
            // A counter of a timer that was never started reads 0.
            Assert.Equal(0, counts.GetCounter("other", "rows"));
            // Count is 2 here, after "load" was started and "other" was only read.
            Assert.Equal(2, counts.Count);
        }

        [Fact]
        public void StringExtensionsCutHashAndJoin()
        {
            Assert.Equal("Pelte", "PelteLin".Left(5));
            // A negative length makes Right take the last 3 characters, so "PelteLin" gives "Lin".
            Assert.Equal("Lin", "PelteLin".Right(-3));
            // Left with a length beyond the string returns the whole string, and Right on null
            // returns null.
            Assert.Equal("ab", "ab".Left(9));
            Assert.Null(((string)null).Right(2));
            // The digest is written as its 16 bytes in uppercase hex pairs joined by dashes.
            Assert.Equal("90-01-50-98-3C-D2-4F-B0-D6-96-3F-7D-28-E1-7F-72", "abc".MD5Hash());
            // An empty input gives an empty string rather than the digest of no bytes.
            Assert.Equal("", "".MD5Hash());
            // The separator is added only when the string on the left has text; with an empty left
            // side, only the added part remains.
            Assert.Equal("a;b", "a".AddIfNotEmpty("b", ";"));
            Assert.Equal("b", "".AddIfNotEmpty("b", ";"));
        }

        [Fact]
        public void ComboTakesANewTextAsFirstItem()
        {
            var combo = new ComboBox();
            combo.Items.AddRange(new object[] { "red", "green" });
            // A text already in the list is selected without adding an item.
            SWUtilForm.SetTextInCombo(combo, "green");
            Assert.Equal(2, combo.Items.Count);
            Assert.Equal("green", combo.Text);
            // A text not in the list is inserted at index 0, ahead of the existing items, and
            // becomes the shown text.
            SWUtilForm.SetTextInCombo(combo, "blue");
            Assert.Equal(new object[] { "blue", "red", "green" }, new object[] { combo.Items[0], combo.Items[1], combo.Items[2] });
            Assert.Equal("blue", combo.Text);
            // An empty text clears the selection and adds no item.
            SWUtilForm.SetTextInCombo(combo, "");
            Assert.Equal(-1, combo.SelectedIndex);
            Assert.Equal(3, combo.Items.Count);
        }

        /// <summary>
        /// Builds a call with only an id, CallDirection 1 and a caller number, for the service and
        /// converter tests.
        /// </summary>
        private static OpenCTIObject_Call Call(string id, string caller)
        {
            return new OpenCTIObject_Call { CallId = id, CallDirection = 1, CallerNumber = new OpenCTIObject_Number { Number = caller } };
        }

        [Fact]
        public void ServiceFindsCurrentCallsBeforeTheHistory()
        {
            // OpenCTIService keeps its current object and call history in static fields, so the
            // test replaces both before filling them.
            OpenCTIService.OpenCTIObject = new OpenCTIObject();
            OpenCTIService.CallHistory = new OpenCTIObject_Calls();
            var current = Call("7", "+4930111");
            OpenCTIService.OpenCTIObject.Actions.Add(new OpenCTIObject_Action { Perform = 20, Call = current });
            OpenCTIService.CallHistory.Add(Call("5", "+4940555"));
            OpenCTIService.CallHistory.Add(Call("6", "+4940666"));
            // With 2 calls in the history and 2 asked for, the same history object is returned
            // rather than a new list.
            Assert.Same(OpenCTIService.CallHistory, OpenCTIService.getCallHistory(2));
            OpenCTIService.CallHistory.Add(Call("7", "+4940777"));
            // getCallByID searches the current actions before the history: id 7 is in both, and
            // the call of the action wins.
            Assert.Same(current, OpenCTIService.getCallByID("7"));
            Assert.Equal("5", OpenCTIService.getCallByID("5").CallId);
            // An id found nowhere gives null.
            Assert.Null(OpenCTIService.getCallByID("8"));
            Assert.Equal(20, OpenCTIService.getActionByNumber("+4930111").Perform);
            // getActionByNumber searches only the current actions, so a number that exists only in
            // the history gives null.
            Assert.Null(OpenCTIService.getActionByNumber("+4940555"));
            OpenCTIObject_Calls newest = OpenCTIService.getCallHistory(2);
            // With 3 calls in the history and 2 asked for, a new list holds the newest two, newest
            // first: 7, then 6.
            Assert.Equal(new[] { "7", "6" }, new[] { newest[0].CallId, newest[1].CallId });
        }

        [Fact]
        public void ObsoleteCommandsAreRemoved()
        {
            var commands = new OpenCTICommands();
            commands.Add(new OpenCTICommand { CommandId = 1, Created = DateTime.Now.AddSeconds(-9).ToString("s") });
            commands.Add(new OpenCTICommand { CommandId = 2 });
            commands.Add(new OpenCTICommand { CommandId = 3, Created = DateTime.Now.AddMinutes(-5).ToString("s") });
            commands.Add(new OpenCTICommand { CommandId = 4, Created = "yesterday" });
            // Both dated commands, 9 seconds and 5 minutes old, are removed; the command without
            // Created and the one whose Created does not parse as a date stay.
            OpenCTICommandService.RemoveObsolete(commands);
            Assert.Equal(new[] { 2, 4 }, new[] { commands[0].CommandId, commands[1].CommandId });
            Assert.Equal(2, commands.Count);
        }

        [Fact]
        public void ConverterRoundTripsTheCallModel()
        {
            var obj = new OpenCTIObject();
            obj.Head.Username = "agent";
            obj.Head.DALRIVIKStatus = 1;
            obj.Head.OCTISettings.Add("OCTIVersion", "1.0.0.0");
            var call = Call("1001", "+49 30 1234");
            call.WhoId = "003XYZ";
            call.WhatId = "006ABC";
            call.IsOnTransfer = true;
            call.DialedNumber = new OpenCTIObject_Number { Number = "200", LocalNumber = "200", CountryCode = "49" };
            call.Params.Add("MirageCallId", "1001-49301234-agent");
            obj.Actions.Add(new OpenCTIObject_Action { Perform = 40, Call = call });
            var serializer = new JavaScriptSerializer();
            // The registered converter handles the types it declares, so the call model is written
            // and read by it rather than by the serializer's default mapping.
            serializer.RegisterConverters(new JavaScriptConverter[] { new OpenCTIObjectConverter() });
            string json = serializer.Serialize(obj);
            OpenCTIObject back = serializer.Deserialize<OpenCTIObject>(json);
            // Comparing getLogStr of both objects checks many fields at once; the asserts after it
            // cover the dictionaries and the nested numbers.
            Assert.Equal(obj.getLogStr("x"), back.getLogStr("x"));
            Assert.Equal("1.0.0.0", back.Head.OCTISettings["OCTIVersion"]);
            Assert.Equal("+49 30 1234", back.Actions[0].Call.CallerNumber.Number);
            Assert.Equal("49", back.Actions[0].Call.DialedNumber.CountryCode);
            Assert.Equal("1001-49301234-agent", back.Actions[0].Call.Params["MirageCallId"]);
            // Serializing the read-back object gives exactly the same JSON, so no field is lost or
            // reordered in the round trip.
            Assert.Equal(json, serializer.Serialize(back));
            // SmallInfo is built from the direction, the call id and the caller number; getLogStr
            // adds WhoId and WhatId after that text.
            Assert.Equal("incoming call 1001 from +49 30 1234", back.Actions[0].Call.SmallInfo());
            Assert.Contains("incoming call 1001 from +49 30 1234 WhoId=003XYZ WhatId=006ABC", back.Actions[0].Call.getLogStr(""));
        }
    }
}
