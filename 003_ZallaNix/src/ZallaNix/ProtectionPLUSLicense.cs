using System;
using System.Collections.Generic;
using System.IO;
using com.softwarekey.Client.Licensing;
using com.softwarekey.Client.Licensing.Network;

namespace ZallaNix
{
    /// <summary>
    /// AeroAquaBIM's Protection PLUS licence: the licence file SOLO Server issued to this computer, kept in the user's
    /// application data, with the activation, refresh and validation DMLicense runs on it.
    /// </summary>
    internal class ProtectionPLUSLicense : WritableLicense
    {
        // AeroAquaBIM's key and product in SOLO Server; their values are not part of this repository.
        public static AuthorEncryptionKey key = new AuthorEncryptionKey("<PP_ENVELOPE_KEY>", "<PP_ENVELOPE>");
        const int iProductID = 0; // <PP_PRODUCT_ID>
        const string sProductVersion = "1.1";

        const string sRegActivationPassword = "ActivationPasswordPP";
        const string sRegFloatingSession = "FloatingSessionId";

        static string sFolder =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DorleRa Software", "AeroAquaBIM");

        static string sLicenseFile => Path.Combine(sFolder, "License.xml");

        /// <summary>Where the certificate of a floating licence's network session is kept.</summary>
        public string sAppDataFloatingLicense => Path.Combine(sFolder, "FloatingSession.xml");

        public string EncryptionKeyID => "<PP_ENCRYPTION_KEY_ID>";

        /// <summary>The activation password given with the licence ID; a floating licence opens its sessions with it.</summary>
        public string ActivationPassword => DMUtil.RegGetStr(sRegActivationPassword);

        public ProtectionPLUSLicense(List<SystemIdentifierAlgorithm> identifierAlgorithms)
            : base(key, true, true, iProductID, sProductVersion, identifierAlgorithms)
        {
        }

        public bool Load()
        {
            return Load(out string sError);
        }

        /// <summary>Loads this computer's licence file. With none there is no error (LastError stays null).</summary>
        public bool Load(out string sError)
        {
            sError = "";
            LastError = null;
            if (!File.Exists(sLicenseFile))
                return false;

            if (LoadFile(sLicenseFile))
                return true;

            sError = GetError();
            return false;
        }

        /// <summary>Keeps licence content SOLO Server sent, once it loads.</summary>
        public bool Save(string sLicenseContent)
        {
            if (!Load(sLicenseContent))
                return false;

            try
            {
                Directory.CreateDirectory(sFolder);
                File.WriteAllText(sLicenseFile, sLicenseContent);
                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                LastError = new LicenseError(LicenseError.ERROR_COULD_NOT_SAVE_LICENSE, ex);
                return false;
            }
        }

        /// <summary>Removes this computer's licence: its file, the floating session's certificate and the password.</summary>
        public void Clear()
        {
            foreach (string sPath in new[] { sLicenseFile, sAppDataFloatingLicense })
            {
                try
                {
                    if (File.Exists(sPath))
                        File.Delete(sPath);
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                }
            }
            DMUtil.RegPut(sRegActivationPassword, "");
            DMUtil.RegPut(sRegFloatingSession, "");
            LicenseID = 0;
            LastError = null;
        }

        /// <summary>Activates this computer with a licence ID and its password, and keeps the licence SOLO Server sends.</summary>
        public bool ActivateOnline(int iLicenseID, string sPassword)
        {
            string sLicenseContent = "";
            if (!ActivateInstallationLicenseFile(iLicenseID, sPassword, WebServiceHelper.m_XmlActivationServiceUrl, ref sLicenseContent))
                return false;

            if (!Save(sLicenseContent))
                return false;

            DMUtil.RegPut(sRegActivationPassword, sPassword);
            return true;
        }

        /// <summary>A floating (network) licence: its seats are held through network sessions, not by one computer.</summary>
        public bool IsFloating()
        {
            return ProductOption.OptionType == LicenseProductOption.ProductOptionType.NetworkFloating;
        }

        /// <summary>The licence must be for AeroAquaBIM, in effect today and, unless floating, issued to this computer.</summary>
        public bool Validate()
        {
            if (Product.ProductID != ThisProductID)
                return Invalid(LicenseError.ERROR_INVALID_PRODUCTID);
            if (DateTime.UtcNow < EffectiveStartDate)
                return Invalid(LicenseError.ERROR_LICENSE_NOT_EFFECTIVE_YET);
            if (DateTime.UtcNow.Date > EffectiveEndDate.Date)
                return Invalid(LicenseError.ERROR_LICENSE_EXPIRED);
            if (!IsFloating() && NumberOfMatchingIdentifiers < 1)
                return Invalid(LicenseError.ERROR_LICENSE_SYSTEM_IDENTIFIERS_DONT_MATCH);
            return true;
        }

        bool Invalid(int iError)
        {
            LastError = new LicenseError(iError);
            return false;
        }

        /// <summary>Notes the session whose seat this computer holds (the SDK keeps the certificate file itself).</summary>
        public void SaveCertificate(NetworkSession session)
        {
            DMUtil.RegPut(sRegFloatingSession, session.Certificate?.SessionID ?? "");
        }

        /// <summary>The last error, as shown to the user and sent to support; "" without one.</summary>
        public string GetError()
        {
            return GetError(LastError);
        }

        public string GetError(LicenseError error)
        {
            if (error == null)
                return "";

            return "\n\nError Code " + error.ErrorNumber
                + (error.ExtendedErrorNumber != 0 ? "/" + error.ExtendedErrorNumber : "")
                + "\n" + error.ToString();
        }
    }
}
