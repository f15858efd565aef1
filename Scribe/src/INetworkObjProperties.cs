/*
 * Holds the routing details sent with a serialized object over the network: the document Guid, the
 * page index, the layer id string and whether the object is closing. It is serializable and
 * read-only after construction; the three-argument constructor leaves IsClosing false.
 */
using System;

namespace Scribe
{
	[Serializable]
	public class INetworkObjProperties
	{
		int _PageNumber;
		Guid _DocumentGuid;
		string _LayerGuid = "";
		bool _IsClosing;

		public INetworkObjProperties(Guid docId, int pgNumb, string layerGuid)
		{
			_DocumentGuid = docId;
			_PageNumber = pgNumb;
			_LayerGuid = layerGuid;
		}

		public INetworkObjProperties(Guid docId, int pgNumb, string layerGuid, bool isClosing)
		{
			_DocumentGuid = docId;
			_PageNumber = pgNumb;
			_LayerGuid = layerGuid;
			_IsClosing = isClosing;
		}
		public int PageNumber
		{
			get { return _PageNumber; }
		}

		public Guid DocumentGuid
		{
			get { return _DocumentGuid; }
		}

		public string LayerGuid
		{
			get { return _LayerGuid; }
		}

		public bool IsClosing
		{
			get { return _IsClosing; }
		}
	}
}
