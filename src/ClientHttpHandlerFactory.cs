/*
 * Builds the HTTP handler for the chosen proxy mode: with Proxy null, UseProxy true takes the
 * system default proxy, while Direct turns proxying off.
 */
using System.Net.Http;

namespace Wallpaper.Client;

internal static class ClientHttpHandlerFactory
{
    public static HttpClientHandler Create(ClientProxyMode proxyMode)
    {
        // The result is discarded; the call only makes an undefined enum value throw.
        ClientProxyModeValue.Serialize(proxyMode);
        return new HttpClientHandler
        {
            Proxy = null,
            UseProxy = proxyMode == ClientProxyMode.FollowSystem
        };
    }
}
