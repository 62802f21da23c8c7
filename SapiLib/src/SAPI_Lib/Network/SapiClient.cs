/*
 * Runs a TCP client that sends SAPI commands and raises events for decoded replies. Connect swaps
 * in a fresh socket under _ConnectLock, gives up after ConnectTimeoutMs, enables keep-alive, then
 * starts a receive loop on one reused SocketAsyncEventArgs. Received bytes feed a shared Decoder,
 * and each complete object raises Received with its type, decoded message (possibly null) and raw
 * JSON. Send methods encode through Encoder, write synchronously on the current socket and raise
 * Sent. Failed receives, closed peers and failed connects lead to Disconnected.
 */
using System.Net.Sockets;
using System.Net;
using NLog;
using SAPI_Lib.Message;
using System.Collections.Concurrent;

namespace SAPI_Lib.Network
{
    /// <summary>Thrown when SendCommand is called with a message that doesn't
    /// represent a command</summary>
    public class CommandTypeException : Exception
    {
        public CommandTypeException(string msg) : base(msg) { }
    }

    /// <summary>
    /// Splits a decoded message into either Response or Error, never both.
    /// </summary>
    public struct SapiResponse
    {
        public SapiMessage? Response { get; set; }
        public ErrorMsg? Error { get; set; }

        public SapiResponse(SapiMessage? response)
        {
            if (response is ErrorMsg)
            {
                Error = response as ErrorMsg;
                Response = null;
            }
            else
            {
                Error = null;
                Response = response;
            }
        }

        /// <summary>
        /// Lets callers write if (response). An ErrorMsg or null message tests false, because
        /// Response is null in both cases.
        /// </summary>
        public static bool operator true(SapiResponse x) => x.Response is not null;

        public static bool operator false(SapiResponse x) => x.Response is null;
    }

    /// <summary>Arguments provided by Received and Sent of the SapiClient.</summary>

    public class MessageEventArgs : EventArgs
    {
        public MessageEventArgs(CommandType msgType, SapiMessage? msgObject, string jsonString = "")
        {
            MsgType = msgType;
            MsgObject = msgObject;
            JsonString = jsonString;
        }

        public CommandType MsgType { get; set; }
        public SapiMessage? MsgObject { get; set; }
        public string JsonString { get; set; }

        /// <summary> Returns true if MsgType and MsgObject are the same in the two objects </summary>
        /// <param name="obj"></param>
        /// <remarks>Only tests member equality if MsgType is the same in the two objects</remarks>
        public override bool Equals(object? obj)
        {
            var other = obj as MessageEventArgs;
            if (other is null)
            {
                return false;
            }

            // Uses Is, so the comparison is not symmetric. An instance whose MsgType has more bits
            // can equal one with fewer, but not the other way round.
            if (other.MsgType.Is(MsgType) == false)
            {
                return false;
            }
            
            // Both msg objects are null.
            if (other.MsgObject is null && MsgObject is null)
            {
                return true;
            }

            // If only other.MsgObject is null, this comparison returns false. If only this
            // MsgObject is null, control falls through to false.
            if (MsgObject is not null && MsgObject.Equals(other.MsgObject))
            {
                return true;
            }
            return false;
        }
    }


    /// <summary>
    /// Implementation of the TCP client for sending SAPI commands and receiving SAPI responses.
    /// </summary>
    public class SapiClient : SAPI_Lib.Network.Client, IDisposable
    {
        /// <summary>
        /// Replaced on every connect attempt and on every disconnect, so other code always reads
        /// the field rather than keeping its own copy.
        /// </summary>
        private Socket _Socket = new(SocketType.Stream, ProtocolType.Tcp);
        private Decoder _Decoder = new();
        /// <summary>
        /// Receive buffer of 1024 bytes, shared by every receive on _SocketEventArg. Larger
        /// messages arrive over several receives and are joined by the Decoder.
        /// </summary>
        private byte[] _Bytes = new byte[1024];
        /// <summary>
        /// Volatile because socket completion callbacks write it on other threads.
        /// </summary>
        private volatile bool _IsConnected;
        private Logger Log = LogManager.GetCurrentClassLogger();
        private readonly object _ConnectLock = new object();
        private SocketAsyncEventArgs _SocketEventArg;
        private CancellationTokenSource? _ConnectCts;

        public event EventHandler? Connected;
        public event EventHandler? Disconnected;
        public event MessageEventHandler? Received;
        public event MessageEventHandler? Sent;

        /// <summary>
        /// Becomes the lifetime of each attempt's CancellationTokenSource, so ConnectAsync is
        /// cancelled after this many milliseconds.
        /// </summary>
        public int ConnectTimeoutMs { get; set; } = 5000;

        /// <summary>
        /// These three keep-alive values are applied to each new socket in ConfigureKeepAlive, so
        /// changes take effect on the next Connect.
        /// </summary>
        public int KeepAliveTimeSec { get; set; } = 10;
        public int KeepAliveIntervalSec { get; set; } = 5;
        public int KeepAliveRetryCount { get; set; } = 3;

        public bool IsConnected
        {
            get { return _IsConnected; }
        }

        /// <summary>
        /// One SocketAsyncEventArgs serves the client's whole lifetime and every connection.
        /// DisconnectReuseSocket is set on it, and its Completed event routes to OnCompleted.
        /// </summary>
        public SapiClient()
        {
            _SocketEventArg = new SocketAsyncEventArgs();
            _SocketEventArg.SetBuffer(_Bytes);
            _SocketEventArg.DisconnectReuseSocket = true;
            _SocketEventArg.Completed += OnCompleted;
        }

        /// <summary>
        /// Cancels any pending connect attempt first, then shuts down the send side if connected,
        /// then closes. Shutdown errors are ignored so that Close always runs.
        /// </summary>
        public void Dispose()
        {
            lock (_ConnectLock)
            {
                _ConnectCts?.Cancel();
            }
            try
            {
                if (_Socket.Connected)
                    _Socket.Shutdown(SocketShutdown.Send);
            }
            catch { }
            _Socket.Close();
        }

        /// <summary>Establishes a connection to the specified ip and port and starts receieving</summary>
        /// <param name="ip">IP address to connect to</param>
        /// <param name="port">port to connect to</param>
        public async void Connect(IPAddress ip, int port)
        {
            if (_Socket.Connected)
            {
                return;
            }

            CancellationTokenSource cts;
            Socket socket;

            // Under the lock, a newer call cancels and closes any attempt still in progress. Each
            // attempt keeps its own socket and token source in locals, so later checks can tell
            // whether it was superseded.
            lock (_ConnectLock)
            {
                // Abort any previous in-progress attempt
                _ConnectCts?.Cancel();
                try { _Socket.Close(); } catch { }

                _Socket = new Socket(SocketType.Stream, ProtocolType.Tcp);
                socket = _Socket;
                _ConnectCts = new CancellationTokenSource(ConnectTimeoutMs);
                cts = _ConnectCts;
            }

            // Drops any partial data from an earlier connection so it is not joined to the new
            // stream.
            _Decoder.Reset();

            try
            {
                // A timeout cancels the token, and the resulting exception is handled like any
                // other connect failure.
                await socket.ConnectAsync(new IPEndPoint(ip, port), cts.Token)
                            .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Only close the socket if this attempt still owns it
                bool ownsSocket;
                lock (_ConnectLock)
                {
                    ownsSocket = socket == _Socket;
                    if (ownsSocket)
                    {
                        try { socket.Close(); } catch { }
                        _Socket = new Socket(SocketType.Stream, ProtocolType.Tcp);
                    }
                }

                // A superseded attempt exits silently, so a newer attempt's state never gets a
                // Disconnected event from an old one.
                if (!ownsSocket) return;

                Log.Debug(ex, "Connect to {0}:{1} failed", ip, port);
                Disconnected?.Invoke(this, EventArgs.Empty);
                return;
            }

            // Verify this attempt wasn't superseded while we were connecting
            lock (_ConnectLock)
            {
                // The socket connected but a newer Connect replaced it meanwhile, so this
                // connection is discarded without raising any events.
                if (socket != _Socket)
                {
                    try { socket.Close(); } catch { }
                    return;
                }
            }

            // Enable TCP keep-alive
            ConfigureKeepAlive(socket);

            // Set before receiving starts, so that a receive failing at once sees wasConnected as
            // true in OnDisconnect and raises Disconnected.
            _IsConnected = true;
            StartReceiving(socket);
            Connected?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Failures are only logged, so the connection still proceeds where these TCP options are
        /// not supported.
        /// </summary>
        private void ConfigureKeepAlive(Socket socket)
        {
            try
            {
                socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
                socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveTime, KeepAliveTimeSec);
                socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveInterval, KeepAliveIntervalSec);
                socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveRetryCount, KeepAliveRetryCount);
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "Could not configure TCP keep-alive");
            }
        }

        /// <summary>
        /// When ReceiveAsync returns false, the operation finished synchronously and Completed will
        /// not fire, so OnCompleted is called directly.
        /// </summary>
        private void StartReceiving(Socket socket)
        {
            _SocketEventArg.SetBuffer(_Bytes, 0, _Bytes.Length);
            if (!socket.ReceiveAsync(_SocketEventArg))
            {
                OnCompleted(this, _SocketEventArg);
            }
        }

        /// <summary>
        /// Disconnects the TCP client and immediately closes the sockets.
        /// </summary>
        public void Disconnect()
        {
            if (_IsConnected)
            {
                try
                {
                    _Socket.Shutdown(SocketShutdown.Send);
                    _Socket.Close();
                }
                catch { }
            }
        }


        /// <summary>
        /// Handles one completed operation, then re-arms the receive on the current _Socket. The
        /// while loop processes receives that complete synchronously inline. Any exception, such as
        /// one from a closed socket, ends in OnDisconnect.
        /// </summary>
        private void OnCompleted(object? sender, SocketAsyncEventArgs args)
        {
            // Determine which type of operation just completed and call the associated handler.
            switch (args.LastOperation)
            {
                case SocketAsyncOperation.Receive:
                    OnRecieve(args);
                    break;
                case SocketAsyncOperation.Disconnect:
                    OnDisconnect(args);
                    break;
            }
            // If we are still connected, receive again.
            if (_Socket.Connected)
            {
                try
                {
                    while (_Socket.Connected && !_Socket.ReceiveAsync(args))
                    {
                        switch (args.LastOperation)
                        {
                            case SocketAsyncOperation.Receive:
                                OnRecieve(args);
                                break;
                            case SocketAsyncOperation.Disconnect:
                                OnDisconnect(args);
                                break;
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.Error(e);
                    OnDisconnect(args);
                }
            }
        }

        /// <summary>
        /// Swaps in a fresh unconnected socket, which stops the re-arm loop in OnCompleted.
        /// Disconnected fires only on the change from connected, so repeated calls raise it once.
        /// </summary>
        private void OnDisconnect(SocketAsyncEventArgs args)
        {
            bool wasConnected = _IsConnected;
            _IsConnected = false;
            _Socket = new Socket(SocketType.Stream, ProtocolType.Tcp);
            if (wasConnected)
                Disconnected?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// A successful receive of zero bytes means the peer closed the connection, and it is
        /// treated the same as a socket error.
        /// </summary>
        private void OnRecieve(SocketAsyncEventArgs args)
        {
            if (args.SocketError == SocketError.Success)
            {
                if (args.BytesTransferred > 0)
                {
                    if(!args.MemoryBuffer.IsEmpty){
                            // ToArray copies the whole 1024-byte buffer, but AddBytes decodes only
                            // the first BytesTransferred bytes.
                            _Decoder.AddBytes(args.MemoryBuffer.ToArray(), args.BytesTransferred);
                    }
                    // One receive may hold zero, one or several complete objects, so the Decoder
                    // is drained until no end tag remains. Received fires on the socket callback
                    // thread, with a null message when TryGet cannot decode.
                    while (_Decoder.NextObject())
                    {
                        Received?.Invoke(this, new MessageEventArgs(_Decoder.Type, _Decoder.TryGet(), _Decoder.CurrentObject));
                    }
                }
                else
                {
                    OnDisconnect(args);
                }
            }
            else
            {
                OnDisconnect(args);
            }
        }

        /// <summary>
        /// Send the non-parameterized commands to the SAPI server.
        /// </summary>
        /// <param name="command">The command of the type CommandType</param>
        /// <exception cref="CommandTypeException"></exception>
        public void SendCommand(CommandType command)
        {
            // Accepted only when the type has every bit of EmptyCommand. It is sent as {"Name":{}}
            // followed by the end tag.
            if (command.Is(CommandType.EmptyCommand))
            {
                var msg = Encoder.EmptyObjectString(command);
                _Socket.Send(System.Text.Encoding.UTF8.GetBytes(msg));
                Sent?.Invoke(this, new MessageEventArgs(command, null, msg));
            }
            else
                throw new CommandTypeException($"Can't send {command} as the commandType is not an empty command");
        }

        /// <summary>
        /// Send the parameterized commands to the SAPI server. 
        /// </summary>
        /// <param name="commandStruct">The command message to send</param>
        /// <exception cref="CommandTypeException"></exception>
        public void SendCommand<T>(T commandStruct) where T : SapiMessage
        {
            // Throws only when Type lacks some of Command's bits but has all of Empty's bits. Any
            // other type is encoded and sent.
            if (commandStruct.Type.IsNot(CommandType.Command) && commandStruct.Type.Is(CommandType.Empty))
            {
                throw new CommandTypeException($"Can't send {commandStruct.Type} as it is not a command");
            }
            var msg = Encoder.ToJSON(commandStruct);
            _Socket.Send(System.Text.Encoding.UTF8.GetBytes(msg));
            Sent?.Invoke(this, new MessageEventArgs(commandStruct.Type, commandStruct, msg));
        }

        /// <summary>
        /// Always appends the end tag to raw before sending it, and raises no Sent event.
        /// </summary>
        public void SendRaw(string raw, bool withEOJO){
            _Socket.Send(System.Text.Encoding.UTF8.GetBytes(raw+"[EOJO]"));
        }
    }
}
