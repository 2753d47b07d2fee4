/*
 * One row of the address scan: the probed address and, once its probe has ended, whether a
 * device answered and the status text. RunScan sets IsValid and StatusText after the row is
 * shown, so both raise PropertyChanged.
 */
using System.ComponentModel;
using System.Globalization;

namespace InsulationResistanceOnlineMonitor
{
    /// <summary>
    /// 地址扫描结果行。
    /// </summary>
    public class ScanResultItem : INotifyPropertyChanged
    {
        private bool _isValid;
        private string _statusText = "";

        public byte Address { get; set; }

        /// <summary>
        /// Decimal, the form TryParseAddress reads back when a row is picked.
        /// </summary>
        public string AddressText { get { return Address.ToString(CultureInfo.InvariantCulture); } }

        public bool IsValid
        {
            get { return _isValid; }
            set { if (_isValid == value) return; _isValid = value; Notify("IsValid"); }
        }

        public string StatusText
        {
            get { return _statusText; }
            set { if (_statusText == value) return; _statusText = value ?? ""; Notify("StatusText"); }
        }

        private void Notify(string propertyName)
        {
            var h = PropertyChanged;
            if (h != null) h(this, new PropertyChangedEventArgs(propertyName));
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
