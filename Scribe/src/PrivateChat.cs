/*
 * Shows private conversations from two network sources, Group and SubNetGroup, as tabs in one
 * form, one tab per remote user and source type. The constructor subscribes to each source's
 * private-message and name-change events. Each handler first re-runs itself on the UI thread
 * through Invoke, then routes the text to the tab whose Guid and Type match. A tab is created
 * automatically for incoming messages, but outgoing ones appear only in a tab already opened, for
 * example by addChatTab. A user close hides the form instead of destroying it, so tabs persist
 * between showings.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Scribe.Controls;
using Scribe.Info;

namespace Scribe
{
  public class PrivateChat : ScribeForm
  {
    private System.ComponentModel.IContainer components;
    /// <summary>
    /// Each page is a ScribeTabPage whose Controls[0] is a PrivateControl; every handler casts
    /// Controls[0] and relies on that layout.
    /// </summary>
    TabControl PrivateTabControl;


    public PrivateChat()
      : base()
    {
      InitializeComponent();
      PrivateTabControl.Parent = this;
      ScribeNetwork.Group.privateHappened += new chatPrivateReceived(Group_privateHappened);
      ScribeNetwork.Group.NameChanged += new NameHasChanged(Group_NameChanged);
      ScribeNetwork.SubNetGroup.PrivateHappened += new chatPrivateReceived(SubNetGroup_PrivateHappened);
      ScribeNetwork.SubNetGroup.NameUpdate += new NameHasChanged(SubNetGroup_NameUpdate);
    }
    ~PrivateChat()
    {
      ScribeNetwork.Group.privateHappened -= new chatPrivateReceived(Group_privateHappened);
      ScribeNetwork.Group.NameChanged -= new NameHasChanged(Group_NameChanged);
      ScribeNetwork.SubNetGroup.PrivateHappened -= new chatPrivateReceived(SubNetGroup_PrivateHappened);
      ScribeNetwork.SubNetGroup.NameUpdate -= new NameHasChanged(SubNetGroup_NameUpdate);
    }
    void SubNetGroup_NameUpdate(string newname, GroupEventArgs oldinfo)
    {
      // Invoke runs this same method synchronously on the UI thread with the same arguments; the
      // return keeps the body from running a second time on the calling thread.
      if (InvokeRequired)
      {
        NameHasChanged f = new NameHasChanged(SubNetGroup_NameUpdate);
        object[] o = { newname, oldinfo };
        Invoke(f, o);
        return;
      }
      foreach (ScribeTabPage p in PrivateTabControl.TabPages)
      {
        // Matching ignores Type, so a user with both a Group and a Subnet tab is renamed in both.
        // oldinfo.Guid is parsed from a string on each pass, and a malformed value throws here.
        if (p.Guid == new Guid(oldinfo.Guid))
        {
          p.Text = newname;
          ((PrivateControl)p.Controls[0]).AddNameChange(newname, oldinfo.Name);
        }

      }
    }
    void SubNetGroup_PrivateHappened(string chat, GroupEventArgs to, GroupEventArgs from)
    {
      if (InvokeRequired)
      {
        chatPrivateReceived f = new chatPrivateReceived(SubNetGroup_PrivateHappened);
        object[] o = { chat, to, from };
        Invoke(f, o);
        return;
      }
      // The two checks are independent: a message whose from and to both equal the local Guid goes
      // through both paths.
      if (Scribe.Info.GlobalInfo.Guid == from.Guid)
      {
        addChatFromMe(new Guid(to.Guid), new Guid(from.Guid), chat, "Subnet");
      }
      if (Scribe.Info.GlobalInfo.Guid == to.Guid)
      {
        addChatFromOthers(new Guid(to.Guid), new Guid(from.Guid), from.Name, chat, "Subnet");
      }
      try
      {
        // A hidden form is shown again whenever any private message arrives, including one the
        // local user sent; any failure is shown in a message box rather than propagated.
        if (this.Visible == false)
        {
          Mediator.showPrivateChat();
        }
      }
      catch (Exception e)
      {
        System.Windows.Forms.MessageBox.Show(e.ToString());
      }
    }

    void Group_NameChanged(string newname, GroupEventArgs oldinfo)
    {
      if (InvokeRequired)
      {
        NameHasChanged f = new NameHasChanged(Group_NameChanged);
        object[] o = { newname, oldinfo };
        Invoke(f, o);
        return;
      }
      foreach (ScribeTabPage p in PrivateTabControl.TabPages)
      {
        if (p.Guid == new Guid(oldinfo.Guid))
        {
          p.Text = newname;
          ((PrivateControl)p.Controls[0]).AddNameChange(newname, oldinfo.Name);
        }

      }
    }
    void Group_privateHappened(string text, GroupEventArgs to, GroupEventArgs from)
    {
      if (InvokeRequired)
      {
        chatPrivateReceived f = new chatPrivateReceived(Group_privateHappened);
        object[] o = { text, to, from };
        Invoke(f, o);
        return;
      }
      if (Scribe.Info.GlobalInfo.Guid == from.Guid)
      {
        addChatFromMe(new Guid(to.Guid), new Guid(from.Guid), text, "Group");
      }
      if (Scribe.Info.GlobalInfo.Guid == to.Guid)
      {
        addChatFromOthers(new Guid(to.Guid), new Guid(from.Guid), from.Name, text, "Group");
      }
      try
      {
        if (this.Visible == false)
        {
          Mediator.showPrivateChat();
        }
      }
      catch (Exception e)
      {
        System.Windows.Forms.MessageBox.Show(e.ToString());
      }

    }
    private void PrivateChat_FormClosing(object sender, FormClosingEventArgs e)
    {
      // Only user-initiated closes are turned into Hide, keeping the tabs for later; other close
      // reasons, such as application exit, proceed normally.
      if (e.CloseReason == CloseReason.UserClosing)
      {
        e.Cancel = true;
        this.Hide();
      }
    }
    /// <summary>
    /// If a tab with the same Guid and Type already exists, it returns without selecting it;
    /// otherwise the new tab is filled by a PrivateControl and selected.
    /// </summary>
    public void addChatTab(string person, Guid guid, string Type)
    {
      foreach (ScribeTabPage p in PrivateTabControl.TabPages)
      {
        if (p.Guid == guid && p.Type == Type)
        {
          return;
        }
      }
      ScribeTabPage tp = new ScribeTabPage(Type);
      tp.Text = person;
      tp.Guid = guid;
      PrivateTabControl.TabPages.Add(tp);
      // Add appends at the end, so TabCount - 1 is the page just added.
      PrivateTabControl.TabPages[PrivateTabControl.TabCount - 1].Controls.Add(new PrivateControl(Type));
      PrivateTabControl.TabPages[PrivateTabControl.TabCount - 1].Controls[0].Parent = PrivateTabControl.TabPages[PrivateTabControl.TabCount - 1];
      PrivateTabControl.TabPages[PrivateTabControl.TabCount - 1].Controls[0].Dock = DockStyle.Fill;
      PrivateTabControl.SelectedIndex = PrivateTabControl.TabCount - 1;
    }

    /// <summary>
    /// Keyed by the recipient: if no tab for that Guid and Type exists, nothing is shown.
    /// </summary>
    private void addChatFromMe(Guid to, Guid from, string chat, string Type)
    {
      foreach (ScribeTabPage p in PrivateTabControl.TabPages)
      {
        if (p.Guid == to && p.Type == Type)
        {

          ((PrivateControl)p.Controls[0]).AddText(Scribe.Info.PNMInfo.LocalUserName, chat);

          return;
        }
      }
    }

    /// <summary>
    /// Keyed by the sender, so a message from B to local user A lands in tab B, the same tab where
    /// A's messages to B are added by addChatFromMe. Both sides of the conversation therefore share
    /// one tab.
    /// </summary>
    private void addChatFromOthers(Guid to, Guid from, string fromname, string chat, string Type)
    {
      foreach (ScribeTabPage p in PrivateTabControl.TabPages)
      {
        if (p.Guid == from && p.Type == Type)
        {
          ((PrivateControl)p.Controls[0]).AddText(fromname, chat);
          return;
        }
      }
      ScribeTabPage tp = new ScribeTabPage(Type);
      tp.Text = fromname;
      tp.Guid = from;
      PrivateTabControl.TabPages.Add(tp);
      PrivateTabControl.TabPages[PrivateTabControl.TabCount - 1].Controls.Add(new PrivateControl(Type));
      PrivateTabControl.TabPages[PrivateTabControl.TabCount - 1].Controls[0].Parent = PrivateTabControl.TabPages[PrivateTabControl.TabCount - 1];
      PrivateTabControl.TabPages[PrivateTabControl.TabCount - 1].Controls[0].Dock = DockStyle.Fill;
      PrivateTabControl.SelectedIndex = PrivateTabControl.TabCount - 1;
      ((PrivateControl)PrivateTabControl.TabPages[PrivateTabControl.TabCount - 1].Controls[0]).AddText(fromname, chat);
    }

    /// <summary>
    /// Removing the last tab hides the form; the next message or addChatTab brings tabs back.
    /// </summary>
    private void CloseCurrentTab_Click(object sender, EventArgs e)
    {
      PrivateTabControl.TabPages.Remove(PrivateTabControl.SelectedTab);
      if (PrivateTabControl.TabPages.Count == 0)
      {
        this.Hide();
      }
    }


    /// <summary>
    /// The event handlers are detached before components are disposed, so network events stop
    /// reaching the form once it is torn down.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      if (disposing)
      {
        ScribeNetwork.Group.privateHappened -= new chatPrivateReceived(Group_privateHappened);
        ScribeNetwork.Group.NameChanged -= new NameHasChanged(Group_NameChanged);
        ScribeNetwork.SubNetGroup.PrivateHappened -= new chatPrivateReceived(SubNetGroup_PrivateHappened);
        ScribeNetwork.SubNetGroup.NameUpdate -= new NameHasChanged(SubNetGroup_NameUpdate);
      }
      if (disposing && (components != null))
      {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

    /// <summary>
    /// Wires the Close Tab item of the tab control's context menu to CloseCurrentTab_Click and
    /// FormClosing to the hide-on-close handler.
    /// </summary>
    private void InitializeComponent()
    {
      this.components = new System.ComponentModel.Container();
      this.PrivateTabControl = new System.Windows.Forms.TabControl();
      this.PrivateContextStrip = new System.Windows.Forms.ContextMenuStrip(this.components);
      this.closeTabToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
      this.PrivateContextStrip.SuspendLayout();
      this.SuspendLayout();
      // 
      // PrivateTabControl
      // 
      this.PrivateTabControl.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                  | System.Windows.Forms.AnchorStyles.Left)
                  | System.Windows.Forms.AnchorStyles.Right)));
      this.PrivateTabControl.ContextMenuStrip = this.PrivateContextStrip;
      this.PrivateTabControl.Location = new System.Drawing.Point(0, 0);
      this.PrivateTabControl.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
      this.PrivateTabControl.Name = "PrivateTabControl";
      this.PrivateTabControl.SelectedIndex = 0;
      this.PrivateTabControl.Size = new System.Drawing.Size(384, 299);
      this.PrivateTabControl.TabIndex = 0;
      // 
      // PrivateContextStrip
      // 
      this.PrivateContextStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.closeTabToolStripMenuItem});
      this.PrivateContextStrip.Name = "PrivateContextStrip";
      this.PrivateContextStrip.Size = new System.Drawing.Size(127, 26);
      // 
      // closeTabToolStripMenuItem
      // 
      this.closeTabToolStripMenuItem.Name = "closeTabToolStripMenuItem";
      this.closeTabToolStripMenuItem.Size = new System.Drawing.Size(126, 22);
      this.closeTabToolStripMenuItem.Text = "&Close Tab";
      this.closeTabToolStripMenuItem.Click += new System.EventHandler(this.CloseCurrentTab_Click);
      // 
      // PrivateChat
      // 
      this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 18F);
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      this.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(227)))), ((int)(((byte)(235)))), ((int)(((byte)(244)))));
      this.ClientSize = new System.Drawing.Size(384, 299);
      this.Controls.Add(this.PrivateTabControl);
      this.Margin = new System.Windows.Forms.Padding(3, 6, 3, 6);
      this.Name = "PrivateChat";
      this.Text = "Scribe - Private Chat";
      this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.PrivateChat_FormClosing);
      this.PrivateContextStrip.ResumeLayout(false);
      this.ResumeLayout(false);

    }
    private ContextMenuStrip PrivateContextStrip;
    private ToolStripMenuItem closeTabToolStripMenuItem;
  }
}
