/*
 * Declares a WCF service contract for messages between members of a sub-group, with delegate types
 * whose signatures mirror those messages. All six operations are one-way, so a caller sends join,
 * group info, private chat, quit, invite or rename messages without waiting for a reply, and
 * errors on the receiving side do not reach it. Most messages identify a member with
 * GroupEventArgs.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Description;


namespace Scribe
{
    public delegate void SubNetInfo(string group, GroupEventArgs e);
    public delegate void SubNetQuit(GroupEventArgs e);
    public delegate void SubNetInvite(string name, string password, GroupEventArgs from, GroupEventArgs to);

    /// <summary>
    /// WCF exposes only the methods marked OperationContract on this interface as service
    /// operations.
    /// </summary>
    [ServiceContract]
    public interface SubNet
    {
        #region ContractCalls
        /// <summary>
        /// Join takes no arguments, so the message itself says nothing about who joined.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void SubNetJoinSubNetGroup();

        [OperationContract(IsOneWay = true)]
        void SubNetGroupInfo(string group, GroupEventArgs e);

        [OperationContract(IsOneWay = true)]
        void SubNetPrivateChat(string text, GroupEventArgs from, GroupEventArgs to);

        [OperationContract(IsOneWay=true)]
        void SubNetQuit(GroupEventArgs e);

        /// <summary>
        /// An invite carries a name and password together with both the sender's and the
        /// recipient's GroupEventArgs.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void SubNetInvite(string name, string password, GroupEventArgs from, GroupEventArgs to);

        [OperationContract(IsOneWay = true)]
        void SubNetNameUpdate(string newname, GroupEventArgs oldinfo);

        #endregion
    }

      

    #region EventDelegates
    /// <summary>
    /// Event handler signatures for member presence, joins, quits, renames, chat and shared
    /// content.
    /// </summary>
    public delegate void groupMemberReturned(GroupEventArgs e);

    public delegate void isOnline(GroupEventArgs e);
    public delegate void isOffline(GroupEventArgs e);

    public delegate void joinGroupHappened(GroupEventArgs e);
    public delegate void quitGroupHappened(GroupEventArgs e);
    public delegate void NameHasChanged(string newname, GroupEventArgs oldinfo);

    public delegate void chatRecieved(String text, GroupEventArgs e);
    public delegate void chatPrivateReceived(String text, GroupEventArgs to, GroupEventArgs from);
    /// <summary>
    /// Text blocks and ink arrive as raw bytes with their INetworkObjProperties, so each handler
    /// must deserialize them.
    /// </summary>
    public delegate void textBoxRecieved(byte[] textBlock, INetworkObjProperties nProps,  GroupEventArgs e);
    public delegate void inkReceived(byte[] inkData, INetworkObjProperties nProps, GroupEventArgs e);

    #endregion
}
