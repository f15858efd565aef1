using System;
using System.Drawing;
using System.Windows.Forms;

namespace Scribe.Controls
{
    /// <summary>
    /// One private conversation, the content of a PrivateChat tab: what was said, and a box to write.
    /// "Group" conversations go through the group, "Subnet" ones through the people near this user;
    /// the person is the tab's.
    /// </summary>
    public class PrivateControl : UserControl
    {
        private readonly string _Type;
        private TextBox ChatTextBox;
        private TextBox ChatInputBox;
        private Button SendButton;

        public PrivateControl(string type)
        {
            _Type = type;
            ChatTextBox = new TextBox();
            ChatTextBox.Multiline = true;
            ChatTextBox.ReadOnly = true;
            ChatTextBox.BackColor = Color.White;
            ChatTextBox.ScrollBars = ScrollBars.Vertical;
            ChatTextBox.Dock = DockStyle.Fill;
            Panel input = new Panel();
            input.Dock = DockStyle.Bottom;
            input.Height = 28;
            ChatInputBox = new TextBox();
            ChatInputBox.Dock = DockStyle.Fill;
            ChatInputBox.KeyDown += new KeyEventHandler(ChatInputBox_KeyDown);
            SendButton = new Button();
            SendButton.Text = "Send";
            SendButton.Dock = DockStyle.Right;
            SendButton.Width = 74;
            SendButton.Click += new EventHandler(SendButton_Click);
            input.Controls.Add(ChatInputBox);
            input.Controls.Add(SendButton);
            Controls.Add(ChatTextBox);
            Controls.Add(input);
        }

        public void AddText(string from, string text)
        {
            AddLine("<" + from + "> " + text);
        }

        public void AddNameChange(string newName, string oldName)
        {
            AddLine(oldName + " has changed his name to " + newName);
        }

        private void AddLine(string line)
        {
            ChatTextBox.AppendText((ChatTextBox.Text.Length == 0 ? "" : "\r\n") + line);
        }

        private void ChatInputBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Enter)
            {
                e.SuppressKeyPress = true;
                SendButton_Click(sender, e);
            }
        }

        private void SendButton_Click(object sender, EventArgs e)
        {
            ScribeTabPage tab = Parent as ScribeTabPage;
            if (tab == null || ChatInputBox.Text == "")
                return;
            // The tab's text carries " [type]" after the person's name.
            string name = tab.Text.Substring(0, tab.Text.Length - (" [" + _Type + "]").Length);
            GroupEventArgs to = new GroupEventArgs(tab.Guid.ToString(), name);
            bool sent = _Type == "Group" ? ScribeNetwork.Group.sendChat(ChatInputBox.Text, to)
                                         : ScribeNetwork.SubNetGroup.sendPrivateChat(ChatInputBox.Text, to);
            if (sent)
                ChatInputBox.Clear();
            else
                AddLine("(not sent: not connected)");
        }
    }
}
