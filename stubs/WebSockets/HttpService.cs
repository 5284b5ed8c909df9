// Stand-in for the WebSockets library that WebSocketsCmd is written on: plain HTTP answers, a
// file under the web root or 400 Bad Request.
using System;
using System.IO;
using System.Text;
using WebSockets.Common;

namespace WebSockets.Server.Http
{
    public class HttpService : IService
    {
        private readonly Stream stream;
        private readonly string path;
        private readonly string webRoot;
        private readonly IWebSocketLogger logger;

        public HttpService(Stream stream, string path, string webRoot, IWebSocketLogger logger)
        {
            this.stream = stream;
            this.path = path;
            this.webRoot = webRoot;
            this.logger = logger;
        }

        public void Respond()
        {
            var relative = Uri.UnescapeDataString(path.Split('?')[0]).TrimStart('/');
            var root = Path.GetFullPath(webRoot);
            var file = Path.GetFullPath(Path.Combine(root, relative));
            if (!file.StartsWith(root) || !File.Exists(file))
            {
                Answer("404 Not Found", "text/plain", Encoding.UTF8.GetBytes("Not Found"));
                return;
            }
            Answer("200 OK", ContentType(file), File.ReadAllBytes(file));
        }

        private static string ContentType(string file)
        {
            switch (Path.GetExtension(file).ToLowerInvariant())
            {
                case ".html": case ".htm": return "text/html";
                case ".js": return "application/javascript";
                case ".css": return "text/css";
                case ".json": return "application/json";
                case ".txt": case ".config": return "text/plain";
                default: return "application/octet-stream";
            }
        }

        internal static void Write(Stream stream, string status, string contentType, byte[] body)
        {
            var head = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + "\r\nContent-Type: " + contentType + "\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
            stream.Write(head, 0, head.Length);
            stream.Write(body, 0, body.Length);
            stream.Flush();
        }

        private void Answer(string status, string contentType, byte[] body)
        {
            logger.Information(GetType(), "{0} {1}", status, path);
            Write(stream, status, contentType, body);
        }

        public void Dispose()
        {
        }
    }

    public class BadRequestService : IService
    {
        private readonly Stream stream;
        private readonly string header;
        private readonly IWebSocketLogger logger;

        public BadRequestService(Stream stream, string header, IWebSocketLogger logger)
        {
            this.stream = stream;
            this.header = header;
            this.logger = logger;
        }

        public void Respond()
        {
            logger.Warning(GetType(), "Bad request: {0}", header.Split('\r')[0]);
            HttpService.Write(stream, "400 Bad Request", "text/plain", Encoding.UTF8.GetBytes("Bad Request"));
        }

        public void Dispose()
        {
        }
    }
}
