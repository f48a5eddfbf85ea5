// Stand-in for the maker's LEO_NET_Shared library (not available here), written from its callers in FluxPose UI.
using LEO_NET_Shared.EndpointNetworking.EndpointConnection;
using static LEO_NET_Shared.NetworkConstants;

namespace LEO_NET_Shared.MasterAdminClient
{
    //the program's connection to the Master's admin endpoint
    public class AdminEndpointClient : EndpointConnection
    {
        public event Action<uint>? OnDeviceButtonPress;

        public override void InternalMessageHandler(Span<byte> payload)
        {
            if (BitConverter.ToInt32(payload) == (int)MasterAdminEndpointRequestIDs.MASTER_DEVICE_BUTTON_PRESS)
            {
                OnDeviceButtonPress?.Invoke(BitConverter.ToUInt32(payload.Slice(sizeof(int))));
            }
        }

        //the Master passes the request to the device and returns its answer
        public EndpointConnectionRequestResult SendDeviceRequest(uint deviceID, Span<byte> request, ref Span<byte> response, TimeSpan timeout)
        {
            var wrapped = new byte[sizeof(int) + sizeof(uint) + request.Length];
            BitConverter.TryWriteBytes(wrapped, (int)MasterAdminEndpointRequestIDs.MASTER_DEVICE_REQUEST);
            BitConverter.TryWriteBytes(wrapped.AsSpan(sizeof(int)), deviceID);
            request.CopyTo(wrapped.AsSpan(sizeof(int) + sizeof(uint)));
            return SendRequest(wrapped, ref response, timeout);
        }
    }

    public class DFUUpgrade
    {
        public DFUUpgrade(uint deviceID, byte[] firmware, IRemoteDeviceRequestSender sender, Action<string, float> progressCallback)
        {
        }

        public bool PerformUpgrade(bool restartDevice)
        {
            return false;
        }
    }
}
