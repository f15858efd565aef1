namespace Scribe.Common.Services;

public interface IDevToolsService
{
    /// <returns>
    /// True if the service changed state. If the state was already correct
    /// (e.g., blocking when already blocked), returns false.
    /// </returns>
    bool ApplyNetworkBlock(bool block);
}
