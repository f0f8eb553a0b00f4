// WMI stand-in: not WMI. Only the members that CustomInstallActions calls. It answers a
// Win32_Process query with this machine's running processes whose Name equals one of the query's
// Name='...' values, case aside: the Name is the file name of argv[0] in /proc/<pid>/cmdline, and
// the CommandLine property that command line.
namespace System.Management
{
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text.RegularExpressions;

    /// <summary>
    /// A WQL query
    /// </summary>
    public class ObjectQuery
    {
        public ObjectQuery(string queryString)
        {
            QueryString = queryString;
        }

        public string QueryString { get; private set; }
    }

    /// <summary>
    /// Runs a Win32_Process query over /proc
    /// </summary>
    public class ManagementObjectSearcher
    {
        private readonly ObjectQuery query;

        public ManagementObjectSearcher(ObjectQuery query)
        {
            this.query = query;
        }

        public ManagementObjectCollection Get()
        {
            List<string> names = Regex.Matches(query.QueryString, @"Name\s*=\s*'([^']*)'").Cast<Match>().Select(m => m.Groups[1].Value).ToList();
            var processes = new ManagementObjectCollection();
            foreach (string process in Directory.GetDirectories("/proc").Where(d => Path.GetFileName(d).All(char.IsDigit)))
            {
                string[] argv;
                try
                {
                    argv = File.ReadAllText(Path.Combine(process, "cmdline")).Split(new[] { '\0' }, StringSplitOptions.RemoveEmptyEntries);
                }
                catch (IOException)
                {
                    continue; // the process has ended
                }

                if (argv.Length > 0 && names.Any(n => string.Equals(n, Path.GetFileName(argv[0]), StringComparison.OrdinalIgnoreCase)))
                    processes.Add(new ManagementObject(string.Join(" ", argv)));
            }

            return processes;
        }
    }

    /// <summary>
    /// The processes a query found
    /// </summary>
    public class ManagementObjectCollection : List<ManagementObject>
    {
    }

    /// <summary>
    /// A process, with its CommandLine property
    /// </summary>
    public class ManagementObject
    {
        public ManagementObject(string commandLine)
        {
            Properties = new Dictionary<string, PropertyData> { { "CommandLine", new PropertyData { Value = commandLine } } };
        }

        public Dictionary<string, PropertyData> Properties { get; private set; }
    }

    /// <summary>
    /// A property value
    /// </summary>
    public class PropertyData
    {
        public object Value { get; set; }
    }
}
