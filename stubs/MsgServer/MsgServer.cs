// Stand-in for the message server (BaseRecorder/MessageInfo) that MsgControlHelper polls, which
// can't be had here: an HttpListener on 127.0.0.1 that keeps messages and files in memory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using MessageHelper;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MsgServer
{
    public class MsgServer
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly List<E_MessageInfo> _msgs = new List<E_MessageInfo>();
        private readonly Dictionary<int, byte[]> _files = new Dictionary<int, byte[]>();
        private readonly Dictionary<string, DateTime> _lastSeen = new Dictionary<string, DateTime>();
        private readonly Dictionary<string, string> _waybills;
        public string Url { get; private set; }

        public MsgServer(int port, Dictionary<string, string> waybills)
        {
            _waybills = waybills;
            Url = "http://127.0.0.1:" + port + "/BaseRecorder/MessageInfo/";
            _listener.Prefixes.Add(Url);
        }

        public static void Main(string[] args)
        {
            Dictionary<string, string> waybills = File.ReadAllLines(args[1])
                .Select(l => l.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
                .Where(p => p.Length == 2).ToDictionary(p => p[0], p => p[1]);
            MsgServer server = new MsgServer(int.Parse(args[0]), waybills);
            server.Start();
            Console.WriteLine(server.Url);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            _listener.Start();
            Thread t = new Thread(() =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext ctx;
                    try { ctx = _listener.GetContext(); }
                    catch (Exception) { return; }
                    try { Serve(ctx); }
                    catch (Exception ex) { Console.Error.WriteLine(ex); }
                    finally { ctx.Response.Close(); }
                }
            });
            t.IsBackground = true;
            t.Start();
        }

        public void Stop()
        {
            _listener.Close();
        }

        private void Serve(HttpListenerContext ctx)
        {
            Dictionary<string, string> q = ParseQuery(ctx.Request.RawUrl);
            string user;
            if (q.TryGetValue("__CsUser", out user)) _lastSeen[user] = DateTime.Now;
            object data;
            switch (ctx.Request.Url.Segments.Last())
            {
                case "NewMessage":
                    E_MessageInfo msg = JObject.FromObject(q).ToObject<E_MessageInfo>();
                    msg.ID = _msgs.Count + 1;
                    _msgs.Add(msg);
                    if (ctx.Request.ContentType != null && ctx.Request.ContentType.StartsWith("multipart/form-data"))
                        _files[msg.ID] = ReadFilePart(ctx.Request);
                    data = msg.ID;
                    break;
                case "GetNewMsgsJson":
                case "GetMsgsJson":
                    data = Find(q);
                    break;
                case "GetMsgsState":
                    data = Find(q).Select(m => m.ID).DefaultIfEmpty(0).Max();
                    break;
                case "ReadReceipt":
                    int upTo = int.Parse(q["ID"]);
                    foreach (E_MessageInfo m in _msgs.Where(m => m.M_TopicID == q["M_TopicID"] && m.M_Receiver == q["M_Receiver"] && m.ID <= upTo))
                    {
                        m.M_RcvState = 1;
                        m.M_RcvDate = DateTime.Now;
                    }
                    data = "";
                    break;
                case "GetUserState":
                    data = q["Users"].Split(';').Distinct().ToDictionary(u => u,
                        u => _lastSeen.ContainsKey(u) && DateTime.Now - _lastSeen[u] < TimeSpan.FromSeconds(30));
                    break;
                case "GetUserByWb":
                    string handler;
                    if (!_waybills.TryGetValue(q["wbNo"], out handler))
                    {
                        Reply(ctx, new RequestResult<string> { state = "error", message = "unknown waybill" });
                        return;
                    }
                    data = handler;
                    break;
                case "GetMsgFile":
                    E_MessageInfo owner = q.ContainsKey("M_TopicID2")
                        ? _msgs.FirstOrDefault(m => m.M_TopicID2 == q["M_TopicID2"])
                        : _msgs.FirstOrDefault(m => q.ContainsKey("ID") && m.ID.ToString() == q["ID"]);
                    byte[] bytes;
                    if (owner == null || !_files.TryGetValue(owner.ID, out bytes))
                    {
                        ctx.Response.StatusCode = 404;
                        return;
                    }
                    ctx.Response.ContentType = "application/octet-stream";
                    ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    return;
                default:
                    ctx.Response.StatusCode = 404;
                    return;
            }
            Reply(ctx, new RequestResult<object> { state = "ok", data = data });
        }

        /// <summary>
        /// The messages that match every filter given; ID asks for newer ones, M_RcvState 2 means any.
        /// </summary>
        private List<E_MessageInfo> Find(Dictionary<string, string> q)
        {
            string v;
            return _msgs.Where(m =>
                (!q.TryGetValue("M_Receiver", out v) || m.M_Receiver == v)
                && (!q.TryGetValue("M_Sender", out v) || m.M_Sender == v)
                && (!q.TryGetValue("M_TopicID", out v) || m.M_TopicID == v)
                && (!q.TryGetValue("ParentKey", out v) || m.ParentKey == v)
                && (!q.TryGetValue("M_Type", out v) || v.Split(';').Contains(m.M_Type))
                && (!q.TryGetValue("M_RcvState", out v) || v == "2" || (m.M_RcvState ?? 0).ToString() == v)
                && (!q.TryGetValue("ID", out v) || m.ID > int.Parse(v))).ToList();
        }

        private static void Reply<T>(HttpListenerContext ctx, RequestResult<T> result)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(result));
            ctx.Response.ContentType = "application/json; charset=utf-8";
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Query values, unescaped; of a repeated name the first counts.
        /// </summary>
        private static Dictionary<string, string> ParseQuery(string rawUrl)
        {
            Dictionary<string, string> q = new Dictionary<string, string>();
            int i = rawUrl.IndexOf('?');
            if (i < 0) return q;
            foreach (string pair in rawUrl.Substring(i + 1).Split('&'))
            {
                if (pair.Length == 0) continue;
                string[] kv = pair.Split(new[] { '=' }, 2);
                string key = Uri.UnescapeDataString(kv[0]);
                if (!q.ContainsKey(key)) q[key] = kv.Length > 1 ? Uri.UnescapeDataString(kv[1].Replace('+', ' ')) : "";
            }
            return q;
        }

        /// <summary>
        /// The bytes of the multipart body's part: after its headers, up to the closing boundary.
        /// </summary>
        private static byte[] ReadFilePart(HttpListenerRequest request)
        {
            string boundary = request.ContentType.Substring(request.ContentType.IndexOf("boundary=") + 9);
            MemoryStream ms = new MemoryStream();
            request.InputStream.CopyTo(ms);
            Encoding latin1 = Encoding.GetEncoding(28591);
            string body = latin1.GetString(ms.ToArray());
            int start = body.IndexOf("\r\n\r\n", StringComparison.Ordinal) + 4;
            int end = body.LastIndexOf("\r\n--" + boundary, StringComparison.Ordinal);
            return latin1.GetBytes(body.Substring(start, end - start));
        }
    }
}
