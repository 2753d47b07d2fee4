/*
 * One bit segment of a MaskBits write command: its bits and the named values that can be chosen
 * for it. TryBuildWriteValue shifts the chosen FieldValue to StartBit and masks it to BitCount
 * bits.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace InsulationResistanceOnlineMonitor.ViewModels
{
    /// <summary>
    /// 写指令位域段（MaskBits 模式逐段组合写入值）。
    /// </summary>
    [DataContract]
    public class BitFieldSegment : INotifyPropertyChanged
    {
        private string _name = "位段";
        private int _startBit;
        private int _bitCount = 1;
        private ObservableCollection<BitFieldOption> _options = new ObservableCollection<BitFieldOption>();

        [DataMember]
        public string Name
        {
            get { return _name; }
            set { SetProperty(ref _name, value ?? "", "Name"); }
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
        public ObservableCollection<BitFieldOption> Options
        {
            get { return _options; }
            set { _options = value ?? new ObservableCollection<BitFieldOption>(); }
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
