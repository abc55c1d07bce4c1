// Stand-in for InsideBankS.Updater.exe: appends the time and its arguments to
// InsideBankS.Updater.log in its own folder, and ends.
using System;
using System.IO;
using System.Reflection;

namespace InsideBankS.Updater
{
    internal class Program
    {
        static void Main(string[] args)
        {
            // the server starts it as folder + @"\InsideBankS.Updater.exe": under Mono that backslash must become a separator
            string folder = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location.Replace('\\', Path.DirectorySeparatorChar));
            File.AppendAllText(Path.Combine(folder, "InsideBankS.Updater.log"),
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + string.Join(" ", args) + Environment.NewLine);
        }
    }
}
