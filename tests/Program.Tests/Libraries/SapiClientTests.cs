/*
 * Runs SapiClient against a TcpListener on a loopback port that plays the instrument's side of the
 * connection. The first test checks the exact bytes of a status request, then feeds back a Status
 * reply and checks how the Received event decodes it. The second test closes the server after a
 * burst of messages. It then checks that Disconnected arrives and that the process's count of open
 * file descriptors stays bounded.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using SAPI_Lib.Message;
using SAPI_Lib.Network;

namespace Program.Tests.Libraries;

public class SapiClientTests
{
    [Fact]
    public async Task StatusRequestIsSentAndTheStatusReplyIsDecoded()
    {
        // Port 0 lets the system pick a free port, which is read back from LocalEndpoint.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        // Bridges the Received event to an awaitable task; TrySetResult ignores any later events.
        var received = new TaskCompletionSource<MessageEventArgs>();
        using var client = new SapiClient();
        client.Received += (_, e) => received.TrySetResult(e);

        client.Connect(IPAddress.Loopback, port);
        using var server = await listener.AcceptTcpClientAsync();
        var stream = server.GetStream();
        // Waits at most 50 × 20 ms = 1 s for the client to report itself connected before sending.
        for (int i = 0; i < 50 && !client.IsConnected; i++) await Task.Delay(20);
        client.SendCommand(CommandType.StatusRequest);

        var buffer = new byte[256];
        int n = await stream.ReadAsync(buffer);
        // A request is a JSON object keyed by the command name, followed by the [EOJO] terminator
        // with no newline.
        Assert.Equal("{\"StatusRequest\":{}}[EOJO]", Encoding.UTF8.GetString(buffer, 0, n));

        // The reply ends with the same terminator.
        var reply = "{\"Status\":{\"InstrumentType\":\"tTEM\",\"SAPIVersion\":\"2.1.0\",\"LicenseExpiration\":\"2027-03-01T00:00:00\"}}[EOJO]";
        await stream.WriteAsync(Encoding.UTF8.GetBytes(reply));

        // The 10 s timeout keeps a lost reply from hanging the test.
        var message = await received.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(CommandType.Status, message.MsgType);
        var status = Assert.IsType<StatusMsg>(message.MsgObject).Status;
        Assert.Equal("tTEM", status.InstrumentType);
        Assert.Equal("2.1.0", status.SAPIVersion);
        Assert.Equal(new DateTime(2027, 3, 1), status.LicenseExpiration);
        listener.Stop();
    }

    [Fact]
    public async Task AServerThatClosesGivesOneDisconnectAndNoSocketStorm()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        using var client = new SapiClient();
        var disconnected = new TaskCompletionSource();
        client.Disconnected += (_, _) => disconnected.TrySetResult();

        client.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
        // Twenty status messages are written, and leaving the using block then closes the server
        // connection.
        using (var server = await listener.AcceptTcpClientAsync())
        {
            for (int i = 0; i < 50 && !client.IsConnected; i++) await Task.Delay(20);
            var status = Encoding.UTF8.GetBytes("{\"Status\":{\"SAPIVersion\":\"1\"}}[EOJO]");
            for (int i = 0; i < 20; i++) await server.GetStream().WriteAsync(status);
        }
        await disconnected.Task.WaitAsync(TimeSpan.FromSeconds(10));
        // Counts this process's open descriptors through Linux /proc once the disconnect has
        // arrived, then again after 500 ms. More than 20 new descriptors would show the client
        // opening sockets after the server left.
        int handles = Directory.GetFiles("/proc/self/fd").Length;
        await Task.Delay(500);

        Assert.False(client.IsConnected);
        Assert.InRange(Directory.GetFiles("/proc/self/fd").Length, 0, handles + 20);
        listener.Stop();
    }
}
