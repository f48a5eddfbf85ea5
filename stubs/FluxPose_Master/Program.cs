// Stand-in for the FluxPose Master (not available here): a plain console program, not the real Master.
// It advertises its endpoints every second to 127.0.0.1:6962, answers the UI's requests and subscriptions from
// two stand-in devices (IDs 1 and 2), and takes "press N" on its standard input as a button press on device N.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using LEO_NET_Shared.EndpointNetworking.EndpointConnection;
using LEO_NET_Shared.MasterAdvertiserReceiver;
using Newtonsoft.Json;
using static LEO_NET_Shared.NetworkConstants;

namespace FluxPose_Master
{
    class Device
    {
        public uint ID;
        public byte[] firmware = Array.Empty<byte>();
        public int buttonPresses;
        public string Name => "device/" + ID;

        public string ToJson()
        {
            return JsonConvert.SerializeObject(new { ID, firmwareSize = firmware.Length, firmwareSHA256 = Convert.ToHexString(SHA256.HashData(firmware)), buttonPresses });
        }

        byte[] received = Array.Empty<byte>();

        //a firmware upload: its size, the chunks, then the check of size and SHA-256
        public (EndpointConnectionRequestResult, string) HandleRequest(Span<byte> request)
        {
            var data = request.Slice(sizeof(int));
            var requestID = (DeviceRequestIDs)BitConverter.ToInt32(request);
            if (requestID == DeviceRequestIDs.DFU_BEGIN)
            {
                received = new byte[BitConverter.ToInt32(data)];
            }
            else if (requestID == DeviceRequestIDs.DFU_WRITE)
            {
                int offset = BitConverter.ToInt32(data);
                if (offset + data.Length - sizeof(int) > received.Length)
                {
                    return (EndpointConnectionRequestResult.Failed, "Chunk past the firmware's size");
                }
                data.Slice(sizeof(int)).CopyTo(received.AsSpan(offset));
            }
            else if (requestID == DeviceRequestIDs.DFU_FINISH)
            {
                if (BitConverter.ToInt32(data) != received.Length || !data.Slice(sizeof(int), 32).SequenceEqual(SHA256.HashData(received)))
                {
                    return (EndpointConnectionRequestResult.Failed, "Size or checksum does not match");
                }
                firmware = received;
                Program.Publish(this);
                Console.WriteLine($"Device {ID} has new firmware ({firmware.Length} bytes)" + (data[sizeof(int) + 32] == 1 ? ", restarting" : ""));
            }
            else
            {
                return (EndpointConnectionRequestResult.UnknownRequest, "Unknown device request");
            }
            return (EndpointConnectionRequestResult.Success, "");
        }
    }

    class MasterConnection(bool admin) : EndpointConnection
    {
        public readonly bool admin = admin;
        public readonly ConcurrentDictionary<string, bool> subscribed = new();

        public override EndpointConnectionRequestResult HandleRequest(int requestID, Span<byte> receivedPayload, Span<byte> responsePayload, out int responsePayloadSize)
        {
            var result = EndpointConnectionRequestResult.UnknownRequest;
            string answer = "Unknown request " + requestID;
            if (admin && requestID == (int)MasterAdminEndpointRequestIDs.MASTER_BLIND_UI_MESSAGE)
            {
                string[] request = Encoding.UTF8.GetString(receivedPayload).Split('?', 2);
                (result, answer) = Program.AnswerBlindUIRequest(request[0], request[1]);
            }
            else if (admin && requestID == (int)MasterAdminEndpointRequestIDs.MASTER_DEVICE_REQUEST)
            {
                uint deviceID = BitConverter.ToUInt32(receivedPayload);
                (result, answer) = Program.devices.TryGetValue(deviceID, out var device) ? device.HandleRequest(receivedPayload.Slice(sizeof(uint))) : (EndpointConnectionRequestResult.Failed, "Unknown device " + deviceID);
            }
            else if (!admin && requestID == (int)SubscriptionRequestIDs.SUBSCRIPTION_GET_TAGS)
            {
                (result, answer) = (EndpointConnectionRequestResult.Success, JsonConvert.SerializeObject(Program.devices.Values.ToDictionary(device => device.Name, device => new[] { "device" })));
            }
            else if (!admin && requestID == (int)SubscriptionRequestIDs.SUBSCRIPTION_SUBSCRIBE)
            {
                string name = Encoding.UTF8.GetString(receivedPayload.Slice(1));
                var device = Program.devices.Values.FirstOrDefault(device => device.Name == name);
                if (device == null)
                {
                    (result, answer) = (EndpointConnectionRequestResult.Failed, "Unknown subscription " + name);
                }
                else
                {
                    subscribed[name] = true;
                    if (receivedPayload[0] == 0)
                    {
                        SendUpdate(device);
                    }
                    (result, answer) = (EndpointConnectionRequestResult.Success, "");
                }
            }
            else if (!admin && requestID == (int)SubscriptionRequestIDs.SUBSCRIPTION_CLEAR)
            {
                subscribed.Clear();
                (result, answer) = (EndpointConnectionRequestResult.Success, "");
            }
            responsePayloadSize = Encoding.UTF8.GetBytes(answer, responsePayload);
            return result;
        }

        public void SendUpdate(Device device)
        {
            SendMessage(Encoding.UTF8.GetBytes(device.Name + "\n" + device.ToJson()));
        }

        public override void OnDisconnected(string reason)
        {
            Console.WriteLine("Connection closed: " + reason);
            Program.connections.TryRemove(this, out _);
        }
    }

    class Program
    {
        public static readonly Dictionary<uint, Device> devices = new() { [1] = new Device { ID = 1 }, [2] = new Device { ID = 2 } };
        public static readonly ConcurrentDictionary<MasterConnection, bool> connections = new();

        [DllImport("libc")]
        static extern int prctl(int option, string name, nint arg3, nint arg4, nint arg5);

        static void Main(string[] args)
        {
            //take the Master's process name, by which the UI finds it
            if (OperatingSystem.IsLinux())
            {
                prctl(15, "FluxPose_Master", 0, 0, 0);
            }

            var listenAddress = args.Contains("-localhost") ? IPAddress.Loopback : IPAddress.Any;
            var advertisement = new MasterAdvertiserReceiverResults();
            advertisement.adminEndpoint = new MasterEndpoint { address = "127.0.0.1", port = Serve(listenAddress, true) };
            advertisement.subscriptionEndpoint = new MasterEndpoint { address = "127.0.0.1", port = Serve(listenAddress, false) };
            string? uiPID = args.FirstOrDefault(arg => arg.StartsWith("-uiPID="))?.Substring("-uiPID=".Length);
            Console.WriteLine($"FluxPose Master stand-in: admin port {advertisement.adminEndpoint.port}, subscription port {advertisement.subscriptionEndpoint.port}");

            new Thread(ReadConsole) { IsBackground = true }.Start();

            using var udpClient = new UdpClient();
            byte[] datagram = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(advertisement));
            while (uiPID == null || IsProcessRunning(int.Parse(uiPID)))
            {
                udpClient.Send(datagram, new IPEndPoint(IPAddress.Loopback, 6962));
                Thread.Sleep(1000);
            }
            Console.WriteLine("UI exited, Master exiting");
        }

        static bool IsProcessRunning(int pid)
        {
            try
            {
                return !Process.GetProcessById(pid).HasExited;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }

        static int Serve(IPAddress address, bool admin)
        {
            var listener = new TcpListener(address, 0);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    var connection = new MasterConnection(admin);
                    connections[connection] = true;
                    connection.Start(listener.AcceptSocket());
                }
            }) { IsBackground = true }.Start();
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        static void ReadConsole()
        {
            string? line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] words = line.Split(' ');
                if (words.Length == 2 && words[0] == "press" && uint.TryParse(words[1], out uint deviceID) && devices.TryGetValue(deviceID, out var device))
                {
                    device.buttonPresses++;
                    var message = new byte[sizeof(int) + sizeof(uint)];
                    BitConverter.TryWriteBytes(message, (int)MasterAdminEndpointRequestIDs.MASTER_DEVICE_BUTTON_PRESS);
                    BitConverter.TryWriteBytes(message.AsSpan(sizeof(int)), deviceID);
                    foreach (var connection in connections.Keys.Where(c => c.admin))
                    {
                        connection.SendMessage(message);
                    }
                    Publish(device);
                    Console.WriteLine("Button pressed on device " + deviceID);
                }
            }
        }

        //sends the device's new value to each connection subscribed to it
        public static void Publish(Device device)
        {
            foreach (var connection in connections.Keys.Where(connection => connection.subscribed.ContainsKey(device.Name)))
            {
                connection.SendUpdate(device);
            }
        }

        public static (EndpointConnectionRequestResult, string) AnswerBlindUIRequest(string path, string query)
        {
            if (path == "devices")
            {
                return (EndpointConnectionRequestResult.Success, "[" + string.Join(",", devices.Values.Select(d => d.ToJson())) + "]");
            }
            if (path == "device")
            {
                return uint.TryParse(query, out uint deviceID) && devices.TryGetValue(deviceID, out var device)
                    ? (EndpointConnectionRequestResult.Success, device.ToJson())
                    : (EndpointConnectionRequestResult.Failed, "Unknown device " + query);
            }
            return (EndpointConnectionRequestResult.UnknownRequest, "Unknown request " + path);
        }
    }
}
