/*
 * Describes one bit field of a BitField register: which bits it takes, the scale applied to the
 * extracted number and the mappings that turn a number into text. Extract cuts BitCount bits from
 * StartBit; FormatValue shows the mapped text or the scaled number.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.Serialization;

namespace InsulationResistanceOnlineMonitor.ViewModels
{
    /// <summary>
    /// 位域定义（寄存器 ValueMode=BitField 时逐段解析）。
    /// </summary>
    [DataContract]
    public class BitFieldDefinition : INotifyPropertyChanged
    {
        private string _displayName = "位域";
        private int _startBit;
        private int _bitCount = 1;
        private double _scaleFactor = 1.0;
        private ObservableCollection<ValueMapping> _mappings = new ObservableCollection<ValueMapping>();

        [DataMember]
        public string DisplayName
        {
            get { return _displayName; }
            set { SetProperty(ref _displayName, value ?? "", "DisplayName"); }
        }

        [DataMember]
        public int StartBit
        {
            get { return _startBit; }
            set { SetProperty(ref _startBit, value, "StartBit"); }
        }

        [DataMember]
        public int BitCount
        {
            get { return _bitCount; }
            set { SetProperty(ref _bitCount, value, "BitCount"); }
        }

        [DataMember]
        public double ScaleFactor
        {
            get { return _scaleFactor; }
            set { SetProperty(ref _scaleFactor, value, "ScaleFactor"); }
        }

        [DataMember]
        public ObservableCollection<ValueMapping> Mappings
        {
            get { return _mappings; }
            set { _mappings = value ?? new ObservableCollection<ValueMapping>(); }
        }

        /// <summary>
        /// Takes BitCount bits from StartBit of a one-word register: 0x1234 with StartBit 12 and
        /// BitCount 2 gives 1.
        /// </summary>
        public int Extract(ushort raw)
        {
            return Extract((uint)raw);
        }

        /// <summary>
        /// Same as the one-word form over all 32 bits of a two-word register.
        /// </summary>
        public int Extract(uint raw)
        {
            if (_bitCount <= 0 || _startBit < 0 || _startBit > 31) return 0;
            uint mask = _bitCount >= 32 ? 0xFFFFFFFFu : (1u << _bitCount) - 1;
            return (int)((raw >> _startBit) & mask);
        }

        /// <summary>
        /// The text of the first mapping whose RawValue equals the value, else the value times
        /// ScaleFactor in invariant "0.###" form.
        /// </summary>
        public string FormatValue(int value)
        {
            if (_mappings != null)
            {
                foreach (var m in _mappings)
                {
                    if (m != null && m.RawValue == value) return m.Text;
                }
            }
            return (value * _scaleFactor).ToString("0.###", CultureInfo.InvariantCulture);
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
