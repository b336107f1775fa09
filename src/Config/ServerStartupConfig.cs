namespace Step.Config
{
    public static class ServerStartupConfig
    {
        public static string MTCFolderPath { get; set; } = "";
        public static string MTCApplicationName { get; set; } = "";
        public static string LanguagesFolderPath { get; set; } = "";
        public static string RedisConnection { get; set; } = "";
        public static string CmsConnectEndpoint { get; set; } = "";
        // Not a setting: true once MConnectSDKWrapper has opened the connector's session.
        public static bool CmsConnectReady { get; set; }
    }
}
