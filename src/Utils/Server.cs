using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace belviza.Bradetro.Scripts.Utils
{
    /// <summary>
    /// Serves one TCP client at a time on a background thread: each read goes out through
    /// DataRead as it came, and OnDataSent writes back to the client.
    /// </summary>
    public class Server
    {
        #region Fields & Properties

        private readonly TcpListener _listener;
        private TcpClient _client;

        #endregion

        #region Event Handlers

        /// <summary>
        /// Writes the whole array, if a client is connected. A client that has gone is not an
        /// error: the next one gets the next frame.
        /// </summary>
        public void OnDataSent(byte[] data)
        {
            try
            {
                _client?.GetStream().Write(data, 0, data.Length);
            }
            catch (Exception exception) when (exception is IOException or InvalidOperationException or ObjectDisposedException)
            {
            }
        }

        #endregion

        #region Methods

        public delegate void DataReadEventListener(byte[] data);

        public event DataReadEventListener DataRead;

        public Server(IPAddress ip, int port)
        {
            _listener = new TcpListener(ip, port);
        }

        /// <summary>
        /// Returns at once; the clients are served on a background thread, so they never hold the
        /// process open.
        /// </summary>
        public void Start()
        {
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Closing the listener frees the port for the next Play and ends the serving thread.
        /// </summary>
        public void Stop()
        {
            _client?.Close();
            _listener.Stop();
        }

        private void Serve()
        {
            var buffer = new byte[1024];

            try
            {
                while (true)
                {
                    // The next client is accepted only after the last one leaves.
                    using (_client = _listener.AcceptTcpClient())
                    {
                        try
                        {
                            int count;
                            while ((count = _client.GetStream().Read(buffer, 0, buffer.Length)) > 0)
                            {
                                DataRead?.Invoke(buffer[..count]);
                            }
                        }
                        catch (IOException)
                        {
                            // The client dropped the connection.
                        }
                    }

                    _client = null;
                }
            }
            catch (Exception exception) when (exception is SocketException or ObjectDisposedException or InvalidOperationException)
            {
                // Stop closed the listener.
            }
        }

        #endregion
    }
}
