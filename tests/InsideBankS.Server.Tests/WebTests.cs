/*
 * Tests the server's web side over plain HTTP, with WebFixture starting one Server that all
 * WebTests tests share. The scrap tests post JSON to api/SHService for a SignalR client connected
 * by long polling. The server pushes PushScrapResult to that client and answers with the OTP the
 * client sends back, or fails when none comes. Other tests check the static ClientUpdate files and
 * that the updater was run.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.AspNet.SignalR.Client;
using Microsoft.AspNet.SignalR.Client.Transports;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace InsideBankS.Server.Tests
{
    /// <summary>
    /// One server with SSL off and IsNetDivision on, a ClientUpdate folder beside the exe.
    /// </summary>
    public class WebFixture : IDisposable
    {
        public readonly int Port = Server.FreePort();
        public readonly Server Server;

        public WebFixture()
        {
            // Writes the two files in prepare, before the process starts, so they already exist
            // when the server serves ClientUpdate.
            Server = new Server($"<SignalServerSSLUse>false</SignalServerSSLUse><SignalServerPort>{Port}</SignalServerPort><IsNetDivision>true</IsNetDivision>", app =>
            {
                Directory.CreateDirectory(Path.Combine(app, "ClientUpdate"));
                File.WriteAllText(Path.Combine(app, "ClientUpdate", "a.txt"), "client update");
                File.WriteAllText(Path.Combine(app, "ClientUpdate", "b.msi"), "installer");
            });
        }

        /// <summary>
        /// xUnit disposes the fixture once after every test in WebTests, which stops the server and
        /// removes its folder.
        /// </summary>
        public void Dispose() => Server.Dispose();
    }

    public class WebTests : IClassFixture<WebFixture>
    {
        private readonly WebFixture _web;
        private readonly HttpClient _http = new HttpClient();

        /// <summary>
        /// xUnit builds a WebTests instance per test, each with its own HttpClient aimed at the
        /// shared fixture's port.
        /// </summary>
        public WebTests(WebFixture web)
        {
            _web = web;
            _http.BaseAddress = new Uri("http://localhost:" + web.Port);
        }

        private async Task<JObject> PostScrap(object body, string origin = null)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, "api/SHService") { Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json") };
            if (origin != null)
                request.Headers.Add("Origin", origin);
            var response = await _http.SendAsync(request);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            if (origin != null)
            {
                // Single requires each header exactly once: the request's origin echoed back, and
                // a Server value that is empty.
                Assert.Equal(origin, response.Headers.GetValues("Access-Control-Allow-Origin").Single());
                Assert.Equal("", response.Headers.GetValues("Server").Single());
            }
            // the action returns the JSON text as a string
            return JObject.Parse(JsonConvert.DeserializeObject<string>(await response.Content.ReadAsStringAsync()));
        }

        [Fact]
        public async Task ScrapApi_UnknownConId_FailsWithCorsAndBlankServerHeader()
        {
            // An unknown con_id still returns status 200, but with result fail.
            var result = await PostScrap(new { con_id = "nobody" }, "http://client.example");
            Assert.Equal("fail", (string)result["result"]);
        }

        [Fact]
        public async Task ScrapApi_RelaysOtpFromSignalRClient()
        {
            var connection = new HubConnection("http://localhost:" + _web.Port);
            var hub = connection.CreateHubProxy("SignalHub");
            JObject pushed = null;
            // Answering from inside the push hands the OTP back while the server is still holding
            // the POST open.
            hub.On<JObject>("PushScrapResult", info =>
            {
                pushed = info;
                hub.Invoke("SetOTPNumber", "482910");
            });
            await connection.Start(new LongPollingTransport());
            try
            {
                // con_id is this client's SignalR ConnectionId, which routes the push here; bank
                // passes through unchanged into the pushed object.
                var result = await PostScrap(new { con_id = connection.ConnectionId, bank = "bank-a" });
                Assert.Equal("success", (string)result["result"]);
                Assert.Equal("482910", (string)result["return_value"]);
                Assert.Equal("bank-a", (string)pushed["bank"]);
                // the result is logged encrypted, as Base64, with no plain copy
                Server.WaitFor(() => Regex.IsMatch(_web.Server.Log, @"\[INFO\] [A-Za-z0-9+/]{40,}=* "));
                // The plain OTP must appear nowhere in the log text.
                Assert.DoesNotContain("482910", _web.Server.Log);
            }
            finally
            {
                connection.Stop();
            }
        }

        [Fact]
        public async Task ScrapApi_ClientThatNeverAnswers_FailsAfterAMinute()
        {
            var connection = new HubConnection("http://localhost:" + _web.Port);
            // Joins SignalHub with no handler registered, so the push is never answered.
            connection.CreateHubProxy("SignalHub");
            await connection.Start(new LongPollingTransport());
            try
            {
                // within HttpClient's 100 s timeout
                var result = await PostScrap(new { con_id = connection.ConnectionId });
                Assert.Equal("fail", (string)result["result"]);
            }
            finally
            {
                connection.Stop();
            }
        }

        [Fact]
        public async Task ClientUpdate_ServesFilesWithTheirType()
        {
            var text = await _http.GetAsync("ClientUpdate/a.txt");
            // The .txt file is served as text/plain and the .msi as application/octet-stream, and
            // a missing file gives 404.
            Assert.Equal("text/plain", text.Content.Headers.ContentType.MediaType);
            Assert.Equal("client update", await text.Content.ReadAsStringAsync());
            var msi = await _http.GetAsync("ClientUpdate/b.msi");
            Assert.Equal("application/octet-stream", msi.Content.Headers.ContentType.MediaType);
            Assert.Equal(HttpStatusCode.NotFound, (await _http.GetAsync("ClientUpdate/none.txt")).StatusCode);
        }

        [Fact]
        public void NetDivision_RunsTheUpdaterWithRemote()
        {
            // The InsideBankS.Updater program appends the time and its arguments to
            // InsideBankS.Updater.log in its own folder. This waits until the server has run it
            // from App with an argument containing /remote.
            Server.WaitFor(() => Server.ReadShared(Path.Combine(_web.Server.App, "InsideBankS.Updater.log")).Contains("/remote"));
        }
    }
}
