namespace ZallaNix
{
    /// <summary>
    /// The addresses of SOLO Server's web services, which activate, refresh and float AeroAquaBIM's licences. The server
    /// is the setting LicenseServerUrl (HKCU\Software\DorleRa Software\AeroAquaBIM); without it, this machine.
    /// </summary>
    internal static class WebServiceHelper
    {
        const string sRegServerUrl = "LicenseServerUrl";
        const string sDefaultServerUrl = "http://localhost/solo/webservices/";

        static string ServiceUrl(string sService)
        {
            string sServer = DMUtil.RegGetStr(sRegServerUrl);
            if (sServer == "")
                sServer = sDefaultServerUrl;
            return sServer.TrimEnd('/') + "/" + sService;
        }

        public static string m_XmlActivationServiceUrl => ServiceUrl("XmlActivationService.asmx");

        public static string m_XmlLicenseFileServiceUrl => ServiceUrl("XmlLicenseFileService.asmx");

        public static string m_XmlNetworkFloatingServiceUrl => ServiceUrl("XmlNetworkFloatingService.asmx");
    }
}
