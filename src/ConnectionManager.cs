/*
 * Keeps one TCP session to the server alive on a background thread and reports it through
 * OnConnectionEventHandler, whose handlers run on that thread. Start launches Run, which connects,
 * raises CONNECTED, then raises STREAM for each message SocketClient.Read returns. When the
 * session ends, Run raises DISCONNECTED and retries after ReconnectTimeInterval until Stop sets
 * _stop. A failed connect raises ERROR_RECONNECT. _stop is also the lock held when _thread and
 * _client are swapped.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading;

namespace InsideBankS.Net
{
  public enum SOCKET_EVENT { CONNECTED, DISCONNECTED, STREAM, ERROR_RECONNECT, ERROR_STOP }

  public class ConnectionEventArgs : EventArgs
  {
	public SOCKET_EVENT Event { get; private set; }
	public SocketStream Stream { get; private set; }

	public ConnectionEventArgs(SOCKET_EVENT evt, SocketStream stream = null)
	{
	  Event = evt;
	  Stream = stream;
	}
  }

  public delegate void ConnectionEventHandler(object sender, ConnectionEventArgs e);

  /// <summary>
  /// 서버 연결 관리자 : 백그라운드 스레드가 연결하고, 받은 전문을 이벤트로 알리며, 끊기면 ReconnectTimeInterval(ms)마다 다시 연결한다.
  /// </summary>
  public class ConnectionManager
  {
	private NLog.Logger log = InsideBankS.Server.LogManager.GetLogger<ConnectionManager>();
	private readonly ManualResetEvent _stop = new ManualResetEvent(false);
	private ManualResetEvent _firstTry;
	private Thread _thread;
	private SocketClient _client;

	public string ServerIP { get; set; }
	public int ServerPort { get; set; }
	public int ConnectTimeout { get; set; }
	public int ReconnectTimeInterval { get; set; }

	public event ConnectionEventHandler OnConnectionEventHandler;

	public int Start()
	{
	  return Start(true);
	}

	/// <param name="bWait">첫 연결 시도를 ConnectTimeout까지 기다린다</param>
	/// <returns>0 - 성공</returns>
	public int Start(bool bWait)
	{
	  lock (_stop)
	  {
		if (_thread == null)
		{
		  _stop.Reset();
		  // A fresh gate for each started thread. Run sets it after its first connect attempt,
		  // whether that attempt succeeds or fails, and bWait waits on it.
		  _firstTry = new ManualResetEvent(false);
		  _thread = new Thread(Run) { IsBackground = true };
		  _thread.Start();
		}
	  }
	  if (bWait)
		_firstTry.WaitOne(ConnectTimeout);
	  return 0;
	}

	public void Stop()
	{
	  Thread thread;
	  lock (_stop)
	  {
		thread = _thread;
		_thread = null;
		// Setting _stop and closing the client under the lock makes a blocked Read in Run end. Run
		// checks _stop under the same lock before publishing a new client, so a client connected
		// after Stop is closed instead of kept.
		_stop.Set();
		if (_client != null)
		  _client.Close();
	  }
	  if (thread != null)
		thread.Join();
	}

	/// <returns>보낸 바이트 수, 연결되어 있지 않으면 -1, 전송 오류는 -2</returns>
	public int Send(byte[] message)
	{
	  SocketClient client = _client;
	  if (client == null)
		return -1;
	  try
	  {
		// Frames the message with its length as four ASCII digits: a 12-byte message goes out as
		// "0012" followed by the 12 bytes.
		return client.Send(Encoding.ASCII.GetBytes(message.Length.ToString("D4")).Concat(message).ToArray());
	  }
	  catch (Exception ex)
	  {
		log.Error(ex, "전문 전송 에러");
		return -2;
	  }
	}

	private void Raise(SOCKET_EVENT evt, SocketStream stream = null)
	{
	  ConnectionEventHandler handler = OnConnectionEventHandler;
	  if (handler != null)
		handler(this, new ConnectionEventArgs(evt, stream));
	}

	private void Run()
	{
	  do
	  {
		var client = new SocketClient();
		try
		{
		  client.Connect(ServerIP, ServerPort, ConnectTimeout);
		}
		catch (Exception ex)
		{
		  client.Close();
		  log.Error("서버 연결 실패 {0}:{1} - {2}", ServerIP, ServerPort, ex.GetBaseException().Message);
		  Raise(SOCKET_EVENT.ERROR_RECONNECT);
		  _firstTry.Set();
		  // continue jumps to the while condition, so a failed attempt also waits
		  // ReconnectTimeInterval and ends the loop once _stop is set.
		  continue;
		}

		lock (_stop)
		{
		  if (_stop.WaitOne(0))
		  {
			client.Close();
			break;
		  }
		  _client = client;
		}
		log.Info("서버 연결 {0}:{1}", ServerIP, ServerPort);
		Raise(SOCKET_EVENT.CONNECTED);
		_firstTry.Set();

		try
		{
		  byte[] message;
		  while ((message = client.Read()) != null)
			Raise(SOCKET_EVENT.STREAM, new SocketStream(message));
		}
		catch (Exception ex)
		{
		  if (!_stop.WaitOne(0)) // Stop()이 연결을 닫은 것이 아니면
			log.Error(ex, "전문 수신 에러");
		}

		lock (_stop)
		{
		  _client = null;
		  client.Close();
		}
		log.Info("서버 연결 끊김 {0}:{1}", ServerIP, ServerPort);
		Raise(SOCKET_EVENT.DISCONNECTED);
	  }
	  while (!_stop.WaitOne(ReconnectTimeInterval));
	}
  }
}
