// Stand-in for the SOLO Server client SDK's web service clients (com.softwarekey.Client.WebService): the licence server
// always refuses. The add-in's service URLs point at this machine, where no SOLO Server runs; no request is sent, and
// each call fails as the SDK reports a web service call that could not be made (9101), naming the URL it was for.
using System;
using System.Net;
using com.softwarekey.Client.Licensing;

namespace com.softwarekey.Client.WebService
{
    internal static class SoloServer
    {
        internal static LicenseError Refuse(string url) =>
            new LicenseError(LicenseError.ERROR_WEBSERVICE_CALL_FAILED,
                new WebException("The licence server at " + (string.IsNullOrEmpty(url) ? "(no URL)" : url) + " refused the connection.",
                    WebExceptionStatus.ConnectFailure));
    }
}

namespace com.softwarekey.Client.WebService.XmlNetworkFloatingService
{
    /// <summary>SOLO Server's network floating licence service, at Url.</summary>
    public class XmlNetworkFloatingService : IDisposable
    {
        public string Url { get; set; }

        public void Dispose()
        {
        }
    }
}

namespace com.softwarekey.Client.WebService.XmlPublicService
{
    // The add-in imports this namespace; it calls nothing in it.
    internal static class NamespaceImported
    {
    }
}
