using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraBars.Docking;
using DevExpress.XtraEditors;
using Xunit;

namespace MessageHelper.Tests
{
    public class JobTests
    {
        [Fact]
        public void Mount_BuildsThePanelIntoTheDockPanel()
        {
            MsgServer.MsgServer server = Host.StartServer();
            using (Host alice = new Host(server.Url, "alice"))
            {
                Assert.Equal("我的消息", alice.Dock.TabText);
                Assert.Single(alice.Dock.Controls.OfType<ControlContainer>());
                Assert.NotNull(alice.Find("_gcN"));
                Assert.NotNull(alice.Find("_gcM"));
                Assert.NotNull(alice.Find("richText_M"));
                Assert.NotNull(alice.Find("t_Qry_N"));
                Assert.NotNull(alice.Find("t_Qry_M"));
            }
            server.Stop();
        }
    }
}
