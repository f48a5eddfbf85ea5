// Stand-in for the maker's LEO_NET_Shared library (not available here), written from its callers in FluxPose UI.
using System.Net;
using System.Net.Sockets;
using System.Text;
using LEO_NET_Shared.EndpointNetworking.EndpointConnection;
using Newtonsoft.Json;

namespace LEO_NET_Shared
{
    public static class NetworkConstants
    {
        //the first int of every request and message
        public enum MasterAdminEndpointRequestIDs
        {
            MASTER_BLIND_UI_MESSAGE,
            MASTER_DEVICE_REQUEST,
            MASTER_DEVICE_BUTTON_PRESS,
        }

        //the first int of a request that the Master passes on to a device
        public enum DeviceRequestIDs
        {
            DFU_BEGIN,
            DFU_WRITE,
            DFU_FINISH,
        }

        //the first int of a request to the Master's subscription endpoint
        public enum SubscriptionRequestIDs
        {
            SUBSCRIPTION_GET_TAGS,
            SUBSCRIPTION_SUBSCRIBE,
            SUBSCRIPTION_CLEAR,
        }
    }

    //sends a request to a device through the Master
    public interface IRemoteDeviceRequestSender
    {
        EndpointConnectionRequestResult SendDeviceRequest(uint deviceID, Span<byte> request, ref Span<byte> response, TimeSpan timeout);
    }

    //the JSON answer for the web page: success tells which of the two it is
    public class ApiResponse<T1, T2>(bool success, T1 result, T2 data)
    {
        public bool success = success;
        public T1 result = result;
        public T2 data = data;
    }

    public class ApiResponseSuccess<T1, T2>(T1 result, T2 data) : ApiResponse<T1, T2>(true, result, data)
    {
    }

    public class ApiResponseError<T1, T2>(T1 result, T2 data) : ApiResponse<T1, T2>(false, result, data)
    {
    }
}

namespace LEO_NET_Shared.MasterAdvertiserReceiver
{
    public class MasterEndpoint
    {
        public string address = "";
        public int port;
    }

    //what the Master advertises, as JSON, in each datagram
    public class MasterAdvertiserReceiverResults
    {
        public MasterEndpoint adminEndpoint = new();
        public MasterEndpoint subscriptionEndpoint = new();
    }

    public static class MasterAdvertiserReceiver
    {
        //waits for one advertisement of the Master on the UDP port
        public static MasterAdvertiserReceiverResults ListenOnce(Action<string>? log, int port, bool localhostOnly)
        {
            using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            //more than one receiver of a program may listen at once
            socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            socket.Bind(new IPEndPoint(localhostOnly ? IPAddress.Loopback : IPAddress.Any, port));
            log?.Invoke("Listening for the Master on port " + port);

            var buffer = new byte[4096];
            int length = socket.Receive(buffer);
            return JsonConvert.DeserializeObject<MasterAdvertiserReceiverResults>(Encoding.UTF8.GetString(buffer, 0, length))!;
        }
    }
}
