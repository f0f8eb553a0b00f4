namespace Torritix.Services.PHome.Setting
{
    using Microsoft.Win32;

    /// <summary>
    /// Settings of the PHome application
    /// </summary>
    public class Settings
    {
        private static Settings instance;

        private Settings()
        {
            LocalKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        }

        /// <summary>
        /// The local machine registry base key, in its 64-bit view
        /// </summary>
        public RegistryKey LocalKey { get; private set; }

        /// <summary>
        /// Gets the one Settings
        /// </summary>
        public static Settings GetInstance()
        {
            if (instance == null)
                instance = new Settings();
            return instance;
        }
    }
}
