using System;
using System.Drawing;
using System.Windows.Forms;

namespace Scribe
{
    /// <summary>
    /// The bar under the document: the group status text, and the button that shows or hides the group
    /// chat, enabled while the group is online.
    /// </summary>
    public class StatusBar : ScribeControl
    {
        private Label StatusLabel;
        private Button ChatButton;

        public StatusBar()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            this.StatusLabel = new Label();
            this.ChatButton = new Button();
            this.SuspendLayout();
            //
            // StatusLabel
            //
            this.StatusLabel.Dock = DockStyle.Fill;
            this.StatusLabel.Name = "StatusLabel";
            this.StatusLabel.TextAlign = ContentAlignment.MiddleLeft;
            //
            // ChatButton
            //
            this.ChatButton.Dock = DockStyle.Right;
            this.ChatButton.Enabled = false;
            this.ChatButton.Name = "ChatButton";
            this.ChatButton.Size = new Size(100, 27);
            this.ChatButton.Text = "Group Chat";
            this.ChatButton.UseVisualStyleBackColor = true;
            this.ChatButton.Click += new EventHandler(this.ChatButton_Click);
            //
            // StatusBar
            //
            this.Controls.Add(this.StatusLabel);
            this.Controls.Add(this.ChatButton);
            this.Name = "StatusBar";
            this.Size = new Size(842, 27);
            this.ResumeLayout(false);
        }

        /// <summary>The status text shown on the left.</summary>
        public string Status
        {
            get { return StatusLabel.Text; }
            set { StatusLabel.Text = value; }
        }

        public void EnableButton()
        {
            ChatButton.Enabled = true;
        }

        public void DisableButton()
        {
            ChatButton.Enabled = false;
        }

        private void ChatButton_Click(object sender, EventArgs e)
        {
            if (Mediator != null)
                Mediator.ToggleGroupChat();
        }
    }
}
