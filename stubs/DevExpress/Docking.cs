// Stand-in for DevExpress.XtraBars.Docking (DevExpress is served by no registry here): own code on
// System.Windows.Forms, only what MsgControlHelper calls.
using System.Windows.Forms;

namespace DevExpress.XtraBars.Docking
{
    public enum DockVisibility { Visible, Hidden, AutoHide }

    /// <summary>A panel with its Text as caption and a tab text; Hidden hides it, Visible and AutoHide show it.</summary>
    public class DockPanel : Panel
    {
        private DockVisibility visibility = DockVisibility.Visible;
        public DockPanel() { Padding = new Padding(0, 20, 0, 0); }
        protected override void OnTextChanged(System.EventArgs e) { base.OnTextChanged(e); Invalidate(); }
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            TextRenderer.DrawText(e.Graphics, Text, Font, new System.Drawing.Point(4, 4), ForeColor);
        }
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
