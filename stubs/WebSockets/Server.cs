// Stand-in for the WebSockets library that WebSocketsCmd is written on: a TCP server on
// loopback, TLS through SslStream, that reads each request's header and hands the connection to
// the service its factory makes.
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using WebSockets.Common;
using WebSockets.Server;

namespace WebSockets
{
    public class WebServer : IDisposable
    {
        private readonly IServiceFactory factory;
        private readonly IWebSocketLogger logger;
        private TcpListener listener;
        private X509Certificate2 certificate;

        public WebServer(IServiceFactory factory, IWebSocketLogger logger)
        {
            this.factory = factory;
            this.logger = logger;
        }

        /// <summary>
        /// Listens on 127.0.0.1:port (throws when the port is taken); with a certificate, every
        /// connection is TLS.
        /// </summary>
        public void Listen(int port, X509Certificate2 certificate)
        {
            this.certificate = certificate;
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            logger.Information(GetType(), "Listening on port {0}", port);
            new Thread(AcceptLoop) { IsBackground = true }.Start();
        }

        private void AcceptLoop()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;
                }
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        private void Serve(TcpClient client)
        {
            try
            {
                using (client)
                {
                    Stream stream = client.GetStream();
                    if (certificate != null)
                    {
                        var ssl = new SslStream(stream, false);
                        ssl.AuthenticateAsServer(certificate, false, SslProtocols.Tls12, false);
                        stream = ssl;
                    }
                    var header = ReadHeader(stream);
                    if (header == null)
                    {
                        return;
                    }
                    var details = new ConnectionDetails(stream, client, header);
                    using (var service = factory.CreateInstance(details))
                    {
                        service.Respond();
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(GetType(), ex);
            }
        }

        private static string ReadHeader(Stream stream)
        {
            var bytes = new MemoryStream();
            int b;
            while ((b = stream.ReadByte()) != -1)
            {
                bytes.WriteByte((byte)b);
                var n = bytes.Length;
                if (n >= 4 && bytes.GetBuffer()[n - 4] == '\r' && bytes.GetBuffer()[n - 3] == '\n' && bytes.GetBuffer()[n - 2] == '\r' && bytes.GetBuffer()[n - 1] == '\n')
                {
                    return Encoding.UTF8.GetString(bytes.ToArray());
                }
                if (n > 16384)
                {
                    return null;
                }
            }
            return null;
        }

        public void Dispose()
        {
            listener?.Stop();
        }
    }
}

namespace WebSockets.Server
{
    public enum ConnectionType
    {
        Http,
        WebSocket,
        Unknown
    }

    public interface IService : IDisposable
    {
        void Respond();
    }

    public interface IServiceFactory
    {
        IService CreateInstance(ConnectionDetails connectionDetails);
    }

    public class ConnectionDetails
    {
        /// <summary>
        /// The Origin of the last WebSocket handshake, with and without its scheme.
        /// </summary>
        public static string domainConnect;
        public static string domainWithoutHttp;

        /// <summary>
        /// Whether the last WebSocket handshake named a User-Agent.
        /// </summary>
        public static bool UserAgentExists;

        public Stream Stream { get; }
        public TcpClient TcpClient { get; }
        public ConnectionType ConnectionType { get; }
        public string Header { get; }
        public string Path { get; }

        public ConnectionDetails(Stream stream, TcpClient tcpClient, string header)
        {
            Stream = stream;
            TcpClient = tcpClient;
            Header = header;
            var request = Regex.Match(header, @"^GET (\S+) HTTP/1\.1");
            Path = request.Success ? request.Groups[1].Value : "";
            if (!request.Success)
            {
                ConnectionType = ConnectionType.Unknown;
            }
            else if (Regex.IsMatch(header, @"^Upgrade:\s*websocket\s*$", RegexOptions.IgnoreCase | RegexOptions.Multiline))
            {
                ConnectionType = ConnectionType.WebSocket;
                var origin = HeaderValue(header, "Origin");
                domainConnect = origin;
                domainWithoutHttp = origin == null ? null : Regex.Replace(origin, "^[a-zA-Z]+://", "");
                UserAgentExists = HeaderValue(header, "User-Agent") != null;
            }
            else
            {
                ConnectionType = ConnectionType.Http;
            }
        }

        internal static string HeaderValue(string header, string name)
        {
            var match = Regex.Match(header, "^" + Regex.Escape(name) + @":\s*(.*?)\s*$", RegexOptions.IgnoreCase | RegexOptions.Multiline);
            return match.Success ? match.Groups[1].Value : null;
        }
    }
}
