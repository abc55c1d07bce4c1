// Stand-in for the firm-banking interface server (the bank side is not rebuilt here).
// Listens on port 8911 of this machine; each message (4 ASCII digits of length, then service ID(4),
// key ID(20), return code(3) and the D block) is answered with the same service ID and key ID,
// return code 000 and the request's D block.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace FbInterfaceServer
{
    internal class Program
    {
        static void Main(string[] args)
        {
            var listener = new TcpListener(IPAddress.Loopback, 8911);
            listener.Start();
            Console.WriteLine("펌뱅킹 인터페이스 서버(대체) 시작 : 8911");
            while (true)
            {
                var client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        static void Serve(TcpClient client)
        {
            try
            {
                using (client)
                {
                    var stream = client.GetStream();
                    byte[] request;
                    while ((request = Read(stream, 4)) != null && (request = Read(stream, int.Parse(Encoding.ASCII.GetString(request)))) != null)
                    {
                        var reply = request.Take(24).Concat(Encoding.ASCII.GetBytes("000")).Concat(request.Skip(27)).ToArray();
                        var message = Encoding.ASCII.GetBytes(reply.Length.ToString("D4")).Concat(reply).ToArray();
                        stream.Write(message, 0, message.Length);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        static byte[] Read(Stream stream, int length)
        {
            var buffer = new byte[length];
            for (int read = 0, n; read < length; read += n)
                if ((n = stream.Read(buffer, read, length - read)) == 0)
                    return null;
            return buffer;
        }
    }
}
