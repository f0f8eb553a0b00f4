namespace Torritix.Services.PHome.CustomInstallActions.Tests
{
    using Microsoft.Win32;
    using System;
    using System.Collections.Generic;
    using System.Data.SQLite;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using Xunit;

    /// <summary>
    /// The machine the tests install on: one registry, event log, IIS file and phome.db in a temp
    /// folder, which the program run under Mono and the stand-ins share with the tests.
    /// </summary>
    public static class Machine
    {
        public const string REGISTRY_ROOT = "SOFTWARE\\Torritix\\Torritix Integrated Support";

        public static readonly string Folder = Path.Combine(Path.GetTempPath(), "CustomInstallActions.Tests." + Process.GetCurrentProcess().Id);

        /// <summary>
        /// phome.db, two folders above the install directory that Reset sets by default
        /// </summary>
        public static readonly string Database = Path.Combine(Folder, "phome.db");

        public static readonly string WebsiteFile = Path.Combine(Folder, "applicationHost.config");

        private static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;

        private static readonly string EventLogFolder = Path.Combine(Folder, "eventlog");

        static Machine()
        {
            if (Directory.Exists(Folder))
                Directory.Delete(Folder, true);
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Folder, "registry"));
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + EventLogFolder);
            Environment.SetEnvironmentVariable("MONO_IOMAP", "all");
            Environment.SetEnvironmentVariable("APPLICATION_HOST_CONFIG", WebsiteFile);
            // LaunchProcess starts "\MSIExec.exe"; Mono finds it on PATH under that name, then runs
            // MSIExec.exe beside it. Not in the working folder, where the name would mean /MSIExec.exe.
            string msiexec = Directory.CreateDirectory(Path.Combine(Folder, "msiexec")).FullName;
            File.Copy(Path.Combine(Bin, "MSIExec.exe"), Path.Combine(msiexec, "MSIExec.exe"));
            File.Copy(Path.Combine(Bin, "MSIExec.exe"), Path.Combine(msiexec, "\\MSIExec.exe"));
            Environment.SetEnvironmentVariable("PATH", msiexec + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        }

        /// <summary>
        /// Empties the event log and removes phome.db, then sets the install directory
        /// </summary>
        public static void Reset(string installDir = null)
        {
            if (Directory.Exists(EventLogFolder))
                Directory.Delete(EventLogFolder, true);
            File.Delete(Database);
            SetValues(REGISTRY_ROOT, "InstallDir", installDir ?? Path.Combine(Folder, "install", "bin"));
        }

        /// <summary>
        /// Runs the program with the command word, as the installer does, and checks that it ends normally
        /// </summary>
        public static void Run(string commandWord)
        {
            string exe = Path.Combine(Bin, "Torritix.Services.PHome.CustomInstallActions.exe");
            using (Process program = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + commandWord) { UseShellExecute = false }))
            {
                program.WaitForExit();
                Assert.Equal(0, program.ExitCode);
            }
        }

        /// <summary>
        /// Runs the action while a copy of the program runs under another name, which its process shows
        /// </summary>
        public static void WhileRunning(string program, string name, string arguments, Action action)
        {
            string copy = Path.Combine(Folder, name);
            File.Copy(program, copy, true);
            using (Process process = Process.Start(new ProcessStartInfo(copy, arguments) { UseShellExecute = false, RedirectStandardInput = true }))
            {
                try
                {
                    // Start can return before the child has begun the program, which its command line shows.
                    SpinWait.SpinUntil(() => File.ReadAllText("/proc/" + process.Id + "/cmdline").StartsWith(copy), 5000);
                    action();
                }
                finally
                {
                    process.Kill();
                    process.WaitForExit();
                }
            }
        }

        /// <summary>
        /// Creates the HKLM key with these string values, given as name, value, name, value...
        /// </summary>
        public static void SetValues(string key, params string[] namesAndValues)
        {
            using (RegistryKey regKey = Registry.LocalMachine.CreateSubKey(key))
            {
                for (int i = 0; i < namesAndValues.Length; i += 2)
                    regKey.SetValue(namesAndValues[i], namesAndValues[i + 1]);
            }
        }

        public static void DeleteKey(string key)
        {
            Registry.LocalMachine.DeleteSubKeyTree(key, false);
        }

        /// <summary>
        /// Every entry of the event log, as text
        /// </summary>
        public static string EventLog()
        {
            if (!Directory.Exists(EventLogFolder))
                return string.Empty;
            return string.Join("\n", Directory.GetFiles(EventLogFolder, "*.log", SearchOption.AllDirectories).Select(File.ReadAllText));
        }

        /// <summary>
        /// Applies the schema that ships with the program, then the SQL
        /// </summary>
        public static void Seed(string sql)
        {
            Query(File.ReadAllText(Path.Combine(Bin, "phome.sql")) + sql);
        }

        /// <summary>
        /// Runs the SQL on phome.db and returns its rows
        /// </summary>
        public static List<object[]> Query(string sql)
        {
            var rows = new List<object[]>();
            using (SQLiteConnection conn = new SQLiteConnection("Data Source=" + Database))
            {
                conn.Open();
                using (SQLiteCommand command = new SQLiteCommand(sql, conn))
                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var row = new object[reader.FieldCount];
                        reader.GetValues(row);
                        rows.Add(row);
                    }
                }
            }

            return rows;
        }
    }
}
