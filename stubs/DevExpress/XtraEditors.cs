// Stand-in for DevExpress.XtraEditors (DevExpress is served by no registry here): own code on
// System.Windows.Forms, only what MsgControlHelper calls.
using System.Drawing;
using System.Windows.Forms;

namespace DevExpress.XtraEditors.Controls
{
    public enum BorderStyles { NoBorder }
}

namespace DevExpress.XtraEditors
{
    /// <summary>A container with a caption drawn in AppearanceCaption's colour.</summary>
    public class GroupControl : Panel
    {
        public GroupControl()
        {
            AppearanceCaption = new CaptionAppearance();
            Padding = new Padding(2, 22, 2, 2);
            BorderStyle = BorderStyle.FixedSingle;
        }
        public CaptionAppearance AppearanceCaption { get; private set; }
        protected override void OnTextChanged(System.EventArgs e) { base.OnTextChanged(e); Invalidate(); }
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Color c = AppearanceCaption.Options.UseForeColor ? AppearanceCaption.ForeColor : ForeColor;
            TextRenderer.DrawText(e.Graphics, Text, Font, new Point(4, 4), c);
        }

        public class CaptionAppearance
        {
            internal CaptionAppearance() { Options = new CaptionOptions(); }
            public CaptionOptions Options { get; private set; }
            /// <summary>
            /// Setting ForeColor here leaves UseForeColor false, so the caption keeps the control's
            /// colour; DevExpress instead turns UseForeColor on whenever ForeColor is set.
            /// </summary>
            public Color ForeColor { get; set; }
        }
        public class CaptionOptions
        {
            public bool UseForeColor { get; set; }
        }
    }

    public class SimpleButton : Button { }

    public class PanelControl : Panel { }

    public class SplitterControl : Splitter { }

    /// <summary>A multi-line text box.</summary>
    public class MemoEdit : TextBox
    {
        public MemoEdit()
        {
            Multiline = true;
            Properties = new MemoProperties(this);
        }
        public object EditValue
        {
            get { return Text; }
            set { Text = value == null ? "" : value.ToString(); }
        }
        public MemoProperties Properties { get; private set; }

        public class MemoProperties
        {
            private readonly MemoEdit owner;
            internal MemoProperties(MemoEdit owner) { this.owner = owner; }
            public bool ReadOnly
            {
                get { return owner.ReadOnly; }
                set { owner.ReadOnly = value; }
            }
            public Controls.BorderStyles BorderStyle
            {
                // Any value removes the border, and there is no getter; in DevExpress each
                // BorderStyles value gives its own border.
                set { owner.BorderStyle = System.Windows.Forms.BorderStyle.None; }
            }
            public ScrollBars ScrollBars
            {
                get { return owner.ScrollBars; }
                set { owner.ScrollBars = value; }
            }
        }
    }
}
