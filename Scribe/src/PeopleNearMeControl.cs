/*
 * Shows the people on the local subnet in a tree view, grouped by the Scribe group each is in,
 * with fixed "Not in a group" and "Not using Scribe" roots, and keeps the tree current as group
 * and peer events arrive. The constructor builds the two fixed roots and fills them with
 * addPeopleNearMe, then subscribes to SubNetGroup and Group events; Dispose() removes those
 * subscriptions. GuidtoNode indexes person nodes by Guid and GroupNametoNode indexes group nodes
 * by name, so a handler can find a person's current node and move them rather than add a
 * duplicate. Each network handler first re-invokes itself on the UI thread. When a person moves, a
 * new node replaces the old one and takes over its Tag, the PeerNearMe found by isUsingScribe.
 */
using System;
using System.Collections.Generic;

namespace Scribe
{
    public class PeopleNearMeControl : ScribeControl
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        /// <summary>
        /// Root level holds the two fixed nodes plus one node per known group; people are the
        /// children of those roots.
        /// </summary>
        private System.Windows.Forms.TreeView PNMTree;
        /// <summary>
        /// Item 0 is "Invite To Group" and item 1 is "Add To Contacts"; Group_Online and
        /// Group_Offline toggle item 0 by index, so reordering the items changes which one they
        /// switch.
        /// </summary>
        private System.Windows.Forms.ContextMenuStrip NotRunningScribeMenu;
        private System.Windows.Forms.ToolStripMenuItem addToContactsToolStripMenuItem;
        /// <summary>
        /// Items are PM, Invite and Contacts in that order; index 1 (Invite) is enabled only while
        /// Group_Online/Group_Offline say a group is active.
        /// </summary>
        private System.Windows.Forms.ContextMenuStrip RunningScribeMenu;
        private System.Windows.Forms.ToolStripMenuItem RunningScribe_PM;
        private System.Windows.Forms.ToolStripMenuItem RunningScribe_Invite;
        private System.Windows.Forms.ToolStripMenuItem RunningScribe_Contacts;
        private System.Windows.Forms.ToolStripMenuItem inviteToGroupToolStripMenuItem;

        // A mapping between group names and Treenodes to exist
        System.Collections.Hashtable GroupNametoNode = new System.Collections.Hashtable();
        // A mapping between Guids and treenodes so as to better manage people changing names/leaving groups etc
        System.Collections.Hashtable GuidtoNode = new System.Collections.Hashtable();
        /// <summary>
        /// The constructor replaces these placeholders with the nodes that Nodes.Add returns; they
        /// stay in fields so PeerNearMeChanged can add the same roots back after the tree is
        /// emptied.
        /// </summary>
        private System.Windows.Forms.TreeNode _NotUsingScribe = new System.Windows.Forms.TreeNode();
        private System.Windows.Forms.TreeNode _NotInGroup = new System.Windows.Forms.TreeNode();
         
        public PeopleNearMeControl()
        {
            InitializeComponent();
            if (!DesignMode)
            {
                this._NotInGroup = PNMTree.Nodes.Add("Not in a group");
                this._NotUsingScribe = PNMTree.Nodes.Add("Not using Scribe");
                _NotInGroup.ContextMenu = new System.Windows.Forms.ContextMenu();
                _NotUsingScribe.ContextMenu = new System.Windows.Forms.ContextMenu();
                // Image indices used across the control: 0 and 1 are a group node normal and
                // selected, 2 and 3 are a person node normal and selected.
                System.Windows.Forms.ImageList imgl = new System.Windows.Forms.ImageList();
                imgl.Images.Add(Scribe.Properties.Resources.GroupImg);
                imgl.Images.Add(Scribe.Properties.Resources.GroupImgSelected);
                imgl.Images.Add(Scribe.Properties.Resources.NormPNM);
                imgl.Images.Add(Scribe.Properties.Resources.SelectedPNM);
                PNMTree.ImageList = imgl;
                _NotUsingScribe.ImageIndex = 0;
                _NotUsingScribe.SelectedImageIndex = 1;
                _NotInGroup.ImageIndex = 0;
                _NotInGroup.SelectedImageIndex = 1;

                // Fills the roots before expanding them and before any network handler can run, so
                // the handlers can rely on GuidtoNode already holding the local user.
                this.addPeopleNearMe();
                _NotUsingScribe.Expand();
                _NotInGroup.Expand();

                // Each subscription here has a matching removal in Dispose(); a new delegate for
                // the same method on this instance compares equal, which is what lets -= find it.
                Scribe.ScribeNetwork.SubNetGroup.InfoReceived += new SubNetInfo(SubNetGroup_InfoReceived);
                Scribe.ScribeNetwork.SubNetGroup.Quit += new SubNetQuit(SubNetGroup_Quit);
                Scribe.ScribeNetwork.SubNetGroup.NameUpdate += new NameHasChanged(SubNetGroup_NameUpdate);
                Scribe.ScribeNetwork.Group.Online += new isOnline(Group_Online);
                Scribe.ScribeNetwork.Group.Offline += new isOffline(Group_Offline);
            }
        }

        /// <summary>
        /// Disables both invite items only when the group reports no name; if a name is still set,
        /// the items stay as they are.
        /// </summary>
        void Group_Offline(GroupEventArgs e)
        {
            // Events can arrive on a network thread, so the handler calls itself again through
            // Invoke and returns; only the UI-thread pass changes controls.
            if (this.InvokeRequired)
            {
                Scribe.isOffline d = new Scribe.isOffline(this.Group_Offline);
                this.Invoke(d, new object[] { e });
                return;
            }
            if (Scribe.ScribeNetwork.Group.GroupName == null)
            {
                RunningScribeMenu.Items[1].Enabled = false;
                NotRunningScribeMenu.Items[0].Enabled = false;
            }
        }

        /// <summary>
        /// Enables the invite item in both menus whatever the event data holds.
        /// </summary>
        void Group_Online(GroupEventArgs e)
        {
            if (this.InvokeRequired)
            {
                Scribe.isOnline d = new Scribe.isOnline(this.Group_Online);
                this.Invoke(d, new object[] { e });
                return;
            }
          
                RunningScribeMenu.Items[1].Enabled = true;
                NotRunningScribeMenu.Items[0].Enabled = true;
        }
        /// <summary>
        /// Removes every subscription the constructor made; Dispose(bool) calls it before the
        /// components are released.
        /// </summary>
        public void Dispose()
        {
            Scribe.ScribeNetwork.SubNetGroup.InfoReceived -= new SubNetInfo(SubNetGroup_InfoReceived);
            Scribe.ScribeNetwork.SubNetGroup.NameUpdate -= new NameHasChanged(SubNetGroup_NameUpdate);
            Scribe.ScribeNetwork.SubNetGroup.Quit -= new SubNetQuit(SubNetGroup_Quit);
            Scribe.ScribeNetwork.Group.Online -= new Scribe.isOnline(Group_Online);
            Scribe.ScribeNetwork.Group.Offline -= new Scribe.isOffline(Group_Offline);
        }
        // Changes the treeview when someone leaves the subnet
        void SubNetGroup_Quit(GroupEventArgs e)
        {
            // Same UI-thread hand-off as the other network handlers.
            if (this.InvokeRequired)
            {
                Scribe.SubNetQuit d = new Scribe.SubNetQuit(this.SubNetGroup_Quit);
                this.Invoke(d, new object[] { e });
                return;
            }
            // The tree may already be disposed by the time the invoked call runs, so the handler
            // stops here.
            if (PNMTree.IsDisposed) { return; }
            // If we get a Quit message about ourselves, we are quitting a subnet, not being quit by one, issue commands accordingly
            if (e.Guid == Scribe.Info.GlobalInfo.Guid)
            {
                // A Quit about our own Guid empties the whole tree, fixed roots included, and
                // disables it; PeerNearMeChanged adds the roots back when it later sees an empty
                // tree.
                PNMTree.Nodes.Clear();
                PNMTree.Enabled = false;
            }
            // The leaver gets a new node rather than having the old one moved; if they were known,
            // the old node's Tag (their PeerNearMe) is copied over before the old node leaves its
            // parent and the Guid map.
            PeerTreeNode node = new PeerTreeNode(new Guid(e.Guid),false);
            if (GuidtoNode.ContainsKey(new Guid(e.Guid)))
            {
                node.Tag = ((PeerTreeNode)GuidtoNode[new Guid(e.Guid)]).Tag;
                ((PeerTreeNode)GuidtoNode[new Guid(e.Guid)]).Parent.Nodes.Remove((PeerTreeNode)GuidtoNode[new Guid(e.Guid)]);
                GuidtoNode.Remove(new Guid(e.Guid));
            }
                // Leavers always end up under "Not using Scribe" with the non-Scribe menu. The new
                // node is not put into GuidtoNode, so a later join by this Guid is handled as a
                // new person.
                node.Text = node.Name = e.Name;
                node.ContextMenuStrip = NotRunningScribeMenu;
                _NotUsingScribe.Nodes.Add(node);
                node.ImageIndex = 2;
                node.SelectedImageIndex = 3;
            
        }
        // Changes the treeview when someone joins the subnet
        void SubNetGroup_InfoReceived(string group, GroupEventArgs e)
        {
            // Same UI-thread hand-off, passing both arguments back through Invoke.
            if (this.InvokeRequired)
            {
                Scribe.SubNetInfo d = new Scribe.SubNetInfo(this.SubNetGroup_InfoReceived);
                this.Invoke(d, new object[] { group,e });
                return;
            }
            // If the person is in a group, show them under that group's node, creating it if needed.
            // Otherwise, show them under Not in a group
            if (group != null && group != "")
                {
                    // Three cases: an existing group node, a group not yet shown, or no group at
                    // all (the else branch further down).
                    if (GroupNametoNode.ContainsKey(group))
                    {
                        // If there already exists a node for the group, add the new person to it
                        System.Windows.Forms.TreeNode groupnode = (System.Windows.Forms.TreeNode)this.GroupNametoNode[group];

                        // A known Guid whose parent's Text matches the group is only renamed; a
                        // known Guid under another parent is rebuilt under this group.
                        if (GuidtoNode.ContainsKey(new Guid(e.Guid)))
                        {
                            // if the node already exists in our gui,
                            if (((PeerTreeNode)GuidtoNode[new Guid(e.Guid)]).Parent.Text == group)
                            {
                                // if the node is in the correct group, update the name and leave
                                ((PeerTreeNode)GuidtoNode[new Guid(e.Guid)]).Name = ((PeerTreeNode)GuidtoNode[new Guid(e.Guid)]).Text = e.Name;
                            }
                            else
                            {
                                // The node is in our gui, but in the wrong group, change it
                                ((PeerTreeNode)GuidtoNode[new Guid(e.Guid)]).Parent.Nodes.Remove((PeerTreeNode)GuidtoNode[new Guid(e.Guid)]);
                                // The node is rebuilt rather than re-parented, so the new node
                                // must take over the Tag and the GuidtoNode entry.
                                PeerTreeNode n = new PeerTreeNode(new Guid(e.Guid), false);
                                n.Name = n.Text = e.Name;
                                // The local user's node gets an empty strip so right-clicking
                                // yourself shows no actions.
                                if (!n.isMe)
                                {
                                    n.ContextMenuStrip = RunningScribeMenu;
                                }
                                else { n.ContextMenuStrip = new System.Windows.Forms.ContextMenuStrip(); }
                                // Carries the PeerNearMe over before the map entry is pointed at
                                // the new node; after this line the old node is unreachable.
                                n.Tag = ((PeerTreeNode)this.GuidtoNode[n.Guid]).Tag;
                                this.GuidtoNode[n.Guid] = n;
                                groupnode.Nodes.Add(n);
                                n.ImageIndex = 2;
                                n.SelectedImageIndex = 3;
                            }
                        }
                        else
                        {
                        // A person seen for the first time joins an existing group node.
                        PeerTreeNode n = new PeerTreeNode(new Guid(e.Guid),false);
                        n.Name = n.Text = e.Name;
                        if(!n.isMe)
                        {
                            n.ContextMenuStrip = RunningScribeMenu;
                        }
                        else { n.ContextMenuStrip = new System.Windows.Forms.ContextMenuStrip(); }
                        // Also takes the person out of "Not using Scribe" if they are listed
                        // there; Tag is null when no matching peer there publishes the Scribe
                        // object.
                        n.Tag = isUsingScribe(e.Name);
                        this.GuidtoNode[n.Guid] = n;
                        groupnode.Nodes.Add(n);
                        n.ImageIndex = 2;
                        n.SelectedImageIndex = 3;
                        }
                    }
                    else
                    {
                        // The group is new: build the person node first, then the group node that
                        // will hold it.
                        PeerTreeNode temp = new PeerTreeNode(new Guid(e.Guid),false);
                        temp.Name = temp.Text = e.Name;
                        if(!temp.isMe)
                        {
                            temp.ContextMenuStrip = RunningScribeMenu;
                        }
                        else { temp.ContextMenuStrip = new System.Windows.Forms.ContextMenuStrip(); }
                        // If the person was shown elsewhere, the old node is removed and any group
                        // it emptied is dropped before the new group is created.
                        if (GuidtoNode.ContainsKey(temp.Guid))
                        {
                            temp.Tag = ((PeerTreeNode)GuidtoNode[temp.Guid]).Tag;
                            ((PeerTreeNode)GuidtoNode[temp.Guid]).Parent.Nodes.Remove((PeerTreeNode)GuidtoNode[temp.Guid]);
                            GuidtoNode[temp.Guid] = temp;
                            checkGroupsForNoMembers();
                        }
                        else
                        {
                            temp.Tag = isUsingScribe(temp.Name);
                            this.GuidtoNode.Add(temp.Guid, temp);
                        }
                            // Group nodes use Name = Text = group; checkGroupsForNoMembers relies
                            // on Text matching the GroupNametoNode key.
                            System.Windows.Forms.TreeNode newNode = new System.Windows.Forms.TreeNode();
                            newNode.Name = newNode.Text = group;
                            // Hashtable.Add throws on a duplicate key; the ContainsKey check on
                            // the outer branch keeps this from running for an existing group.
                            this.GroupNametoNode.Add(group, newNode);
                            newNode.ContextMenu = new System.Windows.Forms.ContextMenu();
                            PNMTree.Nodes.Add(newNode);
                            newNode.ImageIndex = 0;
                            newNode.SelectedImageIndex = 1;
                            newNode.Expand();
                            newNode.Nodes.Add(temp);
                            temp.ImageIndex = 2;
                            temp.SelectedImageIndex = 3;
                       
                    }
                }
                else
                {
                    // Null or empty group puts the person under "Not in a group", moving them out
                    // of any earlier group.
                    PeerTreeNode node = new PeerTreeNode(new Guid(e.Guid),false);
                    node.Name = node.Text = e.Name;
                    if (!node.isMe)
                    {
                        node.ContextMenuStrip = RunningScribeMenu;
                    }
                    else { node.ContextMenuStrip = new System.Windows.Forms.ContextMenuStrip(); }
                    if (GuidtoNode.ContainsKey(node.Guid))
                    {
                        node.Tag = ((PeerTreeNode)GuidtoNode[new Guid(e.Guid)]).Tag;
                        ((PeerTreeNode)GuidtoNode[node.Guid]).Parent.Nodes.Remove((PeerTreeNode)GuidtoNode[node.Guid]);
                        GuidtoNode[node.Guid] = node;
                        // Moving someone out of a group can leave it empty, so empty groups are
                        // removed here too.
                        checkGroupsForNoMembers();
                    }
                    else 
                    {
                        this.GuidtoNode.Add(node.Guid, node);
                        node.Tag = isUsingScribe(node.Name);
                    }
                        _NotInGroup.Nodes.Add(node);
                        node.ImageIndex = 2;
                        node.SelectedImageIndex = 3;
                }
           
        }
        /// <summary>
        /// Renames only a node whose Guid is already in GuidtoNode; a rename for an unknown Guid
        /// changes nothing.
        /// </summary>
        void SubNetGroup_NameUpdate(string newname, GroupEventArgs oldinfo)
        {
            if (this.InvokeRequired)
            {
                Scribe.NameHasChanged d = new Scribe.NameHasChanged(this.SubNetGroup_NameUpdate);
                this.Invoke(d, new object[] { newname, oldinfo });
                return;
            }
            if (GuidtoNode.ContainsKey(new Guid(oldinfo.Guid)))
            {
                ((PeerTreeNode)GuidtoNode[new Guid(oldinfo.Guid)]).Text = ((PeerTreeNode)GuidtoNode[new Guid(oldinfo.Guid)]).Name = newname;
            }
        }
        // Changes the treeview
        protected override void PeerNearMeChanged(object sender, System.Net.PeerToPeer.Collaboration.PeerNearMeChangedEventArgs e)
        {
            // Each change type has two branches: a non-null PeerNearMe is one nearby peer, and a
            // null PeerNearMe is handled as a change to the whole list.
            if (e.PeerChangeType == System.Net.PeerToPeer.Collaboration.PeerChangeType.Added)
            {

                if (e.PeerNearMe != null)
                {
                    // A plain TreeNode, not a PeerTreeNode, so no Guid is kept for this peer; its
                    // Tag holds the PeerNearMe that addContact and isUsingScribe read.
                    System.Windows.Forms.TreeNode node = new System.Windows.Forms.TreeNode();
                    node.Text = e.PeerNearMe.Nickname;
                    node.Name = e.PeerNearMe.Nickname;
                    node.Tag = e.PeerNearMe;
                    _NotUsingScribe.Nodes.Add(node);
                    node.ImageIndex = 2;
                    node.SelectedImageIndex = 3;
                    _NotUsingScribe.Expand();
                }
                else
                {
                    // Rebuilds only an empty tree, the state left by the clear below or by a Quit
                    // about ourselves; a non-empty tree is left as is.
                    if (PNMTree.Nodes.Count == 0)
                    {
                        PNMTree.Nodes.Add(_NotInGroup);
                        PNMTree.Nodes.Add(_NotUsingScribe);
                        this.addPeopleNearMe();
                        PNMTree.Enabled = true;
                    }
                }
            }
            else if (e.PeerChangeType == System.Net.PeerToPeer.Collaboration.PeerChangeType.Deleted)
            {
                if (e.PeerNearMe != null)
                {
                    // Find matches on Name among direct children only, so every peer under "Not
                    // using Scribe" with this nickname is removed, even when several share it.
                    System.Windows.Forms.TreeNode[] nodes = _NotUsingScribe.Nodes.Find(e.PeerNearMe.Nickname, false);
                    foreach (System.Windows.Forms.TreeNode t in nodes)
                        {
                            _NotUsingScribe.Nodes.Remove(t);
                        }

                }
                else
                {
                    // Both maps are emptied with the tree so no stale node stays indexed; the
                    // fixed roots survive in their fields for the rebuild above.
                    GuidtoNode.Clear();
                    GroupNametoNode.Clear();
                    foreach (System.Windows.Forms.TreeNode node in PNMTree.Nodes)
                    {
                        node.Nodes.Clear();
                    }
                    PNMTree.Nodes.Clear();
                }
            }
            else if(e.PeerChangeType == System.Net.PeerToPeer.Collaboration.PeerChangeType.Updated)
            {
                if (e.PeerNearMe != null)
                {
                    // Searches only the root level by Name, then sets Text and Name to the
                    // nickname.
                    System.Windows.Forms.TreeNode[] nodes = PNMTree.Nodes.Find(e.PeerNearMe.Nickname, false);
                    foreach (System.Windows.Forms.TreeNode t in nodes)
                    {
                        t.Text = t.Name = e.PeerNearMe.Nickname;
                    }
                }
                else
                {
                    // A whole-list update is passed on to the subnet group to refresh name
                    // information.
                    Scribe.ScribeNetwork.SubNetGroup.UpdateNameInfo();
                }
            }
        }

        private void addContact()
        {
            // Only person nodes whose Tag is a PeerNearMe qualify; group nodes, the fixed roots,
            // and the local user (whose Tag is null) are skipped with no message.
            if (PNMTree.SelectedNode != null && !this.GroupNametoNode.ContainsKey(PNMTree.SelectedNode.Text) && PNMTree.SelectedNode != _NotInGroup && PNMTree.SelectedNode != _NotUsingScribe && PNMTree.SelectedNode.Tag is System.Net.PeerToPeer.Collaboration.PeerNearMe)
            {
                if (System.Windows.Forms.DialogResult.OK == System.Windows.Forms.MessageBox.Show("Are you sure you want to add this person to your contact list?", "Confirm Contact Addition", System.Windows.Forms.MessageBoxButtons.OKCancel ))
                {
                    // Adds the selected peer to the contact list.
                    System.Net.PeerToPeer.Collaboration.PeerCollaboration.ContactManager.CreateContactAsync((System.Net.PeerToPeer.Collaboration.PeerNearMe)PNMTree.SelectedNode.Tag, Scribe.Info.PNMInfo.LocalPeerUser);
                }
            }
        }

        /// <summary>
        /// Lists each visible peer under "Not using Scribe", then adds the local user under "Not in
        /// a group"; isUsingScribe later moves peers out of the first list.
        /// </summary>
        private void addPeopleNearMe()
        {
            // This adds all the peers that we can see by default to the Not using Scribe list, then adds ourselves to Not in a group
            foreach (System.Net.PeerToPeer.Collaboration.PeerNearMe p in System.Net.PeerToPeer.Collaboration.PeerCollaboration.GetPeersNearMe())
            {
                // Peers are listed only when the local PeerObject is set; with it unset, only the
                // local user is added.
                if (Scribe.Info.PNMInfo.PeerObject != null)
                {
                    PeerTreeNode newnode = new PeerTreeNode(Scribe.Info.PNMInfo.PeerObject.Id, false);
                    newnode.Name = newnode.Text = p.Nickname;
                    newnode.Tag = p;
                    newnode.ContextMenuStrip = NotRunningScribeMenu;
                    _NotUsingScribe.Nodes.Add(newnode);
                    newnode.ImageIndex = 2;
                    newnode.SelectedImageIndex = 3;
                }
            }
            // The local user's node is marked isMe and has a null Tag, which keeps double-click
            // chat and addContact away from it.
            PeerTreeNode temp = new PeerTreeNode(new Guid(Scribe.Info.GlobalInfo.Guid),true);
            temp.Name = temp.Text = Scribe.Info.PNMInfo.LocalUserName;
            // Hashtable.Add throws if this Guid is already a key.
            this.GuidtoNode.Add(temp.Guid, temp);
            temp.ContextMenuStrip = new System.Windows.Forms.ContextMenuStrip();
            temp.Tag = null;
            _NotInGroup.Nodes.Add(temp);
            temp.ImageIndex = 2;
            temp.SelectedImageIndex = 3;
        }

        // Removes all the groups that have no members
        private void checkGroupsForNoMembers()
        {
            // Keys are collected first and removed after the loop because a Hashtable cannot
            // change while its keys are being enumerated.
            List<string> remove = new List<string>();
            foreach (string s in GroupNametoNode.Keys)
            {
                if (((System.Windows.Forms.TreeNode)GroupNametoNode[s]).Nodes.Count == 0)
                {
                    PNMTree.Nodes.Remove((System.Windows.Forms.TreeNode)GroupNametoNode[s]);
                    remove.Add(s);
                }
            }
            foreach (string s in remove)
            {
                // Looks up by key and removes by the node's Text; both are the group name, so each
                // collected key is removed.
                GroupNametoNode.Remove(((System.Windows.Forms.TreeNode)GroupNametoNode[s]).Text);
            }
        }

        // Checks if the person is running scribe by looking them up in the not using list; if so, removes that node and returns its peer
        private System.Net.PeerToPeer.Collaboration.PeerNearMe isUsingScribe(string n)
        {
            // Matches nodes by Name among the direct children of "Not using Scribe". For example,
            // a listed peer with nickname "Ann" whose GetObjects for the Scribe object id returns
            // one object is removed here, and its PeerNearMe is returned.
            foreach (System.Windows.Forms.TreeNode t in _NotUsingScribe.Nodes.Find(n, false))
            {
                if (t.Tag is System.Net.PeerToPeer.Collaboration.PeerNearMe && ((System.Net.PeerToPeer.Collaboration.PeerNearMe)t.Tag).GetObjects(Scribe.Info.PNMInfo.PeerObject.Id).Count != 0)
                {
                    _NotUsingScribe.Nodes.Remove(t);
                    return ((System.Net.PeerToPeer.Collaboration.PeerNearMe)t.Tag);
                }
            }
            // Null means no listed peer with that name publishes the Scribe object, and the list
            // is left unchanged.
            return null;
        }

        private void addToContactsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            this.addContact();
        }

        /// <summary>
        /// The cast assumes the selected node is a PeerTreeNode; this menu is attached only to
        /// PeerTreeNodes.
        /// </summary>
        private void RunningScribe_PM_Click(object sender, EventArgs e)
        {
            Mediator.PrivateChatWith(((PeerTreeNode)PNMTree.SelectedNode).Text, ((PeerTreeNode)PNMTree.SelectedNode).Guid ,"Subnet");
        }

        private void RunningScribe_Contacts_Click(object sender, EventArgs e)
        {
            this.addContact();
        }

        private void inviteToGroupToolStripMenuItem_Click(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Skips group nodes and the fixed roots, then invites the selected person, by Guid string
        /// and shown name, to the current group with its password.
        /// </summary>
        private void RunningScribe_Invite_Click(object sender, EventArgs e)
        {
            if (PNMTree.SelectedNode != null && PNMTree.SelectedNode != _NotInGroup && PNMTree.SelectedNode != _NotUsingScribe && !GroupNametoNode.Contains(PNMTree.SelectedNode.Text))
            {
                Scribe.ScribeNetwork.SubNetGroup.Invite(Scribe.ScribeNetwork.Group.GroupName, Scribe.ScribeNetwork.Group.Password, new Scribe.GroupEventArgs(((PeerTreeNode)PNMTree.SelectedNode).Guid.ToString(), PNMTree.SelectedNode.Text));
            }
        }

        /// <summary>
        /// Opens a subnet private chat only for another person's PeerTreeNode; group nodes, the
        /// fixed roots, plain peer nodes and your own node do nothing.
        /// </summary>
        private void PNMTree_DoubleClick(object sender, EventArgs e)
        {
            if (PNMTree.SelectedNode != null && PNMTree.SelectedNode != _NotInGroup && PNMTree.SelectedNode != _NotUsingScribe && !(GroupNametoNode.Contains(PNMTree.SelectedNode.Text)) && PNMTree.SelectedNode is PeerTreeNode && !((PeerTreeNode)PNMTree.SelectedNode).isMe)
            {
                Mediator.PrivateChatWith(((PeerTreeNode)PNMTree.SelectedNode).Text, ((PeerTreeNode)PNMTree.SelectedNode).Guid, "Subnet");
            }
        }


        /// <summary>
        /// Unsubscribes from network events first, so no handler runs against a tree that is being
        /// torn down, then releases the designer components and the base control.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && !DesignMode)
            {
                this.Dispose();
            }
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }


        #region Component Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.PNMTree = new System.Windows.Forms.TreeView();
            this.NotRunningScribeMenu = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.inviteToGroupToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.addToContactsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.RunningScribeMenu = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.RunningScribe_PM = new System.Windows.Forms.ToolStripMenuItem();
            this.RunningScribe_Invite = new System.Windows.Forms.ToolStripMenuItem();
            this.RunningScribe_Contacts = new System.Windows.Forms.ToolStripMenuItem();
            this.NotRunningScribeMenu.SuspendLayout();
            this.RunningScribeMenu.SuspendLayout();
            this.SuspendLayout();
            // 
            // PNMTree
            // 
            this.PNMTree.ContextMenuStrip = this.NotRunningScribeMenu;
            this.PNMTree.Dock = System.Windows.Forms.DockStyle.Fill;
            this.PNMTree.Location = new System.Drawing.Point(0, 0);
            this.PNMTree.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.PNMTree.Name = "PNMTree";
            this.PNMTree.Size = new System.Drawing.Size(175, 208);
            this.PNMTree.TabIndex = 0;
            this.PNMTree.DoubleClick += new System.EventHandler(this.PNMTree_DoubleClick);
            // 
            // NotRunningScribeMenu
            // 
            this.NotRunningScribeMenu.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.inviteToGroupToolStripMenuItem,
            this.addToContactsToolStripMenuItem});
            this.NotRunningScribeMenu.Name = "PersonMenu";
            this.NotRunningScribeMenu.Size = new System.Drawing.Size(164, 48);
            // 
            // inviteToGroupToolStripMenuItem
            // 
            this.inviteToGroupToolStripMenuItem.Enabled = false;
            this.inviteToGroupToolStripMenuItem.Name = "inviteToGroupToolStripMenuItem";
            this.inviteToGroupToolStripMenuItem.Size = new System.Drawing.Size(163, 22);
            this.inviteToGroupToolStripMenuItem.Text = "Invite To Group";
            this.inviteToGroupToolStripMenuItem.Click += new System.EventHandler(this.inviteToGroupToolStripMenuItem_Click);
            // 
            // addToContactsToolStripMenuItem
            // 
            this.addToContactsToolStripMenuItem.Name = "addToContactsToolStripMenuItem";
            this.addToContactsToolStripMenuItem.Size = new System.Drawing.Size(163, 22);
            this.addToContactsToolStripMenuItem.Text = "Add To Contacts";
            this.addToContactsToolStripMenuItem.Click += new System.EventHandler(this.addToContactsToolStripMenuItem_Click);
            // 
            // RunningScribeMenu
            // 
            this.RunningScribeMenu.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.RunningScribe_PM,
            this.RunningScribe_Invite,
            this.RunningScribe_Contacts});
            this.RunningScribeMenu.Name = "PersonMenu";
            this.RunningScribeMenu.Size = new System.Drawing.Size(189, 70);
            // 
            // RunningScribe_PM
            // 
            this.RunningScribe_PM.Name = "RunningScribe_PM";
            this.RunningScribe_PM.Size = new System.Drawing.Size(188, 22);
            this.RunningScribe_PM.Text = "Send Private Message";
            this.RunningScribe_PM.Click += new System.EventHandler(this.RunningScribe_PM_Click);
            // 
            // RunningScribe_Invite
            // 
            this.RunningScribe_Invite.Enabled = false;
            this.RunningScribe_Invite.Name = "RunningScribe_Invite";
            this.RunningScribe_Invite.Size = new System.Drawing.Size(188, 22);
            this.RunningScribe_Invite.Text = "Invite to Group";
            this.RunningScribe_Invite.Click += new System.EventHandler(this.RunningScribe_Invite_Click);
            // 
            // RunningScribe_Contacts
            // 
            this.RunningScribe_Contacts.Name = "RunningScribe_Contacts";
            this.RunningScribe_Contacts.Size = new System.Drawing.Size(188, 22);
            this.RunningScribe_Contacts.Text = "Add To Contacts";
            this.RunningScribe_Contacts.Click += new System.EventHandler(this.RunningScribe_Contacts_Click);
            // 
            // PeopleNearMeControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 18F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.PNMTree);
            this.Margin = new System.Windows.Forms.Padding(3, 6, 3, 6);
            this.Name = "PeopleNearMeControl";
            this.NotRunningScribeMenu.ResumeLayout(false);
            this.RunningScribeMenu.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        #endregion
    }
}
