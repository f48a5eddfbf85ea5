/*
 * A client for the master's admin endpoint, built on AdminEndpointClient.
 * InitializeMasterCommunicator starts a background loop that finds the master through the
 * advertiser receiver and calls Start whenever the client is not connected. The overridden
 * handlers defer to the base class and only add console logging for connection events.
 * SendMasterBlindUIRequest frames a string as an int request ID followed by its UTF-8 bytes. It
 * sends this with a 3-second timeout and turns the reply into a JSON success or error envelope.
 */
using LEO_NET_Shared;
using LEO_NET_Shared.EndpointNetworking.EndpointConnection;
using LEO_NET_Shared.MasterAdminClient;
using LEO_NET_Shared.MasterAdvertiserReceiver;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using System;
using System.Buffers;
using System.Text;
using System.Threading.Tasks;

namespace FluxPose_UI
{
    public class UIMasterCommunicator : AdminEndpointClient, IRemoteDeviceRequestSender
    {
        /// <summary>
        /// Shared process-wide pool. Rent can return an array larger than requested, which is why
        /// lengths are tracked separately below.
        /// </summary>
        private ArrayPool<byte> bytePool = ArrayPool<byte>.Shared;

        public void InitializeMasterCommunicator()
        {
            Task.Run(async () =>
            {
                while (true)
                {
                    try
                    {
                        if (!isConnected)
                        {
                            bool localHostOnly = StaticData.UISettingsCurrent.ListenOnlyOnLocalhost;
                            MasterAdvertiserReceiverResults result = MasterAdvertiserReceiver.ListenOnce(null, 6962, localHostOnly);
                            Console.WriteLine($"Master found at {result.adminEndpoint.address}:{result.adminEndpoint.port}");

                            {
                                // Start uses the advertised admin endpoint. The connected state it
                                // sets stops the loop from rediscovering until the connection is
                                // lost.
                                Start(result.adminEndpoint.address, result.adminEndpoint.port);
                            }

                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Error in UIMasterCommunicator: " + ex.Message);
                    }

                    // Ensure thread doesn't busy wait in the event of a problem
                    await Task.Delay(1000);
                }
            });


        }

        /// <summary>
        /// Passes straight through, so request handling is the base class's behaviour.
        /// </summary>
        public override EndpointConnectionRequestResult HandleRequest(int requestID, Span<byte> receivedPayload, Span<byte> responsePayload, out int responsePayloadSize)
        {
            return(base.HandleRequest(requestID, receivedPayload, responsePayload, out responsePayloadSize));
        }
        public override void InternalMessageHandler(Span<byte> payload)
        {
            base.InternalMessageHandler(payload);
        }
        public override void OnConnected()
        {
            base.OnConnected();
            Console.WriteLine("Master connected");
        }

        public override void OnConnectionError()
        {
            base.OnConnectionError();
            Console.WriteLine("Master connection error");
        }


        public override void OnDisconnected(string reason)
        {
            base.OnDisconnected(reason);
            Console.WriteLine("Master disconnected");
        }

        public string SendMasterBlindUIRequest(string request)
        {
            // Create buffer from pool to hold outgoing data
            byte[] sendBuffer = bytePool.Rent(RESPONSE_BUFFER_SIZE);
            NetworkConstants.MasterAdminEndpointRequestIDs requestID = NetworkConstants.MasterAdminEndpointRequestIDs.MASTER_BLIND_UI_MESSAGE;
            // Writes the 4-byte ID at offset 0 in machine byte order. The UTF-8 text then starts
            // at offset 4.
            BitConverter.TryWriteBytes(sendBuffer.AsSpan(), (int)requestID);
            int sendBufferLength = sizeof(int);

            // Serialize string into the buffer directly
            int length = Encoding.UTF8.GetBytes(request, sendBuffer.AsSpan(sizeof(int)));
            // Example: request "abc" encodes to 3 bytes, so 4 + 3 = 7 bytes are sent from
            // sendBuffer.
            sendBufferLength += length;

            // create buffer from pool to hold response
            byte[] buffer = bytePool.Rent(RESPONSE_BUFFER_SIZE);
            try
            {
                Span<byte> buf = buffer.AsSpan();
                // buf is passed by ref so SendRequest can replace it. The text decoded next comes
                // from whatever span it leaves.
                EndpointConnectionRequestResult result = SendRequest(sendBuffer.AsSpan(0, sendBufferLength), ref buf, TimeSpan.FromSeconds(3));
                // Decoded before the result is checked, so error replies carry the returned text
                // as well.
                string output = Encoding.UTF8.GetString(buf);

                if (result == EndpointConnectionRequestResult.Success)
                {
                    // result.ToString() gives the enum member's name, for example "Success", as
                    // the status field.
                    return JsonConvert.SerializeObject(new ApiResponseSuccess<string, string>(result.ToString(), output));
                }
                else
                {
                    return JsonConvert.SerializeObject(new ApiResponseError<string, string>(result.ToString(), output));
                }
            }
            catch (Exception ex)
            {
                // An exception thrown inside the try becomes an error envelope with status
                // "exception" instead of reaching the caller.
                return JsonConvert.SerializeObject(new ApiResponseError<string, string>("exception", ex.Message));
            }
            finally
            {
                // Return buffer to pool so we don't have to allocate it again
                bytePool.Return(sendBuffer);
                // Both rented arrays go back on every path out of the try, including the exception
                // path.
                bytePool.Return(buffer);
            }
        }
    }
}
