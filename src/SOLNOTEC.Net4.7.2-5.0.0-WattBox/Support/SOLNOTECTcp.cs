namespace SOLNOTEC.Support
{
    using System;
    using System.Net.Sockets;
    using System.Text;
    using System.Threading;

    /// <summary>
    /// TCP client that reads on its own thread and can reconnect by itself when the link is lost.
    /// </summary>
    public class SOLNOTECTcp : IDisposable
    {
        /// <summary>
        /// Logs console messages.
        /// </summary>
        public Action<string> onConsole;

        /// <summary>
        /// Logs exceptions.
        /// </summary>
        public Action<string, Exception> onException;

        /// <summary>
        /// Receives each block of data read.
        /// </summary>
        public Action<byte[]> onRx;

        /// <summary>
        /// Called once Link has connected.
        /// </summary>
        public Action onConnected;

        /// <summary>
        /// Called once an automatic reconnect has connected.
        /// </summary>
        public Action onReconnected;

        /// <summary>
        /// Called when the peer closed the link or the socket failed.
        /// </summary>
        public Action onDisconnected;

        /// <summary>
        /// Lock guarding the current client.
        /// </summary>
        private readonly object lockAccess = new object();

        /// <summary>
        /// Signaled by UnLink to stop reconnecting.
        /// </summary>
        private readonly ManualResetEvent stopped = new ManualResetEvent(false);

        /// <summary>
        /// Current connection, null while not connected.
        /// </summary>
        private TcpClient client;

        /// <summary>
        /// Host to connect to.
        /// </summary>
        private string host = string.Empty;

        /// <summary>
        /// Port to connect to.
        /// </summary>
        private int port;

        /// <summary>
        /// Send small writes at once.
        /// </summary>
        private bool noDelay;

        /// <summary>
        /// Use TCP keep alive.
        /// </summary>
        private bool keepAlive;

        /// <summary>
        /// Gets or sets a value indicating whether each received block is logged.
        /// </summary>
        public bool traceRx { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether a lost link is connected again.
        /// </summary>
        public bool autoReconnect { get; set; }

        /// <summary>
        /// Gets or sets the seconds allowed to connect.
        /// </summary>
        public int connectTimeout { get; set; } = 10;

        /// <summary>
        /// Gets or sets the seconds between reconnect attempts.
        /// </summary>
        public int reconnectDelay { get; set; } = 10;

        /// <summary>
        /// Gets a value indicating whether the link is connected.
        /// </summary>
        public bool isConnected
        {
            get
            {
                lock (lockAccess)
                {
                    return client != null && client.Connected;
                }
            }
        }

        /// <summary>
        /// Turns on TCP keep alive for the links made from now on.
        /// </summary>
        public void enableKeepAlive() => keepAlive = true;

        /// <summary>
        /// Connects to the host.
        /// </summary>
        /// <param name="host">Host name or address.</param>
        /// <param name="port">TCP port.</param>
        /// <param name="noDelay">true to send small writes at once.</param>
        /// <returns>true if connected else false.</returns>
        public bool Link(string host, int port, bool noDelay)
        {
            onConsole?.Invoke($"SOLNOTECTcp: Link H:{host} P:{port}");
            UnLink();
            this.host = host;
            this.port = port;
            this.noDelay = noDelay;
            stopped.Reset();
            TcpClient linked = connect();
            if (linked == null)
            {
                return false;
            }

            onConnected?.Invoke();
            startReader(linked);
            return true;
        }

        /// <summary>
        /// Sends the data.
        /// </summary>
        /// <param name="data">bytes to send.</param>
        /// <returns>true if sent else false.</returns>
        public bool TxSend(byte[] data)
        {
            try
            {
                lock (lockAccess)
                {
                    if (client == null)
                    {
                        return false;
                    }

                    client.GetStream().Write(data, 0, data.Length);
                    return true;
                }
            }
            catch (Exception ex)
            {
                onException?.Invoke("SOLNOTECTcp: TxSend", ex);
            }

            return false;
        }

        /// <summary>
        /// Closes the link and stops reconnecting.
        /// </summary>
        public void UnLink()
        {
            stopped.Set();
            TcpClient current;
            lock (lockAccess)
            {
                current = client;
                client = null;
            }

            current?.Dispose();
        }

        /// <summary>
        /// Closes the link and stops reconnecting.
        /// </summary>
        public void Dispose() => UnLink();

        /// <summary>
        /// Opens a connection within connectTimeout.
        /// </summary>
        /// <returns>the connected client, or null if not connected.</returns>
        private TcpClient connect()
        {
            TcpClient attempt = new TcpClient { NoDelay = noDelay };
            try
            {
                attempt.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, keepAlive);
                if (attempt.ConnectAsync(host, port).Wait(TimeSpan.FromSeconds(connectTimeout)))
                {
                    lock (lockAccess)
                    {
                        if (!stopped.WaitOne(0))
                        {
                            client = attempt;
                            return attempt;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                onConsole?.Invoke($"SOLNOTECTcp: connect H:{host} P:{port} failed: {ex.GetBaseException().Message}");
            }

            attempt.Dispose();
            return null;
        }

        /// <summary>
        /// Starts reading the connection on its own thread.
        /// </summary>
        /// <param name="linked">connection to read.</param>
        private void startReader(TcpClient linked)
        {
            new Thread(() => read(linked)) { IsBackground = true, Name = "SOLNOTECTcp" }.Start();
        }

        /// <summary>
        /// Hands every received block to onRx until the connection ends, then reconnects if asked to.
        /// </summary>
        /// <param name="linked">connection to read.</param>
        private void read(TcpClient linked)
        {
            byte[] buffer = new byte[4096];
            try
            {
                NetworkStream stream = linked.GetStream();
                int count;
                while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    byte[] data = new byte[count];
                    Array.Copy(buffer, data, count);
                    if (traceRx)
                    {
                        onConsole?.Invoke($"SOLNOTECTcp: rx {Encoding.ASCII.GetString(data)}");
                    }

                    onRx?.Invoke(data);
                }
            }
            catch (Exception ex)
            {
                onConsole?.Invoke($"SOLNOTECTcp: read ended: {ex.GetBaseException().Message}");
            }

            lock (lockAccess)
            {
                if (client != linked)
                {
                    // closed by UnLink.
                    return;
                }

                client = null;
            }

            linked.Dispose();
            onDisconnected?.Invoke();
            while (autoReconnect && !stopped.WaitOne(TimeSpan.FromSeconds(reconnectDelay)))
            {
                TcpClient reconnected = connect();
                if (reconnected != null)
                {
                    onReconnected?.Invoke();
                    startReader(reconnected);
                    return;
                }
            }
        }
    }
}
