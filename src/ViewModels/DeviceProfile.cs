/*
 * Holds everything about one device type: id and name, channel count, supported function codes,
 * read and write timeouts, and its registers, poll commands and predefined commands. SlaveBinding
 * refers to a profile through ProfileId. FindRegister looks up registers by function code and
 * address. Scalar setters raise change notifications, while the list setters replace null with
 * defaults and raise none.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace InsulationResistanceOnlineMonitor.ViewModels
{
    /// <summary>
    /// 设备型号配置（自包含 — 寄存器定义 / 指令定义直接存在这里，不引用其他类）。
    /// </summary>
    [DataContract]
    public class DeviceProfile : INotifyPropertyChanged
    {
        /// <summary>稳定 ID</summary>
        private string _profileId = Guid.NewGuid().ToString("N");
        private string _profileName = "新类型";
        private byte _channelCount;
        private bool _isEditable = true;
        private List<byte> _supportedFunctionCodes = new List<byte> { 3, 6 };
        private int _readTimeoutMs = 1000;
        private int _writeTimeoutMs = 1000;

        [DataMember]
        public byte ChannelCount { get => _channelCount; set => SetProperty(ref _channelCount, value, "ChannelCount"); }
        /// <summary>
        /// A new instance gets a fresh GUID in 32-hex-digit N format. Deserialization restores the
        /// saved id instead.
        /// </summary>
        [DataMember]
        public string ProfileId { get => _profileId; set => SetProperty(ref _profileId, value, "ProfileId"); }

        [DataMember]
        public string ProfileName
        {
            get { return _profileName; }
            set
            {
                // Null counts as an empty name, so setting null on an empty name changes nothing.
                if (string.Equals(_profileName, value ?? "", StringComparison.Ordinal)) return;
                _profileName = value ?? "";
                // 名称变化时同时通知 DisplayName
                var h = PropertyChanged;
                if (h != null) { h(this, new PropertyChangedEventArgs("ProfileName")); h(this, new PropertyChangedEventArgs("DisplayName")); }
            }
        }
        /// <summary>
        /// 对外展示名：「MINEVIK」+原始名去掉开头「类型」后的剩余。
        /// 示例：「默认」→ ETCR默认；「类型3581B」→ MINEVIK3581B；「3581B」→ MINEVIK3581B。
        /// </summary>
        public string DisplayName
        {
            get
            {
                // Trims, drops one leading 类型 and trims again, then adds the fixed prefix. 类型 X
                // becomes prefix plus X, and a name without 类型 keeps all of its text.
                string n = (_profileName ?? "").Trim();
                if (n.StartsWith("类型", StringComparison.Ordinal))
                    n = n.Substring(2).Trim();
                return "MINEVIK" + n;
            }
        }
        [DataMember]
        public List<byte> SupportedFunctionCodes { get => _supportedFunctionCodes; set => _supportedFunctionCodes = value ?? new List<byte> { 3, 6 }; }
        [DataMember]
        public bool IsEditable { get => _isEditable; set => SetProperty(ref _isEditable, value, "IsEditable"); }
        [DataMember]
        /// <summary>读指令超时（ms）：FC=03/04 MODBUS 读请求（轮询 / 测试读指令）使用。</summary>
        public int ReadTimeoutMs { get => _readTimeoutMs; set => SetProperty(ref _readTimeoutMs, ClampTimeout(value), "ReadTimeoutMs"); }
        [DataMember]
        /// <summary>写指令超时（ms）：FC=06 写指令（命令发送 / 测试写指令 / 修改从站地址）使用。</summary>
        public int WriteTimeoutMs { get => _writeTimeoutMs; set => SetProperty(ref _writeTimeoutMs, ClampTimeout(value), "WriteTimeoutMs"); }
        /// <summary>
        /// Values outside 100 to 60000 ms fall back to 1000, not to the nearest bound: 50 and 70000
        /// both give 1000, while 5000 is kept.
        /// </summary>
        private static int ClampTimeout(int value) => (value < 100 || value > 60000) ? 1000 : value;

        [DataMember]
        public System.Collections.ObjectModel.ObservableCollection<RegisterDefinition> Registers { get => _registers; set => _registers = value ?? new System.Collections.ObjectModel.ObservableCollection<RegisterDefinition>(); }

        [DataMember]
        public System.Collections.ObjectModel.ObservableCollection<CommandDefinition> PollCommands { get => _pollCommands; set => _pollCommands = value ?? new System.Collections.ObjectModel.ObservableCollection<CommandDefinition>(); }

        [DataMember]
        public System.Collections.ObjectModel.ObservableCollection<CommandDefinition> PredefinedCommands { get => _predefinedCommands; set => _predefinedCommands = value ?? new System.Collections.ObjectModel.ObservableCollection<CommandDefinition>(); }

        /// <summary>
        /// Created at construction; the property setters above swap in empty collections when given
        /// null.
        /// </summary>
        private System.Collections.ObjectModel.ObservableCollection<RegisterDefinition> _registers = new System.Collections.ObjectModel.ObservableCollection<RegisterDefinition>();
        private System.Collections.ObjectModel.ObservableCollection<CommandDefinition> _pollCommands = new System.Collections.ObjectModel.ObservableCollection<CommandDefinition>();
        private System.Collections.ObjectModel.ObservableCollection<CommandDefinition> _predefinedCommands = new System.Collections.ObjectModel.ObservableCollection<CommandDefinition>();

        /// <summary>
        /// Linear search that returns the first register matching both code and address, or null.
        /// </summary>
        public RegisterDefinition FindRegister(byte functionCode, ushort address)
        {
            foreach (var r in _registers)
            {
                if (r.FunctionCode == functionCode && r.Address == address) return r;
            }
            return null;
        }
        private void SetProperty<T>(ref T field, T value, string propertyName)
        {
            if (System.Collections.Generic.EqualityComparer<T>.Default.Equals(field, value)) return;
            field = value;
            var h = PropertyChanged;
            if (h != null) h(this, new PropertyChangedEventArgs(propertyName));
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
