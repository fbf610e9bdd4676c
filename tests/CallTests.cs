/*
 * Drives the connector end to end through a shared ConnectorFixture. The phone simulation rings,
 * answers, holds and hangs up calls, and commands are queued as query strings. After each step a
 * test waits, via WaitForPerform, for the call's action to reach a given value. All tests in the
 * "connector" collection share one connector and run one after another, so each test uses its own
 * caller numbers to keep calls apart. Some checks read the connector's private static state by
 * reflection, or call services directly.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using OpenCTILibrary.Domain.Aggregates;
using OpenCTILibrary.Domain.Entities;
using PelreRel.Domain.Aggregates;
using PelreRel.Domain.Entities;
using PelreRel.Domain.Services;
using Xunit;
using Connector = PelreRel.CDCOCTI;

namespace CDCOCTI.Tests
{
    [Collection("connector")]
    public class CallTests
    {
        private readonly ConnectorFixture f;

        public CallTests(ConnectorFixture fixture)
        {
            f = fixture;
        }

        /// <summary>
        /// Rings the number, answers on the phone side and waits for 20, then returns the call id
        /// for tests that start from an answered call.
        /// </summary>
        private string Answered(string number)
        {
            string id = f.Ring(number);
            f.Phone.Send("answer " + id);
            Assert.True(f.WaitForPerform(id, 20));
            return id;
        }

        private string Dialed(string number, string query = "")
        {
            // Queues a dial command and takes the call id from the phone's MakeCall log line, the
            // text after "result="; the optional query appends object fields to the command.
            f.AddCommand("perform=1&number=" + number + query);
            string result = "command MakeCall(" + number + ", ): result=";
            Assert.True(f.Phone.WaitFor(result));
            return f.Phone.Lines.First(l => l.StartsWith(result)).Substring(result.Length);
        }

        private static EndedCalls Ended
        {
            // Reads the connector's private static endedCalls field by reflection so that tests
            // can inspect ended calls and age them; if that field is renamed, GetField returns
            // null and this throws NullReferenceException.
            get { return (EndedCalls)typeof(Connector).GetField("endedCalls", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null); }
        }

        [Fact]
        public void InboundCallIsFollowedThroughItsStates()
        {
            string id = f.Ring("301234567");
            Assert.True(f.WaitForPerform(id, 10));
            var call = Connector.getActionByCallID(id).Call;
            Assert.Equal(1, call.CallDirection);
            // Rung as 301234567, the caller number is expected with a leading 0 added, the local
            // number unchanged and country code 49.
            Assert.Equal("0301234567", call.CallerNumber.Number);
            Assert.Equal("301234567", call.CallerNumber.LocalNumber);
            Assert.Equal("49", call.CallerNumber.CountryCode);
            Assert.Equal("200", call.DialedNumber.Number);
            Assert.Equal("false", call.Params["IsInternal"]);
            // The MirageCallId param starts with the call id and the caller number, each followed
            // by a hyphen, and more text comes after them.
            Assert.StartsWith(id + "-0301234567-", call.Params["MirageCallId"]);
            f.Phone.Send("answer " + id);
            Assert.True(f.WaitForPerform(id, 20));
            f.Phone.Send("hold " + id);
            Assert.True(f.WaitForPerform(id, 40));
            f.Phone.Send("hangup " + id);
            Assert.True(f.WaitForPerform(id, 50));
            Assert.Contains(Ended.ToArray(), e => e.callId == id);
        }

        [Fact]
        public void EndedCallLeavesTheActionsAfterAMinute()
        {
            string id = Answered("301230001");
            f.Phone.Send("hangup " + id);
            Assert.True(f.WaitForPerform(id, 50));
            var call = Connector.getActionByCallID(id).Call;
            // Back-dating the end by 61 seconds makes the removal that is due a minute after
            // hangup happen now, without a real wait.
            Ended.First(e => e.callId == id).callEnded = DateTime.Now.AddSeconds(-61);
            Assert.True(TestEnv.WaitUntil(() => Connector.getActionByCallID(id) == null));
            Assert.True(call.Historicised);
        }

        [Fact]
        public void DialCommandCallsOutOnceAndFollowsTheCall()
        {
            string id = Dialed("0891234", "&objectId=003XYZ&objectName=Anna&objectType=Contact");
            Assert.True(f.WaitForPerform(id, 10));
            var call = Connector.getActionByCallID(id).Call;
            Assert.Equal(2, call.CallDirection);
            // The objectId from the query becomes WhoId, and WhatId stays null.
            Assert.Equal("003XYZ", call.WhoId);
            Assert.Null(call.WhatId);
            f.Phone.Send("answer " + id);
            Assert.True(f.WaitForPerform(id, 20));
            Assert.Equal("891234", Connector.getActionByCallID(id).Call.DialedNumber.LocalNumber);

            // The read count lets the test wait until the repeated dial has certainly been read,
            // and the single MakeCall line checked below shows it placed no second call.
            int reads = f.Count("ReadCommands");
            f.AddCommand("perform=1&number=0891234");
            Assert.True(TestEnv.WaitUntil(() => f.Count("ReadCommands") > reads + 1));
            // Even this service, built with fresh EndedCalls and SwitchedCallIds, leaves exactly
            // one MakeCall line for the number.
            var guardless = new DALRIVIKBaseService("10", new EndedCalls(), null, new SwitchedCallIds());
            guardless.processCommand(new OpenCTICommand { Perform = 1, Number = "0891234" });
            Assert.Single(f.Phone.Lines, l => l.StartsWith("command MakeCall(0891234"));
        }

        [Fact]
        public void SwitchedCallIdIsMatchedByNumber()
        {
            string id = Dialed("0897000111");
            Assert.True(f.WaitForPerform(id, 10));
            string file = Path.Combine(TestEnv.AppData, "DALRIVIK", "DALRIVIKCalls.xml");
            // The file is written under a temporary name and moved into place only after the
            // existing file is gone, so the whole content appears at once.
            File.WriteAllText(file + ".tmp", "<DALRIVIK><CALL_0001><hTapiCall>5555</hTapiCall><JobMode>2</JobMode><JobState>2</JobState>"
                + "<ForeignTel>0897000111</ForeignTel><OwnerTel>200</OwnerTel></CALL_0001></DALRIVIK>");
            Assert.True(TestEnv.WaitUntil(() => !File.Exists(file)));
            File.Move(file + ".tmp", file);
            Assert.True(f.WaitForPerform(id, 20));
            // The call keeps its original id and no action exists for handle 5555, yet the
            // commands that follow for the old id go out with 5555.
            Assert.Null(Connector.getActionByCallID("5555"));
            f.AddCommand("perform=2&callId=" + id);
            Assert.True(f.Phone.WaitFor("command HoldCall(5555, )"));
            Assert.True(f.WaitForPerform(id, 40));
            f.AddCommand("perform=3&callId=" + id);
            Assert.True(f.Phone.WaitFor("command UnHoldCall(5555, )"));
            f.AddCommand("perform=4&callId=" + id);
            Assert.True(f.Phone.WaitFor("command DropCall(5555, )"));
            Assert.True(f.WaitForPerform(id, 50));

            var anonymous = new OpenCTIObject_Action { Call = new OpenCTIObject_Call { CallId = "6001", CallDirection = 1, CallerNumber = new OpenCTIObject_Number { Number = "", LocalNumber = "" } } };
            var other = new DALRIVIKCall { hTapiCall = 6002, JobMode = 1, ForeignTel = "anonymous" };
            // A call whose caller number is empty is not matched to a call whose ForeignTel is
            // "anonymous", so checkForCallIdSwitch returns null.
            Assert.Null(f.Connector.dalrivikBaseService.dalrivikSwitchedCallIdService.checkForCallIdSwitch(other, new OpenCTIObject_Actions { anonymous }, new SwitchedCallIds()));
        }

        [Fact]
        public void AnswerCommandAnswersAndUnholds()
        {
            string id = f.Ring("301239001");
            // perform=3 answers a ringing call, and further down the same code unholds a held
            // call, as the two logged commands show.
            f.AddCommand("perform=3&callId=" + id);
            Assert.True(f.Phone.WaitFor("command AnswerCall(" + id + ", ): result=1"));
            Assert.True(f.WaitForPerform(id, 20));
            f.Phone.Send("hold " + id);
            Assert.True(f.WaitForPerform(id, 40));
            f.AddCommand("perform=3&callId=" + id);
            Assert.True(f.Phone.WaitFor("command UnHoldCall(" + id + ", ): result=1"));
            Assert.True(f.WaitForPerform(id, 20));
        }

        [Fact]
        public void HangupCommandDropsTheCall()
        {
            string id = Answered("301239002");
            f.AddCommand("perform=4&callId=" + id);
            Assert.True(f.Phone.WaitFor("command DropCall(" + id + ", ): result=1"));
            Assert.True(f.WaitForPerform(id, 50));
        }

        [Fact]
        public void HoldCommandHoldsTheCall()
        {
            string id = Answered("301239003");
            f.AddCommand("perform=2&callId=" + id);
            Assert.True(f.Phone.WaitFor("command HoldCall(" + id + ", ): result=1"));
            Assert.True(f.WaitForPerform(id, 40));
        }

        [Fact]
        public void TransferCommandsHandTheCallOn()
        {
            var service = f.Connector.dalrivikBaseService;
            string id = Answered("301239004");
            Assert.True(service.processCommand(new OpenCTICommand { Perform = 5, CallId = id, Number = "300" }));
            Assert.True(f.WaitForPerform(id, 40));
            Assert.True(service.processCommand(new OpenCTICommand { Perform = 9, CallId = id }));
            Assert.True(f.WaitForPerform(id, 50));
            Assert.False(service.processCommand(new OpenCTICommand { Perform = 9, CallId = id }));

            string blind = Answered("301239005");
            Assert.True(service.processCommand(new OpenCTICommand { Perform = 8, CallId = blind, Number = "300" }));
            Assert.True(f.Phone.WaitFor("command BlindTransfer(" + blind + ", 300): result=1"));
            Assert.True(f.WaitForPerform(blind, 50));
        }

        [Fact]
        public void TerminateCommandRemovesTheCall()
        {
            string id = Answered("301239006");
            f.AddCommand("perform=6&callId=" + id);
            // perform=6 removes the action without any hangup from the phone.
            Assert.True(TestEnv.WaitUntil(() => Connector.getActionByCallID(id) == null));
        }
    }
}
