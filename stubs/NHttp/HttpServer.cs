// Stand-in for the NHttp package (an embedded HTTP server), which NuGet does not serve. It holds
// only the members that CallerId uses and hands the work on to System.Net.HttpListener, bound to
// the loopback address only.
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Threading;

namespace NHttp
{
    /// <summary>
    /// Serves EndPoint (as 127.0.0.1 and as localhost when it is the loopback address). Each request
    /// runs RequestReceived on a background thread of its own; the response is sent when the
    /// handler returns.
    /// </summary>
    public class HttpServer : IDisposable
    {
        private HttpListener listener;

        public IPEndPoint EndPoint { get; set; }

        public event EventHandler<HttpRequestEventArgs> RequestReceived;

        public void Start()
        {
            listener = new HttpListener();
            listener.Prefixes.Add("http://" + EndPoint.Address + ":" + EndPoint.Port + "/");
            if (IPAddress.IsLoopback(EndPoint.Address))
            {
                listener.Prefixes.Add("http://localhost:" + EndPoint.Port + "/");
            }
            listener.Start();
            HttpListener started = listener;
            new Thread(() => AcceptLoop(started)) { IsBackground = true }.Start();
        }

        private void AcceptLoop(HttpListener listener)
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                new Thread(() => Serve(context)) { IsBackground = true }.Start();
            }
        }

        private void Serve(HttpListenerContext context)
        {
            var args = new HttpRequestEventArgs(new HttpRequest(context.Request), new HttpResponse());
            try
            {
                RequestReceived?.Invoke(this, args);
            }
            catch (Exception)
            {
                context.Response.StatusCode = 500;
            }
            try
            {
                HttpListenerResponse response = context.Response;
                byte[] body = args.Response.OutputStream.ToArray();
                response.Headers.Add(args.Response.Headers);
                if (args.Response.ContentType != null)
                {
                    response.ContentType = args.Response.ContentType;
                }
                response.ContentLength64 = body.Length;
                response.OutputStream.Write(body, 0, body.Length);
                response.Close();
            }
            catch (Exception)
            {
                // The client went away.
            }
        }

        public void Dispose()
        {
            if (listener != null)
            {
                listener.Close();
                listener = null;
            }
        }
    }

    public class HttpRequestEventArgs : EventArgs
    {
        public HttpRequestEventArgs(HttpRequest request, HttpResponse response)
        {
            Request = request;
            Response = response;
        }

        public HttpRequest Request { get; private set; }

        public HttpResponse Response { get; private set; }
    }

    public class HttpRequest
    {
        internal HttpRequest(HttpListenerRequest request)
        {
            Path = request.Url.AbsolutePath;
            HttpMethod = request.HttpMethod;
            InputStream = request.InputStream;
        }

        public string Path { get; private set; }

        public string HttpMethod { get; private set; }

        public Stream InputStream { get; private set; }
    }

    /// <summary>The body is buffered (a closed MemoryStream still gives its bytes) until the handler returns.</summary>
    public class HttpResponse
    {
        public NameValueCollection Headers { get; } = new NameValueCollection();

        public string ContentType { get; set; }

        public MemoryStream OutputStream { get; } = new MemoryStream();
    }
}
