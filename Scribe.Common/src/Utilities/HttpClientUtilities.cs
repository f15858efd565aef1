using System.Net;
using System.Net.Http.Headers;
using System.Text;
using Scribe.Common.Services;

namespace Scribe.Common.Utilities;

public static class HttpClientUtilities
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);

    public static HttpContent CreateJsonContent(string json) => new StringContent(json, Encoding.UTF8, "application/json");

    /// <summary>
    /// A client that goes through the system proxy with the user's credentials; the name is added
    /// to the User-Agent. The caller disposes it.
    /// </summary>
    public static HttpClient CreateClientWithProxy(string name = null)
    {
        var handler = new HttpClientHandler
        {
            Proxy = WebRequest.GetSystemWebProxy(),
            UseProxy = true,
            DefaultProxyCredentials = CredentialCache.DefaultCredentials
        };
        var client = new HttpClient(handler, true) { Timeout = Timeout };
        client.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue(SystemService.Instance.ApplicationCodeName, SystemService.Instance.ApplicationVersion.ToString()));

        if (!string.IsNullOrEmpty(name))
        {
            client.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue($"({name})"));
        }

        return client;
    }
}
