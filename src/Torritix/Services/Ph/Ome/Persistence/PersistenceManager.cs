namespace Torritix.Services.Ph.Ome.Persistence
{
    using Torritix.Services.PHome.CustomInstallActions;
    using Torritix.Services.PHome.Objects.Persistable;
    using Torritix.Services.PHome.Objects.Serviceable;
    using System;
    using System.Collections.Generic;
    using System.Data.SQLite;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Text.RegularExpressions;

    /// <summary>
    /// Reads and writes the persistable objects in phome.db, each type in the table of its name
    /// and each property in the column of its name.
    /// </summary>
    public class PersistenceManager
    {
        /// <summary>
        /// The schema file beside the program, applied when the database is opened
        /// </summary>
        private const string SCHEMA_FILE_NAME = "phome.sql";

        private static PersistenceManager instance;

        private readonly string connectionString;

        /// <summary>
        /// Opens phome.db where AlterAssetOverview finds it, two folders above the install
        /// directory, applies the schema and adds to AssetOverview the columns that it lacks
        /// </summary>
        private PersistenceManager()
        {
            connectionString = "Data Source=" + CustomInstallActions.GetPhomeDBBackupPath() + "\\phome.db";
            string schema = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, SCHEMA_FILE_NAME));
            Execute(schema, null, null);

            // An earlier version's AssetOverview keeps its rows and gets the columns added since,
            // each of the type that the schema gives it.
            var columns = new List<string>();
            Execute("PRAGMA table_info(AssetOverview)", null, row => columns.Add(row.GetString(1)));
            foreach (PropertyInfo property in typeof(AssetOverview).GetProperties().Where(p => !columns.Contains(p.Name, StringComparer.OrdinalIgnoreCase)))
                Execute("ALTER TABLE AssetOverview ADD COLUMN " + property.Name + " " + Regex.Match(schema, @"\b" + property.Name + @" (\w+)").Groups[1].Value, null, null);
        }

        /// <summary>
        /// Gets the one PersistenceManager
        /// </summary>
        public static PersistenceManager GetInstance()
        {
            if (instance == null)
                instance = new PersistenceManager();
            return instance;
        }

        /// <summary>
        /// Gets every row of the table of T
        /// </summary>
        public List<T> Get<T>() where T : new()
        {
            return Query<T>("SELECT * FROM " + typeof(T).Name, null);
        }

        /// <summary>
        /// Gets the assets that have no diagnostic tool type
        /// </summary>
        public List<AssetOverview> GetAssetWithEmptyDiagsToolType()
        {
            return Query<AssetOverview>("SELECT * FROM AssetOverview WHERE DiagsToolType IS NULL OR DiagsToolType = ''", null);
        }

        /// <summary>
        /// Gets the assets that have no device type description
        /// </summary>
        public List<AssetOverview> GetAssetWithEmptyDeviceTypeDescription()
        {
            return Query<AssetOverview>("SELECT * FROM AssetOverview WHERE DeviceTypeDescription IS NULL OR DeviceTypeDescription = ''", null);
        }

        /// <summary>
        /// Gets the id of the default contact group
        /// </summary>
        public int GetDefaultGroup()
        {
            int groupId = 0;
            Execute("SELECT Id FROM ContactGroup WHERE IsDefault = 1", null, row => groupId = Convert.ToInt32(row.GetValue(0)));
            return groupId;
        }

        /// <summary>
        /// Tells whether the group has a contact of the user type
        /// </summary>
        public bool IsDefaultGroupContactPresent(UserType userType, int groupId)
        {
            bool present = false;
            Execute("SELECT Id FROM GroupContactMapper WHERE UserType = @UserType AND GroupId = @GroupId",
                new Dictionary<string, object> { { "UserType", userType }, { "GroupId", groupId } },
                row => present = true);
            return present;
        }

        /// <summary>
        /// Inserts an item that has no Id yet and gives it its new Id, else updates its row.
        /// A property holding another persistable object is kept as that object's Id.
        /// </summary>
        public void Update(object item)
        {
            Type type = item.GetType();
            PropertyInfo id = type.GetProperty("Id");
            var columns = new Dictionary<string, object>();
            foreach (PropertyInfo property in type.GetProperties().Where(p => p != id))
            {
                object value = property.GetValue(item);
                if (property.PropertyType.IsClass && property.PropertyType != typeof(string))
                    columns[property.Name + "Id"] = value == null ? null : value.GetType().GetProperty("Id").GetValue(value);
                else
                    columns[property.Name] = value;
            }

            if ((int)id.GetValue(item) == 0)
            {
                string sql = "INSERT INTO " + type.Name + " (" + string.Join(", ", columns.Keys)
                    + ") VALUES (@" + string.Join(", @", columns.Keys) + "); SELECT last_insert_rowid()";
                Execute(sql, columns, row => id.SetValue(item, Convert.ToInt32(row.GetValue(0))));
            }
            else
            {
                string sql = "UPDATE " + type.Name + " SET " + string.Join(", ", columns.Keys.Select(c => c + " = @" + c)) + " WHERE Id = @Id";
                columns["Id"] = id.GetValue(item);
                Execute(sql, columns, null);
            }
        }

        /// <summary>
        /// Sets the value of an application setting
        /// </summary>
        public void SaveSetting(string name, object value)
        {
            Execute("INSERT OR REPLACE INTO ApplicationSettings (Name, Value) VALUES (@Name, @Value)",
                new Dictionary<string, object> { { "Name", name }, { "Value", value } }, null);
        }

        /// <summary>
        /// Reads each row of the query into a new T, column by column into the property of its name
        /// </summary>
        private List<T> Query<T>(string sql, IDictionary<string, object> parameters) where T : new()
        {
            var items = new List<T>();
            Execute(sql, parameters, row =>
            {
                var item = new T();
                for (int i = 0; i < row.FieldCount; i++)
                {
                    PropertyInfo property = typeof(T).GetProperty(row.GetName(i));
                    object value = row.GetValue(i);
                    if (property == null || value is DBNull)
                        continue;
                    Type propertyType = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
                    property.SetValue(item, propertyType.IsEnum ? Enum.ToObject(propertyType, value) : Convert.ChangeType(value, propertyType));
                }

                items.Add(item);
            });
            return items;
        }

        /// <summary>
        /// Runs the SQL with its parameters and hands each row it returns to readRow
        /// </summary>
        private void Execute(string sql, IDictionary<string, object> parameters, Action<SQLiteDataReader> readRow)
        {
            using (SQLiteConnection conn = new SQLiteConnection(connectionString))
            {
                conn.Open();
                using (SQLiteCommand command = new SQLiteCommand(sql, conn))
                {
                    if (parameters != null)
                    {
                        foreach (KeyValuePair<string, object> parameter in parameters)
                            command.Parameters.AddWithValue("@" + parameter.Key, parameter.Value ?? DBNull.Value);
                    }

                    using (SQLiteDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            if (readRow != null)
                                readRow(reader);
                        }
                    }
                }
            }
        }
    }
}
