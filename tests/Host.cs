/*
 * Test fixture that joins a form, dock panel and MsgControlHelper the way the example does, but
 * with DoMsgInterval 100, a unique temp folder and logs collected in a list. It finds the helper's
 * controls by Name, drives them through clicks and protected On-methods, and pumps the WinForms
 * message loop until a condition holds. Static helpers post and query messages over HTTP, answer
 * modal dialogs, and start servers on free ports. Tests run one at a time because OnModal takes
 * any open modal form and one test uses the shared clipboard.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using DevExpress.XtraBars.Docking;
using DevExpress.XtraTab;
using MessageHelper;
using Newtonsoft.Json;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MessageHelper.Tests
{
    /// <summary>
    /// A host form with the dock panel and a real MsgControlHelper, as the example joins them.
    /// </summary>
    public sealed class Host : IDisposable
    {
        public readonly Form Form = new Form();
        public readonly DockPanel Dock = new DockPanel();
        public readonly MsgControlHelper Helper;
        /// <summary>
        /// Filled from whatever thread the helper logs on, so every reader and writer locks the
        /// list itself.
        /// </summary>
        public readonly List<string> Logs = new List<string>();

        public Host(string url, string user)
        {
            Dock.Dock = DockStyle.Right;
            Form.Size = new System.Drawing.Size(600, 700);
            Form.Controls.Add(Dock);
            Helper = new MsgControlHelper(Dock);
            Helper._url = url;
            Helper.UserIdName = user;
            Helper.DoMsgInterval = 100;
            // A fresh GUID folder per host keeps one test's or user's downloads apart from
            // another's; the trailing separator lets tests append GetSavePath by concatenation.
            Helper.TempPath = Path.Combine(Path.GetTempPath(), "mh-tests", Guid.NewGuid().ToString()) + Path.DirectorySeparatorChar;
            Helper.Log = s => { lock (Logs) Logs.Add(s); };
            // The form is shown but no Application.Run loop exists, so work queued to the UI
            // thread runs only inside Pump.
            Form.Show();
        }

        /// <summary>
        /// Walks depth-first, parent before children, over every control below root, excluding root
        /// itself.
        /// </summary>
        public static IEnumerable<Control> All(Control root)
        {
            foreach (Control c in root.Controls)
            {
                yield return c;
                foreach (Control d in All(c)) yield return d;
            }
        }
        public IEnumerable<Control> All() { return All(Dock); }
        /// <summary>
        /// Returns the first match in that depth-first order, or null; Find&lt;T&gt; then casts, so
        /// a missing name gives null but a control of the wrong type throws InvalidCastException.
        /// </summary>
        public Control Find(string name) { return All().FirstOrDefault(c => c.Name == name); }
        public T Find<T>(string name) where T : Control { return (T)Find(name); }
        /// <summary>
        /// Matches on a prefix, so "textBox_Content_L" catches every received text bubble whatever
        /// message id follows it.
        /// </summary>
        public List<Control> Named(string prefix) { return All().Where(c => c.Name.StartsWith(prefix)).ToList(); }
        public XtraTabControl Tabs { get { return Find<XtraTabControl>("tabControl_M"); } }
        public Button Button(string name) { return Find<Button>(name); }
        /// <summary>The + button: the second button named b_Qry_M.</summary>
        public Button NewButton { get { return (Button)All().Last(c => c.Name == "b_Qry_M"); } }

        /// <summary>Looks the waybill up with the lower search button.</summary>
        public void Lookup(string wb)
        {
            // Clicks the first b_Qry_M, the search button; the result arrives later, so callers
            // pump for it.
            Find("t_Qry_M").Text = wb;
            Button("b_Qry_M").PerformClick();
        }
        /// <summary>Starts a conversation on the waybill with the + button.</summary>
        public void StartConversation(string wb)
        {
            Find("t_Qry_M").Text = wb;
            // The + button may start disabled, so the code waits for it; only the single tab that
            // appears after the click is asserted.
            Pump(() => NewButton.Enabled);
            NewButton.PerformClick();
            Assert.True(Pump(() => Tabs.TabPages.Count == 1));
        }
        /// <summary>
        /// Keys.None sends with the button; any other key goes to the box's OnKeyDown, so
        /// Keys.Return acts as a user pressing Enter.
        /// </summary>
        public void Type(string text, Keys key)
        {
            Find("richText_M").Text = text;
            if (key == Keys.None) Button("btn_SendMsg").PerformClick();
            else Raise(Find("richText_M"), "OnKeyDown", new KeyEventArgs(key));
        }

        public void Dispose()
        {
            // Polling stops first, then 300 ms of pumping lets work already queued to the UI
            // thread finish before the form and its handles are disposed.
            Helper.StopMsg();
            Pump(() => false, 300);
            Form.Close();
            Form.Dispose();
        }

        /// <summary>Pumps the UI until the condition holds or a few seconds pass.</summary>
        public static bool Pump(Func<bool> condition, int ms = 8000)
        {
            // Each round handles pending messages and then sleeps 20 ms. The condition's final
            // value is returned so callers can assert it, which makes Pump(() => false, n) a plain
            // n-millisecond wait that keeps the UI alive.
            Stopwatch sw = Stopwatch.StartNew();
            while (!condition() && sw.ElapsedMilliseconds < ms)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            return condition();
        }

        /// <summary>Raises a control's event as a user's click or key does.</summary>
        public static void Raise(Control c, string method, EventArgs e)
        {
            // Invokes Control's protected method by reflection, for example OnKeyDown with Ctrl+V;
            // virtual dispatch reaches any override, and a name Control lacks leaves GetMethod
            // null, so Invoke throws.
            typeof(Control).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(c, new object[] { e });
        }

        /// <summary>Runs act, answers the modal form it opens (closes it by default); returns a message box's text.</summary>
        public static string OnModal(Action act, Action<Form> answer = null)
        {
            // Stays null until a modal form is seen; Pump waits on that, and null is returned if
            // no modal form opens within 5 s.
            string text = null;
            // A WinForms timer ticks on the UI thread even inside a modal dialog's own loop, which
            // is how it reaches the dialog that act is blocked on.
            System.Windows.Forms.Timer t = new System.Windows.Forms.Timer { Interval = 100 };
            t.Tick += (s, e) =>
            {
                Form f = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.Modal);
                if (f == null) return;
                t.Stop();
                // Reads a private msgbox_text field by reflection; a modal form without that
                // field, such as a save dialog, yields an empty string.
                FieldInfo fi = f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                text = fi == null ? "" : (string)fi.GetValue(f);
                // Closing the dialog ends its modal loop, which lets act return.
                if (answer != null) answer(f);
                else if (f.InvokeRequired) f.BeginInvoke(new Action(f.Close));
                else f.Close();
            };
            t.Start();
            act();
            Pump(() => text != null, 5000);
            t.Stop();
            return text;
        }

        /// <summary>
        /// Read state 0, text content and a fresh GUID as TopicID2, so each built message stays
        /// distinct under Equals even within one topic.
        /// </summary>
        public static E_MessageInfo Msg(string type, string from, string to, string topic, string wb, DateTime date, string content = "hello")
        {
            return new E_MessageInfo
            {
                M_Type = type, M_Sender = from, M_Receiver = to, M_TopicID = topic, M_TopicID2 = Guid.NewGuid().ToString(),
                M_TopicTitle = "title", ParentKey = wb, M_Content = content, M_ContentType = "T", M_Date = date, M_RcvState = 0
            };
        }
        /// <summary>Posts a message to the server as another program does; with a file, as multipart.</summary>
        public static void Post(MsgServer.MsgServer server, E_MessageInfo msg, string file = null)
        {
            using (WebClient wc = new WebClient())
            {
                string url = server.Url + "NewMessage?" + msg.ToKeyValue();
                if (file == null) wc.UploadData(url, new byte[0]);
                else wc.UploadFile(url, file);
            }
        }
        public static List<E_MessageInfo> Query(MsgServer.MsgServer server, string query)
        {
            using (WebClient wc = new WebClient())
            {
                // Decodes as UTF-8, matching the server's charset, so non-ASCII content survives.
                wc.Encoding = Encoding.UTF8;
                return JsonConvert.DeserializeObject<RequestResult<List<E_MessageInfo>>>(wc.DownloadString(server.Url + "GetMsgsJson?" + query)).data;
            }
        }

        private static int FreePort()
        {
            // Port 0 lets the OS pick a free port, which is then released for the caller to bind.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }
        /// <summary>A server that answers every request with an empty body; returns its URL.</summary>
        public static string StartEmptyServer()
        {
            HttpListener l = new HttpListener();
            string url = "http://127.0.0.1:" + FreePort() + "/BaseRecorder/MessageInfo/";
            l.Prefixes.Add(url);
            l.Start();
            // Closes every response with no body and the default 200 status, so clients get a
            // successful but empty reply; the background thread lives as long as the process.
            new Thread(() => { while (true) l.GetContext().Response.Close(); }) { IsBackground = true }.Start();
            return url;
        }

        public static MsgServer.MsgServer StartServer()
        {
            // The only known waybill is WB1001, handled by alice; the tests build on this pairing.
            MsgServer.MsgServer server = new MsgServer.MsgServer(FreePort(), new Dictionary<string, string> { { "WB1001", "alice" } });
            server.Start();
            // One request before the helpers' concurrent ones: Mono's first requests to a new
            // service point, made at once from several threads, may never connect.
            Query(server, "M_Type=none");
            return server;
        }
    }
}
