using System;
using System.Drawing;
using System.Windows.Forms;

namespace Scribe
{
    /// <summary>Asks for the name and password of the group to create; OK only with a name.</summary>
    public class CreateGroup : Form
    {
        public string groupName;
        public string groupPassword;
        private TextBox NameBox;
        private TextBox PasswordBox;
        private Button OkButton;

        public CreateGroup()
        {
            Label nameLabel = new Label();
            nameLabel.Text = "Group name:";
            nameLabel.SetBounds(12, 15, 90, 20);
            NameBox = new TextBox();
            NameBox.Name = "NameBox";
            NameBox.SetBounds(105, 12, 180, 22);
            NameBox.TextChanged += new EventHandler(NameBox_TextChanged);
            Label passwordLabel = new Label();
            passwordLabel.Text = "Password:";
            passwordLabel.SetBounds(12, 47, 90, 20);
            PasswordBox = new TextBox();
            PasswordBox.Name = "PasswordBox";
            PasswordBox.PasswordChar = '*';
            PasswordBox.SetBounds(105, 44, 180, 22);
            OkButton = new Button();
            OkButton.Text = "Create";
            OkButton.Enabled = false;
            OkButton.SetBounds(129, 80, 75, 26);
            OkButton.Click += new EventHandler(OkButton_Click);
            Button cancelButton = new Button();
            cancelButton.Text = "Cancel";
            cancelButton.DialogResult = DialogResult.Cancel;
            cancelButton.SetBounds(210, 80, 75, 26);
            Controls.AddRange(new Control[] { nameLabel, NameBox, passwordLabel, PasswordBox, OkButton, cancelButton });
            AcceptButton = OkButton;
            CancelButton = cancelButton;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(300, 118);
            Text = "Create Group";
        }

        private void NameBox_TextChanged(object sender, EventArgs e)
        {
            OkButton.Enabled = NameBox.Text.Trim().Length > 0;
        }

        private void OkButton_Click(object sender, EventArgs e)
        {
            groupName = NameBox.Text.Trim();
            groupPassword = PasswordBox.Text;
            DialogResult = DialogResult.OK;
        }
    }
}
