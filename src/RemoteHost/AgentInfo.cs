using System.Drawing;

namespace Normezo.Viewer.Host
{
    internal static class AgentInfo
    {
        private static Icon appIcon;

        /// <summary>Ikon program (ikon milik exe ini sendiri).</summary>
        public static Icon AppIcon
        {
            get { return appIcon ?? (appIcon = Icon.ExtractAssociatedIcon(typeof(AgentInfo).Assembly.Location)); }
        }
    }
}
