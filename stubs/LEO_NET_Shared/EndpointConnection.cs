// Stand-in for the maker's LEO_NET_Shared library (not available here), written from its callers in FluxPose UI.
using System.Collections.Concurrent;
using System.Net.Sockets;

namespace LEO_NET_Shared.EndpointNetworking.EndpointConnection
{
    public enum EndpointConnectionRequestResult
    {
        Success,
        Failed,
        NotConnected,
        Timeout,
        UnknownRequest,
    }

    //one TCP connection carrying framed requests, their responses and one-way messages in both directions.
    //frame: payload length (int), kind (byte), request sequence (int), result (int), payload
    public class EndpointConnection
    {
        const byte REQUEST = 0, RESPONSE = 1, MESSAGE = 2;
        const int HEADER_SIZE = 13;

        public readonly int RESPONSE_BUFFER_SIZE;
        public volatile bool isConnected;

        Socket? socket;
        readonly object sendLock = new();
        int lastSequence;
        readonly ConcurrentDictionary<int, PendingRequest> pendingRequests = new();

        class PendingRequest
        {
            public ManualResetEventSlim answered = new();
            public EndpointConnectionRequestResult result;
            public byte[] response = Array.Empty<byte>();
        }

        public EndpointConnection(int bufferSize = 65536)
        {
            RESPONSE_BUFFER_SIZE = bufferSize;
        }

        public void Start(string address, int port)
        {
            try
            {
                Start(new TcpClient(address, port).Client);
            }
            catch
            {
                OnConnectionError();
                throw;
            }
        }

        public void Start(Socket connectedSocket)
        {
            socket = connectedSocket;
            isConnected = true;
            OnConnected();
            new Thread(() => ReceiveLoop(connectedSocket)) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            socket?.Close();
        }

        void ReceiveLoop(Socket receiveSocket)
        {
            string reason;
            try
            {
                using var stream = new NetworkStream(receiveSocket, true);
                var header = new byte[HEADER_SIZE];
                while (true)
                {
                    stream.ReadExactly(header);
                    var payload = new byte[BitConverter.ToInt32(header, 0)];
                    stream.ReadExactly(payload);
                    int sequence = BitConverter.ToInt32(header, 5);

                    if (header[4] == REQUEST)
                    {
                        var responsePayload = new byte[RESPONSE_BUFFER_SIZE];
                        var result = HandleRequest(BitConverter.ToInt32(payload), payload.AsSpan(sizeof(int)), responsePayload, out int responseSize);
                        Send(RESPONSE, sequence, result, responsePayload.AsSpan(0, responseSize));
                    }
                    else if (header[4] == RESPONSE && pendingRequests.TryRemove(sequence, out var pending))
                    {
                        pending.result = (EndpointConnectionRequestResult)BitConverter.ToInt32(header, 9);
                        pending.response = payload;
                        pending.answered.Set();
                    }
                    else if (header[4] == MESSAGE)
                    {
                        InternalMessageHandler(payload);
                    }
                }
            }
            catch (Exception e)
            {
                reason = e.Message;
            }

            isConnected = false;
            foreach (var pending in pendingRequests.Values)
            {
                pending.result = EndpointConnectionRequestResult.NotConnected;
                pending.answered.Set();
            }
            OnDisconnected(reason);
        }

        bool Send(byte kind, int sequence, EndpointConnectionRequestResult result, ReadOnlySpan<byte> payload)
        {
            var frame = new byte[HEADER_SIZE + payload.Length];
            BitConverter.TryWriteBytes(frame, payload.Length);
            frame[4] = kind;
            BitConverter.TryWriteBytes(frame.AsSpan(5), sequence);
            BitConverter.TryWriteBytes(frame.AsSpan(9), (int)result);
            payload.CopyTo(frame.AsSpan(HEADER_SIZE));
            try
            {
                lock (sendLock)
                {
                    socket!.Send(frame);
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        //sends a one-way message, which the other side gets in InternalMessageHandler
        public bool SendMessage(ReadOnlySpan<byte> message)
        {
            return Send(MESSAGE, 0, EndpointConnectionRequestResult.Success, message);
        }

        //sends a request (its first int is the request ID) and narrows response to the bytes that the other side answered
        public EndpointConnectionRequestResult SendRequest(Span<byte> request, ref Span<byte> response, TimeSpan timeout)
        {
            var pending = new PendingRequest();
            int sequence = Interlocked.Increment(ref lastSequence);
            pendingRequests[sequence] = pending;
            if (!isConnected || !Send(REQUEST, sequence, EndpointConnectionRequestResult.Success, request))
            {
                pending.result = EndpointConnectionRequestResult.NotConnected;
            }
            else if (!pending.answered.Wait(timeout))
            {
                pending.result = EndpointConnectionRequestResult.Timeout;
            }
            pendingRequests.TryRemove(sequence, out _);

            int size = Math.Min(pending.response.Length, response.Length);
            pending.response.AsSpan(0, size).CopyTo(response);
            response = response.Slice(0, size);
            return pending.result;
        }

        public virtual EndpointConnectionRequestResult HandleRequest(int requestID, Span<byte> receivedPayload, Span<byte> responsePayload, out int responsePayloadSize)
        {
            responsePayloadSize = 0;
            return EndpointConnectionRequestResult.UnknownRequest;
        }

        public virtual void InternalMessageHandler(Span<byte> payload)
        {
        }

        public virtual void OnConnected()
        {
        }

        public virtual void OnConnectionError()
        {
        }

        public virtual void OnDisconnected(string reason)
        {
        }
    }
}
