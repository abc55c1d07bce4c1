// Stand-in for the maker's FAF.Database library (the types the server publishes over .NET Remoting)
// and AMS.Common's application mode flag.
using System;

namespace FAF.Database.Management
{
    public class DatabaseManager : MarshalByRefObject { }

    public class DatabaseController : MarshalByRefObject { }

    public class FileManager : MarshalByRefObject { }
}

namespace AMS.Common.Application
{
    public static class Configuration
    {
        public static bool IsAppModeTest { get; set; }
    }
}
