/*
 * Calls Program.Main end to end against TestServer and temporary folders. Each instance points
 * XDG_DATA_HOME at a fresh temp directory, where the settings file is expected under
 * SelmeNex/settings.json. The shared "Настройки" collection keeps xUnit from running these
 * alongside SettingsManagerTests, since the variable is process-wide.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using SelmeNex.Models;
using SelmeNex.Services;
using Xunit;

namespace SelmeNex.Tests
{
    [Collection("Настройки")]
    public class ProgramTests
    {
        /// <summary>
        /// xUnit builds a new instance per test, so each test gets its own folder.
        /// </summary>
        private readonly string _dataHome = Directory.CreateTempSubdirectory().FullName;

        public ProgramTests()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dataHome);
        }

        [Fact]
        public async Task UpdateCycleDownloadsFilesAndSavesSettings()
        {
            var gamePath = Directory.CreateTempSubdirectory().FullName;
            var content = Encoding.UTF8.GetBytes("данные игры");
            using var server = new TestServer();
            server.Files["/files/system/l2.exe"] = content;
            // The hash is the uppercase hex MD5 of the served bytes, and the file is absent from
            // gamePath, so it must be downloaded.
            server.Files["/manifest.json"] = JsonSerializer.SerializeToUtf8Bytes(new UpdateManifest
            {
                Version = "2.0",
                BaseUrl = server.Url + "/files",
                Files = { new GameFileInfo { Path = "system/l2.exe", Hash = Convert.ToHexString(MD5.HashData(content)), Size = content.Length } }
            });

            // news.xml is not served, so news loading hits a 404 and Main must still go on.
            var result = await Program.Main(new[] { server.Url + "/manifest.json", server.Url + "/news.xml", gamePath });

            Assert.Equal(0, result);
            Assert.Equal(content, File.ReadAllBytes(Path.Combine(gamePath, "system", "l2.exe")));
            // A fresh SettingsManager reads from disk, which proves Save ran.
            var settings = new SettingsManager().Settings;
            Assert.Equal(gamePath, settings.GamePath);
            Assert.Equal("2.0", settings.LastCheckedVersion);
            Assert.True(settings.FilesAreUpToDate);
        }

        [Fact]
        public async Task MissingGameFolderStopsBeforeUpdate()
        {
            // This folder is never created, so the path check fails.
            var gamePath = Path.Combine(_dataHome, "нет");
            using var server = new TestServer();

            var result = await Program.Main(new[] { server.Url + "/manifest.json", server.Url + "/news.xml", gamePath });

            Assert.Equal(1, result);
            Assert.False(Directory.Exists(gamePath));
            // Main must stop before saving any settings.
            Assert.False(File.Exists(Path.Combine(_dataHome, "SelmeNex", "settings.json")));
        }
    }
}
