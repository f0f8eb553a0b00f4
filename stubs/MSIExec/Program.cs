// Windows Installer stand-in: not msiexec. For "/X {product code} /qn" it removes that product's
// entry under HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall, which is all that the
// uninstall of a product leaves to be seen here.
namespace MSIExec
{
    using Microsoft.Win32;
    using System;

    /// <summary>
    /// Uninstalls a product by its code
    /// </summary>
    public static class Program
    {
        private const string UninstallPath = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall";

        public static int Main(string[] args)
        {
            int remove = Array.FindIndex(args, a => a.Equals("/X", StringComparison.OrdinalIgnoreCase));
            if (remove < 0 || remove + 1 >= args.Length || args[remove + 1].Length == 0)
                return 1;

            using (RegistryKey uninstall = Registry.LocalMachine.OpenSubKey(UninstallPath, true))
            {
                if (uninstall == null || uninstall.OpenSubKey(args[remove + 1]) == null)
                    return 1;
                uninstall.DeleteSubKeyTree(args[remove + 1]);
            }

            return 0;
        }
    }
}
