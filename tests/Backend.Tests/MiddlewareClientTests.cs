/*
 * Checks how MiddlewareClient reacts to server status codes by handing each call an HttpClient
 * whose handler answers with a chosen status and an empty JSON array, so no request leaves the
 * process. Each test sets the status, makes calls, then checks the handler's call count, the
 * client's Errors list and the RebootTerminal and Unauthorized events.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Service.Middleware;
using Xunit;

namespace Backend.Tests
{
    /// <summary>
    /// MiddlewareClient's server error rules, driven through the HttpClient that each call takes.
    /// </summary>
    public class MiddlewareClientTests
    {
        /// <summary>
        /// Counts requests and answers each with Status; the "[]" body gives successful calls
        /// something to parse.
        /// </summary>
        private class StatusHandler : HttpMessageHandler
        {
            public HttpStatusCode Status = HttpStatusCode.OK;
            public int Calls;

            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                Calls++;
                return Task.FromResult(new HttpResponseMessage(Status) { Content = new StringContent("[]") });
            }
        }

        /// <summary>
        /// xUnit builds a new instance for each test, so the handler, the client and its error list
        /// start fresh every time.
        /// </summary>
        private StatusHandler handler = new StatusHandler();
        private HttpClient httpClient;
        private MiddlewareClient client = new MiddlewareClient("http://127.0.0.1:1", "key");

        public MiddlewareClientTests()
        {
            httpClient = new HttpClient(handler);
        }

        [Fact]
        public void ServerErrorPausesTheCall()
        {
            handler.Status = HttpStatusCode.InternalServerError;
            client.SendingThreadsPauseDuration = 5;

            Assert.Null(client.GetProducts(httpClient, "kiosk"));
            Assert.Null(client.GetProducts(httpClient, "kiosk"));

            // The second call came inside the pause that the first 500 set, so it never reached
            // the handler and added no count.
            Assert.Equal(1, handler.Calls);
            var error = Assert.Single(client.Errors);
            Assert.Equal("GET_PRODUCTS", error.ServerErrorName);
            Assert.Equal(1, error.ServerErrorCount);
        }

        [Fact]
        public void ErrorCountReachingTheLimitRaisesRebootTerminal()
        {
            handler.Status = HttpStatusCode.InternalServerError;
            client.MiddlewareErrorCountToReboot = 2;
            int reboots = 0;
            client.RebootTerminal += (sender, e) => reboots++;

            client.GetPlanograms(httpClient, "kiosk");
            client.GetPlanograms(httpClient, "kiosk");
            Assert.Equal(0, reboots);
            // Both failures land on one GET_PLANOGRAMS entry, reaching the limit of 2 without a
            // reboot yet.
            Assert.Equal(2, Assert.Single(client.Errors).ServerErrorCount);

            handler.Status = HttpStatusCode.OK;
            // The reboot comes on the next success after the limit, and that success also clears
            // the error.
            client.GetPlanograms(httpClient, "kiosk");
            Assert.Equal(1, reboots);
            Assert.Empty(client.Errors);
        }

        [Fact]
        public void UnauthorizedRaisesUnauthorized()
        {
            handler.Status = HttpStatusCode.Unauthorized;
            bool unauthorized = false;
            client.Unauthorized += (sender, e) => unauthorized = true;

            Assert.False(client.PostSales(httpClient, "kiosk", new()));

            Assert.True(unauthorized);
            // A 401 is reported only through the event and leaves no server error behind.
            Assert.Empty(client.Errors);
        }

        [Fact]
        public void SuccessRemovesTheError()
        {
            handler.Status = HttpStatusCode.InternalServerError;
            client.GetAdvertisements(httpClient, "kiosk");
            Assert.Single(client.Errors);

            handler.Status = HttpStatusCode.OK;
            Assert.NotNull(client.GetAdvertisements(httpClient, "kiosk"));
            Assert.Empty(client.Errors);
        }
    }
}
