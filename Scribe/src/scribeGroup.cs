/*
 * Declares the one-way WCF contract for a shared group session: joining, announcing the group,
 * public and private chat, text notes and ink sent as byte arrays with their properties, quitting,
 * renaming and passing a whole ScribeFile. Every call carries GroupEventArgs for the member
 * involved.
 */
using Scribe.Data;
using System.ServiceModel;
using System.ServiceModel.Description;

namespace Scribe
{
    [ServiceContract]
    public interface scribeGroup
    {
        #region contractCalls
        [OperationContract(IsOneWay = true)]
        void NetJoinGroup(GroupEventArgs e);

        [OperationContract(IsOneWay = true)]
        void NetSendGroup(GroupEventArgs e);

        [OperationContract(IsOneWay = true)]
        void NetSendChat(string chat, GroupEventArgs e);

        [OperationContract(IsOneWay = true)]
        void NetSendPrivateChat(string chat, GroupEventArgs to, GroupEventArgs from);

        /// <summary>
        /// The text block is sent as bytes, not as an object, so the receiver rebuilds it.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void NetSendTextNote(byte[] textBlock, INetworkObjProperties nProps, GroupEventArgs e);

        [OperationContract(IsOneWay = true)]
        void NetSendInk(byte[] inkData, INetworkObjProperties nProps, GroupEventArgs e);

        [OperationContract(IsOneWay = true)]
        void NetQuitGroup(GroupEventArgs e);

        [OperationContract(IsOneWay = true)]
        void NetNameChanged(string name, GroupEventArgs olddata);

        /// <summary>
        /// The whole ScribeFile goes in one message, so WCF must be able to serialize its type.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void NetSendDocument(ScribeFile file, GroupEventArgs e);
        #endregion
    }
	#region DelegateMethods
    // Custom
    public delegate void DocumentSharedEvent(ScribeFile file, GroupEventArgs e);
	#endregion
}
