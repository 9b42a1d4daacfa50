/*
 * Callback signature that hands a Crestron HttpClientResponse to caller code.
 */
namespace Zenvatix.SimplSharp.BluOS.Api
{
    public delegate void HttpResponseCallback(
        Crestron.SimplSharp.Net.Http.HttpClientResponse response);
}
