/*
 * Persists the updater's user preferences as JSON in a SelmeNex folder under the local application
 * data directory. UpdaterSettings carries the values and their defaults. SettingsManager creates
 * that folder, loads the file when it is constructed and writes it back on Save. Both Load and
 * Save swallow errors, so a corrupt file silently resets to defaults and a failed write is lost
 * without notice.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace SelmeNex.Services
{
    /// <summary>
    /// DataContractJsonSerializer does not run constructors or property initializers when reading.
    /// A member absent from an older file therefore comes back as null or false rather than the
    /// default written here.
    /// </summary>
    [DataContract]
    public class UpdaterSettings
    {
        [DataMember]
        public string GamePath { get; set; } = "";

        [DataMember]
        public string GameExecutable { get; set; } = "L2.exe";

        [DataMember]
        public bool AutoUpdate { get; set; } = true;

        [DataMember]
        public bool MinimizeOnStart { get; set; } = true;

        [DataMember]
        public string Language { get; set; } = "ru";

        [DataMember]
        public bool PlayMusic { get; set; } = false;

        [DataMember]
        public string LastCheckedVersion { get; set; } = "";

        [DataMember]
        public DateTime LastCheckDate { get; set; } = DateTime.MinValue;

        [DataMember]
        public bool FilesAreUpToDate { get; set; } = false;
    }

    public class SettingsManager
    {
        private readonly string _settingsPath;
        public UpdaterSettings Settings { get; private set; }

        public SettingsManager()
        {
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var settingsDir = Path.Combine(appData, "SelmeNex");
            
            if (!Directory.Exists(settingsDir))
                Directory.CreateDirectory(settingsDir);

            _settingsPath = Path.Combine(settingsDir, "settings.json");
            // Load is called only after _settingsPath is set, because it reads from that path.
            Load();
        }

        public void Load()
        {
            if (File.Exists(_settingsPath))
            {
                try
                {
                    var json = File.ReadAllText(_settingsPath);
                    // The text is turned back into UTF-8 bytes because the serializer reads from a
                    // stream, not from a string.
                    using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                    {
                        var ser = new DataContractJsonSerializer(typeof(UpdaterSettings));
                        Settings = (UpdaterSettings)ser.ReadObject(stream);
                    }
                }
                catch
                {
                    Settings = new UpdaterSettings();
                }
            }
            else
            {
                Settings = new UpdaterSettings();
            }
        }

        public void Save()
        {
            try
            {
                using (var stream = new MemoryStream())
                {
                    var ser = new DataContractJsonSerializer(typeof(UpdaterSettings));
                    ser.WriteObject(stream, Settings);
                    var json = Encoding.UTF8.GetString(stream.ToArray());
                    File.WriteAllText(_settingsPath, json);
                }
            }
            catch (Exception)
            {
                // Игнорируем ошибки сохранения
            }
        }

        /// <summary>
        /// Checks only that the folder exists; it does not look for the executable inside it.
        /// </summary>
        public bool IsGamePathValid()
        {
            if (string.IsNullOrEmpty(Settings.GamePath))
                return false;

            return Directory.Exists(Settings.GamePath);
        }

        /// <summary>
        /// Builds the path under the system subfolder: GamePath D:\Game with the default executable
        /// gives D:\Game\system\L2.exe. Whether that file exists is not checked.
        /// </summary>
        public string GetGameExecutablePath()
        {
            return Path.Combine(Settings.GamePath, "system", Settings.GameExecutable);
        }
    }
}
