/*
 * Checks that the optical config store keeps its file beside the company database. Each test works
 * in its own temporary directory and reaches the config through either a SQLite connection string
 * or a bare path. Dispose deletes that directory with all its contents once the test ends.
 */
using System;
using System.IO;
using OpticalPlugin.Data;
using Xunit;

namespace OpticalPlugin.Tests
{
    public class OpticalConfigServiceTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets a fresh directory.
        /// </summary>
        private readonly string _dir = Directory.CreateTempSubdirectory("optical").FullName;

        public void Dispose() => Directory.Delete(_dir, true);

        [Fact]
        public void Save_then_load_through_the_company_connection_string_round_trips()
        {
            // Save and Load take the whole connection string, and the config file is expected to
            // land in the directory named by its Data Source.
            string connection = $"Data Source={Path.Combine(_dir, "shop.db")};Version=3;";
            var config = new OpticalPluginConfig { DefaultRecallMonths = 6, DefaultServiceCharge = 25.5m };
            config.ExternalLabs = new() { "Lab A" };

            OpticalConfigService.Save(connection, config);
            var loaded = OpticalConfigService.Load(connection);

            Assert.True(File.Exists(Path.Combine(_dir, OpticalConfigService.ConfigFileName)));
            Assert.Equal(6, loaded.DefaultRecallMonths);
            Assert.Equal(25.5m, loaded.DefaultServiceCharge);
            Assert.Equal(new[] { "Lab A" }, loaded.ExternalLabs);
        }

        [Fact]
        public void Load_gives_defaults_for_a_missing_file_and_rejects_version_zero()
        {
            string db = Path.Combine(_dir, "shop.db");
            // No config file exists yet, so Load is expected to return defaults, including a
            // delivery lead of 2 days. Here Load gets a plain database path rather than a
            // connection string.
            Assert.Equal(2, OpticalConfigService.Load(db).DefaultDeliveryLeadDays);

            // A file holding Version 0 must make Load throw InvalidDataException instead of
            // falling back to defaults.
            File.WriteAllText(Path.Combine(_dir, OpticalConfigService.ConfigFileName), "{\"Version\":0}");
            Assert.Throws<InvalidDataException>(() => OpticalConfigService.Load(db));
        }

        [Fact]
        public void Config_file_path_resolves_each_form_of_database_path()
        {
            string expected = Path.Combine(_dir, OpticalConfigService.ConfigFileName);
            string fallback = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, OpticalConfigService.ConfigFileName);
            string db = Path.Combine(_dir, "shop.db");

            // A quoted path, a file URI and the directory itself all resolve to the temporary
            // directory. A bare file name and a connection string with no Data Source fall back to
            // the application's base directory.
            Assert.Equal(expected, OpticalConfigService.GetConfigFilePath("\"" + db + "\""));
            Assert.Equal(expected, OpticalConfigService.GetConfigFilePath(new Uri(db).AbsoluteUri));
            Assert.Equal(expected, OpticalConfigService.GetConfigFilePath(_dir));
            Assert.Equal(fallback, OpticalConfigService.GetConfigFilePath("shop.db"));
            Assert.Equal(fallback, OpticalConfigService.GetConfigFilePath("Version=3;"));
        }
    }
}
