/*
 * Keeps a client connection to a local Unix domain stream socket and exchanges raw bytes over it.
 * One background loop rebuilds and reconnects the socket every five seconds while it is down. A
 * second loop blocks on reads and passes each received chunk to the handler given to Init. Send
 * drops data unless connected, and a send or receive error calls Disconnect, which clears the flag
 * so the first loop reconnects.
 */
using Serilog;
using System.Net;
using System.Net.Sockets;

namespace eStation.Common.Dummy
{
    public static class DummyIPC
    {
        private const string SocketPath = "/tmp/ipc_socket";
        private const int MaxMsgSize = 1024;
        private static readonly object _lock = new object();
        private static readonly EndPoint _point = new UnixDomainSocketEndPoint(SocketPath);
        /// <summary>
        /// Set after a successful connect and cleared by Disconnect; this flag and the socket's own
        /// Connected state must both hold for the socket to be kept.
        /// </summary>
        private static bool _connected = false;
        private static Action<byte[]> _recvHandler;
        private static Socket _client;
        public static void Init(Action<byte[]> receive)
        {
            _recvHandler = receive;
            _client = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.IP);
            Task.Run(async () =>
            {
                while (true)
                {
                    try
                    {
                        if (!_client.Connected || !_connected)
                        {
                            _client.Dispose();
                            _client = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.IP);
                            await _client.ConnectAsync(_point);
                            _connected = true;
                            Log.Information("[IPC]Try_Connect:" + _client.Connected);
                        }
                    }
                    catch
                    {
                        // A failed connect leaves the flag false, so the next five-second tick
                        // tries again with a fresh socket.
                        _connected = false;
                    }
                    await Task.Delay(TimeSpan.FromSeconds(5));
                }
            });
            Task.Run(async () =>
            {
                byte[] buffer = new byte[MaxMsgSize];
                while (true)
                {
                    // _client is read again on every pass because the reconnect loop replaces it.
                    while (!_client.Connected)
                    {
                        await Task.Delay(TimeSpan.FromSeconds(1));
                    }
                    try
                    {
                        // Each read returns up to 1024 bytes of the stream as they arrive, so one
                        // handler call need not match one message from the peer; zero bytes means
                        // the peer closed its end.
                        int length = _client.Receive(buffer, 0, MaxMsgSize, SocketFlags.None);
                        if (length <= 0)
                        {
                            Disconnect();
                            continue;
                        }
                        // The handler gets its own copy because buffer is reused by the next read.
                        byte[] result = new byte[length];
                        Array.Copy(buffer, result, length);
                        _recvHandler?.Invoke(result);
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex, "[IPC]RECV_ERR");
                        Disconnect();
                    }
                }
            });
        }

        public static void Send(Enum.DogName dog)
        {
            Send(new byte[] { (byte)dog });
        }

        public static void Send(byte[] buffer)
        {
            if (buffer.Length == 0 || buffer.Length > MaxMsgSize)
            {
                return;
            }
            if (!_connected)
            {
                return;
            }
            try
            {
                _client.Send(buffer);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[IPC]SEND_ERR");
                Disconnect();
            }
        }

        private static void Disconnect()
        {
            try
            {
                // Returning early when already disconnected stops the send and receive paths from
                // shutting down the same socket twice.
                if (!_connected)
                {
                    return;
                }
                lock (_lock)
                {
                    _connected = false;
                    _client.Shutdown(SocketShutdown.Both);
                    _client.Close();
                }
                Log.Warning("[IPC]Disconnected");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[IPC]Disconnect_Error");
            }
        }
    }
}
