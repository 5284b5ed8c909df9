/*
 * Picks the handler for each incoming connection from its connection type and path. Plain HTTP
 * goes to HttpService, which is given the web root, WebSocket upgrades on /connect go to
 * PluginWebSocketService, and everything else gets a BadRequestService.
 */
using System;
using System.IO;
using System.Reflection;
using WebSockets.Common;
using WebSockets.Server;
using WebSockets.Server.Http;

namespace WebSocketsCmd.Server
{
    class ServiceFactory : IServiceFactory
    {
        private readonly IWebSocketLogger _logger;
        private readonly string _webRoot;

        private string GetWebRoot()
        {
            return Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetName().CodeBase).Replace(@"file:\", string.Empty);
        }
      
        public ServiceFactory(string webRoot, IWebSocketLogger logger)
        {
            _webRoot = webRoot;
            _logger = logger;
        }

        public IService CreateInstance(ConnectionDetails connectionDetails)
        {
            switch (connectionDetails.ConnectionType)
            {
                case ConnectionType.Http:
                    return new HttpService(connectionDetails.Stream, connectionDetails.Path, _webRoot, _logger);

                case ConnectionType.WebSocket:
                    // The path is compared exactly, so /connect/ or /Connect falls through to the
                    // bad request handler.
                    if (connectionDetails.Path == "/connect")
                    {
                        return new PluginWebSocketService(connectionDetails.Stream, connectionDetails.TcpClient, connectionDetails.Header, _logger);
                    }
                    break;
            }

            return new BadRequestService(connectionDetails.Stream, connectionDetails.Header, _logger);
        }
    }
}
