// Replacement for MAPS's TCP connection library (Maps.Common.TcpConnection), working on real sockets:
// MAPS listens on a port of its own, sends one command to the Amira-Avizo2D host and port, and reads the reply
// that Amira-Avizo2D sends back to that listening port.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Maps.Common.TcpConnection.Interfaces;

namespace Maps.Common.TcpConnection
{
    public enum ConnectionState
    {
        Disconnected,
        Connected,
        Running,
        ConnectionLost,
        Error
    }
}

namespace Maps.Common.TcpConnection.Interfaces
{
    public interface ITcpConnection : IDisposable
    {
        ConnectionState State { get; }

        event EventHandler<ConnectionState> StateChanged;

        /// <summary>Starts listening for replies, on the listener handed in (NAT) or on an ephemeral port; returns the port.</summary>
        int StartListening(TcpListener listener = null);

        void SendData(string format, params object[] args);

        bool TryReceiveMessage(out string message);

        bool TryReceiveMessage(out string message, TimeSpan timeout, CancellationToken cancellationToken);
    }

    public interface ITcpConnectionFactory
    {
        ITcpConnection CreateTcpConnection(string host, int port, CancellationToken cancellationToken, TimeSpan timeout);
    }
}

namespace Maps.Common.TcpConnection.Factories
{
    public class TcpConnectionFactory : ITcpConnectionFactory
    {
        public ITcpConnection CreateTcpConnection(string host, int port, CancellationToken cancellationToken, TimeSpan timeout)
        {
            return new TcpConnection(host, port, cancellationToken, timeout);
        }
    }

    internal sealed class TcpConnection : ITcpConnection
    {
        private readonly string host;
        private readonly int port;
        private readonly CancellationToken cancellationToken;
        private readonly TimeSpan timeout;
        private TcpListener listener;
        private ConnectionState state;

        public TcpConnection(string host, int port, CancellationToken cancellationToken, TimeSpan timeout)
        {
            this.host = host;
            this.port = port;
            this.cancellationToken = cancellationToken;
            this.timeout = timeout;
        }

        public event EventHandler<ConnectionState> StateChanged;

        public ConnectionState State
        {
            get => state;
            private set
            {
                if (state != value)
                {
                    state = value;
                    StateChanged?.Invoke(this, value);
                }
            }
        }

        public int StartListening(TcpListener tcpListener = null)
        {
            listener = tcpListener ?? new TcpListener(IPAddress.Any, 0);
            listener.Start();
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        public void SendData(string format, params object[] args)
        {
            try
            {
                using (var client = new TcpClient())
                {
                    if (!client.ConnectAsync(host, port).Wait(timeout))
                    {
                        throw new TimeoutException($"Could not connect to {host}:{port} within {timeout.TotalSeconds} s.");
                    }

                    State = ConnectionState.Connected;
                    var data = Encoding.UTF8.GetBytes(string.Format(format, args) + "\n");
                    client.GetStream().Write(data, 0, data.Length);
                }
            }
            catch (Exception)
            {
                State = ConnectionState.Error;
                throw;
            }
        }

        public bool TryReceiveMessage(out string message)
        {
            return TryReceiveMessage(out message, timeout, cancellationToken);
        }

        public bool TryReceiveMessage(out string message, TimeSpan receiveTimeout, CancellationToken token)
        {
            message = null;
            State = ConnectionState.Running;
            try
            {
                var accept = listener.AcceptTcpClientAsync();
                try
                {
                    if (!accept.Wait((int)Math.Min(int.MaxValue, receiveTimeout.TotalMilliseconds), token))
                    {
                        return false;
                    }
                }
                catch (OperationCanceledException)
                {
                    return false;
                }

                using (var client = accept.Result)
                using (var reader = new StreamReader(client.GetStream(), Encoding.UTF8))
                {
                    message = reader.ReadToEnd().Trim();
                    return true;
                }
            }
            finally
            {
                if (State == ConnectionState.Running)
                {
                    State = ConnectionState.Connected;
                }
            }
        }

        public void Dispose()
        {
            listener?.Stop();
            listener = null;
            State = ConnectionState.Disconnected;
        }
    }
}
