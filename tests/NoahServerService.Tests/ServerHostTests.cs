/*
 * Checks that only one ServerHost can live in a process at a time, that the REST server stops and
 * restarts through BothServers.Status(), and that Startup passes OWIN requests into Web API
 * routing. The first two tests open real hosts on the configured port. The last one runs the
 * pipeline in memory through the handler that Startup registers.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using Common.Sys;
using Owin;
using Xunit;

namespace NoahServerService.Tests
{
    public class ServerHostTests : MachineTest
    {
        [Fact]
        public void SecondHostInTheSameProcessIsRefusedUntilTheFirstIsDisposed()
        {
            var first = new ServerHost(IntPtr.Zero);
            Assert.True(ServerHost.MutexAquired);

            // While the first host is alive, a second one must throw and leave MutexAquired false.
            Assert.Throws<InvalidOperationException>(() => new ServerHost(IntPtr.Zero));
            Assert.False(ServerHost.MutexAquired);

            first.Dispose();
            // Disposing a second time must not throw, and afterwards a new host can take the mutex
            // again.
            first.Dispose();
            using (new ServerHost(IntPtr.Zero))
            {
                Assert.True(ServerHost.MutexAquired);
            }
        }

        [Fact]
        public void RestServerStopsAndRestartsThroughBothServers()
        {
            using (new ServerHost(IntPtr.Zero))
            {
                Assert.True(IsListening(Port));
                Assert.True(BothServers.Status().Started);

                BothServers.Status().Stop();
                Assert.False(IsListening(Port));
                Assert.False(BothServers.Status().Started);

                BothServers.Status().Restart();
                Assert.True(IsListening(Port));
            }
            // Disposing the host must free the port, even after a stop and a restart.
            Assert.False(IsListening(Port));
        }

        /// <summary>
        /// Keeps the middleware passed to Use as an HttpMessageHandler; the cast throws if Startup
        /// registers anything else.
        /// </summary>
        private class Builder : IAppBuilder
        {
            public HttpMessageHandler Handler;
            public IAppBuilder Use(object middleware, params object[] args) { Handler = (HttpMessageHandler)middleware; return this; }
        }

        [Fact]
        public void StartupHandsRequestsToWebApiRoutes()
        {
            var builder = new Builder();
            new Startup().Configuration(builder);

            // The request goes straight into the captured handler, so no network listener is
            // involved.
            var response = new HttpMessageInvoker(builder.Handler).SendAsync(new HttpRequestMessage(HttpMethod.Get, "http://localhost/api/nothing"), CancellationToken.None).Result;
            Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
            // This 404 text shows that Web API routing answered the unknown path.
            Assert.Contains("No HTTP resource was found that matches the request URI 'http://localhost/api/nothing'", response.Content.ReadAsStringAsync().Result);
        }
    }
}
