/*
 * Runs as a console entry point that takes one argument and performs a matching maintenance
 * action, logging failures to the Windows event log. The actions are: add or remove the DIS
 * application under the OME website; copy contact details from a temporary registry key into the
 * persistence store; remove duplicate rows from the AssetOverview table in phome.db; fill in
 * missing device descriptions and diagnostic tool types on stored assets; clear one specific
 * schedule cron string; and uninstall DSET and Lasso through msiexec when they are not running.
 * Main sets two pieces of static state, the event log source and CultureName, before calling any
 * action; the uninstall methods read CultureName to pick the language of their message. Most
 * actions catch every exception and write it to the log, but AddDeviceDesc, ResetCronString and
 * AddToolType have no catch, so their exceptions leave Main.
 */
namespace Torritix.Services.PHome.CustomInstallActions
{
    using Torritix.Services.Ph.Ome.DeviceFiltering;
    using Torritix.Services.Ph.Ome.Persistence;
    using Torritix.Services.PHome.Console.Common;
    using Torritix.Services.PHome.Objects.Persistable;
    using Torritix.Services.PHome.Objects.Serviceable;
    using Torritix.Services.PHome.Setting;
    using Microsoft.Win32;
    using System;
    using System.Collections.Generic;
    using System.Data.Common;
    using System.Data.SQLite;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO;
    using System.Management;
    using System.Net;
    using System.ServiceProcess;
    using System.Text.RegularExpressions;
    using System.Threading;
    using System.Windows.Forms;

    /// <summary>
    /// CustomInstallActions class for PHome Application
    /// </summary>
    public class CustomInstallActions
    {
        /// <summary>
        /// PHome registry root path
        /// </summary>
        private const string REGISTRY_ROOT = "SOFTWARE\\Torritix\\Torritix Integrated Support";

        /// <summary>
        /// Registry key read by MoveContactDetailsToDB; its named values hold the contact, company,
        /// country, language and e-mail preference to be copied into the store.
        /// </summary>
        private const string REGISTRY_ROOT_TEMP = "SOFTWARE\\TorritixPh\\tempbackup";
        
        /// <summary>
        /// To query Install directory of Phome
        /// </summary>
        private const string INSTALL_DIR_KEY_NAME = "InstallDir";

        /// <summary>
        /// OME Applications registry root
        /// </summary>
        private const string OME_REGISTRY_ROOT = "SOFTWARE\\Torritix Computer Corporation\\Torritix OpenManage Essentials";

        /// <summary>
        /// OME Website name query key
        /// </summary>
        private const string WEBSITENAME_KEY_NAME = "Website (Primary)";

        /// <summary>
        /// Old OME website name
        /// </summary>
        private const string OLDER_OME_WEBSITE_NAME = "TorritixSystemsEssentials";

        /// <summary>
        /// DIS Application name
        /// </summary>
        private const string DIS_APPLICATION_NAME = "DIS";

        /// <summary>
        /// Replace string
        /// </summary>
        private const string STRING_TO_REPLACE = "BIN";

        /// <summary>
        /// String Replace
        /// </summary>
        private const string STRING_TO_REPLACE_WITH = "WWWROOT";

        /// <summary>
        /// Phome Third Party Backup folder path
        /// </summary>
        private const string PHOMEDB_BACKUP_PATH = @"C:\Program Files (x86)\Torritix";

        /// <summary>
        /// Presence of these keys marks DSET or Lasso as installed; each is looked up first in the
        /// default registry view and then in the 64-bit view, via GetLocalRegistryKey.
        /// </summary>
        private const string DsetRegKey = @"SOFTWARE\Torritix\DSET";
        private const string LassoRegKey = @"SOFTWARE\Torritix\Lasso";
        private const string DsetKeyName = "ClientVersion";
        private const string LassoKeyName = "Version";
        /// <summary>
        /// Thirty minutes in milliseconds (30 × 60 × 1000 = 1,800,000), passed to LaunchProcess as
        /// the longest wait for msiexec before the process is killed.
        /// </summary>
        private static readonly int timeout = 30 * 60 * 1000;
        /// <summary>
        /// Opened relative to the base key returned by GetLocalRegistryKey, so the uninstall list
        /// is searched in the same registry view where the tool's key was found.
        /// </summary>
        private const string UninstallPath = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall";
        /// <summary>
        /// Shared by every method in the class; the Source is set to "Application" in Main and
        /// again in both uninstall methods, because those methods are public and may be called
        /// without Main.
        /// </summary>
        private static EventLog log = new EventLog();
        /// <summary>
        /// Cultures for which the uninstall methods have a translated message; any other installed
        /// UI culture falls back to en-US in Main.
        /// </summary>
        private static readonly List<string> SupportedCultures = new List<string> { "en-US", "de-DE", "es-ES", "fr-FR", "ja-JP", "zh-CN" };
        /// <summary>
        /// Stays null until Main runs; when an uninstall method is called without Main, the switch
        /// on a null CultureName reaches its default case and shows English.
        /// </summary>
        private static string CultureName = null;
        /// <summary>
        /// Handles the calls to the Installer actions.
        /// </summary>
        /// <param name="args">The argument passed in. Only one argument can be passed.</param>
        private static void Main(string[] args)
        {
            // Set before any action runs, so every log entry written by the actions has a source.
            log.Source = "Application";
            var installedCulture = CultureInfo.InstalledUICulture;
            // Worked case: an installed UI culture of "fr-CA" is not in the list and becomes
            // "en-US", while "de-DE" is kept. The invariant culture has an empty Name and also
            // becomes "en-US".
            if (string.IsNullOrEmpty(installedCulture.Name) || !SupportedCultures.Contains(installedCulture.Name))
            {
                CultureName = "en-US";
            }
            else
            {
                CultureName = installedCulture.Name;
            }
            // Keeps the thread's UI culture the same as the one used to pick the hard-coded
            // messages.
            Thread.CurrentThread.CurrentUICulture = new CultureInfo(CultureName);
            // Arguments are matched exactly and case-sensitively. An unrecognised argument matches
            // no branch, so the program exits without doing anything. Only args[0] is examined.
            if (args[0] == "configureSecureUI")
            {
                CreateVirtualDir();
                return;
            }
            else if (args[0] == "uninstallConfigureSecureUI")
            {
                UnInstallDISApp();
                return;
            }
            else if (args[0] == "AlterAssetOverview")
            {
                AlterAssetOverviewTable();
                return;
            }
            else if (args[0] == "AddDeviceDescription")
            {
                AddDeviceDesc();
                return;
            }
            else if (args[0] == "ResetCronString")
            {
                ResetCronString();
                return;
            }
            else if (args[0] == "UninstallDSETLasso")
            {
                Thread.Sleep(120000); //Wait for 2 mins to get Lasso/DSET in running state.
                //Workaround - CAS crashing even during retry.
                UninstallDsetBuild(false);
                // Runs after the DSET uninstall has finished, because LaunchProcess waits for
                // msiexec to exit. Both calls pass false, so a message box is shown for a tool
                // that is running. The return values are ignored.
                UninstallLassoBuild(false);
                return;
            }
            else if (args[0] == "AddDiagnosticsTool")
            {
                AddToolType();
                return;
            }
            else if (args[0] == "MoveContactDetailsToDB")
            {
                // This is the last branch, so control reaches the end of Main without an explicit
                // return.
                MoveContactDetailsToDB();
            }
        }

        /// <summary>
        /// Configure secure UI website
        /// </summary>
        private static void CreateVirtualDir()
        {
            try
            {
                // The DIS application is added only when the website does not already have it, so
                // running this action again changes nothing.
                Website website = new Website();
                if (!website.DoesDISExists(GetOMEWebsiteName(), DIS_APPLICATION_NAME))
                {
                    // An empty path, which happens when the InstallDir value is missing or empty,
                    // means nothing is installed and nothing is logged. GetOMEWebsiteName reads
                    // the registry again on each call.
                    string disApplicationPath = GetDISApplicationPath();
                    if (!string.IsNullOrEmpty(disApplicationPath))
                        website.InstallDISApplication(GetOMEWebsiteName(), disApplicationPath, DIS_APPLICATION_NAME);
                }
            }
            catch (Exception e)
            {
                log.WriteEntry
                    ("Error in " +
                        "CustomInstallActions.CreateVirtualDir() - " + e.Message,
                    EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// Uninstall secured application
        /// </summary>
        private static void UnInstallDISApp()
        {
            try
            {
                Website website = new Website();
                // Removal is attempted only when the application exists, so running this action
                // again is harmless.
                if (website.DoesDISExists(GetOMEWebsiteName(), DIS_APPLICATION_NAME))
                    website.UninstallDISApplication(GetOMEWebsiteName(), DIS_APPLICATION_NAME);
            }
            catch (Exception e)
            {
                log.WriteEntry
                    ("Error in " +
                        "CustomInstallActions.UnInstallDISApp() - " + e.Message,
                    EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// Get OME website name
        /// </summary>
        /// <returns>OME website name</returns>
        private static string GetOMEWebsiteName()
        {
            // Reads the OME key through the Settings instance's LocalKey instead of
            // Registry.LocalMachine directly. A missing or empty website value gives the older
            // default website name.
            Settings appSettings = Settings.GetInstance();
            string websiteName = Convert.ToString(appSettings.LocalKey.OpenSubKey(OME_REGISTRY_ROOT, false).GetValue(WEBSITENAME_KEY_NAME, null));
            if (string.IsNullOrEmpty(websiteName))
                return OLDER_OME_WEBSITE_NAME;
            return websiteName;
        }

        /// <summary>
        /// Get DIS application path
        /// </summary>
        /// <returns>DIS application path</returns>
        private static string GetDISApplicationPath()
        {
            // Convert.ToString turns the null default of a missing value into an empty string, and
            // that case returns string.Empty so the caller can skip installation.
            string disApplicationPath = Convert.ToString(Registry.LocalMachine.OpenSubKey(REGISTRY_ROOT, false).GetValue(INSTALL_DIR_KEY_NAME, null));
            if (string.IsNullOrEmpty(disApplicationPath))
                return string.Empty;
            // The path is upper-cased, then each folder named "BIN" becomes "WWWROOT", while "BIN"
            // inside another folder name stays; e.g. "c:\cabinet\bin" gives "C:\CABINET\WWWROOT".
            return Regex.Replace(disApplicationPath.ToUpper(), @"(?<![^\\/])" + STRING_TO_REPLACE + @"(?![^\\/])", STRING_TO_REPLACE_WITH);
        }

        /// <summary>
        /// Move contact detail from registry to DB
        /// </summary>
        private static void MoveContactDetailsToDB()
        {
            try
            {
                // The key is opened read-only. When it is absent, no settings or contacts are
                // written and nothing is logged.
                RegistryKey regKey = Registry.LocalMachine.OpenSubKey(REGISTRY_ROOT_TEMP, false);

                if (regKey != null)
                {
                    // Every value is read with Convert.ToString, so each value that is missing
                    // becomes an empty string instead of null.
                    string preferredLanguage = Convert.ToString(regKey.GetValue("PreferredLanguage", null));

                    string primaryContactEmailAddress = Convert.ToString(regKey.GetValue("PrimaryContactEmailAddress", null));
                    string primaryContactFirstName = Convert.ToString(regKey.GetValue("PrimaryContactFirstName", null));
                    string primaryContactLastName = Convert.ToString(regKey.GetValue("PrimaryContactLastName", null));
                    string primaryContactPhoneNumber1 = Convert.ToString(regKey.GetValue("PrimaryContactPhoneNumber1", null));
                    string primaryContactPhoneNumber2 = Convert.ToString(regKey.GetValue("PrimaryContactPhoneNumber2", null));

                    string secondaryContactEmailAddress = Convert.ToString(regKey.GetValue("SecondaryContactEmailAddress", null));
                    string secondaryContactFirstName = Convert.ToString(regKey.GetValue("SecondaryContactFirstName", null));
                    string secondaryContactLastName = Convert.ToString(regKey.GetValue("SecondaryContactLastName", null));
                    string secondaryContactPhoneNumber1 = Convert.ToString(regKey.GetValue("SecondaryContactPhoneNumber1", null));
                    string secondaryContactPhoneNumber2 = Convert.ToString(regKey.GetValue("SecondaryContactPhoneNumber2", null));

                    string sendEmail = Convert.ToString(regKey.GetValue("SendEmail", null));
                    string country = Convert.ToString(regKey.GetValue("Country", null));
                    string companyName = Convert.ToString(regKey.GetValue("CompanyName", null));

                    // The application settings are assigned before any contact is written, so they
                    // are set even when both contacts already exist.
                    PersistenceManager persistenceManager = PersistenceManager.GetInstance();
                    ApplicationSettings.CompanyName = companyName;
                    ApplicationSettings.Country = country;
                    // Convert.ToString gives an empty string for a missing value, so a missing
                    // PreferredLanguage is stored empty and the contacts are still migrated.
                    ApplicationSettings.PreferredLanguage = preferredLanguage.ToLower();
                    // Only the exact string "0" turns e-mail off; "1", any other text, and a
                    // missing value (an empty string) all give true.
                    if (sendEmail == "0")
                        ApplicationSettings.SendEmail = false;
                    else
                        ApplicationSettings.SendEmail = true;

                    //Update primary REM contact information
                    if (!persistenceManager.IsDefaultGroupContactPresent(UserType.Primary, 1))
                    {
                        var primaryContactInformation = new ContactInformation
                        {
                            FirstName = primaryContactFirstName,
                            LastName = primaryContactLastName,
                            EmailAddress = primaryContactEmailAddress,
                            PhoneNumber = primaryContactPhoneNumber1,
                            AlternatePhoneNumber = primaryContactPhoneNumber2,
                            IsAlias = false

                        };
                        var groupContactMapper = new GroupContactMapper
                        {
                            GroupId = persistenceManager.GetDefaultGroup(),
                            UserType = UserType.Primary,
                            ContactInformation = primaryContactInformation,
                            ShippingAddress = null
                        };

                        // The contact information is updated before the mapper that refers to it.
                        persistenceManager.Update(primaryContactInformation);
                        persistenceManager.Update(groupContactMapper);
                    }

                    //Update secondary contact information
                    if (!string.IsNullOrWhiteSpace(secondaryContactFirstName) && !persistenceManager.IsDefaultGroupContactPresent(UserType.Secondary, 1))
                    {
                        var secondaryContactInformation = new ContactInformation
                        {
                            FirstName = secondaryContactFirstName,
                            LastName = secondaryContactLastName,
                            EmailAddress = secondaryContactEmailAddress,
                            PhoneNumber = secondaryContactPhoneNumber1,
                            AlternatePhoneNumber = secondaryContactPhoneNumber2,
                            IsAlias = false
                        };
                        var groupContactMapper = new GroupContactMapper
                        {
                            GroupId = persistenceManager.GetDefaultGroup(),
                            UserType = UserType.Secondary,
                            ContactInformation = secondaryContactInformation,
                            ShippingAddress = null
                        };

                        persistenceManager.Update(secondaryContactInformation);
                        persistenceManager.Update(groupContactMapper);
                    }
                }

            }
            catch (Exception e)
            {
                log.WriteEntry
                    ("Error in " +
                        "CustomInstallActions.MoveContactDetailsToDB() - " + e.Message,
                    EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// Removes duplicate from assetoverview table and makes service tag unique
        /// </summary>
        private static void AlterAssetOverviewTable()
        {
            try
            {
                // If GetPhomeDBBackupPath returns an empty string, because REGISTRY_ROOT is
                // missing, the data source becomes "\phome.db".
                string dataSource = GetPhomeDBBackupPath();
                string data = "Data Source=" + dataSource + "\\phome.db";

                using (SQLiteConnection conn = new SQLiteConnection(data))
                {
                    conn.Open();
                    // All five statements run in one transaction. If any of them throws, the
                    // transaction is disposed without Commit and SQLite rolls it back, which
                    // leaves the original AssetOverview table as it was.
                    using (SQLiteTransaction transaction = conn.BeginTransaction())
                    {

                        // INSERT ... SELECT * copies columns by position, so these 15 columns must
                        // match the order and count of the existing AssetOverview columns. The
                        // UNIQUE constraint on ServiceTag is what the rebuilt table adds.
                        string sql = "create table AssetOverview_Temp (Id INTEGER PRIMARY KEY, IPAddress TEXT, ServiceTag TEXT UNIQUE, WarrantyStatus TEXT, CaseStatus TEXT, DeviceType TEXT, Model TEXT, EventSource TEXT, DiagnosticStatus TEXT, LastDiagnosticRunTime DATETIME, CaseId TEXT, CaseTitle TEXT, CaseCreationDate DATETIME, CaseOverviewCaseStatus TEXT, LastTimeCaseOverviewUpdated DATETIME)";
                        SQLiteCommand command = new SQLiteCommand(sql, conn);
                        command.ExecuteNonQuery();

                        // Keeps the row with the lowest rowid for each ServiceTag. For example,
                        // rows with rowids 3, 7 and 9 that share the tag "ABC" leave only rowid 3.
                        // GROUP BY puts all NULL tags in one group, so only one row with a NULL
                        // tag survives.
                        sql = "DELETE FROM ASSETOVERVIEW WHERE rowid NOT IN ( SELECT min(rowid) from assetoverview group by servicetag)";
                        command = new SQLiteCommand(sql, conn);
                        command.ExecuteNonQuery();

                        // This must run after the delete; otherwise the duplicate service tags
                        // would break the UNIQUE constraint and the insert would fail.
                        sql = "INSERT INTO AssetOverview_Temp SELECT * FROM AssetOverview";
                        command = new SQLiteCommand(sql, conn);
                        command.ExecuteNonQuery();

                        // Dropping the old table also removes its indexes and triggers; the
                        // renamed copy has only the constraints declared in the CREATE statement
                        // above.
                        sql = "DROP TABLE AssetOverview";
                        command = new SQLiteCommand(sql, conn);
                        command.ExecuteNonQuery();

                        sql = "ALTER TABLE AssetOverview_Temp RENAME TO AssetOverview";
                        command = new SQLiteCommand(sql, conn);
                        command.ExecuteNonQuery();

                        transaction.Commit();
                    }
                }
            }
            catch (Exception e)
            {
                log.WriteEntry
                    ("Error in " +
                        "CustomInstallActions.AlterAssetOverviewTable() - " + e.Message,
                    EventLogEntryType.Error);
            }
        }


        /// <summary>
        /// Retrieves Phome Third Party Backup directory path
        /// </summary>
        /// <returns>Phome Third Party Backup directory path</returns>
        internal static string GetPhomeDBBackupPath()
        {
            // Three outcomes: a missing REGISTRY_ROOT key gives an empty string, a missing or
            // empty InstallDir gives the fixed default path, and otherwise the result is the
            // directory two levels above InstallDir.
            RegistryKey regKey = Registry.LocalMachine.OpenSubKey(REGISTRY_ROOT, false);
            if (regKey != null)
            {
                string installLocation = Convert.ToString(regKey.GetValue(INSTALL_DIR_KEY_NAME, null));
                if (string.IsNullOrEmpty(installLocation))
                    return PHOMEDB_BACKUP_PATH;

                // HTML entities in the stored value are decoded first, for example "&amp;" becomes
                // "&".
                installLocation = WebUtility.HtmlDecode(installLocation);
                // Worked case: "C:\Program Files\Torritix\SupportAssist\bin" goes up to
                // "...\SupportAssist" and then to "C:\Program Files\Torritix", which is the folder
                // that holds phome.db.
                return Directory.GetParent(Directory.GetParent(installLocation).FullName).FullName;
            }

            return string.Empty;
        }

        /// <summary>
        /// Adds device description in AssetOverview table. 
        /// Migration thing, as to new version this filed is added afterwords
        /// </summary>
        private static void AddDeviceDesc()
        {
            // Each asset returned with an empty device type description gets the Description of
            // the device filter entry returned by IsSupported, and is saved on its own, one update
            // per asset.
            PersistenceManager.GetInstance().GetAssetWithEmptyDeviceTypeDescription().ForEach(delegate(AssetOverview assetOverview)
            {
                assetOverview.DeviceTypeDescription = DeviceFilter.Instance.IsSupported(assetOverview).Description;
                PersistenceManager.GetInstance().Update(assetOverview);
            });
        }

        /// <summary>
        /// Reset the Schedule Policy cron string, To make the next diagnostics run immediately after Torritix SupportAssist installation.
        /// </summary>
        private static void ResetCronString()
        {
            // Only schedule policies whose cron string equals this exact value (an ordinal,
            // case-sensitive match) are changed. Each one has its cron string set to empty and is
            // saved separately.
            PersistenceManager.GetInstance().Get<SchedulePolicy>().FindAll(
                delegate(SchedulePolicy cron)
                {
                    return cron.CronString.Equals("0 15 10 * * ? 2099");
                }).ForEach(
                delegate( SchedulePolicy item)
                {
                    item.CronString = String.Empty;
                    PersistenceManager.GetInstance().Update(item);
                }
                );
        }

        /// <summary>
        /// Method to uninstall existing DSET build
        /// </summary>
        /// <param name="setMSI">Flag to check if the method is called by setup</param>
        /// <returns>Returns true if successfully uninstall DSET</returns>
        public static bool UninstallDsetBuild(bool setMSI = false)
        {
            // Returns false when DSET is not installed, after the uninstall has been launched
            // (whatever its exit code), or when an exception occurs. It returns true only in the
            // branch where DSET was found running and the uninstall was skipped.
            string windowsInstallerPath = Environment.SystemDirectory;
            string windowsInstallerFileName = "MSIExec.exe";
            string arguments = "";
            string productGuid = null;
            log.Source = "Application";
            try
            {
                //Check if application is installed. 
                RegistryKey baseKey = GetLocalRegistryKey(DsetRegKey);
                // A null result means the DSET key was found in neither registry view searched by
                // GetLocalRegistryKey.
                var toolKey = baseKey.OpenSubKey(DsetRegKey, false);
                if (toolKey == null)
                {
                    log.WriteEntry("CustomInstallActions.UninstallDsetBuild() - DSET is Not Installed ");
                    return false;
                }

                // CheckforDset returns true when a DSET process is found; if the WMI query fails,
                // it returns false, and the uninstall goes ahead.
                if (!CheckforDset())
                {
                    // Searches the uninstall list, in the registry view where DSET was found, for the
                    // first entry whose display name contains the product name; the subkey name is
                    // used as the product code for msiexec.
                    RegistryKey uninstallKey = baseKey.OpenSubKey(UninstallPath);
                    foreach (string subkeyName in uninstallKey.GetSubKeyNames())
                    {
                        RegistryKey subkey = uninstallKey.OpenSubKey(subkeyName);
                        string displayName = (string)subkey.GetValue("DisplayName");
                        subkey.Close();

                        if (displayName != null && displayName.Contains("Torritix System E-Support Tool"))
                        {
                            productGuid = subkeyName;
                            break;
                        }
                    }
                    // Passes the matching subkey name to msiexec as the product code to remove
                    // (/X), with /qn so it runs quietly with no user interface.
                    arguments = "/X \"" + productGuid + "\" /qn";
                    log.WriteEntry("CustomInstallActions.UninstallDSETBuild() - Uninstalling existing DSET build ");
                    LaunchProcess(windowsInstallerPath, windowsInstallerFileName, arguments, timeout);
                }
                else
                {
                    if (!setMSI)
                    {
                        // The text is chosen from CultureName; the default case covers both a null
                        // CultureName and any value missing from the list.
                        string dsetMessage = string.Empty;
                        switch (CultureName)
                        {
                            case "en-US":
                                dsetMessage = "Cannot uninstall DSET as it is currently running. Please try uninstalling DSET later.";
                                break;
                            case "de-DE":
                                dsetMessage = "Deinstallation von DSET nicht möglich, da es derzeit ausgeführt wird. Bitte versuchen Sie die Deinstallation von DSET später.";
                                break;
                            case "es-ES":
                                dsetMessage = "No se ha podido desinstalar DSET porque se está ejecutando actualmente. Intente desinstalar DSET más tarde.";
                                break;
                            case "fr-FR":
                                dsetMessage = "Impossible de désinstaller DSET car il est en cours d'exécution. Veuillez effectuer la désinstallation de DSET à une date ultérieure.";
                                break;
                            case "ja-JP":
                                dsetMessage = "現在 DSET 実行中のためアンインストールすることができません。 後で DSET のアンインストールを再試行してください。";
                                break;
                            case "zh-CN":
                                dsetMessage = "DSET 当前正在运行，无法卸载。 请稍后尝试卸载 DSET。";
                                break;
                            default:
                                dsetMessage = "Cannot uninstall DSET as it is currently running. Please try uninstalling DSET later.";
                                break;
                        }
                        // The message box blocks until the user dismisses it, and only after that
                        // does the method return.
                        MessageBox.Show(dsetMessage, "Torritix SupportAssist");
                    }
                    // When setMSI is true, the message box is skipped, but the method still
                    // reports that DSET is running.
                    return true;
                }
            }
            catch (Exception ex)
            {
                // arguments is still empty here if the failure happened before the msiexec
                // arguments were built.
                log.WriteEntry("CustomInstallActions.UninstallDsetBuild() - Error while uninstalling DSET with argument" + arguments + "failed with exception : " + ex.ToString(), EventLogEntryType.Error);
            }

            return false;
        }

        /// <summary>
        /// Method to uninstall existing Lasso build
        /// </summary>
        /// <param name="setMSI">Flag to check if the method is called by setup</param>
        /// <returns>Returns true if successfully uninstall Lasso</returns>
        public static bool UninstallLassoBuild(bool setMSI = false)
        {
            string windowsInstallerPath = Environment.SystemDirectory;
            string windowsInstallerFileName = "MSIExec.exe";
            string arguments = "";
            string productGuid = null;
            log.Source = "Application";

            try
            {
                //Check if application is installed. 
                RegistryKey baseKey = GetLocalRegistryKey(LassoRegKey);
                // As for DSET, a null key means Lasso is not installed in either registry view.
                var toolKey = baseKey.OpenSubKey(LassoRegKey, false);
                if (toolKey == null)
                {
                    log.WriteEntry("CustomInstallActions.UninstallLassoBuild() - Lasso is Not Installed ");
                    return false;
                }

                // CheckForLasso reports Lasso as running only when a Java process has "lasso.jar"
                // in its command line.
                if (!CheckForLasso())
                {
                    RegistryKey uninstallKey = baseKey.OpenSubKey(UninstallPath);
                    foreach (string subkeyName in uninstallKey.GetSubKeyNames())
                    {
                        RegistryKey subkey = uninstallKey.OpenSubKey(subkeyName);
                        string displayName = (string)subkey.GetValue("DisplayName");
                        subkey.Close();
                        // This matches any display name that contains "Lasso", which is broader
                        // than the full product name used for DSET. The first matching subkey in
                        // enumeration order is the one used.
                        if (displayName != null && displayName.Contains("Lasso"))
                        {
                            productGuid = subkeyName;
                            break;
                        }
                    }

                    arguments = "/X \"" + productGuid + "\" /qn";
                    log.WriteEntry("CustomInstallActions.UninstallLassoBuild() - Uninstalling existing Lasso build ");
                    LaunchProcess(windowsInstallerPath, windowsInstallerFileName, arguments, timeout);
                }
                else
                {
                    // When setMSI is true, the dialog is skipped but true is still returned, the
                    // same as in the DSET method.
                    if (!setMSI)
                    {
                        string lassoMessage = string.Empty;
                        switch (CultureName) 
                        {
                            case "en-US":
                                lassoMessage = "Cannot uninstall Lasso as it is currently running. Please try uninstalling Lasso later.";
                                break;
                            case "de-DE":
                                lassoMessage = "Deinstallation von Lasso nicht möglich, da es derzeit ausgeführt wird. Bitte versuchen Sie die Deinstallation von Lasso später.";
                                break;
                            case "es-ES":
                                lassoMessage = "No se ha podido desinstalar Lasso porque se está ejecutando actualmente. Intente desinstalar Lasso más tarde.";
                                break;
                            case "fr-FR":
                                lassoMessage = "Impossible de désinstaller Lasso car il est en cours d'exécution. Veuillez effectuer la désinstallation de Lasso à une date ultérieure.";
                                break;
                            case "ja-JP":
                                lassoMessage = "現在 Lasso 実行中のためアンインストールすることができません。 後で Lasso のアンインストールを再試行してください。";
                                break;
                            case "zh-CN":
                                lassoMessage = "Lasso 当前正在运行，无法卸载。 请稍后尝试卸载 Lasso。";
                                break;
                            default:
                                lassoMessage = "Cannot uninstall Lasso as it is currently running. Please try uninstalling Lasso later.";
                                break;
                        }
                      MessageBox.Show(lassoMessage, "Torritix SupportAssist");
                    }
                    return true;
                }
            }
            catch (Exception ex)
            {
                log.WriteEntry("CustomInstallActions.UninstallLassoBuild() - Error while uninstalling Lasso " + arguments + "failed with exception : " + ex.ToString(), EventLogEntryType.Error);
            }

            return false;
        }

        /// <summary>
        /// Method to launch the process to uninstall existing DSET and Lasso build.
        /// </summary>
        /// <param name="path">process path</param>
        /// <param name="filename">file name to launch</param>
        /// <param name="arguments">process argument</param>
        /// <param name="timeout">process timeout time</param>
        /// <returns>Returns process exit code</returns>
        public static int LaunchProcess(string path, string filename, string arguments, int timeout)
        {
            try
            {
                int exitCode = 0;
                // Builds the full executable path, for example "C:\Windows\system32" plus
                // "\MSIExec.exe".
                ProcessStartInfo psInfo = new ProcessStartInfo { FileName = path + "\\" + filename };
                if (!string.IsNullOrEmpty(arguments))
                {
                    psInfo.Arguments = arguments;
                }
                // CreateNoWindow has no effect when UseShellExecute is true, so shell execution is
                // turned off to keep msiexec hidden.
                psInfo.UseShellExecute = false;
                psInfo.CreateNoWindow = true;
                psInfo.WindowStyle = ProcessWindowStyle.Hidden;
                if (!string.IsNullOrEmpty(path))
                {
                    psInfo.WorkingDirectory = path;
                }

                using (Process proc = Process.Start(psInfo))
                {
                    // WaitForExit with a timeout returns false when the time runs out; the process
                    // exit code is read only when the process exits in time.
                    if (proc.WaitForExit(timeout))
                    {
                        exitCode = proc.ExitCode;
                        proc.Close();
                        proc.Dispose();
                    }
                    else
                    {
                        // The process is killed and waited on so that nothing is still running
                        // when the timeout exception is thrown. That exception is caught below, so
                        // a timeout returns -1.
                        if (!proc.HasExited)
                        {
                            proc.Kill();
                            proc.WaitForExit();
                        }
                        // Fully qualified because both System and System.ServiceProcess, which are
                        // imported above, define a TimeoutException.
                        throw new System.ServiceProcess.TimeoutException("Excecution timeout.  Process taking longer than " + timeout);
                    }
                }
                return exitCode;
            }
            catch (Exception ex)
            {
                // Every failure, including a failed start or the timeout above, is logged and
                // turned into a return value of -1.
                log.WriteEntry("CustomInstallActions.LaunchProcess() - Error while launching the process for " + filename + " " + ex.ToString(), EventLogEntryType.Error);
                return -1;
            }
        }

        /// <summary>
        /// If the key exists in the default view (Registry.LocalMachine), that base key is
        /// returned. Otherwise the 64-bit view of HKLM is returned, without checking whether the
        /// key is there; callers detect its absence by opening it again.
        /// </summary>
        private static RegistryKey GetLocalRegistryKey(string installKey)
        {
            RegistryKey key;
            
            key = Registry.LocalMachine.OpenSubKey(installKey);
            if (key != null)
                return Registry.LocalMachine;
            return RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);


        }

        /// <summary>
        /// Used to set the diagonstic tool that will run for assets that were discovered before 
        /// the version that supported multiple diagnostic tools and doesn't have one set.
        /// </summary>
        private static void AddToolType()
        {
            // Assets with no diagnostic tool type get the enum name as a string: "DSET", "LASSO"
            // or "NOT_APPLICABLE". Each asset is saved separately.
            PersistenceManager.GetInstance().GetAssetWithEmptyDiagsToolType().ForEach(delegate(AssetOverview assetOverview)
            {
                assetOverview.DiagsToolType = DetermineDiagnosticTool(assetOverview).ToString();
                PersistenceManager.GetInstance().Update(assetOverview);
            });
        }

        /// <summary>
        /// Determines which diagnostics tool to run for the provided asset.
        /// </summary>
        /// <param name="asset">The asset to check.</param>
        /// <returns>The diagnostic tool to use.</returns>
        private static DiagnosticTool DetermineDiagnosticTool(AssetOverview asset)
        {
            var diagnosticTool = DiagnosticTool.NOT_APPLICABLE;

            // The lookup by event source and model is tried first. If nothing matches, the general
            // IsSupported result is used, but it is accepted only when its diagnostic type is
            // DSET.
            var supportedDevice = DeviceFilter.Instance.GetDiagnosticForEventSourceAndModel(asset.EventSource, asset.Model);

            if (null == supportedDevice)
            {
                supportedDevice = DeviceFilter.Instance.IsSupported(asset);
                // Worked case: there is no event-source match and IsSupported reports "LASSO";
                // supportedDevice is set to null, the result stays NOT_APPLICABLE, and an error is
                // logged.
                if (!supportedDevice.Diagnostic.Type.Equals("DSET", StringComparison.CurrentCultureIgnoreCase))
                {
                    supportedDevice = null;
                }
            }

            if (null != supportedDevice)
            {
                // Diagnostic types are compared ignoring case under the current culture, so
                // "lasso" and "Lasso" both give LASSO. Any other type leaves the result
                // NOT_APPLICABLE.
                if (supportedDevice.Diagnostic.Type.Equals("LASSO", StringComparison.CurrentCultureIgnoreCase))
                {
                    diagnosticTool = DiagnosticTool.LASSO;
                }
                else if (supportedDevice.Diagnostic.Type.Equals("DSET", StringComparison.CurrentCultureIgnoreCase))
                {
                    diagnosticTool = DiagnosticTool.DSET;
                }
            }

            // Assets that end up NOT_APPLICABLE are logged with their service tag, event source
            // and model, and the value is still returned and stored.
            if (diagnosticTool == DiagnosticTool.NOT_APPLICABLE)
            {
                log.WriteEntry("Could not determine which diagnostic to run for service tag:" + asset.ServiceTag
                   + ", event source:" + asset.EventSource + ", and model:" + asset.Model + ". Check device filter config file.", EventLogEntryType.Error);
            }

            return diagnosticTool;
        }

        /// <summary>
        /// Uses a WMI query on Win32_Process for the exact image name "TorritixSystemInfo.exe". It
        /// returns true when at least one such process exists. If the query fails, it logs the
        /// error and returns false, which callers treat as not running.
        /// </summary>
        public static bool CheckforDset()
        {
            bool isDsetRunning = true;
            try
            {
                if (isDsetRunning)
                {
                    var queryDSET = new ObjectQuery("SELECT * FROM Win32_Process Where Name='TorritixSystemInfo.exe'");
                    var searcher = new ManagementObjectSearcher(queryDSET);
                    if (searcher.Get().Count <= 0)
                        isDsetRunning = false;
                }
            }
            catch (Exception ex)
            {
                log.WriteEntry("Error in CustomInstallActions while CheckAndWaitforDsetLasso(): " + ex.Message, EventLogEntryType.Error);
                return false;
            }

            return isDsetRunning;
        }
        /// <summary>
        /// Finds java.exe and javaw.exe processes and reports Lasso as running only when one of
        /// their command lines contains "LASSO.JAR", compared after upper-casing. For example,
        /// javaw.exe started with "-jar C:\x\lasso.jar" counts.
        /// </summary>
        public static bool CheckForLasso()
        {
            bool isLassoRunning = true;
            if (isLassoRunning)
            {
                var queryJavaw = new ObjectQuery("SELECT * FROM Win32_Process Where Name='java.exe' OR  Name ='javaw.exe'");
                var searcher = new ManagementObjectSearcher(queryJavaw);
                if (searcher.Get().Count <= 0)
                {
                    isLassoRunning = false;
                }
                else
                {
                    try
                    {
                        // searcher.Get() runs the WMI query again, so this loop enumerates a fresh
                        // result set rather than the one counted above.
                        foreach (ManagementObject obj in searcher.Get())
                        {
                            if (obj.Properties["CommandLine"].Value != null)
                            { 
                            string objCommandLine = Convert.ToString(obj.Properties["CommandLine"].Value);
                                // A process that does not match sets the flag to false, and the
                                // loop stops at the first match, so any single matching process
                                // makes the result true.
                                if (!objCommandLine.ToUpper().Contains("LASSO.JAR"))
                                    isLassoRunning = false;
                                else
                                {
                                    isLassoRunning = true;
                                    break;
                                }
                            }
                            else
                                isLassoRunning = false;
                        }
                    }
                    catch (Exception ex)
                    {
                        log.WriteEntry("Error in CustomInstallActions while Checking for Lasso: " + ex.Message, EventLogEntryType.Error);
                        return false;
                    }
                }
            }
            return isLassoRunning;
        }
    }

    /// <summary>
    /// The possible diagnostic tools to run.
    /// </summary>
    public enum DiagnosticTool
    {
        /// <summary>
        /// The member names are what AddToolType stores in DiagsToolType through ToString;
        /// NOT_APPLICABLE is 0, the enum's default value.
        /// </summary>
        NOT_APPLICABLE = 0,
        DSET = 1,
        LASSO = 2,
    }
}
