/*
 * Describes how one register of a device type is read and shown: its function code and address,
 * how many 16-bit words its data type spans, and how raw words become a number through scale and
 * offset or become text through value mappings. Interpret builds on GetRawNumeric.
 * TryGetMappedText matches a raw number against the mappings. Scalar setters raise change
 * notifications. The collection setters replace null with empty collections but raise none.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace InsulationResistanceOnlineMonitor.ViewModels
{
    /// <summary>
    /// 寄存器定义。同时用于「指令管理」中监控的单个寄存器与「扩展功能」中的「指令值查询」详细内容 —
    /// 表达「对哪个地址，以哪种数据类型解释」。纯 WPF 移植：采用 [DataContract] + INotifyPropertyChanged。
    /// </summary>
    [DataContract]
    public class RegisterDefinition : INotifyPropertyChanged
    {
        private byte _functionCode = 3;
        private ushort _address;
        private string _displayName = "寄存器";
        private DataType _dataType;
        private ValueMode _valueMode;
        private double _scaleFactor = 1.0;
        private double _offset;
        private string _unit = "";
        private DisplayCategory _displayCategory = DisplayCategory.Text;
        private ObservableCollection<ValueMapping> _valueMappings = new ObservableCollection<ValueMapping>();
        private ObservableCollection<BitFieldDefinition> _bitFields = new ObservableCollection<BitFieldDefinition>();
        private bool _saveHistory;
        private byte _channel;

        [DataMember]
        public byte Channel
        {
            get { return _channel; }
            set { SetProperty(ref _channel, value, "Channel"); }
        }

        [DataMember]
        public byte FunctionCode
        {
            get { return _functionCode; }
            // A request for code 6 is stored as 3, so a register never holds code 6,
            // IsPollReadable is true for it after such a request, and DeviceProfile.FindRegister
            // with code 6 finds nothing.
            set { SetProperty(ref _functionCode, value == 6 ? (byte)3 : value, "FunctionCode"); }
        }

        [DataMember]
        public ushort Address
        {
            get { return _address; }
            set { SetProperty(ref _address, value, "Address"); }
        }

        [DataMember]
        public string DisplayName
        {
            get { return _displayName; }
            set { SetProperty(ref _displayName, value ?? "", "DisplayName"); }
        }

        [DataMember]
        public DataType DataType
        {
            get { return _dataType; }
            // Length is derived from DataType, so its change is announced together with it.
            set { if (_dataType == value) return; _dataType = value; OnPropertyChanged("DataType"); OnPropertyChanged("Length"); }
        }

        [DataMember]
        public ValueMode ValueMode
        {
            get { return _valueMode; }
            set { if (_valueMode == value) return; _valueMode = value; OnPropertyChanged("ValueMode"); }
        }

        [DataMember]
        public double ScaleFactor
        {
            get { return _scaleFactor; }
            set { SetProperty(ref _scaleFactor, value, "ScaleFactor"); }
        }

        [DataMember]
        public double Offset
        {
            get { return _offset; }
            set { SetProperty(ref _offset, value, "Offset"); }
        }

        [DataMember]
        public string Unit
        {
            get { return _unit; }
            set { SetProperty(ref _unit, value ?? "", "Unit"); }
        }

        [DataMember]
        public DisplayCategory DisplayCategory
        {
            get { return _displayCategory; }
            set { SetProperty(ref _displayCategory, value, "DisplayCategory"); }
        }

        [DataMember]
        public ObservableCollection<ValueMapping> ValueMappings
        {
            get { return _valueMappings; }
            set { _valueMappings = value ?? new ObservableCollection<ValueMapping>(); }
        }

        [DataMember]
        public ObservableCollection<BitFieldDefinition> BitFields
        {
            get { return _bitFields; }
            set { _bitFields = value ?? new ObservableCollection<BitFieldDefinition>(); }
        }

        public int Length
        {
            get { return IsMultiRegister(_dataType) ? 2 : 1; }
        }

        public bool IsPollReadable { get { return _functionCode == 3 || _functionCode == 4; } }

        [DataMember]
        public bool SaveHistory
        {
            get { return _saveHistory; }
            set { SetProperty(ref _saveHistory, value, "SaveHistory"); }
        }

        public static bool IsMultiRegister(DataType type)
        {
            return type == DataType.UInt32 || type == DataType.Float32;
        }

        /// <summary>
        /// Reads from raw at index, with the high word first for 32-bit types, so index+1 must also
        /// exist for those. Int16 0xFFFF gives -1, and UInt32 [0x0001, 0x0002] gives 65538. Float32
        /// reinterprets the same 32 bits as an IEEE single. Any other type returns the word
        /// unsigned.
        /// </summary>
        public double GetRawNumeric(ushort[] raw, int index)
        {
            switch (_dataType)
            {
                case DataType.Int16:
                    return unchecked((short)raw[index]);
                case DataType.UInt32:
                    return ((uint)raw[index] << 16) | raw[index + 1];
                case DataType.Float32:
                    uint bits = ((uint)raw[index] << 16) | raw[index + 1];
                    // GetBytes and ToSingle use the same machine byte order, so this pair
                    // reinterprets the bits without reordering them.
                    var bytes = BitConverter.GetBytes(bits);
                    return BitConverter.ToSingle(bytes, 0);
                default:
                    return raw[index];
            }
        }

        /// <summary>
        /// Raw number times ScaleFactor plus Offset: raw 250 with scale 0.1 and offset 0 gives 25.
        /// </summary>
        public double Interpret(ushort[] raw, int index)
        {
            return GetRawNumeric(raw, index) * _scaleFactor + _offset;
        }

        /// <summary>
        /// Rounds to the nearest integer, and Math.Round sends halves to even, so 2.5 gives 2.
        /// Returns the text of the first mapping with that RawValue. Returns false with null text
        /// when nothing matches or the list is null.
        /// </summary>
        public bool TryGetMappedText(double rawNumeric, out string text)
        {
            text = null;
            if (_valueMappings == null) return false;
            int raw = (int)Math.Round(rawNumeric);
            foreach (var m in _valueMappings)
            {
                if (m.RawValue == raw) { text = m.Text; return true; }
            }
            return false;
        }

        private void SetProperty<T>(ref T field, T value, string propertyName)
        {
            if (System.Collections.Generic.EqualityComparer<T>.Default.Equals(field, value)) return;
            field = value;
            OnPropertyChanged(propertyName);
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string propertyName)
        {
            var handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
