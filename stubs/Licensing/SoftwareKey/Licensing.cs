// Stand-in for the SOLO Server client SDK's licensing core (Protection PLUS 5 .NET, com.softwarekey.Client.Licensing):
// its errors, system identifier algorithms, the author's encryption key and the licence classes. A licence file is
// encrypted and signed by SOLO Server; no signature can be verified here, so no licence content loads, and every call
// to SOLO Server is refused (com.softwarekey.Client.WebService). Names follow the SDK's public samples; the floating
// option type's name is a guess.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using com.softwarekey.Client.WebService;

namespace com.softwarekey.Client.Licensing
{
    /// <summary>An SDK error: its number (9xxx), SOLO Server's extended number (5xxx) when the server answered, and the
    /// exception behind it.</summary>
    public class LicenseError
    {
        public const int ERROR_NONE = 0;
        public const int ERROR_VERIFICATION_FAILED = 9005;
        public const int ERROR_INVALID_PRODUCTID = 9021;
        public const int ERROR_WEBSERVICE_CALL_FAILED = 9101;
        public const int ERROR_COULD_NOT_LOAD_LICENSE = 9200;
        public const int ERROR_COULD_NOT_SAVE_LICENSE = 9201;
        public const int ERROR_LICENSE_NOT_EFFECTIVE_YET = 9202;
        public const int ERROR_LICENSE_EXPIRED = 9203;
        public const int ERROR_NETWORK_CERTIFICATE_REQUIRED = 9208;
        public const int ERROR_SYSTEM_TIME_INVALID = 9301;
        public const int ERROR_LICENSE_SYSTEM_IDENTIFIERS_DONT_MATCH = 9400;

        static readonly Dictionary<int, string> Descriptions = new Dictionary<int, string>
        {
            [ERROR_NONE] = "No error.",
            [ERROR_VERIFICATION_FAILED] = "The requested verification operation has failed.",
            [ERROR_INVALID_PRODUCTID] = "The Product ID is not valid.",
            [ERROR_WEBSERVICE_CALL_FAILED] = "An unexpected failure occurred during an attempt to call a Web Service.",
            [ERROR_COULD_NOT_LOAD_LICENSE] = "License could not be loaded.",
            [ERROR_COULD_NOT_SAVE_LICENSE] = "License could not be saved.",
            [ERROR_LICENSE_NOT_EFFECTIVE_YET] = "License is not yet effective.",
            [ERROR_LICENSE_EXPIRED] = "License has expired.",
            [ERROR_NETWORK_CERTIFICATE_REQUIRED] = "A valid network session certificate is required but is not present.",
            [ERROR_SYSTEM_TIME_INVALID] = "System time is not valid.",
            [ERROR_LICENSE_SYSTEM_IDENTIFIERS_DONT_MATCH] = "License system identifiers do not match.",
        };

        public LicenseError(int errorNumber) : this(errorNumber, null) { }

        public LicenseError(int errorNumber, Exception ex)
        {
            ErrorNumber = errorNumber;
            ErrorException = ex;
        }

        public int ErrorNumber { get; }

        /// <summary>SOLO Server's own error number; 0 when the server gave none (the call never reached it).</summary>
        public int ExtendedErrorNumber { get; }

        public Exception ErrorException { get; }

        public override string ToString() =>
            "Error " + ErrorNumber + ": " + (Descriptions.TryGetValue(ErrorNumber, out string s) ? s : "Unknown error.")
            + (ErrorException != null ? " " + ErrorException.Message : "");
    }

    /// <summary>A way of identifying this computer; a licence is issued to the identifiers it had when activated.</summary>
    public abstract class SystemIdentifierAlgorithm
    {
        internal abstract IEnumerable<string> Identify();
    }

    public class NicIdentifierAlgorithm : SystemIdentifierAlgorithm
    {
        internal override IEnumerable<string> Identify() =>
            NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Select(n => "NIC:" + n.GetPhysicalAddress())
                .Where(s => s != "NIC:");
    }

    public class ComputerNameIdentifierAlgorithm : SystemIdentifierAlgorithm
    {
        internal override IEnumerable<string> Identify() => new[] { "ComputerName:" + Environment.MachineName };
    }

    public class HardDiskVolumeSerialIdentifierAlgorithm : SystemIdentifierAlgorithm
    {
        // Volume serial numbers are a Windows notion: elsewhere this algorithm finds none.
        internal override IEnumerable<string> Identify() => Enumerable.Empty<string>();
    }

    public class UserNameIdentifierAlgorithm : SystemIdentifierAlgorithm
    {
        internal override IEnumerable<string> Identify() => new[] { "UserName:" + Environment.UserName };
    }

    /// <summary>The author's key, with which SOLO Server's licence files and certificates are decrypted and verified.</summary>
    public class AuthorEncryptionKey
    {
        public AuthorEncryptionKey(string envelopeKey, string envelope)
        {
            EnvelopeKey = envelopeKey;
            Envelope = envelope;
        }

        internal string EnvelopeKey { get; }
        internal string Envelope { get; }
    }

    public class LicenseCustomer
    {
        public int CustomerID { get; set; }
        public string CompanyName { get; set; } = "";
    }

    public class LicenseProduct
    {
        public int ProductID { get; set; }
    }

    /// <summary>How the licence is sold: for one computer, a volume licence, or a floating (network) licence.</summary>
    public class LicenseProductOption
    {
        public enum ProductOptionType
        {
            FullNonExpiring,
            VolumeLicense,
            NetworkFloating,
        }

        public ProductOptionType OptionType { get; set; }
    }

    /// <summary>A licence issued by SOLO Server: its content is read from a licence file and must carry the server's
    /// signature. The stand-in can verify none, so no content loads; its fields keep their empty values.</summary>
    public class License
    {
        readonly List<SystemIdentifierAlgorithm> m_identifierAlgorithms;
        readonly List<string> m_authorizedIdentifiers = new List<string>();

        public License(AuthorEncryptionKey key, bool useEncryption, bool useSignature, int productId, string productVersion,
            List<SystemIdentifierAlgorithm> identifierAlgorithms)
        {
            EncryptionKey = key;
            ThisProductID = productId;
            ThisProductVersion = productVersion;
            m_identifierAlgorithms = identifierAlgorithms ?? new List<SystemIdentifierAlgorithm>();
        }

        protected AuthorEncryptionKey EncryptionKey { get; }
        protected int ThisProductID { get; }
        protected string ThisProductVersion { get; }

        public LicenseError LastError { get; protected set; }
        public int LicenseID { get; set; }
        public string InstallationID { get; set; } = "";
        public string InstallationName { get; set; } = "";
        public DateTime SignatureDate { get; protected set; }
        public DateTime EffectiveStartDate { get; set; }
        public DateTime EffectiveEndDate { get; set; }
        public int QuantityOrdered { get; protected set; }
        public LicenseCustomer Customer { get; } = new LicenseCustomer();
        public LicenseProduct Product { get; } = new LicenseProduct();
        public LicenseProductOption ProductOption { get; } = new LicenseProductOption();

        /// <summary>How many of the identifiers the licence was issued to this computer has now.</summary>
        public int NumberOfMatchingIdentifiers
        {
            get
            {
                var current = new HashSet<string>(m_identifierAlgorithms.SelectMany(a => a.Identify()), StringComparer.OrdinalIgnoreCase);
                return m_authorizedIdentifiers.Count(current.Contains);
            }
        }

        /// <summary>Loads licence content as SOLO Server issued it; its signature can't be verified here, so it fails.</summary>
        public bool Load(string lfContent)
        {
            LastError = new LicenseError(LicenseError.ERROR_VERIFICATION_FAILED,
                new InvalidDataException("The licence content's signature can't be verified with this computer's licensing stand-in."));
            return false;
        }

        public bool LoadFile(string path)
        {
            string content;
            try
            {
                content = File.ReadAllText(path);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                LastError = new LicenseError(LicenseError.ERROR_COULD_NOT_LOAD_LICENSE, ex);
                return false;
            }
            return Load(content);
        }

        /// <summary>Asks SOLO Server for the licence's current content. Refused here.</summary>
        public bool RefreshLicense(string url, ref string licenseContent)
        {
            LastError = SoloServer.Refuse(url);
            return false;
        }

        /// <summary>Activates this installation with SOLO Server and receives its licence content. Refused here.</summary>
        public bool ActivateInstallationLicenseFile(int licenseId, string password, string url, ref string licenseContent)
        {
            LastError = SoloServer.Refuse(url);
            return false;
        }
    }

    /// <summary>A licence the application may write itself (evaluations), besides the ones SOLO Server issues.</summary>
    public class WritableLicense : License
    {
        public WritableLicense(AuthorEncryptionKey key, bool useEncryption, bool useSignature, int productId, string productVersion,
            List<SystemIdentifierAlgorithm> identifierAlgorithms)
            : base(key, useEncryption, useSignature, productId, productVersion, identifierAlgorithms)
        {
        }
    }
}

namespace com.softwarekey.Client.Licensing.Local
{
    // The add-in imports this namespace; it calls nothing in it.
    internal static class NamespaceImported
    {
    }
}
