/*
 * Runs a copy of the built InsideBankS.Server.exe inside a fresh temp Root. The constructor copies
 * the build folder's files into Root/app, writes Root/Config/AMSConfig.xml around the given
 * SERVICE settings, lets prepare edit the app folder, then starts the process and waits for its
 * SignalR line in the log. Static helpers start processes, read files the server holds open, pick
 * ports and poll conditions.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml;
using Xunit;

namespace InsideBankS.Server.Tests
{
    /// <summary>
    /// The built server exe, run as a process from a copy in a temp folder with its own ../Config/AMSConfig.xml.
    /// </summary>
    public sealed class Server : IDisposable
    {
        /// <summary>
        /// Maps the test output folder to the matching one under src, e.g.
        /// .../tests/InsideBankS.Server.Tests/bin/Debug/ becomes .../src/bin/Debug/.
        /// </summary>
        public static readonly string BuildDir = AppDomain.CurrentDomain.BaseDirectory.Replace(Path.Combine("tests", "InsideBankS.Server.Tests"), "src");
        public readonly string Root = Path.Combine(Path.GetTempPath(), "InsideBankS." + Guid.NewGuid().ToString("N"));
        private Process _process;

        public Server(string settings, Action<string> prepare = null)
        {
            Directory.CreateDirectory(App);
            // Copies only top-level files, not subfolders of the build folder.
            foreach (var file in Directory.GetFiles(BuildDir))
                File.Copy(file, Path.Combine(App, Path.GetFileName(file)));
            Directory.CreateDirectory(Path.Combine(Root, "Config"));
            File.WriteAllText(Path.Combine(Root, "Config", "AMSConfig.xml"), "<profile><SERVICE>" + settings + "</SERVICE></profile>");
            prepare?.Invoke(App);
            Start();
        }

        public string App => Path.Combine(Root, "app");

        public string Log => ReadShared(Path.Combine(App, "Log", "InsideBank.log"));

        public static Process Run(string exe, string workingDirectory)
        {
            var mono = Type.GetType("Mono.Runtime") != null;
            // Under Mono the exe path is passed quoted to mono; otherwise the exe runs directly
            // with no arguments.
            var start = new ProcessStartInfo(mono ? "mono" : exe, mono ? "\"" + exe + "\"" : "") { UseShellExecute = false, WorkingDirectory = workingDirectory };
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            return Process.Start(start);
        }

        public void Start()
        {
            _process = Run(Path.Combine(App, "InsideBankS.Server.exe"), App);
            WaitFor(() => Log.Contains("SignalR Server running on"));
        }

        public void Stop()
        {
            _process.Kill();
            _process.WaitForExit();
            // Deleting the log makes the next Start wait for a fresh SignalR line instead of
            // matching the previous run's.
            File.Delete(Path.Combine(App, "Log", "InsideBank.log"));
        }

        public string Setting(string entry)
        {
            var doc = new XmlDocument();
            doc.LoadXml(ReadShared(Path.Combine(Root, "Config", "AMSConfig.xml")));
            // Gives null when the SERVICE element has no such entry.
            return doc.DocumentElement["SERVICE"][entry]?.InnerText;
        }

        public void Dispose()
        {
            Stop();
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }

        public static string ReadShared(string path)
        {
            if (!File.Exists(path))
                return "";
            // FileShare ReadWrite and Delete let this read while the server still has the file
            // open; a missing file gives "", so polled conditions return false instead of
            // throwing.
            using (var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)))
                return reader.ReadToEnd();
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // Port 0 makes the system choose a port; stopping the listener leaves it free for the
            // caller.
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static void WaitFor(Func<bool> condition, int seconds = 30)
        {
            var until = DateTime.Now.AddSeconds(seconds);
            while (!condition() && DateTime.Now < until)
                Thread.Sleep(100);
            // Asserts once more after the deadline, so a timeout shows up as a failed assertion.
            Assert.True(condition());
        }
    }
}
