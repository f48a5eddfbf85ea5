// Stand-in for the maker's LEO_NET_Shared library (not available here), written from its callers in FluxPose UI.
using LEO_NET_Shared.EndpointNetworking.EndpointConnection;

namespace LEO_NET_Shared.SubscriptionClient
{
    public enum SubscriptionCallbackMode
    {
        AsynchronousFromThreadPool,
        SynchronousFromUpdateThread,
    }

    public class SubscriptionClient : EndpointConnection
    {
        public SubscriptionClient(Action<string> log, Action<string> errorLog, SubscriptionCallbackMode defaultCallbackMode, int bufferSize) : base(bufferSize)
        {
        }

        public void GetTags()
        {
        }

        public string[] GetSubscriptionsWithTag(string tag)
        {
            return Array.Empty<string>();
        }

        public void SubscribeAsJSON(string name, Action<string, string> callback, bool skipInitialValue, SubscriptionCallbackMode? callbackMode, bool logUpdates)
        {
        }

        public void ClearSubscriptions()
        {
        }
    }
}
