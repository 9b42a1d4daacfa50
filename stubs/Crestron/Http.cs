// Stand-in for the Crestron SDK's Crestron.SimplSharp.Net and Net.Http: an HTTP client handing on to
// System.Net.Http, with only the members the library calls.
using System;
using System.Collections.Generic;

namespace Crestron.SimplSharp.Net
{
    public static class HttpUtility
    {
        public static string UrlEncode(string text) { return System.Net.WebUtility.UrlEncode(text); }
    }
}

namespace Crestron.SimplSharp.Net.Http
{
    public enum RequestType
    {
        Get
    }

    public enum HTTP_CALLBACK_ERROR
    {
        COMPLETED,
        UNKNOWN_ERROR
    }

    public delegate void HTTPClientResponseCallback(HttpClientResponse response, HTTP_CALLBACK_ERROR error);

    public delegate void HTTPClientResponseCallbackEx(HttpClientResponse response, HTTP_CALLBACK_ERROR error, object userObject);

    public sealed class HttpHeader
    {
        public readonly string Name;
        public readonly string Value;

        public HttpHeader(string name, string value)
        {
            Name = name;
            Value = value;
        }
    }

    public sealed class HttpHeaders
    {
        internal readonly List<HttpHeader> Headers = new List<HttpHeader>();

        public void AddHeader(HttpHeader header) { Headers.Add(header); }
    }

    public sealed class UrlParser
    {
        internal string Url;

        public void Parse(string url) { Url = url; }
    }

    public sealed class HttpClientRequest
    {
        public RequestType RequestType { get; set; }

        public UrlParser Url { get; private set; }

        public HttpHeaders Header { get; private set; }

        public HttpClientRequest()
        {
            Url = new UrlParser();
            Header = new HttpHeaders();
        }
    }

    public sealed class HttpClientResponse
    {
        public int Code { get; internal set; }

        public byte[] ContentBytes { get; internal set; }

        public int ContentLength { get { return ContentBytes.Length; } }

        public string ContentString { get { return System.Text.Encoding.UTF8.GetString(ContentBytes); } }
    }

    public sealed class HttpClient : IDisposable
    {
        public enum DISPATCHASYNC_ERROR
        {
            SUCCESS
        }

        private System.Net.Http.HttpClient client;

        public bool TimeoutEnabled { get; set; }

        /// <summary>
        /// EnableNagle is stored here but never reaches the connection, unlike Crestron's
        /// HttpClient, where it turns Nagle's algorithm on or off.
        /// </summary>
        public bool EnableNagle { get; set; }

        /// <summary>Seconds.</summary>
        public int Timeout { get; set; }

        public string UserAgent { get; set; }

        /// <summary>
        /// Sends the request and waits for the reply; throws when no reply comes.
        /// </summary>
        public HttpClientResponse Dispatch(HttpClientRequest request)
        {
            lock (this)
            {
                if (client == null)
                {
                    client = new System.Net.Http.HttpClient();
                    client.Timeout = TimeoutEnabled ? TimeSpan.FromSeconds(Timeout) : System.Threading.Timeout.InfiniteTimeSpan;
                }
            }
            // The request always goes out as GET, whatever its RequestType, unlike Crestron's
            // HttpClient, which sends the method that the request type names.
            System.Net.Http.HttpRequestMessage message = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get, request.Url.Url);
            if (!string.IsNullOrEmpty(UserAgent))
            {
                message.Headers.TryAddWithoutValidation("User-Agent", UserAgent);
            }
            foreach (HttpHeader header in request.Header.Headers)
            {
                message.Headers.TryAddWithoutValidation(header.Name, header.Value);
            }
            using (System.Net.Http.HttpResponseMessage reply = client.Send(message))
            {
                HttpClientResponse response = new HttpClientResponse();
                response.Code = (int)reply.StatusCode;
                response.ContentBytes = reply.Content.ReadAsByteArrayAsync().Result;
                return response;
            }
        }

        public DISPATCHASYNC_ERROR DispatchAsync(HttpClientRequest request, HTTPClientResponseCallback callback)
        {
            return DispatchAsyncEx(request, delegate (HttpClientResponse response, HTTP_CALLBACK_ERROR error, object userObject) { callback(response, error); }, null);
        }

        /// <summary>
        /// Sends on a thread of its own; the callback gets the reply, or UNKNOWN_ERROR and no reply.
        /// </summary>
        public DISPATCHASYNC_ERROR DispatchAsyncEx(HttpClientRequest request, HTTPClientResponseCallbackEx callback, object userObject)
        {
            CrestronInvoke.BeginInvoke(delegate (object unused)
            {
                HttpClientResponse response = null;
                try
                {
                    response = Dispatch(request);
                }
                catch (Exception)
                {
                }
                callback(response, response == null ? HTTP_CALLBACK_ERROR.UNKNOWN_ERROR : HTTP_CALLBACK_ERROR.COMPLETED, userObject);
            });
            return DISPATCHASYNC_ERROR.SUCCESS;
        }

        public void Dispose()
        {
            if (client != null)
            {
                client.Dispose();
            }
        }
    }
}
