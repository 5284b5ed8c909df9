namespace SydeDex.Properties {
    
    
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "16.10.0.0")]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("http://127.0.0.1:8900")]
        public string ENPOINT_URL {
            get {
                return ((string)(this["ENPOINT_URL"]));
            }
            set {
                this["ENPOINT_URL"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string DOWNLOAD_URL {
            get {
                return ((string)(this["DOWNLOAD_URL"]));
            }
            set {
                this["DOWNLOAD_URL"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string CHECK_UPDATE_URL {
            get {
                return ((string)(this["CHECK_UPDATE_URL"]));
            }
            set {
                this["CHECK_UPDATE_URL"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string UPDATE_INSTALLER_INFO {
            get {
                return ((string)(this["UPDATE_INSTALLER_INFO"]));
            }
            set {
                this["UPDATE_INSTALLER_INFO"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string APP_KEY {
            get {
                return ((string)(this["APP_KEY"]));
            }
            set {
                this["APP_KEY"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("3600")]
        public int TIMER_INTERVAL {
            get {
                return ((int)(this["TIMER_INTERVAL"]));
            }
            set {
                this["TIMER_INTERVAL"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string ABOUT_PHONE {
            get {
                return ((string)(this["ABOUT_PHONE"]));
            }
            set {
                this["ABOUT_PHONE"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string ABOUT_EMAIL {
            get {
                return ((string)(this["ABOUT_EMAIL"]));
            }
            set {
                this["ABOUT_EMAIL"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string ABOUT_WEB {
            get {
                return ((string)(this["ABOUT_WEB"]));
            }
            set {
                this["ABOUT_WEB"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool PROXY {
            get {
                return ((bool)(this["PROXY"]));
            }
            set {
                this["PROXY"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string PROXY_HOST {
            get {
                return ((string)(this["PROXY_HOST"]));
            }
            set {
                this["PROXY_HOST"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string PROXY_PORT {
            get {
                return ((string)(this["PROXY_PORT"]));
            }
            set {
                this["PROXY_PORT"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string PROXY_USER {
            get {
                return ((string)(this["PROXY_USER"]));
            }
            set {
                this["PROXY_USER"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string PROXY_PASS {
            get {
                return ((string)(this["PROXY_PASS"]));
            }
            set {
                this["PROXY_PASS"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool AUTO_CHECK_UPDATE {
            get {
                return ((bool)(this["AUTO_CHECK_UPDATE"]));
            }
            set {
                this["AUTO_CHECK_UPDATE"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool SHOW_AGAIN {
            get {
                return ((bool)(this["SHOW_AGAIN"]));
            }
            set {
                this["SHOW_AGAIN"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool USE_GUI {
            get {
                return ((bool)(this["USE_GUI"]));
            }
            set {
                this["USE_GUI"] = value;
            }
        }
    }
}
