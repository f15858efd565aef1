using System;
using System.Drawing;
using System.Windows.Forms;

namespace Scribe
{
    /// <summary>The window shown while the program starts.</summary>
    public class SplashForm : Form
    {
        public SplashForm()
        {
            Label title = new Label();
            title.Text = "Scribe";
            title.Font = new Font(FontFamily.GenericSansSerif, 28F, FontStyle.Bold);
            title.ForeColor = Color.FromArgb(31, 78, 153);
            title.Dock = DockStyle.Fill;
            title.TextAlign = ContentAlignment.MiddleCenter;
            Label note = new Label();
            note.Text = "A collaborative note-taking application\nStarting...";
            note.Dock = DockStyle.Bottom;
            note.Height = 60;
            note.TextAlign = ContentAlignment.MiddleCenter;
            Controls.Add(title);
            Controls.Add(note);
            BackColor = SystemColors.GradientActiveCaption;
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(400, 240);
            Text = "Scribe";
        }
    }
}
