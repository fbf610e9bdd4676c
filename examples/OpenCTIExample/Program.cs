// Example: OpenCTILibrary used as a caller would: the query services, the obsolete commands and the
// JSON form of the call model.
using System;
using System.Web.Script.Serialization;
using OpenCTILibrary.Domain.Aggregates;
using OpenCTILibrary.Domain.Entities;
using OpenCTILibrary.Domain.Services;
using OpenCTILibrary.Impl;

namespace OpenCTIExample
{
    public static class Program
    {
        /// <summary>
        /// Builds a call that exists only in memory, with CallDirection 1, which is
        /// CallDirection.incomingCall.
        /// </summary>
        private static OpenCTIObject_Call Call(string id, string caller)
        {
            return new OpenCTIObject_Call { CallId = id, CallDirection = 1, CallerNumber = new OpenCTIObject_Number { Number = caller } };
        }

        public static void Main()
        {
            // This goes into the live OpenCTIObject, so this call is found in the actions list,
            // while 901 to 903 are found only in CallHistory.
            OpenCTIService.OpenCTIObject.Actions.Add(new OpenCTIObject_Action { Perform = 20, Call = Call("1001", "+49301234567") });
            OpenCTIService.CallHistory.Add(Call("901", "+4940111"));
            OpenCTIService.CallHistory.Add(Call("902", "+4940222"));
            OpenCTIService.CallHistory.Add(Call("903", "+4940333"));
            // 902 is not among the live actions, so getCallByID finds it on its second pass
            // through CallHistory.
            Console.WriteLine("getCallByID(902): " + OpenCTIService.getCallByID("902").SmallInfo());
            // getActionByNumber compares the whole CallerNumber.Number, so the exact string given
            // at 593 is needed to get back the action with Perform 20.
            Console.WriteLine("getActionByNumber(+49301234567): Perform " + OpenCTIService.getActionByNumber("+49301234567").Perform);
            Console.Write("getCallHistory(2):");
            // The history holds 3 calls and 3 > 2, so the loop runs i = 2, then 1, and prints 903
            // then 902, newest first.
            foreach (OpenCTIObject_Call call in OpenCTIService.getCallHistory(2))
            {
                Console.Write(" " + call.CallId);
            }
            Console.WriteLine();

            var commands = new OpenCTICommands();
            // The "s" format writes Created as yyyy-MM-ddTHH:mm:ss, thirty seconds in the past;
            // command 2 is given no Created.
            commands.Add(new OpenCTICommand { CommandId = 1, Perform = 1, Created = DateTime.Now.AddSeconds(-30).ToString("s") });
            commands.Add(new OpenCTICommand { CommandId = 2, Perform = 4 });
            OpenCTICommandService.RemoveObsolete(commands);
            // commands[0] needs at least one command left after RemoveObsolete, or the index
            // throws.
            Console.WriteLine("RemoveObsolete: " + commands.Count + " command left, id " + commands[0].CommandId);

            var serializer = new JavaScriptSerializer();
            // The converter is registered once, before Serialize and Deserialize, so both
            // directions go through the same serializer; the serialized object is the live one
            // filled at 593.
            serializer.RegisterConverters(new JavaScriptConverter[] { new OpenCTIObjectConverter() });
            string json = serializer.Serialize(OpenCTIService.OpenCTIObject);
            Console.WriteLine("OpenCTIObjectConverter: " + json);
            OpenCTIObject back = serializer.Deserialize<OpenCTIObject>(json);
            Console.WriteLine("back from JSON: " + back.getLogStr(""));
        }
    }
}
