/*
 * Loads and saves the two JSON files of the program folder: device-types.json with the device
 * types, slave bindings and card settings, and settings.json with the system settings. Newtonsoft
 * honours [DataContract]/[DataMember], and its StringEnumConverter writes enums by their
 * EnumMember text. A missing file gives a new default object.
 */
using System.IO;
using InsulationResistanceOnlineMonitor.Models;
using InsulationResistanceOnlineMonitor.ViewModels;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace InsulationResistanceOnlineMonitor.Services
{
    /// <summary>
    /// 配置文件读写（设备类型库 device-types.json 与系统设置 settings.json）。
    /// </summary>
    public class ConfigStorage
    {
        public const string DeviceTypesFileName = "device-types.json";
        public const string SettingsFileName = "settings.json";

        /// <summary>
        /// Replace makes the loaded lists take the place of the defaults that constructors create,
        /// instead of being appended to them.
        /// </summary>
        private static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings
        {
            Converters = { new StringEnumConverter() },
            ObjectCreationHandling = ObjectCreationHandling.Replace,
            Formatting = Formatting.Indented
        };

        private readonly string _directory;

        public ConfigStorage(string directory)
        {
            _directory = directory;
        }

        public string DeviceTypesPath { get { return Path.Combine(_directory, DeviceTypesFileName); } }
        public string SettingsPath { get { return Path.Combine(_directory, SettingsFileName); } }

        public DeviceTypeStore LoadDeviceTypes()
        {
            return Load<DeviceTypeStore>(DeviceTypesPath);
        }

        public void SaveDeviceTypes(DeviceTypeStore store)
        {
            File.WriteAllText(DeviceTypesPath, JsonConvert.SerializeObject(store, JsonSettings));
        }

        public SystemSettings LoadSettings()
        {
            return Load<SystemSettings>(SettingsPath);
        }

        public void SaveSettings(SystemSettings settings)
        {
            File.WriteAllText(SettingsPath, JsonConvert.SerializeObject(settings, JsonSettings));
        }

        private static T Load<T>(string path) where T : new()
        {
            if (!File.Exists(path)) return new T();
            return JsonConvert.DeserializeObject<T>(File.ReadAllText(path), JsonSettings) ?? new T();
        }
    }
}
