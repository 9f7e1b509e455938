// Stand-in for the manager server's "cochub" hub, not the real one: a small HttpListener server
// that speaks SignalR 2 long polling to the client, for the example and the tests.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CocHub
{
    static class CocHub
    {
        static readonly object Lock = new object();
        static readonly Dictionary<string, BlockingCollection<string>> Connections = new Dictionary<string, BlockingCollection<string>>();
        static readonly Dictionary<string, Dictionary<string, string>> Groups = new Dictionary<string, Dictionary<string, string>>();

        static void Main(string[] args)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(args[0] + "signalr/");
            listener.Start();
            Console.WriteLine("cochub at " + args[0]);
            while (true)
            {
                var context = listener.GetContext();
                new Thread(() => Serve(context)).Start();
            }
        }

        static void Serve(HttpListenerContext context)
        {
            var request = context.Request;
            string token = request.QueryString["connectionToken"], answer = "";
            try
            {
                switch (request.Url.Segments.Last())
                {
                    case "negotiate":
                        string id = Guid.NewGuid().ToString();
                        lock (Lock) Connections[id] = new BlockingCollection<string>();
                        answer = JsonConvert.SerializeObject(new { ConnectionId = id, ConnectionToken = id, ProtocolVersion = "2.1", DisconnectTimeout = 30, KeepAliveTimeout = (int?)null, TryWebSockets = false, TransportConnectTimeout = 5 });
                        break;
                    case "connect":
                        // Only long polling is served here, whereas a SignalR server also offers
                        // server-sent events, forever frame and WebSockets.
                        if (request.QueryString["transport"] != "longPolling") throw new NotSupportedException();
                        answer = "{\"C\":\"0\",\"M\":[],\"S\":1}";
                        break;
                    case "start":
                        answer = "{\"Response\":\"started\"}";
                        break;
                    case "poll":
                        answer = Poll(token);
                        break;
                    case "send":
                        // The call is read by dropping the first five characters of the body and
                        // turning '+' into spaces, with no check of the field name or of other
                        // form fields, unlike SignalR, which parses the form and reads its data
                        // field.
                        answer = Send(token, JObject.Parse(Uri.UnescapeDataString(new StreamReader(request.InputStream).ReadToEnd().Substring(5).Replace('+', ' '))));
                        break;
                    case "abort":
                        Abort(token);
                        break;
                    default:
                        throw new NotSupportedException();
                }
            }
            catch (Exception)
            {
                context.Response.StatusCode = 400;
            }
            try
            {
                var bytes = Encoding.UTF8.GetBytes(answer);
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
            catch (Exception)
            {
                // The client has gone away, e.g. a host ended without disconnecting.
            }
        }

        // Held until a message is queued for the connection, it is aborted, or 10 s pass.
        static string Poll(string id)
        {
            BlockingCollection<string> queue;
            lock (Lock) Connections.TryGetValue(id, out queue);
            var messages = new List<object>();
            string text;
            if (queue != null && queue.TryTake(out text, 10000))
            {
                do messages.Add(new { H = "cochub", M = "BroadcastMessage", A = new[] { text } });
                while (queue.TryTake(out text));
            }
            return JsonConvert.SerializeObject(new { C = "1", M = messages });
        }

        static string Send(string caller, JObject call)
        {
            string[] a = call["A"].ToObject<string[]>();
            lock (Lock)
            {
                switch (Connections.ContainsKey(caller) ? (string)call["M"] : "")
                {
                    case "GetGuid" when a.Length == 1:
                        Deliver(new[] { caller }, caller);
                        break;
                    case "SendMessageToOthers" when a.Length == 1:
                        Deliver(Connections.Keys.Where(id => id != caller), a[0]);
                        break;
                    case "SendMessageToSpecificClient" when a.Length == 2:
                        Deliver(new[] { a[0] }, a[1]);
                        break;
                    case "JoinGroup" when a.Length == 2:
                        Group(a[0])[caller] = a[1];
                        break;
                    case "LeaveGroup" when a.Length == 1:
                        Group(a[0]).Remove(caller);
                        break;
                    case "SendMessageToGroup" when a.Length == 2:
                        Deliver(Group(a[0]).Keys, a[1]);
                        break;
                    case "SendMessageToPartialGroup" when a.Length >= 2:
                        Deliver(Group(a[0]).Keys.Except(a.Skip(2)), a[1]);
                        break;
                    case "GetGroupConnectedUsers" when a.Length == 1:
                        Deliver(new[] { caller }, JsonConvert.SerializeObject(Group(a[0]).Select(user => new { Name = user.Value, Id = user.Key })));
                        break;
                    default:
                        return JsonConvert.SerializeObject(new { I = call["I"], E = "cochub has no method " + call["M"] + " of " + a.Length + " arguments for this connection" });
                }
            }
            return JsonConvert.SerializeObject(new { I = call["I"] });
        }

        static Dictionary<string, string> Group(string name)
        {
            if (!Groups.ContainsKey(name)) Groups[name] = new Dictionary<string, string>();
            return Groups[name];
        }

        static void Deliver(IEnumerable<string> ids, string text)
        {
            foreach (var id in ids.ToList())
            {
                if (Connections.ContainsKey(id)) Connections[id].Add(text);
            }
        }

        static void Abort(string id)
        {
            lock (Lock)
            {
                foreach (var group in Groups.Values) group.Remove(id);
                if (Connections.ContainsKey(id)) Connections[id].CompleteAdding();
                Connections.Remove(id);
            }
        }
    }
}
