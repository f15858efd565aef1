/*
 * Closing by the user only hides the chat window, so it can be shown again, and a non-empty input
 * line is sent to the group and then cleared from the input box.
 */
using System;
using System.Windows.Forms;

namespace Scribe
{		
    public partial class ChatForm : ScribeForm
    {
        private void ChatForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (e.CloseReason == CloseReason.UserClosing)
            {
                // Other close reasons, such as application exit, are not cancelled and close the
                // form normally.
                e.Cancel = true;
                Hide();
            }
        }

        private void ChatSendButton_Click(object sender, EventArgs e)
        {
            if (ChatInputBox.Text == "")
            {
                return;
            }

            ScribeNetwork.Group.sendChat(ChatInputBox.Text);

            ChatInputBox.Clear();

            ChatTextBox.Update();
        }


        private void ChatInputBox_KeyDown(object sender, KeyEventArgs e)
        {

        }

    }
}
