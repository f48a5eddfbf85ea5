/*
 * A SignalR hub that passes data from one shared subscription client on to browser clients.
 * StartSubscriberKeepAlive creates that static client and starts a background loop. Once a second,
 * the loop checks whether the client is connected and, if it is not, starts it against the
 * subscription endpoint from the master advertiser receiver. The hub methods forward to the static
 * client, so StartSubscriberKeepAlive must run before any of them is called. SubscribeToDevice
 * sends each update to every connected client.
 */
using LEO_NET_Shared;
using LEO_NET_Shared.EndpointNetworking.EndpointConnection;
using LEO_NET_Shared.SubscriptionClient;
using Microsoft.AspNetCore.SignalR;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Text.Json;
using System.Threading.Tasks;

namespace FluxPose_UI
{
    public class SubscriptionHub : Hub
    {
        /// <summary>
        /// Static because SignalR creates a new hub instance for each call, and all of them must
        /// share one connection.
        /// </summary>
        public static SubscriptionClient subscriptionClient;
        private IHubContext<SubscriptionHub> _hubContext;

        // Constructor to inject IHubContext for sending messages
        public SubscriptionHub(IHubContext<SubscriptionHub> hubContext)
        {
            _hubContext = hubContext;
        }

        public static void StartSubscriberKeepAlive()
        {

            // The client is replaced every time this runs, so calling it twice would leave the
            // first loop's client orphaned only if another loop were started with it.
            subscriptionClient = new SubscriptionClient(Console.WriteLine, Console.WriteLine, SubscriptionCallbackMode.AsynchronousFromThreadPool, 32768);

            Task.Run(async () =>
                {
                    // The loop never exits. The catch below keeps one failed discovery or connect
                    // from ending reconnection for good.
                    while (true)
                    {
                        try
                        {
                            if (!subscriptionClient.isConnected)
                            {
                                bool localHostOnly = StaticData.UISettingsCurrent.ListenOnlyOnLocalhost;
                                LEO_NET_Shared.MasterAdvertiserReceiver.MasterAdvertiserReceiverResults result = LEO_NET_Shared.MasterAdvertiserReceiver.MasterAdvertiserReceiver.ListenOnce(null, 6962, localHostOnly);
                                Console.WriteLine($"Subscription server found at {result.subscriptionEndpoint.address}:{result.subscriptionEndpoint.port}");

                                {
                                    subscriptionClient.Start(result.subscriptionEndpoint.address, result.subscriptionEndpoint.port);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine("Error in StartSubscriberKeepAlive: " + ex.Message);
                        }

                        // Runs after both success and failure, so retries happen at most about
                        // once per second.
                        await Task.Delay(1000);
                    }
                });
        }

        public string[] GetSubscriptionsWithTag(string tag)
        {
            return subscriptionClient.GetSubscriptionsWithTag(tag);
        }

        public bool IsSubscriptionServerConnected()
        {
            return subscriptionClient.isConnected;
        }

        public void ClearSubscriptions()
        {
            subscriptionClient.ClearSubscriptions();
        }

        public void GetTags()
        {
            subscriptionClient.GetTags();
        }

        public void SubscribeToDevice(string tag)
        {
            // The callback is registered with the subscription client and outlives this hub
            // invocation.
            subscriptionClient.SubscribeAsJSON(tag, (subscriptionName, jsonData) =>
            {
                // Uses the injected hub context because the hub instance that registered the
                // subscription is gone by the time updates arrive.
                _hubContext.Clients.All.SendAsync("SubscriptionUpdate", subscriptionName, jsonData);
            }, false, SubscriptionCallbackMode.SynchronousFromUpdateThread, false);

        }
    }
}
