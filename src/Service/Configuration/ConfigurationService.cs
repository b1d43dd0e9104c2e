/*
 * Holds the kiosk's settings in a thread-safe dictionary loaded once, first from the JSON file and
 * then from every row of the database's settings table. GetValue reads only that cache, so rows
 * written by another instance are not seen until a new instance is built. SaveToDB writes to the
 * cache and, unless told otherwise, to the database.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using DataModel;
using DataModel.Repositories;
using Newtonsoft.Json;
using NLog;

namespace Service.Configuration
{
    /// <summary>
    /// The settings file's values, overridden by those saved in the database's settings table.
    /// </summary>
    public class ConfigurationService : IConfigurationService
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();

        private string databasePath;
        private ConcurrentDictionary<string, string> values;

        public ConfigurationService(string settingsPath, string databasePath)
        {
            this.databasePath = databasePath;
            // The file must hold a flat JSON object; a missing file or nested objects make the
            // constructor throw.
            values = new ConcurrentDictionary<string, string>(JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(settingsPath)));
            using (var context = new EquipmentContext(databasePath))
            {
                // Creates the schema when this runs before the repository on a new file.
                context.Database.EnsureCreated();
                foreach (var setting in context.Settings)
                {
                    // Database values override file values of the same name.
                    values[setting.Name] = setting.Value;
                }
            }
        }

        public string GetValue(string name)
        {
            // Null when the name is unknown.
            values.TryGetValue(name, out string value);
            return value;
        }

        public int GetValue(string name, int defaultValue)
        {
            // Example: "5" gives 5, while a missing value or "abc" gives defaultValue.
            return int.TryParse(GetValue(name), out int value) ? value : defaultValue;
        }

        /// <summary>
        /// Saves a setting in the database, where it overrides the settings file.
        /// </summary>
        /// <param name="overwrite">false keeps a value already saved</param>
        /// <param name="cacheOnly">true keeps the value for this instance only</param>
        public void SaveToDB(string name, string value, bool overwrite, bool cacheOnly)
        {
            using (var context = new EquipmentContext(databasePath))
            {
                var setting = context.Settings.Find(name);
                // With overwrite false, an existing row leaves both the database and the cache
                // unchanged.
                if (setting != null && !overwrite)
                {
                    return;
                }
                // The cache takes the value even when cacheOnly is true; a cache-only value is
                // gone once a new instance loads.
                values[name] = value;
                if (!cacheOnly)
                {
                    if (setting == null)
                    {
                        context.Settings.Add(new Setting() { Name = name, Value = value });
                    }
                    else
                    {
                        // The row is tracked since Find, so SaveChanges writes the new value.
                        setting.Value = value;
                    }
                    context.SaveChanges();
                    logger.Info($"Saved setting {name}");
                }
            }
        }
    }
}
