namespace SydeDex.Properties {
    
    
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "16.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Resources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    resourceMan = new global::System.Resources.ResourceManager("SydeDex.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }
        
        internal static global::System.Drawing.Icon AppIcon {
            get {
                return ((global::System.Drawing.Icon)(ResourceManager.GetObject("AppIcon")));
            }
        }
        
        internal static string UPDATE_ERROR {
            get {
                return ResourceManager.GetString("UPDATE_ERROR");
            }
        }
        
        internal static string CONTACT_INFO {
            get {
                return ResourceManager.GetString("CONTACT_INFO");
            }
        }
        
        internal static string PHIEN_BAN_HIEN_TAI {
            get {
                return ResourceManager.GetString("PHIEN_BAN_HIEN_TAI");
            }
        }
        
        internal static string KHONG_CO_GOI_CAP_NHAT {
            get {
                return ResourceManager.GetString("KHONG_CO_GOI_CAP_NHAT");
            }
        }
    }
}
