// Stand-in for CryptoLicensing (LogicNP.CryptoLicensing): a licence code is signed by its vendor and checked with the
// product's validation key. No code can be checked here, so every code is NotValid and carries nothing readable
// (features, dates, usage days). Codes are still kept in and read from their storage, as CryptoLicensing does.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace LogicNP.CryptoLicensing
{
    public enum LicenseStatus
    {
        Valid = 0,
        NotValid,
        Expired,
        UsageDaysExceeded,
    }

    public enum LicenseStorageMode
    {
        ToFile,
    }

    public class CryptoLicense
    {
        string m_fileStoragePath;

        public string ValidationKey { get; set; }
        public LicenseStorageMode StorageMode { get; set; }

        /// <summary>The code in hand: the one last loaded, or set to be saved.</summary>
        public string LicenseCode { get; set; }

        /// <summary>Where the code is stored: by default a file per validation key under LocalApplicationData.</summary>
        public string FileStoragePath
        {
            get
            {
                if (m_fileStoragePath != null)
                    return m_fileStoragePath;
                string sKey = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(ValidationKey ?? "")))[..16];
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CryptoLicensing", sKey + ".lic");
            }
            set { m_fileStoragePath = value; }
        }

        /// <summary>No code validates here: its signature can't be checked against the validation key.</summary>
        public LicenseStatus Status => LicenseStatus.NotValid;

        /// <summary>Reads the stored code into LicenseCode (null when none is stored); true only for a code that validates.</summary>
        public bool Load()
        {
            try
            {
                LicenseCode = File.Exists(FileStoragePath) ? File.ReadAllText(FileStoragePath) : null;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                LicenseCode = null;
            }
            return LicenseCode != null && Status != LicenseStatus.NotValid;
        }

        /// <summary>Stores LicenseCode (a null code removes the stored one).</summary>
        public bool Save()
        {
            if (LicenseCode == null)
            {
                Remove();
                return true;
            }
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FileStoragePath));
                File.WriteAllText(FileStoragePath, LicenseCode);
                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                return false;
            }
        }

        public void Remove()
        {
            try
            {
                if (File.Exists(FileStoragePath))
                    File.Delete(FileStoragePath);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
            }
        }

        /// <summary>Usage-day counts are kept only for a code that validates; there are none to reset here.</summary>
        public void ResetEvaluationInfo()
        {
        }

        /// <summary>Removes the stored code; the deactivation code is issued only for a code that validates, so none here.</summary>
        public string Deactivate()
        {
            Remove();
            LicenseCode = null;
            return null;
        }

        public bool IsFeaturePresentEx(int featureIndex) => false;
        public DateTime DateExpires => DateTime.MinValue;
        public bool HasDateExpires => false;
        public bool HasMaxUsageDays => false;
        public short RemainingUsageDays => 0;
        public bool HasMaxUniqueUsageDays => false;
        public short RemainingUniqueUsageDays => 0;
    }
}
