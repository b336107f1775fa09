// Stand-in for the connector's cloud SDK: a session opens when it is given an endpoint and is
// refused without one. Nothing is sent anywhere.
namespace MConnectSDK
{
    public class MConnectSession
    {
        public bool Open(string endpoint)
        {
            return !string.IsNullOrEmpty(endpoint);
        }
    }
}
