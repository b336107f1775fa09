using MConnectSDK;
using Step.Config;

namespace Step.CmsConnectManager
{
    /// <summary>
    /// Opens the connector's session at ServerStartupConfig.CmsConnectEndpoint, and sets
    /// ServerStartupConfig.CmsConnectReady to whether it opened.
    /// </summary>
    public class MConnectSDKWrapper
    {
        public MConnectSDKWrapper()
        {
            ServerStartupConfig.CmsConnectReady = new MConnectSession().Open(ServerStartupConfig.CmsConnectEndpoint);
        }
    }
}
