// Stand-in for the maker's update server, which is not to be had. Plain http on 127.0.0.1,
// answering what SydeDex's Updater and PluginConfig call:
//   GET  /updates/check?currentVersion=V  the packages of packages/packages.json newer than V
//   GET  /updates/download/<url>          a package's bytes, from packages/
//   POST /updates/request-license         keeps the installation record it was sent (one line
//                                         each, in the records file) and, as a licence server
//                                         stand-in, always refuses.
// Start: mono UpdateServer.exe [port, 8900] [records file, installer-info.log]
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace UpdateServer
{
    public class Server : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string packages = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "packages");
        private readonly string records;

        public Server(int port, string records)
        {
            this.records = records;
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        public void Start()
        {
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = listener.GetContext();
                    }
                    catch (Exception)
                    {
                        return;
                    }
                    try
                    {
                        Answer(context);
                    }
                    catch (Exception e)
                    {
                        Console.Error.WriteLine(e);
                        context.Response.Abort();
                    }
                }
            }) { IsBackground = true }.Start();
        }

        private void Answer(HttpListenerContext context)
        {
            var request = context.Request;
            var path = request.Url.AbsolutePath;
            Console.WriteLine(request.HttpMethod + " " + request.Url.PathAndQuery);
            if (request.HttpMethod == "GET" && path == "/updates/check")
            {
                Send(context, 200, Check(request.QueryString["currentVersion"]));
            }
            else if (request.HttpMethod == "GET" && path.StartsWith("/updates/download/"))
            {
                var file = Path.Combine(packages, path.Substring("/updates/download/".Length));
                if (!File.Exists(file))
                {
                    Send(context, 404, "{\"code\":404,\"message\":\"no such package\"}");
                    return;
                }
                var bytes = File.ReadAllBytes(file);
                context.Response.ContentType = "application/octet-stream";
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
            else if (request.HttpMethod == "POST" && path == "/updates/request-license")
            {
                string body;
                using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                {
                    body = reader.ReadToEnd();
                }
                File.AppendAllText(records, JObject.Parse(body).ToString(Formatting.None) + Environment.NewLine);
                Send(context, 403, "{\"code\":403,\"message\":\"licence refused by the update server stand-in\"}");
            }
            else
            {
                Send(context, 404, "{\"code\":404,\"message\":\"not found\"}");
            }
        }

        /// <summary>
        /// Code 200 with the packages newer than the current version (none given: all of them), each
        /// with its file's size in bytes; code 201 when there is none.
        /// </summary>
        private string Check(string currentVersion)
        {
            Version current;
            if (!Version.TryParse(currentVersion, out current))
            {
                current = new Version(0, 0);
            }
            var newer = new List<JObject>();
            foreach (JObject package in JArray.Parse(File.ReadAllText(Path.Combine(packages, "packages.json"))))
            {
                if (new Version((string)package["version"]) > current)
                {
                    var file = Path.Combine(packages, ((string)package["url"]).TrimStart('/'));
                    package["fileSize"] = new FileInfo(file).Length.ToString();
                    newer.Add(package);
                }
            }
            var answer = newer.Count > 0 ? new JObject { ["code"] = 200, ["response"] = new JArray(newer) } : new JObject { ["code"] = 201 };
            return answer.ToString(Formatting.None);
        }

        private static void Send(HttpListenerContext context, int status, string json)
        {
            var bytes = Encoding.UTF8.GetBytes(json);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        public void Dispose()
        {
            listener.Close();
        }
    }

    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8900;
            string records = args.Length > 1 ? args[1] : "installer-info.log";
            new Server(port, Path.GetFullPath(records)).Start();
            Console.WriteLine("Update server stand-in on http://127.0.0.1:" + port + "/, records in " + Path.GetFullPath(records));
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
