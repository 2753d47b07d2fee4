/*
 * The program keeps device-types.json, settings.json and history/history.db in its base folder,
 * which for the tests is the test output folder. So the tests run one at a time (the attribute
 * below), and Reset puts the shipped device-types.json back (from a copy the program
 * never writes) and removes the rest.
 */
using System;
using System.IO;
using System.Linq;
using InsulationResistanceOnlineMonitor.Services;
using InsulationResistanceOnlineMonitor.ViewModels;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace InsulationResistanceOnlineMonitor.Tests
{
    public static class AppFolder
    {
        public static readonly string BaseDirectory = AppDomain.CurrentDomain.BaseDirectory;
        private static readonly string DeviceTypesPath = Path.Combine(BaseDirectory, ConfigStorage.DeviceTypesFileName);
        private static readonly string ShippedDeviceTypes = File.ReadAllText(Path.Combine(BaseDirectory, "shipped-device-types.json"));

        /// <summary>
        /// Restores the shipped device types, drops settings.json and empties the history table.
        /// </summary>
        public static void Reset()
        {
            File.WriteAllText(DeviceTypesPath, ShippedDeviceTypes);
            File.Delete(Path.Combine(BaseDirectory, ConfigStorage.SettingsFileName));
            using (var history = new HistoryStore()) history.Clear();
        }

        /// <summary>
        /// A fresh copy of one of the shipped built-in device types.
        /// </summary>
        public static DeviceProfile ShippedProfile(string profileId)
        {
            File.WriteAllText(DeviceTypesPath, ShippedDeviceTypes);
            return new ConfigStorage(BaseDirectory).LoadDeviceTypes().Profiles.Single(p => p.ProfileId == profileId);
        }
    }
}
