/*
 * Plain data holders with lower-case public properties backed by private fields. DataResponse
 * carries a code, data, type, error and serial. ObjData carries data, type and sigOptions, and
 * PluginFileInfo carries a path, base64 content and an integer error. A serializer using default
 * naming would emit these lower-case names as keys.
 */
namespace WebSocketsCmd.Server
{
    public class DataResponse
    {
        private int _code;
        private string _data;
        private string _type;
        private string _error;
        private string _serial;

        /// <summary>
        /// Leaves every string null and code at 0. It also lets a deserializer create an instance
        /// and then set the properties one by one.
        /// </summary>
        public DataResponse()
        {
        }

        /// <summary>
        /// Assigns all five values through the properties, so the result matches an object filled
        /// in by setters.
        /// </summary>
        public DataResponse(int code, string data, string type, string error, string serial)
        {
            this.code = code;
            this.data = data;
            this.type = type;
            this.error = error;
            this.serial = serial;
        }

        public int code { get { return _code; } set { _code = value; } }
        public string data { get { return _data; } set { _data = value; } }

        public string type { get { return _type; } set { _type = value; } }

        public string error { get { return _error; } set { _error = value; } }
        public string serial { get { return _serial; } set { _serial = value; } }
    


    }
    public class ObjData
    {
        private string _data;
        private string _type;
        private string _sigOptions;
        public string data { get { return _data; } set { _data = value; } }
        public string type { get { return _type; } set { _type = value; } }
        public string sigOptions { get { return _sigOptions; } set { _sigOptions = value; } }
    }
    public class PluginFileInfo
    {
        private string _path;
        private string _base64;
        private int _error;
        public string path { get { return _path; } set { _path = value; } }

        public string base64 { get { return _base64; } set { _base64 = value; } }

        public int error { get { return _error; } set { _error = value; } }
    }


}
