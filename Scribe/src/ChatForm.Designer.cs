using System.Drawing;
using Scribe.Info;
using Microsoft.Ink;

namespace Scribe
{
    partial class ChatForm
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                ScribeNetwork.Group.chatHappened -= new chatRecieved(Group_chatHappened);
                ScribeNetwork.Group.NameChanged -= new NameHasChanged(Group_NameChanged);
            }
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.ChatTextBox = new System.Windows.Forms.TextBox();
            this.ChatInputBox = new System.Windows.Forms.TextBox();
            this.ChatSendButton = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // ChatTextBox
            // 
            this.ChatTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.ChatTextBox.BackColor = System.Drawing.Color.White;
            this.ChatTextBox.Font = new System.Drawing.Font("Trebuchet MS", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.ChatTextBox.Location = new System.Drawing.Point(12, 12);
            this.ChatTextBox.Multiline = true;
            this.ChatTextBox.Name = "ChatTextBox";
            this.ChatTextBox.ReadOnly = true;
            this.ChatTextBox.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.ChatTextBox.Size = new System.Drawing.Size(360, 235);
            this.ChatTextBox.TabIndex = 3;
            this.ChatTextBox.TabStop = false;
            // 
            // ChatInputBox
            // 
            this.ChatInputBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.ChatInputBox.Font = new System.Drawing.Font("Trebuchet MS", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.ChatInputBox.Location = new System.Drawing.Point(12, 264);
            this.ChatInputBox.Name = "ChatInputBox";
            this.ChatInputBox.Size = new System.Drawing.Size(280, 21);
            this.ChatInputBox.TabIndex = 1;
            this.ChatInputBox.KeyDown += new System.Windows.Forms.KeyEventHandler(this.ChatInputBox_KeyDown);
            // 
            // ChatSendButton
            // 
            this.ChatSendButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.ChatSendButton.Font = new System.Drawing.Font("Trebuchet MS", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.ChatSendButton.Location = new System.Drawing.Point(298, 262);
            this.ChatSendButton.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.ChatSendButton.Name = "ChatSendButton";
            this.ChatSendButton.Size = new System.Drawing.Size(74, 24);
            this.ChatSendButton.TabIndex = 2;
            this.ChatSendButton.Text = "Send";
            this.ChatSendButton.UseVisualStyleBackColor = true;
            this.ChatSendButton.Click += new System.EventHandler(this.ChatSendButton_Click);
            // 
            // ChatForm
            // 
            this.AcceptButton = this.ChatSendButton;
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 18F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.SystemColors.Control;
            this.ClientSize = new System.Drawing.Size(384, 299);
            this.Controls.Add(this.ChatSendButton);
            this.Controls.Add(this.ChatInputBox);
            this.Controls.Add(this.ChatTextBox);
            this.Font = new System.Drawing.Font("Trebuchet MS", 10F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.Margin = new System.Windows.Forms.Padding(3, 6, 3, 6);
            this.Name = "ChatForm";
            this.Text = "Scribe - Group Chat";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.ChatForm_FormClosing);
            this.ResumeLayout(false);
            this.PerformLayout();

            }
        #endregion

        private System.Windows.Forms.TextBox ChatTextBox;
        private System.Windows.Forms.TextBox ChatInputBox;
        private System.Windows.Forms.Button ChatSendButton;

        public ChatForm()
            : base()
        {
            InitializeComponent();
            ScribeNetwork.Group.chatHappened += new chatRecieved(Group_chatHappened);
            ScribeNetwork.Group.NameChanged += new NameHasChanged(Group_NameChanged);
        }
        ~ChatForm()
        {
            ScribeNetwork.Group.chatHappened -= new chatRecieved(Group_chatHappened);
            ScribeNetwork.Group.NameChanged -= new NameHasChanged(Group_NameChanged);
        }
        private void Group_NameChanged(string newname, GroupEventArgs oldinfo)
        {
            if (InvokeRequired)
            {
                NameHasChanged del = new NameHasChanged(Group_NameChanged);
                object[] args = { newname, oldinfo };
                Invoke(del, args);
                return;
            }

            if (ChatTextBox.Text.Length == 0)
            {
                ChatTextBox.Text += (oldinfo.Name + " has changed his name to " + newname);
            }
            else
            {
                ChatTextBox.Text += ("\r\n" + oldinfo.Name + " has changed his name to " + newname);
            }

            ChatTextBox.Select(ChatTextBox.Text.Length, 0);
            ChatTextBox.ScrollToCaret();
        }
        private void Group_chatHappened(string text, GroupEventArgs e)
        {
            if(InvokeRequired)
            {
                chatRecieved del = new chatRecieved(Group_chatHappened);
                object[] args = { text, e };
                Invoke(del, args);
                return;
            }
            if (ChatTextBox.Text.Length == 0)
            {
                ChatTextBox.Text += ("<"+e.Name+"> " + text);
            }
            else
            {
                ChatTextBox.Text += ("\r\n<" + e.Name + "> " + text);
            }

            ChatTextBox.Select(ChatTextBox.Text.Length, 0);
            ChatTextBox.ScrollToCaret();
        }
    }
}
