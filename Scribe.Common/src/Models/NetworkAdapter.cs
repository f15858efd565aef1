/*
 * Plain data holder for one network adapter's name, addresses and MAC.
 */
namespace Scribe.Common.Models;

public class NetworkAdapter
{
    public string? IPV4 { get; set; }
    public string? IPV6 { get; set; }
    public string? MAC { get; set; }
    public string? Name { get; set; }
}
