namespace WebSocketsCmd.Server
{
    public class DataResponse
    {
        private int code_Const;
        private string data_Const;
        private string type_Const;
        private string error_Const;
        private string serial_Const;

        public DataResponse()
        {
        }

        public DataResponse(int code, string data, string type, string error, string serial)
        {
            this.code = code;
            this.data = data;
            this.type = type;
            this.error = error;
            this.serial = serial;
        }

        public int code { get { return code_Const; } set { code_Const = value; } }
        public string data { get { return data_Const; } set { data_Const = value; } }

        public string type { get { return type_Const; } set { type_Const = value; } }

        public string error { get { return error_Const; } set { error_Const = value; } }
        public string serial { get { return serial_Const; } set { serial_Const = value; } }
    


    }
    public class ObjData
    {
        private string data_Const;
        private string type_Const;
        private string sigOptions_Const;
        public string data { get { return data_Const; } set { data_Const = value; } }
        public string type { get { return type_Const; } set { type_Const = value; } }
        public string sigOptions { get { return sigOptions_Const; } set { sigOptions_Const = value; } }
    }
    public class PluginFileInfo
    {
        private string path_Const;
        private string base64_Const;
        private int error_Const;
        public string path { get { return path_Const; } set { path_Const = value; } }

        public string base64 { get { return base64_Const; } set { base64_Const = value; } }

        public int error { get { return error_Const; } set { error_Const = value; } }
    }


}
