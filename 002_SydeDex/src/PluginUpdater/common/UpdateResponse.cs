using System.Collections.Generic;

namespace PluginUpdater.common
{
    /// <summary>
    /// The update server's answer: code 200 with the packages in response, 201 when there is none.
    /// </summary>
    class UpdateResponse
    {
        public int code { get; set; }
        public string message { get; set; }
        public List<ResponseContext> response { get; set; }
    }
}
