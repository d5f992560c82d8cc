// Stand-in for the Microsoft.Owin.Hosting package, which no registry serves here: a small host that
// takes each request from System.Net.HttpListener and hands it to the handler the startup class set.
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Owin;

namespace Microsoft.Owin.Hosting
{
    public static class WebApp
    {
        /// <summary>
        /// Calls TStartup.Configuration(IAppBuilder) and serves <paramref name="url"/> until the result is disposed.
        /// </summary>
        public static IDisposable Start<TStartup>(string url)
        {
            var builder = new AppBuilder();
            typeof(TStartup).GetMethod("Configuration", new[] { typeof(IAppBuilder) })
                .Invoke(Activator.CreateInstance<TStartup>(), new object[] { builder });
            return new ListenerHost(url.EndsWith("/") ? url : url + "/", builder.Handler);
        }

        private class AppBuilder : IAppBuilder
        {
            internal HttpMessageHandler Handler { get; private set; }

            public IAppBuilder Use(object middleware, params object[] args)
            {
                // Only the last middleware passed to Use is kept, and it must be an
                // HttpMessageHandler or the cast throws InvalidCastException; the real OWIN
                // builder accepts other kinds of middleware and chains all of them in order.
                Handler = (HttpMessageHandler)middleware;
                return this;
            }
        }

        private class ListenerHost : IDisposable
        {
            private readonly HttpListener listener = new HttpListener();
            private readonly HttpMessageInvoker invoker;

            internal ListenerHost(string prefix, HttpMessageHandler handler)
            {
                invoker = new HttpMessageInvoker(handler);
                listener.Prefixes.Add(prefix);
                listener.Start();
                Task.Run(() => Listen());
            }

            private async Task Listen()
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = await listener.GetContextAsync();
                    }
                    catch (Exception) when (!listener.IsListening)
                    {
                        return;
                    }
                    var serving = Serve(context);
                }
            }

            private async Task Serve(HttpListenerContext context)
            {
                var request = new HttpRequestMessage(new HttpMethod(context.Request.HttpMethod), context.Request.Url);
                if (context.Request.HasEntityBody)
                {
                    request.Content = new StreamContent(context.Request.InputStream);
                }
                foreach (string name in context.Request.Headers)
                {
                    var values = context.Request.Headers.GetValues(name);
                    if (!request.Headers.TryAddWithoutValidation(name, values))
                    {
                        request.Content?.Headers.TryAddWithoutValidation(name, values);
                    }
                }

                using (var response = await invoker.SendAsync(request, CancellationToken.None))
                {
                    context.Response.StatusCode = (int)response.StatusCode;
                    var headers = response.Content == null ? response.Headers : response.Headers.Concat(response.Content.Headers);
                    foreach (var header in headers.Where(h => h.Key != "Content-Length"))
                    {
                        context.Response.Headers.Add(header.Key, string.Join(",", header.Value));
                    }
                    if (response.Content != null)
                    {
                        await response.Content.CopyToAsync(context.Response.OutputStream);
                    }
                    context.Response.Close();
                }
            }

            public void Dispose()
            {
                listener.Close();
                invoker.Dispose();
            }
        }
    }
}
