using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using DevExpress.XtraBars.Docking;
using MessageHelper;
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
            Helper.TempPath = Path.Combine(Path.GetTempPath(), "mh-tests", Guid.NewGuid().ToString()) + Path.DirectorySeparatorChar;
            Helper.Log = s => { lock (Logs) Logs.Add(s); };
            Form.Show();
        }

        public static IEnumerable<Control> All(Control root)
        {
            foreach (Control c in root.Controls)
            {
                yield return c;
                foreach (Control d in All(c)) yield return d;
            }
        }
        public IEnumerable<Control> All() { return All(Dock); }
        public Control Find(string name) { return All().FirstOrDefault(c => c.Name == name); }
        public T Find<T>(string name) where T : Control { return (T)Find(name); }

        public void Dispose()
        {
            Helper.StopMsg();
            Form.Close();
            Form.Dispose();
        }

        /// <summary>Pumps the UI until the condition holds or a few seconds pass.</summary>
        public static bool Pump(Func<bool> condition, int ms = 8000)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (!condition() && sw.ElapsedMilliseconds < ms)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            return condition();
        }

        public static MsgServer.MsgServer StartServer()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            MsgServer.MsgServer server = new MsgServer.MsgServer(port, new Dictionary<string, string> { { "WB1001", "alice" } });
            server.Start();
            return server;
        }
    }
}
