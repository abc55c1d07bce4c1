/*
 * Exercises FirmBankingService against a TCP peer on the fixed port 8911. The peer is either
 * FbInterfaceServer.exe from the build folder or an in-test TcpListener that closes the connection
 * or stays silent. Each Execute test calls Start, sends a request built by Message, checks the
 * result code, the reply and the time taken, and then calls Stop. The last test checks how
 * SocketStream splits a message into trimmed fields.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using FAF.Services.DataNew;
using InsideBankS.Net;
using Xunit;

namespace InsideBankS.Server.Tests
{
    /// <summary>
    /// FirmBankingService as MainServer makes it; the interface server's port 8911 is fixed, so these run one at a time.
    /// </summary>
    public class FirmBankingTests
    {
        /// <summary>
        /// Lays out the request in EUC-KR as a 4-character service ID, the key ID padded to 20
        /// characters, a 3-space return code and then the D-block. For "KID0000005" the key field
        /// is that 10-character ID plus 10 spaces, so the D-block starts at byte 27.
        /// </summary>
        private static byte[] Message(string kid, string dBlock) => SocketStream.EUCKR.GetBytes("0100" + kid.PadRight(20) + "   " + dBlock);

        [Fact]
        public void Execute_GetsTheReplyOfItsKeyId()
        {
            // Runs FbInterfaceServer.exe from the build folder as its working directory; the
            // finally block kills it so that port 8911 is free for the next test.
            var standIn = Server.Run(Path.Combine(Server.BuildDir, "FbInterfaceServer.exe"), Server.BuildDir);
            try
            {
                // Polls until a connection to 8911 succeeds, showing the process listens before
                // the service starts; a SocketException means it is not listening yet.
                Server.WaitFor(() =>
                {
                    try { new TcpClient("127.0.0.1", 8911).Close(); return true; }
                    catch (SocketException) { return false; }
                });
                var fb = new FirmBankingService();
                Assert.Equal(0, fb.Start());
                // a reply is lost when it comes before the wait is armed: then Execute would wait out its timeout
                for (int i = 0; i < 50; i++)
                {
                    // Each round uses its own key ID (i = 7 gives KID0000007), so a reply matched
                    // to the wrong request fails the key ID check.
                    string kid = "KID" + i.ToString("D7");
                    string dBlock = "출금 " + i, conId = "con-" + i;
                    FBDataReceiver reply = null;
                    // Runs Execute on a task so that a hang fails the 5-second Wait instead of
                    // stalling the test; the out value lands in the captured local.
                    var execute = Task.Run(() => fb.Execute(kid, Message(kid, dBlock), conId, out reply));
                    Assert.True(execute.Wait(5000));
                    Assert.Equal(0, execute.Result);
                    Assert.Equal(kid, reply.ReceiveStream.GetSCKeyID());
                    Assert.Equal("000", reply.ReceiveStream.GetSCReturnCode());
                    Assert.Equal(dBlock, reply.ReceiveStream.GetDBlockEncodeString());
                    Assert.Equal(conId, reply.CONID);
                }
                fb.Stop();
            }
            finally
            {
                standIn.Kill();
                standIn.WaitForExit();
            }
        }

        [Fact]
        public void Execute_NotConnected_Returns91()
        {
            // Nothing listens on 8911 here, so the service has no connection when Execute runs.
            var fb = new FirmBankingService();
            fb.Start();
            FBDataReceiver reply;
            Assert.Equal(-91, fb.Execute("KID0000003", Message("KID0000003", ""), "con-3", out reply));
            fb.Stop();
            // Checked after Stop: the failed Execute left reply null and put the Korean
            // not-connected text in LastErrorMessage.
            Assert.Null(reply);
            Assert.Contains("펌뱅킹서버가 연결되어있지 않습니다", fb.LastErrorMessage);
        }

        [Fact]
        public void Execute_PeerClosesWhileWaiting_ReturnsAtOnce()
        {
            var listener = new TcpListener(IPAddress.Loopback, 8911);
            listener.Start();
            // the peer reads the request and closes without a reply
            var peer = Task.Run(() =>
            {
                // Reads up to 64 bytes of the request, then disposing the client closes the
                // connection without any reply.
                using (var client = listener.AcceptTcpClient())
                    client.GetStream().Read(new byte[64], 0, 64);
            });
            try
            {
                var fb = new FirmBankingService();
                fb.Start();
                var watch = Stopwatch.StartNew();
                FBDataReceiver reply;
                Assert.Equal(-91, fb.Execute("KID0000004", Message("KID0000004", "이체"), "con-4", out reply));
                // Ten seconds is well below the 60 s the silent-peer test allows, so the -91 here
                // has to come from the closed connection, not from the response timeout.
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(10));
                fb.Stop();
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public void Execute_NoReply_FailsAfterTheResponseTimeout()
        {
            var listener = new TcpListener(IPAddress.Loopback, 8911);
            listener.Start();
            // the peer keeps the connection and never replies
            var peer = listener.AcceptTcpClientAsync();
            try
            {
                var fb = new FirmBankingService();
                fb.Start();
                FBDataReceiver reply = null;
                var execute = Task.Run(() => fb.Execute("KID0000006", Message("KID0000006", "이체"), "con-6", out reply));
                Assert.True(execute.Wait(60000));
                Assert.Equal(-91, execute.Result);
                fb.Stop();
            }
            finally
            {
                // Result blocks until the service has connected; the held connection is then
                // closed.
                peer.Result.Close();
                listener.Stop();
            }
        }

        [Fact]
        public void SocketStream_ReadsTrimmedFieldsAndNoneFromAShortMessage()
        {
            var stream = new SocketStream(Message("KID0000005", "본문"));
            Assert.Equal("0100", stream.GetSCServiceID());
            Assert.Equal("KID0000005", stream.GetSCKeyID());
            Assert.Equal("", stream.GetSCReturnCode());
            Assert.Equal("본문", stream.GetDBlockEncodeString());
            // A 7-byte message is too short for the 20-byte key field, so the key ID reads as
            // empty instead of throwing.
            Assert.Equal("", new SocketStream(SocketStream.EUCKR.GetBytes("0100KID")).GetSCKeyID());
        }
    }
}
