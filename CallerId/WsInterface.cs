/*
 * Serves the caller data over HTTP on the loopback address. Setup starts an NHttp server whose
 * RequestReceived handler routes by path. /recent-callers returns the history from GetCallersFunc,
 * /wait-for-caller long-polls through WaitForCallFunc, and a GET to /shutdown runs
 * ShutdownServiceHandler. The owner assigns these delegates, and the two Func fields must be set
 * before requests arrive. Teardown disposes the server.
 */
using System;
using System.IO;
using System.Net;
using System.Text.Json;
using NHttp;

namespace CallerId
{
    class WsInterface
    {
        private SimpleLogger simpleLogger;
        HttpServer httpServer;

        /// <summary>
        /// Program also uses this port to reach a running instance's /shutdown endpoint.
        /// </summary>
        public readonly static int SVC_PORT = 29281;

        private const string RECENT_CALLERS_PATH = "/recent-callers";
        private const string WAIT_FOR_CALLER_PATH = "/wait-for-caller";

        public Func<GetCallersRequest, GetCallersResponse> GetCallersFunc;
        public Func<CallInfo, CallInfo> WaitForCallFunc;
        /// <summary>
        /// Defaults to a no-op, so a /shutdown request that arrives before wiring does nothing.
        /// </summary>
        public Action ShutdownServiceHandler = () => { };
        /// <summary>
        /// Serializes recent-callers requests only; the wait handler doesn't take this lock, so a
        /// long poll never holds it.
        /// </summary>
        object printLock = new Object();

        public WsInterface(SimpleLogger simpleLogger)
        {
            this.simpleLogger = simpleLogger;
        }

        /// <summary>
        /// httpServer is created in Setup, so this works only after Setup.
        /// </summary>
        public EndPoint Endpoint()
        {
            return httpServer.EndPoint;
        }

        public void Setup()
        {
            // Bound to IPAddress.Loopback, so only local clients can connect.
            httpServer = new HttpServer()
            {
                EndPoint = new IPEndPoint(IPAddress.Loopback, WsInterface.SVC_PORT)
            };
            httpServer.RequestReceived += (s, e) => {
                HandleRequest(e);
            };
            httpServer.Start();
        }

        private void HandleRequest(HttpRequestEventArgs e)
        {
            if (e.Request.Path.Equals(RECENT_CALLERS_PATH))
            {
                HandleGetCallersRequest(e);
                return;
            }
            if (e.Request.Path.Equals(WAIT_FOR_CALLER_PATH))
            {
                WaitForCallerHandler(e);
                return;
            }
            // /shutdown still falls through and gets the plain text reply below, as does any
            // unknown path.
            if (e.Request.HttpMethod.Equals("GET") && e.Request.Path.Equals("/shutdown"))
            {
                ShutdownServiceHandler();
            }
            using (var writer = new StreamWriter(e.Response.OutputStream))
            {
                writer.Write("Hello " + e.Request.HttpMethod + ":" + e.Request.Path);
            }
        }

        private void HandleGetCallersRequest(HttpRequestEventArgs e)
        {
            lock (printLock)
            {
                // The wildcard CORS header lets a page from any origin read the JSON.
                e.Response.Headers.Add("Access-Control-Allow-Origin", "*");
                e.Response.ContentType = "application/json";

                GetCallersRequest getCallersRequest = null;
                // The body is read only for POST; a GET, an empty body or bad JSON all fall back
                // to a default GetCallersRequest.
                if (e.Request.HttpMethod.Equals("POST"))
                {
                    try
                    {
                        using (var readStreamer = new StreamReader(e.Request.InputStream))
                        {
                            getCallersRequest = JsonSerializer.Deserialize<GetCallersRequest>(readStreamer.ReadToEnd());
                        }
                    }
                    catch (Exception ex)
                    {
                        simpleLogger.LogMessage(String.Format("Failed to parse a request json in HandleGetCallersRequest. {0}", ex.Message));
                    }
                }
                if (getCallersRequest == null)
                {
                    getCallersRequest = new GetCallersRequest();
                }

                GetCallersResponse getCallersResponse = GetCallersFunc.Invoke(getCallersRequest);

                try
                {
                    // A null response is sent as an empty JSON object.
                    String jsonResponse = getCallersResponse == null ? "{}" : JsonSerializer.Serialize(getCallersResponse);
                    using (var writer = new StreamWriter(e.Response.OutputStream))
                    {
                        writer.Write(jsonResponse);
                    }
                }
                catch (Exception ex)
                {
                    simpleLogger.LogMessage(String.Format("Failed to writing response data in HandleGetCallersRequest. {0}", ex.Message));
                }
            }
        }

        private void WaitForCallerHandler(HttpRequestEventArgs e)
        {
            try
            {
                e.Response.Headers.Add("Access-Control-Allow-Origin", "*");
                e.Response.ContentType = "application/json";

                CallInfo previousCallInfo = null;
                // Without a POST body, previousCallInfo stays null, which WaitForCall treats as a
                // first request and answers at once if any call is registered.
                if (e.Request.HttpMethod.Equals("POST"))
                {
                    using (var readStreamer = new StreamReader(e.Request.InputStream))
                    {
                        try
                        {
                            previousCallInfo = JsonSerializer.Deserialize<CallInfo>(readStreamer.ReadToEnd());
                        }
                        catch (Exception ex)
                        {
                            simpleLogger.LogMessage(String.Format("Failed to parse a request json in WaitForCallerHandler. {0}", ex.Message));
                        }
                    }
                }
                else
                {
                    previousCallInfo = null;
                }

                // This call can block for the whole long-poll wait; a null result is sent as an
                // empty body.
                CallInfo newCallInfo = WaitForCallFunc.Invoke(previousCallInfo);

                try
                {
                    string jsonResponse = newCallInfo == null ? "" : JsonSerializer.Serialize(newCallInfo);
                    using (var writer = new StreamWriter(e.Response.OutputStream))
                    {
                        writer.Write(jsonResponse);
                    }
                }
                catch (Exception ex)
                {
                    simpleLogger.LogMessage(String.Format("Failed writing response object in WaitForCallerHandler. {0}", ex.Message));
                }
            }
            catch (Exception ex)
            {
                simpleLogger.LogMessage(String.Format("Waiting for callers failed {0}", ex.Message));
            }
        }

        public void Teardown()
        {
            // Disposing stops the server from accepting requests; Setup must have run first, or
            // httpServer is still null.
            httpServer.Dispose();
        }
    }
}
