/*
 * One raw-number-to-text pair of a register's value mappings or of a bit field's mappings: a raw
 * value that equals RawValue is shown as Text.
 */
using System.ComponentModel;
using System.Runtime.Serialization;

namespace InsulationResistanceOnlineMonitor.ViewModels
{
    /// <summary>
    /// 值映射：原始值 → 显示文本。
    /// </summary>
    [DataContract]
    public class ValueMapping : INotifyPropertyChanged
    {
        private int _rawValue;
        private string _text = "";

        [DataMember]
        public int RawValue
        {
            get { return _rawValue; }
            set { SetProperty(ref _rawValue, value, "RawValue"); }
        }

        [DataMember]
        public string Text
        {
            get { return _text; }
            set { SetProperty(ref _text, value ?? "", "Text"); }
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
