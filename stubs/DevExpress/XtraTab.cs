// Stand-in for DevExpress.XtraTab (DevExpress is served by no registry here): own code on
// System.Windows.Forms, only what MsgControlHelper calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;

namespace DevExpress.XtraTab
{
    public class XtraTabPage : TabPage { }

    public class TabPageChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Carries only the newly selected page; DevExpress's TabPageChangedEventArgs also offers
        /// PrevPage.
        /// </summary>
        public TabPageChangedEventArgs(XtraTabPage page) { Page = page; }
        public XtraTabPage Page { get; private set; }
    }

    public class XtraTabControl : TabControl
    {
        public XtraTabControl() { TabPages = new XtraTabPageCollection(this, base.TabPages); }
        public new XtraTabPageCollection TabPages { get; private set; }
        public XtraTabPage SelectedTabPage
        {
            get { return SelectedTab as XtraTabPage; }
            set { SelectedTab = value; }
        }
        public event EventHandler<TabPageChangedEventArgs> SelectedPageChanged;
        private XtraTabPage reportedPage;
        protected override void OnSelectedIndexChanged(EventArgs e)
        {
            base.OnSelectedIndexChanged(e);
            ReportSelectedPage();
        }
        /// <summary>Raises SelectedPageChanged when the selected page is not the one last reported.</summary>
        private void ReportSelectedPage()
        {
            if (reportedPage == SelectedTabPage) return;
            reportedPage = SelectedTabPage;
            if (SelectedPageChanged != null) SelectedPageChanged(this, new TabPageChangedEventArgs(reportedPage));
        }

        public class XtraTabPageCollection : IEnumerable<XtraTabPage>
        {
            private readonly XtraTabControl owner;
            private readonly TabPageCollection pages;
            internal XtraTabPageCollection(XtraTabControl owner, TabPageCollection pages) { this.owner = owner; this.pages = pages; }
            public XtraTabPage this[int index] { get { return (XtraTabPage)pages[index]; } }
            public int Count { get { return pages.Count; } }
            public void Add(XtraTabPage page) { pages.Add(page); }
            public void Remove(XtraTabPage page) { pages.Remove(page); owner.ReportSelectedPage(); }
            public void RemoveAt(int index) { pages.RemoveAt(index); owner.ReportSelectedPage(); }
            public IEnumerator<XtraTabPage> GetEnumerator()
            {
                foreach (TabPage page in pages) yield return (XtraTabPage)page;
            }
            IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
        }
    }
}
