/*
 * Holds one pending firm-banking request. COMMAND_ID keys it in FirmBankingService's command map,
 * and ME_RESPONSE starts unsignalled and is set when a reply or disconnect arrives. SOCKET_STREAM
 * carries the reply or stays null. Each property wraps a public field, so either can be used.
 */
using InsideBankS.Net;
using FAF.Service;
using System.Threading;
using InsideBankS.FirmBanking;

namespace InsideBankS.Server
{
  public class ServiceCommandFB
  {
	public string COMMAND_ID
	{
	  get { return _szCmdID; }
	  set { _szCmdID = value; }
	}

	public System.Threading.ManualResetEvent ME_RESPONSE
	{
	  get { return _meResponse; }
	  set { _meResponse = value; }
	}

	public InsideBankS.Net.SocketStream SOCKET_STREAM
	{
	  get { return _sockStream; }
	  set { _sockStream = value; }
	}

	public object RESULT_OBJECT
	{
	  get { return _ResultObject; }
	  set { _ResultObject = value; }
	}
	public string RESULT_STREAM
	{
	  get { return _ResultStream; }
	  set { _ResultStream = value; }
	}

	public string _szCmdID;
	public ManualResetEvent _meResponse;
	public InsideBankS.Net.SocketStream _sockStream;
	public object _ResultObject;

	public string _ResultStream;

	public ServiceCommandFB()
	{
	  COMMAND_ID = "";

	  ME_RESPONSE = new System.Threading.ManualResetEvent(false);
	  SOCKET_STREAM = null;

	  _ResultObject = null;
	  RESULT_STREAM = null;
	}
  }
}
