/*
 * Gates application features on the state of a CryptoLicense stored in the registry, through one
 * lazily created shared instance. The constructor picks a registry location for the license, loads
 * it, and flags an expired or machine-mismatched license that the user has not yet been told
 * about. Version maps the license status to a tier, and CheckAvailability looks the requested
 * feature up in that tier's list, optionally showing a dialog when a higher tier would unlock it.
 * ValidateLicense turns a serial or license code into a valid license, through the web service
 * when the input is a serial, and saves it or throws a localized exception.
 */
using System;
using System.Linq;
using System.Text;
using System.Reflection;
using System.Windows;
using LogicNP.CryptoLicensing;
using VD.Core.ActivateWebService;
using NLog;
using WPFLocalization;

namespace VD.Core {
    public class FunctionalityManagementCore {
        static FunctionalityManagementCore instance = null;

        public enum ApplicationVersion { BETA, Standard, Premium }
        public enum LimitedFunctions {
            History,
            ConnectionSettings,
            ProfilesSettings,
            SchedulerSettings,
            OutputProfilesManagement,
            Disk,
            Trace,
            DisableActivationMenu,
            DownloadCopyrightProtected,
            ExtraProfiles,
            Rss,
            Burner,
            RtmpDownload
        }

        /// <summary>
        /// Standard users get only ConnectionSettings; every other feature is refused in that tier.
        /// </summary>
        LimitedFunctions[] standardAvailableFunctions = {
            LimitedFunctions.ConnectionSettings
        };

        /// <summary>
        /// Premium holds 11 of the 13 features; Trace and DisableActivationMenu are left out.
        /// </summary>
        LimitedFunctions[] premiumAvailableFunctions = {
            LimitedFunctions.History,
            LimitedFunctions.ConnectionSettings,
            LimitedFunctions.ProfilesSettings,
            LimitedFunctions.SchedulerSettings,
            LimitedFunctions.OutputProfilesManagement,
            LimitedFunctions.Disk,
            LimitedFunctions.DownloadCopyrightProtected,
            LimitedFunctions.ExtraProfiles,
            LimitedFunctions.Rss,
            LimitedFunctions.Burner,
            LimitedFunctions.RtmpDownload
        };
        
        /// <summary>
        /// Beta holds 12 features; ExtraProfiles is the only one it lacks.
        /// </summary>
        LimitedFunctions[] betaAvailableFunctions = {
            LimitedFunctions.History,
            LimitedFunctions.ConnectionSettings,
            LimitedFunctions.ProfilesSettings,
            LimitedFunctions.SchedulerSettings,
            LimitedFunctions.OutputProfilesManagement,
            LimitedFunctions.Disk,
            LimitedFunctions.DisableActivationMenu,
            LimitedFunctions.Trace,
            LimitedFunctions.DownloadCopyrightProtected,
            LimitedFunctions.Rss,
            LimitedFunctions.Burner,
            LimitedFunctions.RtmpDownload
        };

        /// <summary>
        /// Passed to the CryptoLicense constructor below as its validation key.
        /// </summary>
        static string VALIDATION_KEY = "AMAAMACmn689X1gIE4hF053rFew/Absxp/c9t7bZxBbME7IDBU4QcGz4j9oDL1R8795vsxMDAAEAAQ==";

        /// <summary>
        /// Static and shared by every caller; its storage path and service URL are set in the
        /// constructor before the first Load.
        /// </summary>
        static CryptoLicense license = new CryptoLicense(LicenseStorageMode.WindowsRegistryLocalMachine, VALIDATION_KEY);

        static Logger logger = LogManager.GetCurrentClassLogger();

        static string licenseRegPath = @"Software\TelmeLin";
        static string licenseRegKey = "License";
        /// <summary>
        /// Name of a probe value that GetLicenseLocation writes and deletes at once to test whether
        /// HKLM is writable.
        /// </summary>
        static string testRegKey = "Test";

        /// <summary>
        /// Set once in the constructor; stays false if the license does not load or the user has
        /// already been notified.
        /// </summary>
        public bool IsOldLicense { get; private set; }

        FunctionalityManagementCore() {
            logger.Trace("FunctionalityManagementCore");
            try {
                // The storage path must be set before Load, or the license would be read from the
                // wrong hive.
                license.RegistryStoragePath = GetLicenseLocation();
                license.LicenseServiceURL = @"http://activate.licensing.example/LicenseService3/service.asmx";
                license.HostAssembly = Assembly.GetExecutingAssembly();
                IsOldLicense = false;
                if (license.Load()) {
                    // True only for a loaded license whose status is LicenseExpired or
                    // FreeUseInvalidComputerName, and only while the OldLicenseNotified setting is
                    // still false.
                    IsOldLicense = (license.Status == LicenseStatus.LicenseExpired || license.Status == LicenseStatus.FreeUseInvalidComputerName)
                                   &&
                                   !ApplicationSettings.Instance.OldLicenseNotified;
                }
            } catch (System.Exception ex) {
                // Errors are logged and swallowed, so the instance is still created and later
                // checks see whatever status the license holds.
                logger.TraceException("FunctionalityManagementCore", ex);
            }
        }

        /// <summary>
        /// Chooses the hive in this order: an existing License value under HKLM, then one under
        /// HKCU, then HKLM if a test value can be written and deleted there, and HKCU otherwise.
        /// </summary>
        string GetLicenseLocation() {
            logger.Trace("GetLicenseLocation");
            string result;
            Microsoft.Win32.RegistryKey rKey = null;
            try {
                // Opening for write access can throw without admin rights; the outer catch then
                // returns HKCU without checking HKCU for an existing value.
                rKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(licenseRegPath, true);
                Object rValue = null;
                if(rKey!=null) {
                    rValue = rKey.GetValue(licenseRegKey);
                }
                if(rValue != null) {
                    //try local machine
                    result = @"HKLM\Software\TelmeLin\@License";
                } else {
                    //try current user
                    Microsoft.Win32.RegistryKey rKeyCU = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(licenseRegPath, false);
                    if(rKeyCU != null) {
                        rValue = rKeyCU.GetValue(licenseRegKey);
                        rKeyCU.Close();
                    }
                    if(rValue != null) {
                        result = @"HKCU\Software\TelmeLin\@License";
                    } else {
                        try {
                            if(rKey == null) {
                                // The key is created here only when no License value exists in
                                // either hive.
                                rKey = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(licenseRegPath);
                            }
                            rKey.SetValue(testRegKey, "Test");
                            rKey.DeleteValue(testRegKey);
                            result = @"HKLM\Software\TelmeLin\@License";
                        } catch {
                            result = @"HKCU\Software\TelmeLin\@License";
                        }
                    }
                }
            } catch {
                // Any failure in the lookups above falls back to the per-user location.
                result = @"HKCU\Software\TelmeLin\@License";
            } finally {
                // rKey may come from OpenSubKey or CreateSubKey; both paths are closed here.
                if(rKey != null) {
                    rKey.Close();
                }
            }
            logger.Trace(string.Format("GetLicenseLocation={0}", result));
            return result;
        }

        public bool CurrentUserOnly {
            get {
                // Depends on the "HKCU" prefix of the path strings built in GetLicenseLocation.
                return license.RegistryStoragePath.StartsWith("HKCU");
            }
        }

        public static FunctionalityManagementCore Instance {
            get {
                logger.Trace("Get Instance");
                // Created on first access, which also runs the registry lookup and the license
                // load.
                if (instance == null) {
                    instance = new FunctionalityManagementCore();
                }
                return instance;
            }
        }

        public ApplicationVersion Version {
            get {
                logger.Trace("Version get");
                // Any status other than Valid yields Standard; this getter returns Premium or
                // Standard and nothing else.
                if(license.Status != LicenseStatus.Valid) {
                    return ApplicationVersion.Standard;
                }
                return ApplicationVersion.Premium;
            }
        }

        /// <summary>
        /// Passes a null message, so the dialog keeps its default text.
        /// </summary>
        public bool CheckAvailability(LimitedFunctions functionality, bool displayNotification, Window owner = null) {
            return CheckAvailability(functionality, displayNotification, null, owner);
        }

        public bool CheckAvailability(LimitedFunctions functionality, bool displayNotification, string notificationMessage, Window owner) {
            logger.Trace("CheckAvailability");
            // Membership in all three lists is computed up front because the Premium result also
            // decides whether a dialog is shown.
            bool StandardFunctionality = standardAvailableFunctions.Contains(functionality);
            bool PremiumFunctionality = premiumAvailableFunctions.Contains(functionality);
            bool BetaFunctionality = betaAvailableFunctions.Contains(functionality);
            bool result;
            switch (Version) {
                case ApplicationVersion.Standard:
                    result = StandardFunctionality;
                    break;
                case ApplicationVersion.Premium:
                    result = PremiumFunctionality;
                    break;
                case ApplicationVersion.BETA:
                    result = BetaFunctionality;
                    break;
                default:
                    result = false;
                    break;
            }
            if (!result) {
                if (displayNotification) {
                    // The dialog appears only for features the Premium tier unlocks; for example,
                    // Rss under Standard returns false and shows it, while Trace under Standard
                    // returns false silently.
                    if (PremiumFunctionality) {
                        TelmeLin.UI.CustomMessageBox s = new TelmeLin.UI.CustomMessageBox();
                        if (owner != null) {
                            s.Owner = owner;
                        }
                        if (notificationMessage != null) {
                            s.Message = notificationMessage;
                        }
                        s.ShowDialog();
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Returns true on success and otherwise throws; it never returns false.
        /// </summary>
        public bool ValidateLicense(string licOrSerial) {
            logger.Trace("ValidateLicense");
            string licenseWSCode = null;
            // Only input in serial format is sent to the web service; other input goes straight to
            // the local check below.
            if (license.IsSerial(licOrSerial)) {
                try {
                    LicenseServiceClass serv = new LicenseServiceClass();
                    licenseWSCode = serv.GetLicenseFromSerial(licOrSerial);
                    // An empty answer from the service counts as rejection of the serial.
                    if (string.IsNullOrEmpty(licenseWSCode)) {
                        // This is rethrown only if InvalidLicenseException derives from
                        // TelmeLinException. Otherwise the catch below logs it and the local
                        // check runs.
                        throw new InvalidLicenseException(string.Format(LocExtension.GetString("InvalidLicenseMessage2"), LocExtension.GetString("InvalidLicenseVersion")));
                    }
                } catch (TelmeLinException) {
                    throw;
                } catch (System.Exception ex) {
                    // A network failure is raised to the caller as a connection error instead of
                    // falling back to the local check.
                    if(ex is System.Net.WebException) {
                        throw new TelmeLinException(LocExtension.GetString("LicenseServerConnectionError"), ex);
                    } else {
                        // Any other service error is only logged, and the local serial check below
                        // still runs.
                        logger.DebugException("Unable to get license from serial", ex);
                    }
                }
            }
            if(!string.IsNullOrEmpty(licenseWSCode)) {
                // A code from the service replaces the license directly, skipping the local serial
                // check.
                license.LicenseCode = licenseWSCode;
            } else {
                // Failed throws below; NotASerial means the input is used as a license code
                // itself; any other result leaves license state to the library.
                SerialValidationResult serialCheck = license.GetLicenseFromSerial(licOrSerial);
                if (serialCheck == SerialValidationResult.Failed) {
                    System.Exception ex = license.GetStatusException(license.Status);
                    TelmeLinException vde;
                    try {
                        logger.DebugException("ValidateLicense #1 failed - {0}", ex);
                    } catch (System.Exception ex2) {
                        logger.DebugException("ValidateLicense", ex2);
                    }
                    if (ex != null) {
                        // The message joins the localized status text and the library's exception
                        // text as "explanation:detail".
                        vde = new TelmeLinException(string.Format(LocExtension.GetString("InvalidLicenseMessage"), string.Format("{0}:{1}", LicenseStatusExplanation(license.Status), ex.Message)));
                    } else {
                        vde = new TelmeLinException(string.Format(LocExtension.GetString("InvalidLicenseMessage"), LicenseStatusExplanation(license.Status)));
                    }
                    throw vde;
                }
                if (serialCheck == SerialValidationResult.NotASerial) {
                    license.LicenseCode = licOrSerial;
                }
            }
            // Checked again because a license code set above can still be expired or bound to
            // another machine.
            if (license.Status != LicenseStatus.Valid) {
                System.Exception ex = license.GetStatusException(license.Status);
                TelmeLinException vde;
                try {
                    logger.DebugException("ValidateLicense #2 failed - {0}", ex);
                } catch (System.Exception ex2) {
                    logger.DebugException("ValidateLicense", ex2);
                }
                if (ex != null) {
                    vde = new TelmeLinException(string.Format(LocExtension.GetString("InvalidLicenseMessage"), string.Format("{0}:{1}", LicenseStatusExplanation(license.Status), ex.Message)));
                } else {
                    vde = new TelmeLinException(string.Format(LocExtension.GetString("InvalidLicenseMessage"), LicenseStatusExplanation(license.Status)));
                }
                throw vde;
            }
            // Saved only after the status is Valid, to the registry path picked in the
            // constructor.
            license.Save();
            return true;
        }

        private string LicenseStatusExplanation(LicenseStatus status) {
            logger.Trace("LicenseStatusExplanation");
            // Builds the resource key from the enum name; for example, LicenseExpired looks up
            // "LS_LicenseExpired".
            return LocExtension.GetString("LS_"+System.Enum.GetName(typeof(LicenseStatus), status));
        }


        /// <summary>
        /// Passes straight through to the shared license, which uses this assembly in its checks.
        /// </summary>
        public Assembly HostAssembly {          
            get {
                logger.Trace("HostAssembly get");
                return license.HostAssembly;
            }
            set {
                logger.Trace("HostAssembly set");
                license.HostAssembly = value;
            }
        }
        /// <summary>
        /// Checks only whether the text has serial format; the serial is not validated against any
        /// license.
        /// </summary>
        public bool CheckSerialFormat(string serialKey) {
            logger.Trace("CheckSerialFormat");
            return license.IsSerial(serialKey);
        }

        public bool IsRegistered {
            get {
                logger.Trace("IsRegistered get");
                // Matches the test in Version, so IsRegistered is true exactly when Version is
                // Premium.
                return license.Status == LicenseStatus.Valid;
            }
        }

        public string MachineCode {
            get {
                logger.Trace("MachineCode get");
                // Comes from the license library for the current computer, for example for a user
                // to quote when requesting a license.
                return license.GetLocalMachineCodeAsString();
            }
        }
    }
}
