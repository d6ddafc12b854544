/*
 * Each test drives one feature of MsgControlHelper through hosts opened against a fresh in-memory
 * server, and xUnit's per-test instance and Dispose stop those hosts and the server. Tests seed
 * messages by posting over HTTP and check the results through control names, modal texts and
 * server queries. Polling, downloads and receipts happen asynchronously, so assertions on them
 * wait through Pump, while fixed waits of Pump(() => false, n) give the helper time to show that
 * something stays absent.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraBars.Docking;
using DevExpress.XtraEditors;
using DevExpress.XtraTab;
using Xunit;
using static MessageHelper.Tests.Host;

namespace MessageHelper.Tests
{
    /// <summary>One test a use of the helper, each against a fresh message server stand-in.</summary>
    public class MsgControlHelperTests : IDisposable
    {
        private readonly MsgServer.MsgServer server = StartServer();
        private readonly List<Host> hosts = new List<Host>();
        /// <summary>
        /// Read once per test so seeded messages share a base time, and offsets such as
        /// AddSeconds(1) fix their order.
        /// </summary>
        private readonly DateTime now = DateTime.Now;

        /// <summary>
        /// With begin false no polling runs, so only explicit lookups fill the panel; url lets a
        /// test point a host at another server.
        /// </summary>
        private Host Open(string user, bool begin = true, string url = null)
        {
            Host h = new Host(url ?? server.Url, user);
            hosts.Add(h);
            if (begin) h.Helper.BeginMsg();
            return h;
        }
        public void Dispose()
        {
            // Hosts go first, so their polling stops before the server they poll is closed.
            hosts.ForEach(h => h.Dispose());
            server.Stop();
        }

        [Fact]
        public void Mount_BuildsThePanel_OrStopsAllWithoutADockPanel()
        {
            Host alice = Open("alice", false);
            // The panel is built on construction, before BeginMsg: tab text, one container, the
            // two group captions and the query and input boxes.
            Assert.Equal("我的消息", alice.Dock.TabText);
            Assert.Single(alice.Dock.Controls.OfType<ControlContainer>());
            Assert.Equal("通知--修改入仓要求", alice.Find("_gcN").Text);
            Assert.Equal("会话--收货异常", alice.Find("_gcM").Text);
            Assert.NotNull(alice.Find("t_Qry_N"));
            Assert.NotNull(alice.Find("t_Qry_M"));
            Assert.NotNull(alice.Find("richText_M"));

            // A helper given no dock panel is expected to set ErrorStopAll at once.
            MsgControlHelper none = new MsgControlHelper(null);
            Assert.True(none.ErrorStopAll);
        }

        [Fact]
        public void Receive_ShowsNoticesAndConversationsWithTheUnreadCount()
        {
            Post(server, Msg("NI", "ops", "alice", "n1", "WB1001", now, "please check"));
            E_MessageInfo m = Msg("M", "bob", "alice", "t1", "WB1001", now);
            Post(server, m);
            Host alice = Open("alice");
            // Hidden on purpose: the last assert expects unread messages to bring the panel back.
            alice.Dock.Visibility = DockVisibility.Hidden;

            // The first notice gets groupControl_1, while conversation controls carry the
            // message's TopicID2, the GUID that Msg made.
            Assert.True(Pump(() => alice.Find("groupControl_1") != null && alice.Find("textBox_Content_L" + m.M_TopicID2) != null));
            GroupControl notice = alice.Find<GroupControl>("groupControl_1");
            // A red caption marks an unread notice (state 0); the query test expects black for
            // read notices.
            Assert.Equal(Color.Red, notice.AppearanceCaption.ForeColor);
            Assert.Equal("please check", alice.Find("memoEdit_1").Text);
            Assert.Equal("WB1001", alice.Find("xtraTabPage_t1").Text);
            Assert.NotNull(alice.Find("label_Time_C" + m.M_TopicID2));
            Assert.Equal("bob", alice.Find("label_Name_L_bob" + m.M_TopicID2).Text);
            Assert.Equal("hello", alice.Find("textBox_Content_L" + m.M_TopicID2).Text);
            // One unread notice plus one unread message gives a count of 2 in the tab text.
            Assert.True(Pump(() => alice.Dock.TabText == "我的消息- 2 条未读" && alice.Dock.Visibility == DockVisibility.Visible));
        }

        [Fact]
        public void DismissNotice_SendsTheReadReceiptAndRemovesIt()
        {
            Post(server, Msg("N", "ops", "alice", "n1", "WB1001", now));
            Host alice = Open("alice");
            Assert.True(Pump(() => alice.Find("simpleButton1_1") != null));
            // On a plain N notice the second button starts disabled.
            Assert.False(alice.Find("simpleButton2_1").Enabled);

            alice.Button("simpleButton1_1").PerformClick();
            // No Pump between the click and these asserts: the notice disappears and the count
            // drops before any server reply.
            Assert.Null(alice.Find("groupControl_1"));
            Assert.Equal("我的消息- 0 条未读", alice.Dock.TabText);
            // The receipt must reach the server, leaving exactly one of alice's messages read.
            Assert.True(Pump(() => Query(server, "M_Receiver=alice&M_RcvState=1").Count == 1));
            // A second of polling checks that the dismissed notice does not come back.
            Pump(() => false, 1000);
            Assert.Null(alice.Find("groupControl_1"));
        }

        [Fact]
        public void QueryNotices_ShowsTheUsersNiAndNfOfTheWaybill()
        {
            // Five read notices, of which only the first two are alice's NI or NF on WB1001; the N
            // type, the other waybill and bob's notice must all be left out.
            foreach (string[] n in new[] { new[] { "NI", "alice", "WB1001" }, new[] { "NF", "alice", "WB1001" },
                new[] { "N", "alice", "WB1001" }, new[] { "NI", "alice", "WB2" }, new[] { "NI", "bob", "WB1001" } })
            {
                E_MessageInfo msg = Msg(n[0], "ops", n[1], Guid.NewGuid().ToString(), n[2], now);
                msg.M_RcvState = 1;
                Post(server, msg);
            }
            Host alice = Open("alice", false);
            // Searching with an empty waybill box opens a message box, and OnModal returns its
            // text.
            Assert.Equal("请先填写运单号。", OnModal(() => alice.Button("b_Qry_N").PerformClick()));

            alice.Find("t_Qry_N").Text = "WB1001";
            alice.Button("b_Qry_N").PerformClick();
            Assert.True(Pump(() => alice.Named("groupControl_").Count == 2));
            Assert.NotNull(alice.Find("groupControl_1"));
            Assert.NotNull(alice.Find("groupControl_2"));
            Assert.Equal(Color.Black, alice.Find<GroupControl>("groupControl_1").AppearanceCaption.ForeColor);
        }

        [Fact]
        public void QueryConversations_ShowsEveryMessageOfTheWaybillToAnyone()
        {
            // carol is part of neither message, yet the lookup must show both WB1001 messages,
            // while topic t2 on WB2 adds no tab.
            E_MessageInfo m1 = Msg("M", "alice", "bob", "t1", "WB1001", now, "from alice");
            E_MessageInfo m2 = Msg("M", "bob", "alice", "t1", "WB1001", now.AddSeconds(1), "from bob");
            Post(server, m1);
            Post(server, m2);
            Post(server, Msg("M", "alice", "bob", "t2", "WB2", now));
            Host carol = Open("carol", false);
            Assert.Equal("请先填写运单号。", OnModal(() => carol.Button("b_Qry_M").PerformClick()));

            carol.Lookup("WB1001");
            Assert.True(Pump(() => carol.Find("textBox_Content_L" + m2.M_TopicID2) != null));
            Assert.Equal("from alice", carol.Find("textBox_Content_L" + m1.M_TopicID2).Text);
            Assert.Equal(1, carol.Tabs.TabPages.Count);
        }

        [Fact]
        public void NewConversation_AsksWhoHandlesTheWaybill()
        {
            Host bob = Open("bob", false);
            Assert.Equal("请先填写运单号。", OnModal(() => bob.NewButton.PerformClick()));
            bob.Find("t_Qry_M").Text = "WB9";
            Assert.Equal("运单号填写错误。", OnModal(() => bob.NewButton.PerformClick()));
            Assert.Equal(0, bob.Tabs.TabPages.Count);

            bob.StartConversation("WB1001");
            Assert.Equal("WB1001", bob.Tabs.SelectedTabPage.Text);
            // The handler of WB1001, alice, heads the send area's caption.
            Assert.StartsWith("alice(", bob.Find("gc_SendMsg").Text);
            Assert.True(bob.Button("btn_SendMsg").Enabled);

            // An empty reply must also count as a wrong waybill.
            Host empty = Open("bob", false, StartEmptyServer());
            empty.Find("t_Qry_M").Text = "WB1001";
            Assert.Equal("运单号填写错误。", OnModal(() => empty.NewButton.PerformClick()));
        }

        [Fact]
        public void SendText_ByButtonOrEnter_ReachesTheReceiverAsSent()
        {
            Host bob = Open("bob");
            Host alice = Open("alice");
            bob.StartConversation("WB1001");
            // Empty text must post nothing; the counts below include only the two real sends.
            bob.Type("", Keys.None);
            // The ampersand, space and Chinese characters check that query escaping keeps the text
            // intact.
            bob.Type("你好 a&b c", Keys.None);

            TextBox mine = (TextBox)bob.Named("textBox_Content_R").Single();
            Assert.Equal(Color.Red, mine.ForeColor);
            // The sender's own bubble is red and right-anchored; ReadReceipt later expects it to
            // turn green.
            Assert.True((mine.Anchor & AnchorStyles.Right) != 0);
            Assert.True(Pump(() => alice.Named("textBox_Content_L").Count == 1));
            Assert.Equal("你好 a&b c", alice.Named("textBox_Content_L")[0].Text);

            bob.Type("second", Keys.Return);
            Assert.True(Pump(() => alice.Named("textBox_Content_L").Count == 2));
            // Both the button send and the Enter send reach the server as M messages.
            Assert.Equal(2, Query(server, "M_Type=M").Count);
        }

        [Fact]
        public void SendText_SplitsPast200Characters()
        {
            Host bob = Open("bob", false);
            bob.StartConversation("WB1001");
            bob.Type(new string('x', 450), Keys.None);
            Assert.True(Pump(() => Query(server, "M_Type=M").Count == 3));
            Assert.Equal(new[] { 201, 201, 48 }, Query(server, "M_Type=M").Select(m => m.M_Content.Length));
        }

        [Fact]
        public void Picture_IsDownloadedAndShownByTheReceiver()
        {
            string png = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".png");
            using (Bitmap b = new Bitmap(30, 20)) b.Save(png);
            // The content names a .bmp while the uploaded bytes are a 30×20 PNG; the receiver must
            // show the image at its true size and keep it at TempPath plus GetSavePath.
            E_MessageInfo p = Msg("M", "bob", "alice", "t1", "WB1001", now, "temp.bmp");
            p.M_ContentType = "P";
            Post(server, p, png);
            Host alice = Open("alice");

            Assert.True(Pump(() => alice.Find("pictureBox_P_L" + p.M_TopicID2) != null
                && alice.Find<PictureBox>("pictureBox_P_L" + p.M_TopicID2).Image.Size == new Size(30, 20)));
            Assert.True(File.Exists(alice.Helper.TempPath + p.GetSavePath()));
        }

        [Fact]
        public void Picture_WhosePathLeavesTempPath_IsRefused()
        {
            string png = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".png");
            using (Bitmap b = new Bitmap(30, 20)) b.Save(png);
            // The content climbs two folders up. The picture control must still appear, yet after
            // a second of polling no file may exist at the resolved path.
            E_MessageInfo p = Msg("M", "bob", "alice", "t1", "WB1001", now, "../../" + Guid.NewGuid() + ".png");
            p.M_ContentType = "P";
            Post(server, p, png);
            Host alice = Open("alice");

            Assert.True(Pump(() => alice.Named("pictureBox_P_L").Count == 1));
            Pump(() => false, 1000);
            Assert.False(File.Exists(Path.GetFullPath(alice.Helper.TempPath + p.GetSavePath())));
        }

        [Fact]
        public void PasteFiles_UploadsThem_AndTheReceiverSavesOne()
        {
            Host bob = Open("bob");
            Host alice = Open("alice");
            bob.StartConversation("WB1001");
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString(), "a.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, "file body");
            Clipboard.SetFileDropList(new System.Collections.Specialized.StringCollection { file });
            // Puts a file on the clipboard and sends Ctrl+V to the input box, as a user pasting it
            // would.
            Raise(bob.Find("richText_M"), "OnKeyDown", new KeyEventArgs(Keys.Control | Keys.V));

            // The sender shows one file icon right after pasting.
            Assert.Single(bob.Named("pictureBox_F_R"));
            Assert.True(Pump(() => alice.Named("label_F_L").Count == 1));
            Assert.Equal("a.txt", alice.Named("label_F_L")[0].Text);

            string target = file + ".saved";
            // Clicking the received file icon opens a save dialog; the answer replaces the
            // prefilled a.txt with the target path and presses Save.
            OnModal(() => Raise(alice.Named("pictureBox_F_L")[0], "OnClick", EventArgs.Empty), dialog =>
            {
                All(dialog).OfType<ComboBox>().First(c => c.Text == "a.txt").Text = target;
                All(dialog).OfType<Button>().First(c => c.Text == "Save").PerformClick();
            });
            Assert.True(Pump(() => File.Exists(target) && File.ReadAllText(target) == "file body"));
        }

        [Fact]
        public void ReadReceipt_TurnsTheSendersMessageGreen()
        {
            Host bob = Open("bob");
            Host alice = Open("alice");
            bob.StartConversation("WB1001");
            bob.Type("hi", Keys.None);
            Assert.True(Pump(() => alice.Named("textBox_Content_L").Count == 1));
            // Still unread on alice's side, shown in red.
            Assert.Equal(Color.Red, alice.Named("textBox_Content_L")[0].ForeColor);

            // Clicking alice's input box must mark the conversation read: her bubble and count
            // change first, then bob's bubble through the server.
            Raise(alice.Find("richText_M"), "OnClick", EventArgs.Empty);
            Assert.True(Pump(() => alice.Named("textBox_Content_L")[0].ForeColor == Color.Green));
            Assert.True(Pump(() => alice.Dock.TabText == "我的消息- 0 条未读"));
            Assert.True(Pump(() => bob.Named("textBox_Content_R")[0].ForeColor == Color.Green));
        }

        [Fact]
        public void OnlineState_ShowsInTheSendAreasCaption()
        {
            Host bob = Open("bob");
            bob.StartConversation("WB1001");
            // bob has already polled, so he counts as online, while alice has never contacted the
            // server.
            Assert.Equal("alice(不在线) <=> bob(在线)", bob.Find("gc_SendMsg").Text);
            Open("alice");
            Assert.True(Pump(() => bob.Find("gc_SendMsg").Text == "alice(在线) <=> bob(在线)"));
        }

        [Fact]
        public void Assist_ShowsNewMessagesOfTheTopic_AndOnlyCloseIsEnabled()
        {
            Post(server, Msg("M", "bob", "alice", "t1", "WB1001", now));
            Host carol = Open("carol");
            carol.StartConversation("WB1001");
            // Typed before the lookup; the Enter at the end must not send it, so the server keeps
            // just the two posted messages.
            carol.Find("richText_M").Text = "not sent";
            carol.Lookup("WB1001");
            // carol is neither sender nor receiver of t1, so after the lookup sending is disabled
            // while closing stays possible.
            Assert.True(Pump(() => carol.Named("textBox_Content_L").Count == 1 && !carol.Button("btn_SendMsg").Enabled));
            Assert.False(carol.Find("richText_M").Enabled);
            Assert.True(carol.Button("btn_Close").Enabled);

            // A later message on the same topic must still reach the third party's view.
            Post(server, Msg("M", "alice", "bob", "t1", "WB1001", now.AddSeconds(1), "later"));
            Assert.True(Pump(() => carol.Named("textBox_Content_L").Count == 2));
            Raise(carol.Tabs, "OnKeyDown", new KeyEventArgs(Keys.Return));
            Pump(() => false, 1000);
            Assert.Equal(2, Query(server, "M_Type=M").Count);
        }

        [Fact]
        public void Close_RemovesTheTabAndDropsItsMessages()
        {
            // t2 is bob to carol and older, so it becomes the first tab, where alice is a third
            // party.
            Post(server, Msg("M", "bob", "carol", "t2", "WB1001", now));
            Post(server, Msg("M", "bob", "alice", "t1", "WB1001", now.AddSeconds(1)));
            Host alice = Open("alice", false);
            alice.Lookup("WB1001");
            Assert.True(Pump(() => alice.Tabs.TabPages.Count == 2 && alice.Find("gc_SendMsg").Text != ""));

            alice.Tabs.SelectedTabPage = alice.Tabs.TabPages[0];
            Assert.Equal("xtraTabPage_t2", alice.Tabs.SelectedTabPage.Name);
            alice.Button("btn_Close").PerformClick();
            Assert.Equal(1, alice.Tabs.TabPages.Count);
            // After t2 closes, the send area follows alice's own topic, t1.
            Assert.Equal("bob(不在线) <=> alice(在线)", alice.Find("gc_SendMsg").Text);
            Assert.True(alice.Button("btn_SendMsg").Enabled);
            // Searching again must bring back the closed topic, giving two received bubbles.
            alice.Button("b_Qry_M").PerformClick();
            Assert.True(Pump(() => alice.Named("textBox_Content_L").Count == 2));
            alice.Tabs.SelectedTabPage = alice.Find<XtraTabPage>("xtraTabPage_t2");
            alice.Button("btn_Close").PerformClick();
            alice.Button("btn_Close").PerformClick();
            // With both tabs closed, the tab control and the send area are hidden.
            Assert.False(alice.Tabs.Visible || alice.Find("gc_SendMsg").Visible);
        }

        [Fact]
        public void SwitchTabs_TheSendAreaFollowsTheSelectedConversation()
        {
            Post(server, Msg("M", "bob", "alice", "t1", "WB1001", now));
            Post(server, Msg("M", "bob", "carol", "t2", "WB1001", now.AddSeconds(1)));
            Host alice = Open("alice", false);
            alice.Lookup("WB1001");
            Assert.True(Pump(() => alice.Tabs.TabPages.Count == 2 && alice.Find("gc_SendMsg").Text != ""));

            alice.Tabs.SelectedTabPage = alice.Find<XtraTabPage>("xtraTabPage_t1");
            Assert.True(alice.Button("btn_SendMsg").Enabled);
            Assert.Equal("bob(不在线) <=> alice(在线)", alice.Find("gc_SendMsg").Text);
            alice.Tabs.SelectedTabPage = alice.Find<XtraTabPage>("xtraTabPage_t2");
            // On t2 alice is a third party: sending is disabled and the caption names carol and
            // bob.
            Assert.False(alice.Button("btn_SendMsg").Enabled);
            Assert.Equal("carol(不在线) <=> bob(不在线)", alice.Find("gc_SendMsg").Text);
        }

        [Fact]
        public void PostErrMsg_SendsANoticeToTheHelpdesk()
        {
            Host alice = Open("alice", false);
            // Both calls report success, yet only one helpdesk01 notice may exist, so the empty
            // text posts nothing and 600 characters arrive cut to 499.
            Assert.True(alice.Helper.PostErrMsg(""));
            Assert.True(alice.Helper.PostErrMsg(new string('e', 600)));

            E_MessageInfo n = Query(server, "M_Receiver=helpdesk01").Single();
            Assert.Equal("N", n.M_Type);
            Assert.Equal("网络错误通知", n.M_TopicTitle);
            Assert.Equal(499, n.M_Content.Length);
        }

        [Fact]
        public void StopMsg_StopsPolling()
        {
            Host alice = Open("alice");
            // Once stopped, even an explicit notice search must show nothing within 1.5 s.
            alice.Helper.StopMsg();
            Post(server, Msg("NI", "ops", "alice", "n1", "WB1001", now));
            alice.Find("t_Qry_N").Text = "WB1001";
            alice.Button("b_Qry_N").PerformClick();
            Pump(() => false, 1500);
            Assert.Null(alice.Find("groupControl_1"));
        }

        [Fact]
        public void Log_ReceivesTheHelpersLines()
        {
            Host alice = Open("alice");
            // The helper logs from other threads, so the check locks the list; this line is
            // expected when a request starts.
            Assert.True(Pump(() => { lock (alice.Logs) return alice.Logs.Contains("[MsgControlHelper] request.GetResponse() start"); }));
        }

        [Fact]
        public void TimeLabels_AreSharedOnlyWithinOneMinute()
        {
            DateTime t = new DateTime(2026, 12, 14, 10, 5, 10);
            E_MessageInfo a = Msg("M", "bob", "alice", "t1", "WB1001", t);
            // b is 30 s after a and shares a's time label, while c comes an hour later, gets its
            // own label and shows one hour past a's minute.
            E_MessageInfo b = Msg("M", "bob", "alice", "t1", "WB1001", t.AddSeconds(30));
            E_MessageInfo c = Msg("M", "bob", "alice", "t1", "WB1001", t.AddHours(1));
            foreach (E_MessageInfo m in new[] { a, b, c }) Post(server, m);
            Host alice = Open("alice");

            Assert.True(Pump(() => alice.Named("textBox_Content_L").Count == 3));
            Assert.NotNull(alice.Find("label_Time_C" + a.M_TopicID2));
            Assert.Null(alice.Find("label_Time_C" + b.M_TopicID2));
            Assert.Equal("11:05", alice.Find("label_Time_C" + c.M_TopicID2).Text);
        }

        [Fact]
        public void Tabs_AreLimitedToSix_TheOldestGoes()
        {
            // Seven topics, t0 to t6, one second apart; only six tabs may exist, so the oldest,
            // t0, is the one missing.
            for (int i = 0; i < 7; i++) Post(server, Msg("M", "bob", "alice", "t" + i, "WB1001", now.AddSeconds(i)));
            Host alice = Open("alice", false);
            alice.Lookup("WB1001");
            Assert.True(Pump(() => alice.Find("xtraTabPage_t6") != null));
            Assert.Equal(6, alice.Tabs.TabPages.Count);
            Assert.Null(alice.Find("xtraTabPage_t0"));
        }
    }
}
