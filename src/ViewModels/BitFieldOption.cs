/*
 * One selectable value of a write command's bit segment: the number written into the segment and
 * the text shown for it.
 */
using System.ComponentModel;
using System.Runtime.Serialization;

namespace InsulationResistanceOnlineMonitor.ViewModels
{
    /// <summary>
    /// 位域段可选值。
    /// </summary>
    [DataContract]
    public class BitFieldOption : INotifyPropertyChanged
    {
        private int _fieldValue;
        private string _text = "";

        [DataMember]
        public int FieldValue
        {
            get { return _fieldValue; }
            set { SetProperty(ref _fieldValue, value, "FieldValue"); }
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
