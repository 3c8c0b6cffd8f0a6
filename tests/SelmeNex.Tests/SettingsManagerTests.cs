/*
 * Checks that SettingsManager writes settings under XDG_DATA_HOME and reads them back, and that a
 * corrupt file yields defaults with an invalid game path.
 */
using System;
using System.IO;
using SelmeNex.Services;
using Xunit;

namespace SelmeNex.Tests
{
    [Collection("Настройки")]
    public class SettingsManagerTests
    {
        private readonly string _dataHome = Directory.CreateTempSubdirectory().FullName;

        public SettingsManagerTests()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dataHome);
        }

        [Fact]
        public void SavedSettingsAreReadBack()
        {
            var manager = new SettingsManager();
            manager.Settings.GamePath = _dataHome;
            manager.Settings.LastCheckedVersion = "1.5";
            // DateTime equality compares ticks and ignores Kind, so the unspecified date checked
            // below still matches.
            manager.Settings.LastCheckDate = new DateTime(2026, 12, 1, 10, 0, 0, DateTimeKind.Local);
            manager.Settings.FilesAreUpToDate = true;
            manager.Save();

            var loaded = new SettingsManager();

            Assert.Equal(_dataHome, loaded.Settings.GamePath);
            Assert.Equal("1.5", loaded.Settings.LastCheckedVersion);
            Assert.Equal(new DateTime(2026, 12, 1, 10, 0, 0), loaded.Settings.LastCheckDate);
            Assert.True(loaded.Settings.FilesAreUpToDate);
            Assert.True(loaded.IsGamePathValid());
            // The executable path is GamePath, then "system", then the default GameExecutable
            // "L2.exe".
            Assert.Equal(Path.Combine(_dataHome, "system", "L2.exe"), loaded.GetGameExecutablePath());
        }

        [Fact]
        public void CorruptFileGivesDefaultsAndInvalidGamePath()
        {
            Directory.CreateDirectory(Path.Combine(_dataHome, "SelmeNex"));
            // Writes invalid JSON where the manager reads its settings.
            File.WriteAllText(Path.Combine(_dataHome, "SelmeNex", "settings.json"), "{не json");

            var manager = new SettingsManager();

            Assert.Equal("", manager.Settings.GamePath);
            Assert.Equal("L2.exe", manager.Settings.GameExecutable);
            // The default empty path is invalid, and so is a folder that does not exist.
            Assert.False(manager.IsGamePathValid());
            manager.Settings.GamePath = Path.Combine(_dataHome, "нет");
            Assert.False(manager.IsGamePathValid());
        }
    }
}
