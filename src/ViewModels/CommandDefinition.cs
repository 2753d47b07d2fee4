/*
 * Models one Modbus command of a device type and keeps its fields consistent as they are edited
 * through WPF bindings. Setters force or clamp values before storing them. Function code 6 (write
 * single register) pins the register count to 1. The modify-slave-address type pins function code
 * 6, user-input writing and the range 1 to 255. Each setter that changes a field used in
 * DisplayText or WriteSummary also raises change for those derived strings, so bound labels
 * refresh on their own.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.Serialization;

namespace InsulationResistanceOnlineMonitor.ViewModels
{
    [DataContract]
    public class CommandDefinition : INotifyPropertyChanged
    {
        private string _name = "指令";
        /// <summary>
        /// Defaults are function code 3, one register, fixed-value writing of 0, and a user-input
        /// range of 0 to 65535, the full ushort range.
        /// </summary>
        private byte _functionCode = 3;
        private ushort _startAddress;
        private ushort _registerCount = 1;
        private WriteDataMode _writeMode = WriteDataMode.FixedValue;
        private ushort _fixedValue;
        private int _userInputMin;
        private int _userInputMax = 65535;
        private SpecialCommandType _specialType;
        private byte _channel;
        public CommandDefinition() { }

        public event PropertyChangedEventHandler PropertyChanged;

        [DataMember]
        public byte Channel
        {
            get { return _channel; }
            set { SetProperty(ref _channel, value, "Channel"); }
        }

        [DataMember]
        public string Name
        {
            get { return _name; }
            set
            {
                if (_name != value)
                {
                    _name = value ?? "";
                    OnPropertyChanged("Name");
                    OnPropertyChanged("DisplayText");
                }
            }
        }

        [DataMember]
        public byte FunctionCode
        {
            get { return _functionCode; }
            set
            {
                // 修改从站地址指令强制 FunctionCode=6
                if (_specialType == SpecialCommandType.ModifySlaveAddress) value = 6;

                // 已经是目标值则不做任何事
                if (_functionCode == value) return;

                // The field is stored before RegisterCount is set, so RegisterCount's own setter
                // sees 6 and clamps. For example, changing FC 3 with count 4 to FC 6 leaves count
                // 1.
                _functionCode = value;
                OnPropertyChanged("FunctionCode");
                OnPropertyChanged("DisplayText");
                // FC=06 自动锁寄存器数=1
                if (_functionCode == 6)
                    RegisterCount = 1;
            }
        }

        [DataMember]
        public ushort StartAddress
        {
            get { return _startAddress; }
            set
            {
                if (_startAddress == value) return;
                _startAddress = value;
                OnPropertyChanged("StartAddress");
                OnPropertyChanged("DisplayText");
            }
        }

        [DataMember]
        public ushort RegisterCount
        {
            get { return _registerCount; }
            set
            {
                // While the code is 6, every requested count becomes 1. Switching to another code
                // later does not restore the earlier count.
                if (_functionCode == 6) value = 1;
                if (_registerCount == value) return;
                _registerCount = value;
                OnPropertyChanged("RegisterCount");
                OnPropertyChanged("DisplayText");
            }
        }

        public string DisplayText
        {
            get
            {
                // 统一形式：[名称] (FC 起始地址，寄存器数) [→ 写入摘要] [标记]
                string baseText = string.Format("{0} (0x{1:X2} @0x{2:X4} ×{3}",
                    _name, _functionCode, _startAddress, _registerCount);

                string writePart = (_functionCode == 6)
                    ? baseText + " → " + WriteSummary
                    : baseText;

                string typePart = "";
                if (_specialType == SpecialCommandType.ModifySlaveAddress)
                    typePart = " [修改从站地址]";
                else if (_specialType == SpecialCommandType.Test)
                    typePart = " [测试指令]";

                return writePart + typePart + ")";
            }
        }

        [DataMember]
        public WriteDataMode WriteMode
        {
            get { return _writeMode; }
            set
            {
                // The modify-slave-address type always writes a user-entered value, so any other
                // requested mode is replaced before the comparison.
                if (_specialType == SpecialCommandType.ModifySlaveAddress) value = WriteDataMode.UserInput;
                if (_writeMode == value) return;
                _writeMode = value;
                OnPropertyChanged("WriteMode");
                OnPropertyChanged("WriteSummary");
                OnPropertyChanged("DisplayText");
            }
        }

        /// <summary>
        /// Starts as null. The getter creates an empty collection on first read, so WriteSummary
        /// and callers never see null, even for an instance restored without this member.
        /// </summary>
        private System.Collections.ObjectModel.ObservableCollection<BitFieldSegment> _bitFieldSegments;
        [DataMember]
        public System.Collections.ObjectModel.ObservableCollection<BitFieldSegment> BitFieldSegments
        {
            get
            {
                if (_bitFieldSegments == null)
                    _bitFieldSegments = new System.Collections.ObjectModel.ObservableCollection<BitFieldSegment>();
                return _bitFieldSegments;
            }
            set
            {
                // Assigning the same instance is ignored. Edits inside the collection raise
                // nothing from this class, so the derived texts refresh only when the whole
                // collection is replaced.
                if (Equals(_bitFieldSegments, value)) return;
                _bitFieldSegments = value;
                OnPropertyChanged("BitFieldSegments");
                OnPropertyChanged("WriteSummary");
                OnPropertyChanged("DisplayText");
            }
        }

        [DataMember]
        public ushort FixedValue
        {
            get { return _fixedValue; }
            set
            {
                if (_fixedValue == value) return;
                _fixedValue = value;
                OnPropertyChanged("FixedValue");
                OnPropertyChanged("FixedValueText");
                OnPropertyChanged("WriteSummary");
                OnPropertyChanged("DisplayText");
            }
        }

        /// <summary>
        /// 固定值的文本表达（支持 "0x1234" 形式的十六进制或纯十进制）。
        /// 编辑框双向绑定到该属性时，
        /// 输入新内容会同步写回 <see cref="FixedValue"/>。
        /// </summary>
        public string FixedValueText
        {
            get
            {
                // 始终以 0x 前缀的规范十六进制返回，便于显示
                return "0x" + _fixedValue.ToString("X");
            }
            set
            {
                // Blank input keeps the current value, and so does text that fails to parse or
                // falls outside 0 to 65535.
                string s = (value ?? "").Trim();
                if (s.Length == 0) return;

                ushort parsed;
                bool ok;
                if (s.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                    || s.StartsWith("0X", StringComparison.Ordinal))
                {
                    // 0x / 0X 前缀 → 一定是十六进制
                    int hex;
                    // The digits after the prefix are parsed as an int and then range-checked.
                    // 0x1F gives 31. 0xFFFFFFFF parses to -1 and is rejected. 0x10000 is over
                    // 65535, and a bare 0x leaves nothing to parse.
                    ok = int.TryParse(s.Substring(2), System.Globalization.NumberStyles.HexNumber,
                                      System.Globalization.CultureInfo.InvariantCulture, out hex) && hex >= 0 && hex <= 65535;
                    parsed = ok ? (ushort)hex : (ushort)0;
                }
                else
                {
                    // 无前缀 → 按十进制整数解析
                    ok = ushort.TryParse(s, System.Globalization.NumberStyles.Integer,
                                          System.Globalization.CultureInfo.InvariantCulture, out parsed);
                }
                // Decimal text such as 300 is accepted, while 70000 or -1 fails the ushort parse.
                // A successful value goes through FixedValue so its notifications fire.
                if (!ok) return;
                FixedValue = parsed;
            }
        }

        [DataMember]
        public int UserInputMin
        {
            get { return _userInputMin; }
            set
            {
                if (_specialType == SpecialCommandType.ModifySlaveAddress) value = 1;
                if (_userInputMin == value) return;
                _userInputMin = value;
                OnPropertyChanged("UserInputMin");
                OnPropertyChanged("WriteSummary");
                OnPropertyChanged("DisplayText");
            }
        }

        [DataMember]
        public int UserInputMax
        {
            get { return _userInputMax; }
            set
            {
                if (_specialType == SpecialCommandType.ModifySlaveAddress) value = 255;
                // The maximum is raised to at least the current minimum: with minimum 10, a
                // request of 5 stores 10. Changing UserInputMin does not touch this value.
                int newMax = Math.Max(value, _userInputMin);
                if (_userInputMax == newMax) return;
                _userInputMax = newMax;
                OnPropertyChanged("UserInputMax");
                OnPropertyChanged("WriteSummary");
                OnPropertyChanged("DisplayText");
            }
        }

        /// <summary>特殊指令类型</summary>
        [DataMember]
        public SpecialCommandType SpecialType
        {
            get { return _specialType; }
            set
            {
                if (_specialType == value) return;
                _specialType = value;
                OnPropertyChanged("SpecialType");
                OnPropertyChanged("DisplayText");
                OnPropertyChanged("IsModifySlaveAddress");
                // _specialType is already stored, so the property setters below apply their own
                // forcing, and FunctionCode 6 also drops RegisterCount to 1. UserInputMin is set
                // before UserInputMax so the max clamp compares against 1. Otherwise an old
                // minimum of 300 would lift 255 to 300. Leaving this type later keeps all of these
                // values.
                if (value == SpecialCommandType.ModifySlaveAddress)
                {
                    if (_functionCode != 6) FunctionCode = 6;
                    if (_writeMode != WriteDataMode.UserInput) WriteMode = WriteDataMode.UserInput;
                    if (_userInputMin != 1) UserInputMin = 1;
                    if (_userInputMax != 255) UserInputMax = 255;
                }
            }
        }

        public bool IsModifySlaveAddress { get { return _specialType == SpecialCommandType.ModifySlaveAddress; } }

        public string WriteSummary
        {
            get
            {
                // Checked in order: user input, then fixed value, then any other mode, which
                // describes bit-field segments. Three segments give 多段直写(3段,不读缓存), and none gives
                // 未配置位域段.
                if (_writeMode == WriteDataMode.UserInput)
                    return string.Format("用户输入 {0}~{1}", _userInputMin, _userInputMax);
                if (_writeMode == WriteDataMode.FixedValue)
                    return "固定 0x" + _fixedValue.ToString("X");
                if (BitFieldSegments.Count > 0)
                    return string.Format("多段直写({0}段,不读缓存)", BitFieldSegments.Count);
                return "未配置位域段";
            }
        }

        private void OnPropertyChanged(string propertyName)
        {
            var handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
        }

        private void SetProperty<T>(ref T field, T value, string propertyName)
        {
            if (System.Collections.Generic.EqualityComparer<T>.Default.Equals(field, value)) return;
            field = value;
            OnPropertyChanged(propertyName);
        }
    }
}
