/*
 * Tests each install action by its command word. Every test starts from Machine.Reset, sets up
 * registry values, a sites file or database rows, and runs the word through Machine.Run. It then
 * checks the website XML, query results, the event log or the Uninstall registry entries. All
 * tests share these stores, so parallel runs are turned off for the assembly and each test
 * rebuilds what it reads.
 */
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Torritix.Services.PHome.CustomInstallActions.Tests
{
    using Microsoft.Win32;
    using System;
    using System.Data.SQLite;
    using System.IO;
    using System.Linq;
    using System.Xml.Linq;
    using Xunit;

    /// <summary>
    /// Each command word's job, run as the installer runs it
    /// </summary>
    public class CustomInstallActionsTests
    {
        /// <summary>
        /// The Website value under this key picks the site that configureSecureUI changes. Deleting
        /// the key makes the uninstall step fail.
        /// </summary>
        private const string OME_REGISTRY_ROOT = "SOFTWARE\\Torritix Computer Corporation\\Torritix OpenManage Essentials";

        /// <summary>
        /// MoveContactDetailsToDB reads contacts and settings from here. Tests delete the key first
        /// so that values from an earlier test don't carry over.
        /// </summary>
        private const string REGISTRY_ROOT_TEMP = "SOFTWARE\\TorritixPh\\tempbackup";

        /// <summary>
        /// Product codes appear as subkeys here. IsInstalled checks whether a tool is still
        /// installed by looking for its code.
        /// </summary>
        private const string UninstallPath = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall";

        /// <summary>
        /// An AssetOverview shape without DeviceTypeDescription or DiagsToolType. It ends in a
        /// semicolon so that INSERT statements can follow in the same Query call.
        /// </summary>
        private const string OldAssetOverview = "CREATE TABLE AssetOverview (Id INTEGER PRIMARY KEY, IPAddress TEXT, ServiceTag TEXT, WarrantyStatus TEXT, CaseStatus TEXT, DeviceType TEXT, Model TEXT, EventSource TEXT, DiagnosticStatus TEXT, LastDiagnosticRunTime DATETIME, CaseId TEXT, CaseTitle TEXT, CaseCreationDate DATETIME, CaseOverviewCaseStatus TEXT, LastTimeCaseOverviewUpdated DATETIME);";

        [Fact]
        public void ConfigureSecureUIAddsDISOnceAndUninstallRemovesIt()
        {
            // The expected physicalPath comes from this bin path: its sibling wwwroot,
            // upper-cased, so /opt/a/bin gives /OPT/A/WWWROOT.
            Machine.Reset("/opt/a/bin");
            // Values are given as name and value pairs. Website (Primary) set to Console sends the
            // DIS application to the Console site.
            Machine.SetValues(OME_REGISTRY_ROOT, "Website (Primary)", "Console");
            WriteSites("Console");

            // The action runs twice, and Assert.Single then proves that a second run adds no
            // second application.
            Machine.Run("configureSecureUI");
            Machine.Run("configureSecureUI");
            XElement application = Assert.Single(XDocument.Load(Machine.WebsiteFile).Descendants("application"));
            Assert.Equal("Console", (string)application.Parent.Attribute("name"));
            Assert.Equal("/DIS", (string)application.Attribute("path"));
            Assert.Equal("/OPT/A/WWWROOT", (string)application.Element("virtualDirectory").Attribute("physicalPath"));

            Machine.Run("uninstallConfigureSecureUI");
            Assert.Empty(XDocument.Load(Machine.WebsiteFile).Descendants("application"));
        }

        [Fact]
        public void SecureUIUsesTheOlderWebsiteWithoutAWebsiteValueAndLogsAMissingConsoleKey()
        {
            Machine.Reset("/opt/a/bin");
            // Deleting the key and recreating it empty leaves no Website value. With two sites
            // present, the action must choose TorritixSystemsEssentials.
            Machine.DeleteKey(OME_REGISTRY_ROOT);
            Machine.SetValues(OME_REGISTRY_ROOT);
            WriteSites("Console", "TorritixSystemsEssentials");
            Machine.Run("configureSecureUI");
            XElement application = Assert.Single(XDocument.Load(Machine.WebsiteFile).Descendants("application"));
            Assert.Equal("TorritixSystemsEssentials", (string)application.Parent.Attribute("name"));

            // Once the key is gone, the uninstall step can't find its site. The test expects the
            // file to stay byte for byte the same, with the error logged rather than thrown out of
            // Run.
            Machine.DeleteKey(OME_REGISTRY_ROOT);
            string sites = File.ReadAllText(Machine.WebsiteFile);
            Machine.Run("uninstallConfigureSecureUI");
            Assert.Equal(sites, File.ReadAllText(Machine.WebsiteFile));
            Assert.Contains("Error in CustomInstallActions.UnInstallDISApp()", Machine.EventLog());
        }

        [Fact]
        public void AlterAssetOverviewKeepsOneRowPerServiceTagAndMakesItUnique()
        {
            Machine.Reset();
            // Ids 1 and 3 both carry tag A. The expected result keeps the lowest Id, A first, and
            // drops A second. Afterwards, a fresh A must break a uniqueness rule.
            Machine.Query(OldAssetOverview + "INSERT INTO AssetOverview (ServiceTag, Model) VALUES ('A', 'first'), ('B', 'b'), ('A', 'second');");

            Machine.Run("AlterAssetOverview");

            Assert.Equal(new[] { "A first", "B b" }, Machine.Query("SELECT ServiceTag, Model FROM AssetOverview ORDER BY Id").Select(r => r[0] + " " + r[1]));
            Assert.Throws<SQLiteException>(() => Machine.Query("INSERT INTO AssetOverview (ServiceTag) VALUES ('A')"));
        }

        [Fact]
        public void AlterAssetOverviewLeavesATableOfAnotherShapeAndLogsTheError()
        {
            Machine.Reset();
            // This table lacks the columns the rebuild needs. The action fails, both A rows stay,
            // and the error goes to the event log.
            Machine.Query("CREATE TABLE AssetOverview (Id INTEGER PRIMARY KEY, ServiceTag TEXT); INSERT INTO AssetOverview (ServiceTag) VALUES ('A'), ('A');");

            Machine.Run("AlterAssetOverview");

            Assert.Equal(2, Machine.Query("SELECT * FROM AssetOverview").Count);
            Assert.Contains("Error in CustomInstallActions.AlterAssetOverviewTable()", Machine.EventLog());
        }

        [Fact]
        public void AddDeviceDescriptionFillsOnlyEmptyDescriptionsFromTheDeviceType()
        {
            Machine.Reset();
            // The device type is matched regardless of case: server gives Server. An empty string
            // counts as empty just like NULL, so B gets Network switch. C already has Core switch
            // and keeps it.
            Machine.Seed("INSERT INTO AssetOverview (ServiceTag, DeviceType, DeviceTypeDescription) VALUES ('A', 'server', NULL), ('B', 'Switch', ''), ('C', 'Switch', 'Core switch');");

            Machine.Run("AddDeviceDescription");

            Assert.Equal(new object[] { "Server", "Network switch", "Core switch" }, Machine.Query("SELECT DeviceTypeDescription FROM AssetOverview ORDER BY Id").Select(r => r[0]));
        }

        [Fact]
        public void AddDiagnosticsToolStoresTheToolByEventSourceAndModelElseByADsetType()
        {
            Machine.Reset();
            // A is a storagearray sa100 and gets LASSO. B is another Server and falls back to
            // DSET. C is a Switch and gets NOT_APPLICABLE. Only C's service tag is logged.
            Machine.Query(OldAssetOverview + "INSERT INTO AssetOverview (ServiceTag, DeviceType, EventSource, Model) VALUES ('A', 'Server', 'storagearray', 'sa100'), ('B', 'Server', 'x', 'y'), ('C', 'Switch', 'x', 'y');");

            Machine.Run("AddDiagnosticsTool");

            Assert.Equal(new object[] { "LASSO", "DSET", "NOT_APPLICABLE" }, Machine.Query("SELECT DiagsToolType FROM AssetOverview ORDER BY Id").Select(r => r[0]));
            Assert.Contains("service tag:C,", Machine.EventLog());
            Assert.DoesNotContain("service tag:B,", Machine.EventLog());
        }

        [Fact]
        public void ResetCronStringEmptiesOnlyThePlaceholderSchedule()
        {
            Machine.Reset();
            // Only the placeholder schedule with year 2099 is emptied. A real schedule stays as it
            // is.
            Machine.Seed("INSERT INTO SchedulePolicy (CronString) VALUES ('0 15 10 * * ? 2099'), ('0 0 12 * * ?');");

            Machine.Run("ResetCronString");

            Assert.Equal(new object[] { string.Empty, "0 0 12 * * ?" }, Machine.Query("SELECT CronString FROM SchedulePolicy ORDER BY Id").Select(r => r[0]));
        }

        [Fact]
        public void MoveContactDetailsToDBMovesBothContactsOnceAndTheSettings()
        {
            Machine.Reset();
            Machine.DeleteKey(REGISTRY_ROOT_TEMP);
            Machine.SetValues(REGISTRY_ROOT_TEMP, "PreferredLanguage", "EN", "SendEmail", "0", "Country", "Norway", "CompanyName", "Fjord AS",
                "PrimaryContactFirstName", "Ann", "PrimaryContactEmailAddress", "ann@example.com", "SecondaryContactFirstName", "Bob");

            // A second run must add no further contacts. The join still yields exactly one primary
            // row with UserType 0 and one secondary row with UserType 1, both in group 1.
            Machine.Run("MoveContactDetailsToDB");
            Machine.Run("MoveContactDetailsToDB");

            // Bob has no email address, so his joined string ends in a space.
            Assert.Equal(new[] { "1 0 Ann ann@example.com", "1 1 Bob " }, Machine.Query(
                "SELECT m.GroupId, m.UserType, c.FirstName, c.EmailAddress FROM GroupContactMapper m JOIN ContactInformation c ON c.Id = m.ContactInformationId ORDER BY m.UserType")
                .Select(r => string.Join(" ", r)));
            // Rows come back ordered by name. EN is stored lower-cased as en. SendEmail comes back
            // as an integer, and the lambda turns it into the bool false.
            Assert.Equal(new object[] { "Fjord AS", "Norway", "en", false }, Machine.Query(
                "SELECT Value FROM ApplicationSettings WHERE Name IN ('CompanyName', 'Country', 'PreferredLanguage', 'SendEmail') ORDER BY Name")
                .Select(r => r[0] is long ? (object)Convert.ToBoolean(r[0]) : r[0]));
        }

        [Fact]
        public void MoveContactDetailsToDBSendsEmailByDefaultAndAddsNoSecondaryContactWithoutAName()
        {
            Machine.Reset();
            Machine.DeleteKey(REGISTRY_ROOT_TEMP);
            // With no SendEmail value, the stored value is 1. With no SecondaryContactFirstName,
            // only the primary mapping with UserType 0 is made.
            Machine.SetValues(REGISTRY_ROOT_TEMP, "PreferredLanguage", "EN", "PrimaryContactFirstName", "Ann");

            Machine.Run("MoveContactDetailsToDB");

            Assert.Equal(1L, Machine.Query("SELECT Value FROM ApplicationSettings WHERE Name = 'SendEmail'").Single()[0]);
            Assert.Equal(new object[] { 0L }, Machine.Query("SELECT UserType FROM GroupContactMapper").Select(r => r[0]));
        }

        [Fact]
        public void UninstallDSETLassoRemovesBothToolsWhenNeitherRuns()
        {
            Machine.Reset();
            string[] codes = InstallTools();

            // As Main does after its two-minute wait.
            Assert.False(CustomInstallActions.UninstallDsetBuild(false));
            Assert.False(CustomInstallActions.UninstallLassoBuild(false));

            // Both Uninstall entries are gone, read afresh through IsInstalled.
            Assert.False(IsInstalled(codes[0]));
            Assert.False(IsInstalled(codes[1]));
        }

        [Fact]
        public void UninstallDSETLassoKeepsARunningTool()
        {
            Machine.Reset();
            string[] codes = InstallTools();

            // A passing true asserts that a running tool is kept. For Lasso, only a java.exe whose
            // command line holds lasso.jar counts. The next call shows that a bare java.exe leaves
            // CheckForLasso false.
            Machine.WhileRunning("/bin/sleep", "TorritixSystemInfo.exe", "60", () => Assert.True(CustomInstallActions.UninstallDsetBuild(true)));
            Machine.WhileRunning("/bin/bash", "java.exe", "-c \"read x\" lasso.jar", () => Assert.True(CustomInstallActions.UninstallLassoBuild(true)));
            Machine.WhileRunning("/bin/bash", "java.exe", "-c \"read x\"", () => Assert.False(CustomInstallActions.CheckForLasso()));

            // Because both tools were running, both Uninstall entries remain.
            Assert.True(IsInstalled(codes[0]));
            Assert.True(IsInstalled(codes[1]));
        }

        [Fact]
        public void UninstallDSETLassoRunsNothingForAToolThatIsNotInstalled()
        {
            Machine.Reset();
            string[] codes = InstallTools();
            // Deleting the DSET key makes DSET count as not installed even though its Uninstall
            // entry is still there. The action then logs this, returns false and leaves the entry
            // in place.
            Machine.DeleteKey("SOFTWARE\\Torritix\\DSET");

            Assert.False(CustomInstallActions.UninstallDsetBuild(false));

            Assert.Contains("DSET is Not Installed", Machine.EventLog());
            Assert.True(IsInstalled(codes[0]));
        }

        private static void WriteSites(params string[] names)
        {
            // Builds the smallest configuration, system.applicationHost, sites and site shape, one
            // site per name, for configureSecureUI to add its application under.
            new XDocument(new XElement("configuration", new XElement("system.applicationHost",
                new XElement("sites", names.Select(name => new XElement("site", new XAttribute("name", name))))))).Save(Machine.WebsiteFile);
        }

        /// <summary>
        /// Installs DSET and Lasso, each with an Uninstall entry of a new product code, and returns the codes
        /// </summary>
        private static string[] InstallTools()
        {
            // Clearing the whole Uninstall key first means only this call's two codes are listed.
            Machine.DeleteKey(UninstallPath);
            Machine.SetValues("SOFTWARE\\Torritix\\DSET", "ClientVersion", "1.0");
            Machine.SetValues("SOFTWARE\\Torritix\\Lasso", "Version", "1.0");
            // Fresh braced GUIDs keep one test's entries apart from another's.
            string[] codes = { "{" + Guid.NewGuid() + "}", "{" + Guid.NewGuid() + "}" };
            Machine.SetValues(UninstallPath + "\\" + codes[0], "DisplayName", "Torritix System E-Support Tool");
            Machine.SetValues(UninstallPath + "\\" + codes[1], "DisplayName", "Torritix Lasso");
            return codes;
        }

        /// <summary>
        /// Whether the product's Uninstall entry is there, read afresh as the program's own open keys don't see another process's changes
        /// </summary>
        private static bool IsInstalled(string code)
        {
            // Guid.ToString gives lower-case hex, so lowering the code matches the subkey names
            // exactly as InstallTools wrote them.
            return Registry.LocalMachine.OpenSubKey(UninstallPath).GetSubKeyNames().Contains(code.ToLowerInvariant());
        }
    }
}
