/*
 * Holds five independently settable string values in one object, with no defaults, validation or
 * behavior.
 */
namespace WebSocketsCmd.Server
{
    public class SignerParameters
    {
        public string jsArr { get; set; }

        public string type { get; set; }

        public string serial { get; set; }

        public string clearPIN { get; set; }

        public string sigOptions { get; set; }
    }

}
