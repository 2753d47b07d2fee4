/*
 * Lets the operator say what a slave is when it cannot be identified automatically: which device
 * type it has and, for a type with channels, which channels to monitor. One constructor offers a
 * list of types (optionally without the channel choice); the other fixes a known type and asks
 * only for channels. A channel check box is built for each channel 1..ChannelCount of the chosen
 * type, all checked at first. OK needs a type and, where channels are shown, at least one checked
 * channel; SelectedProfile and SelectedChannels then hold the answer.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using InsulationResistanceOnlineMonitor.ViewModels;

namespace InsulationResistanceOnlineMonitor
{
    /// <summary>
    /// 设备类型 / 通道选择对话框。
    /// </summary>
    public partial class ChannelSelectionDialog : Window
    {
        /// <summary>
        /// False when only the type is asked for; then no channel check boxes are built and
        /// SelectedChannels stays empty.
        /// </summary>
        private readonly bool _selectChannels;

        /// <summary>
        /// The chosen device type; null until OK accepts a choice.
        /// </summary>
        public DeviceProfile SelectedProfile { get; private set; }

        /// <summary>
        /// The checked channels in ascending order; empty for a type without channels or when
        /// channels are not asked for.
        /// </summary>
        public IList<byte> SelectedChannels { get; private set; }

        /// <summary>
        /// Picks a device type from profiles and, when selectChannels is set, its channels. Types
        /// are listed by DisplayName when device-type names are shown, otherwise by ProfileName.
        /// </summary>
        public ChannelSelectionDialog(byte address, IEnumerable<DeviceProfile> profiles, bool showDeviceTypeName, bool selectChannels = true)
        {
            InitializeComponent();
            _selectChannels = selectChannels;
            SelectedChannels = new List<byte>();
            PromptText.Text = selectChannels
                ? string.Format(CultureInfo.CurrentCulture, "无法自动识别从站 {0} 的设备类型，请选择设备类型和要监测的通道。", address)
                : string.Format(CultureInfo.CurrentCulture, "无法自动识别从站 {0} 的设备类型，请选择设备类型。", address);
            ProfileCombo.DisplayMemberPath = showDeviceTypeName ? "DisplayName" : "ProfileName";
            ProfileCombo.ItemsSource = profiles == null
                ? new List<DeviceProfile>()
                : profiles.Where(p => p != null).ToList();
        }

        /// <summary>
        /// Picks channels of a known type; the type is shown but cannot be changed.
        /// </summary>
        public ChannelSelectionDialog(byte address, DeviceProfile profile, bool showDeviceTypeName)
            : this(address, profile == null ? null : new[] { profile }, showDeviceTypeName, true)
        {
            Title = "选择通道";
            PromptText.Text = string.Format(CultureInfo.CurrentCulture, "请选择从站 {0} 要监测的通道。", address);
            ProfileCombo.SelectedIndex = 0;
            ProfileCombo.IsEnabled = false;
        }

        /// <summary>
        /// Rebuilds the channel check boxes for the newly selected type, or hides the channel
        /// area when there is nothing to choose.
        /// </summary>
        private void ProfileCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ChannelPanel.Children.Clear();
            DeviceProfile profile = ProfileCombo.SelectedItem as DeviceProfile;
            bool hasChannels = _selectChannels && profile != null && profile.ChannelCount > 0;
            ChannelArea.Visibility = hasChannels ? Visibility.Visible : Visibility.Collapsed;
            if (!hasChannels) return;
            for (int channel = 1; channel <= profile.ChannelCount; channel++)
            {
                ChannelPanel.Children.Add(new CheckBox
                {
                    Content = string.Format(CultureInfo.CurrentCulture, "通道 {0}", channel),
                    Tag = (byte)channel,
                    IsChecked = true,
                    Margin = new Thickness(0, 0, 12, 4)
                });
            }
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            DeviceProfile profile = ProfileCombo.SelectedItem as DeviceProfile;
            if (profile == null)
            {
                MessageBox.Show(this, "请选择设备类型。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            List<byte> channels = ChannelPanel.Children
                .OfType<CheckBox>()
                .Where(box => box.IsChecked == true)
                .Select(box => (byte)box.Tag)
                .ToList();
            if (ChannelPanel.Children.Count > 0 && channels.Count == 0)
            {
                MessageBox.Show(this, "请至少选择一个通道。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            SelectedProfile = profile;
            SelectedChannels = channels;
            DialogResult = true;
        }
    }
}
