using System;
using System.Drawing;
using System.Windows.Forms;

namespace Scribe
{
    /// <summary>
    /// The narrow side bar shown while the side bar is collapsed: an expand button and the three panel
    /// buttons, drawn vertically. Any of them asks to expand, and the clicked button names the panel
    /// to show.
    /// </summary>
    public class CollapsedSideBar : AbstractSideBar
    {
        public delegate void ExpandEvent(object sender, EventArgs e);
        public event ExpandEvent Expand;

        private GradButton ExpandBtn;

        public CollapsedSideBar()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            this.ExpandBtn = new GradButton();
            this.SuspendLayout();
            //
            // ExpandBtn
            //
            this.ExpandBtn.BeginColor = System.Drawing.SystemColors.GradientActiveCaption;
            this.ExpandBtn.BeginHighlightColor = System.Drawing.Color.Orange;
            this.ExpandBtn.Dock = DockStyle.Top;
            this.ExpandBtn.EndColor = System.Drawing.SystemColors.ControlLightLight;
            this.ExpandBtn.EndHighlightColor = System.Drawing.SystemColors.ControlLightLight;
            this.ExpandBtn.IsVertical = false;
            this.ExpandBtn.Name = "ExpandBtn";
            this.ExpandBtn.SaveIsSelected = false;
            this.ExpandBtn.Size = new Size(42, 31);
            this.ExpandBtn.Text = ">>";
            this.ExpandBtn.Click += new EventHandler(this.ExpandBtn_Click);
            // The panel buttons stand on end under the expand button.
            foreach (GradButton btn in new GradButton[] { MyGroupBtn, MyContactBtn, PnmBtn })
            {
                btn.IsVertical = true;
                btn.Size = new Size(42, 140);
                btn.Text = btn.Text.Trim();
            }
            this.Controls.Add(this.ExpandBtn);
            this.Controls.SetChildIndex(this.ExpandBtn, this.Controls.Count - 1);
            this.Name = "CollapsedSideBar";
            this.Size = new Size(42, 463);
            this.ResumeLayout(false);
        }

        private void RaiseExpand(object sender, EventArgs e)
        {
            if (Expand != null)
                Expand(sender, e);
        }

        private void ExpandBtn_Click(object sender, EventArgs e)
        {
            RaiseExpand(sender, e);
        }

        protected override void MyGroupBtnClick(object sender, EventArgs e)
        {
            RaiseExpand(sender, e);
        }

        protected override void MyContactBtnClick(object sender, EventArgs e)
        {
            RaiseExpand(sender, e);
        }

        protected override void PnmBtnClick(object sender, EventArgs e)
        {
            RaiseExpand(sender, e);
        }
    }
}
