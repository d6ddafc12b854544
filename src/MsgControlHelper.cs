/*
 * Builds a message panel inside a DevExpress DockPanel and keeps it in step with an HTTP message
 * service. The panel has a notification list at the top, tabbed conversations below it and a send
 * box at the bottom, all created in code. A System.Threading.Timer queues four kinds of poll onto
 * the thread pool: new messages, topic updates, read states and online states. Each poll calls
 * RequestWeb, and message results are merged into the shared _Msgs list under its lock. Every UI
 * change goes through FormInvoke onto the panel's thread, and ResetControlLocation stacks each
 * conversation's controls in message order. Outgoing text, pictures and files are added and shown
 * locally before they are posted, and setting ErrorStopAll halts both UI work and polling.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Drawing;
using System.IO;
using System.Collections.Specialized;
using DevExpress.XtraBars.Docking;
using DevExpress.XtraTab;
using System.Net;
using Newtonsoft.Json;
using DevExpress.XtraEditors;

namespace MessageHelper
{
    /// <summary>
    /// The only public constructor takes the DockPanel. The parameterless constructor is private
    /// and is only chained to, so every instance has its layout built by InitControls before it can
    /// be used.
    /// </summary>
    public class MsgControlHelper
    {
        /// <summary>
        /// Shared by every instance. LogWebException returns once this passes 10, and it starts at
        /// 1, so at most ten web failures are written to the log per process.
        /// </summary>
        private static int _errTimes = 1;
        /// <summary>
        /// Highest ID among messages in _Msgs that are addressed to this user and for which
        /// isThird(UserIdName) is false, or -1 when there are none. It is computed on every read by
        /// scanning the list under its lock, and DoGetMsgs sends it as the ID parameter of the
        /// new-message poll.
        /// </summary>
        private int _maxID
        {
            get
            {
                int id = -1;
                lock (_Msgs) _Msgs.ForEach(msg =>
                { if (!msg.isThird(UserIdName) && msg.ID > id && msg.M_Receiver == UserIdName) id = msg.ID; }
                );
                return id;
            }
        }
        /// <summary>
        /// Base address. Each request method appends an action name such as GetNewMsgsJson to it by
        /// plain concatenation, so it must end with a slash.
        /// </summary>
        public string _url = @"http://msgserver.example:81/BaseRecorder/MessageInfo/";
        #region <字段>
        /// <summary>
        /// Tick counter shared by all instances. The timer callback tests it modulo 3, 5, 7 and 11
        /// to spread the four polls, and it is reset to 0 before it can reach int.MaxValue.
        /// </summary>
        private static int _counter = 0;
        /// <summary>
        /// Root folder for cached attachments. Every attachment path is TempPath plus
        /// GetSavePath(), and IsUnderTempPath rejects any result that resolves outside this folder.
        /// The trailing backslash makes the concatenation form a path inside it.
        /// </summary>
        public string TempPath = Path.GetTempPath() + @"DordariaSopMsg\";

        /// <summary>
        /// Called with the notification's message when that card's reprint button is clicked. When
        /// this is null the click only sends the receipt and drops the message.
        /// </summary>
        public Action<E_MessageInfo> ReDoByMsg = null;
        /// <summary>
        /// The current user. It is compared against M_Sender and M_Receiver to decide who owns a
        /// tab, which side a message is drawn on and what counts as unread, and it is sent with
        /// every request as __CsUser. Set it before BeginMsg so that the polls use it.
        /// </summary>
        public string UserIdName = "";
        public string Department = "";

        /// <summary>
        /// Receives every log line. log() returns at once while this is null, so logging is off by
        /// default.
        /// </summary>
        public Action<string> Log = null;
        /// <summary>
        /// Timer period in milliseconds. It is read only when BeginMsg creates the timer, so a
        /// change made after that has no effect on a running timer.
        /// </summary>
        public int DoMsgInterval = 2000;
        /// <summary>
        /// 运行过程中出现严重错误，停止轮询服务器，强制关闭所有连接
        /// </summary>
        public bool ErrorStopAll = false;

        private DockPanel dockP = null;
        private XtraTabControl tabControl_M = null;
        private Panel panel_N = null;
        
        private GroupControl gc_SendMsg = null; 
        private RichTextBox richText_M = null;
        /// <summary>
        /// Every message known to this instance. It is touched from the UI thread and from pool
        /// threads, and every access locks the list itself. Several methods sort it in place with
        /// MsgComparer before calling FindLast, so "last" means latest in that order.
        /// </summary>
        private List<E_MessageInfo> _Msgs = new List<E_MessageInfo>();
        /// <summary>
        /// Online flag for each other party in the open tabs. DoGetUserOnLineState rebuilds it on
        /// every run, so names whose tabs were closed drop out.
        /// </summary>
        private Dictionary<string, bool> _UsersState = new Dictionary<string, bool>();
        private System.Threading.Timer _timer = null;
        /// <summary>
        /// Re-entrancy flag guarded by lock(this). While AddMsgs or AddMessageControl holds it,
        /// ResetControlLocation returns without laying anything out and a nested AddMessageControl
        /// skips its own refresh. The outermost holder then lays out the page once when it
        /// finishes.
        /// </summary>
        private bool __Updating = false;
        #endregion
        /// <summary>
        /// Caps the process-wide thread pool at 10 worker and 10 completion threads. The cap
        /// applies to every user of the pool in the process, not just to this helper.
        /// </summary>
        private MsgControlHelper() { System.Threading.ThreadPool.SetMaxThreads(10, 10); }
        public MsgControlHelper(DockPanel dockPanel1)
            : this()
        {
            dockP = dockPanel1;
            // A null panel sets ErrorStopAll at once. FormInvoke then returns before running
            // InitControls, so no controls are built and all later UI work is skipped.
            if (null == dockP) ErrorStopAll = true;
            // FormInvoke runs InitControls through the panel's Invoke when the constructor is
            // called off the UI thread.
            FormInvoke(InitControls);
        }
        
        /// <summary>
        /// Creates the whole layout in code and puts it in the panel's ControlContainer. The
        /// notification group _gcN is docked at the top, followed by a splitter, the conversation
        /// group _gcM filling the rest, and the send group at the bottom. It also wires the query,
        /// new-conversation, send and close buttons. Slow work from those buttons runs on the pool,
        /// and each button is re-enabled through FormInvoke when its work ends.
        /// </summary>
        private void InitControls()
        {
            if (null == dockP)
            {
                ErrorStopAll = true;
                return;
            }
            #region <布局控件>
            // The width is read before the panel is forced to 260 pixels a few lines below, so
            // child widths follow the earlier width.
            int _w = dockP.Width;
            GroupControl _gcN = new GroupControl();
            GroupControl _gcM = new GroupControl();
            
            SplitterControl _sp = new SplitterControl();
            SimpleButton btn_SendMsg = new SimpleButton();
            SimpleButton btn_Close = new SimpleButton();
            ControlContainer _ControlContainer = null;
            #endregion
            
            #region <初使化size固定控件>
            PanelControl p_Qry_N = new PanelControl();
            PanelControl p_Qry_M = new PanelControl();
            TextBox t_Qry_N = new TextBox();
            Button b_Qry_N = new Button();
            TextBox t_Qry_M = new TextBox();
            Button b_Qry_M = new Button();
            Button b_Qry_M_New = new Button();
            Label l_Qry_N = new Label();
            Label l_Qry_M = new Label();
            panel_N = new Panel();
            tabControl_M = new XtraTabControl();
            gc_SendMsg = new GroupControl();
            richText_M = new RichTextBox();
            
            #endregion

            
            foreach (Control c in dockP.Controls)
            {
                // The container is found by type-name text, and the first match wins. When none is
                // found, one is created and added before its first use.
                if (c.GetType().FullName.Contains("ControlContainer"))
                {
                    _ControlContainer = (ControlContainer)c;
                    break;
                }
            }
            //
            // _ControlContainer
            // 
            if (_ControlContainer == null)
            {
                _ControlContainer = new ControlContainer();
                dockP.Controls.Add(_ControlContainer);
            }
            // Layout is suspended on the panel and the container while controls are added and
            // resumed at the end, so docking is computed once.
            dockP.SuspendLayout();
            _ControlContainer.SuspendLayout();

            _gcN.SuspendLayout();
            #region <设置控件属性>
            dockP.AutoScroll = false;
            // 
            // dockPanel1
            // 
            this.dockP.Size = new System.Drawing.Size(260, this.dockP.Size.Height);
            // 
            // b_Qry_N
            // 
            b_Qry_N.BackgroundImage = Properties.Resources.reload;
            b_Qry_N.BackgroundImageLayout = ImageLayout.Center;
            b_Qry_N.Location = new System.Drawing.Point(190, 4);
            b_Qry_N.Name = "b_Qry_N";
            b_Qry_N.Size = new System.Drawing.Size(28, 20);
            b_Qry_N.FlatAppearance.BorderSize = 0;
            b_Qry_N.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            b_Qry_N.UseVisualStyleBackColor = true;
            // An empty number shows a prompt and stops. Otherwise the button is disabled and
            // QryNotify runs on a pool thread. The finally block re-enables the button on the UI
            // thread whether or not the query throws.
            b_Qry_N.Click += (object o, EventArgs e) =>
            {
                string wb = t_Qry_N.Text;
                if (string.IsNullOrEmpty(wb))
                {
                    MessageBox.Show("请先填写运单号。");
                    return;
                }
                b_Qry_N.Enabled = false;
                InputActionToPool(() =>
                {
                    try
                    { QryNotify(wb); }
                    finally { FormInvoke(() => { b_Qry_N.Enabled = true; }); }
                }, true);
            };
            // 
            // l_Qry_N
            // 
            l_Qry_N.AutoSize = true;
            l_Qry_N.Location = new System.Drawing.Point(6, 8);
            l_Qry_N.Name = "l_Qry_N";
            l_Qry_N.Size = new System.Drawing.Size(55, 14);
            l_Qry_N.Text = "运单号：";
            // 
            // t_Qry_N
            // 
            t_Qry_N.BorderStyle = System.Windows.Forms.BorderStyle.None;
            t_Qry_N.Location = new System.Drawing.Point(63, 8);
            t_Qry_N.Name = "t_Qry_N";
            t_Qry_N.Size = new System.Drawing.Size(125, 14);
            // 
            // p_Qry_N
            // 
            p_Qry_N.Dock = System.Windows.Forms.DockStyle.Top;
            p_Qry_N.Name = "p_Qry_N";
            p_Qry_N.Size = new System.Drawing.Size(_w - 5, 30);
            p_Qry_N.Controls.Add(b_Qry_N);
            p_Qry_N.Controls.Add(l_Qry_N);
            p_Qry_N.Controls.Add(t_Qry_N);
            // 
            // panel_N
            // 
            this.panel_N.AutoScroll = true;
            this.panel_N.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panel_N.Name = "panel_N";
            this.panel_N.Size = new System.Drawing.Size(_w - 5, 10);
            // 
            // _sp
            // 
            _sp.Dock = System.Windows.Forms.DockStyle.Top;
            _sp.Name = "splitterControl1";
            _sp.TabStop = false;

            #region <会话框查询布局控件>
            p_Qry_M.Dock = System.Windows.Forms.DockStyle.Top;
            p_Qry_M.Name = "p_Qry_M";
            p_Qry_M.Size = new System.Drawing.Size(_w - 5, 30);
            p_Qry_M.Controls.Add(b_Qry_M);
            p_Qry_M.Controls.Add(l_Qry_M);
            p_Qry_M.Controls.Add(t_Qry_M);
            p_Qry_M.Controls.Add(b_Qry_M_New);
            // 
            // b_Qry_M
            // 
            b_Qry_M.BackgroundImage = Properties.Resources.reload;
            b_Qry_M.BackgroundImageLayout = ImageLayout.Center;
            b_Qry_M.Location = new System.Drawing.Point(195, 4);
            b_Qry_M.Name = "b_Qry_M";
            b_Qry_M.Size = new System.Drawing.Size(28, 20);
            b_Qry_M.FlatAppearance.BorderSize = 0;
            b_Qry_M.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            b_Qry_M.UseVisualStyleBackColor = true;
            // Same pattern as the notification query, but QryMsg loads the conversation messages
            // for the entered number.
            b_Qry_M.Click += (object o, EventArgs e) =>
            {
                string wb = t_Qry_M.Text;
                if (string.IsNullOrEmpty(wb))
                {
                    MessageBox.Show("请先填写运单号。");
                    return;
                }
                b_Qry_M.Enabled = false;
                InputActionToPool(() =>
                {
                    try { QryMsg(wb); }
                    finally { FormInvoke(() => { b_Qry_M.Enabled = true; }); }
                }, true);
            };

            b_Qry_M_New.BackgroundImage = Properties.Resources.edit_add;
            b_Qry_M_New.BackgroundImageLayout = ImageLayout.Center;
            b_Qry_M_New.Location = new System.Drawing.Point(225, 4);
            b_Qry_M_New.Name = "b_Qry_M";
            b_Qry_M_New.Size = new System.Drawing.Size(28, 20);
            b_Qry_M_New.FlatAppearance.BorderSize = 0;
            b_Qry_M_New.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            b_Qry_M_New.UseVisualStyleBackColor = true;
            // Starts a new conversation for the entered number. NewMsgAction(string) looks up the
            // other party on the server and opens an empty tab, and the button stays disabled
            // until that finishes.
            b_Qry_M_New.Click += (object o, EventArgs e) =>
            {
                string wb = t_Qry_M.Text;
                if (string.IsNullOrEmpty(wb))
                {
                    MessageBox.Show("请先填写运单号。");
                    return;
                }
                b_Qry_M_New.Enabled = false;
                InputActionToPool(() =>
                {
                    try { NewMsgAction(wb); }
                    finally { FormInvoke(() => { b_Qry_M_New.Enabled = true; }); }
                }, true);
            };
            // 
            // l_Qry_M
            // 
            l_Qry_M.AutoSize = true;
            l_Qry_M.Location = new System.Drawing.Point(6, 8);
            l_Qry_M.Name = "l_Qry_M";
            l_Qry_M.Text = "运单号：";
            // 
            // t_Qry_M
            // 
            t_Qry_M.BorderStyle = System.Windows.Forms.BorderStyle.None;
            t_Qry_M.Location = new System.Drawing.Point(63, 8);
            t_Qry_M.Name = "t_Qry_M";
            t_Qry_M.Size = new System.Drawing.Size(131, 14);
            #endregion

            // 
            // _gcN
            //
            _gcN.Controls.Add(this.panel_N);
            _gcN.Controls.Add(p_Qry_N);
            _gcN.Dock = System.Windows.Forms.DockStyle.Top;
            _gcN.Name = "_gcN";
            // The notification group starts 200 pixels high, and its minimum size keeps it at
            // least 60 pixels high when the splitter below it is dragged.
            _gcN.Size = new System.Drawing.Size(_w - 5, 200);
            _gcN.Text = "通知--修改入仓要求";
            _gcN.MinimumSize = new Size(0, 60);

            tabControl_M.Dock = System.Windows.Forms.DockStyle.Fill;
            tabControl_M.Name = "tabControl_M";
            this.tabControl_M.Text = "";
            // On every tab switch the send area is enabled or disabled for the selected
            // conversation, and that page's controls are laid out again from the top.
            tabControl_M.SelectedPageChanged += (object o, TabPageChangedEventArgs e) =>
            {
                SetTableMsgState();
                if (tabControl_M.SelectedTabPage != null)
                {
                    this.ResetControlLocation(tabControl_M.SelectedTabPage);
                }
            };
            // The tab control forwards its key presses to the send box's handler, so Enter while a
            // tab has focus also sends.
            tabControl_M.KeyDown += new KeyEventHandler(richText_M_KeyDown);
            //
            // _gcM
            //
            _gcM.Controls.Add(this.tabControl_M);
            _gcM.Controls.Add(p_Qry_M);
            _gcM.Dock = System.Windows.Forms.DockStyle.Fill;
            _gcM.Name = "_gcM";
            _gcM.Text = "会话--收货异常";
            _gcM.MinimumSize = new Size(0, 100);
            //
            // gc_SendMsg
            //
            #region
            gc_SendMsg.Controls.Add(btn_SendMsg);
            gc_SendMsg.Controls.Add(btn_Close);
            this.gc_SendMsg.Controls.Add(richText_M);
            gc_SendMsg.Dock = System.Windows.Forms.DockStyle.Bottom;
            gc_SendMsg.Name = "gc_SendMsg";
            gc_SendMsg.Size = new System.Drawing.Size(260, 144);
            gc_SendMsg.Text = "";

            btn_SendMsg.Location = new System.Drawing.Point(110, 110);
            btn_SendMsg.Name = "btn_SendMsg";
            btn_SendMsg.Size = new System.Drawing.Size(60, 23);
            btn_SendMsg.TabIndex = 3;
            btn_SendMsg.Text = "发送";
            // Marks the current conversation read first, then sends unless the box is empty. The
            // button is disabled only while this synchronous handler runs.
            btn_SendMsg.Click += new System.EventHandler((object o, EventArgs e) =>
            {
                btn_SendMsg.Enabled = false;
                try
                {
                    DoReadReceipt(null, null);
                    if (richText_M.TextLength < 1) return;
                    SendMsgClick();
                }
                finally
                {
                    btn_SendMsg.Enabled = true;
                }
            });

            btn_Close.Location = new System.Drawing.Point(180, 110);
            btn_Close.Name = "btn_Close";
            btn_Close.Size = new System.Drawing.Size(60, 23);
            btn_Close.Text = "关闭";
            // Marks the conversation read, then removes and disposes the selected tab on the UI
            // thread. Every message of that topic is dropped from _Msgs, so a later query for the
            // topic starts with an empty local history.
            btn_Close.Click += new System.EventHandler((object o, EventArgs e) =>
            {
                DoReadReceipt(null, null);
                XtraTabPage pager = this.tabControl_M.SelectedTabPage;
                if (pager != null)
                {
                    Action action = () =>
                    {
                        this.tabControl_M.TabPages.Remove(pager);
                        pager.Dispose();
                    };
                    FormInvoke(action);
                    if (pager.Tag != null)
                    {
                        E_MessageInfo _m = pager.Tag as E_MessageInfo;
                        if (_m != null) lock (_Msgs) _Msgs.RemoveAll(_msg => _m.M_TopicID == _msg.M_TopicID);
                    }
                }
            });
            #endregion
            //
            // richText_M
            //
            #region
            this.richText_M.Dock = System.Windows.Forms.DockStyle.Top;
            this.richText_M.Name = "richText_M";
            this.richText_M.ScrollBars = RichTextBoxScrollBars.Vertical;
            this.richText_M.Size = new System.Drawing.Size(256, 81);
            // Clicking in the send box counts as reading the current conversation.
            this.richText_M.KeyDown += new System.Windows.Forms.KeyEventHandler(this.richText_M_KeyDown);
            this.richText_M.Click += new EventHandler(DoReadReceipt);
            #endregion
            // WinForms docks child controls in reverse order of addition. gc_SendMsg (Bottom) and
            // _gcN (Top) therefore take their edges first, and the splitter and _gcM (Fill) share
            // what remains.
            _ControlContainer.Controls.Add(_gcM);
            _ControlContainer.Controls.Add(_sp);
            _ControlContainer.Controls.Add(_gcN);
            _ControlContainer.Controls.Add(gc_SendMsg);

            dockP.TabText = dockP.Text = "我的消息";
            // The panel starts auto-hidden, and AddMsgs makes it visible when new messages arrive.
            if (dockP.Visibility != DockVisibility.AutoHide) dockP.Visibility = DockVisibility.AutoHide;
            // With no tabs yet, this hides the tab control and the send area.
            SetTableMsgState();
            _gcN.ResumeLayout();

            _ControlContainer.ResumeLayout();
            dockP.ResumeLayout();
            #endregion
        }
        /// <summary>
        /// 当前会话的已读回执
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void DoReadReceipt(object sender, EventArgs e)
        {
            // Acts only on the selected tab's message. It finds the latest message in that topic
            // addressed to this user. If that message still has state 0, every message of the
            // topic to this user is set to 1 and recoloured, the unread count is refreshed, and
            // one receipt with the latest message's ID is sent from a pool thread. If the latest
            // message is already read, nothing is sent.
            E_MessageInfo nMsg = getCurrentMsg();
            if (null == nMsg) return;
            E_MessageInfo msg;
            lock (_Msgs)
            {
                // Sorted first so that FindLast returns the latest message in MsgComparer order.
                _Msgs.Sort(new MsgComparer());
                msg = _Msgs.FindLast(en => { return en.M_TopicID.Equals(nMsg.M_TopicID) && en.M_Receiver == UserIdName; });
            }
            if (msg != null && msg.M_RcvState == 0)
            {
                InputActionToPool(() =>
                {
                    FormInvoke(() =>
                    {
                        lock (_Msgs) _Msgs.ForEach(m =>
                        {
                            if (m.M_TopicID.Equals(msg.M_TopicID) && m.M_Receiver == UserIdName)
                            {
                                m.M_RcvState = 1;
                                SetReadStateColor(m);
                            }
                        });
                    });
                    showUnreadTabText();
                    ReadReceiptToServer(msg);
                }, true);
            }
        }
        /// <summary>
        /// richText_M_KeyDown
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void richText_M_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
        {
            // The tab control hands its keys here too; while the send area is disabled (an assist
            // conversation), they send nothing.
            if (!richText_M.Enabled) return;
            // For Ctrl+V, images and text are left to the box's own paste by setting Handled to
            // false. A file list is intercepted instead. Each existing file becomes an "F" message
            // copied from the selected tab's message, with a fresh M_TopicID2, state 0 and the
            // file name as its content. It is added to _Msgs and shown, and NewMsgAction copies
            // and posts the file on a pool thread. Paths that no longer exist are skipped.
            if (e.Control && e.KeyCode == Keys.V)
            {
                
                e.Handled = true;
                if (Clipboard.ContainsImage())
                {
                    e.Handled = false;
                }
                else if (Clipboard.ContainsText())
                {
                    e.Handled = false;
                }
                else if (Clipboard.ContainsFileDropList())
                {
                    e.Handled = true;
                    StringCollection data = Clipboard.GetFileDropList();
                    E_MessageInfo tgtMsg = null;
                    // tgtMsg keeps the first file message, so the layout at the end resumes from
                    // it and does not redraw the whole page.
                    Func<string, E_MessageInfo> newFileMsg = (name) =>
                    {
                        E_MessageInfo eMsg = getCurrentMsg().Copy();
                        eMsg.M_RcvDate = null;
                        eMsg.M_RcvState = 0;
                        eMsg.M_TopicID2 = Guid.NewGuid().ToString();
                        eMsg.M_ContentType = "F";
                        eMsg.M_Content = name;
                        if (null == tgtMsg) tgtMsg = eMsg;
                        return eMsg;
                    };
                    if (data != null && data.Count > 0)
                    {
                        foreach (string filePath in data)
                        {
                            if (!System.IO.File.Exists(filePath)) continue;
                            string fileName = Path.GetFileName(filePath);
                            E_MessageInfo eMsg = newFileMsg(fileName);

                            lock (_Msgs) _Msgs.Add(eMsg);
                            NewMsgAction(eMsg, filePath);
                        }
                    }
                    else
                    {
                        // When the drop list is empty, the handler falls back to the FileNameW
                        // clipboard format, which holds one path.
                        IDataObject iData = Clipboard.GetDataObject();
                        if (iData.GetDataPresent("FileNameW"))
                        {
                            string filePath = (string)iData.GetData("FileNameW");
                            if (!System.IO.File.Exists(filePath)) { e.Handled = true; return; }

                            string fileName = Path.GetFileName(filePath);
                            E_MessageInfo eMsg = newFileMsg(fileName);

                            lock (_Msgs) _Msgs.Add(eMsg);
                            NewMsgAction(eMsg, filePath);
                        }
                    }
                    // Lays out only from the first pasted file onward.
                    if (null != tgtMsg) FormInvoke(ResetControlLocation, tgtMsg);
                }
            }
            else if (e.KeyCode == Keys.Return)
            {
                e.Handled = true;
                //发送消息
                SendMsgClick();
            }
        }
        /// <summary>
        /// 设置会话区状态
        /// </summary>
        private void SetTableMsgState()
        {
            // When tabs exist, the area is shown and every send-area control except btn_Close is
            // enabled only if this user is the sender or receiver of the selected tab's message.
            // btn_Close stays enabled so that any tab can be closed. The topic ID is kept in
            // gc_SendMsg.Tag and the caption is refreshed with the online states. With no tabs,
            // both the tab control and the send area are hidden.
            if (tabControl_M.TabPages.Count > 0)
            {
                this.tabControl_M.Visible = gc_SendMsg.Visible = true;
                XtraTabPage pager = this.tabControl_M.SelectedTabPage;
                if (pager != null && pager.Tag != null)
                {
                    E_MessageInfo msg = pager.Tag as E_MessageInfo;
                    if (msg != null)
                    {
                        bool userEnabled = msg.M_Receiver == this.UserIdName || msg.M_Sender == this.UserIdName;
                        foreach (Control c in this.gc_SendMsg.Controls)
                        {
                            if (c.Name != "btn_Close") c.Enabled = userEnabled;
                            else
                                c.Enabled = true;
                        }
                        if (gc_SendMsg != null)
                            this.gc_SendMsg.Tag = msg.M_TopicID;
                    }
                    SetUserOnLineState();
                }
            }
            else
            {
                this.tabControl_M.Visible = gc_SendMsg.Visible = false;
            }
        }

        

        #region <通用方法>
        /// <summary>
        /// 在UI线程执行action
        /// </summary>
        /// <param name="action"></param>
        private void FormInvoke(Action action)
        {
            // Runs the action synchronously on the panel's UI thread, using Invoke when the caller
            // is on another thread. Exceptions thrown by the action are logged and swallowed, so
            // callers cannot tell whether it completed. Once ErrorStopAll is set, it does nothing.
            if (ErrorStopAll) //运行过程中错误，停止操作，直接返回。
            {
                return;
            }

            if (action == null) return;

            if (dockP.InvokeRequired)
            {
                // Pool threads take turns on the panel object, so only one of them waits in Invoke
                // at a time.
                lock (dockP)
                {
                    try
                    { dockP.Invoke(action); }
                    catch (Exception ex)
                    { log(ex); }
                }
            }
            else
            {
                try
                { action(); }
                catch (Exception ex)
                { log(ex); }
            }
        }
        /// <summary>
        /// Same behaviour for an action that takes one message, which is passed through Invoke as
        /// its argument.
        /// </summary>
        private void FormInvoke(Action<E_MessageInfo> action, E_MessageInfo o)
        {
            if (ErrorStopAll) return;//运行过程中错误，停止操作，直接返回。
            if (dockP.InvokeRequired)
            {
                lock (dockP)
                {
                    try
                    { dockP.Invoke(action, o); }
                    catch (Exception ex)
                    { log(ex); }
                }
            }
            else
            {
                try
                { action(o); }
                catch (Exception ex)
                { log(ex); }
            }
        }
        private bool InputActionToPool(Action action, bool immediate) { return InputActionToPool(action, immediate, 1); }
        /// <summary>
        /// With immediate set, the action is always queued. Without it, the action is queued only
        /// when more than three worker threads are free and false is returned otherwise, so the
        /// timer's polls are dropped for that tick rather than piled up. An OutOfMemoryException on
        /// an immediate queue is retried after a 500 ms pause while runTms is below 4, so runTms 1
        /// becomes 2, then 3, then 4 and stops. The result says whether the action was queued, not
        /// whether it succeeded.
        /// </summary>
        private bool InputActionToPool(Action action, bool immediate, int runTms)
        {
            try
            {
                if (immediate)
                    ThreadPool.QueueUserWorkItem((obj) => 
                    { 
                        action(); 
                    });
                else
                {
                    int workTs,compTs;
                    ThreadPool.GetAvailableThreads(out workTs, out compTs);
                    if (workTs > 3) ThreadPool.QueueUserWorkItem((obj) => 
                    { 
                        action(); 
                    });
                    else return false;
                }
                return true;
            }
            catch (System.OutOfMemoryException ex)
            {
                log(ex);
                if (immediate && runTms < 4)
                {
                    System.Threading.Thread.Sleep(500);
                    runTms++;
                    return InputActionToPool(action, immediate,runTms);
                }
            }
            catch (Exception ex) { log(ex); }

            return false;
        }
        #endregion
        #region <日志>

        /// <summary>
        /// Adds the class tag in front of the text and drops the line when Log is null.
        /// </summary>
        private void log(string text)
        {
            if (null == Log) return;

            string msg = "[MsgControlHelper] " + text;

            Log(msg);
        }
        /// <summary>
        /// Flattens the message, source, stack trace and failing method name into a single line.
        /// </summary>
        private void log(Exception ex)
        {
            if (null == Log) return;

            string msg = string.Format("[MsgControlHelper Exp][Message]:{0}[Source]:{1}[StackTrace]:{2}[TargetSite.Name]:{3} "
                        , ex.Message, ex.Source, ex.StackTrace, ex.TargetSite != null ? ex.TargetSite.Name : "");

            Log(msg);
        }
        #endregion

        /// <summary>
        /// 开始轮询
        /// </summary>
        public void BeginMsg()
        {
            // Starts polling once, and calls made while the timer exists do nothing. When
            // ErrorStopAll is set, it disposes any timer and returns instead, so polling cannot be
            // restarted after StopMsg or after a null panel.
            if (ErrorStopAll)
            {

                if (null != _timer)
                {
                    _timer.Dispose();
                    _timer = null;
                }
                return;
            }

            if (_timer == null)
            {
                // Each tick queues some of the polls depending on _counter: new messages every 3rd
                // tick, read states every 5th, topic updates every 7th and online states every
                // 11th. Tick 0 runs all four. With the default 2000 ms interval, new messages are
                // polled every 6 s and online states every 22 s. All of them use immediate=false,
                // so a busy pool skips them for that tick.
                _timer = new System.Threading.Timer((o) =>
                {
                    if (_counter > 2147483547) _counter = 0;
                    if (_counter % 3 == 0)
                        InputActionToPool(DoGetMsgs, false);
                    if (_counter % 7 == 0)
                        InputActionToPool(DoGetMsgsForThird, false);
                    if (_counter % 5 == 0)
                        InputActionToPool(DoGetReadState, false);
                    if (_counter % 11 == 0)
                        InputActionToPool(DoGetUserOnLineState, false);
                    _counter++;
                });
                // The one-argument Timer constructor leaves the timer stopped. This call starts
                // it, and it first fires after one interval.
                _timer.Change(DoMsgInterval, DoMsgInterval);
            }
        }
        /// <summary>
        /// Sets ErrorStopAll, which also stops all later FormInvoke work and turns BeginMsg into a
        /// no-op, then disposes the timer. Polls that start after this return at their own
        /// ErrorStopAll checks.
        /// </summary>
        public void StopMsg()
        {
            ErrorStopAll = true;

            if (null != _timer)
            {
                _timer.Dispose();
                _timer = null;
            }
        }

        #region <轮询服务>
        /// <summary>
        /// 获取新消息
        /// </summary>
        private void DoGetMsgs()
        {
            try
            {
                if (ErrorStopAll) return;

                // Asks for messages to this user that come after _maxID and have state 0. Nothing
                // is merged when the call fails or returns an empty list, and any exception is
                // only logged.
                RequestResult<List<E_MessageInfo>> rqst = this.RequestWeb<List<E_MessageInfo>>("GetNewMsgsJson", "M_Receiver=" + UserIdName + "&ID=" + _maxID + "&M_RcvState=0", "");
                if (!rqst.isOk || rqst.data == null || rqst.data.Count < 1) return;
                AddMsgs(rqst.data);
            }
            catch (Exception ex)
            {
                log(ex);
            }
        }
        /// <summary>
        /// 获取协助单会话的新消息
        /// </summary>
        private void DoGetMsgsForThird()
        {
            // For each open tab whose message has isThird(UserIdName) true, this asks for that
            // topic's messages after the latest known ID (0 when none) with state 2, and merges
            // whatever comes back through AddMsgs.
            if (ErrorStopAll) return;
            lock (_Msgs) _Msgs.Sort(new MsgComparer());
            try
            {
                for (int i = 0; i < tabControl_M.TabPages.Count; i++)
                {
                    XtraTabPage pager = this.tabControl_M.TabPages[i];
                    if (pager.Tag == null) continue;
                    E_MessageInfo msg = pager.Tag as E_MessageInfo;
                    if (msg == null) continue;
                    if (msg.isThird(UserIdName))
                    {
                        E_MessageInfo last;
                        lock (_Msgs) last = _Msgs.FindLast(_m => { return _m.M_TopicID == msg.M_TopicID; });
                        RequestResult<List<E_MessageInfo>> rqst = this.RequestWeb<List<E_MessageInfo>>("GetNewMsgsJson"
                            , "M_TopicID=" + msg.M_TopicID + "&ID=" + (last == null ? 0 : last.ID) + "&M_RcvState=2", "");
                        if (rqst.isOk) AddMsgs(rqst.data);
                    }
                }
            }
            catch (Exception ex)
            {
                log(ex);
            }
        }
        /// <summary>
        /// 获取已读状态
        /// </summary>
        private void DoGetReadState()
        {
            // Only tabs whose latest relevant message still has state 0 trigger a request. For an
            // isThird tab, both the tab's sender and its receiver are checked; for a tab whose
            // stored sender is this user, only this user's own messages are checked. The server
            // returns one ID, and each matching unread message with an ID up to it is set to state
            // 1. For example, unread IDs 40, 41 and 45 with a reply of 42 mark 40 and 41 read. All
            // of them are recoloured together afterwards.
            if (ErrorStopAll) return;
            lock (_Msgs) _Msgs.Sort(new MsgComparer());
            List<E_MessageInfo> setList = new List<E_MessageInfo>();

            // The match predicates skip messages whose ID is 0. The state change happens here on
            // the pool thread, and only the recolouring is sent to the UI thread.
            Action<string,Predicate<E_MessageInfo>> setReaded = (qryPara,match) =>
                {
                    RequestResult<int> rqst = this.RequestWeb<int>("GetMsgsState", qryPara, "GET");
                    if (rqst != null && rqst.isOk)
                    {
                        List<E_MessageInfo> lst;
                        lock (_Msgs) lst = _Msgs.FindAll(match);
                        List<E_MessageInfo> lst2 = lst.FindAll(e => { return e.ID <= rqst.data;});
                        if (lst2 != null && lst2.Count > 0)
                        {
                            lst2.ForEach(msg =>
                                {
                                    msg.M_RcvState = 1;
                                    setList.Add(msg);
                                });
                        }
                    }
                };

            try
            {
                for (int i = 0; i < tabControl_M.TabPages.Count;i++ )
                {
                    XtraTabPage pager = this.tabControl_M.TabPages[i];
                    if (pager.Tag == null) continue;
                    E_MessageInfo msg = pager.Tag as E_MessageInfo;
                    if (msg == null) continue;
                    //是协助单
                    if (msg.isThird(UserIdName))
                    {
                        E_MessageInfo m;
                        lock (_Msgs) m = _Msgs.FindLast(_m => _m.M_TopicID == msg.M_TopicID && _m.M_Sender == msg.M_Sender);
                        if (m != null && m.M_RcvState != null && m.M_RcvState == 0)
                        {
                            setReaded("M_TopicID=" + msg.M_TopicID + "&M_RcvState=1&M_Sender=" + msg.M_Sender
                                , (_m2) => { return msg.M_TopicID == _m2.M_TopicID && _m2.ID != 0 && _m2.M_Sender == msg.M_Sender && _m2.M_RcvState == 0; }
                                );
                            setReaded("M_TopicID=" + msg.M_TopicID + "&M_RcvState=1&M_Sender=" + msg.M_Receiver
                                , (_m3) => { return msg.M_TopicID == _m3.M_TopicID && _m3.ID != 0 && _m3.M_Sender == msg.M_Receiver && _m3.M_RcvState == 0; }
                                );
                        }
                    }
                    else if (UserIdName == msg.M_Sender)
                    {
                        E_MessageInfo m;
                        lock (_Msgs) m = _Msgs.FindLast(e => { return msg.M_TopicID == e.M_TopicID && this.UserIdName == e.M_Sender; }
                                );
                        if (m != null && m.M_RcvState != null && m.M_RcvState == 0)
                        {
                            setReaded("M_TopicID=" + msg.M_TopicID + "&M_RcvState=1&M_Sender=" + UserIdName
                                , (m1) => { return msg.M_TopicID == m1.M_TopicID && m1.ID != 0 && m1.M_Sender == UserIdName && m1.M_RcvState == 0; }
                                );
                        }
                    }
                }

                if (setList.Count > 0)
                {
                    // Sorted with MsgComparer_Topic, and then all of them are recoloured in a
                    // single UI-thread call.
                    setList.Sort(new MsgComparer_Topic());
                    FormInvoke(() => { setList.ForEach(eMsg => { SetReadStateColor(eMsg); }); });
                }
            }
            catch (Exception ex)
            {
                log(ex);
            }
        }
        /// <summary>
        /// 获取用户在线状态
        /// </summary>
        private void DoGetUserOnLineState()
        {
            // Collects the other party of every open tab, both sender and receiver except this
            // user. Known flags are carried over and new names default to offline. It then asks
            // the server about all of them in one ";"-joined list and refreshes the caption. Names
            // in the reply that were not asked for are added as well.
            Dictionary<string, bool> _newUS = new Dictionary<string, bool>();
            if (ErrorStopAll) return;
            try
            {
                for (int i = 0; i < tabControl_M.TabPages.Count; i++)
                {
                    XtraTabPage pager = this.tabControl_M.TabPages[i];
                    if (pager.Tag == null) continue;
                    E_MessageInfo msg = pager.Tag as E_MessageInfo;
                    if (msg == null) continue;

                    if (UserIdName != msg.M_Receiver && !_newUS.ContainsKey(msg.M_Receiver))
                    {
                        if (_UsersState.ContainsKey(msg.M_Receiver))
                        {
                            _newUS.Add(msg.M_Receiver, _UsersState[msg.M_Receiver]);
                        }
                        else _newUS.Add(msg.M_Receiver, false);
                    }
                    if (UserIdName != msg.M_Sender && !_newUS.ContainsKey(msg.M_Sender))
                    {
                        if (_UsersState.ContainsKey(msg.M_Sender))
                            _newUS.Add(msg.M_Sender, _UsersState[msg.M_Sender]);
                        else _newUS.Add(msg.M_Sender, false);
                    }
                }

                // The dictionary is replaced before the request, so if the request fails the
                // carried-over flags remain until the next run.
                _UsersState = _newUS;
                if (_UsersState.Count < 1) return;
                string usersQryPara = string.Join(";", _UsersState.Keys.ToArray());
                RequestResult<Dictionary<string, bool>> rqst
                    = this.RequestWeb<Dictionary<string, bool>>("GetUserState", "Users=" + usersQryPara, "GET");
                if (rqst.isOk)
                {
                    foreach (KeyValuePair<string, bool> kp in rqst.data)
                    {
                        if (!_UsersState.ContainsKey(kp.Key)) _UsersState.Add(kp.Key, false);
                        if (kp.Value != _UsersState[kp.Key])
                        {
                            _UsersState[kp.Key] = kp.Value;
                        }
                    }
                    //强制刷新
                    FormInvoke(SetUserOnLineState);
                }
            }
            catch (Exception ex)
            {
                log(ex);
            }
        }
        #endregion

        

        private void ReadReceiptToServer(E_MessageInfo eMsg)
        {
            try
            {
                if (ErrorStopAll) return;
                // Sends the receipt with this user, the message ID, its type and its topic. The
                // reply is ignored, and failures are only logged.
                this.RequestWeb<string>("ReadReceipt", "M_Receiver=" + UserIdName + "&ID=" + eMsg.ID.ToString()
                        + "&M_Type=" + eMsg.M_Type + "&M_TopicID=" + eMsg.M_TopicID, "");
            }
            catch (Exception ex)
            {
                log(ex);
            }
        }
        /// <summary>
        /// Shows one notification card in panel_N and replaces any card already named after the
        /// same ID. The caption is red while the message's state is 0. The OK button sends a
        /// receipt, removes the card and the message from _Msgs, and refreshes the unread count.
        /// The reprint button sends a receipt, calls ReDoByMsg and drops the message, but it leaves
        /// the card in place.
        /// </summary>
        private void AddNotifyControl(E_MessageInfo eMsg)
        {
            if (ErrorStopAll) return;
            int _w = dockP.Width;
            Control tgt = FindNotifyCtrol(eMsg);
            if (tgt != null) { panel_N.Controls.Remove(tgt); tgt.Dispose(); }
            GroupControl groupControl1 = new GroupControl();
            MemoEdit memoEdit;
            SimpleButton btn_reprint;
            SimpleButton btn_Ok;

            panel_N.SuspendLayout();
            dockP.SuspendLayout();

            groupControl1.AppearanceCaption.ForeColor = eMsg.M_RcvState == 0 ? Color.Red : Color.Black;
            groupControl1.AppearanceCaption.Options.UseForeColor = true;
            groupControl1.Controls.Add(memoEdit = new MemoEdit());
            groupControl1.Controls.Add(btn_reprint = new SimpleButton());
            groupControl1.Controls.Add(btn_Ok = new SimpleButton());
            // Docked at the top, so each new card appears above the earlier ones.
            groupControl1.Dock = System.Windows.Forms.DockStyle.Top;
            groupControl1.Name = "groupControl_" + eMsg.ID;
            groupControl1.Size = new System.Drawing.Size(_w - 5, 120);
            groupControl1.Text = "   " + eMsg.M_TopicTitle;
            groupControl1.Tag = eMsg;
            //
            // memoEdit1
            //
            memoEdit.EditValue = eMsg.M_Content;
            memoEdit.Location = new System.Drawing.Point(8, 30);
            memoEdit.Name = "memoEdit_" + eMsg.ID;
            memoEdit.Properties.ReadOnly = true;
            memoEdit.Size = new System.Drawing.Size(_w - 20, 50);
            memoEdit.Properties.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
            memoEdit.Properties.ScrollBars = ScrollBars.None;
            //
            // button_OK
            //
            btn_Ok.Location = new System.Drawing.Point(60, 90);
            btn_Ok.Name = "simpleButton1_" + eMsg.ID;
            btn_Ok.Text = "知道了";
            btn_Ok.Click += (object s, EventArgs e) =>
            {
                
                ThreadPool.QueueUserWorkItem((c) =>
                {
                    ReadReceiptToServer(eMsg);
                });
                panel_N.Controls.Remove(groupControl1);
                groupControl1.Dispose();
                lock (_Msgs) this._Msgs.Remove(eMsg);
                showUnreadTabText();
            };
            //
            // button_reprint
            //
            btn_reprint.Location = new System.Drawing.Point(150, 90);
            btn_reprint.Name = "simpleButton2_" + eMsg.ID;
            btn_reprint.Text = "重新打印";
            btn_reprint.Enabled = false;
            btn_reprint.Click += (object s, EventArgs e) =>
            {
                ThreadPool.QueueUserWorkItem((c) =>
                {
                    ReadReceiptToServer(eMsg);
                });
                
                //重新打印逻辑
                if (this.ReDoByMsg != null) this.ReDoByMsg(eMsg);
                
                lock (_Msgs) this._Msgs.Remove(eMsg);
            };
            panel_N.Controls.Add(groupControl1);

            panel_N.ResumeLayout();
            dockP.ResumeLayout();
        }
        /// <summary>
        /// 添加新消息
        /// </summary>
        /// <param name="list"></param>
        private void AddMsgs(List<E_MessageInfo> list)
        {
            // Merges server messages into _Msgs, using Equals to skip those already present, and
            // then handles only the new ones in MsgComparer order. Types NI, NF and N become
            // notification cards, and type M is added to its conversation tab. A "P" message also
            // starts a background download of its picture. If any message is new, the unread count
            // is refreshed and the panel is made visible. The finally block clears __Updating and,
            // when tabs exist, lays out the selected tab and refreshes the send area once.
            if (list == null || list.Count < 1) return;
            List<E_MessageInfo> list2 = new List<E_MessageInfo>();
            try
            {
                // With __Updating set, the nested AddMessageControl calls skip their own send-area
                // refresh, and this method's finally block does it once for the whole batch.
                lock (this) { __Updating = true; }
                lock (_Msgs) list.ForEach(msg =>
                {
                    E_MessageInfo finded = _Msgs.Find((e) => { return e.Equals(msg); });
                    if (finded == null)
                    {
                        list2.Add(msg);
                        _Msgs.Add(msg);
                    }
                });
                lock (_Msgs) _Msgs.Sort(new MsgComparer());
                list2.Sort(new MsgComparer());
                list2.ForEach((eMsg) =>
                {
                    if ("NI".Equals(eMsg.M_Type) || "NF".Equals(eMsg.M_Type) || "N".Equals(eMsg.M_Type))
                    {
                        FormInvoke(AddNotifyControl, eMsg);
                    }
                    else if ("M".Equals(eMsg.M_Type))
                    {
                        FormInvoke(AddMessageControl, eMsg);
                        if ("P" == eMsg.M_ContentType)
                        {
                            InputActionToPool(() =>
                            {
                                // Paths outside TempPath are ignored. A missing file is
                                // downloaded, with up to two attempts, before the picture box is
                                // switched to it.
                                string fP = TempPath + eMsg.GetSavePath();
                                if (!IsUnderTempPath(fP)) return;
                                bool isfExist = true;
                                if (!File.Exists(fP))
                                {
                                    isfExist = this.DownloadOnly(eMsg, "");
                                }
                                if (isfExist)
                                {
                                    FormInvoke(() =>
                                    {
                                        Control ctr = FindMsgCtrol(eMsg, "pictureBox_P_");
                                        if (ctr != null)
                                        {
                                            PictureBox picB = ctr as PictureBox;
                                            Image img = Image.FromFile(fP);
                                            picB.Image = img;
                                            picB.SizeMode = PictureBoxSizeMode.Zoom;
                                        }
                                    });
                                }
                            }, true);
                        }
                    }
                });
                if (list2.Count > 0)
                {
                    showUnreadTabText();
                    FormInvoke(() => { dockP.Visibility = DockVisibility.Visible; });
                    
                }
            }
            catch (Exception e)
            {
                log(e);
            }
            finally
            {
                lock (this) { __Updating = false; }
                if (tabControl_M.TabPages.Count > 0)
                {
                    XtraTabPage pager = tabControl_M.SelectedTabPage;
                    FormInvoke(() =>
                    {
                        this.ResetControlLocation(pager);
                        this.SetTableMsgState();
                    });
                }
            }
        }
        /// <summary>
        /// Counts messages to this user with state 0 and writes the count into the panel's tab
        /// text. The UI is touched only when the text changes. For example, three unread messages
        /// give the count 3, and none gives 0.
        /// </summary>
        private void showUnreadTabText()
        {
            string txt = "";
            List<E_MessageInfo> notRds;
            lock (_Msgs) notRds = _Msgs.FindAll(e => { return e.M_Receiver == UserIdName && e.M_RcvState != null && e.M_RcvState == 0; });
            if (notRds != null && notRds.Count > 0)
            {
                txt += string.Format("我的消息- {0} 条未读", notRds.Count);
            }
            else
            {
                txt += "我的消息- 0 条未读";
            }
            if (txt != this.dockP.TabText)
            {
                Action action = () =>
                {
                    this.dockP.TabText = dockP.Text = txt;
                };
                FormInvoke(action);
            }
        }
        /// <summary>
        /// Finds the tab for the message's topic or creates one, adds the message's controls to it
        /// and selects it. A new tab's Tag is a copy normalised so that this user is M_Sender and
        /// the other party is M_Receiver, with state 0, no receive date and an empty M_TopicID2;
        /// the tab title is ParentKey. For example, a message from A to this user gives a tab
        /// tagged with sender = this user and receiver = A.
        /// </summary>
        private void AddMessageControl(E_MessageInfo eMsg)
        {
            bool _updating = false;
            // Remembers whether a caller already held __Updating. Only the outermost holder clears
            // it and refreshes the send area in the finally block.
            lock (this)
            {
                _updating = __Updating;
                __Updating = true;
            }
            XtraTabPage xtraTabPage = null;
            try
            {
                #region <添加tab面板>
                xtraTabPage = FindTabPage_Topic(eMsg);
                tabControl_M.SuspendLayout();
                dockP.SuspendLayout();
                if (null == xtraTabPage)
                {
                    E_MessageInfo _eMsg = eMsg.Copy();
                    if (_eMsg.M_Receiver == UserIdName)
                    {
                        _eMsg.M_Receiver = _eMsg.M_Sender;
                        _eMsg.M_Sender = UserIdName;
                    }

                    _eMsg.M_RcvState = 0;
                    _eMsg.M_RcvDate = null;
                    _eMsg.M_TopicID2 = "";
                    // At most six tabs are kept. Adding a seventh removes and disposes the oldest
                    // one, which is TabPages[0].
                    if (tabControl_M.TabPages.Count > 5)
                    {
                        XtraTabPage oldest = tabControl_M.TabPages[0];
                        tabControl_M.TabPages.RemoveAt(0);
                        oldest.Dispose();
                    }
                    xtraTabPage = new XtraTabPage();
                    xtraTabPage.AutoScroll = true;
                    xtraTabPage.Name = "xtraTabPage_" + _eMsg.M_TopicID;
                    xtraTabPage.Text = _eMsg.ParentKey;
                    xtraTabPage.Tag = _eMsg;
                    // Resizing the page lays out all of its messages again.
                    xtraTabPage.SizeChanged += (object s, EventArgs e) =>
                    {
                        this.ResetControlLocation(xtraTabPage, null, xtraTabPage.AutoScrollPosition);
                    };
                    // Clicking the page counts as reading the conversation.
                    xtraTabPage.Click += new System.EventHandler(DoReadReceipt);

                    tabControl_M.TabPages.Add(xtraTabPage);
                }
                xtraTabPage.SuspendLayout();
                // Messages with empty content add no controls. This is how NewMsgAction(string)
                // opens an empty tab.
                if (!string.IsNullOrEmpty(eMsg.M_Content)) AddMsgContentCtrol(eMsg, xtraTabPage);
                xtraTabPage.ResumeLayout();
                this.tabControl_M.SelectedTabPage = xtraTabPage;
                tabControl_M.ResumeLayout();
                dockP.ResumeLayout();
                #endregion
            }
            catch (Exception e)
            {
                log(e);
            }
            finally
            {
                if (!_updating)
                {
                    lock (this) { __Updating = false; }
                    SetTableMsgState();
                }
            }
        }
        /// <summary>
        /// AddMsgContentCtrol
        /// </summary>
        /// <param name="msg"></param>
        /// <param name="pager"></param>
        private void AddMsgContentCtrol(E_MessageInfo msg, XtraTabPage pager)
        {
            #region <创建提示时间Label>
            // Adds one message's controls to a page without positioning them. Control names encode
            // the kind and the side, for example "textBox_Content_R…", and ResetControlLocation
            // splits them on "_" to pick the layout rule and the alignment. Every control's Tag is
            // the message itself, which is how FindMsgCtrol finds it again.
            bool bAddTimer = true;
            string forma = "yy-MM-dd HH:mm";
            #region <判断有没有上一条记录>
            List<E_MessageInfo> lst;
            lock (_Msgs) lst = this._Msgs.FindAll(m1 => { return msg.M_Type == m1.M_Type && msg.M_TopicID == m1.M_TopicID; });
            lst.Sort(new MsgComparer());
            // The time label is left out when the previous message in the topic falls in the same
            // minute (date, hour and minute). The date part is dropped when both fall on the same
            // day: Substring(9) turns "yy-MM-dd HH:mm" into "HH:mm".
            int _msgIndex = lst.IndexOf(msg);
            if (_msgIndex > 0)
            {
                E_MessageInfo preMsg = lst[_msgIndex - 1];
                if (preMsg.M_Date != null)
                {
                    if (preMsg.M_Date.Value.ToString(forma) == msg.M_Date.Value.ToString(forma))
                        bAddTimer = false;
                    if (preMsg.M_Date.Value.Date == msg.M_Date.Value.Date)
                        forma = forma.Substring(9);
                }
            }
            #endregion
            if (bAddTimer)
            {
                Label ctrlT = new Label();
                ctrlT.Text = msg.M_Date.Value.ToString(forma);
                ctrlT.AutoSize = true;
                // The "C" after the underscore makes ResetControlLocation centre the time.
                ctrlT.Name = "label_Time_C" + msg.M_TopicID2;
                ctrlT.Tag = msg;
                ctrlT.Anchor = AnchorStyles.Top;
                #region <创建提示时间Label>
                
                pager.Controls.Add(ctrlT);
                #endregion
            }
            #endregion
            {
                string _lr = "L";
                AnchorStyles _locAnchor = 
                    AnchorStyles.Top | AnchorStyles.Left;//左对齐
                // Messages this user sent are anchored and aligned to the right ("R"), and all
                // others to the left ("L").
                if (msg.M_Sender == UserIdName)
                {
                    _lr = "R";
                    _locAnchor = AnchorStyles.Top | AnchorStyles.Right;//右对齐
                }
                #region <名称>
                if (!string.IsNullOrEmpty(msg.M_Content))
                {
                    Label ctrlN = new Label();
                    ctrlN.AutoSize = true;
                    ctrlN.ForeColor = getColorFrmMsgState(msg);
                    ctrlN.Name = "label_Name_" + _lr + "_" + msg.M_Sender + msg.M_TopicID2;
                    ctrlN.Text = msg.M_Sender;
                    ctrlN.Tag = msg;
                    ctrlN.Anchor = _locAnchor;
                    pager.Controls.Add(ctrlN);
                    #endregion

                    #region <文字>
                    // Content type T becomes a read-only, borderless, multi-line text box. Its
                    // size is set later by ResetControlLocation from the measured text.
                    if (msg.M_ContentType == "T")
                    {
                        TextBox ctrlT = new TextBox();
                        ctrlT.BackColor = System.Drawing.SystemColors.Control;
                        ctrlT.BorderStyle = System.Windows.Forms.BorderStyle.None;

                        ctrlT.Multiline = true;
                        ctrlT.ReadOnly = true;
                        ctrlT.Name = "textBox_Content_" + _lr + msg.M_TopicID2;
                        ctrlT.Text = msg.M_Content;
                        ctrlT.ForeColor = getColorFrmMsgState(msg);
                        ctrlT.Tag = msg;
                        ctrlT.Anchor = _locAnchor;
                        pager.Controls.Add(ctrlT);
                    }
                    #endregion

                    #region <图片>
                    else if (msg.M_ContentType == "P")
                    {
                        PictureBox ctrlP = new PictureBox();
                        ctrlP.WaitOnLoad = false;
                        ctrlP.ErrorImage = Properties.Resources.Loading;

                        // Shows the cached picture when it already exists under TempPath.
                        // Otherwise it shows a loading image, which AddMsgs or NewMsgAction(Image)
                        // replace once the file is saved.
                        string loadingPath = TempPath + msg.GetSavePath();
                        if (IsUnderTempPath(loadingPath) && File.Exists(loadingPath))
                            ctrlP.Image = Image.FromFile(loadingPath);
                        else ctrlP.Image = Properties.Resources.Loading;

                        ctrlP.Size = new Size(70, 70);
                        ctrlP.Name = "pictureBox_P_" + _lr + msg.M_TopicID2;
                        ctrlP.SizeMode = PictureBoxSizeMode.Zoom;
                        ctrlP.Tag = msg;
                        ctrlP.Cursor = Cursors.Hand;
                        ctrlP.Anchor = _locAnchor;
                        // Opens the cached file with the shell's default program. Until that file
                        // exists, a wait message is shown instead.
                        ctrlP.Click += new EventHandler((o, e) =>
                            {
                                string fp = TempPath + msg.GetSavePath();
                                if (!IsUnderTempPath(fp) || !File.Exists(fp))
                                {
                                    MessageBox.Show("尚未下载，请稍后重试。");
                                    return;
                                }
                                Process.Start(fp);
                            });
                        pager.Controls.Add(ctrlP);
                    }
                    #endregion

                    #region <File>
                    else if (msg.M_ContentType == "F")
                    {
                        PictureBox ctrlF = new PictureBox();
                        ctrlF.Image = Properties.Resources.File;
                        ctrlF.Name = "pictureBox_F_" + _lr + msg.M_TopicID2;
                        ctrlF.Size = new System.Drawing.Size(80, 80);
                        ctrlF.SizeMode = PictureBoxSizeMode.StretchImage;
                        ctrlF.Cursor = Cursors.Hand;
                        ctrlF.Tag = msg;
                        ctrlF.Anchor = _locAnchor;
                        // Asks where to save and downloads the file to that path synchronously
                        // within the click. A cancelled dialog gives an empty string, and then
                        // nothing is downloaded.
                        ctrlF.Click += new EventHandler((o, e) =>
                        {
                            string fileName = msg.M_Content;
                            string fp = saveFileDialog(fileName);
                            if (!string.IsNullOrEmpty(fp))
                            {
                                DownloadOnly(msg, fp);
                            }
                        });
                        Label ctrlFName = new Label();
                        ctrlFName.AutoSize = true;
                        ctrlFName.Name = "label_F_" + _lr + msg.M_TopicID2;
                        ctrlFName.ForeColor = getColorFrmMsgState(msg);
                        ctrlFName.Text = msg.M_Content;
                        ctrlFName.Tag = msg;
                        ctrlFName.Anchor = _locAnchor;

                        pager.Controls.Add(ctrlF);
                        pager.Controls.Add(ctrlFName);
                    }
                    #endregion
                }
            }
        }
        private void ResetControlLocation()
        {
            if (tabControl_M.TabPages.Count < 1) return;
            ResetControlLocation(tabControl_M.SelectedTabPage);
        }
        private void ResetControlLocation(E_MessageInfo msg)
        {
            if (tabControl_M.TabPages.Count < 1) return;
            ResetControlLocation(tabControl_M.SelectedTabPage, msg);
        }
        /// <summary>
        /// The overloads without a message lay out every message on the page. When a message is
        /// given, layout starts from that message.
        /// </summary>
        private void ResetControlLocation(XtraTabPage pager)
        {
            this.ResetControlLocation(pager, null, new Point(int.MaxValue, 0));
        }
        private void ResetControlLocation(XtraTabPage pager, E_MessageInfo msg)
        {
            this.ResetControlLocation(pager, msg, new Point(int.MaxValue, 0));
        }
        /// <summary>
        /// ResetControlLocation方法
        /// </summary>
        /// <param name="pager"></param>
        /// <param name="tgtMsg"></param>
        /// <param name="point"></param>
        private void ResetControlLocation(XtraTabPage pager, E_MessageInfo tgtMsg, Point point)
        {
            // Stacks each topic message's controls from top to bottom in MsgComparer order. The
            // usable width is the client width minus 6, and text and pictures are capped at two
            // thirds of that minus 7; a 306-pixel client gives pWidth 300 and maxW 193.
            // Left-aligned controls sit at x=5, right-aligned ones at pWidth - width - 3, and
            // centred ones in the middle. Afterwards the page scrolls so the last laid-out content
            // is in view.
            int pWidth = pager.ClientSize.Width - 6;
            int maxW = pWidth * 2 / 3 - 7;
            int lastTop = -1;
            Func<string, int, Point> locFun = (align, w) =>
            {
                // AutoScrollPosition.Y is zero or negative when the page is scrolled, so adding it
                // turns a content offset into the client coordinate that Location expects.
                int top = pager.AutoScrollPosition.Y + lastTop;
                int left = 0;
                if (align == "L") left = 5;
                else if (align == "C") left = (pWidth - w) / 2;
                else if (align == "R") left = pWidth - w - 3;
                return new Point(left, top);
            };
            // Measures the text within maxW by 500 pixels, then replaces the height with 11 pixels
            // per fitted line plus 5, keeping the measured width. For example, three lines give a
            // height of 38.
            Func<Control, Size> sizeFun = (ctr) =>
            {
                Graphics g = dockP.CreateGraphics();
                g.PageUnit = GraphicsUnit.Display;

                StringFormat format = new StringFormat(StringFormatFlags.DisplayFormatControl);
                int charactersFitted, linesFitted;

                SizeF sizeF = g.MeasureString(ctr.Text, ctr.Font,
                    new Size(maxW, 500), format, out charactersFitted, out linesFitted);
                format.Dispose();
                g.Dispose();

                sizeF.Height = linesFitted * 11 + 5;

                return sizeF.ToSize();
            };
            if (pager == null || pager.Tag == null) return;
            E_MessageInfo msg = pager.Tag as E_MessageInfo;
            if (null == msg) return;
            List<E_MessageInfo> lst;
            lock (_Msgs) lst = this._Msgs.FindAll(m => { return m.M_TopicID == msg.M_TopicID; });
            if (lst == null || lst.Count < 1) return;
            lst.Sort(new MsgComparer());
            // With no target message, every message is laid out from the first one.
            bool reached = null == tgtMsg;

            // If an AddMsgs or AddMessageControl batch, or another layout, holds the flag, this
            // call returns without doing anything.
            lock (this)
            {
                if (__Updating) return;
                __Updating = true;
            }
            try
            {
                pager.SuspendLayout();
                string[] locNames = { "label_Time_C", "label_Name_", "textBox_Content_", "pictureBox_P_", "pictureBox_F_", "label_F_" };
                for (int i = 0; i < lst.Count; i++)
                {
                    E_MessageInfo tmpMsg = lst[i];
                    if (!reached)
                    {
                        // From the target message on, "reached" stays true, so every later
                        // message is laid out as well.
                        reached = tmpMsg.Equals(tgtMsg);
                    }
                    if (!reached) continue;

                    foreach (string locName in locNames)
                    {
                        Control ctr = FindMsgCtrol(pager, tmpMsg, locName);
                        if (ctr == null) continue;
                        // The first control found fixes the starting offset. When resuming at a
                        // target, it is the latest ControlTop in the topic that is greater than 0,
                        // or 0 when there is none; without a target it is 0.
                        if (lastTop < 0)
                        {
                            if (tgtMsg != null)
                            {
                                E_MessageInfo lm = lst.FindLast(f => { return f.ControlTop > 0; });
                                if (lm != null) lastTop = lm.ControlTop;
                                else lastTop = 0;
                            }
                            else lastTop = 0;
                        }

                        // Part [1] of the name picks the rule: Name and Time get 5 extra pixels of
                        // gap, Content is resized to its measured text, and P is scaled down to
                        // maxW. The first letter of part [2] is the alignment. For example,
                        // "pictureBox_P_R…" with a 386×200 image and maxW 193 gives a ratio of 0.5
                        // and a size of 193×100.
                        string[] ss = ctr.Name.Split('_');
                        if (ss.Length < 2) return;
                        string align = ss[2].Substring(0, 1);
                        if (ss[1] == "Name" || ss[1] == "Time") lastTop += 5;
                        else if (ss[1] == "Content")
                        {
                            ctr.Size = sizeFun(ctr);
                        }
                        else if (ss[1] == "P")
                        {
                            PictureBox pb = ctr as PictureBox;
                            if (pb != null && pb.Image != null)
                            {
                                Size imgS = pb.Image.Size;
                                if (imgS.Width > maxW)
                                {
                                    double ratio = maxW * 1.0 / imgS.Width;
                                    pb.Size = new Size(maxW, (int)(imgS.Height * ratio));
                                    pb.SizeMode = PictureBoxSizeMode.Zoom;
                                }
                                else pb.Size = imgS;
                            }
                        }
                        Point pt = locFun(align, ctr.Width);
                        ctr.Location = pt;
                        // Each control moves the offset down by its height plus 2 pixels.
                        lastTop += ctr.Height + 2;
                    }
                    // Stores the bottom of this message, so a later partial layout can resume
                    // below it.
                    tmpMsg.ControlTop = lastTop;
                }
            }
            catch (Exception ex)
            {
                log(ex);
            }
            finally
            {
                lock (this)
                { __Updating = false; }
                pager.ResumeLayout(true);
            }
            // When the content is taller than the page, it scrolls so that the last laid-out
            // content meets the bottom edge.
            if (lastTop > pager.ClientSize.Height)
            {
                pager.AutoScrollPosition = new Point(0, lastTop - pager.ClientSize.Height);
            }
        }

        #region <UserOnLineState>
        /// <summary>
        /// Writes "receiver(state) &lt;=&gt; sender(state)" into the send area's caption for the
        /// selected tab. This user always shows as online, and others only when _UsersState holds
        /// true for them.
        /// </summary>
        private void SetUserOnLineState()
        {
            if (this.tabControl_M.TabPages.Count < 1) return;
            XtraTabPage pager = this.tabControl_M.SelectedTabPage;
            if (pager == null || pager.Tag == null) return;
            E_MessageInfo eMsg = pager.Tag as E_MessageInfo;
            if (null == eMsg) return;
            string format = "{0}({1}) <=> {2}({3})";
            string sState = "不在线";
            string rState = "不在线";
            if (eMsg.M_Sender == UserIdName || (_UsersState.ContainsKey(eMsg.M_Sender) && _UsersState[eMsg.M_Sender])) sState = "在线";
            if (eMsg.M_Receiver == UserIdName || (_UsersState.ContainsKey(eMsg.M_Receiver) && _UsersState[eMsg.M_Receiver])) rState = "在线";

            gc_SendMsg.Text = string.Format(format, eMsg.M_Receiver, rState, eMsg.M_Sender, sState);
        }
        #endregion

        #region <查找控件>
        /// <summary>
        /// 设置阅读状态颜色
        /// </summary>
        private void SetReadStateColor(E_MessageInfo msg)
        {
            // Recolours one message's name, text and file-name controls from its current state.
            // Pictures keep their look.
            Color c = getColorFrmMsgState(msg);
            Control ctr = FindMsgCtrol(msg, "label_Name_");
            if (ctr != null) ctr.ForeColor = c;
            ctr = FindMsgCtrol(msg, "textBox_Content_");
            if (ctr != null) ctr.ForeColor = c;
            ctr = FindMsgCtrol(msg, "label_F_");
            if (ctr != null) ctr.ForeColor = c;
        }
        /// <summary>
        /// State 0 is red, and any other value, including null, is green.
        /// </summary>
        private Color getColorFrmMsgState(E_MessageInfo msg)
        {
            return msg.M_RcvState != null && msg.M_RcvState == 0 ? Color.Red : Color.Green;
        }
        /// <summary>
        /// Returns the first tab whose stored message has the same topic, or null when there is
        /// none.
        /// </summary>
        private XtraTabPage FindTabPage_Topic(E_MessageInfo msg)
        {
            foreach (XtraTabPage itm in tabControl_M.TabPages)
            {
                if (itm.Tag == null) continue;
                E_MessageInfo em = itm.Tag as E_MessageInfo;
                if (em != null && em.M_TopicID == msg.M_TopicID) return itm;
            }
            return null;
        }
        /// <summary>
        /// FindMsgCtrol方法
        /// </summary>
        /// <param name="msg"></param>
        /// <param name="ctrName"></param>
        /// <returns></returns>
        private Control FindMsgCtrol(E_MessageInfo msg, string ctrName)
        {
            // Looks in the message's topic tab, so a message whose tab has been closed finds
            // nothing.
            return FindMsgCtrol(FindTabPage_Topic(msg),msg, ctrName);
        }
        /// <summary>
        /// FindMsgCtrol方法
        /// </summary>
        /// <param name="page"></param>
        /// <param name="msg"></param>
        /// <param name="ctrName"></param>
        /// <returns></returns>
        private Control FindMsgCtrol(XtraTabPage page, E_MessageInfo msg, string ctrName)
        {
            // A control matches when its Tag equals the message and its name contains the given
            // prefix, so a prefix such as "label_Name_" selects one kind of control. The first
            // match is returned.
            if (page == null) return null;
            foreach (Control ctr in page.Controls)
            {
                if (msg.Equals(ctr.Tag) && ctr.Name.Contains(ctrName))
                    return ctr;
            }
            return null;
        }
        /// <summary>
        /// FindMsgCtrol方法
        /// </summary>
        /// <param name="controls"></param>
        /// <param name="msg"></param>
        /// <param name="ctrName"></param>
        /// <returns></returns>
        private Control FindMsgCtrol(Control[] controls, E_MessageInfo msg, string ctrName)
        {
            if (controls == null) return null;
            foreach (Control ctr in controls)
            {
                if (msg.Equals(ctr.Tag) && ctr.Name.Contains(ctrName))
                    return ctr;
            }
            return null;
        }
        /// <summary>
        /// FindNotifyCtrol方法
        /// </summary>
        /// <param name="msg"></param>
        /// <returns></returns>
        private Control FindNotifyCtrol(E_MessageInfo msg)
        {
            // Cards are found by the name built from the message ID, so two notifications with the
            // same ID share one card.
            foreach (Control ctr in panel_N.Controls)
            {
                if (ctr.Name == "groupControl_" + msg.ID)
                    return ctr;
            }
            return null;
        }
        /// <summary>
        /// GetCurrentMsg方法
        /// </summary>
        /// <returns></returns>
        private E_MessageInfo getCurrentMsg()
        {
            // Returns the selected tab's own Tag object, not a copy, and stamps its M_Date with
            // the current time. Copies made from it for sending therefore carry the send time.
            E_MessageInfo eMsg = null;
            XtraTabPage pager = tabControl_M.SelectedTabPage;
            if (pager != null && pager.Tag != null) eMsg = pager.Tag as E_MessageInfo;
            if (null == eMsg) return eMsg;
            eMsg.M_Date = DateTime.Now;
            return eMsg;
        }
        #endregion
        #region <服务器操作处理方法>
        private void QryNotify(string wb)
        {
            try
            {
                if (ErrorStopAll) return;
                // Fetches notifications of types NI and NF to this user for the entered number
                // with state 2, and merges them through AddMsgs.
                RequestResult<List<E_MessageInfo>> rqst
                    = this.RequestWeb<List<E_MessageInfo>>("GetMsgsJson", "M_Receiver=" + UserIdName + "&M_RcvState=2&M_Type=NI;NF&ParentKey="+wb, "");
                if (!rqst.isOk || rqst.data == null || rqst.data.Count < 1) return;
                AddMsgs(rqst.data);
            }
            catch (Exception ex)
            {
                log(ex);
            }
        }
        private void QryMsg(string wbNo)
        {
            // Fetches every type-M message for the entered number with a GET and merges them.
            // AddMsgs opens or fills one tab per topic.
            RequestResult<List<E_MessageInfo>> rqst
                = this.RequestWeb<List<E_MessageInfo>>("GetMsgsJson", "M_Type=M&ParentKey="+wbNo, "GET");
            if (rqst != null && rqst.isOk)
            {
                AddMsgs(rqst.data);
            }
        }
        /// <summary>
        /// Writes the image to TempPath plus GetSavePath(), creating folders as needed. An existing
        /// file is kept and counts as success. A path outside TempPath, or any error, returns
        /// false.
        /// </summary>
        private bool SaveAttFile(E_MessageInfo msg, Image f)
        {
            try
            {
                string fp = TempPath + msg.GetSavePath();
                if (!IsUnderTempPath(fp))
                    return false;
                if (File.Exists(fp))
                    return true;
                string dire = Path.GetDirectoryName(fp);
                if (!Directory.Exists(dire)) Directory.CreateDirectory(dire);
                f.Save(fp);
                return true;
            }
            catch (Exception ex)
            {
                log(ex);
            }
            return false;
        }
        /// <summary>
        /// Same as above, but copies a local file instead. An existing target is never overwritten.
        /// </summary>
        private bool SaveAttFile(E_MessageInfo msg, string sPath)
        {
            try
            {
                string fp = TempPath + msg.GetSavePath();
                if (!IsUnderTempPath(fp))
                    return false;
                if (File.Exists(fp))
                    return true;
                string dire = Path.GetDirectoryName(fp);
                if (!Directory.Exists(dire)) Directory.CreateDirectory(dire);
                File.Copy(sPath, fp);
                return true;
            }
            catch (Exception ex)
            {
                log(ex);
            }
            return false;
        }
        /// <summary>
        /// Shows a modal save dialog preset to the given name. It returns the chosen path, or an
        /// empty string when the dialog is cancelled.
        /// </summary>
        private static string saveFileDialog(string filename)
        {
            SaveFileDialog fileDialog = new SaveFileDialog();
            fileDialog.Title = "保存文件";
            fileDialog.FileName = filename;
            fileDialog.RestoreDirectory = true;
            string RtnStr;
            if (fileDialog.ShowDialog() == DialogResult.OK)
            {
                RtnStr = fileDialog.FileName;
            }
            else
            {
                RtnStr = string.Empty;
            }
            return RtnStr;
        }
        /// <summary>
        /// SendMsgClick事件
        /// </summary>
        private void SendMsgClick()
        {
            // Walks the send box one character at a time and uses the selection type to split the
            // content. Runs of text are sent as "T" messages, flushed once they pass 200
            // characters and before each embedded object; for example, 450 characters go out as
            // 201, 201 and 48. An embedded object is copied through the clipboard, and if it is an
            // image it is sent as a "P" message with a fresh M_TopicID2. Each piece is added to
            // _Msgs and shown before it is posted.
            E_MessageInfo tgtMsg = null;
            Action<E_MessageInfo, string> sendText = (_e, _text) =>
            {
                if (_text == null || _text.Length < 1) return;
                _e.M_RcvState = 0;
                _e.M_RcvDate = null;
                _e.M_Content = _text;
                _e.M_ContentType = "T";
                _e.M_Date = DateTime.Now;
                _e.M_TopicID2 = Guid.NewGuid().ToString();
                if (null == tgtMsg) tgtMsg = _e.Copy();
                lock (_Msgs) _Msgs.Add(_e);
                NewMsgAction(_e);
            };
            StringBuilder sb = new StringBuilder();

            E_MessageInfo eMsg = getCurrentMsg();
            if (null == eMsg) return;
            for (int i = 0; i < richText_M.TextLength; i++)
            {
                richText_M.Select(i, 1);
                switch (richText_M.SelectionType)
                {
                    case RichTextBoxSelectionTypes.Object:
                        if (sb.Length > 0)
                        {
                            sendText(eMsg.Copy(), sb.ToString());
                            sb = new StringBuilder();
                        }

                        // Copying the selection replaces whatever was on the clipboard, and the
                        // clipboard is cleared after an image is sent.
                        richText_M.Copy();
                        Image img = Clipboard.GetImage();
                        if (img != null)
                        {
                            E_MessageInfo _e = eMsg.Copy();
                            _e.M_RcvState = 0;
                            _e.M_ContentType = "P";
                            _e.M_Content = "temp.bmp";
                            _e.M_TopicID2 = Guid.NewGuid().ToString();
                            lock (_Msgs) _Msgs.Add(_e);
                            if (null == tgtMsg) tgtMsg = _e.Copy();
                            NewMsgAction(_e, img);
                            Clipboard.Clear();
                        }
                        break;
                    case RichTextBoxSelectionTypes.Text:
                        sb.Append(richText_M.SelectedText);
                        if (sb.Length > 200)
                        {
                            sendText(eMsg.Copy(), sb.ToString());
                            sb = new StringBuilder();
                        }
                        break;
                    case RichTextBoxSelectionTypes.Empty:
                        break;
                }
            }
            // Sends the remaining text. sendText ignores an empty string.
            sendText(eMsg.Copy(), sb.ToString());
            // After clearing the box, the page is laid out from the first new message.
            richText_M.Clear();
            ResetControlLocation(tabControl_M.SelectedTabPage, tgtMsg);

            richText_M.Select();
        }
        private void NewMsgAction(E_MessageInfo msg)
        {
            NewMsgAction(msg, "");
        }
        /// <summary>
        /// Shows the message at once, then posts it on a pool thread. For an "F" message with a
        /// path, the file is first copied into TempPath. On success the server's ID is written back
        /// into the message.
        /// </summary>
        private void NewMsgAction(E_MessageInfo msg, string filePath)
        {
            FormInvoke(AddMessageControl, msg);
            InputActionToPool(() =>
            {
                this.PostLocalFileToServer(msg, filePath, 1);
            }, true);
        }
        /// <summary>
        /// For pictures, this shows the message, then on a pool thread saves the image into
        /// TempPath and posts the file from another pool thread. It then waits 300 ms, swaps the
        /// loading image for the saved file and lays the page out again from this message.
        /// </summary>
        private void NewMsgAction(E_MessageInfo msg, Image img)
        {
            FormInvoke(AddMessageControl, msg);
            if ("P" == msg.M_ContentType && null != img)
            {
                InputActionToPool(() =>
                {
                    if (this.SaveAttFile(msg, img))
                    {
                        InputActionToPool(() =>
                        {
                            this.PostFileToServer(msg, 1);
                        }, true);

                        System.Threading.Thread.Sleep(300);
                        Control ctr = FindMsgCtrol(msg, "pictureBox_P_");
                        if (ctr != null)
                        {
                            PictureBox picB = ctr as PictureBox;
                            if (picB != null)
                                FormInvoke(() =>
                                {
                                    picB.Image = Image.FromFile(TempPath + msg.GetSavePath());
                                    picB.SizeMode = PictureBoxSizeMode.Zoom;
                                    this.ResetControlLocation(tabControl_M.SelectedTabPage, msg);
                                });
                        }
                    }
                }, true);
            }
        }
        private void NewMsgAction(string wbNo)
        {
            // Asks the server which user belongs to the entered number, and an error box is shown
            // when that fails. Otherwise a type-M message with a fresh topic, no content and this
            // user as sender is only shown, not posted or added to _Msgs, so the tab stays empty
            // until a real message is sent into it.
            RequestResult<string> rqst = this.RequestWeb<string>("GetUserByWb", "wbNo=" + wbNo, "");
            if (rqst == null || !rqst.isOk)
            {
                MessageBox.Show("运单号填写错误。");
                return;
            }
            E_MessageInfo msg = new E_MessageInfo();
            msg.M_Type = "M";
            msg.M_RcvClass = "U";
            msg.ParentID = 0;
            msg.ParentKey = wbNo;
            msg.M_TopicID = Guid.NewGuid().ToString();
            msg.M_Date = DateTime.Now;
            msg.M_Sender = UserIdName;
            msg.M_Receiver = rqst.data;
            msg.M_TopicID2 = Guid.NewGuid().ToString();
            
            FormInvoke(() =>
            {
                AddMessageControl(msg);
            });
        }
        /// <summary>
        /// Uploads the saved attachment together with the message fields. Started with 1, it makes
        /// at most two attempts: 1 fails, then 2 is tried, and 3 stops.
        /// </summary>
        private bool PostFileToServer(E_MessageInfo msg, int execCts)
        {
            var rqst = this.PostFileWeb<int>("NewMessage", msg, msg.ToKeyValue());
            if (rqst != null && rqst.isOk)
            {
                msg.ID = rqst.data;
                return true;
            }
            else
            {
                execCts++;
                if (execCts < 3)
                    return PostFileToServer(msg, execCts);
                else
                {
                    return false;
                }
            }
        }
        /// <summary>
        /// For a file message with a path, the file is copied into TempPath and uploaded; anything
        /// else is posted as fields only. Started with 1, it makes at most three attempts, numbered
        /// 1, 2 and 3. Each retry repeats the copy, which returns at once when the target already
        /// exists.
        /// </summary>
        private bool PostLocalFileToServer(E_MessageInfo msg, string filePath, int execCts)
        {
            //先本地保存再传服务器
            RequestResult<int> rqst = null;
            if ("F" == msg.M_ContentType && !string.IsNullOrEmpty(filePath))
            {
                if (this.SaveAttFile(msg, filePath))
                {
                    rqst = this.PostFileWeb<int>("NewMessage", msg, msg.ToKeyValue());
                }
            }
            else
            {
                rqst = this.RequestWeb<int>("NewMessage", msg.ToKeyValue(), "POST");
            }
            if (rqst != null && rqst.isOk)
            {
                msg.ID = rqst.data;
                return true;
            }
            else
            {
                if (execCts < 3)
                {
                    execCts++;
                    return PostLocalFileToServer(msg, filePath, execCts);
                }
                else
                {
                    return false;
                }
            }
        }

        private bool DownloadOnly(E_MessageInfo msg, string savePath)
        {
            // The second call runs only when the first returns false, so there are at most two
            // attempts. An empty savePath downloads into the TempPath cache.
            if (DownloadWeb("GetMsgFile", msg, savePath) || DownloadWeb("GetMsgFile", msg, savePath))
            {
                return true;
            }
            else
                return false;
        }
        /// <summary>
        /// Posts a text notification of type N to a fixed receiver, cutting the content to 499
        /// characters. An empty message counts as success without any request. Returns whether the
        /// server accepted the notification.
        /// </summary>
        public bool PostErrMsg(string errMsg)
        {
            if (string.IsNullOrEmpty(errMsg))
                return true;

            E_MessageInfo msg = new E_MessageInfo();
            msg.M_Content = errMsg.Length > 499 ? errMsg.Substring(0, 499) : errMsg;
            msg.M_ContentType = "T";
            msg.M_Date = DateTime.Now;
            msg.M_RcvClass = "U";
            msg.M_RcvState = 0;
            msg.M_Receiver = "helpdesk01";
            msg.M_Sender = UserIdName;
            msg.M_TopicID = Guid.NewGuid().ToString();
            msg.M_TopicTitle = "网络错误通知";
            msg.M_Type = "N";
            msg.ParentID = 0;

            RequestResult<int> rqst = this.RequestWeb<int>("NewMessage", msg.ToKeyValue(), "POST");
            return rqst != null && rqst.isOk;
        }

        #endregion

        #region <http 请求>
        /// <summary>
        /// RequestWeb方法
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="url"></param>
        /// <param name="postContent"></param>
        /// <param name="method"></param>
        /// <returns></returns>
        private RequestResult<T> RequestWeb<T>(string url, string postContent, string method)
        {
            // Every field, including the token and __CsUser, goes into the query string even for a
            // POST, which is sent with an empty body (ContentLength 0). An empty method means GET.
            // The JSON reply is deserialised into RequestResult<T>. An exception is logged, and
            // the default result is returned with the exception text as its message.
            RequestResult<T> rqst = new RequestResult<T>();
            url = _url + url;
            if (string.IsNullOrEmpty(postContent))
                postContent = "";
            else postContent += "&";
            postContent += "token=YOUR_TOKEN&__CsUser=" + UserIdName;

            HttpWebRequest request = this.CreateRequest(url + "?" + postContent);
            request.Method = string.IsNullOrEmpty(method) ? "GET" : method;
            request.ContentType = "application/json; charset=utf-8";

            if (request.Method != "GET")
                request.ContentLength = 0;

            string content = "";
            try
            {
                log("request.GetResponse() start");
                using (WebResponse response = request.GetResponse())
                {
                    log("request.GetResponse() end");
                    Stream resStream = response.GetResponseStream();

                    if (resStream != null)
                    {
                        StreamReader reader = new StreamReader(resStream);
                        content = reader.ReadToEnd();
                        reader.Close();
                    }
                }

                if (string.IsNullOrEmpty(content))
                {
                    rqst.state = "error";
                }


                StringReader sr = new StringReader(content);
                JsonTextReader reader2 = new JsonTextReader(sr);
                try
                {
                    rqst = new JsonSerializer().Deserialize<RequestResult<T>>(reader2);
                }
                finally
                {
                    sr.Close();
                    reader2.Close();
                }
            }
            catch (Exception ex)
            {
                this.LogWebException(request, ex);
                rqst.message = ex.Message;
            }
            return rqst;
        }
        /// <summary>
        /// PostFileWeb方法
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="url"></param>
        /// <param name="msg"></param>
        /// <param name="postContent"></param>
        /// <returns></returns>
        private RequestResult<T> PostFileWeb<T>(string url, E_MessageInfo msg, string postContent)
        {
            // Uploads TempPath plus GetSavePath() as a single multipart part named "file", using
            // M_Content as the file name, with the message fields also in the query string. The
            // boundary is the current tick count in hexadecimal. When the file is missing or
            // outside TempPath, the default result is returned without any request. The whole file
            // is read into memory before it is written, and the timeout is 60 s.
            RequestResult<T> rqst = new RequestResult<T>();
            url = _url + url;
            if (string.IsNullOrEmpty(postContent))
                postContent = "";
            else postContent += "&";
            postContent += "token=YOUR_TOKEN&__CsUser=" + UserIdName;

            postContent += "&" + msg.ToKeyValue();

            HttpWebRequest request = this.CreateRequest(url + "?" + postContent);
            request.Timeout = 60000;
            string boundary = DateTime.Now.Ticks.ToString("X"); // 随机分隔线
            request.Method = "POST";
            request.ContentType = "multipart/form-data;charset=utf-8;boundary=" + boundary;
            byte[] itemBoundaryBytes = Encoding.UTF8.GetBytes("\r\n--" + boundary + "\r\n");
            byte[] endBoundaryBytes = Encoding.UTF8.GetBytes("\r\n--" + boundary + "--\r\n");

            string fileName = msg.M_Content;
            var formdataTemplate = string.Format("Content-Disposition:form-data;name=\"file\";filename=\"{0}\"\r\nContent-Type:application/octet-stream\r\n\r\n", fileName);
            byte[] formdataBytes = Encoding.UTF8.GetBytes(formdataTemplate);
            byte[] buffer;
            string filePath = TempPath + msg.GetSavePath();
            if (!IsUnderTempPath(filePath) || !File.Exists(filePath))
            {
                return rqst;
            }
            using (var ms = new FileStream(filePath, FileMode.Open, FileAccess.Read))
            {
                buffer = new byte[ms.Length];
                ms.Read(buffer, 0, buffer.Length);
                ms.Close();
            }

            string content = "";
            try
            {
                using (Stream postStream = request.GetRequestStream())
                {
                    postStream.Write(itemBoundaryBytes, 0, itemBoundaryBytes.Length);
                    postStream.Write(formdataBytes, 0, formdataBytes.Length);
                    postStream.Write(buffer, 0, buffer.Length);
                    postStream.Write(endBoundaryBytes, 0, endBoundaryBytes.Length);
                    postStream.Close();
                }

                log("request.GetResponse() start");
                using (WebResponse response = request.GetResponse())
                {
                    log("request.GetResponse() end");
                    Stream resStream = response.GetResponseStream();

                    if (resStream != null)
                    {
                        StreamReader reader = new StreamReader(resStream);
                        content = reader.ReadToEnd();
                        reader.Close();
                    }
                }

                if (string.IsNullOrEmpty(content))
                {
                    rqst.state = "error";
                }

                StringReader sr = new StringReader(content);
                JsonTextReader reader2 = new JsonTextReader(sr);
                try
                {
                    rqst = new JsonSerializer().Deserialize<RequestResult<T>>(reader2);
                }
                finally
                {
                    sr.Close();
                    reader2.Close();
                }
            }
            catch (Exception ex)
            {
                this.LogWebException(request, ex);
                rqst.message = ex.Message;
            }
            return rqst;
        }
        /// <summary>
        /// 直下载方法
        /// </summary>
        /// <param name="url"></param>
        /// <param name="msg"></param>
        /// <param name="saveAsPath"></param>
        private bool DownloadWeb(string url, E_MessageInfo msg,string saveAsPath)
        {
            // GETs the message's file and streams it in 1 KB chunks, either to saveAsPath when one
            // is given or to the TempPath cache. A path chosen in the save dialog is used exactly
            // as given. The timeout is 5 minutes, and true is returned only after the whole stream
            // has been written and flushed.
            url = _url + url;
            string postContent = "&";
            postContent += "token=YOUR_TOKEN&__CsUser=" + UserIdName;
            postContent += "&" + msg.ToKeyValue();

            HttpWebRequest request = this.CreateRequest(url + "?" + postContent);
            request.Method = "GET";
            request.Timeout = 300000;
            HttpWebResponse response = null;

            Stream reader = null;
            Stream downloadFileStream = null;
            
            try
            {
                log("request.GetResponse() start");
                response = (HttpWebResponse)request.GetResponse();
                log("request.GetResponse() end");
                reader = response.GetResponseStream();
                #region <下载>

                string savePath = TempPath + msg.GetSavePath();
                if (!string.IsNullOrEmpty(saveAsPath))
                    savePath = saveAsPath;
                else if (!IsUnderTempPath(savePath))
                    return false;
                string dire = Path.GetDirectoryName(savePath);
                if (!Directory.Exists(dire)) Directory.CreateDirectory(dire);

                //FileStream是.Net框架用来读写文件的类（当然还有其他的方法），其中FileMode.Create参数表明新建文件
                downloadFileStream = new FileStream(savePath, FileMode.Create);
               
                byte[] buff = new byte[1024];
                int c = reader.Read(buff, 0, buff.Length);
                while (c > 0)
                {
                    downloadFileStream.Write(buff, 0, c);
                    c = reader.Read(buff, 0, buff.Length);
                }
                downloadFileStream.Flush();
                #endregion
                return true;
            }
            catch (Exception ex)
            {
                this.LogWebException(request, ex);
            }

            finally
            {
                if (response != null) response.Close();
                if (downloadFileStream != null) downloadFileStream.Close();
                if (reader != null) reader.Close();
            }
            return false;
        }
        private bool DownloadWeb(string url, E_MessageInfo msg)
        {
            return DownloadWeb(url, msg,"");
        }
        /// <summary>
        /// Resolves both paths to full form and does a case-insensitive prefix test against
        /// TempPath with a trailing separator added. The separator keeps a sibling folder whose
        /// name merely starts with the same text from passing. Any path error returns false.
        /// </summary>
        private bool IsUnderTempPath(string path)
        {
            try
            {
                string root = Path.GetFullPath(string.IsNullOrEmpty(TempPath) ? "." : TempPath);
                if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
                    root += Path.DirectorySeparatorChar;
                string full = Path.GetFullPath(path);
                return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }
        /// <summary>
        /// Default 10-second timeout, which the upload and the download override. The limit of
        /// three concurrent connections is set on the ServicePoint, which every request to the same
        /// endpoint shares.
        /// </summary>
        private HttpWebRequest CreateRequest(string url)
        {
            
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Timeout = 10000;

            request.ServicePoint.ConnectionLimit = 3;

            return request;
        }
        /// <summary>
        /// Logs the service point's connection count and limit, the timeout, the URL up to its path
        /// (the query string is left out), the content type, the method and the exception message.
        /// Errors raised while building the log line are swallowed.
        /// </summary>
        private void LogWebException(HttpWebRequest request, Exception ex)
        {
            if (_errTimes > 10) return;//可能会无限循环
            _errTimes++;
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendFormat("{0}:{1}", "ServicePoint.CurrentConnections", request.ServicePoint.CurrentConnections).AppendLine()
                    .AppendFormat("{0}:{1}", "ServicePoint.ConnectionLimit", request.ServicePoint.ConnectionLimit).AppendLine()
                    .AppendFormat("{0}:{1}", "Timeout", request.Timeout).AppendLine()
                    .AppendFormat("{0}:{1}", "RequestUri.OriginalString", request.RequestUri.GetLeftPart(UriPartial.Path)).AppendLine()
                    .AppendFormat("{0}:{1}", "ContentType", request.ContentType).AppendLine()
                    .AppendFormat("{0}:{1}", "Method", request.Method).AppendLine()
                    .AppendFormat("{0}:{1}", "ex.Message", ex.Message);
                log(sb.ToString());
            }
            catch (Exception) { }

        }

        #endregion
    }
}
