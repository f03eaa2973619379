// Stand-in for the SOLO Server client SDK's network floating licensing (com.softwarekey.Client.Licensing.Network):
// a session holds a seat of a floating licence through SOLO Server, which refuses every call here, so no session
// opens; a certificate read from a file carries SOLO Server's signature, which can't be verified here.
using System;
using System.Collections.Generic;
using System.IO;
using com.softwarekey.Client.WebService;
using com.softwarekey.Client.WebService.XmlNetworkFloatingService;

namespace com.softwarekey.Client.Licensing.Network
{
    /// <summary>The proof of a seat SOLO Server allocated to a session, and until when.</summary>
    public class NetworkSessionCertificate
    {
        // A certificate file is signed by SOLO Server; its content can't be verified here, so nothing is read from it.
        public NetworkSessionCertificate(AuthorEncryptionKey key, string path, bool useEncryption, bool useSignature)
        {
        }

        public string SessionID { get; internal set; } = "";
        public DateTime AllocatedDate { get; internal set; }
        public DateTime AllocatedUntilDate { get; internal set; }
        public DateTime LastPollDate { get; internal set; }
    }

    public class NetworkSession
    {
        readonly string m_certificatePath;

        public NetworkSession(AuthorEncryptionKey key, bool useEncryption, bool useSignature,
            List<SystemIdentifierAlgorithm> identifierAlgorithms, string certificatePath, bool loadExistingCertificate)
        {
            m_certificatePath = certificatePath;
            if (loadExistingCertificate && File.Exists(certificatePath))
                LastError = new LicenseError(LicenseError.ERROR_VERIFICATION_FAILED,
                    new InvalidDataException("The session certificate's signature can't be verified with this computer's licensing stand-in."));
        }

        public LicenseError LastError { get; private set; }

        /// <summary>The certificate of the open session; null while none is open.</summary>
        public NetworkSessionCertificate Certificate { get; private set; }

        public bool OpenSession(int licenseId, string password, string installationName, XmlNetworkFloatingService webService) => Refused(webService);

        public bool PollSession(XmlNetworkFloatingService webService) => Refused(webService);

        public bool CloseSession(XmlNetworkFloatingService webService) => Refused(webService);

        /// <summary>Forgets the session here: the certificate and its file.</summary>
        public void ClearSession()
        {
            Certificate = null;
            try
            {
                if (!string.IsNullOrEmpty(m_certificatePath) && File.Exists(m_certificatePath))
                    File.Delete(m_certificatePath);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
            }
        }

        /// <summary>
        /// Every session call fails here without sending a request, whereas the SDK's OpenSession,
        /// PollSession and CloseSession call SOLO Server.
        /// </summary>
        bool Refused(XmlNetworkFloatingService webService)
        {
            LastError = SoloServer.Refuse(webService?.Url);
            return false;
        }
    }

    /// <summary>Checks that a session holds a seat now.</summary>
    public class NetworkSessionValidation
    {
        readonly NetworkSession m_session;

        public NetworkSessionValidation(NetworkSession session, License license)
        {
            m_session = session;
        }

        public LicenseError LastError { get; private set; }

        public bool Validate()
        {
            NetworkSessionCertificate certificate = m_session?.Certificate;
            if (certificate == null || string.IsNullOrEmpty(certificate.SessionID))
            {
                LastError = new LicenseError(LicenseError.ERROR_NETWORK_CERTIFICATE_REQUIRED);
                return false;
            }
            if (DateTime.UtcNow > certificate.AllocatedUntilDate)
            {
                LastError = new LicenseError(LicenseError.ERROR_SYSTEM_TIME_INVALID);
                return false;
            }
            return true;
        }
    }
}
