// Stand-in for DevExpress.XtraBars.Docking (DevExpress is served by no registry here): own code on
// System.Windows.Forms, only what MsgControlHelper calls.
using System.Windows.Forms;

namespace DevExpress.XtraBars.Docking
{
    public enum DockVisibility { Visible, Hidden, AutoHide }

    /// <summary>A panel with a tab text; Hidden hides it, Visible and AutoHide show it.</summary>
    public class DockPanel : Panel
    {
        private DockVisibility visibility = DockVisibility.Visible;
        public string TabText { get; set; }
        public DockVisibility Visibility
        {
            get { return visibility; }
            set { visibility = value; Visible = value != DockVisibility.Hidden; }
        }
    }

    /// <summary>The container that fills a dock panel.</summary>
    public class ControlContainer : Panel
    {
        public ControlContainer() { Dock = DockStyle.Fill; }
    }
}
