namespace SydeDex.common
{
    /// <summary>
    /// Registry paths and value names of the plugin's installation, the files kept in
    /// PluginConfig.CONFIG_FOLDER, and the default licence certificate.
    /// </summary>
    class Strings
    {
        public const string RegFPTCA = @"SOFTWARE\NORVOVAN-CA\Plugin";
        public const string RegFPTCAx64 = @"SOFTWARE\Wow6432Node\NORVOVAN-CA\Plugin";
        public const string KeywordPluginVersion = "PluginVersion";
        public const string KeywordPluginName = "PluginName";

        public const string LicenseClientFile = "client_info.dat";
        public const string LicenseRegFile = "license_reg.dat";
        public const string KeywordNewLicense = "NEW_LICENSE";

        public const string LicenseDefaultBase64 = KeyCTX.CLIENT_P12_PATH;
        public const string LicensePassBase64 = KeyCTX.PASSWORD_P12;

        public const string ConfigProxyEnable = "PROXY";
    }
}
