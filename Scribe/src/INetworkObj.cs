namespace Scribe
{
	/// <summary>
	/// Interface to make easier use of serialized data going through .NET remoting / web services / and WCF.
	/// </summary>
	public interface INetworkObj
	{
        /// <summary>
        /// Gets a value indicating whether the object actually has changed.
        /// <para>
        /// Can be used to check if a stream of data actually changed or not.
        /// </para>
        /// </summary>
		bool IsChanged { get; set; }

        /// <summary>
        /// Gets the Guid of the object, allowing for easier manipulations of data.
        /// </summary>
		string Guid { get; }

        /// <summary>
        /// Forces the object to send data to webservice, used if a certain operation needs to actually execute.
        /// <para>
        /// Normally operations don't send, instead they just flip a bit and once a second batched changes will automatically get sent to the target.
        /// </para>
        /// <para>
        /// Doing this will mean that most of the changed to a particular object won't get updated, but the object itself will, and do so immediatly.  Not something you should rely on frequently.
        /// </para>
        /// </summary>
		void SendData();
	}
}
