using System;
using System.ServiceModel;
using System.ServiceModel.PeerResolvers;
using System.Windows.Forms;
using System.Net.PeerToPeer.Collaboration;
using Scribe.Info;
using NetPeerTcpBinding = PeerChannel.NetPeerTcpBinding;

namespace Scribe
{
    /// <summary>The client channel to the subnet mesh.</summary>
    public interface ISubNetChannel : SubNet, IClientChannel
    {
    }

    /// <summary>
    /// The mesh of everyone near this user who runs Scribe, named by the Guid published in People Near
    /// Me. Members tell each other which group they are in, their name changes and when they leave,
    /// and carry invitations and private messages. Every call reaches every member, this one too.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class SubNetGroup : SubNet
    {
        public event SubNetInvite ReceivedInvite;
        public event SubNetInfo InfoReceived;
        public event SubNetQuit Quit;
        public event NameHasChanged NameUpdate;
        public event chatPrivateReceived PrivateHappened;
        private ServiceHost host;
        private ChannelFactory<ISubNetChannel> factory;
        private ISubNetChannel network;
        private IOnlineStatus status;
        private string group;       // the group this user is in, told to the others
        private string PNMName;     // the name the others know this user by

        public bool OnlineStatus
        {
            get { return (status != null) ? status.IsOnline : false; }
        }

        private GroupEventArgs Me
        {
            get { return new GroupEventArgs(GlobalInfo.Guid, PNMInfo.LocalUserName); }
        }

        /// <summary>Joins the subnet mesh named by meshId.</summary>
        public void setupConnection(Guid meshId)
        {
            Uri address = new Uri("net.p2p://scribe-subnet/" + meshId.ToString("N"));
            NetPeerTcpBinding binding = new NetPeerTcpBinding();
            binding.Resolver.Mode = PeerResolverMode.Pnrp;
            binding.Security.Transport.CredentialType = PeerTransportCredentialType.Password;
            host = new ServiceHost(this);
            host.AddServiceEndpoint(typeof(SubNet), binding, address);
            host.Credentials.Peer.MeshPassword = meshId.ToString();
            try
            {
                host.Open();
                factory = new ChannelFactory<ISubNetChannel>(binding, new EndpointAddress(address));
                factory.Credentials.Peer.MeshPassword = meshId.ToString();
                network = factory.CreateChannel();
                status = network.GetProperty<IOnlineStatus>();
                status.Online += new EventHandler(status_Online);
                PNMName = PNMInfo.LocalUserName;
                ((ICommunicationObject)network).Open();
            }
            catch (CommunicationException e)
            {
                MessageBox.Show("Unable to reach the people near you: " + e.Message);
                Shutdown();
            }
        }

        /// <summary>Tells the others this user leaves, then leaves the mesh.</summary>
        public void Shutdown()
        {
            if (network != null)
            {
                try
                {
                    if (OnlineStatus)
                        network.SubNetQuit(Me);
                    ((ICommunicationObject)network).Close();
                }
                catch (CommunicationException) { }
                network = null;
            }
            if (status != null)
            {
                status.Online -= new EventHandler(status_Online);
                status = null;
            }
            if (host != null)
            {
                host.Close();
                host = null;
            }
        }

        /// <summary>Tells everyone which group this user is in now (null: none).</summary>
        public void UpdateGroupInfo(string groupOrNull)
        {
            group = groupOrNull;
            if (OnlineStatus)
                network.SubNetGroupInfo(group, Me);
        }

        /// <summary>Tells everyone this user's new People Near Me name.</summary>
        public void UpdateNameInfo()
        {
            if (OnlineStatus && PNMName != PNMInfo.LocalUserName)
                network.SubNetNameUpdate(PNMInfo.LocalUserName, new GroupEventArgs(GlobalInfo.Guid, PNMName));
            PNMName = PNMInfo.LocalUserName;
        }

        public bool Invite(string groupName, string password, GroupEventArgs to)
        {
            if (!OnlineStatus)
                return false;
            network.SubNetInvite(groupName, password, Me, to);
            return true;
        }

        public bool sendPrivateChat(string text, GroupEventArgs to)
        {
            if (!OnlineStatus)
                return false;
            network.SubNetPrivateChat(text, Me, to);
            return true;
        }

        void status_Online(object sender, EventArgs e)
        {
            // Everyone, this user included, answers with the group they are in.
            network.SubNetJoinSubNetGroup();
        }

        #region SubNet calls received
        public void SubNetJoinSubNetGroup()
        {
            UpdateGroupInfo(group);
        }

        public void SubNetGroupInfo(string group, GroupEventArgs e)
        {
            if (InfoReceived != null)
                InfoReceived(group, e);
        }

        public void SubNetPrivateChat(string text, GroupEventArgs from, GroupEventArgs to)
        {
            if (PrivateHappened != null && (GlobalInfo.Guid == to.Guid || GlobalInfo.Guid == from.Guid))
                PrivateHappened(text, to, from);
        }

        public void SubNetQuit(GroupEventArgs e)
        {
            if (Quit != null)
                Quit(e);
        }

        public void SubNetInvite(string name, string password, GroupEventArgs from, GroupEventArgs to)
        {
            if (ReceivedInvite != null && to.Guid == GlobalInfo.Guid)
                ReceivedInvite(name, password, from, to);
        }

        public void SubNetNameUpdate(string newname, GroupEventArgs oldinfo)
        {
            if (NameUpdate != null)
                NameUpdate(newname, oldinfo);
        }
        #endregion
    }
}
