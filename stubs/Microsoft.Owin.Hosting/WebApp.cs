// Stand-in for Microsoft.Owin.Hosting, which is not served: WebApp.Start builds the program's
// Startup pipeline with Katana's own AppBuilder from Microsoft.Owin and serves it from
// System.Net.HttpListener.
using Owin;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using AppFunc = System.Func<System.Collections.Generic.IDictionary<string, object>, System.Threading.Tasks.Task>;

namespace Microsoft.Owin.Hosting
{
    public static class WebApp
    {
        public static IDisposable Start(string url)
        {
            // Microsoft.Owin is compiled against the strong-named Owin, so its builder is created
            // at run time.
            var builder = (IAppBuilder)Activator.CreateInstance(Type.GetType("Microsoft.Owin.Builder.AppBuilder, Microsoft.Owin", true));
            // Takes the first type named Startup in the entry assembly, with no look at an
            // OwinStartup attribute or the owin:appStartup setting as Katana's loader does.
            var startup = Assembly.GetEntryAssembly().GetTypes().First(type => type.Name == "Startup");
            startup.GetMethod("Configuration").Invoke(Activator.CreateInstance(startup), new object[] { builder });
            var app = (AppFunc)builder.Build(typeof(AppFunc));

            var listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            _ = Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    var context = await listener.GetContextAsync();
                    _ = Task.Run(() => Serve(app, context));
                }
            });

            return listener;
        }

        static async Task Serve(AppFunc app, HttpListenerContext context)
        {
            var request = context.Request;
            var rawUrl = request.RawUrl.Split(new[] { '?' }, 2);
            var responseHeaders = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
            // owin.CallCancelled is never cancelled here, whereas the OWIN spec has the host
            // signal an aborted request through it.
            var environment = new Dictionary<string, object>
            {
                ["owin.Version"] = "1.0",
                ["owin.CallCancelled"] = CancellationToken.None,
                ["owin.RequestMethod"] = request.HttpMethod,
                ["owin.RequestScheme"] = request.Url.Scheme,
                ["owin.RequestPathBase"] = "",
                ["owin.RequestPath"] = Uri.UnescapeDataString(rawUrl[0]),
                ["owin.RequestQueryString"] = rawUrl.Length > 1 ? rawUrl[1] : "",
                ["owin.RequestProtocol"] = "HTTP/" + request.ProtocolVersion,
                ["owin.RequestHeaders"] = request.Headers.AllKeys.ToDictionary(key => key, key => request.Headers.GetValues(key), StringComparer.OrdinalIgnoreCase),
                ["owin.RequestBody"] = request.InputStream,
                ["owin.ResponseHeaders"] = responseHeaders,
                ["server.RemoteIpAddress"] = request.RemoteEndPoint.Address.ToString(),
                ["server.RemotePort"] = request.RemoteEndPoint.Port.ToString(),
                ["server.LocalIpAddress"] = request.LocalEndPoint.Address.ToString(),
                ["server.LocalPort"] = request.LocalEndPoint.Port.ToString(),
                ["server.IsLocal"] = request.IsLocal,
            };
            var body = new ResponseStream(context.Response, environment);
            environment["owin.ResponseBody"] = body;

            try
            {
                await app(environment);
            }
            catch (Exception)
            {
                environment["owin.ResponseStatusCode"] = 500;
            }

            try
            {
                body.SendHeaders();
                context.Response.Close();
            }
            catch (Exception)
            {
                // The client has gone.
            }
        }

        /// <summary>
        /// Sends the status and headers that the pipeline set before the first byte of the body,
        /// then writes through, so that a streamed response reaches the client as it is written.
        /// </summary>
        class ResponseStream : Stream
        {
            readonly HttpListenerResponse _response;
            readonly IDictionary<string, object> _environment;
            bool _headersSent;

            public ResponseStream(HttpListenerResponse response, IDictionary<string, object> environment)
            {
                _response = response;
                _environment = environment;
            }

            public void SendHeaders()
            {
                if (_headersSent)
                {
                    return;
                }

                _headersSent = true;
                // Only the status code is taken from the pipeline; an owin.ResponseReasonPhrase it
                // sets is not sent, though the OWIN spec has the host honour it.
                _response.StatusCode = _environment.TryGetValue("owin.ResponseStatusCode", out var status) ? (int)status : 200;
                foreach (var header in (IDictionary<string, string[]>)_environment["owin.ResponseHeaders"])
                {
                    if (string.Equals(header.Key, "Content-Length", StringComparison.OrdinalIgnoreCase))
                    {
                        _response.ContentLength64 = long.Parse(header.Value[0]);
                    }
                    else
                    {
                        _response.Headers[header.Key] = string.Join(",", header.Value);
                    }
                }
            }

            public override void Write(byte[] buffer, int offset, int count)
            {
                SendHeaders();
                _response.OutputStream.Write(buffer, offset, count);
            }

            public override void Flush()
            {
                SendHeaders();
                _response.OutputStream.Flush();
            }

            public override bool CanRead => false;

            public override bool CanSeek => false;

            public override bool CanWrite => true;

            public override long Length => throw new NotSupportedException();

            public override long Position
            {
                get => throw new NotSupportedException();
                set => throw new NotSupportedException();
            }

            public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();

            public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

            public override void SetLength(long value) => throw new NotSupportedException();
        }
    }
}
