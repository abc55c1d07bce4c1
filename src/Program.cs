/*
 * Starts the server unless another instance already holds the named mutex, then parks the main
 * thread forever so the process keeps running.
 */
using System;
using System.Threading;
using NLog;

namespace InsideBankS.Server
{
  internal class Program
  {
	static Mutex _hMutex;
	private static Logger log = LogManager.GetLogger<MainServer>();
	static readonly string AppMutexName = "InsideBankS.Server.SingleInstance";

	static void Main(string[] args)
	{
	  try
	  {
		if (IsAlreadyRunning(AppMutexName))
		{
		  log.Error("통신서버가 이미 실행되어 있습니다.");
		  return;
		}

		MainServer mainServer = new MainServer();
		mainServer.Start();

		Thread.Sleep(Timeout.Infinite);
	  }
	  catch (Exception ex)
	  {
		log.Error(ex, "통신서버 에러");
	  }
	}

	static bool IsAlreadyRunning(string szMutexName)
	{
	  try
	  {
		bool isCreatedNew;
		// Ownership is released at once, but the handle stays in _hMutex, keeping the named mutex
		// alive so later instances see isCreatedNew false. An exception returns false and lets
		// startup continue.
		_hMutex = new Mutex(true, szMutexName, out isCreatedNew);
		if (isCreatedNew == true)
		{
		  _hMutex.ReleaseMutex();
		}
		return !isCreatedNew;
	  }
	  catch (Exception e)
	  {
		log.Error(e, "IsAlreadyRunning 에러");
		return false;
	  }
	}
  }
}
