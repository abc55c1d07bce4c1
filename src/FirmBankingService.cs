/*
 * Sends firm-banking request bytes over one managed TCP connection and pairs each asynchronous
 * reply with its waiting caller. Each request is registered in _mapCommand_FB under its kid as a
 * ServiceCommandFB. SendFB transmits and blocks on that command's event, and OnConnectionEvent_FB,
 * raised by the connection manager, finds the command by the key id read from the reply stream,
 * attaches the stream and signals the waiter. A disconnect or error wakes every waiter and empties
 * the map, and IsConnected_FB follows the CONNECTED and disconnect events. The constructor
 * initialises the configuration and starts both the processing object and the manager.
 */
using FAF.Common.Profile;
using FAF.DbService.Interface;
using FAF.Service;
using FAF.Service.SignalR;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using InsideBankS.FirmBanking;
using InsideBankS.Net;
using System.Linq;

namespace InsideBankS.Server
{
  public class FirmBankingService
  {
	private NLog.Logger log = LogManager.GetLogger<FirmBankingService>();
	private ProcessFirmBanking processFirm = null;
	private InsideBankS.Net.SocketClient sockClient;
	protected InsideBankS.Net.ConnectionManager _CM_FB;

	protected bool _bIsConnected_FB = false;

	public bool IsConnected_FB
	{
	  get
	  {
		return _bIsConnected_FB;
	  }
	  set
	  {
		_bIsConnected_FB = value;
	  }
	}

	protected Dictionary<string, ServiceCommandFB> _mapCommand_FB;
	/// <summary>
	/// Seconds SendFB waits for a reply; 30 becomes a 30000 ms WaitOne.
	/// </summary>
	protected int _nTimeout_FB = 30;
	protected ushort _nReconnectTimeIntv_FB = 60000;
	protected int _nConnectTimeout_FB = 500;
	protected string _szLastErrorMessage = "";

	public int ConnectTimeout_FB
	{
	  get
	  {
		return _nConnectTimeout_FB;
	  }
	  set
	  {
		_nConnectTimeout_FB = value;
	  }
	}

	public ushort ReconnectTimeInterval_FB
	{
	  get
	  {
		return _nReconnectTimeIntv_FB;
	  }
	  set
	  {
		_nReconnectTimeIntv_FB = value;
	  }
	}

	public string LastErrorMessage
	{
	  get
	  {
		String szResult;
		lock (_szLastErrorMessage)
		{
		  szResult = _szLastErrorMessage;
		}
		return szResult;
	  }
	  set
	  {
		lock (_szLastErrorMessage)
		{
		  _szLastErrorMessage = value;
		}
	  }
	}

	public FirmBankingService()
	{
	  Initialize();
	}

	private void Initialize()
	{

	  InsideBankS.FirmBanking.FirmbankingConfigure.Initialize();

	  processFirm = new ProcessFirmBanking();
	  processFirm.Start();

	  // Module Initalize
	  try
	  {
		_mapCommand_FB = new Dictionary<string, ServiceCommandFB>();

		_CM_FB = new InsideBankS.Net.ConnectionManager();
		_CM_FB.ServerIP = InsideBankS.FirmBanking.FirmbankingConfigure.FbInterfaceServerIp;
		// The port is fixed here; only the IP comes from the firm-banking configuration.
		_CM_FB.ServerPort = 8911;
		_CM_FB.ConnectTimeout = _nConnectTimeout_FB;
		_CM_FB.ReconnectTimeInterval = _nReconnectTimeIntv_FB;
		_CM_FB.OnConnectionEventHandler += new InsideBankS.Net.ConnectionEventHandler(OnConnectionEvent_FB);
		_CM_FB.Start();
	  }
	  catch (Exception ex)
	  {
		log.Error(ex, "Interanl 서버 객체 생성 에러");
	  }
	}

	/// <summary>
	/// 서비스 매니져 시작
	/// </summary>
	/// <returns>0 - 성공, 이외 - 실패</returns>
	public int Start()
	{
	  try
	  {
		//펌배킹 접속시 Wait 하지 않음
		_CM_FB.ConnectTimeout = ConnectTimeout_FB;
		_CM_FB.ReconnectTimeInterval = ReconnectTimeInterval_FB;

		// Any non-zero return stops the manager and is reported as -3; an exception is reported as
		// -91, success as 0.
		int nRetCode_FB = _CM_FB.Start(false);

		if (nRetCode_FB != 0)
		{
		  log.Error("ServiceManager::Start() - 펌뱅킹 연결 관리자를 시작할 수 없습니다. Return Code = " + nRetCode_FB);
		  _CM_FB.Stop();
		  return -3;
		}
	  }
	  catch (Exception ex)
	  {
		_CM_FB.Stop();
		log.Error(ex, "펌뱅킹 Interanl서버 시작 에러");
		return -91;
	  }
	  return 0;
	}

	/// <summary>
	/// 서비스 매니져 정지
	/// </summary>
	public void Stop()
	{
	  try
	  {
		lock (_mapCommand_FB)
		{
		  _mapCommand_FB.Clear();
		}

		_CM_FB.Stop();
		IsConnected_FB = false;
	  }
	  catch (Exception ex)
	  {
		log.Error(ex, "펌뱅킹 Interanl서버 ");
	  }
	}


	public int Execute(string kid, byte[] msgSend, string conId, out FAF.Services.DataNew.FBDataReceiver dRecv)
	{
	  int nResult = -1;
	  // Locking on this serializes whole round trips. SendFB locks this again on the same thread,
	  // which Monitor allows, so calling ExecuteFB directly serializes only the send step.
	  lock (this)
	  {
		nResult = ExecuteFB(kid, msgSend, conId, out dRecv);
	  }
	  return nResult;
	}

	/// <summary>
	/// 펌뱅킹을 수행한다
	/// </summary>
	/// <returns></returns>
	public int ExecuteFB(string kid, byte[] msgSend, string conId, out FAF.Services.DataNew.FBDataReceiver dRecv)
	{
	  ServiceCommandFB svCmd = null;
	  int nResult = -1;

	  dRecv = null;
	  // Each failure below throws, so the catch records LastErrorMessage and returns -91: not
	  // connected, a kid that is already pending (CreateCommand_FB fails), or SendFB returning
	  // non-zero for a send error, timeout or disconnect.
	  try
	  {
		// Start() 메서드가 성공적으로 수행됐는 지 확인
		if (!IsConnected_FB)
		  throw (new Exception("ServiceManager::ExecuteFB() - 펌뱅킹서버가 연결되어있지 않습니다."));


		// Service Command 클래스 생성
		if (this.CreateCommand_FB(kid, out svCmd) != 0)
		  throw (new Exception("ServiceManager::Execute() - Command를 생성할 수 없습니다."));

		//TCP,HTTP 전문은 여기서 구분값 없음 지금은 펌뱅킹 통신만 여기에 있음

		svCmd.COMMAND_ID = kid;

		// 전문 전송, 응답 대기
		if (this.SendFB(msgSend, _nTimeout_FB, ref svCmd) != 0)
		  throw (new Exception("ServiceManager::Execute() - 전문전송 오류, 응답시간 초과 또는 이용자 취소요청."));


		string scResultCode = svCmd.SOCKET_STREAM.GetSCReturnCode();
		if ((scResultCode != null) && scResultCode == "811")
		{
		  dRecv = new FAF.Services.DataNew.FBDataReceiver(kid, svCmd.SOCKET_STREAM);
		}
		else
		{
		  dRecv = new FAF.Services.DataNew.FBDataReceiver(kid, svCmd.SOCKET_STREAM);
		}

		dRecv.CONID = conId;
		WriteLog(dRecv.ReceiveStream, dRecv.ResultFormattingMessage);
		nResult = 0;
	  }
	  catch (Exception e)
	  {
		LastErrorMessage = "전문 전송 중 오류가 발생했습니다.\n\n" + e.ToString();
		log.Error(LastErrorMessage);
		dRecv = null;
		nResult = -91;
	  }

	  return nResult;
	}

	public int SendFB(byte[] msgSend, int nTimeoutSec, ref ServiceCommandFB svCmd)
	{
	  int nRetCode;
	  try
	  {
		lock (_mapCommand_FB)
		{
		  // The lookup replaces svCmd with the instance held in the map, which is the one
		  // OnConnectionEvent_FB fills in.
		  if (!_mapCommand_FB.TryGetValue(svCmd.COMMAND_ID, out svCmd))
			throw (new Exception("FB Command ID를 찾을 수 없습니다."));
		}

		// Reset before sending so a leftover signal can't end the wait before the reply arrives.
		svCmd.ME_RESPONSE.Reset();
		lock (this)
		{
		  System.Threading.Thread.Sleep(10);
		  nRetCode = _CM_FB.Send(msgSend);

		}

		// A negative send result removes the command at once so the kid can be registered again,
		// and -1 is returned.
		if (nRetCode < 0)
		{
		  log.Error("ServiceManager::SendFB() - 전문 전송 중 오류가 발생했습니다. Return Code = " + nRetCode.ToString());
		  svCmd.SOCKET_STREAM = null;
		  lock (_mapCommand_FB)
		  {
			this._mapCommand_FB.Remove(svCmd.COMMAND_ID);
		  }
		  return -1;
		}

		try
		{
		  // The boolean result is ignored. A timeout is detected below by SOCKET_STREAM still
		  // being null, which is also what a disconnect-woken wait sees.
		  svCmd.ME_RESPONSE.WaitOne(nTimeoutSec * 1000, false);
		}
		catch (ThreadInterruptedException e)
		{
		  log.Info(e, "SendFB ThreadInterruptedException 에러");
		}
		catch (System.Threading.ThreadAbortException e1)
		{
		  log.Info(e1, "SendFB ThreadAbortException 에러");
		}
		catch (Exception e2)
		{
		  log.Info(e2, "SendFB Exception 에러");
		}

		// The command is removed on every path past the send, so a reply arriving later finds no
		// entry and is logged and dropped by OnConnectionEvent_FB.
		lock (_mapCommand_FB)
		{
		  this._mapCommand_FB.Remove(svCmd.COMMAND_ID);
		}

		if (svCmd.SOCKET_STREAM == null)
		  return -90;
	  }
	  catch (Exception e)
	  {
		log.Info(e, "SendFB Exception2 에러");
		svCmd.SOCKET_STREAM = null;
		return -91;
	  }

	  return 0;
	}


	/// <summary>
	/// Registers a new command under kid. Dictionary.Add throws on a kid that is already pending,
	/// which is returned as -91, so only one request per kid can be in flight.
	/// </summary>
	protected int CreateCommand_FB(string kid, out ServiceCommandFB svCommand)
	{
	  svCommand = null;
	  try
	  {
		lock (_mapCommand_FB)
		{
		  svCommand = new ServiceCommandFB();

		  svCommand.COMMAND_ID = kid;

		  this._mapCommand_FB.Add(svCommand.COMMAND_ID, svCommand);
		}
	  }
	  catch (Exception e)
	  {
		LastErrorMessage = "Command 생성 중 오류가 발생했습니다.\n\n" + e.ToString();
		log.Error(LastErrorMessage);
		return -91;
	  }

	  return 0;
	}

	public void OnConnectionEvent_FB(object sender, ConnectionEventArgs e)
	{
	  ServiceCommandFB svCmd = null;

	  if (e.Event == SOCKET_EVENT.STREAM)
	  {
		SocketStream ss = e.Stream;
		string szCommandID = ss.GetSCKeyID();
		// A reply without a readable key id can't be matched to a waiter and is dropped.
		if (szCommandID.Length == 0)
		{
		  log.Error("ServiceManager::OnConnectionEvent_FB() - Command ID 정보를 읽을 수 없습니다.");
		  return;
		}

		// ServiceCommand 객체를 찾아서 응답값을 통보한다.
		lock (_mapCommand_FB)
		{
		  if (!_mapCommand_FB.TryGetValue(szCommandID, out svCmd))
		  {
			log.Error("ServiceManager::OnConnectionEvent_FB() - Command ID가 올바르지 않습니다.");
			return;
		  }
		}

		// The stream is attached before Set so the woken SendFB sees it.
		svCmd.SOCKET_STREAM = ss;
		svCmd.ME_RESPONSE.Set();
	  }
	  else if (e.Event == SOCKET_EVENT.CONNECTED)
	  {
		IsConnected_FB = true;
	  }
	  else if ((e.Event == SOCKET_EVENT.DISCONNECTED) || (e.Event == SOCKET_EVENT.ERROR_RECONNECT) || (e.Event == SOCKET_EVENT.ERROR_STOP))
	  {
		this.IsConnected_FB = false;

		// 내부 서버 연결 끊김 이벤트
		lock (_mapCommand_FB)
		{
		  // Setting every event wakes all waiters with SOCKET_STREAM left null, so each SendFB
		  // returns -90 instead of waiting out its timeout.
		  foreach (string szCmdID in _mapCommand_FB.Keys)
		  {
			_mapCommand_FB[szCmdID].ME_RESPONSE.Set();
		  }

		  _mapCommand_FB.Clear();
		}
	  }

	  return;
	}

	public void WriteLog(SocketStream receiveStream, string resultFormattingMessage)
	{

	  // Logging is skipped unless AppInfo.IsDebug is true.
	  if (!AppInfo.IsDebug)
		return;

	  var sb = new System.Text.StringBuilder();

	  sb.Append(string.Format(" ******* SERVICE ID : {0} *******\n", receiveStream.GetSCServiceID()));
	  sb.Append("<ResultFormattingMessage>\n");
	  sb.Append(resultFormattingMessage + "\n");
	  sb.Append("</ResultFormattingMessage>\n");
	  sb.Append("<펌뱅킹 출력전문>\n");
	  try
	  {
		// Encoding failures are logged and the dump still closes its tags.
		sb.Append(receiveStream.GetDBlockEncodeString() + "\n");
	  }
	  catch (Exception ex)
	  {
		log.Error(ex, "펌뱅킹 로그정장 오류");
	  }
	  sb.Append("</펌뱅킹 출력전문>\n");

	  log.Debug(sb);
	}
  }
}
