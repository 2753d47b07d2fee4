/*
 * Lets operators edit device-type profiles and one card's test parameters in a window bound to the
 * shared MainViewModel. The constructor records the card's slave text, channel and profile id so
 * the same card can be found again later. It then fills the function-code choices, the register
 * filter, the save-history snapshots and the parameter rows. Each parameter row writes a changed
 * selection straight back to the view model through a callback. Every save path writes all
 * profiles, compares each profile's save-history signature with its snapshot, offers to clear
 * history for changed or removed types, and then snapshots again.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using InsulationResistanceOnlineMonitor.ViewModels;

namespace InsulationResistanceOnlineMonitor
{
    public partial class ProfileEditorWindow : Window
    {
        private readonly MainViewModel _vm;
        /// <summary>
        /// Rows bound to CardParameterItems; they are cleared and refilled in place, so the control
        /// keeps the same collection.
        /// </summary>
        private readonly ObservableCollection<CardTestParameterRow> _cardParameterRows = new ObservableCollection<CardTestParameterRow>();
        /// <summary>
        /// Set while RefreshFunctionCodeOptions rebuilds the filter combo, so the combo's
        /// SelectionChanged events don't refilter during the rebuild; the refresh applies the
        /// filter once at the end instead.
        /// </summary>
        private bool _suppressFilterEvents;
        private ChannelCardViewModel _card;
        /// <summary>
        /// Together with _cardChannel and _cardProfileId, this holds the card's identity at open.
        /// FindCurrentCard uses these values to find a matching card in ChannelCards when the held
        /// one no longer matches.
        /// </summary>
        private readonly string _cardSlaveText;
        private readonly byte _cardChannel;
        private readonly string _cardProfileId;
        // Per-profile snapshot of saveHistory-relevant fields (functionCode + address + display name) taken at open or after each save.
        private readonly Dictionary<string, string> _profileSnapshots = new Dictionary<string, string>();
        /// <summary>
        /// Set only by the two close paths, so Close_Click followed by OnClosed saves and prompts
        /// once; Save_Click leaves it unset.
        /// </summary>
        private bool _saveHandled;
        /// <summary>
        /// The handlers this window puts on the shared view model and on the selected profile's
        /// Registers (held in _registersProfile); OnClosed removes them.
        /// </summary>
        private readonly PropertyChangedEventHandler _vmPropertyChanged;
        private readonly EventHandler _currentProfileChanged;
        private readonly NotifyCollectionChangedEventHandler _registersChanged;
        private DeviceProfile _registersProfile;

        public ProfileEditorWindow(MainViewModel vm, ChannelCardViewModel card = null)
        {
            _vm = vm;
            _card = card;
            _cardSlaveText = card?.SlaveText;
            _cardChannel = card?.Channel ?? 0;
            _cardProfileId = card?.Target?.Profile?.ProfileId;
            // The card's profile is selected before InitializeComponent, so bindings start on that
            // profile.
            if (card?.Target?.Profile != null)
            {
                _vm.CurrentProfile = card.Target.Profile;
            }
            InitializeComponent();
            DataContext = _vm;
            CardParameterItems.ItemsSource = _cardParameterRows;
            // The header names the card's profile only when device-type names are shown and a card
            // was given; otherwise a fixed header is used.
            if (!_vm.ShowDeviceTypeName || _card == null)
            {
                CardDeviceGroup.Header = "\u8bbe\u5907\u7c7b\u578b\u914d\u7f6e\u4fe1\u606f\uff08\u6b64\u4e3a\u8be5\u7c7b\u8bbe\u5907\u7edf\u4e00\u914d\u7f6e\uff09";
            }
            else
            {
                CardDeviceGroup.Header = "\u8bbe\u5907\u7c7b\u578b" + _card.ProfileName + "\u914d\u7f6e\u4fe1\u606f\uff08\u6b64\u4e3a\u8be5\u7c7b\u8bbe\u5907\u7edf\u4e00\u914d\u7f6e\uff09";
            }
            // Switching profiles rebuilds the function-code choices and the filter, and re-raises
            // RegisterCountText.
            _vmPropertyChanged = (s, e) =>
            {
                if (e.PropertyName == "CurrentProfile") { RefreshFunctionCodeOptions(); _vm.OnPropertyChanged("RegisterCountText"); }
            };
            _vm.PropertyChanged += _vmPropertyChanged;
            // The selected profile's Registers collection has the handler (the previously selected
            // one loses it), so adding or removing registers updates RegisterCountText.
            _registersChanged = (s, e) =>
            {
                _vm.OnPropertyChanged("RegisterCountText");
            };
            _currentProfileChanged = (s, e) =>
            {
                if (_registersProfile != null) _registersProfile.Registers.CollectionChanged -= _registersChanged;
                _registersProfile = _vm.CurrentProfile;
                if (_registersProfile != null) _registersProfile.Registers.CollectionChanged += _registersChanged;
            };
            _vm.CurrentProfileChanged += _currentProfileChanged;
            // Run once here because the handlers above fire only on later changes.
            _currentProfileChanged(_vm, EventArgs.Empty);
            RefreshFunctionCodeOptions();
            _vm.OnPropertyChanged("RegisterCountText");
            // Taken before any edits, so the first save compares against the state at open.
            TakeProfileSnapshots();
            BuildCardParameterRows();
        }

        /// <summary>
        /// Builds one row per bit-field segment of the card's coil-written Test commands. It
        /// returns with no rows when no card is found, the slave text doesn't parse, or no profile
        /// id is known.
        /// </summary>
        private void BuildCardParameterRows()
        {
            _cardParameterRows.Clear();
            _card = FindCurrentCard();
            if (_card == null) return;
            byte slaveAddress;
            if (!PollTarget.TryParseSlaveAddress(_card.SlaveText, out slaveAddress)) return;
            var profile = _card.Target?.Profile;
            // Falls back to the id captured at open when the card currently has no profile.
            var profileId = profile != null ? profile.ProfileId : _cardProfileId;
            if (string.IsNullOrEmpty(profileId)) return;
            foreach (var cmd in _card.PredefinedCommands)
            {
                if (cmd == null || cmd.SpecialType != SpecialCommandType.Test || cmd.WriteMode != WriteDataMode.MaskBits) continue;
                if (cmd.BitFieldSegments == null || cmd.BitFieldSegments.Count == 0) continue;
                var settings = _vm.GetCardCommandSettings(slaveAddress, profileId, _card.Channel, cmd.Name);
                foreach (var segment in cmd.BitFieldSegments)
                {
                    if (segment == null) continue;
                    // Segments starting at bit 13 or above get no row.
                    if (segment.StartBit >= 13) continue;
                    int selected = 0;
                    // The first option is the default, or 0 when the segment has no options.
                    if (segment.Options != null && segment.Options.Count > 0) selected = segment.Options[0].FieldValue;
                    if (settings != null)
                    {
                        var setting = settings.FirstOrDefault(item => item != null && item.SegmentName == segment.Name);
                        if (setting != null)
                        {
                            // A stored value is used only if it is still one of the segment's
                            // options. For example, with options 0, 1 and 2 and a stored 5, the
                            // row keeps the first option.
                            if (segment.Options != null && segment.Options.Any(option => option.FieldValue == setting.FieldValue))
                            {
                                selected = setting.FieldValue;
                            }
                        }
                    }
                    // The initial selection goes through the constructor, so building rows writes
                    // nothing back; only later changes reach OnCardParameterChanged.
                    _cardParameterRows.Add(new CardTestParameterRow(
                        slaveAddress,
                        profileId,
                        _card.Channel,
                        cmd.Name,
                        segment,
                        selected,
                        OnCardParameterChanged));
                }
            }
        }

        /// <summary>
        /// Returns the held card if it still matches every captured identity value and is still in
        /// ChannelCards. Otherwise it searches ChannelCards by channel, by profile id when one was
        /// captured, and by parsed slave address.
        /// </summary>
        private ChannelCardViewModel FindCurrentCard()
        {
            if (_card != null
                && _card.Target?.Profile != null
                && _card.Target.Profile.ProfileId == _cardProfileId
                && _card.Channel == _cardChannel
                && _card.SlaveText == _cardSlaveText
                && _vm.ChannelCards.Contains(_card))
            {
                return _card;
            }
            byte targetSlave;
            // If the captured slave text doesn't parse, the held card is returned as is, and it
            // may be null.
            if (!PollTarget.TryParseSlaveAddress(_cardSlaveText, out targetSlave)) return _card;
            foreach (var card in _vm.ChannelCards)
            {
                if (card.Channel != _cardChannel) continue;
                if (card.Target?.Profile == null) continue;
                if (!string.IsNullOrEmpty(_cardProfileId) &&
                    card.Target.Profile.ProfileId != _cardProfileId) continue;
                byte cardAddress;
                // Parsed addresses are compared, not the raw texts.
                if (PollTarget.TryParseSlaveAddress(card.SlaveText, out cardAddress) && cardAddress == targetSlave) return card;
            }
            return null;
        }

        private void OnCardParameterChanged(CardTestParameterRow row)
        {
            if (row == null) return;
            _vm.SetCardCommandSegment(row.SlaveAddress, row.ProfileId, row.Channel, row.CommandName, row.SegmentName, row.SelectedFieldValue);
        }

        /// <summary>
        /// The allowed codes are the profile's supported codes limited to 0x03, 0x04 and 0x06,
        /// de-duplicated and sorted. Register and poll columns offer only 0x03 and 0x04. For
        /// example, supported {0x06, 0x03, 0x03, 0x10} gives allowed [0x03, 0x06] and readable
        /// [0x03].
        /// </summary>
        void RefreshFunctionCodeOptions()
        {
            DeviceProfile profile = _vm.CurrentProfile;
            var allowedCodes = profile == null
                ? new List<byte>()
                : profile.SupportedFunctionCodes
                    .Where(c => c == 0x03 || c == 0x04 || c == 0x06)
                    .Distinct()
                    .OrderBy(c => c)
                    .ToList();
            var readableCodes = allowedCodes.Where(c => c == 0x03 || c == 0x04).ToList();

            RegisterFuncCodeColumn.ItemsSource = readableCodes;
            PollFuncCodeColumn.ItemsSource = readableCodes;
            PredefinedFuncCodeColumn.ItemsSource = allowedCodes;

            // Read before the items are cleared, so the user's filter choice survives the rebuild.
            byte previousFilterCode = SelectedRegisterFunctionCode();
            _suppressFilterEvents = true;
            try
            {
                RegisterFuncCodeFilter.Items.Clear();
                foreach (var code in readableCodes)
                {
                    // Content shows the code in hex; Tag holds the decimal text that
                    // SelectedRegisterFunctionCode parses back.
                    RegisterFuncCodeFilter.Items.Add(new ComboBoxItem
                    {
                        Content = "0x" + code.ToString("X2"),
                        Tag = code.ToString()
                    });
                }
                // Selection order is the previous code, else 0x04, else the first entry, else
                // nothing (-1). For example, a previous 0x03 with readable [0x04] selects index 0.
                int restoreIndex = readableCodes.IndexOf(previousFilterCode);
                if (restoreIndex < 0) restoreIndex = readableCodes.IndexOf(0x04);
                RegisterFuncCodeFilter.SelectedIndex = restoreIndex >= 0 ? restoreIndex : (readableCodes.Count > 0 ? 0 : -1);
            }
            finally
            {
                _suppressFilterEvents = false;
            }
            ApplyRegisterFilter();
        }

        /// <summary>
        /// Filters the default collection view of profile.Registers, which every binding to that
        /// collection shares, down to the selected code. Code 0 means no selection and removes the
        /// filter.
        /// </summary>
        private void ApplyRegisterFilter()
        {
            var profile = _vm.CurrentProfile;
            if (profile == null) return;
            byte fc = SelectedRegisterFunctionCode();
            ICollectionView view = CollectionViewSource.GetDefaultView(profile.Registers);
            if (fc == 0)
            {
                view.Filter = null;
                view.Refresh();
                return;
            }
            // The lambda captures fc, so the filter keeps that code until it is applied again.
            view.Filter = o =>
            {
                var r = o as RegisterDefinition;
                return r != null && r.FunctionCode == fc;
            };
            view.Refresh();
        }

        private void RegisterFuncCodeFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_suppressFilterEvents) return;
            ApplyRegisterFilter();
        }

        /// <summary>
        /// Returns 0 when the combo doesn't exist yet, nothing is selected, or the tag doesn't
        /// parse; callers treat 0 as "no filter".
        /// </summary>
        private byte SelectedRegisterFunctionCode()
        {
            var item = RegisterFuncCodeFilter == null ? null : RegisterFuncCodeFilter.SelectedItem as ComboBoxItem;
            if (item == null || item.Tag == null) return 0;
            byte fc;
            return byte.TryParse(item.Tag.ToString(), out fc) ? fc : (byte)0;
        }

        /// <summary>
        /// Leaves _saveHandled unset, so closing later saves again and checks against the snapshots
        /// retaken here.
        /// </summary>
        private void Save_Click(object sender, RoutedEventArgs e)
        {
            _vm.SaveProfiles();
            HandleModifiedProfilesHistory();
            // The message shows device-types.json combined with the application base directory.
            MessageBox.Show(this,
                "\u8bbe\u5907\u7c7b\u578b\u914d\u7f6e\u5df2\u4fdd\u5b58\u5230:\n" +
                System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Services.ConfigStorage.DeviceTypesFileName),
                "\u4fdd\u5b58\u6210\u529f", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void Reload_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show(this, "\u91cd\u65b0\u52a0\u8f7d\u5c06\u4e22\u5f03\u5f53\u524d\u672a\u4fdd\u5b58\u7684\u4fee\u6539, \u786e\u8ba4?", "\u91cd\u65b0\u52a0\u8f7d",
                MessageBoxButton.OKCancel, MessageBoxImage.Warning) == MessageBoxResult.OK)
            {
                // Restores the profile captured at open rather than the current selection, falling
                // back to the first profile.
                string profileId = _cardProfileId;
                _vm.ReloadProfiles();
                _vm.CurrentProfile = _vm.Profiles.FirstOrDefault(p => p != null && p.ProfileId == profileId) ?? _vm.Profiles.FirstOrDefault();
                RefreshFunctionCodeOptions();
                // Snapshots are retaken after the reload, so edits that were discarded don't count
                // as modifications.
                TakeProfileSnapshots();
                BuildCardParameterRows();
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            if (!_saveHandled)
            {
                _vm.SaveProfiles();
                HandleModifiedProfilesHistory();
                _saveHandled = true;
            }
            // The flag set above makes OnClosed skip a second save.
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Catches closes that bypass Close_Click, so profiles are saved whenever the window
        /// closes.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            if (!_saveHandled)
            {
                _vm.SaveProfiles();
                HandleModifiedProfilesHistory();
                _saveHandled = true;
            }
            _vm.PropertyChanged -= _vmPropertyChanged;
            _vm.CurrentProfileChanged -= _currentProfileChanged;
            if (_registersProfile != null) _registersProfile.Registers.CollectionChanged -= _registersChanged;
            base.OnClosed(e);
        }

        private void TakeProfileSnapshots()
        {
            _profileSnapshots.Clear();
            if (_vm.Profiles == null) return;
            foreach (var profile in _vm.Profiles)
            {
                if (profile == null || string.IsNullOrEmpty(profile.ProfileId)) continue;
                _profileSnapshots[profile.ProfileId] = BuildSaveHistorySignature(profile);
            }
        }

        /// <summary>
        /// Counts only registers with SaveHistory set, each written as code, address and name, then
        /// sorted ordinally and joined with ';', so register order doesn't matter. For example,
        /// code 4, address 10 and name R give "0x04:10|R". Changes to other registers or other
        /// fields leave the signature unchanged.
        /// </summary>
        private static string BuildSaveHistorySignature(DeviceProfile profile)
        {
            if (profile == null || profile.Registers == null) return string.Empty;
            var signatures = profile.Registers
                .Where(r => r != null && r.SaveHistory)
                .Select(r => string.Format(CultureInfo.InvariantCulture, "0x{0:X2}:{1}|{2}",
                    r.FunctionCode, r.Address, r.DisplayName ?? string.Empty))
                .OrderBy(s => s, StringComparer.Ordinal)
                .ToList();
            return string.Join(";", signatures);
        }

        /// <summary>
        /// A profile counts as modified if it has no snapshot (new) or its signature differs.
        /// Snapshotted ids that no longer exist (deleted) are added too. Profiles without an id are
        /// ignored.
        /// </summary>
        private List<string> GetModifiedProfileIds()
        {
            var modified = new List<string>();
            var seen = new HashSet<string>();
            if (_vm.Profiles != null)
            {
                foreach (var profile in _vm.Profiles)
                {
                    if (profile == null || string.IsNullOrEmpty(profile.ProfileId)) continue;
                    seen.Add(profile.ProfileId);
                    string current = BuildSaveHistorySignature(profile);
                    string original;
                    if (!_profileSnapshots.TryGetValue(profile.ProfileId, out original) || original != current)
                    {
                        modified.Add(profile.ProfileId);
                    }
                }
            }
            foreach (var id in _profileSnapshots.Keys)
            {
                if (!seen.Contains(id)) modified.Add(id);
            }
            return modified;
        }

        /// <summary>
        /// With no changes, it only refreshes the snapshots. Otherwise it asks once for all
        /// modified ids and, on Yes, clears and logs each one. Any exception is logged and not
        /// rethrown, so saving and closing continue.
        /// </summary>
        private void HandleModifiedProfilesHistory()
        {
            try
            {
                var modified = GetModifiedProfileIds();
                if (modified.Count == 0)
                {
                    TakeProfileSnapshots();
                    return;
                }
                bool showNames = _vm.ShowDeviceTypeName;
                var items = new List<string>();
                foreach (var id in modified)
                {
                    var p = _vm.Profiles.FirstOrDefault(x => x.ProfileId == id);
                    // For a deleted id, no profile is found, so the list shows the id with a
                    // prefix.
                    items.Add(p != null ? p.DisplayName : ("(已删除) " + id));
                }
                // With names hidden, the prompt gives only the count of modified types.
                string prompt = showNames
                    ? ("以下设备类型中保存历史的寄存器配置已修改:\n- " + string.Join("\n- ", items) +
                       "\n\n修改后历史记录的列结构可能与旧数据不匹配。\n是否清空这些类型的全部历史记录?")
                    : ("共有 " + modified.Count + " 个设备类型中保存历史的寄存器配置已修改。\n\n" +
                       "修改后历史记录的列结构可能与旧数据不匹配。\n是否清空这些类型的全部历史记录?");
                if (MessageBox.Show(this, prompt, "清空历史记录",
                    MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                {
                    foreach (var id in modified)
                    {
                        // Only the profile id is passed; the other arguments are null.
                        _vm.History.Clear(null, null, null, id, null);
                        if (showNames)
                        {
                            var p = _vm.Profiles.FirstOrDefault(x => x.ProfileId == id);
                            string displayName = p != null ? p.DisplayName : id;
                            _vm.Log("SYS", "设备类型定义变更, 已清空类型[" + displayName + "]的历史记录");
                        }
                    }
                    if (!showNames) _vm.Log("SYS", "设备类型定义变更, 已清空 " + modified.Count + " 个类型的历史记录");
                }
                // Snapshots are retaken whether or not history was cleared, so the same change
                // isn't asked about again.
                TakeProfileSnapshots();
            }
            catch (Exception ex)
            {
                _vm.Log("ERR", "处理类型变更历史清理失败: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Bindable row for one command segment. Its identity fields are fixed at construction, and
    /// only SelectedFieldValue changes.
    /// </summary>
    public sealed class CardTestParameterRow : INotifyPropertyChanged
    {
        private int _selectedFieldValue;
        private readonly Action<CardTestParameterRow> _changed;

        public byte SlaveAddress { get; private set; }
        public string ProfileId { get; private set; }
        public byte Channel { get; private set; }
        public string CommandName { get; private set; }
        public string SegmentName { get; private set; }
        public BitFieldSegment Segment { get; private set; }
        public int SelectedFieldValue
        {
            get { return _selectedFieldValue; }
            // Setting the same value does nothing. A real change raises the notification, then
            // calls the callback so the value is stored.
            set
            {
                if (_selectedFieldValue == value) return;
                _selectedFieldValue = value;
                OnPropertyChanged("SelectedFieldValue");
                if (_changed != null) _changed(this);
            }
        }

        public CardTestParameterRow(
            byte slaveAddress,
            string profileId,
            byte channel,
            string commandName,
            BitFieldSegment segment,
            int selectedFieldValue,
            Action<CardTestParameterRow> changed)
        {
            SlaveAddress = slaveAddress;
            ProfileId = profileId;
            Channel = channel;
            CommandName = commandName;
            Segment = segment;
            SegmentName = segment != null ? segment.Name : "";
            // Assigned to the field directly, so construction neither notifies nor calls the
            // callback.
            _selectedFieldValue = selectedFieldValue;
            _changed = changed;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged(string propertyName)
        {
            var handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
