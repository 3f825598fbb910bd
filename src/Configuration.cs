/*
 * Keeps one shared settings object that is saved to and loaded from an XML file under the common
 * application data folder. The Settings getter fills in the directory and file paths and an empty
 * default object on first use, so it must run before ReadConfigurationSettings or
 * WriteConfigurationSettings, which use those paths. Reading replaces the shared object with the
 * deserialized one, and writing serializes the shared object rather than the instance the call is
 * made on. Batch and Timer are nested in the XML through the Batches list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace DrariVan
{
    public class Configuration
    {
        /// <summary>
        /// This is the SF database connection string.
        /// </summary>
        public string ConnectionString { get; set; }
        public bool Debug { get; set; }
        public List<Batch> Batches { get; set; }

        private static string _configurationDirectory;
        private static string _configurationFilename;
        /// <summary>
        /// Null until Settings has been read once, because only that getter sets the path.
        /// </summary>
        public static string ConfigurationFilename
        {
            get { return _configurationFilename; }
        }

        private static Configuration settings;
        public static Configuration Settings
        {
            get
            {
                if (String.IsNullOrEmpty(_configurationDirectory))
                {
                    _configurationDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Talletix\\Batch Timer");
                }
                if (String.IsNullOrEmpty(_configurationFilename))
                {
                    _configurationFilename = Path.Combine(_configurationDirectory, "Configuration.xml");
                }

                if (settings == null)
                {
                    settings = new Configuration();
                    settings.Batches = new List<Batch>();
                    settings.ConnectionString = "";
                    
                }
                return settings;
            }
        }
        public bool ReadConfigurationSettings(out Exception exception)
        {
            exception = null;
            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(Configuration));

                if (File.Exists(_configurationFilename))
                {
                    using (StreamReader reader = new StreamReader(_configurationFilename))
                    {
                        // Replaces the shared instance, so a caller holding the old reference must
                        // read Settings again to see the loaded values.
                        settings = (Configuration)serializer.Deserialize(reader);
                    }
                    Log.Debug("Read configuration." + Environment.NewLine + "File: " + _configurationFilename);
                    return true;
                }
                else
                {
                    // There was no configuration file, create one with no settings in it.
                    Exception exc;
                    // A missing file is written from the current shared settings, which are empty
                    // on a first run, and the read still reports false so the caller stops.
                    if (!WriteConfigurationSettings(out exc))
                    {
                        throw exc;
                    }
                    exception = new Exception("Configuration file not found. A new one was created: " + _configurationFilename);
                    return false;
                }
            }
            catch (Exception exc)
            {
                exception = exc;
                return false;
            }
        }
        public bool WriteConfigurationSettings(out Exception exception)
        {
            exception = null;
            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(Configuration));

                if (!Directory.Exists(_configurationDirectory))
                    Directory.CreateDirectory(_configurationDirectory);

                // Passing false overwrites any existing file instead of appending to it.
                using (StreamWriter writer = new StreamWriter(_configurationFilename, false))
                {
                    // Write settings file.
                    serializer.Serialize(writer, settings);
                }
                Log.Debug("Updated configuration file." + Environment.NewLine + "File: " + _configurationFilename);
                return true;
            }
            catch (Exception exc)
            {
                exception = exc;
                return false;
            }
        }
    }
    public class Batch
    {
        public int BatchId { get; set; }
        public string AutocreateStep { get; set; }
        public string InactiveStep { get; set; }
        public List<Timer> Timers { get; set; }
    }

    /// <summary>
    /// Inside this namespace the name shadows System.Timers.Timer, which is why the timer fields
    /// elsewhere spell out the full name.
    /// </summary>
    public class Timer
    {
        /// <summary>
        /// Execute matches this as a substring against the weekday number, 0 for Sunday through 6
        /// for Saturday; "135" selects Monday, Wednesday and Friday.
        /// </summary>
        public string Days { get; set; }
        public DateTime Start { get; set; }
    }
}
