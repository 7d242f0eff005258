namespace LanSniffer
{
    internal static class AppInfo
    {
        public const string Title = "局域网抓包分析工具";
        public const string Version = "Ver1.0";
        public const string Company = "示例软件工作室";
        public const string FullTitle = "局域网抓包分析工具Ver1.0 - By：示例软件工作室";
        /// <summary>
        /// The %LOCALAPPDATA% token is stored unexpanded and must be expanded before use as a path.
        /// </summary>
        public const string LogDirectory = @"%LOCALAPPDATA%\LanSniffer";
    }
}
