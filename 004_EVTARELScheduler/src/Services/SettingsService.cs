/*
 * Keeps one AppSettings instance in memory and mirrors it to an XML file in the user's roaming
 * application-data folder. The constructor fixes the file path and the serializer, then calls
 * Load, so Current is filled before the instance is used. Load, Save and ExportToFile take the
 * same lock around file access. Reset and import both end in Save, which writes the file, replaces
 * Current and raises SettingsChanged.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using EVTAREL.Scheduler.Models;

namespace EVTAREL.Scheduler.Services
{
    /// <summary>
    /// Service for managing application settings
    /// </summary>
    public class SettingsService
    {
        /// <summary>
        /// Lazy&lt;T&gt; in its default mode builds the instance once, even when several threads
        /// ask at the same time, so the shared instance runs Load only once.
        /// </summary>
        private static readonly Lazy<SettingsService> lazyInstance = new Lazy<SettingsService>(() => new SettingsService());

        public static SettingsService Instance => lazyInstance.Value;

        /// <summary>
        /// DTDs are refused and no resolver is set, so no external entity or schema is fetched. A
        /// document over 1,048,576 characters, or entities expanding beyond 1024 characters, makes
        /// the reader throw. Each call returns a new settings object.
        /// </summary>
        private static System.Xml.XmlReaderSettings HardenedXmlReaderSettings()
        {
            return new System.Xml.XmlReaderSettings
            {
                DtdProcessing = System.Xml.DtdProcessing.Prohibit,
                XmlResolver = null,
                MaxCharactersFromEntities = 1024,
                MaxCharactersInDocument = 1048576
            };
        }

        /// <summary>
        /// The current settings
        /// </summary>
        public AppSettings Current { get; private set; }

        /// <summary>
        /// Path to the settings file
        /// </summary>
        public string SettingsFilePath { get; }

        /// <summary>
        /// Event raised when settings change
        /// </summary>
        public event EventHandler<AppSettings> SettingsChanged;

        private readonly object fileLock = new object();
        private readonly XmlSerializer serializer;

        public SettingsService()
        {
            // Store settings in AppData
            string appDataFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                EvtarelScheduler.ComCompatIdentifiers.AppDataFolderName);

            SettingsFilePath = Path.Combine(appDataFolder, EvtarelScheduler.ComCompatIdentifiers.SettingsFileName);

            // This one serializer handles every read and write of AppSettings, including export
            // and import.
            serializer = new XmlSerializer(typeof(AppSettings));

            // Load settings on initialization
            Load();
        }

        /// <summary>
        /// Load settings from file
        /// </summary>
        public void Load()
        {
            lock (fileLock)
            {
                // Any failure, from a locked file to malformed XML, is caught here and handled the
                // same way as a missing file.
                try
                {
                    if (File.Exists(SettingsFilePath))
                    {
                        using (var fileStream = new FileStream(SettingsFilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                        {
                            using (var xRead = System.Xml.XmlReader.Create(fileStream, HardenedXmlReaderSettings()))
                            {
                                Current = (AppSettings)serializer.Deserialize(xRead);
                            }
                        }
                    }
                }
                catch
                {
                    // If loading fails, use defaults
                    Current = null;
                }

                // A missing or unreadable file is replaced on disk by a newly constructed default
                // instance, so the next start reads valid XML. If that write throws, the exception
                // leaves Load with Current already set to the defaults.
                if (Current == null)
                {
                    Current = new AppSettings();
                    SaveInternal(Current);
                }
            }
        }

        /// <summary>
        /// Save current settings
        /// </summary>
        public void Save(AppSettings settings)
        {
            if (settings == null)
                throw new ArgumentNullException(nameof(settings));

            lock (fileLock)
            {
                SaveInternal(settings);
                // Current becomes settings.Clone() rather than the caller's object, and it is set
                // only after the write succeeds, so a failed write leaves Current unchanged.
                Current = settings.Clone();
            }

            // Notify after release of lock to prevent deadlocks if subscribers call back into the service
            SettingsChanged?.Invoke(this, Current);
        }

        /// <summary>
        /// Internal save method
        /// </summary>
        private void SaveInternal(AppSettings settings)
        {
            // Ensure directory exists
            string directory = Path.GetDirectoryName(SettingsFilePath);

            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // FileMode.Create truncates an existing file, and FileShare.None keeps other readers
            // and writers out until the stream closes.
            using (var fileStream = new FileStream(SettingsFilePath, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                serializer.Serialize(fileStream, settings);
            }
        }

        /// <summary>
        /// Reset settings to defaults
        /// </summary>
        public void ResetToDefaults()
        {
            var defaultSettings = new AppSettings();
            Save(defaultSettings);
        }

        /// <summary>
        /// Export settings to file: the given settings (a form's unsaved values), else Current
        /// </summary>
        public void ExportToFile(string filePath, AppSettings settings = null)
        {
            if (string.IsNullOrWhiteSpace(filePath))
                throw new ArgumentException("File path cannot be empty", nameof(filePath));

            lock (fileLock)
            {
                using (var fileStream = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    // If both are null, a default AppSettings is written instead, so the export
                    // always contains a complete document.
                    serializer.Serialize(fileStream, settings ?? Current ?? new AppSettings());
                }
            }
        }

        /// <summary>
        /// Import settings from file
        /// </summary>
        public void ImportFromFile(string filePath)
        {
            // Unlike Load, this method catches no errors. A missing file, rejected XML or a failed
            // deserialization reaches the caller, and Current stays as it was.
            if (!File.Exists(filePath))
                throw new FileNotFoundException("Settings file not found", filePath);

            AppSettings importedSettings;

            using (var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                using (var xRead = System.Xml.XmlReader.Create(fileStream, HardenedXmlReaderSettings()))
                {
                    importedSettings = (AppSettings)serializer.Deserialize(xRead);
                }
            }

            // A deserialized null is ignored. Any other result goes through Save, which writes it
            // as the active settings file and notifies subscribers.
            if (importedSettings != null)
            {
                Save(importedSettings);
            }
        }
    }
}
