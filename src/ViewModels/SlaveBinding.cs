/*
 * Binds one Modbus slave address to a device profile and a set of channels. Only the address, the
 * profile id and the channels are serialized. The Profile object is not, so after loading it stays
 * null until assigned, and ProfileName shows (未绑定) until then. While a profile is attached, its
 * name changes are re-raised as ProfileName so bound lists refresh.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.Serialization;

namespace InsulationResistanceOnlineMonitor.ViewModels
{
    /// <summary>
    /// 设备地址 ↔ 通道 ↔ 设备型号 的绑定关系（纯数据，与 UI 界面无关；纯 WPF 版）。
    /// </summary>
    [DataContract]
    public class SlaveBinding : INotifyPropertyChanged
    {
        private byte _slaveAddress = 1;
        private string _profileId;
        private ObservableCollection<byte> _channels = new ObservableCollection<byte>();
        private DeviceProfile _profile;

        [DataMember]
        public byte SlaveAddress
        {
            get { return _slaveAddress; }
            set { SetProperty(ref _slaveAddress, value, "SlaveAddress", "SlaveAddressText"); }
        }

        [DataMember]
        public string ProfileId
        {
            get { return _profileId; }
            // ProfileName is raised here as well, yet it reads only Profile, so setting the id
            // alone does not change the shown name.
            set { SetProperty(ref _profileId, value, "ProfileId", "ProfileName"); }
        }

        [DataMember]
        public ObservableCollection<byte> Channels
        {
            get { return _channels; }
            set { _channels = value ?? new ObservableCollection<byte>(); OnPropertyChanged("Channels"); }
        }

        [IgnoreDataMember]
        public DeviceProfile Profile
        {
            get { return _profile; }
            set
            {
                // The handler is removed from the old profile first, so that profile no longer
                // drives this binding's notifications and the same profile is never handled twice.
                if (_profile != null)
                    _profile.PropertyChanged -= Profile_PropertyChanged;
                _profile = value;
                if (_profile != null)
                    _profile.PropertyChanged += Profile_PropertyChanged;
                OnPropertyChanged("Profile");
                OnPropertyChanged("ProfileName");
            }
        }

        private void Profile_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "ProfileName") OnPropertyChanged("ProfileName");
        }

        public string SlaveAddressText
        {
            get { return _slaveAddress.ToString(CultureInfo.InvariantCulture); }
        }

        public string ProfileName
        {
            get { return _profile == null ? "(未绑定)" : _profile.ProfileName; }
        }

        /// <summary>
        /// Raises the property and an optional companion, such as SlaveAddressText with
        /// SlaveAddress, and raises neither when the value is unchanged.
        /// </summary>
        private void SetProperty<T>(ref T field, T value, string propertyName, string extraPropertyName)
        {
            if (System.Collections.Generic.EqualityComparer<T>.Default.Equals(field, value)) return;
            field = value;
            var h = PropertyChanged;
            if (h != null)
            {
                h(this, new PropertyChangedEventArgs(propertyName));
                if (!string.IsNullOrEmpty(extraPropertyName))
                    h(this, new PropertyChangedEventArgs(extraPropertyName));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged(string propertyName)
        {
            var h = PropertyChanged;
            if (h != null) h(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
