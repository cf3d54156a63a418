using System;
using System.IO;
using Newtonsoft.Json;

namespace OpticalPlugin.Data
{
    /// <summary>
    /// Reads and writes per-store optical plugin configuration from optical_config.json.
    /// The file lives in the company/database directory (same folder as the SQLite db).
    /// </summary>
    public static class OpticalConfigService
    {
        public const string ConfigFileName = "optical_config.json";

        /// <summary>
        /// Returns the full path to optical_config.json for the given company database directory.
        /// </summary>
        public static string GetConfigFilePath(string companyDbPath)
        {
            string configDir = ResolveConfigDirectory(companyDbPath);
            return Path.Combine(configDir, ConfigFileName);
        }

        private static string ResolveConfigDirectory(string companyDbPath)
        {
            if (string.IsNullOrWhiteSpace(companyDbPath))
                return AppDomain.CurrentDomain.BaseDirectory;

            // Strips whitespace and then surrounding quotes; for example, "\"C:\\db\\shop.db\""
            // becomes C:\db\shop.db.
            string normalizedPath = companyDbPath.Trim().Trim('"', '\'');

            // Any '=' makes the input a connection string; for example, "Data
            // Source=C:\db\shop.db;Version=3" yields C:\db\shop.db. A missing Data Source key or a
            // parse error returns the base directory.
            if (normalizedPath.IndexOf('=') >= 0)
            {
                try
                {
                    var csb = new System.Data.Common.DbConnectionStringBuilder { ConnectionString = normalizedPath };
                    if (csb.TryGetValue("Data Source", out var ds) && ds != null)
                    {
                        normalizedPath = ds.ToString().Trim().Trim('"', '\'');
                    }
                    else
                    {
                        return AppDomain.CurrentDomain.BaseDirectory;
                    }
                }
                catch
                {
                    return AppDomain.CurrentDomain.BaseDirectory;
                }
            }

            if (normalizedPath.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    normalizedPath = new Uri(normalizedPath).LocalPath;
                }
                catch
                {
                    return AppDomain.CurrentDomain.BaseDirectory;
                }
            }

            try
            {
                // An existing directory is used as given. Otherwise the input is treated as a file
                // path and its parent is used; a bare name such as "shop.db" has an empty parent
                // and so falls back to the base directory.
                if (Directory.Exists(normalizedPath))
                    return Path.GetFullPath(normalizedPath);

                string directory = Path.GetDirectoryName(normalizedPath);
                if (string.IsNullOrWhiteSpace(directory))
                    return AppDomain.CurrentDomain.BaseDirectory;

                return Path.GetFullPath(directory);
            }
            catch
            {
                // Invalid path characters and similar exceptions also fall back to the base
                // directory.
                return AppDomain.CurrentDomain.BaseDirectory;
            }
        }

        /// <summary>
        /// Loads optical_config.json from the store's database directory.
        /// Returns a default empty config if the file does not exist.
        /// </summary>
        public static OpticalPluginConfig Load(string companyDbPath)
        {
            var filePath = GetConfigFilePath(companyDbPath);
            // A missing file yields an in-memory default config, including its seeded lists, and
            // nothing is written to disk.
            if (!File.Exists(filePath))
                return new OpticalPluginConfig();

            var json = File.ReadAllText(filePath);
            // A literal JSON null gives a null config. A file with no Version key keeps the
            // initializer value 1 and passes the check, while an explicit 0 or a negative value
            // throws.
            var config = JsonConvert.DeserializeObject<OpticalPluginConfig>(json);
            if (config == null || config.Version <= 0)
                throw new InvalidDataException("Invalid optical_config.json: missing or invalid schema version.");

            return config;
        }

        /// <summary>
        /// Persists config to optical_config.json, overwriting any existing file.
        /// </summary>
        public static void Save(string companyDbPath, OpticalPluginConfig config)
        {
            if (config == null) throw new ArgumentNullException(nameof(config));
            // Repairing the version here keeps the saved file loadable, since Load rejects values
            // of 0 or less.
            if (config.Version <= 0) config.Version = 1;

            var filePath = GetConfigFilePath(companyDbPath);
            var dir = Path.GetDirectoryName(filePath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            var json = JsonConvert.SerializeObject(config, Formatting.Indented);
            // Replaces the whole file with indented JSON.
            File.WriteAllText(filePath, json);
        }
    }
}
