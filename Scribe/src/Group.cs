/*
 * Joins, uses and leaves a password-protected peer-to-peer mesh named after a group, and acts both
 * as the sender and as the singleton receiver of every mesh operation. join stores the group and
 * password, then starts a background thread that opens a ServiceHost over this instance and a
 * client channel to the same net.p2p address. The send methods push data through that channel, and
 * the Net* methods receive the same operations from peers and re-raise them as events. quit tears
 * everything down on another thread. A Mutex serialises setup and teardown so that they never
 * interleave.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.PeerResolvers;
using System.ServiceModel.Channels;
using System.Windows.Forms;
using System.Threading;
using System.Net.PeerToPeer.Collaboration;
using Scribe.Info;
using NetPeerTcpBinding = PeerChannel.NetPeerTcpBinding;

namespace Scribe
{
    /// <summary>
    /// Identifies a mesh member by application GUID and display name; it is passed as a parameter
    /// in every network operation, so it has to be serializable.
    /// </summary>
    [Serializable]
    public class GroupEventArgs
    {
        private String _Guid;     // The GUID of the device being registered
        private String _Name;   // The name of the device being registered

        public GroupEventArgs(String AppGuid, String Name)
        {
            _Guid = AppGuid;
            _Name = Name;
        }

        public String Guid
        {
            get { return _Guid; }
        }

        public String Name
        {
            get { return _Name; }
        }
    }

    /// <summary>
    /// Single instance mode is what allows the ServiceHost to be built around this existing object,
    /// so every incoming peer message is handled by the same Group and raises its events.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class Group : scribeGroup, IDisposable
    {
        public event chatPrivateReceived privateHappened;
        public event chatRecieved chatHappened;
        public event inkReceived inkHappened;
        public event joinGroupHappened joinHappened;
        public event quitGroupHappened quitHappened;
        public event textBoxRecieved textHappened;
        public event isOnline Online;       //event notifying people that we are online
        public event isOffline Offline;       //event notifying people that we are offline
        public event groupMemberReturned MemberReturned;
        public event DocumentSharedEvent DocumentShared;
        public event NameHasChanged NameChanged;
        private ServiceHost host;   //local PNRP service host
        private ChannelFactory<IscribeGroup> scribeGroupFactory;    //location to get services from
        private IscribeGroup network    ;            //network connection in
        private IOnlineStatus status;       //currently online?
        private string group;     //current group joined
        private string password;    //password for meshed group
        private string PNMName;     // contact name received
        /// <summary>
        /// Guards host, network, status, group and password across the join and quit worker
        /// threads. A Mutex is reentrant for its owning thread, so every WaitOne must be matched by
        /// one ReleaseMutex.
        /// </summary>
        private Mutex mutex;

        public string GroupName
        {
            get { return group; }
        }

        public string Password
        {
            get { return password; }
        }

        public bool OnlineStatus
        {
            // False while no channel has been set up, so every send method refuses to send until
            // the mesh reports itself online.
            get { return (status != null) ? status.IsOnline : false; }
        }

        public Group()
        {
            mutex = new Mutex();
            PNMName = PNMInfo.LocalUserName;
            // Tracks changes to the local Peer Near Me identity so that renames can be announced
            // to the group.
            PeerNearMe.PeerNearMeChanged += new EventHandler<PeerNearMeChangedEventArgs>(PeerNearMe_PeerNearMeChanged);
        }

        public void Dispose()
        {
            if (network != null)
            {
                // Announces the departure only; unlike CleanUpQuit it does not close the channel
                // or the host.
                network.NetQuitGroup(new GroupEventArgs(GlobalInfo.Guid, PNMInfo.LocalUserName));
            }
        }
        /************************************************
         * Public Functions
         * **********************************************
         * quit() - leave the group, let everyone know
         * join(s,p) - join the group named and with a password
         * 
         * ******************************************************/
        public void quit()
        {
            Thread doIt = new Thread(CleanUpQuit);
            doIt.Start();
            // The subnet group info is cleared at once on the calling thread, while the network
            // teardown runs in the background.
            ScribeNetwork.SubNetGroup.UpdateGroupInfo(null);
        }

        private void CleanUpQuit()
        {
            // Blocks until a pending join setup finishes, so teardown never runs against a
            // half-built connection.
            mutex.WaitOne();
            group = null;
            password = null;
            if (Offline != null)
                Offline(new GroupEventArgs(GlobalInfo.Guid, PNMInfo.LocalUserName));
            if (network != null)
            {
                // The quit notice has to go out before the channel is closed, because afterwards
                // there is no way to reach the peers.
                network.NetQuitGroup(new GroupEventArgs(GlobalInfo.Guid, PNMInfo.LocalUserName));
                ((ICommunicationObject)network).Close();
                network = null;
            }
            if (status != null)
            {
                // Handlers are detached so that a closing channel cannot raise Online or Offline
                // again for the group that was left.
                status.Offline -= new EventHandler(status_Offline);
                status.Online -= new EventHandler(status_Online);
                status = null;
            }
            if (host != null)
            {
                host.Close();
                host = null;
            }
            mutex.ReleaseMutex();
        }

        public void join(string groupname, string pass)
        {
            // The fields are set synchronously so that GroupName and Password are readable
            // immediately, and the Online event fires before any connection exists.
            group = groupname;
            password = pass;
            ScribeNetwork.SubNetGroup.UpdateGroupInfo(group);
            if (Online != null)
                Online(new GroupEventArgs(GlobalInfo.Guid, PNMInfo.LocalUserName));  //tell everyone we are online
            // The lambda takes the mutex and then setupConnection takes it again on the same
            // thread; the reentrant Mutex counts both acquisitions, and the two releases balance
            // them.
            Thread doIt= new Thread(() => { mutex.WaitOne(); group = groupname; password = pass; setupConnection(); mutex.ReleaseMutex(); });
            doIt.Start();
        }


        public bool sendText(byte[] textBlock, INetworkObjProperties nProps)
        {
            if (!OnlineStatus)
                return false;
            // Takes the same shape as the other senders: the operation goes out on the mesh
            // channel stamped with the local GUID and user name, and the method returns false
            // without sending while the mesh is offline.
            network.NetSendTextNote(textBlock, nProps, new GroupEventArgs(GlobalInfo.Guid, PNMInfo.LocalUserName));
            return true;
        }

        public bool sendInk(byte[] inkData, INetworkObjProperties nProps)
        {
            if (!OnlineStatus)
                return false;
            network.NetSendInk(inkData, nProps, new GroupEventArgs(GlobalInfo.Guid, PNMInfo.LocalUserName));
            return true;
        }

        public bool sendChat(string text)
        {
            if (!OnlineStatus)
                return false;
            network.NetSendChat(text, new GroupEventArgs(GlobalInfo.Guid, PNMInfo.LocalUserName));
            return true;
        }

        public bool sendChat(string text, GroupEventArgs target)
        {
            if (!OnlineStatus)
                return false;
            // Private chat is still broadcast to the whole mesh; NetSendPrivateChat on each
            // receiver filters it by GUID.
            network.NetSendPrivateChat(text, target, new GroupEventArgs(GlobalInfo.Guid, PNMInfo.LocalUserName));
            return true;
        }

        public bool sendDocument(Scribe.Data.ScribeFile file)
        {
            if (!OnlineStatus)
                return false;
            network.NetSendDocument(file, new GroupEventArgs(GlobalInfo.Guid, PNMInfo.LocalUserName));
            return true;
        }
        /***********************************************
         * Private Functions
         * ********************************************
         * setupConnection() - setup the network
         * status_Offline - if we lose connection, shut down
         * 
         * ***********************************************/
        private void setupConnection()
        {
            mutex.WaitOne();
        
            Uri address = new Uri("net.p2p://scribe/" + group);
            //Binding info
            NetPeerTcpBinding binding = new NetPeerTcpBinding();
            // Peers are resolved through PNRP, and the mesh password is used as the transport
            // credential, so it must match on every member.
            binding.Resolver.Mode = PeerResolverMode.Pnrp;
            binding.Security.Transport.CredentialType = PeerTransportCredentialType.Password;
            // Every size and reader quota is raised to int.MaxValue so that large ink blocks, text
            // blocks and shared documents are not rejected on receive.
            binding.MaxReceivedMessageSize = int.MaxValue;
            binding.ReaderQuotas.MaxArrayLength = int.MaxValue;
            binding.ReaderQuotas.MaxBytesPerRead = int.MaxValue;
            binding.ReaderQuotas.MaxDepth = int.MaxValue;
            binding.ReaderQuotas.MaxNameTableCharCount = int.MaxValue;
            binding.ReaderQuotas.MaxStringContentLength = int.MaxValue;
            //Setup Local Networking
            host = new ServiceHost(this);
            host.AddServiceEndpoint(typeof(scribeGroup), binding, address);
            host.Credentials.Peer.MeshPassword = password;
            //Attempt to open host service
            try
            {
                // The host is opened first so that this node can receive mesh messages before it
                // starts sending.
                host.Open();
            }
            catch (CommunicationException)
            {
                // On failure the group state is reset and the method returns early, releasing its
                // own acquisition of the mutex; the caller's acquisition is released by the join
                // thread.
                host = null;
                group = null;
                password = null;
                MessageBox.Show("Unable to open network connection, please check your connection and try again.");
                mutex.ReleaseMutex();
                return;
            }
            scribeGroupFactory = new ChannelFactory<IscribeGroup>(binding, new EndpointAddress(address));
            // The client channel uses the same binding, address and password as the host, so it
            // joins the same mesh.
            scribeGroupFactory.Credentials.Peer.MeshPassword = password;
            network = scribeGroupFactory.CreateChannel();
            status = network.GetProperty<IOnlineStatus>();
            // Handlers are attached before the channel is opened so that the first online
            // transition is not missed.
            status.Online += new EventHandler(status_Online);
            status.Offline += new EventHandler(status_Offline);
            //Attempt to connect to the network
            try
            {
                ((ICommunicationObject)network).Open();
            }
            catch (CommunicationException e)
            {
                // The channel that failed to open is dropped, so quitting does not send through it.
                network = null;
                MessageBox.Show("Error opening connection: " + e.ToString());
            }
            mutex.ReleaseMutex();
        }

        void status_Offline(object sender, EventArgs e)
        {
            if (Offline != null)
                Offline(new GroupEventArgs(GlobalInfo.Guid, PNMInfo.LocalUserName));
        }

        void status_Online(object sender, EventArgs e)
        {
            if (Online != null)
                Online(new GroupEventArgs(GlobalInfo.Guid, PNMInfo.LocalUserName));  //tell everyone we are online
            // Once the mesh reports online, the node announces itself; receivers answer through
            // NetSendGroup so that the newcomer learns who is already present.
            network.NetJoinGroup(new GroupEventArgs(GlobalInfo.Guid, PNMInfo.LocalUserName));
        }

        void PeerNearMe_PeerNearMeChanged(object sender, PeerNearMeChangedEventArgs e)
        {
            if (e.PeerNearMe == null)
            {
                // Sends the new local nickname together with the previously stored name in
                // GroupEventArgs, so peers can match the old entry; PNMName is then updated for
                // the next change.
                if (OnlineStatus)
                    network.NetNameChanged(PNMInfo.LocalUserName, new GroupEventArgs(GlobalInfo.Guid, PNMName));
                PNMName = PNMInfo.LocalUserName;
            }
        }
        /***********************************************
         * Network Recieved Operations
         * ********************************************
         * Everyone handles what to do with these operations
         * 
         * NetJoinGroup() - New group member has arrived
         * NetSendGroup() - Resend group
         * NetSendChat() - New chat message
         * NetSendPrivateChat() - New private chat message
         * NetSendTextNote() - New textbox
         * NetQuitGroup() - Member left group
         * *******************************************************/
        //register a new member
        public void NetJoinGroup(GroupEventArgs e)
        {
            if (joinHappened != null)
            {
                joinHappened(e);
                // The reply happens only when a join handler is attached, and it broadcasts this
                // node's identity back as a NetSendGroup.
                network.NetSendGroup(new GroupEventArgs(GlobalInfo.Guid, PNMInfo.LocalUserName));
            }
        }
        //resend provide presence information
        public void NetSendGroup(GroupEventArgs e)
        {
            if (MemberReturned != null)
            {
                MemberReturned(e);
            }
        }        
        //send chat to everyone
        public void NetSendChat(string chat, GroupEventArgs e)
        {
            if (chatHappened != null)
                chatHappened(chat, e);                
        }
        //send chat to everyone, but tell them who the intended recipient is  
        public void NetSendPrivateChat(string chat, GroupEventArgs to, GroupEventArgs from)
        {
            if (privateHappened != null)
            {
                // Only the addressed recipient and the original sender raise the event; every
                // other member drops the message silently.
                if ((GlobalInfo.Guid == to.Guid) || (GlobalInfo.Guid == from.Guid))
                {
                    privateHappened(chat, to, from);
                }
            }
        }
        //we have a new textbox to display
        public void NetSendTextNote(byte[] textBlock, INetworkObjProperties nProps, GroupEventArgs e)
        {
            if (textHappened != null)
            {
                textHappened(textBlock,nProps, e);
            }
        }
        //we have new ink
        public void NetSendInk(byte[] inkData, INetworkObjProperties nProps, GroupEventArgs e)
        {
            if (inkHappened != null)
            {
                inkHappened(inkData, nProps, e);
            }
        }
        //someone is leaving the group
        public void NetQuitGroup(GroupEventArgs e)
        {
            if (quitHappened != null)
            {
                quitHappened(e);
            }
        }

        //a file has been shared to the group
        public void NetSendDocument(Scribe.Data.ScribeFile file, GroupEventArgs e)
        {
            if (DocumentShared != null)
            {
                DocumentShared(file, e);
            }
        }

        /// <summary>
        /// Raised when a peer announces a nickname change: name is the new nickname and e carries
        /// the GUID and the old name.
        /// </summary>
        public void NetNameChanged(string name, GroupEventArgs e)
        {
            if (NameChanged != null)
                NameChanged(name, e);
        }
    }
}
