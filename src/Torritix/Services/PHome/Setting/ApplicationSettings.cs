/*
 * Saves four application settings by assignment, each under its own property name through the
 * PersistenceManager instance. Every setter writes at once. The properties have no getters, so
 * values are only read back from the table.
 */
namespace Torritix.Services.PHome.Setting
{
    using Torritix.Services.Ph.Ome.Persistence;

    /// <summary>
    /// Application settings, kept in the ApplicationSettings table of phome.db
    /// </summary>
    public static class ApplicationSettings
    {
        public static string CompanyName
        {
            set { PersistenceManager.GetInstance().SaveSetting(nameof(CompanyName), value); }
        }

        public static string Country
        {
            set { PersistenceManager.GetInstance().SaveSetting(nameof(Country), value); }
        }

        public static string PreferredLanguage
        {
            set { PersistenceManager.GetInstance().SaveSetting(nameof(PreferredLanguage), value); }
        }

        /// <summary>
        /// The tests read this value back from the table as an integer, 0 or 1.
        /// </summary>
        public static bool SendEmail
        {
            set { PersistenceManager.GetInstance().SaveSetting(nameof(SendEmail), value); }
        }
    }
}
