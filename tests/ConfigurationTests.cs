/*
 * Tests for reading the service configuration, each starting from the state of a new process.
 * Fresh stops Execute, then uses reflection to clear its private static timer and the cached
 * settings, and points Configuration at a new temporary folder. Test parallelization is turned off
 * because every test shares these statics. One test starts Execute with no configuration file and
 * checks that no timer exists and that an empty configuration reads back; the other writes an XML
 * file and checks each value read from it.
 */
using System;
using System.IO;
using System.Reflection;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DrariVan.Tests
{
    /// <summary>
    /// Puts the static Execute and Configuration back as a new service process has them, with the
    /// configuration in a new temporary folder instead of CommonApplicationData.
    /// </summary>
    internal static class Fresh
    {
        public static string ConfigurationFolder()
        {
            // Stop runs while Execute still holds its timer, before the field is set to null
            // below.
            Execute.Stop();
            string folder = Path.Combine(Path.GetTempPath(), "BatchTimer.Tests", Guid.NewGuid().ToString("N"));
            SetField(typeof(Execute), "_timer", null);
            SetField(typeof(Configuration), "settings", null);
            SetField(typeof(Configuration), "_configurationDirectory", folder);
            SetField(typeof(Configuration), "_configurationFilename", Path.Combine(folder, "Configuration.xml"));
            return folder;
        }

        public static object GetField(Type type, string name)
        {
            // Type.GetField returns null for a name it cannot find, so a renamed private field
            // makes this throw NullReferenceException instead of failing an assertion.
            return type.GetField(name, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        }

        private static void SetField(Type type, string name, object value)
        {
            type.GetField(name, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, value);
        }
    }

    public class ConfigurationTests
    {
        [Fact]
        public void StartWithoutConfigurationWritesAnEmptyOneAndGoesNoFurther()
        {
            Fresh.ConfigurationFolder();

            Execute.Start();

            // With no configuration file, Start creates no timer.
            Assert.Null(Fresh.GetField(typeof(Execute), "_timer"));
            Exception exc;
            Assert.True(Configuration.Settings.ReadConfigurationSettings(out exc));
            Assert.Empty(Configuration.Settings.Batches);
        }

        [Fact]
        public void ReadsBatchWithTimerBack()
        {
            Directory.CreateDirectory(Fresh.ConfigurationFolder());
            File.WriteAllText(Configuration.ConfigurationFilename,
                "<Configuration><ConnectionString>Data Source=127.0.0.1,14330</ConnectionString><Debug>true</Debug>" +
                "<Batches><Batch><BatchId>7</BatchId><AutocreateStep>AUTOCREATE</AutocreateStep><InactiveStep>INACTIVE</InactiveStep>" +
                "<Timers><Timer><Days>135</Days><Start>2026-12-01T06:30:00</Start></Timer></Timers></Batch></Batches></Configuration>");

            Exception exc;
            Assert.True(Configuration.Settings.ReadConfigurationSettings(out exc));

            Configuration settings = Configuration.Settings;
            Assert.Equal("Data Source=127.0.0.1,14330", settings.ConnectionString);
            Assert.True(settings.Debug);
            Batch batch = Assert.Single(settings.Batches);
            Assert.Equal(7, batch.BatchId);
            Assert.Equal("AUTOCREATE", batch.AutocreateStep);
            Assert.Equal("INACTIVE", batch.InactiveStep);
            Timer timer = Assert.Single(batch.Timers);
            // Days is read as the text of its element, so it is compared as a string.
            Assert.Equal("135", timer.Days);
            // DateTime equality compares ticks only, so this holds whatever Kind the parsed value
            // has.
            Assert.Equal(new DateTime(2026, 12, 1, 6, 30, 0), timer.Start);
        }
    }
}
