using System.ServiceModel;

namespace Scribe
{
    /// <summary>The client channel to a group mesh: the group calls plus the channel's own members.</summary>
    public interface IscribeGroup : scribeGroup, IClientChannel
    {
    }
}
