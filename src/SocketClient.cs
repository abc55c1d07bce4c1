using System;
using System.Net.Sockets;
using System.Text;

namespace InsideBankS.Net
{
  /// <summary>
  /// 펌뱅킹 서버와의 TCP 연결 하나
  /// </summary>
  public class SocketClient
  {
	private TcpClient _client;
	private NetworkStream _stream;

	/// <summary>
	/// 제한시간(ms) 안에 연결한다. 실패하면 예외
	/// </summary>
	public void Connect(string ip, int port, int timeout)
	{
	  _client = new TcpClient();
	  if (!_client.ConnectAsync(ip, port).Wait(timeout))
		throw new TimeoutException(String.Format("{0}:{1} 연결 시간 초과", ip, port));
	  _stream = _client.GetStream();
	}

	public int Send(byte[] data)
	{
	  _stream.Write(data, 0, data.Length);
	  return data.Length;
	}

	/// <summary>
	/// 전문 하나를 읽는다(길이 제외). 상대가 연결을 끊으면 null
	/// </summary>
	public byte[] Read()
	{
	  byte[] length = Read(SocketStream.LENGTH_SIZE);
	  return length == null ? null : Read(int.Parse(Encoding.ASCII.GetString(length)));
	}

	private byte[] Read(int length)
	{
	  var buffer = new byte[length];
	  for (int read = 0, n; read < length; read += n)
	  {
		if ((n = _stream.Read(buffer, read, length - read)) == 0)
		  return null;
	  }
	  return buffer;
	}

	public void Close()
	{
	  if (_client != null)
		_client.Close();
	}
  }
}
