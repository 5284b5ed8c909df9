// Stand-in for the WebSockets library that WebSocketsCmd is written on: the RFC 6455 server
// side of one connection (handshake, text frames, ping and close).
using System;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using WebSockets.Common;
using WebSockets.Server;

namespace WebSockets.Server.WebSocket
{
    public abstract class WebSocketService : IService
    {
        private const string Magic = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";
        private readonly Stream stream;
        private readonly TcpClient tcpClient;
        private readonly string header;
        private readonly IWebSocketLogger logger;
        private readonly object sendLock = new object();

        protected WebSocketService(Stream stream, TcpClient tcpClient, string header, bool noDelay, IWebSocketLogger logger)
        {
            this.stream = stream;
            this.tcpClient = tcpClient;
            this.header = header;
            this.logger = logger;
            tcpClient.NoDelay = noDelay;
        }

        protected abstract void OnTextFrame(string text);

        public void Respond()
        {
            var key = ConnectionDetails.HeaderValue(header, "Sec-WebSocket-Key");
            if (key == null)
            {
                Write(Encoding.ASCII.GetBytes("HTTP/1.1 400 Bad Request\r\nContent-Length: 0\r\n\r\n"));
                return;
            }
            var accept = Convert.ToBase64String(SHA1.Create().ComputeHash(Encoding.ASCII.GetBytes(key + Magic)));
            Write(Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n\r\n"));

            var message = new MemoryStream();
            while (true)
            {
                var first = stream.ReadByte();
                var second = stream.ReadByte();
                if (first < 0 || second < 0)
                {
                    return;
                }
                var fin = (first & 0x80) != 0;
                var opcode = first & 0x0F;
                long length = second & 0x7F;
                if (length == 126)
                {
                    var l = ReadExactly(2);
                    length = (l[0] << 8) | l[1];
                }
                else if (length == 127)
                {
                    var l = ReadExactly(8);
                    length = 0;
                    foreach (var b in l)
                    {
                        length = (length << 8) | b;
                    }
                }
                var mask = (second & 0x80) != 0 ? ReadExactly(4) : null;
                var payload = ReadExactly((int)length);
                if (mask != null)
                {
                    for (int i = 0; i < payload.Length; i++)
                    {
                        payload[i] ^= mask[i % 4];
                    }
                }
                switch (opcode)
                {
                    case 0x0:
                    case 0x1:
                        message.Write(payload, 0, payload.Length);
                        if (fin)
                        {
                            var text = Encoding.UTF8.GetString(message.ToArray());
                            message.SetLength(0);
                            OnTextFrame(text);
                        }
                        break;
                    case 0x8:
                        SendFrame(0x8, payload);
                        return;
                    case 0x9:
                        SendFrame(0xA, payload);
                        break;
                }
            }
        }

        public void Send(string text)
        {
            SendFrame(0x1, Encoding.UTF8.GetBytes(text));
        }

        private void SendFrame(int opcode, byte[] payload)
        {
            var frame = new MemoryStream();
            frame.WriteByte((byte)(0x80 | opcode));
            if (payload.Length < 126)
            {
                frame.WriteByte((byte)payload.Length);
            }
            else if (payload.Length <= ushort.MaxValue)
            {
                frame.WriteByte(126);
                frame.WriteByte((byte)(payload.Length >> 8));
                frame.WriteByte((byte)payload.Length);
            }
            else
            {
                frame.WriteByte(127);
                for (int i = 7; i >= 0; i--)
                {
                    frame.WriteByte((byte)((long)payload.Length >> (8 * i)));
                }
            }
            frame.Write(payload, 0, payload.Length);
            Write(frame.ToArray());
        }

        private void Write(byte[] bytes)
        {
            lock (sendLock)
            {
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush();
            }
        }

        private byte[] ReadExactly(int count)
        {
            var buffer = new byte[count];
            var read = 0;
            while (read < count)
            {
                var n = stream.Read(buffer, read, count - read);
                if (n <= 0)
                {
                    throw new EndOfStreamException();
                }
                read += n;
            }
            return buffer;
        }

        public void Dispose()
        {
            logger.Information(GetType(), "Connection closed");
        }
    }
}
