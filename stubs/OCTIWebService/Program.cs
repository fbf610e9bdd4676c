// Stand-in for the CRM's OpenCTI telephony web service and for the switch service (GtAdU) that
// tells each participant the URL of its web service. A small working replacement for running and
// testing the connector here, worked out from WSCom's calls; not the real service.
// Usage: OCTIWebService.exe <listen URL, e.g. http://127.0.0.1:8090/> [participants file]
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace OCTIWebService
{
    /// <summary>
    /// Answers one HTTP request at a time. It picks the call by the last segment of the path and
    /// the participant by the participantId query value, and wraps every reply as JSONP in the
    /// callback parameter, or in temp when none is given. Participants are read once at start from
    /// a JSON file. Queued commands, statuses and call histories are kept only in memory under one
    /// lock, so a restart loses them. ReadCommands returns a participant's queue and empties it, so
    /// each command is read once.
    /// </summary>
    public class Participant
    {
        public string ParticipantId { get; set; }
        public string Password { get; set; }
        public string URL { get; set; }
        public List<Dictionary<string, string>> Settings { get; set; }
    }

    public static class Program
    {
        private const string VERSION = "OCTIWebService stand-in 1.0";
        private static readonly JavaScriptSerializer json = new JavaScriptSerializer();
        private static readonly object sync = new object();
        private static List<Participant> participants;
        private static readonly Dictionary<string, List<Dictionary<string, object>>> commands = new Dictionary<string, List<Dictionary<string, object>>>();
        private static readonly Dictionary<string, string> status = new Dictionary<string, string>();
        private static readonly Dictionary<string, List<string>> callHistory = new Dictionary<string, List<string>>();
        private static int lastCommandId = 0;

        public static void Main(string[] args)
        {
            string file = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "participants.json");
            json.MaxJsonLength = int.MaxValue;
            participants = json.Deserialize<List<Participant>>(File.ReadAllText(file));
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(args[0]);
            listener.Start();
            Console.WriteLine("OCTIWebService listening on " + args[0] + " for " + participants.Count + " participants");
            while (true)
            {
                HttpListenerContext ctx = listener.GetContext();
                string method = ctx.Request.Url.AbsolutePath.Split('/').Last();
                NameValueCollection q = ctx.Request.QueryString;
                Console.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " " + method + ctx.Request.Url.Query);
                string callback = string.IsNullOrEmpty(q["callback"]) ? "temp" : q["callback"];
                string answer;
                lock (sync)
                {
                    answer = Answer(method, q);
                }
                byte[] body = Encoding.UTF8.GetBytes(callback + "(" + answer + ");");
                ctx.Response.ContentType = "application/javascript; charset=utf-8";
                ctx.Response.ContentLength64 = body.Length;
                ctx.Response.OutputStream.Write(body, 0, body.Length);
                ctx.Response.Close();
            }
        }

        private static string Error(string text)
        {
            return "{ \"result\": false, \"error\": " + json.Serialize(text) + " }";
        }

        private static List<T> ListOf<T>(Dictionary<string, List<T>> lists, string participantId)
        {
            if (!lists.ContainsKey(participantId))
            {
                lists[participantId] = new List<T>();
            }
            return lists[participantId];
        }

        private static string Answer(string method, NameValueCollection q)
        {
            string id = q["participantId"] ?? "";
            Participant p = participants.FirstOrDefault(x => x.ParticipantId == id);
            switch (method)
            {
                case "Version":
                    return json.Serialize(VERSION);
                case "GtAdU":
                    return p == null ? "null" : json.Serialize(p.URL);
                case "ReadSettings":
                case "ReadCommands":
                    if (p == null || p.Password != q["password"])
                    {
                        return Error("unknown participant or wrong password");
                    }
                    if (method == "ReadSettings")
                    {
                        var settings = new List<Dictionary<string, string>>(p.Settings);
                        settings.Add(new Dictionary<string, string> { { "Key", "servertimestamp" }, { "Value", DateTime.Now.ToString("s") } });
                        return json.Serialize(settings);
                    }
                    var queued = ListOf(commands, id);
                    string answer = json.Serialize(queued);
                    queued.Clear();
                    return answer;
                case "AddCommand":
                    var command = new Dictionary<string, object>();
                    command["CommandId"] = ++lastCommandId;
                    command["Perform"] = int.Parse(q["perform"] ?? "0");
                    command["Number"] = q["number"] ?? "";
                    command["ObjectId"] = q["objectId"] ?? "";
                    command["ObjectName"] = q["objectName"] ?? "";
                    command["ObjectType"] = q["objectType"] ?? "";
                    command["CallId"] = q["callId"] ?? "";
                    command["Created"] = DateTime.Now.ToString("s");
                    command["Params"] = new Dictionary<string, string>();
                    ListOf(commands, id).Add(command);
                    return lastCommandId.ToString();
                case "UpdateStatus":
                    // WSCom sends "+" as %2B inside obj.
                    status[id] = (q["obj"] ?? "").Replace("%2B", "+");
                    return "true";
                case "UpdateCallHistory":
                    ListOf(callHistory, id).Add(q["obj"] ?? "");
                    return "true";
                case "ReadStatus":
                    return status.ContainsKey(id) ? status[id] : "null";
                case "ReadCallHistory":
                    return "[" + string.Join(",", ListOf(callHistory, id)) + "]";
                default:
                    return Error("unknown call " + method);
            }
        }
    }
}
