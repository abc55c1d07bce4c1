using System;
using System.Threading;
using System.Management;
using NLog;
using Microsoft.CSharp.RuntimeBinder;
using Microsoft.CSharp;
using InsideBankS.Net;
using FAF.Service;
using FAF.Service.SignalR;
using Microsoft.AspNet.SignalR;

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

		System.Threading.Thread.Sleep(-1);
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
