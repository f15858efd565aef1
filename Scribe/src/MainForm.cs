/*
 * Runs the main window of a collaborative notes program, with document tabs in an MDI tab control,
 * a toolbar for page navigation and pen or text settings, and File and Group menus. The
 * constructor first signs in to People Near Me and sets up the subnet connection, then builds the
 * controls, wires the group network events and opens a blank document. Network callbacks may
 * arrive on other threads, so each one re-invokes itself on the UI thread. It then ignores events
 * whose sender Guid equals GlobalInfo.Guid and applies the rest to the open shared document with
 * the matching Guid. Toolbar handlers change the selected WorkSpace's document and then call
 * UpdateToolBar, which rebuilds every toolbar state from that document. Closing the window checks
 * for unsaved documents before it removes the published peer object, unhooks the network events
 * and disposes the chat windows and the group.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using MdiTabControl;
using System.Drawing.Imaging;
using Ink = Microsoft.Ink;
using System.IO;
using System.Net.PeerToPeer.Collaboration;
using Scribe.Data;
using Scribe.Info;

namespace Scribe
{
	public class MainForm : ScribeForm
	{
        private ChatForm PublicChat;//Hold reference to chat area so multiple chats aren't
        private PrivateChat PrivateChat;//Open all at once;
        /// <summary>
        /// Counts documents made by Setup and the New menu and supplies the suffix of their default
        /// names. Setup leaves it at 1, so the first New gives "New Document1". Loaded or shared
        /// documents do not change it, and closing a tab does not lower it.
        /// </summary>
        private int docCount;
        /// <summary>
        /// Guid strings of layers from users who left the session. AddOldLayerGuid adds each string
        /// at most once, and LayerEnabledGuids appends them all. Nothing in this class removes
        /// entries.
        /// </summary>
        private ArrayList OldGuids = new ArrayList();

        /// <summary>
        /// The order of calls matters. CheckPNMStartup uses no controls of this form, so it can run
        /// before InitializeComponent. Setup reads designer controls such as StatusBar,
        /// drawingColorButton and MDITabControl, so it must come after InitializeComponent.
        /// </summary>
        public MainForm()
        {
            CheckPNMStartup();
            
            InitializeComponent();
            Setup();
            RegisterAsPeerApp();
            SplashScreen.Close();
        }

        /// <summary>
        /// Removes the handlers that Setup and CheckPNMStartup added. A new delegate built from the
        /// same target and method compares equal, so it matches the subscribed one. It is called
        /// only from MainForm_FormClosing when the close is not cancelled, so the group objects
        /// stop calling into this form once it is gone.
        /// </summary>
        private void CleanUpNetworkHooks()
        {
            ScribeNetwork.Group.Online -= new isOnline(Group_Online);
            ScribeNetwork.Group.Offline -= new isOffline(Group_Offline);
            ScribeNetwork.Group.textHappened -= new textBoxRecieved(Group_textHappened);
            ScribeNetwork.Group.DocumentShared -= new DocumentSharedEvent(Group_DocumentShared);
            ScribeNetwork.Group.inkHappened -= new inkReceived(Group_inkHappened);
            ScribeNetwork.SubNetGroup.ReceivedInvite -= new SubNetInvite(SubNetGroup_ReceivedInvite);
        }

        /// <summary>
        /// Wires the form into the rest of the program. It gives the status bar, side bar and both
        /// chat windows a reference back to this form, subscribes to group events, paints a swatch
        /// for each colour menu item and opens one blank document.
        /// </summary>
        private void Setup()
        {
            //Link mediator object to other ScribeForms for signaling
            StatusBar.Mediator = this;
            // Each Mediator gets this form, so these controls hold a reference back to the main
            // window.
            SideBar.Mediator = this;

            FileMenu.BackColor = this.BackColor;    //Use Main form's color

            //Longtime and Supports classes signals
            ScribeNetwork.Group.Online += new isOnline( Group_Online );
            // These handlers may be raised off the UI thread; each one checks InvokeRequired and
            // re-enters itself through Invoke.
            ScribeNetwork.Group.Offline += new isOffline( Group_Offline );
            ScribeNetwork.Group.textHappened += new textBoxRecieved( Group_textHappened );
            ScribeNetwork.Group.DocumentShared += new DocumentSharedEvent( Group_DocumentShared );
            ScribeNetwork.Group.inkHappened += new inkReceived(Group_inkHappened );

            //Setup Group Chat
            PublicChat = new ChatForm();
            // Both chat windows are created once here and kept for the life of the form. The
            // toggle and show methods only change their visibility, and MainForm_FormClosing
            // disposes them.
            PrivateChat = new PrivateChat();
            PrivateChat.Mediator = this;
            PublicChat.Mediator = this;

            // Gives each drop-down item a 16x18 image. Named items are filled with Color.FromName
            // of their text. The "Custom" item gets the same white and light-gray pattern that
            // UpdateColorButton draws.
            int i, j;
            Bitmap bmp;
            foreach( ToolStripMenuItem ts in drawingColorButton.DropDownItems ) 
            {
                // Item texts must be colour names that Color.FromName knows, because
                // drawingColorButton_DropDownItemClicked feeds the same text to Color.FromName.
                if( ts.Text != "Custom" )
                {
                    bmp = new Bitmap( 16, 18 );
                    for( i = 0; i < 16; ++i )
                        for( j = 0; j < 18; ++j )
                            bmp.SetPixel( i, j, Color.FromName( ts.Text ) );
                    ts.Image = bmp;
                }
                else
                {
                    bmp = new Bitmap( 16, 18 );
                    for( i = 0; i < 16; ++i )
                        for( j = 0; j < 18; ++j )
                        {
                            // White only where the column is even and the row is odd. For example
                            // (0,1) is white while (0,0) and (1,1) are gray, so one pixel in four
                            // is white.
                            if( ( i % 2 == 0 ) && ( j % 2 == 1 ) )
                                bmp.SetPixel( i, j, Color.White );
                            else
                                bmp.SetPixel( i, j, Color.LightGray );
                        }
                    ts.Image = bmp;
                }
            }
            // Makes the first blank document. These are the same steps as
            // newToolStripMenuItem_Click but without a numeric suffix. The closing handlers must
            // be attached so that closing the tab still asks about unsaved changes.
            WorkSpace ws = new WorkSpace("New Document", this);
            ws.FormClosing += new FormClosingEventHandler(ws_FormClosing);
            ws.FormClosed += new FormClosedEventHandler(ws_FormClosed);
            // The page is added before SelectedPageIndex is set to 0, so the index points at a
            // page that exists.
            ws.Document.Pages.Add(new Data.Page(ws.Document));
            ws.Document.SelectedPageIndex = 0;
            MDITabControl.TabPages.Add(ws);
            ++docCount;
        }

        /// <summary>
        /// Joins the local People Near Me scope and agrees on a subnet group Guid with nearby
        /// peers. The published PNMInfo.PeerObject carries that Guid in its Data bytes. The first
        /// nearby peer found with an object of the same id supplies the Guid. If no peer has one, a
        /// new random Guid is published, so peers started later will find it.
        /// </summary>
        private void CheckPNMStartup()
        {
            if (PeerCollaboration.SignInScope == System.Net.PeerToPeer.Collaboration.PeerScope.None)
            {
                PeerCollaboration.SignIn(System.Net.PeerToPeer.Collaboration.PeerScope.NearMe);
            }
            // Checked again after SignIn, because the call may leave the scope at None. In that
            // case only the warning is shown, and no subnet connection or invite handler is set
            // up.
            if (PeerCollaboration.SignInScope == System.Net.PeerToPeer.Collaboration.PeerScope.None)
            {
                MessageBox.Show("People Near Me was not activated, some functionality will be disabled.");
            }
            else
            {
                if (PeerCollaboration.ApplicationLaunchInfo != null)
                {
                    MessageBox.Show("This program was run via a PNM invite");
                }
                // Deletes any object the local user already publishes with this id, so the
                // SetObject calls below start from a clean slate.
                foreach (System.Net.PeerToPeer.Collaboration.PeerObject peer in PNMInfo.LocalPeerUser.GetObjects())
                {
                    if (peer.Id == PNMInfo.PeerObject.Id)
                        PeerCollaboration.DeleteObject(peer);
                }
                bool found = false;
                foreach (var p in PeerCollaboration.GetPeersNearMe())
                {
                    try
                    {
                        // Data must hold exactly 16 bytes for the Guid constructor below. The loop
                        // stops at the first matching peer, so later peers are never asked.
                        if (p.GetObjects(PNMInfo.PeerObject.Id).Count != 0)
                        {
                            found = true;
                            PNMInfo.PeerObject.Data = p.GetObjects(PNMInfo.PeerObject.Id)[0].Data;
                            Guid guid = new Guid(PNMInfo.PeerObject.Data);
                            // Republishing the adopted Data makes this user advertise the same
                            // Guid as the peer it found.
                            System.Net.PeerToPeer.Collaboration.PeerCollaboration.SetObject(PNMInfo.PeerObject);
                            ScribeNetwork.SubNetGroup.setupConnection(guid);
                            break;
                        }
                    }
                    catch (System.Net.PeerToPeer.PeerToPeerException ex)
                    {
                        // A PeerToPeerException from one peer shuts down the subnet group and
                        // shows a message, but the loop then goes on to the next peer.
                        MessageBox.Show("People Near Me seems to be having problems, some functionality will be disabled.");
                        ScribeNetwork.SubNetGroup.Shutdown();
                    }
                }
                if (!found)
                {
                    // Guid.ToByteArray always yields 16 bytes, so the new Guid below round-trips
                    // exactly.
                    PNMInfo.PeerObject.Data = Guid.NewGuid().ToByteArray();
                    Guid guid = new Guid(PNMInfo.PeerObject.Data);
                    System.Net.PeerToPeer.Collaboration.PeerCollaboration.SetObject(PNMInfo.PeerObject);
                    ScribeNetwork.SubNetGroup.setupConnection(guid);
                }
                // Subscribed only when sign-in worked, so invites are never handled when People
                // Near Me is off.
                ScribeNetwork.SubNetGroup.ReceivedInvite += new SubNetInvite(SubNetGroup_ReceivedInvite);
            }
        }

       /// <summary>
       /// Invoke blocks the calling network thread until this handler returns on the UI thread,
       /// which includes the time the user spends on the Yes/No box.
       /// </summary>
       private void SubNetGroup_ReceivedInvite(string name, string password, GroupEventArgs from, GroupEventArgs to)
        {
            if (InvokeRequired)
            {
                SubNetInvite inviteCallback = new SubNetInvite(SubNetGroup_ReceivedInvite);
                Invoke(inviteCallback, new object[] { name, password, from, to });
                return;
            }

            System.Windows.Forms.DialogResult d = System.Windows.Forms.MessageBox.Show("You have received a group invite from " + from.Name
                + " to join the group: " + name + ".\nDo you want to join his group?\n" 
                +"(Note that this will cause you to quit your current group)",
                "Group Invite Confirmation", System.Windows.Forms.MessageBoxButtons.YesNo);
            // On Yes, any current group (GroupName not null) is quit before joining with the
            // invited name and password. The menu items then flip the same way they do when
            // creating a group.
            if (d == System.Windows.Forms.DialogResult.Yes)
            {
                if (ScribeNetwork.Group.GroupName != null)
                {
                    ScribeNetwork.Group.quit();
                }
                ScribeNetwork.Group.join(name, password);
                StatusBar.Status = "Status: Joining Group";
                createGroupToolStripMenuItem.Enabled = false;
                quitGroupToolStripMenuItem.Enabled = true;
            }
        }

        /// <summary>
        /// Registers the program with People Near Me for the current user. The id comes from the
        /// entry assembly's GuidAttribute, so the assembly must carry one or the [0] index throws.
        /// </summary>
        private void RegisterAsPeerApp()
        {
            System.Net.PeerToPeer.Collaboration.PeerApplication theApp = new System.Net.PeerToPeer.Collaboration.PeerApplication();
            System.Runtime.InteropServices.GuidAttribute attribGuid = 
            (System.Runtime.InteropServices.GuidAttribute)(System.Reflection.Assembly.GetEntryAssembly().GetCustomAttributes(typeof(System.Runtime.InteropServices.GuidAttribute), false)[0]);
            theApp.Id = new System.Guid(attribGuid.Value);
            theApp.Path = "My Path";
            theApp.Description = "Scribe - A collaborative note-taking application.";
            // An ArgumentException from registration is swallowed, so startup carries on. Other
            // exceptions still leave the constructor.
            try
            {
                PeerCollaboration.RegisterApplication(theApp, System.Net.PeerToPeer.Collaboration.PeerApplicationRegistrationType.CurrentUser);
            }
            catch (ArgumentException e)
            {
            }
        }

        /// <summary>
        /// The status text depends on GroupName. When it is null the user is in no group. When it
        /// is set, the text reports "Group Created" while the status bar button stays disabled.
        /// </summary>
        private void Group_Offline( GroupEventArgs e )
        {
            if( InvokeRequired )
			{
				isOffline isofflineCallback = new isOffline( Group_Offline );	//Make a new delegate so				
				object [] grpOff = { e };										//the offline can retry through
				Invoke(isofflineCallback, grpOff );								//the main thread, if needed
				return;
			}
            StatusBar.DisableButton();
            if( ScribeNetwork.Group.GroupName == null ) {
                StatusBar.Status = "Status: Not connected to a group";
            }
            else {
                StatusBar.Status = "Status: Group Created";
            }
        }

        /// <summary>
        /// Ignores the event unless Group.OnlineStatus is true, so a late online event after going
        /// offline changes nothing.
        /// </summary>
        private void Group_Online( GroupEventArgs e )
        {
            if( InvokeRequired )
			{
				isOnline isonlineCallback = new isOnline( Group_Online );	//Make a new delegate so				
				object [] grpOnline = { e };								//the offline can retry through
				Invoke(isonlineCallback, grpOnline );						//the main thread, if needed
				return;
			}
            if (ScribeNetwork.Group.OnlineStatus)
            {
                StatusBar.EnableButton();
                StatusBar.Status = "Status: Connected to a group";
            }
        }

        /// <summary>
        /// Applies remote ink. Events that this instance sent are skipped by comparing sender Guid
        /// with GlobalInfo.Guid. The ink goes only to a shared document whose Guid matches, and
        /// only when PageNumber is within 0 to Pages.Count - 1. For example, with 3 pages a
        /// PageNumber of 3 is dropped.
        /// </summary>
        private void Group_inkHappened( byte[] inkData, INetworkObjProperties nProps, GroupEventArgs e )
        {
            if (this.InvokeRequired)
            {
                inkReceived inkCallback = new inkReceived(Group_inkHappened);
                object[] args = { inkData, nProps, e };
                Invoke(inkCallback, args);
                return;
            }
            if (GlobalInfo.Guid != e.Guid)
            {
                Data.PagedDocument doc = FindSharedDocument(nProps.DocumentGuid);
                if (doc != null && (nProps.PageNumber < doc.Pages.Count) && nProps.PageNumber >= 0)
                {
                    doc.AddInkToPage(nProps.LayerGuid, nProps.PageNumber, inkData);
                    // Repaints the selected tab, whichever tab holds the changed document.
                    SelectedWorkSpace.InvalidateDocument();
                }
            }
        }

        /// <summary>
        /// Applies a remote text block to a shared document page, with the same echo and page-range
        /// checks as Group_inkHappened.
        /// </summary>
        private void Group_textHappened( byte[] textBlock, INetworkObjProperties nProps, GroupEventArgs e )
        {
            if (this.InvokeRequired)
            {
                textBoxRecieved textCallback = new textBoxRecieved(Group_textHappened);
                
                object[] args = { textBlock, nProps, e };
                Invoke(textCallback, args);
                return;
            }
            if (GlobalInfo.Guid != e.Guid)
            {
                MemoryStream ms = new MemoryStream(textBlock);
                System.Runtime.Serialization.Formatters.Binary.BinaryFormatter bin = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
                bin.Binder = new Scribe.Data.DocumentBinder();
                Scribe.Data.TextBlock tb = bin.Deserialize(ms) as Scribe.Data.TextBlock;

                Data.PagedDocument doc = FindSharedDocument(nProps.DocumentGuid);
                if (doc != null && (nProps.PageNumber < doc.Pages.Count) && nProps.PageNumber >= 0)
                {
                    Page page = (Page)doc.Pages[nProps.PageNumber];
                    // IsClosing selects the operation. When it is false the block is added through
                    // AddNetworkObject. When it is true the block with the same Guid is removed
                    // from its layer, and nothing happens if the layer is not found.
                    if (!nProps.IsClosing)
                    {
                        page.AddNetworkObject(nProps.LayerGuid, tb);
                    }
                    else
                    {
                        Layer lay = page.FindLayer(nProps.LayerGuid);
                        if (lay != null)
                        {
                            lay.RemoveTextBlock(tb.Guid);
                        }
                    }
                    SelectedWorkSpace.InvalidateDocument();
                }
            }
        }

        /// <summary>
        /// Opens a document another peer shared as a new tab. The tab gets the same closing
        /// handlers as local documents, so unsaved-change prompts still apply. This instance's own
        /// shares are skipped.
        /// </summary>
        private void Group_DocumentShared( Data.ScribeFile file, GroupEventArgs e )
        {
            if (this.InvokeRequired)
            {
                DocumentSharedEvent documentCallback = new DocumentSharedEvent(Group_DocumentShared);
                object[] args = { file, e };
                Invoke(documentCallback, args);
                return;
            }
            if (GlobalInfo.Guid != e.Guid)
            {
                // Passes the flags (false, true), whereas LoadScribeFile passes (true, false), so
                // shared and locally loaded files differ in those two arguments.
                WorkSpace ws = file.CreateWorkSpace(this, false, true);
                ws.FormClosing += new FormClosingEventHandler(ws_FormClosing);
                ws.FormClosed += new FormClosedEventHandler(ws_FormClosed);
                MDITabControl.TabPages.Add(ws);
            }
        }

        /// <summary>
        /// Moves points 3 and 4 of the tab outline relative to its width. For a TabWidth of 100
        /// they become (84,0) and (89,2).
        /// </summary>
        private void MDITabControl_GetTabRegion(object sender, MdiTabControl.TabControl.GetTabRegionEventArgs e)
        {
            e.Points[3] = new Point( (e.TabWidth + 15) - 31, 0);
            e.Points[4] = new Point( (e.TabWidth + 15) - 26, 2);
        }

        /// <summary>
        /// Flips visibility of the single public chat window instead of creating a new one.
        /// </summary>
        public void ToggleGroupChat()
        {
            if(!PublicChat.Visible)
                PublicChat.Show();
            else
                PublicChat.Hide();
        }

        /// <summary>
        /// Shows the private chat window if hidden, then asks it to add a tab for the person and
        /// Guid.
        /// </summary>
        public void PrivateChatWith(string person, Guid g, string type)
        {
            if (!PrivateChat.Visible)
                PrivateChat.Show();
            PrivateChat.addChatTab(person, g, type);
        }

        /// <summary>
        /// Can be called from a non-UI thread. An anonymous MethodInvoker carries the Show call
        /// onto the UI thread.
        /// </summary>
        public void showPrivateChat()
        {
            if (InvokeRequired)
            {
                MethodInvoker m = delegate()
                {
                    PrivateChat.Show();
                };
                Invoke(m);
                return;
            }

            PrivateChat.Show();
        }

        /// <summary>
        /// Builds a new list on every read, in tab order. It holds the Document of each WorkSpace
        /// tab whose document is not null, and is empty when no tab is open.
        /// </summary>
        public ArrayList OpenDocuments
        {
            get
            {
                ArrayList docs = new ArrayList();
                WorkSpace ws;
                foreach (MdiTabControl.TabPage page in MDITabControl.TabPages)
                {
                    if (page.Form is WorkSpace)
                    {
                        ws = (WorkSpace)page.Form;
                        if (ws.Document != null)
                            docs.Add(ws.Document);
                    }
                }
                return docs;
            }
        }

        /// <summary>
        /// Returns null when no tab is selected or when the selected form is not exactly a
        /// WorkSpace, since the GetType comparison also rejects subclasses. The toolbar handlers do
        /// not check for null. They rely on UpdateToolBar disabling toolStrip1 whenever this is
        /// null.
        /// </summary>
        public WorkSpace SelectedWorkSpace
        {
            get
            {
                if (MDITabControl.SelectedForm == null)
                {
                    return null;
                }
                if ( ((Form)MDITabControl.SelectedForm).GetType() != typeof(WorkSpace) )
                {
                    return null;
                }

                return (WorkSpace)MDITabControl.SelectedForm;
            }
        }

        //Returns the GroupGuids that we are enabling...can include guids for old layers as well
        public ArrayList LayerEnabledGuids
        {
            // The list is empty when the side bar has no group control. With no users it holds
            // only this instance's GlobalInfo.Guid. Otherwise it holds each user with
            // LayerEnabled, followed by every old Guid. For example, users A (enabled) and B
            // (disabled) with OldGuids [C] give [A, C].
            get
            {
                ArrayList GroupGuids = new ArrayList();
                GroupControl SideBarGroupControl = SideBar.GroupControl;
                //Don't share new layers unless we are connected
                if (SideBarGroupControl != null)
                {
                    //If there are no possible users on a local session keep sharing information
                    if (SideBarGroupControl.Users.Count == 0)
                        GroupGuids.Add(GlobalInfo.Guid);
                    else
                        foreach (PeerTreeNode p in SideBarGroupControl.Users)
                        {
                            if (p.LayerEnabled)
                                GroupGuids.Add(p.Guid.ToString());
                            }
                    //Add old layers of people who left the session
                    foreach(string s in this.OldGuids)
                        GroupGuids.Add(s);
                }
                return GroupGuids;
            }
        }

        /// <summary>
        /// Contains uses string equality, so the same Guid text is stored only once. Texts
        /// differing in case or format count as different entries.
        /// </summary>
        public void AddOldLayerGuid(string Guid)
        {
            if (!OldGuids.Contains(Guid))
                OldGuids.Add(Guid);
        }

        /// <summary>
        /// The group is created only when the modal dialog returns OK. The same join call also
        /// accepts invites, and the menu items then swap so that only Quit is enabled.
        /// </summary>
        private void createGroupToolStripMenuItem_Click(object sender, EventArgs e)
        {
            CreateGroup cgForm = new CreateGroup();
            DialogResult cgResult = cgForm.ShowDialog();	//Launch modal window

            if( cgResult == DialogResult.OK )				//Create a group on this machine
            {
                ScribeNetwork.Group.join(cgForm.groupName, cgForm.groupPassword);
                StatusBar.Status = "Status: Group created";
                quitGroupToolStripMenuItem.Enabled = true;				//Allow quit privileges
                createGroupToolStripMenuItem.Enabled = false;			//Disable option once creating a group
            }
        }

        /// <summary>
        /// Quits without checking whether a group is joined, resets both menu items and repaints
        /// the selected document.
        /// </summary>
        private void quitGroupToolStripMenuItem_Click(object sender, EventArgs e)
        {
            ScribeNetwork.Group.quit();							    //Quit the group
            StatusBar.Status = "Status: Not connected to a group";
            quitGroupToolStripMenuItem.Enabled = false;			    //Disable option once quitting a group
            createGroupToolStripMenuItem.Enabled = true;			//Allow create privileges

            if (SelectedWorkSpace != null)
                SelectedWorkSpace.InvalidateDocument();
        }

        /// <summary>
        /// OpenFileDialog.FilterIndex is 1-based. The 1 in PowerPointFilter is the first filter
        /// entry and the 2 in ScribeFilter is the second. The filter the user picked decides the
        /// loader, not the file's extension, so choosing "All files" (index 3) opens nothing.
        /// </summary>
        private void openToolStripMenuItem_Click(object sender, EventArgs e)
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();
            string filter = "Microsoft PowerPoint Presentation (*.ppt,*.pptx)|*.ppt*|" +
                            "Scribe Document (*.scribe)|*.scribe|" +
                            "All files (*.*)|*.*";
            openFileDialog.Filter = filter;
            openFileDialog.FilterIndex = PowerPointFilter;
            openFileDialog.RestoreDirectory = true;

            try
            {
                if (openFileDialog.ShowDialog() == DialogResult.OK)
                {
                    if (openFileDialog.FilterIndex == PowerPointFilter)
                        LoadPowerPoint(openFileDialog);
                    else if (openFileDialog.FilterIndex == ScribeFilter)
                    {
                        Stream testStream;
                        if ((testStream = openFileDialog.OpenFile()) != null)
                        {
                            // The using block closes the file stream once LoadScribeFile returns
                            // or throws.
                            using (testStream)
                            {
                                LoadScribeFile(testStream);
                            }
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                // Resets the cursor because LoadPowerPoint sets the wait cursor and may throw
                // before it restores it.
                Cursor = Cursors.Default;
                System.Windows.Forms.MessageBox.Show("Error opening file " + openFileDialog.FileName + "\n\n" + exc,
                                                    "Error",
                                                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void exitToolStripMenuItem_Click(object sender, EventArgs e)
        {
            this.Close();
        }


        private void newToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // With docCount at 2 the tab is named "New Document2". The trailing empty string adds
            // nothing to the name.
            WorkSpace ws = new WorkSpace("New Document" + docCount + "", this);
            ws.FormClosing += new FormClosingEventHandler(ws_FormClosing);
            ws.FormClosed += new FormClosedEventHandler(ws_FormClosed);
            ws.Document.Pages.Add( new Data.Page( ws.Document ) );
            ws.Document.SelectedPageIndex = 0;
            MDITabControl.TabPages.Add(ws);
            ++docCount;
        }

        /// <summary>
        /// The designer also binds the Save menu item to this handler, so Save always asks for a
        /// file name. Nothing happens when no WorkSpace with a document is selected.
        /// </summary>
        private void saveAsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (SelectedWorkSpace != null && SelectedWorkSpace.Document != null)
            {
                ShowSaveAsDialog(SelectedWorkSpace.Document);
            }
        }

        /// <summary>
        /// The navigation handlers change the selected page and then call UpdateToolBar, so the
        /// page box and the enabled buttons match the new index.
        /// </summary>
        private void FirstAdvance(object sender, EventArgs e)
        {
            SelectedWorkSpace.Document.SelectedPageIndex = 0;
            UpdateToolBar();
        }

        private void PreviousAdvance(object sender, EventArgs e)
        {
            SelectedWorkSpace.Document.SelectPrevPage();
            UpdateToolBar();
        }

        private void NextAdvance(object sender, EventArgs e)
        {
            SelectedWorkSpace.Document.SelectNextPage();
            UpdateToolBar();
        }

        private void LastAdvance(object sender, EventArgs e)
        {
            SelectedWorkSpace.Document.SelectedPageIndex = SelectedWorkSpace.Document.Pages.Count - 1;
            UpdateToolBar();
        }

        /// <summary>
        /// Keys.Enter and '\r' are both 13, so the page number is committed only on Enter. Leaving
        /// the box commits it through the Leave event too.
        /// </summary>
        private void KeyPressAdvance(object sender, System.Windows.Forms.KeyPressEventArgs e)
        {
            if (e.KeyChar.Equals((char)Keys.Enter) || e.KeyChar.Equals('\r'))
                PageSelectorAdvance(sender, e);
        }

        /// <summary>
        /// The box shows a 1-based page number and the document uses a 0-based index. With 5 pages,
        /// "9" becomes 8 and is clamped to 4, "0" becomes -1 and is clamped to 0, and text that
        /// fails to parse keeps the current index.
        /// </summary>
        private void PageSelectorAdvance(object sender, EventArgs e)
        {
            int selectedIndex = SelectedWorkSpace.Document.SelectedPageIndex;
            int numPages = SelectedWorkSpace.Document.Pages.Count;
            try 
            {
                selectedIndex = Convert.ToInt32(pageSelectorBox.Text) - 1;
            }
            catch { }
            //Check for bounding errors
            if (selectedIndex < 0)
                selectedIndex = 0;
            else if (selectedIndex > (numPages - 1))
                selectedIndex = numPages - 1;

            SelectedWorkSpace.Document.SelectedPageIndex = selectedIndex;
            UpdateToolBar();
        }

        /// <summary>
        /// Rebuilds the toolbar from the selected document. The whole strip is disabled when no
        /// WorkSpace is selected. With 3 pages on index 0, First and Previous are off and Next and
        /// Last are on; on index 2 it is the reverse.
        /// </summary>
        public void UpdateToolBar()
        {
            if (SelectedWorkSpace == null)
            {
                toolStrip1.Enabled = false;
                return;
            }
            else
                toolStrip1.Enabled = true;

            //Get basic pageInfo
            int selectedIndex = SelectedWorkSpace.Document.SelectedPageIndex;
            int numPages = SelectedWorkSpace.Document.Pages.Count;
            //Update navigation settings
            if (selectedIndex == 0)
                firstButton.Enabled = previousButton.Enabled = false;
            else if (numPages > 1)
                firstButton.Enabled = previousButton.Enabled = true;
            if (selectedIndex < numPages - 1)
                lastButton.Enabled = nextButton.Enabled = true;
            else
                lastButton.Enabled = nextButton.Enabled = false;
            //Update pageSelectorLabel
            pageSelectorBox.Text = (SelectedWorkSpace.Document.SelectedPageIndex + 1) + "";
            pageSelectorBox.SelectAll();
            pageSelectorLabel.Text = "of " + numPages + " pages";
            //Update delete/new buttons
            if (SelectedWorkSpace.Document.Shared)
                newPageButton.Enabled = deletePageButton.Enabled = false;
            else
            {
                newPageButton.Enabled = true;
                // Delete is enabled only while at least one page exists.
                deletePageButton.Enabled = !(SelectedWorkSpace.Document.Pages.Count == 0);
            }
            //Update type of drawn cursor and toolbar items
            if (SelectedWorkSpace.Document.Mode == DocumentMode.Pen)
            {
                penWidthBox.Visible = penWidthLabel.Visible = true;
                fontSelectorDropDown.Visible = fontLabel.Visible = false;
                boldButton.Visible = underlineButton.Visible = italicButton.Visible = false;
                penWidthBox.Text = SelectedWorkSpace.Document.DocPen.Width.ToString();
                documentModeDropDown.Image = global::Scribe.Properties.Resources.Ink23x22;
            }
            else if (SelectedWorkSpace.Document.Mode == DocumentMode.Text)
            {
                penWidthBox.Visible = penWidthLabel.Visible = false;
                fontSelectorDropDown.Visible = fontLabel.Visible = true;
                boldButton.Visible = underlineButton.Visible = italicButton.Visible = true;
                documentModeDropDown.Image = global::Scribe.Properties.Resources.Text23x22;
                fontSelectorDropDown.Text = SelectedWorkSpace.Document.DocPen.Font.Name + ", " + SelectedWorkSpace.Document.DocPen.Font.SizeInPoints + "pt";
            }
            UpdateColorButton();

            SelectedWorkSpace.InvalidateDocument();
        }

        /// <summary>
        /// Puts the toolbar back to its designer defaults (width "50", "of 0 pages", ink icon) and
        /// disables it. It is called when the last tab is closing.
        /// </summary>
        private void ResetToolBar()
        {
            penWidthBox.Visible = penWidthLabel.Visible = true;
            fontSelectorDropDown.Visible = fontLabel.Visible = false;
            boldButton.Visible = underlineButton.Visible = italicButton.Visible = false;
            penWidthBox.Text = "50";
            documentModeDropDown.Image = global::Scribe.Properties.Resources.Ink23x22;
            pageSelectorBox.Text = "0";
            pageSelectorLabel.Text = "of 0 pages";

            toolStrip1.Enabled = false;
        }

        /// <summary>
        /// The two mode menu items are made mutually exclusive by hand, by checking the clicked one
        /// and unchecking the other.
        /// </summary>
        private void inkingMenuItem_Click(object sender, EventArgs e)
        {
            ToolStripMenuItem item = (ToolStripMenuItem)sender;
            item.Checked = true;
            textMenuItem.Checked = false;
            SelectedWorkSpace.Document.Mode = Scribe.Data.DocumentMode.Pen;
            UpdateToolBar();
        }

        private void textMenuItem_Click(object sender, EventArgs e)
        {
            ToolStripMenuItem item = (ToolStripMenuItem)sender;
            item.Checked = true;
            inkingMenuItem.Checked = false;
            SelectedWorkSpace.Document.Mode = Scribe.Data.DocumentMode.Text;
            UpdateToolBar();
        }

        private void newPageButton_Click(object sender, EventArgs e)
        {
            SelectedWorkSpace.Document.AddPage(new Page(SelectedWorkSpace.Document));
            UpdateToolBar();
        }

        /// <summary>
        /// Button2 (No) is the default, so pressing Enter on the box does not delete the page.
        /// </summary>
        private void deletePageButton_Click(object sender, EventArgs e)
        {
            System.Windows.Forms.DialogResult deleteAnswer;
            deleteAnswer = System.Windows.Forms.MessageBox.Show("Are you sure that you would like to delete this page?", "Page Delete Confirmation",
                                                                  System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question, System.Windows.Forms.MessageBoxDefaultButton.Button2);
            if (deleteAnswer == DialogResult.Yes)
            {
                SelectedWorkSpace.Document.DeletePage();
                UpdateToolBar();
            }
        }

        /// <summary>
        /// Commits the width on Enter, like KeyPressAdvance. Leaving the box commits it too.
        /// </summary>
        private void KeyPressWidthChange(object sender, System.Windows.Forms.KeyPressEventArgs e)
        {
            if (e.KeyChar.Equals((char)Keys.Enter) || e.KeyChar.Equals('\r'))
                WidthChange(sender, e);
        }

        /// <summary>
        /// Clamps the typed width to the range 25 to 400, with -1 marking text that failed to
        /// parse. "10" gives 25, "1000" gives 400, and "abc" keeps the pen's current width. A typed
        /// "-1" is treated the same as text that failed to parse.
        /// </summary>
        private void WidthChange(object sender, EventArgs e)
        {
            double maxWidth = 400, minWidth = 25;
            DrawingProperties draw = SelectedWorkSpace.Document.DocPen;
            double width = -1;
            try
            {
                width = Convert.ToDouble(penWidthBox.Text);
            }
            catch { }
            
            if (width == -1)
                width = draw.Width;
            else if (width <= minWidth)
                width = minWidth;
            else if (width >= maxWidth)
                width = maxWidth;

            draw.Width = (float)width;
            // Writes the changed properties back through the DocPen setter so the document holds
            // the new width.
            SelectedWorkSpace.Document.DocPen = draw;

            UpdateToolBar();
        }

        /// <summary>
        /// Fills a bitmap the size of the button's content area with the pen colour, one pixel at a
        /// time. The Custom item shows that same image when the colour is custom, and otherwise the
        /// white and gray pattern.
        /// </summary>
        private void UpdateColorButton()
        {
            //Update current drawing color
            int width = drawingColorButton.ContentRectangle.Width;
            int height = drawingColorButton.ContentRectangle.Height;
            Bitmap image = new Bitmap(width, height);
            for (int i = 0; i < width; ++i)
                for (int j = 0; j < height; ++j)
                    image.SetPixel(i, j, SelectedWorkSpace.Document.DocPen.Color);
            drawingColorButton.Image = image;
            //Update image for custom color
            if (SelectedWorkSpace.Document.DocPen.CustomColor == true)
            {
                customToolStripMenuItem.Image = image;
            }
            else 
            {
                Bitmap customImage = new Bitmap(width, height);
                for( int i = 0; i < width; ++i )
                    for (int j = 0; j < height; ++j)
                    {
                        if ((i % 2 == 0) && (j % 2 == 1))
                            customImage.SetPixel(i, j, Color.White);
                        else
                            customImage.SetPixel(i, j, Color.LightGray);
                    }
                customToolStripMenuItem.Image = customImage;
            }
        }

        /// <summary>
        /// "Custom" closes the drop-down and opens a colour dialog. Cancelling it leaves the colour
        /// as it was, but DocPen is still written back and the tooltip still becomes "Custom". Any
        /// other item sets the named colour and clears CustomColor.
        /// </summary>
        private void drawingColorButton_DropDownItemClicked(object sender, ToolStripItemClickedEventArgs e)
        {
            DrawingProperties draw = SelectedWorkSpace.Document.DocPen;

            if (e.ClickedItem.Text.Equals("Custom"))
            {
                ((ToolStripDropDownButton)sender).DropDown.Close();
                ColorDialog cd = new ColorDialog();
                if (cd.ShowDialog() == DialogResult.OK)
                {
                    draw.Color = cd.Color;
                    draw.CustomColor = true;
                }
            }
            else
            {
                draw.Color = Color.FromName(e.ClickedItem.Text);
                draw.CustomColor = false;
            }
            SelectedWorkSpace.Document.DocPen = draw;
            drawingColorButton.ToolTipText = e.ClickedItem.Text;

            UpdateColorButton();

            SelectedWorkSpace.InvalidateDocument();
        }

        /// <summary>
        /// After a font is chosen, each style button is checked to match the font. A button is
        /// enabled only if the family supports toggling that style. When the style is on, the style
        /// without it (XOR) is tested. When it is off, the style with it (OR) is tested. For
        /// example, a bold-only family disables Bold because the non-bold style is missing.
        /// </summary>
        private void fontSelectorDropDown_Click(object sender, EventArgs e)
        {
            DrawingProperties draw = SelectedWorkSpace.Document.DocPen;
            FontDialog fd = new FontDialog();
            fd.Color = SelectedWorkSpace.Document.DocPen.Color;
            fd.Font = draw.Font;
            fd.FontMustExist = true;
            if (fd.ShowDialog() == DialogResult.OK)
            {
                draw.Font = fd.Font;
                underlineButton.Checked = draw.Font.Underline;
                if (underlineButton.Checked)
                    underlineButton.Enabled = draw.Font.FontFamily.IsStyleAvailable(draw.Font.Style ^ FontStyle.Underline);
                else
                    underlineButton.Enabled = draw.Font.FontFamily.IsStyleAvailable(draw.Font.Style | FontStyle.Underline);
                boldButton.Checked = draw.Font.Bold;
                if( boldButton.Checked )
                    boldButton.Enabled = draw.Font.FontFamily.IsStyleAvailable(draw.Font.Style ^ FontStyle.Bold);
                else
                    boldButton.Enabled = draw.Font.FontFamily.IsStyleAvailable(draw.Font.Style | FontStyle.Bold);
                italicButton.Checked = draw.Font.Italic;
                if (italicButton.Checked)
                    italicButton.Enabled = draw.Font.FontFamily.IsStyleAvailable(draw.Font.Style ^ FontStyle.Italic);
                else
                    italicButton.Enabled = draw.Font.FontFamily.IsStyleAvailable(draw.Font.Style | FontStyle.Italic);
            }
            // Runs even when the dialog is cancelled, so DocPen is written back unchanged and the
            // toolbar refreshes anyway.
            SelectedWorkSpace.Document.DocPen = draw;
            UpdateToolBar();
        }

        /// <summary>
        /// The button's check state is flipped first. Then OR adds Underline or XOR removes it. The
        /// XOR removes the flag only while the button's check state matches the font, which
        /// fontSelectorDropDown_Click sets up.
        /// </summary>
        private void underlineButton_Click(object sender, EventArgs e)
        {
            DrawingProperties draw = SelectedWorkSpace.Document.DocPen;
            ToolStripButton button = (ToolStripButton)sender;
            button.Checked = !button.Checked;
            FontStyle style = draw.Font.Style;
            if (button.Checked)
                style = style | FontStyle.Underline;
            else
                style = style ^ FontStyle.Underline;
            // The Font constructor throws ArgumentException when the family lacks the requested
            // style. fontSelectorDropDown_Click disables the button for those cases.
            draw.Font = new Font(draw.Font.FontFamily, draw.Font.Size, style);
            SelectedWorkSpace.Document.DocPen = draw;
        }

        private void boldButton_Click(object sender, EventArgs e)
        {
            DrawingProperties draw = SelectedWorkSpace.Document.DocPen;
            ToolStripButton button = (ToolStripButton)sender;
            button.Checked = !button.Checked;
            FontStyle style = draw.Font.Style;
            if (button.Checked)
                style = style | FontStyle.Bold;
            else
                style = style ^ FontStyle.Bold;
            draw.Font = new Font(draw.Font.FontFamily, draw.Font.Size, style);
            SelectedWorkSpace.Document.DocPen = draw;
        }

        private void italicButton_Click(object sender, EventArgs e)
        {
            DrawingProperties draw = SelectedWorkSpace.Document.DocPen;
            ToolStripButton button = (ToolStripButton)sender;
            button.Checked = !button.Checked;
            FontStyle style = draw.Font.Style;
            if (button.Checked)
                style = style | FontStyle.Italic;
            else
                style = style ^ FontStyle.Italic;
            draw.Font = new Font(draw.Font.FontFamily, draw.Font.Size, style);
            SelectedWorkSpace.Document.DocPen = draw;
        }

        //TabControl method
        private void MDITabControl_TabSelected(object sender, EventArgs e)
        {
            // Refreshes the toolbar only when the sender's exact type is WorkSpace.
            if (sender.GetType() != typeof(WorkSpace))
                return;

            UpdateToolBar();
        }

        /// <summary>
        /// Scans the tabs in order and returns the first document whose Guid matches and whose
        /// Shared flag is true, or null if none. Unshared documents never receive network edits,
        /// even when their Guid matches.
        /// </summary>
        private Data.PagedDocument FindSharedDocument(Guid docGuid)
        {
            foreach (MdiTabControl.TabPage page in MDITabControl.TabPages)
            {
                if (((Form)page.Form).GetType() == typeof(WorkSpace))
                {
                    WorkSpace ws = (WorkSpace)page.Form;
                    if (ws.Document.Guid == docGuid && ws.Document.Shared == true)
                    {
                        return ws.Document;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Counts the modified documents. With more than one, a single "quit anyway?" box is shown
        /// and any answer but Yes cancels the close, without offering to save. With exactly one,
        /// CloseDocument offers to save it and Cancel aborts the close.
        /// </summary>
        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            ArrayList documents = OpenDocuments;
            int nHasChanged = 0;
            Data.PagedDocument hasChangedDoc = null;
            foreach (Data.PagedDocument doc in documents)
            {
                if (doc.HasChanged)
                {
                    hasChangedDoc = doc;
                    ++nHasChanged;
                }
            }

            if (nHasChanged > 1)
            {
                DialogResult dr = MessageBox.Show(String.Format("You have {0} documents modified. Would you like to quit anyway?", nHasChanged), 
                    "Multiple Modified Documents", 
                    MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
                if (dr != DialogResult.Yes)
                {
                    e.Cancel = true;
                }
            }
            else if (nHasChanged == 1)
            {
                // This prompt appears only while a WorkSpace tab is selected. Otherwise the window
                // closes without asking.
                if (hasChangedDoc != null && SelectedWorkSpace != null)
                {
                    if (CloseDocument(hasChangedDoc) == DialogResult.Cancel)
                        e.Cancel = true;
                }
            }

            if (!e.Cancel)
            {
                // Deletes the object published in CheckPNMStartup only when signed in and the
                // local user still publishes it.
                if (PeerCollaboration.SignInScope != System.Net.PeerToPeer.Collaboration.PeerScope.None &&
                    (PNMInfo.LocalPeerUser).GetObjects(PNMInfo.PeerObject.Id).Count != 0)
                {
                    PeerCollaboration.DeleteObject(PNMInfo.PeerObject);
                }
                if (ScribeNetwork.SubNetGroup != null && ScribeNetwork.SubNetGroup.OnlineStatus)
                {
                    ScribeNetwork.SubNetGroup.Shutdown();
                }
                // Event handlers are removed before the chat windows, side bar and group are
                // disposed, so no group event reaches this form after that point.
                CleanUpNetworkHooks();
                PrivateChat.Dispose();
                PublicChat.Dispose();
                SideBar.Dispose();
                ScribeNetwork.Group.Dispose();
            }
        }

        /// <summary>
        /// Cancels the tab close when the save prompt is cancelled. Otherwise, if this was the only
        /// tab, the toolbar is reset.
        /// </summary>
        private void ws_FormClosing( object sender, FormClosingEventArgs e )
        {
            if (sender is WorkSpace)
            {
                WorkSpace ws = (WorkSpace)sender;
                if (ws.Document != null)
                {
                    if (CloseDocument(ws.Document) == DialogResult.Cancel)
                    {
                        e.Cancel = true;
                        return;
                    }
                    // The closing tab still counts here, so 1 means no tab will remain.
                    if( MDITabControl.TabPages.Count == 1 )
                        ResetToolBar();
                }
            }
        }

        private void ws_FormClosed( object sender, FormClosedEventArgs e )
        {
        }

        /// <summary>
        /// Returns None for an unchanged document and otherwise the button the user pressed. A Yes
        /// answer opens the save dialog and still returns Yes if that dialog is cancelled, so the
        /// close goes ahead.
        /// </summary>
        private DialogResult CloseDocument(Data.PagedDocument document)
        {
            DialogResult dr = DialogResult.None;
            if (document.HasChanged)
            {
                dr = MessageBox.Show(String.Format("The file {0} is modified. Would you like to Save Changes?", document.Name),
                    "Save Document", 
                    MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
                if (dr == DialogResult.Yes)
                {
                    ShowSaveAsDialog(document);
                }
            }

            return dr;
        }

        private void ShowSaveAsDialog(Data.PagedDocument document)
        {
            SaveFileDialog saveFileDialog = new SaveFileDialog();
            string filter = "Scribe Document (*.scribe)|*.scribe|All files (*.*)|*.*";
            saveFileDialog.Filter = filter;
            saveFileDialog.FilterIndex = 0;
            saveFileDialog.RestoreDirectory = true;

            if (saveFileDialog.ShowDialog() == DialogResult.OK)
            {
                Stream stream;
                if ((stream = saveFileDialog.OpenFile()) != null)
                {
                    // SaveDocument runs only when a file was chosen and a stream opened.
                    SaveDocument(stream, document);
                }
            }
        }

        /// <summary>
        /// HasChanged is cleared only after Save returns, so if Save throws the document stays
        /// marked as modified.
        /// </summary>
        private void SaveDocument(Stream stream, Data.PagedDocument document)
        {
            Data.ScribeFile scribeFile = new Data.ScribeFile(document);
            scribeFile.Save(stream);
            document.HasChanged = false;
        }

        /// <summary>
        /// These 1-based positions match the filter string built in openToolStripMenuItem_Click and
        /// must change with it.
        /// </summary>
        const int PowerPointFilter = 1;
        const int ScribeFilter = 2;

        /// <summary>
        /// ScribeFile.Load reads the stream and CreateWorkSpace builds the tab's form. The closing
        /// handlers are attached before the tab is added.
        /// </summary>
        private void LoadScribeFile(Stream stream)
        {
            Data.ScribeFile scribe = Data.ScribeFile.Load(stream);
            WorkSpace ws = scribe.CreateWorkSpace(this, true, false);
            ws.FormClosing += new FormClosingEventHandler(ws_FormClosing);
            ws.FormClosed += new FormClosedEventHandler(ws_FormClosed);
            MDITabControl.TabPages.Add(ws);
        }

        /// <summary>
        /// The waiting dialog fills pages from the file while Application.Idle drives its
        /// UpdateStatusBar. If it does not return OK, Action chooses the error message, and any
        /// other action closes quietly. On OK a tab named after the file gets all the pages, with
        /// the first one selected.
        /// </summary>
        private void LoadPowerPoint(OpenFileDialog fd)
        {
            WaitingDialog waitDialog = new WaitingDialog();
            string path = string.Empty;
            ArrayList pages = new ArrayList();

            Application.Idle += new EventHandler(waitDialog.UpdateStatusBar);
            Cursor = Cursors.WaitCursor;

            if (waitDialog.ShowDialog(
                fd.FileName,
                path,
                    pages) != DialogResult.OK)
            {
                Cursor = Cursors.Default;

                // free some resources
                pages.Clear();

                switch (waitDialog.Action)
                {
                    case Actions.FileExtError:
                        MessageBox.Show("File type \"" + waitDialog.Message + "\" is not supported!",
                                        "Error opening file",
                                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                        break;

                    case Actions.GenError:
                        MessageBox.Show("Error opening file " + fd.FileName + "\n\n" + waitDialog.Message,
                                        "General error",
                                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                        break;
                }
            }
            else
            {
                WorkSpace ws = new WorkSpace(Path.GetFileName(fd.FileName), this);
                ws.FormClosing += new FormClosingEventHandler(ws_FormClosing);
                ws.FormClosed += new FormClosedEventHandler(ws_FormClosed);
                ws.Document.AddPages(pages);
                ws.Document.SelectedPageIndex = 0;
                MDITabControl.TabPages.Add(ws);
                UpdateToolBar();
            }

            // Removing by a new delegate on the same target and method unhooks the Idle handler on
            // both outcomes.
            Application.Idle -= new EventHandler(waitDialog.UpdateStatusBar);
            Cursor = Cursors.Default;
        }
        #region Managed Resource Cleanup

		// Clean up any resources being used.
		protected override void Dispose( bool disposing )
		{
			// Managed components are disposed only on an explicit Dispose, and only when the
			// container was created.
			if( disposing && ( components != null ) )
			{
				components.Dispose();
			}
			base.Dispose( disposing );
		}

		#endregion

		#region Windows Form Designer generated code

		/// <summary>
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
            this.LayoutTable = new System.Windows.Forms.TableLayoutPanel();
            this.StatusBar = new Scribe.StatusBar();
            this.SideBar = new Scribe.SideBar();
            this.toolStrip1 = new System.Windows.Forms.ToolStrip();
            this.firstButton = new System.Windows.Forms.ToolStripButton();
            this.previousButton = new System.Windows.Forms.ToolStripButton();
            this.pageSelectorBox = new System.Windows.Forms.ToolStripTextBox();
            this.pageSelectorLabel = new System.Windows.Forms.ToolStripLabel();
            this.nextButton = new System.Windows.Forms.ToolStripButton();
            this.lastButton = new System.Windows.Forms.ToolStripButton();
            this.separatorNav_DocMode = new System.Windows.Forms.ToolStripSeparator();
            this.newPageButton = new System.Windows.Forms.ToolStripButton();
            this.deletePageButton = new System.Windows.Forms.ToolStripButton();
            this.documentModeDropDown = new System.Windows.Forms.ToolStripDropDownButton();
            this.inkingMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.textMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.separatorDocMode_PenText = new System.Windows.Forms.ToolStripSeparator();
            this.colorLabel = new System.Windows.Forms.ToolStripLabel();
            this.drawingColorButton = new System.Windows.Forms.ToolStripDropDownButton();
            this.blackToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.silverStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.whiteStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.pinkStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.redToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.orangeStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.yellowStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.greenStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.tealStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.blueToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.purpleStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.brownStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.customToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.penWidthLabel = new System.Windows.Forms.ToolStripLabel();
            this.penWidthBox = new System.Windows.Forms.ToolStripTextBox();
            this.fontLabel = new System.Windows.Forms.ToolStripLabel();
            this.fontSelectorDropDown = new System.Windows.Forms.ToolStripDropDownButton();
            this.underlineButton = new System.Windows.Forms.ToolStripButton();
            this.boldButton = new System.Windows.Forms.ToolStripButton();
            this.italicButton = new System.Windows.Forms.ToolStripButton();
            this.MDITabControl = new MdiTabControl.TabControl();
            this.FileMenu = new System.Windows.Forms.MenuStrip();
            this.fileToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.newToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.openToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this.saveToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.saveAsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator2 = new System.Windows.Forms.ToolStripSeparator();
            this.exitToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.groupToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.createGroupToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator3 = new System.Windows.Forms.ToolStripSeparator();
            this.quitGroupToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.LayoutTable.SuspendLayout();
            this.toolStrip1.SuspendLayout();
            this.FileMenu.SuspendLayout();
            this.SuspendLayout();
            // 
            // LayoutTable
            // 
            this.LayoutTable.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.LayoutTable.ColumnCount = 3;
            this.LayoutTable.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this.LayoutTable.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 537F));
            this.LayoutTable.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.LayoutTable.Controls.Add(this.StatusBar, 0, 3);
            this.LayoutTable.Controls.Add(this.SideBar, 0, 1);
            this.LayoutTable.Controls.Add(this.toolStrip1, 1, 2);
            this.LayoutTable.Controls.Add(this.MDITabControl, 1, 1);
            this.LayoutTable.Controls.Add(this.FileMenu, 0, 0);
            this.LayoutTable.Dock = System.Windows.Forms.DockStyle.Fill;
            this.LayoutTable.Location = new System.Drawing.Point(0, 0);
            this.LayoutTable.Margin = new System.Windows.Forms.Padding(0);
            this.LayoutTable.Name = "LayoutTable";
            this.LayoutTable.RowCount = 4;
            this.LayoutTable.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 24F));
            this.LayoutTable.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.LayoutTable.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 27F));
            this.LayoutTable.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.LayoutTable.Size = new System.Drawing.Size(848, 540);
            this.LayoutTable.TabIndex = 1;
            // 
            // StatusBar
            // 
            this.StatusBar.BackColor = System.Drawing.SystemColors.ControlLight;
            this.LayoutTable.SetColumnSpan(this.StatusBar, 3);
            this.StatusBar.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.StatusBar.Font = new System.Drawing.Font("Trebuchet MS", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.StatusBar.ForeColor = System.Drawing.SystemColors.InactiveCaptionText;
            this.StatusBar.Location = new System.Drawing.Point(3, 513);
            this.StatusBar.Margin = new System.Windows.Forms.Padding(3, 0, 3, 0);
            this.StatusBar.Mediator = null;
            this.StatusBar.Name = "StatusBar";
            this.StatusBar.Size = new System.Drawing.Size(842, 27);
            this.StatusBar.Status = "Status: Not connected to a group";
            this.StatusBar.TabIndex = 0;
            // 
            // SideBar
            // 
            this.SideBar.BackColor = System.Drawing.SystemColors.GradientActiveCaption;
            this.SideBar.Dock = System.Windows.Forms.DockStyle.Fill;
            this.SideBar.Font = new System.Drawing.Font("Trebuchet MS", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.SideBar.Location = new System.Drawing.Point(3, 24);
            this.SideBar.Margin = new System.Windows.Forms.Padding(3, 0, 0, 0);
            this.SideBar.Mediator = null;
            this.SideBar.Name = "SideBar";
            this.LayoutTable.SetRowSpan(this.SideBar, 2);
            this.SideBar.Size = new System.Drawing.Size(175, 489);
            this.SideBar.TabIndex = 3;
            // 
            // toolStrip1
            // 
            this.LayoutTable.SetColumnSpan(this.toolStrip1, 2);
            this.toolStrip1.Font = new System.Drawing.Font("Trebuchet MS", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.toolStrip1.GripStyle = System.Windows.Forms.ToolStripGripStyle.Hidden;
            this.toolStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.firstButton,
            this.previousButton,
            this.pageSelectorBox,
            this.pageSelectorLabel,
            this.nextButton,
            this.lastButton,
            this.separatorNav_DocMode,
            this.newPageButton,
            this.deletePageButton,
            this.documentModeDropDown,
            this.separatorDocMode_PenText,
            this.colorLabel,
            this.drawingColorButton,
            this.penWidthLabel,
            this.penWidthBox,
            this.fontLabel,
            this.fontSelectorDropDown,
            this.underlineButton,
            this.boldButton,
            this.italicButton});
            this.toolStrip1.Location = new System.Drawing.Point(178, 486);
            this.toolStrip1.Name = "toolStrip1";
            this.toolStrip1.Size = new System.Drawing.Size(670, 25);
            this.toolStrip1.TabIndex = 6;
            this.toolStrip1.Text = "toolStrip1";
            // 
            // firstButton
            // 
            this.firstButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.firstButton.Enabled = false;
            this.firstButton.Image = global::Scribe.Properties.Resources.First;
            this.firstButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.firstButton.Name = "firstButton";
            this.firstButton.Size = new System.Drawing.Size(23, 22);
            this.firstButton.Text = "toolStripButton1";
            this.firstButton.ToolTipText = "Go to first page";
            this.firstButton.Click += new System.EventHandler(this.FirstAdvance);
            // 
            // previousButton
            // 
            this.previousButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.previousButton.Enabled = false;
            this.previousButton.Image = global::Scribe.Properties.Resources.Previous;
            this.previousButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.previousButton.Name = "previousButton";
            this.previousButton.Size = new System.Drawing.Size(23, 22);
            this.previousButton.Text = "toolStripButton2";
            this.previousButton.ToolTipText = "Go to previous page";
            this.previousButton.Click += new System.EventHandler(this.PreviousAdvance);
            // 
            // pageSelectorBox
            // 
            this.pageSelectorBox.Name = "pageSelectorBox";
            this.pageSelectorBox.Size = new System.Drawing.Size(29, 25);
            this.pageSelectorBox.Text = "0";
            this.pageSelectorBox.TextBoxTextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.pageSelectorBox.ToolTipText = "Enter page number";
            this.pageSelectorBox.Leave += new System.EventHandler(this.PageSelectorAdvance);
            this.pageSelectorBox.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.KeyPressAdvance);
            // 
            // pageSelectorLabel
            // 
            this.pageSelectorLabel.AutoSize = false;
            this.pageSelectorLabel.Name = "pageSelectorLabel";
            this.pageSelectorLabel.Size = new System.Drawing.Size(75, 22);
            this.pageSelectorLabel.Text = "of 0 pages";
            // 
            // nextButton
            // 
            this.nextButton.BackColor = System.Drawing.SystemColors.GradientActiveCaption;
            this.nextButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.nextButton.Enabled = false;
            this.nextButton.Image = global::Scribe.Properties.Resources.Next;
            this.nextButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.nextButton.Name = "nextButton";
            this.nextButton.Size = new System.Drawing.Size(23, 22);
            this.nextButton.Text = "toolStripButton3";
            this.nextButton.ToolTipText = "Go to next page";
            this.nextButton.Click += new System.EventHandler(this.NextAdvance);
            // 
            // lastButton
            // 
            this.lastButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.lastButton.Enabled = false;
            this.lastButton.Image = global::Scribe.Properties.Resources.Last;
            this.lastButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.lastButton.Name = "lastButton";
            this.lastButton.Size = new System.Drawing.Size(23, 22);
            this.lastButton.Text = "toolStripButton4";
            this.lastButton.ToolTipText = "Go to last page";
            this.lastButton.Click += new System.EventHandler(this.LastAdvance);
            // 
            // separatorNav_DocMode
            // 
            this.separatorNav_DocMode.Name = "separatorNav_DocMode";
            this.separatorNav_DocMode.Size = new System.Drawing.Size(6, 25);
            // 
            // newPageButton
            // 
            this.newPageButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.newPageButton.Image = global::Scribe.Properties.Resources.NewPage23x22;
            this.newPageButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.newPageButton.Name = "newPageButton";
            this.newPageButton.Size = new System.Drawing.Size(23, 22);
            this.newPageButton.Text = "New Page";
            this.newPageButton.ToolTipText = "Add a New Page";
            this.newPageButton.Click += new System.EventHandler(this.newPageButton_Click);
            // 
            // deletePageButton
            // 
            this.deletePageButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.deletePageButton.Image = global::Scribe.Properties.Resources.DeletePage23x22;
            this.deletePageButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.deletePageButton.Name = "deletePageButton";
            this.deletePageButton.Size = new System.Drawing.Size(23, 22);
            this.deletePageButton.Text = "Delete Page";
            this.deletePageButton.ToolTipText = "Delete this Page";
            this.deletePageButton.Click += new System.EventHandler(this.deletePageButton_Click);
            // 
            // documentModeDropDown
            // 
            this.documentModeDropDown.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.documentModeDropDown.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.inkingMenuItem,
            this.textMenuItem});
            this.documentModeDropDown.Image = global::Scribe.Properties.Resources.Ink23x22;
            this.documentModeDropDown.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.documentModeDropDown.Name = "documentModeDropDown";
            this.documentModeDropDown.Size = new System.Drawing.Size(29, 22);
            this.documentModeDropDown.Text = "documentModeDropDown";
            this.documentModeDropDown.ToolTipText = "Select the Drawing Mode";
            // 
            // inkingMenuItem
            // 
            this.inkingMenuItem.Checked = true;
            this.inkingMenuItem.CheckState = System.Windows.Forms.CheckState.Checked;
            this.inkingMenuItem.Image = global::Scribe.Properties.Resources.Ink23x22;
            this.inkingMenuItem.Name = "inkingMenuItem";
            this.inkingMenuItem.Size = new System.Drawing.Size(108, 22);
            this.inkingMenuItem.Text = "Inking";
            this.inkingMenuItem.Click += new System.EventHandler(this.inkingMenuItem_Click);
            // 
            // textMenuItem
            // 
            this.textMenuItem.Image = global::Scribe.Properties.Resources.Text23x22;
            this.textMenuItem.Name = "textMenuItem";
            this.textMenuItem.Size = new System.Drawing.Size(108, 22);
            this.textMenuItem.Text = "Text";
            this.textMenuItem.Click += new System.EventHandler(this.textMenuItem_Click);
            // 
            // separatorDocMode_PenText
            // 
            this.separatorDocMode_PenText.Name = "separatorDocMode_PenText";
            this.separatorDocMode_PenText.Size = new System.Drawing.Size(6, 25);
            // 
            // colorLabel
            // 
            this.colorLabel.Name = "colorLabel";
            this.colorLabel.Size = new System.Drawing.Size(41, 22);
            this.colorLabel.Text = "Color:";
            this.colorLabel.ToolTipText = "Choose a Drawing Color";
            // 
            // drawingColorButton
            // 
            this.drawingColorButton.AutoSize = false;
            this.drawingColorButton.BackColor = System.Drawing.SystemColors.GradientActiveCaption;
            this.drawingColorButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.drawingColorButton.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.blackToolStripMenuItem,
            this.silverStripMenuItem,
            this.whiteStripMenuItem,
            this.pinkStripMenuItem,
            this.redToolStripMenuItem,
            this.orangeStripMenuItem,
            this.yellowStripMenuItem,
            this.greenStripMenuItem,
            this.tealStripMenuItem,
            this.blueToolStripMenuItem,
            this.purpleStripMenuItem,
            this.brownStripMenuItem,
            this.customToolStripMenuItem});
            this.drawingColorButton.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.drawingColorButton.Name = "drawingColorButton";
            this.drawingColorButton.Size = new System.Drawing.Size(29, 22);
            this.drawingColorButton.Text = "Drawing Color";
            this.drawingColorButton.ToolTipText = "Choose a Drawing Color";
            this.drawingColorButton.DropDownItemClicked += new System.Windows.Forms.ToolStripItemClickedEventHandler(this.drawingColorButton_DropDownItemClicked);
            // 
            // blackToolStripMenuItem
            // 
            this.blackToolStripMenuItem.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.blackToolStripMenuItem.Name = "blackToolStripMenuItem";
            this.blackToolStripMenuItem.Size = new System.Drawing.Size(116, 22);
            this.blackToolStripMenuItem.Text = "Black";
            // 
            // silverStripMenuItem
            // 
            this.silverStripMenuItem.Name = "silverStripMenuItem";
            this.silverStripMenuItem.Size = new System.Drawing.Size(116, 22);
            this.silverStripMenuItem.Text = "Silver";
            // 
            // whiteStripMenuItem
            // 
            this.whiteStripMenuItem.Name = "whiteStripMenuItem";
            this.whiteStripMenuItem.Size = new System.Drawing.Size(116, 22);
            this.whiteStripMenuItem.Text = "White";
            // 
            // pinkStripMenuItem
            // 
            this.pinkStripMenuItem.Name = "pinkStripMenuItem";
            this.pinkStripMenuItem.Size = new System.Drawing.Size(116, 22);
            this.pinkStripMenuItem.Text = "Pink";
            // 
            // redToolStripMenuItem
            // 
            this.redToolStripMenuItem.Name = "redToolStripMenuItem";
            this.redToolStripMenuItem.Size = new System.Drawing.Size(116, 22);
            this.redToolStripMenuItem.Text = "Red";
            // 
            // orangeStripMenuItem
            // 
            this.orangeStripMenuItem.Name = "orangeStripMenuItem";
            this.orangeStripMenuItem.Size = new System.Drawing.Size(116, 22);
            this.orangeStripMenuItem.Text = "Orange";
            // 
            // yellowStripMenuItem
            // 
            this.yellowStripMenuItem.Name = "yellowStripMenuItem";
            this.yellowStripMenuItem.Size = new System.Drawing.Size(116, 22);
            this.yellowStripMenuItem.Text = "Yellow";
            // 
            // greenStripMenuItem
            // 
            this.greenStripMenuItem.Name = "greenStripMenuItem";
            this.greenStripMenuItem.Size = new System.Drawing.Size(116, 22);
            this.greenStripMenuItem.Text = "Green";
            // 
            // tealStripMenuItem
            // 
            this.tealStripMenuItem.Name = "tealStripMenuItem";
            this.tealStripMenuItem.Size = new System.Drawing.Size(116, 22);
            this.tealStripMenuItem.Text = "Teal";
            // 
            // blueToolStripMenuItem
            // 
            this.blueToolStripMenuItem.Name = "blueToolStripMenuItem";
            this.blueToolStripMenuItem.Size = new System.Drawing.Size(116, 22);
            this.blueToolStripMenuItem.Text = "Blue";
            // 
            // purpleStripMenuItem
            // 
            this.purpleStripMenuItem.Name = "purpleStripMenuItem";
            this.purpleStripMenuItem.Size = new System.Drawing.Size(116, 22);
            this.purpleStripMenuItem.Text = "Purple";
            // 
            // brownStripMenuItem
            // 
            this.brownStripMenuItem.Name = "brownStripMenuItem";
            this.brownStripMenuItem.Size = new System.Drawing.Size(116, 22);
            this.brownStripMenuItem.Text = "Brown";
            // 
            // customToolStripMenuItem
            // 
            this.customToolStripMenuItem.Name = "customToolStripMenuItem";
            this.customToolStripMenuItem.Size = new System.Drawing.Size(116, 22);
            this.customToolStripMenuItem.Text = "Custom";
            // 
            // penWidthLabel
            // 
            this.penWidthLabel.Name = "penWidthLabel";
            this.penWidthLabel.Size = new System.Drawing.Size(44, 22);
            this.penWidthLabel.Text = "Width:";
            // 
            // penWidthBox
            // 
            this.penWidthBox.Name = "penWidthBox";
            this.penWidthBox.Size = new System.Drawing.Size(35, 25);
            this.penWidthBox.Text = "50";
            this.penWidthBox.TextBoxTextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.penWidthBox.Leave += new System.EventHandler(this.WidthChange);
            this.penWidthBox.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.KeyPressWidthChange);
            // 
            // fontLabel
            // 
            this.fontLabel.Name = "fontLabel";
            this.fontLabel.Size = new System.Drawing.Size(37, 22);
            this.fontLabel.Text = "Font:";
            // 
            // fontSelectorDropDown
            // 
            this.fontSelectorDropDown.AutoSize = false;
            this.fontSelectorDropDown.BackColor = System.Drawing.Color.White;
            this.fontSelectorDropDown.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.fontSelectorDropDown.Image = ((System.Drawing.Image)(resources.GetObject("fontSelectorDropDown.Image")));
            this.fontSelectorDropDown.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.fontSelectorDropDown.Name = "fontSelectorDropDown";
            this.fontSelectorDropDown.Size = new System.Drawing.Size(200, 22);
            this.fontSelectorDropDown.Text = "FontName";
            this.fontSelectorDropDown.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.fontSelectorDropDown.Click += new System.EventHandler(this.fontSelectorDropDown_Click);
            // 
            // underlineButton
            // 
            this.underlineButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.underlineButton.Image = global::Scribe.Properties.Resources.Underline;
            this.underlineButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.underlineButton.Name = "underlineButton";
            this.underlineButton.Size = new System.Drawing.Size(23, 20);
            this.underlineButton.Text = "Underline";
            this.underlineButton.Click += new System.EventHandler(this.underlineButton_Click);
            // 
            // boldButton
            // 
            this.boldButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.boldButton.Image = global::Scribe.Properties.Resources.Bold;
            this.boldButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.boldButton.Name = "boldButton";
            this.boldButton.Size = new System.Drawing.Size(23, 20);
            this.boldButton.Text = "Bold";
            this.boldButton.Click += new System.EventHandler(this.boldButton_Click);
            // 
            // italicButton
            // 
            this.italicButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.italicButton.Image = global::Scribe.Properties.Resources.Italic;
            this.italicButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.italicButton.Name = "italicButton";
            this.italicButton.Size = new System.Drawing.Size(23, 20);
            this.italicButton.Text = "Italic";
            this.italicButton.Click += new System.EventHandler(this.italicButton_Click);
            // 
            // MDITabControl
            // 
            this.MDITabControl.Alignment = MdiTabControl.TabControl.TabAlignment.Top;
            this.MDITabControl.BackHighColor = System.Drawing.SystemColors.GradientActiveCaption;
            this.LayoutTable.SetColumnSpan(this.MDITabControl, 2);
            this.MDITabControl.Dock = System.Windows.Forms.DockStyle.Fill;
            this.MDITabControl.Location = new System.Drawing.Point(178, 24);
            this.MDITabControl.Margin = new System.Windows.Forms.Padding(0, 0, 3, 0);
            this.MDITabControl.MenuRenderer = null;
            this.MDITabControl.Name = "MDITabControl";
            this.MDITabControl.Size = new System.Drawing.Size(667, 462);
            this.MDITabControl.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
            this.MDITabControl.TabBorderEnhanceWeight = MdiTabControl.TabControl.Weight.Medium;
            this.MDITabControl.TabCloseButtonImage = global::Scribe.Properties.Resources.Close;
            this.MDITabControl.TabCloseButtonImageDisabled = global::Scribe.Properties.Resources.Close;
            this.MDITabControl.TabCloseButtonImageHot = global::Scribe.Properties.Resources.CloseSelect;
            this.MDITabControl.TabCloseButtonSize = new System.Drawing.Size(20, 18);
            this.MDITabControl.TabIconSize = new System.Drawing.Size(24, 24);
            this.MDITabControl.TabIndex = 4;
            this.MDITabControl.TabsDirection = MdiTabControl.TabControl.FlowDirection.LeftToRight;
            this.MDITabControl.GetTabRegion += new MdiTabControl.TabControl.GetTabRegionEventHandler(this.MDITabControl_GetTabRegion);
            this.MDITabControl.TabSelected += new MdiTabControl.TabControl.TabSelectedEventHandler(this.MDITabControl_TabSelected);
            // 
            // FileMenu
            // 
            this.LayoutTable.SetColumnSpan(this.FileMenu, 2);
            this.FileMenu.Font = new System.Drawing.Font("Trebuchet MS", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.FileMenu.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.fileToolStripMenuItem,
            this.groupToolStripMenuItem});
            this.FileMenu.Location = new System.Drawing.Point(0, 0);
            this.FileMenu.Name = "FileMenu";
            this.FileMenu.Size = new System.Drawing.Size(715, 24);
            this.FileMenu.TabIndex = 5;
            this.FileMenu.Text = "menuStrip1";
            // 
            // fileToolStripMenuItem
            // 
            this.fileToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.newToolStripMenuItem,
            this.openToolStripMenuItem,
            this.toolStripSeparator1,
            this.saveToolStripMenuItem,
            this.saveAsToolStripMenuItem,
            this.toolStripSeparator2,
            this.exitToolStripMenuItem});
            this.fileToolStripMenuItem.Name = "fileToolStripMenuItem";
            this.fileToolStripMenuItem.Size = new System.Drawing.Size(39, 20);
            this.fileToolStripMenuItem.Text = "&File";
            // 
            // newToolStripMenuItem
            // 
            this.newToolStripMenuItem.Name = "newToolStripMenuItem";
            this.newToolStripMenuItem.Size = new System.Drawing.Size(160, 22);
            this.newToolStripMenuItem.Text = "&New Document";
            this.newToolStripMenuItem.Click += new System.EventHandler(this.newToolStripMenuItem_Click);
            // 
            // openToolStripMenuItem
            // 
            this.openToolStripMenuItem.Name = "openToolStripMenuItem";
            this.openToolStripMenuItem.Size = new System.Drawing.Size(160, 22);
            this.openToolStripMenuItem.Text = "&Open";
            this.openToolStripMenuItem.Click += new System.EventHandler(this.openToolStripMenuItem_Click);
            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.toolStripSeparator1.Size = new System.Drawing.Size(157, 6);
            // 
            // saveToolStripMenuItem
            // 
            this.saveToolStripMenuItem.Name = "saveToolStripMenuItem";
            this.saveToolStripMenuItem.Size = new System.Drawing.Size(160, 22);
            this.saveToolStripMenuItem.Text = "&Save";
            this.saveToolStripMenuItem.Click += new System.EventHandler(this.saveAsToolStripMenuItem_Click);
            // 
            // saveAsToolStripMenuItem
            // 
            this.saveAsToolStripMenuItem.Name = "saveAsToolStripMenuItem";
            this.saveAsToolStripMenuItem.Size = new System.Drawing.Size(160, 22);
            this.saveAsToolStripMenuItem.Text = "Save &As..";
            this.saveAsToolStripMenuItem.Click += new System.EventHandler(this.saveAsToolStripMenuItem_Click);
            // 
            // toolStripSeparator2
            // 
            this.toolStripSeparator2.Name = "toolStripSeparator2";
            this.toolStripSeparator2.Size = new System.Drawing.Size(157, 6);
            // 
            // exitToolStripMenuItem
            // 
            this.exitToolStripMenuItem.Name = "exitToolStripMenuItem";
            this.exitToolStripMenuItem.Size = new System.Drawing.Size(160, 22);
            this.exitToolStripMenuItem.Text = "&Exit";
            this.exitToolStripMenuItem.Click += new System.EventHandler(this.exitToolStripMenuItem_Click);
            // 
            // groupToolStripMenuItem
            // 
            this.groupToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.createGroupToolStripMenuItem,
            this.toolStripSeparator3,
            this.quitGroupToolStripMenuItem});
            this.groupToolStripMenuItem.Name = "groupToolStripMenuItem";
            this.groupToolStripMenuItem.Size = new System.Drawing.Size(54, 20);
            this.groupToolStripMenuItem.Text = "&Group";
            // 
            // createGroupToolStripMenuItem
            // 
            this.createGroupToolStripMenuItem.Name = "createGroupToolStripMenuItem";
            this.createGroupToolStripMenuItem.Size = new System.Drawing.Size(151, 22);
            this.createGroupToolStripMenuItem.Text = "&Create Group";
            this.createGroupToolStripMenuItem.Click += new System.EventHandler(this.createGroupToolStripMenuItem_Click);
            // 
            // toolStripSeparator3
            // 
            this.toolStripSeparator3.Name = "toolStripSeparator3";
            this.toolStripSeparator3.Size = new System.Drawing.Size(148, 6);
            // 
            // quitGroupToolStripMenuItem
            // 
            this.quitGroupToolStripMenuItem.Enabled = false;
            this.quitGroupToolStripMenuItem.Name = "quitGroupToolStripMenuItem";
            this.quitGroupToolStripMenuItem.Size = new System.Drawing.Size(151, 22);
            this.quitGroupToolStripMenuItem.Text = "&Quit Group";
            this.quitGroupToolStripMenuItem.Click += new System.EventHandler(this.quitGroupToolStripMenuItem_Click);
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 18F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.SystemColors.GradientActiveCaption;
            this.ClientSize = new System.Drawing.Size(848, 540);
            this.Controls.Add(this.LayoutTable);
            this.IsMdiContainer = true;
            this.MainMenuStrip = this.FileMenu;
            this.Margin = new System.Windows.Forms.Padding(3, 6, 3, 6);
            this.MinimumSize = new System.Drawing.Size(864, 576);
            this.Name = "MainForm";
            this.Text = "Scribe";
            this.WindowState = System.Windows.Forms.FormWindowState.Maximized;
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.MainForm_FormClosing);
            this.LayoutTable.ResumeLayout(false);
            this.LayoutTable.PerformLayout();
            this.toolStrip1.ResumeLayout(false);
            this.toolStrip1.PerformLayout();
            this.FileMenu.ResumeLayout(false);
            this.FileMenu.PerformLayout();
            this.ResumeLayout(false);

        }

		#endregion

        private System.ComponentModel.IContainer components;
    
        private System.Windows.Forms.TableLayoutPanel LayoutTable;
        private Scribe.StatusBar StatusBar;
        private Scribe.SideBar SideBar;
        /// <summary>
        /// Holds one tab per open form. OpenDocuments, SelectedWorkSpace and FindSharedDocument all
        /// read their state from its tabs.
        /// </summary>
        private MdiTabControl.TabControl MDITabControl;
        private System.Windows.Forms.MenuStrip FileMenu;
        private System.Windows.Forms.ToolStripMenuItem fileToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem newToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem openToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem saveToolStripMenuItem;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator1;
        private System.Windows.Forms.ToolStripMenuItem saveAsToolStripMenuItem;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator2;
        private System.Windows.Forms.ToolStripMenuItem exitToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem groupToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem createGroupToolStripMenuItem;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator3;
        private System.Windows.Forms.ToolStripMenuItem quitGroupToolStripMenuItem;
        /// <summary>
        /// Enabled only while a WorkSpace is selected, as set by UpdateToolBar and ResetToolBar.
        /// </summary>
        private System.Windows.Forms.ToolStrip toolStrip1;
        private System.Windows.Forms.ToolStripButton firstButton;
        private System.Windows.Forms.ToolStripButton previousButton;
        private System.Windows.Forms.ToolStripTextBox pageSelectorBox;
        private System.Windows.Forms.ToolStripLabel pageSelectorLabel;
        private System.Windows.Forms.ToolStripButton nextButton;
        private System.Windows.Forms.ToolStripButton lastButton;
        private System.Windows.Forms.ToolStripSeparator separatorNav_DocMode;
        private System.Windows.Forms.ToolStripLabel penWidthLabel;
        /// <summary>
        /// Its text is read and clamped to 25 to 400 by WidthChange, and rewritten from
        /// DocPen.Width by UpdateToolBar.
        /// </summary>
        private System.Windows.Forms.ToolStripTextBox penWidthBox;
        private System.Windows.Forms.ToolStripSeparator separatorDocMode_PenText;
        private System.Windows.Forms.ToolStripDropDownButton documentModeDropDown;
        private System.Windows.Forms.ToolStripMenuItem inkingMenuItem;
        private System.Windows.Forms.ToolStripMenuItem textMenuItem;
        private System.Windows.Forms.ToolStripButton newPageButton;
        private System.Windows.Forms.ToolStripButton deletePageButton;
        private System.Windows.Forms.ToolStripLabel colorLabel;
        /// <summary>
        /// Its item texts double as colour names for Color.FromName, apart from "Custom", which
        /// opens a colour dialog.
        /// </summary>
        private System.Windows.Forms.ToolStripDropDownButton drawingColorButton;
        private System.Windows.Forms.ToolStripMenuItem blackToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem blueToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem redToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem customToolStripMenuItem;
        private System.Windows.Forms.ToolStripLabel fontLabel;
        private System.Windows.Forms.ToolStripDropDownButton fontSelectorDropDown;
        private System.Windows.Forms.ToolStripButton underlineButton;
        private System.Windows.Forms.ToolStripButton boldButton;
        private System.Windows.Forms.ToolStripButton italicButton;
        private System.Windows.Forms.ToolStripMenuItem brownStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem orangeStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem greenStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem whiteStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem purpleStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem yellowStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem silverStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem pinkStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem tealStripMenuItem;
    }
}
