// Stand-in for LogicNP.CryptoLicensing, a commercial licensing library that no registry serves:
// only the members this program calls. It can't verify the maker's signatures, so no licence code
// it is given is ever Valid. Load reads a stored code from the registry path, Save writes it.
using System;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace LogicNP.CryptoLicensing
{
    public enum LicenseStorageMode
    {
        WindowsRegistryLocalMachine
    }

    public enum LicenseStatus
    {
        Valid,
        NotValidated,
        InvalidSignature,
        LicenseExpired,
        FreeUseInvalidComputerName
    }

    public enum SerialValidationResult
    {
        Success,
        Failed,
        NotASerial
    }

    public class CryptoLicense
    {
        /// <summary>
        /// A serial is groups of five letters or digits joined by dashes, at least four groups.
        /// </summary>
        private static readonly Regex SERIAL_FORMAT = new Regex(@"^[A-Za-z0-9]{5}(-[A-Za-z0-9]{5}){3,}$");

        private readonly string validationKey;
        private string licenseCode;

        public CryptoLicense(LicenseStorageMode storageMode, string validationKey)
        {
            this.validationKey = validationKey;
            Status = LicenseStatus.NotValidated;
        }

        /// <summary>
        /// Hive, key and value of the stored code, e.g. "HKCU\Software\Product\@License".
        /// </summary>
        public string RegistryStoragePath { get; set; }

        public string LicenseServiceURL { get; set; }

        public Assembly HostAssembly { get; set; }

        public LicenseStatus Status { get; private set; }

        public string LicenseCode
        {
            get { return licenseCode; }
            set
            {
                licenseCode = value;
                // A code is valid only with the maker's signature, which can't be checked here.
                Status = string.IsNullOrEmpty(value) ? LicenseStatus.NotValidated : LicenseStatus.InvalidSignature;
            }
        }

        public bool IsSerial(string code)
        {
            return code != null && SERIAL_FORMAT.IsMatch(code.Trim());
        }

        /// <summary>
        /// Turning a serial into a licence needs the maker's key, so a serial always fails.
        /// </summary>
        public SerialValidationResult GetLicenseFromSerial(string serial)
        {
            if (!IsSerial(serial))
            {
                return SerialValidationResult.NotASerial;
            }
            Status = LicenseStatus.InvalidSignature;
            return SerialValidationResult.Failed;
        }

        public Exception GetStatusException(LicenseStatus status)
        {
            return status == LicenseStatus.Valid ? null : new Exception(string.Format("The licence status is {0}.", status));
        }

        public bool Load()
        {
            string valueName;
            using (RegistryKey key = OpenStorageKey(false, out valueName))
            {
                string code = key != null ? key.GetValue(valueName) as string : null;
                if (string.IsNullOrEmpty(code))
                {
                    return false;
                }
                LicenseCode = code;
                return true;
            }
        }

        public void Save()
        {
            string valueName;
            using (RegistryKey key = OpenStorageKey(true, out valueName))
            {
                key.SetValue(valueName, LicenseCode ?? string.Empty);
            }
        }

        public string GetLocalMachineCodeAsString()
        {
            using (SHA1 sha = SHA1.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName + "|" + Environment.ProcessorCount + "|" + validationKey));
                return Convert.ToBase64String(hash, 0, 12);
            }
        }

        private RegistryKey OpenStorageKey(bool writable, out string valueName)
        {
            string path = RegistryStoragePath;
            int at = path.LastIndexOf(@"\@", StringComparison.Ordinal);
            valueName = path.Substring(at + 2);
            string keyPath = path.Substring(0, at);
            int slash = keyPath.IndexOf('\\');
            RegistryKey hive = keyPath.Substring(0, slash) == "HKLM" ? Registry.LocalMachine : Registry.CurrentUser;
            string subKey = keyPath.Substring(slash + 1);
            return writable ? hive.CreateSubKey(subKey) : hive.OpenSubKey(subKey, false);
        }
    }
}
