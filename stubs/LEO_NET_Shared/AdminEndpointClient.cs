// Stand-in for the maker's LEO_NET_Shared library (not available here), written from its callers in FluxPose UI.
using System.Security.Cryptography;
using System.Text;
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

    //uploads firmware to a device through the Master: the size, the chunks, then the device checks size and SHA-256
    public class DFUUpgrade
    {
        const int CHUNK_SIZE = 4096;

        readonly uint deviceID;
        readonly byte[] firmware;
        readonly IRemoteDeviceRequestSender sender;
        readonly Action<string, float> progressCallback;

        public DFUUpgrade(uint deviceID, byte[] firmware, IRemoteDeviceRequestSender sender, Action<string, float> progressCallback)
        {
            this.deviceID = deviceID;
            this.firmware = firmware;
            this.sender = sender;
            this.progressCallback = progressCallback;
        }

        //true only when the device has confirmed the whole firmware
        public bool PerformUpgrade(bool restartDevice)
        {
            progressCallback("Starting", 0);
            if (!SendToDevice(DeviceRequestIDs.DFU_BEGIN, BitConverter.GetBytes(firmware.Length)))
            {
                return false;
            }
            for (int offset = 0; offset < firmware.Length; offset += CHUNK_SIZE)
            {
                var chunk = firmware.AsSpan(offset, Math.Min(CHUNK_SIZE, firmware.Length - offset));
                if (!SendToDevice(DeviceRequestIDs.DFU_WRITE, [.. BitConverter.GetBytes(offset), .. chunk]))
                {
                    return false;
                }
                progressCallback("Uploading", (float)(offset + chunk.Length) / firmware.Length);
            }
            progressCallback("Verifying", 1);
            return SendToDevice(DeviceRequestIDs.DFU_FINISH, [.. BitConverter.GetBytes(firmware.Length), .. SHA256.HashData(firmware), (byte)(restartDevice ? 1 : 0)]);
        }

        bool SendToDevice(DeviceRequestIDs requestID, byte[] data)
        {
            byte[] request = [.. BitConverter.GetBytes((int)requestID), .. data];
            Span<byte> response = new byte[1024];
            var result = sender.SendDeviceRequest(deviceID, request, ref response, TimeSpan.FromSeconds(5));
            if (result != EndpointConnectionRequestResult.Success)
            {
                Console.WriteLine($"DFU {requestID} for device {deviceID}: {result} {Encoding.UTF8.GetString(response)}");
            }
            return result == EndpointConnectionRequestResult.Success;
        }
    }
}
