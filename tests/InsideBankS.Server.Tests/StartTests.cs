/*
 * Starts the server with chosen AMSConfig.xml settings and checks its startup: the SignalR URLs in
 * the log, answers over HTTP, and taking TcpChannelPort over from the exe's app config. It also
 * checks the .NET Remoting objects served on that port, the logging of an out-of-range port, and
 * replacing the updater from a .new file.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Xml;
using Xunit;

namespace InsideBankS.Server.Tests
{
    public class StartTests
    {
        static StartTests()
        {
            ChannelServices.RegisterChannel(new TcpClientChannel(), false);
        }

        private static void SetAppConfigTcpChannelPort(string app, int port)
        {
            var file = Path.Combine(app, "InsideBankS.Server.exe.config");
            var doc = new XmlDocument();
            doc.Load(file);
            ((XmlElement)doc.SelectSingleNode("//add[@key='TcpChannelPort']")).SetAttribute("value", port.ToString());
            doc.Save(file);
        }

        [Fact]
        public async System.Threading.Tasks.Task Start_LogsUrlsAnswersHttpAndTakesAppConfigOverOnce()
        {
            // Uses four ports: HTTPS and HTTP for SignalR, plus two app config channel ports to
            // tell the first start apart from the restart.
            int https = Server.FreePort(), http = Server.FreePort(), first = Server.FreePort(), second = Server.FreePort();
            using (var server = new Server($"<SignalServerPort>{https}</SignalServerPort><SignalServerPort2>{http}</SignalServerPort2>", app => SetAppConfigTcpChannelPort(app, first)))
            {
                Assert.Contains("SignalR Server running on https://*:" + https, server.Log);
                Assert.Contains("SignalR Server running on http://*:" + http, server.Log);
                Assert.Equal(HttpStatusCode.NotFound, (await new HttpClient().GetAsync("http://localhost:" + http + "/")).StatusCode);
                // The given settings hold neither ConfigChangeNy nor TcpChannelPort, yet after one
                // start AMSConfig.xml holds Y and the first app config port.
                Assert.Equal("Y", server.Setting("ConfigChangeNy"));
                Assert.Equal(first.ToString(), server.Setting("TcpChannelPort"));

                server.Stop();
                SetAppConfigTcpChannelPort(server.App, second);
                server.Start();
                // After the restart it still holds first, not second: with ConfigChangeNy now Y,
                // the app config value is not taken over again.
                Assert.Equal(first.ToString(), server.Setting("TcpChannelPort"));
            }
        }

        private static string Settings(string tcpChannelPort) =>
            $"<SignalServerSSLUse>false</SignalServerSSLUse><SignalServerPort>{Server.FreePort()}</SignalServerPort><ConfigChangeNy>Y</ConfigChangeNy><TcpChannelPort>{tcpChannelPort}</TcpChannelPort>";

        [Fact]
        public void Remoting_ServesTheDatabaseObjects()
        {
            int port = Server.FreePort();
            using (var server = new Server(Settings(port.ToString())))
            {
                Server.WaitFor(() => server.Log.Contains("TcpChannel running on tcp://*:" + port));
                // ToString on each returned proxy is answered by the object served at that URI and
                // gives its type name.
                Assert.Equal("FAF.Database.Management.DatabaseManager", Activator.GetObject(typeof(MarshalByRefObject), $"tcp://localhost:{port}/RemoteDBO").ToString());
                Assert.Equal("FAF.Database.Management.DatabaseController", Activator.GetObject(typeof(MarshalByRefObject), $"tcp://localhost:{port}/RemoteDB").ToString());
                Assert.Equal("FAF.Database.Management.FileManager", Activator.GetObject(typeof(MarshalByRefObject), $"tcp://localhost:{port}/RemoteFile").ToString());
            }
        }

        [Fact]
        public void Remoting_BadPortIsLoggedAndNothingListens()
        {
            // 70000 is above 65535, the largest TCP port, so the channel cannot open.
            using (var server = new Server(Settings("70000")))
            {
                Server.WaitFor(() => server.Log.Contains("Tcp Channel Server 시작 에러"));
                Assert.Contains("(70000)", server.Log);
                Assert.DoesNotContain("TcpChannel running", server.Log);
            }
        }

        [Fact]
        public void Updater_IsReplacedByANewerNewFile()
        {
            using (var server = new Server(Settings(""), app => File.WriteAllText(Path.Combine(app, "InsideBankS.Updater.new"), "new updater")))
            {
                var updater = Path.Combine(server.App, "InsideBankS.Updater.exe");
                // Waits up to 15 s for the exe's content to become the text written to
                // InsideBankS.Updater.new.
                Server.WaitFor(() => Server.ReadShared(updater) == "new updater", 15);
            }
        }
    }
}
