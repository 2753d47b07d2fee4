/*
 * Defines the persisted store of device types, slave bindings and the parameters last sent from
 * each card. It also holds a resolver that maps a device-reported type code to a profile.
 * ResolveProfile first looks for the fixed profile id tied to the code and, failing that, compares
 * profile names. An unknown code yields null before any search.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;

namespace InsulationResistanceOnlineMonitor.ViewModels
{
    /// <summary>
    /// 卡片指令设置（上次发送的参数）。
    /// </summary>
    [DataContract]
    public class CardCommandSetting
    {
        [DataMember]
        public byte SlaveAddress { get; set; }
        [DataMember]
        public string ProfileId { get; set; }
        [DataMember]
        public byte Channel { get; set; }
        [DataMember]
        public string CommandName { get; set; }
        /// <summary>
        /// Each segment pairs a segment name with the value last entered for it.
        /// </summary>
        [DataMember]
        public ObservableCollection<CardSegmentSetting> Segments { get; set; } = new ObservableCollection<CardSegmentSetting>();
    }

    [DataContract]
    public class CardSegmentSetting
    {
        [DataMember]
        public string SegmentName { get; set; }
        [DataMember]
        public int FieldValue { get; set; }
    }

    /// <summary>
    /// 设备类型库：独立存储「设备类型定义」与「设备地址→类型」绑定关系（纯 WPF 版）。
    /// </summary>
    [DataContract]
    public class DeviceTypeStore
    {
        /// <summary>
        /// Bindings link to Profiles by ProfileId; the store keeps the two lists side by side and
        /// does not resolve the link itself.
        /// </summary>
        [DataMember]
        public ObservableCollection<DeviceProfile> Profiles { get; set; } = new ObservableCollection<DeviceProfile>();

        [DataMember]
        public ObservableCollection<SlaveBinding> Bindings { get; set; } = new ObservableCollection<SlaveBinding>();

        /// <summary>卡片指令设置（上次发送的参数）。</summary>
        [DataMember]
        public ObservableCollection<CardCommandSetting> CardSettings { get; set; } = new ObservableCollection<CardCommandSetting>();
    }

    /// <summary>
    /// 按设备类型判别值解析设备型号（3580 / 3580B / 3580C）。
    /// </summary>
    public static class DeviceTypeCodeResolver
    {
        public const int Code3580 = 3580;
        public const int Code3580B = 3581;
        public const int Code3580C = 3582;

        /// <summary>三种设备类型的稳定 ID。</summary>
        public const string ProfileId3580 = "5dfbfe14817846a69ad7561045da489b";
        public const string ProfileId3580B = "0598123de81b49d99f9eeeee08245188";
        public const string ProfileId3580C = "9f2f548b7ab441e48d4c59630ef91558";

        /// <summary>
        /// Returns the model name for a known code or an empty string otherwise; ResolveProfile
        /// calls it only after the code has proven known.
        /// </summary>
        public static string GetTypeName(int code)
        {
            if (code == Code3580) return "3580";
            if (code == Code3580B) return "3580B";
            if (code == Code3580C) return "3580C";
            return "";
        }

        /// <summary>按设备类型判别值返回固定 profileId；不是已知类型则返回 null。</summary>
        public static string GetProfileId(int code)
        {
            if (code == Code3580) return ProfileId3580;
            if (code == Code3580B) return ProfileId3580B;
            if (code == Code3580C) return ProfileId3580C;
            return null;
        }

        public static bool IsKnown(int code) => GetProfileId(code) != null;

        /// <summary>在型号列表里按 profileId 查找匹配的型号，找不到再按型号名匹配。</summary>
        public static DeviceProfile ResolveProfile(IEnumerable<DeviceProfile> profiles, int code)
        {
            if (profiles == null) return null;
            string profileId = GetProfileId(code);
            if (profileId == null) return null;

            // An id match wins even when another profile carries the matching name.
            var exactMatch = System.Linq.Enumerable.FirstOrDefault(profiles, p => p != null && p.ProfileId == profileId);
            if (exactMatch != null) return exactMatch;

            // 向后兼容：按型号名匹配。
            string typeName = GetTypeName(code);
            // Every 类型 in the name is removed, not just a leading one, and the trimmed rest is
            // compared ordinally with the model name. The first match is returned.
            return System.Linq.Enumerable.FirstOrDefault(profiles,
                p => p != null && (p.ProfileName ?? "").Replace("类型", "").Trim() == typeName);
        }
    }
}
