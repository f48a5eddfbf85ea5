// Stand-in for the maker's LEO_NET_Shared library (not available here), written from its callers in FluxPose UI.
using System.Collections.Concurrent;
using System.Text;
using LEO_NET_Shared.EndpointNetworking.EndpointConnection;
using Newtonsoft.Json;
using static LEO_NET_Shared.NetworkConstants;

namespace LEO_NET_Shared.SubscriptionClient
{
    public enum SubscriptionCallbackMode
    {
        AsynchronousFromThreadPool,
        SynchronousFromUpdateThread,
    }

    //the connection to the Master's subscription endpoint, which sends each subscribed value as "name\njson" at once and on every change
    public class SubscriptionClient : EndpointConnection
    {
        readonly Action<string> log;
        readonly Action<string> errorLog;
        readonly SubscriptionCallbackMode defaultCallbackMode;
        Dictionary<string, string[]> tagsOfSubscriptions = new();
        readonly ConcurrentDictionary<string, (Action<string, string> callback, SubscriptionCallbackMode callbackMode, bool logUpdates)> subscriptions = new();

        public SubscriptionClient(Action<string> log, Action<string> errorLog, SubscriptionCallbackMode defaultCallbackMode, int bufferSize) : base(bufferSize)
        {
            this.log = log;
            this.errorLog = errorLog;
            this.defaultCallbackMode = defaultCallbackMode;
        }

        string? Request(SubscriptionRequestIDs requestID, byte[] data)
        {
            byte[] request = [.. BitConverter.GetBytes((int)requestID), .. data];
            Span<byte> response = new byte[RESPONSE_BUFFER_SIZE];
            var result = SendRequest(request, ref response, TimeSpan.FromSeconds(3));
            if (result != EndpointConnectionRequestResult.Success)
            {
                errorLog($"Subscription request {requestID} failed: {result} {Encoding.UTF8.GetString(response)}");
                return null;
            }
            return Encoding.UTF8.GetString(response);
        }

        //asks the server for its subscriptions and their tags, and keeps the answer
        public void GetTags()
        {
            string? answer = Request(SubscriptionRequestIDs.SUBSCRIPTION_GET_TAGS, []);
            if (answer != null)
            {
                tagsOfSubscriptions = JsonConvert.DeserializeObject<Dictionary<string, string[]>>(answer)!;
            }
        }

        public string[] GetSubscriptionsWithTag(string tag)
        {
            return tagsOfSubscriptions.Where(subscription => subscription.Value.Contains(tag)).Select(subscription => subscription.Key).ToArray();
        }

        public void SubscribeAsJSON(string name, Action<string, string> callback, bool skipInitialValue, SubscriptionCallbackMode? callbackMode, bool logUpdates)
        {
            subscriptions[name] = (callback, callbackMode ?? defaultCallbackMode, logUpdates);
            if (Request(SubscriptionRequestIDs.SUBSCRIPTION_SUBSCRIBE, [(byte)(skipInitialValue ? 1 : 0), .. Encoding.UTF8.GetBytes(name)]) == null)
            {
                subscriptions.TryRemove(name, out _);
            }
        }

        public void ClearSubscriptions()
        {
            subscriptions.Clear();
            Request(SubscriptionRequestIDs.SUBSCRIPTION_CLEAR, []);
        }

        public override void InternalMessageHandler(Span<byte> payload)
        {
            string[] update = Encoding.UTF8.GetString(payload).Split('\n', 2);
            if (subscriptions.TryGetValue(update[0], out var subscription))
            {
                if (subscription.logUpdates)
                {
                    log($"Subscription update {update[0]}: {update[1]}");
                }
                if (subscription.callbackMode == SubscriptionCallbackMode.SynchronousFromUpdateThread)
                {
                    subscription.callback(update[0], update[1]);
                }
                else
                {
                    ThreadPool.QueueUserWorkItem(_ => subscription.callback(update[0], update[1]));
                }
            }
        }
    }
}
