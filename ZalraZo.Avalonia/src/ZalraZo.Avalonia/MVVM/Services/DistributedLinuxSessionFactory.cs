using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Renci.SshNet;

namespace ZalraZo.Avalonia.MVVM.Services
{
    public static class DistributedLinuxSessionFactory
    {
        /// <summary>
        /// Login and target port for the host behind the tunnel; the port is the host's own SSH
        /// port, reached through the forward.
        /// </summary>
        private const string DistributedLinuxUsername = "root";
        private const string DistributedLinuxPassword = "YOUR_PASSWORD";
        private const int DistributedLinuxPort = 22;

        public static async Task<DistributedLinuxSession> OpenAsync(
            SshClient currentSession,
            string host,
            CancellationToken cancellationToken)
        {
            if (currentSession == null)
            {
                throw new ArgumentNullException(nameof(currentSession));
            }

            if (string.IsNullOrWhiteSpace(host))
            {
                throw new ArgumentException("Host must be provided.", nameof(host));
            }

            if (!currentSession.IsConnected)
            {
                throw new InvalidOperationException(
                    "Cannot open a session to the remote Linux node because the instrument SSH connection is not active.");
            }

            int localPort;
            // The listener stays bound until just before the forward starts, holding the OS-chosen
            // port while the forward is created and registered.
            TcpListener portReservation = ReserveFreeTcpPort(out localPort);
            ForwardedPortLocal forwardedPort = new ForwardedPortLocal("127.0.0.1", (uint)localPort, host, DistributedLinuxPort);
            SshClient sshClient = null;
            SftpClient sftpClient = null;
            // Set only after AddForwardedPort returns, so cleanup removes the forward from the
            // session only if it was actually registered.
            bool forwardedPortAdded = false;

            try
            {
                currentSession.AddForwardedPort(forwardedPort);
                forwardedPortAdded = true;
                // The reservation must be released first; otherwise Start would find the port
                // still bound by the listener.
                portReservation.Stop();
                forwardedPort.Start();

                sshClient = new SshClient("127.0.0.1", localPort, DistributedLinuxUsername, DistributedLinuxPassword);
                sftpClient = new SftpClient("127.0.0.1", localPort, DistributedLinuxUsername, DistributedLinuxPassword);
                sshClient.ConnectionInfo.Timeout = TimeSpan.FromSeconds(30);
                sftpClient.ConnectionInfo.Timeout = TimeSpan.FromSeconds(30);
                sshClient.KeepAliveInterval = TimeSpan.FromSeconds(15);
                sftpClient.KeepAliveInterval = TimeSpan.FromSeconds(15);

                // Connect is synchronous, so it runs on the thread pool; the token only prevents a
                // task that has not started, and a Connect already running is not interrupted.
                // SFTP connects only after SSH succeeds.
                await Task.Run(() => sshClient.Connect(), cancellationToken).ConfigureAwait(false);
                await Task.Run(() => sftpClient.Connect(), cancellationToken).ConfigureAwait(false);
                return new DistributedLinuxSession(sshClient, sftpClient, forwardedPort, currentSession);
            }
            catch
            {
                // Stopped again in case the failure happened before the reservation was released;
                // each step has its own try so one failing call does not skip the rest.
                try { portReservation.Stop(); } catch { }
                try { if (sftpClient != null && sftpClient.IsConnected) { sftpClient.Disconnect(); } } catch { }
                try { if (sshClient != null && sshClient.IsConnected) { sshClient.Disconnect(); } } catch { }
                sftpClient?.Dispose();
                sshClient?.Dispose();
                // The forward is stopped before it is removed from the session, and errors here
                // are swallowed so that it is still disposed and the original exception still
                // reaches the caller.
                try
                {
                    if (forwardedPort.IsStarted)
                    {
                        forwardedPort.Stop();
                    }

                    if (forwardedPortAdded)
                    {
                        currentSession.RemoveForwardedPort(forwardedPort);
                    }
                }
                catch
                {
                }

                forwardedPort.Dispose();
                // A bare throw rethrows the original exception with its stack trace rather than
                // one raised during cleanup.
                throw;
            }
        }

        /// <summary>
        /// Binding to port 0 makes the OS assign a free loopback port; the listener is returned
        /// still started, so the caller owns stopping it.
        /// </summary>
        private static TcpListener ReserveFreeTcpPort(out int port)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            port = ((IPEndPoint)listener.LocalEndpoint).Port;
            return listener;
        }
    }

    /// <summary>
    /// Owns the two connected clients and, when it is built with a tunnel, the forward and the
    /// session that carries it.
    /// </summary>
    public sealed class DistributedLinuxSession : IDisposable
    {
        private readonly ForwardedPortLocal _forwardedPort;
        private readonly SshClient _tunnelOwner;

        /// <summary>
        /// Without a tunnel, Dispose only disconnects and disposes the two clients.
        /// </summary>
        public DistributedLinuxSession(SshClient sshClient, SftpClient sftpClient)
            : this(sshClient, sftpClient, null, null)
        {
        }

        public DistributedLinuxSession(
            SshClient sshClient,
            SftpClient sftpClient,
            ForwardedPortLocal forwardedPort,
            SshClient tunnelOwner)
        {
            // Both clients are required; the forward and its owner may be null.
            SshClient = sshClient ?? throw new ArgumentNullException(nameof(sshClient));
            SftpClient = sftpClient ?? throw new ArgumentNullException(nameof(sftpClient));
            _forwardedPort = forwardedPort;
            _tunnelOwner = tunnelOwner;
        }

        public SshClient SshClient { get; }
        public SftpClient SftpClient { get; }

        /// <summary>
        /// Tears down in dependency order: SFTP, then SSH, then the forward they run through. Each
        /// disconnect sits in its own try, so a failing one does not stop the rest.
        /// </summary>
        public void Dispose()
        {
            try
            {
                if (SftpClient.IsConnected)
                {
                    SftpClient.Disconnect();
                }
            }
            catch
            {
            }

            try
            {
                if (SshClient.IsConnected)
                {
                    SshClient.Disconnect();
                }
            }
            catch
            {
            }

            SftpClient.Dispose();
            SshClient.Dispose();

            if (_forwardedPort != null)
            {
                try
                {
                    if (_forwardedPort.IsStarted)
                    {
                        _forwardedPort.Stop();
                    }

                    // With a null owner, the forward is stopped and disposed without being removed
                    // from any session.
                    _tunnelOwner?.RemoveForwardedPort(_forwardedPort);
                }
                catch
                {
                }

                _forwardedPort.Dispose();
            }
        }
    }
}
