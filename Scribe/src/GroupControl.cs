/*
 * Shows the current group as a tree: one root node whose text is the group name or "Not
 * Connected", with one child node per member. The constructor subscribes to six group network
 * events, and Dispose removes the same six. Each handler first re-invokes itself on the UI thread,
 * then adds, renames or removes member nodes matched by the Guid parsed from the event's Guid
 * string. The join, return and online handlers skip a member whose Guid already has a node.
 * Double-clicking a member node opens a private chat through the Mediator.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Scribe.Info;

using Scribe.Properties;
namespace Scribe
{
    public class GroupControl : ScribeControl
    {                
        #region Constructors/Destructor/Functions
        public GroupControl():base()
        {
            InitializeComponent();
            ScribeNetwork.Group.joinHappened += new joinGroupHappened(Group_joinHappened);
            ScribeNetwork.Group.MemberReturned += new groupMemberReturned(Group_MemberReturned);
            ScribeNetwork.Group.quitHappened += new quitGroupHappened(Group_quitHappened);
            ScribeNetwork.Group.Online += new isOnline(Group_Online);
            ScribeNetwork.Group.Offline += new isOffline(Group_Offline);
            ScribeNetwork.Group.NameChanged += new NameHasChanged(Group_NameChanged);
            // Indices 0 and 1 hold the group images and 2 and 3 the normal and selected peer
            // images, which CreatePeerNode assigns to each member node.
            ImageList peerOrGroupImg = new ImageList();
            peerOrGroupImg.Images.Add(Resources.GroupImg);
            peerOrGroupImg.Images.Add(Resources.GroupImgSelected);
            peerOrGroupImg.Images.Add(Resources.NormPNM);
            peerOrGroupImg.Images.Add(Resources.SelectedPNM);
            GroupTree.ImageList = peerOrGroupImg;

            // _Root is the only top-level node, and every handler looks members up among its
            // children.
            _Root = GroupTree.Nodes.Add("Not Connected");
            // The panel starts hidden, and Mono's InvokeRequired is false until a control has a
            // handle: the handlers above would then build member nodes, and their menus, on the
            // network thread, where those menus never paint. The handle is made on the UI thread
            // as soon as the side bar has one.
            ParentChanged += delegate { if (Parent != null) Parent.HandleCreated += delegate { if (!IsHandleCreated) CreateHandle(); }; };

        }

        /// <summary>
        /// Renames each child node whose Guid equals the one in the old info, setting its text to
        /// the new name.
        /// </summary>
        private void Group_NameChanged(string newname, GroupEventArgs oldinfo)
        {
            // called when a peer changes the name of the group:
            if (InvokeRequired)
            {
                // Re-enters this method on the UI thread with the same arguments and returns, so
                // the body below runs only on the UI thread.
                NameHasChanged myDel = new NameHasChanged(Group_NameChanged);
                object[] args = { newname, oldinfo };
                Invoke(myDel, args);
                return;
            }

            // The loop does not stop at the first match, so every node carrying that Guid is
            // renamed.
            foreach (PeerTreeNode ptn in _Root.Nodes)
            {
                if (ptn.Guid == new Guid(oldinfo.Guid))
                {
                    ptn.Text = newname;
                }
            }
        }

        /// <summary>
        /// Adds a node for a returning member unless its Guid already has one; unlike Group_Online
        /// it neither sets the root text nor expands the root.
        /// </summary>
        private void Group_MemberReturned(GroupEventArgs e)
        {
            if (InvokeRequired)
            {
                groupMemberReturned myDel = new groupMemberReturned(Group_MemberReturned);
                object[] args = { e };
                Invoke(myDel, args);
                return;
            }

            foreach (PeerTreeNode ptn in _Root.Nodes)
            {
                if (ptn.Guid == new Guid(e.Guid))
                {
                    return;
                }
            }

            CreatePeerNode(new Guid(e.Guid), true, e.Name, Mediator, _Root);
        }

        /// <summary>
        /// The tree resets only when the group name has become null; otherwise an offline notice
        /// leaves all nodes unchanged.
        /// </summary>
        private void Group_Offline(GroupEventArgs e)
        {
            if (InvokeRequired)
            {
                isOffline myDel = new isOffline(Group_Offline);
                object[] args = { e };
                Invoke(myDel, args);
                return;
            }
            
            if (ScribeNetwork.Group.GroupName == null)
            {
                _Root.Text = "Not Connected";
                _Root.Nodes.Clear();
            }
        }

        /// <summary>
        /// Shows the group name on the root, then adds and expands for a new member; a member
        /// already present returns before the root is expanded.
        /// </summary>
        void Group_Online(GroupEventArgs e)
        {

            if (InvokeRequired)
            {
                isOnline myDel = new isOnline(Group_Online);
                object[] args = { e };
                Invoke(myDel, args);
                return;
            }

            _Root.Text = Scribe.ScribeNetwork.Group.GroupName;

            foreach (PeerTreeNode ptn in _Root.Nodes)
            {
                if (ptn.Guid == new Guid(e.Guid))
                {
                    return;
                }
            }

            CreatePeerNode(new Guid(e.Guid), true, e.Name, Mediator, _Root);
            _Root.Expand();
        }
        private void Group_joinHappened(GroupEventArgs e)
        {
            if (InvokeRequired)
            {
                joinGroupHappened myDel = new joinGroupHappened(Group_joinHappened);
                object[] args = { e };
                Invoke(myDel, args);
                return;
            }

            foreach (PeerTreeNode ptn in _Root.Nodes)
            {
                if (ptn.Guid == new Guid(e.Guid))
                {
                    return;
                }
            }

            CreatePeerNode(new Guid(e.Guid), true, e.Name, Mediator, _Root);
        }
        /// <summary>
        /// When the quitting Guid equals the local one, the tree resets to "Not Connected".
        /// Otherwise the first matching member node is removed and its Guid passed to
        /// Mediator.AddOldLayerGuid.
        /// </summary>
        private void Group_quitHappened(GroupEventArgs e)
        {
            if (InvokeRequired)
            {
                quitGroupHappened myDel = new quitGroupHappened(Group_quitHappened);
                object[] args = { e };
                Invoke(myDel, args);
                return;
            }

            if (e.Guid == GlobalInfo.Guid)
            {
                _Root.Text = "Not Connected";
                _Root.Nodes.Clear();
            }
            // Removing a node while enumerating the collection must end the enumeration.
            foreach (PeerTreeNode ptn in _Root.Nodes)
            {
                if (ptn.Guid == new Guid(e.Guid))
                {
                    Mediator.AddOldLayerGuid(e.Guid);
                    _Root.Nodes.Remove(ptn);
                    break;
                }
            }
        }

        /// <summary>
        /// Begins a private chat with the selected peer.
        /// </summary>
        private void PrivateMessage(object sender, EventArgs e)
        {
            if (InvokeRequired)
            {
                EventHandler d = new EventHandler(PrivateMessage);
                object[] args = { e };
                Invoke(d, args);
                return;
            }

            // The root is a plain TreeNode, so the short-circuit checks let only PeerTreeNode
            // children reach the casts, and a node flagged isMe never starts a private chat.
            if ((GroupTree != null) && (GroupTree.SelectedNode != null) && (GroupTree.SelectedNode != _Root) && !((PeerTreeNode)GroupTree.SelectedNode).isMe)
            {
                Mediator.PrivateChatWith(GroupTree.SelectedNode.Text, ((PeerTreeNode)GroupTree.SelectedNode).Guid, "Group");
            }
        }
        #endregion
        #region private helpers
        /// <summary>
        /// Builds a PeerTreeNode for the Guid, sets its text and this control's Mediator, appends
        /// it to parent, then sets image indices 2 and 3.
        /// </summary>
        private void CreatePeerNode(Guid guid, bool layerEnabled, string nodeText, MainForm mediator, TreeNode parent)
        {
            PeerTreeNode peerNode = new PeerTreeNode(guid, true);
            peerNode.Text = nodeText;
            peerNode.Mediator = Mediator;
            parent.Nodes.Add(peerNode);

            peerNode.ImageIndex = 2;
            peerNode.SelectedImageIndex = 3;
        }
        #endregion


        /// <summary>
        /// Returns the root's child collection itself, so callers see and can change the same nodes
        /// the handlers update.
        /// </summary>
        public TreeNodeCollection Users
        {
            get
            {
                return _Root.Nodes;
            }
        }
        #region Personal Members
        private TreeNode _Root;
        #endregion

        #region Component Designer generated code

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.TreeView GroupTree;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            // Removal builds new delegates over the same methods, and these match the subscribed
            // ones because delegate equality compares target and method.
            if (disposing)
            {
                ScribeNetwork.Group.joinHappened -= new joinGroupHappened(Group_joinHappened);
                ScribeNetwork.Group.MemberReturned -= new groupMemberReturned(Group_MemberReturned);
                ScribeNetwork.Group.quitHappened -= new quitGroupHappened(Group_quitHappened);
                ScribeNetwork.Group.Online -= new isOnline(Group_Online);
                ScribeNetwork.Group.Offline -= new isOffline(Group_Offline);
                ScribeNetwork.Group.NameChanged -= new NameHasChanged(Group_NameChanged);
            }
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.GroupTree = new System.Windows.Forms.TreeView();
            this.SuspendLayout();
            // 
            // GroupTree
            // 
            this.GroupTree.Dock = System.Windows.Forms.DockStyle.Fill;
            this.GroupTree.Location = new System.Drawing.Point(0, 0);
            this.GroupTree.Name = "GroupTree";
            this.GroupTree.Size = new System.Drawing.Size(175, 208);
            this.GroupTree.TabIndex = 0;
            this.GroupTree.DoubleClick += new System.EventHandler(this.PrivateMessage);
            // 
            // GroupControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 18F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.GroupTree);
            this.Name = "GroupControl";
            this.ResumeLayout(false);
        }

        #endregion
    }

}
