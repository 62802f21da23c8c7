/*
 * Declares a disposable client that connects to an IP and port, sends commands as a bare
 * CommandType or a full message, and raises events on connection changes and on each message
 * received or sent.
 */
using System;
using System.Net;

namespace SAPI_Lib.Network
{
    public delegate void MessageEventHandler(object sender, MessageEventArgs args);
    public interface Client : IDisposable
    {
        event EventHandler Connected;
        event EventHandler Disconnected;
        event MessageEventHandler Received;
        event MessageEventHandler Sent;

        void Connect(IPAddress ip, int port);
        bool IsConnected { get; }
        void Disconnect();
        void SendCommand(Message.CommandType command);
        void SendCommand<T>(T commandStruct) where T : Message.SapiMessage;
    }
}
