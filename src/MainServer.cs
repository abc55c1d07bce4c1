/*
 * Starts the communication server. Start runs its stages in order: it may launch a thread that
 * replaces the updater executable from its .new copy, copies settings into AppInfo, and may launch
 * the updater with /remote. It then hosts SignalR and Web API over OWIN, exposes database objects
 * through .NET Remoting on a TCP channel, and may start firm banking. InitializeConfig must run
 * before RunServer, because Startup reads AppInfo.NetDivisionYn. Most stages catch and log their
 * own exceptions, so a failed stage does not stop the later ones.
 */
using Microsoft.AspNet.SignalR;
using Microsoft.Owin.Hosting;
using NLog;
using FAF.Database.Management;
using FAF.Service.SignalR;
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Security.Principal;
using System.Threading;

namespace InsideBankS.Server
{
    public class MainServer
    {
        /// <summary>
        /// Holds the OWIN host returned by WebApp.Start, and disposing it stops listening. It stays
        /// null if RunServer threw before WebApp.Start returned.
        /// </summary>
        public IDisposable webApp { get; set; }

        private Logger log = LogManager.GetLogger<MainServer>();
        /// <summary>
        /// Assigned only in RegTcpChannel and read by UnRegTcpChannel.
        /// </summary>
        private TcpChannel remoteTcpChannel;

        public MainServer()
        {
        }

        #region 서버 정보

        public void Start()
        {
            log.Info("-----------------------------------------------------");
            log.Info("통신서버 시작!");

            // InsideBankS.Updater.new 최신 파일로 InsideBankS.Updater.exe 덮어씌우기(간이용)
            #region 업데이터
            if (!AMS.Common.Application.Configuration.IsAppModeTest)
            {
                string srvUpdaterFileName = string.Empty;
                string srvUpdaterNewFileName = string.Empty;
                // CodeBase is a file URI, so unescaping its path (for example %20 becomes a space)
                // gives a usable local path, and the directory part is the executable's folder.
                UriBuilder uri = new UriBuilder(Assembly.GetEntryAssembly().CodeBase);
                string path = Path.GetDirectoryName(Uri.UnescapeDataString(uri.Path));
                srvUpdaterFileName = path + @"\InsideBankS.Updater.exe";
                srvUpdaterNewFileName = path + @"\InsideBankS.Updater.new";

                Thread thread = new Thread(new ThreadStart(() =>
                {
                    try
                    {
                        // The thread waits three seconds before comparing the two files.
                        Thread.Sleep(3000);
                        FileInfo fi = new FileInfo(srvUpdaterFileName);
                        FileInfo fi2 = new FileInfo(srvUpdaterNewFileName);
                        // The copy happens when the .new file is newer or differs in size. Equal
                        // timestamps with lengths 1000 and 1200 still trigger the overwrite.
                        if (fi.LastWriteTime < fi2.LastWriteTime || fi.Length != fi2.Length)
                            File.Copy(srvUpdaterNewFileName, srvUpdaterFileName, true);
                    }
                    catch (Exception ex)
                    {
                        // Failures here, such as a missing file making FileInfo.Length throw, go
                        // only to Trace and not to the NLog logger.
                        Trace.WriteLine(ex.ToString());
                    }
                }));
                thread.Start();
            }
            #endregion

            // This must run before the AppInfo.NetDivisionYn check below and before RunServer,
            // since both read the AppInfo values it sets.
            InitializeConfig();  //서버 정보 읽어오기

            if (AppInfo.NetDivisionYn)
            {
                ExecuteApp("InsideBankS.Updater.exe", "/remote"); // 원격 업데이트
            }

            //SignalR 서버 시작            
            RunServer();

            // The remoting channel is registered only when a port was configured. The
            // TcpChannelPort setting defaults to an empty string.
            if (!String.IsNullOrEmpty(AppInfo.TcpChannelPort))
            {
                //FAF Database Remote 서비스
                RegTcpChannel(AppInfo.TcpChannelPort);
            }

            if (Configuration.IsFirmBanking)
            {
                //펌뱅킹 서비스
                Services.FB = new FirmBankingService();
                // The running firm banking service is kept in Services.FB.
                Services.FB.Start();
            }
        }


        //SignalR 서버 시작
        private void RunServer()
        {
            try
            {
                GlobalHost.Configuration.DefaultMessageBufferSize = 100;

                StartOptions options = new StartOptions(); //포트포워딩등 외부에서 접근을 위해서는 원격서버가 반드시 "ALL" 이여야한다.

                if (!Configuration.IsNetDivision && Configuration.SignalServerSSLUse)
                { //내부망이면 내부망에 사용중인 포트, 외부망도 선언
                    options.Urls.Add("https://*:" + Configuration.SignalServerPort);
                    options.Urls.Add("http://*:" + Configuration.SignalServerPort2);
                }
                else if (Configuration.SignalServerSSLUse)
                {
                    options.Urls.Add("https://*:" + Configuration.SignalServerPort);
                }
                else
                {
                    options.Urls.Add("http://*:" + Configuration.SignalServerPort);
                }

                // WebApp.Start calls Startup.Configuration to build the pipeline before it returns
                // the host.
                webApp = WebApp.Start<Startup>(options);

                foreach (var url in options.Urls)
                {
                    log.Info("SignalR Server running on {0}", url);
                }
            }
            catch (Exception ex)
            {
                // On failure webApp keeps its previous value and Start continues with the TCP
                // channel.
                log.Error(ex, "SignalR 서비스 시작 에러\n");
            }
        }

        //FAF Database 서비스 시작 (방송 서버와 클라이언트 사이에 넘어가는 프로퍼티 모델을 저장하기 위한 실제 데이타베이스)
        protected void RegTcpChannel(string tcpChannelPort)
        {
            try
            {
                int port;
                // Non-numeric text or values outside 0–65535, such as "70000", are rejected. The
                // exception is caught below and only logged.
                if (!int.TryParse(tcpChannelPort, out port) || port < 0 || port >= 65536)
                    throw new Exception(String.Format("Tcp Channel Server가 사용할 수 없는 포트입니다.({0})\nConfig 파일에 설정된 TcpChannelPort 값을 확인해주세요.", tcpChannelPort));

                remoteTcpChannel = new TcpChannel(port);

                // Type.GetType resolves each assembly-qualified name. Singleton mode makes one
                // instance per type serve every remote client, addressed by the URIs RemoteDBO,
                // RemoteDB and RemoteFile.
                RemotingConfiguration.RegisterWellKnownServiceType(Type.GetType("FAF.Database.Management.DatabaseManager, FAF.Database"), "RemoteDBO", WellKnownObjectMode.Singleton);
                RemotingConfiguration.RegisterWellKnownServiceType(Type.GetType("FAF.Database.Management.DatabaseController, FAF.Database"), "RemoteDB", WellKnownObjectMode.Singleton);
                RemotingConfiguration.RegisterWellKnownServiceType(Type.GetType("FAF.Database.Management.FileManager, FAF.Database"), "RemoteFile", WellKnownObjectMode.Singleton);
                // The second argument passes false for ensureSecurity.
                ChannelServices.RegisterChannel(remoteTcpChannel, false);

                log.Info("TcpChannel running on tcp://*:" + tcpChannelPort);
            }
            catch (Exception ex)
            {
                log.Error(ex, "Tcp Channel Server 시작 에러\n");
            }
        }

        //FAF Database 서비스 해제
        protected void UnRegTcpChannel()
        {
            // The field is null when RegTcpChannel was never called or failed before creating the
            // channel.
            if (remoteTcpChannel != null)
                ChannelServices.UnregisterChannel(remoteTcpChannel);
            Console.WriteLine("TCP원격서버 해제");
        }

        //환경정보 초기화
        private void InitializeConfig()
        {
            try
            {
                // App settings are read only while ConfigChangeNy is not "Y". After that, calls
                // reuse the values already in Configuration.
                if (!Configuration.ConfigChangeNy.Equals("Y"))
                {
                    try
                    {
                        // ToUpper lets "y" count as well. A missing key falls back to "N", which
                        // gives false.
                        Configuration.IsDebug = GetConfiguration("IsDebug", "N").ToUpper() == "Y";
                        Configuration.TcpChannelPort = GetConfiguration("TcpChannelPort", "");
                    }
                    catch (Exception ex)
                    {
                        log.Error(ex, "환경설정 생성 에러\n");
                    }

                    Configuration.ConfigChangeNy = "Y";
                }

                // These copies into AppInfo happen on every call, even when the settings were
                // already loaded.
                AppInfo.IsDebug = Configuration.IsDebug;
                AppInfo.ServerPort = Configuration.SignalServerPort;
                AppInfo.TcpChannelPort = Configuration.TcpChannelPort;
                AppInfo.SHB_URL = Configuration.SHB_URL;
                AppInfo.NetDivisionYn = Configuration.IsNetDivision;
            }
            catch (Exception ex)
            {
                log.Error(ex, "환경설정 생성 에러\n");
            }
        }

        //프로그램 실행
        private void ExecuteApp(string fileName, string arguments)
        {
            try
            {
                UriBuilder uri = new UriBuilder(Assembly.GetEntryAssembly().CodeBase);
                ProcessStartInfo ps;
                // The program is resolved in the same folder as the entry assembly.
                string path = Path.GetDirectoryName(Uri.UnescapeDataString(uri.Path)) + @"\" + fileName;
                ps = new ProcessStartInfo();
                ps.FileName = path;
                ps.UseShellExecute = false;
                ps.CreateNoWindow = true;
                if (!IsAdministrator()) ps.Verb = "runas"; // 관리자권한으로 실행되도록
                ps.Arguments = arguments;

                // A null result from Process.Start is logged as an error instead of throwing.
                if (Process.Start(ps) == null)
                    log.Error("*프로그램 실행 중 오류가 발생했습니다.(PS is Null)\n");
            }
            catch (Exception ex)
            {
                log.Error(ex, "*프로그램 실행 중 오류가 발생했습니다.\n");
            }
        }

        // 실시간 알림
        private void PushAlarm(string msg)
        {
            // Takes the hub context from outside a hub so the server can call the dynamic client
            // method pushMessage on every connected client.
            var context = GlobalHost.ConnectionManager.GetHubContext<SignalHub>();
            context.Clients.All.pushMessage(msg); //pushMessage : 클라이언트의 메서드를 호출한다.
        }

        #endregion

        #region Etc

        //管理者権限
        public static bool IsAdministrator()
        {
            // Checks whether the current process identity is in the built-in Administrators role.
            return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
        }

        /// <summary>
        /// Returns the appSettings value for the key, or defaultValue when the key is absent. An
        /// empty value is returned as it is.
        /// </summary>
        private string GetConfiguration(string key, string defaultValue)
        {
            var obj = ConfigurationManager.AppSettings[key];
            if (obj == null)
                return defaultValue;
            return obj;
        }
        #endregion
    }
}
