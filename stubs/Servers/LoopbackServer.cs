// The loopback TCP plumbing shared by the two replacement servers (ElasticsearchServer and
// MongoServer): a listener on 127.0.0.1 at the requested port (0 picks a free one), a background
// thread per connection, and a Stop that closes the listener and every open connection.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Servers
{
    public abstract class LoopbackServer
    {
        private readonly List<TcpClient> _clients = new List<TcpClient>();
        private readonly int _requestedPort;
        private TcpListener _listener;
        private Thread _acceptThread;

        protected LoopbackServer(int port)
        {
            _requestedPort = port;
        }

        public int Port { get; private set; }

        public void Start()
        {
            _listener = new TcpListener(IPAddress.Loopback, _requestedPort);
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            _acceptThread = new Thread(AcceptLoop) { IsBackground = true, Name = GetType().Name };
            _acceptThread.Start(_listener);
        }

        public void Stop()
        {
            if (_listener == null)
            {
                return;
            }
            _listener.Stop();
            lock (_clients)
            {
                foreach (var client in _clients)
                {
                    client.Close();
                }
                _clients.Clear();
            }
            _acceptThread.Join(2000);
            _listener = null;
        }

        // Answers the requests of one connection until the peer closes it; an exception drops the connection.
        protected abstract void Serve(TcpClient client);

        // Exactly count bytes, or null when the stream ends first.
        protected static byte[] ReadExactly(Stream stream, int count)
        {
            var buffer = new byte[count];
            for (var read = 0; read < count;)
            {
                var n = stream.Read(buffer, read, count - read);
                if (n <= 0)
                {
                    return null;
                }
                read += n;
            }
            return buffer;
        }

        private void AcceptLoop(object listener)
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = ((TcpListener)listener).AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;
                }
                lock (_clients)
                {
                    _clients.Add(client);
                }
                new Thread(() => Run(client)) { IsBackground = true }.Start();
            }
        }

        private void Run(TcpClient client)
        {
            try
            {
                Serve(client);
            }
            catch (Exception)
            {
                // The connection was closed or broken, or sent something unreadable; nothing to answer.
            }
            finally
            {
                client.Close();
                lock (_clients)
                {
                    _clients.Remove(client);
                }
            }
        }
    }
}
