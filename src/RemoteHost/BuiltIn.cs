using System;
using System.Linq;
using System.Reflection;

namespace Normezo.Viewer.Host
{
    // Server address compiled into this build (dotnet build -p:BuiltInServer=host:port); empty by default.
    internal static class BuiltIn
    {
        public static readonly string Server = typeof(BuiltIn).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .Where(a => a.Key == "BuiltInServer").Select(a => a.Value).FirstOrDefault() ?? "";

        public static bool HasServer { get { return Server.Length > 0; } }

        public static bool IsBuiltIn(string server)
        {
            return HasServer && string.Equals(server.Trim(), Server, StringComparison.OrdinalIgnoreCase);
        }
    }
}
