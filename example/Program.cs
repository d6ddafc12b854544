/*
 * Builds a form with a right-docked panel and attaches a MsgControlHelper to it, set up from the
 * command line (args[0] the server URL, args[1] the user). Polling is tied to the form's life:
 * BeginMsg runs when the form is first shown, and StopMsg runs when it closes.
 */
using System;
using System.IO;
using System.Windows.Forms;
using DevExpress.XtraBars.Docking;
using MessageHelper;

namespace Example
{
    /// <summary>
    /// The host's part: a form that docks the message panel and polls. Example.exe URL USER
    /// </summary>
    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            Form form = new Form();
            form.Text = "MessageHelper - " + args[1];
            form.Size = new System.Drawing.Size(800, 600);
            DockPanel dockPanel = new DockPanel();
            dockPanel.Dock = DockStyle.Right;
            form.Controls.Add(dockPanel);

            MsgControlHelper helper = new MsgControlHelper(dockPanel);
            helper._url = args[0];
            helper.UserIdName = args[1];
            // Gives each user their own folder, ending in a separator so that a relative path such
            // as GetSavePath's can be appended by plain concatenation.
            helper.TempPath = Path.Combine(Path.GetTempPath(), "MessageHelper", args[1]) + Path.DirectorySeparatorChar;
            helper.Log = Console.WriteLine;
            form.Shown += (o, e) => helper.BeginMsg();
            form.FormClosed += (o, e) => helper.StopMsg();
            Application.Run(form);
        }
    }
}
