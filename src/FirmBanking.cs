/*
 * Reads two appSettings values and, when a program path is configured, launches that program as a
 * child process. Initialize must run before Start, because Start reads the static properties it
 * fills. An empty or missing FbInterfaceProgram makes Start do nothing, and launch failures are
 * logged rather than thrown.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;

namespace InsideBankS.FirmBanking
{
  /// <summary>
  /// 펌뱅킹 환경설정 (App.config)
  /// </summary>
  public static class FirmbankingConfigure
  {
	public static string FbInterfaceServerIp { get; private set; }
	public static string FbInterfaceProgram { get; private set; }

	public static void Initialize()
	{
	  FbInterfaceServerIp = ConfigurationManager.AppSettings["FbInterfaceServerIp"];
	  FbInterfaceProgram = ConfigurationManager.AppSettings["FbInterfaceProgram"];
	}
  }

  /// <summary>
  /// 펌뱅킹 인터페이스 프로그램 실행
  /// </summary>
  public class ProcessFirmBanking
  {
	private NLog.Logger log = InsideBankS.Server.LogManager.GetLogger<ProcessFirmBanking>();

	public void Start()
	{
	  if (String.IsNullOrEmpty(FirmbankingConfigure.FbInterfaceProgram))
		return;

	  // 절대 경로 또는 실행 파일 폴더 기준 상대 경로
	  string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, FirmbankingConfigure.FbInterfaceProgram);
	  try
	  {
		// The child starts in its own program's folder, not in this process's current directory.
		Process.Start(new ProcessStartInfo(path) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(path) });
		log.Info("펌뱅킹 인터페이스 프로그램 실행 : " + path);
	  }
	  catch (Exception ex)
	  {
		log.Error(ex, "펌뱅킹 인터페이스 프로그램 실행 에러 : " + path);
	  }
	}
  }
}
