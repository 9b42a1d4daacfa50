/*
 * Declares callback types for HTTP responses and for DeviceInfo items.
 */
namespace solriRo
{
    using Crestron.SimplSharp.Net.Http;

    internal delegate void ResponseHandler(HttpClientResponse response);

    internal delegate void ItemCallback(DeviceInfo device);
}
