// Stand-in for the third-party MdiTabControl (a tab strip that hosts forms). Each form added becomes
// a tab with its Text and a close button; the selected form fills the area under the strip. The close
// button calls Form.Close(), so a FormClosing handler may cancel it; the tab goes on FormClosed.
// TabSelected is raised with the selected form as sender. Only the members Scribe uses are here.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace MdiTabControl
{
    public class TabPage
    {
        internal TabPage(Form form) { Form = form; }
        public object Form { get; private set; }
        internal Rectangle Bounds;
        internal Rectangle CloseBounds;
    }

    public class TabControl : UserControl
    {
        public enum TabAlignment { Top, Bottom }
        public enum Weight { Soft, Medium, Strong }
        public enum FlowDirection { LeftToRight, RightToLeft }

        public class GetTabRegionEventArgs : EventArgs
        {
            public GetTabRegionEventArgs(Point[] points, int tabWidth) { Points = points; TabWidth = tabWidth; }
            public Point[] Points { get; set; }
            public int TabWidth { get; private set; }
        }

        public delegate void GetTabRegionEventHandler(object sender, GetTabRegionEventArgs e);
        public delegate void TabSelectedEventHandler(object sender, EventArgs e);

        public class TabPageCollection : IEnumerable
        {
            private readonly TabControl _Owner;
            internal readonly List<TabPage> Items = new List<TabPage>();

            internal TabPageCollection(TabControl owner) { _Owner = owner; }
            public int Count { get { return Items.Count; } }
            public TabPage this[int index] { get { return Items[index]; } }
            public TabPage Add(Form form) { return _Owner.AddForm(form); }
            public IEnumerator GetEnumerator() { return Items.ToArray().GetEnumerator(); }
        }

        private const int StripHeight = 26;
        private readonly Panel _Host = new Panel();
        private TabPage _Selected;
        private TabPage _Hot;

        public TabControl()
        {
            TabPages = new TabPageCollection(this);
            DoubleBuffered = true;
            Alignment = TabAlignment.Top;
            BackHighColor = SystemColors.GradientActiveCaption;
            TabCloseButtonSize = new Size(16, 16);
            TabIconSize = new Size(16, 16);
            _Host.Dock = DockStyle.Fill;
            Controls.Add(_Host);
            Padding = new Padding(0, StripHeight, 0, 0);
        }

        public event GetTabRegionEventHandler GetTabRegion;
        public event TabSelectedEventHandler TabSelected;

        public TabPageCollection TabPages { get; private set; }
        /// <summary>
        /// Alignment, TabsDirection and the other style properties below are only stored here; this
        /// stub always draws tabs along the top, left to right, while MdiTabControl uses them to
        /// place and shape its tabs.
        /// </summary>
        public TabAlignment Alignment { get; set; }
        public Color BackHighColor { get; set; }
        public ToolStripRenderer MenuRenderer { get; set; }
        public SmoothingMode SmoothingMode { get; set; }
        public Weight TabBorderEnhanceWeight { get; set; }
        public Image TabCloseButtonImage { get; set; }
        public Image TabCloseButtonImageDisabled { get; set; }
        public Image TabCloseButtonImageHot { get; set; }
        public Size TabCloseButtonSize { get; set; }
        public Size TabIconSize { get; set; }
        public FlowDirection TabsDirection { get; set; }

        public object SelectedForm { get { return _Selected == null ? null : _Selected.Form; } }

        private TabPage AddForm(Form form)
        {
            TabPage page = new TabPage(form);
            form.TopLevel = false;
            form.FormBorderStyle = FormBorderStyle.None;
            form.Dock = DockStyle.Fill;
            form.FormClosed += Form_FormClosed;
            form.TextChanged += delegate { Invalidate(); };
            TabPages.Items.Add(page);
            _Host.Controls.Add(form);
            Select(page);
            return page;
        }

        private void Form_FormClosed(object sender, FormClosedEventArgs e)
        {
            TabPage page = TabPages.Items.Find(delegate(TabPage p) { return p.Form == sender; });
            if (page == null)
                return;
            int index = TabPages.Items.IndexOf(page);
            TabPages.Items.Remove(page);
            _Host.Controls.Remove((Form)sender);
            if (_Selected == page)
            {
                _Selected = null;
                if (TabPages.Count > 0)
                    Select(TabPages.Items[Math.Min(index, TabPages.Count - 1)]);
            }
            Invalidate();
        }

        private void Select(TabPage page)
        {
            _Selected = page;
            Form form = (Form)page.Form;
            form.Show();
            form.BringToFront();
            Invalidate();
            if (TabSelected != null)
                TabSelected(form, EventArgs.Empty);
        }

        private void LayoutTabs(Graphics g)
        {
            int x = 2;
            foreach (TabPage p in TabPages.Items)
            {
                int w = (int)g.MeasureString(((Form)p.Form).Text ?? "", Font).Width + TabCloseButtonSize.Width + 20;
                p.Bounds = new Rectangle(x, 2, w, StripHeight - 2);
                p.CloseBounds = new Rectangle(x + w - TabCloseButtonSize.Width - 4, 2 + (StripHeight - 2 - TabCloseButtonSize.Height) / 2,
                    TabCloseButtonSize.Width, TabCloseButtonSize.Height);
                x += w + 2;
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode;
            LayoutTabs(g);
            using (Brush back = new SolidBrush(BackHighColor))
                g.FillRectangle(back, 0, 0, Width, StripHeight);
            foreach (TabPage p in TabPages.Items)
            {
                Rectangle r = p.Bounds;
                Point[] pts = { new Point(r.Left, r.Bottom), new Point(r.Left, r.Top + 3), new Point(r.Left + 3, r.Top),
                    new Point(r.Right - 3, r.Top), new Point(r.Right, r.Top + 3), new Point(r.Right, r.Bottom) };
                if (GetTabRegion != null)
                {
                    // The handler shapes the tab in tab-local coordinates.
                    Point[] local = Array.ConvertAll(pts, delegate(Point q) { return new Point(q.X - r.Left, q.Y - r.Top); });
                    GetTabRegionEventArgs args = new GetTabRegionEventArgs(local, r.Width - 15);
                    GetTabRegion(this, args);
                    pts = Array.ConvertAll(args.Points, delegate(Point q) { return new Point(q.X + r.Left, q.Y + r.Top); });
                }
                using (Brush fill = new SolidBrush(p == _Selected ? SystemColors.Window : SystemColors.Control))
                    g.FillPolygon(fill, pts);
                g.DrawPolygon(SystemPens.ControlDark, pts);
                using (Brush text = new SolidBrush(ForeColor))
                    g.DrawString(((Form)p.Form).Text ?? "", Font, text, r.Left + 6, r.Top + (r.Height - Font.Height) / 2);
                Image img = p == _Hot ? TabCloseButtonImageHot : TabCloseButtonImage;
                if (img != null)
                    g.DrawImage(img, p.CloseBounds);
                else
                    g.DrawString("x", Font, Brushes.Black, p.CloseBounds.Location);
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            TabPage hot = TabPages.Items.Find(delegate(TabPage p) { return p.CloseBounds.Contains(e.Location); });
            if (hot != _Hot)
            {
                _Hot = hot;
                Invalidate(new Rectangle(0, 0, Width, StripHeight));
            }
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            foreach (TabPage p in TabPages.Items.ToArray())
            {
                if (p.CloseBounds.Contains(e.Location))
                {
                    ((Form)p.Form).Close();
                    return;
                }
                if (p.Bounds.Contains(e.Location))
                {
                    Select(p);
                    return;
                }
            }
        }
    }
}
