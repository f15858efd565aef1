using System;
using System.Collections;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace Scribe
{
    /// <summary>
    /// Runs OpenFile on a worker thread while it shows the step in progress. It closes with OK once
    /// the file is opened, or with Cancel after an error; Action and Message then tell what went wrong.
    /// </summary>
    public class WaitingDialog : Form
    {
        private Label StatusLabel;
        private string fileName;
        private string path;
        private ArrayList pages;
        private volatile string status = "";
        private Actions action = Actions.OpenApp;
        private string message = "";

        public WaitingDialog()
        {
            StatusLabel = new Label();
            StatusLabel.Dock = DockStyle.Fill;
            StatusLabel.TextAlign = ContentAlignment.MiddleCenter;
            ProgressBar bar = new ProgressBar();
            bar.Style = ProgressBarStyle.Marquee;
            bar.Dock = DockStyle.Bottom;
            Controls.Add(StatusLabel);
            Controls.Add(bar);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            ControlBox = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(360, 90);
            Text = "Opening file";
        }

        /// <summary>The error step (FileExtError or GenError) after a failure, else the last step.</summary>
        public Actions Action
        {
            get { return action; }
        }

        /// <summary>What the failing step reported.</summary>
        public string Message
        {
            get { return message; }
        }

        public DialogResult ShowDialog(string fileName, string path, ArrayList pages)
        {
            this.fileName = fileName;
            this.path = path;
            this.pages = pages;
            return ShowDialog();
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            Thread worker = new Thread(Open);
            worker.IsBackground = true;
            worker.Start();
        }

        private void Open()
        {
            OpenFile file = new OpenFile(fileName, path, pages);
            file.StatusChanged += new OpenFile.StatusChangedEventHandler(file_StatusChanged);
            file.Open();
        }

        private void file_StatusChanged(object sender, StatusChangedEventArgs e)
        {
            switch (e.Action)
            {
                case Actions.OpenApp: status = "Starting " + e.Message + "..."; break;
                case Actions.LoadFile: status = "Opening " + e.Message + "..."; break;
                case Actions.Export: status = "Exporting " + e.Message + "..."; break;
                case Actions.FileExtError:
                case Actions.GenError:
                    // OpenFile goes on to Complete after an error, so the first error is kept.
                    if (action != Actions.FileExtError && action != Actions.GenError)
                    {
                        action = e.Action;
                        message = e.Message;
                    }
                    if (e.Action == Actions.FileExtError)
                        Finish(DialogResult.Cancel);
                    return;
                case Actions.Complete:
                    Finish(action == Actions.GenError ? DialogResult.Cancel : DialogResult.OK);
                    return;
            }
            action = e.Action;
            // A message wakes the dialog's loop, so Application.Idle shows the new step.
            BeginInvoke(new MethodInvoker(delegate() { }));
        }

        private void Finish(DialogResult result)
        {
            BeginInvoke(new MethodInvoker(delegate() { DialogResult = result; }));
        }

        /// <summary>Shows the latest step; hooked on Application.Idle.</summary>
        public void UpdateStatusBar(object sender, EventArgs e)
        {
            if (!IsDisposed && StatusLabel.Text != status)
                StatusLabel.Text = status;
        }
    }
}
