/*
 * Holds per-device polling state: PollTarget keeps one slave address, a device profile with
 * predefined write commands, the merged register read results and the online flag, while
 * ChannelCardViewModel shows one channel's slice of a target. Read groups enter through
 * PollTarget.UpsertResult, which merges them by function code and address. Any change to the
 * target's Results collection makes every subscribed card rebuild its filtered copy. The
 * ResultField objects are shared rather than copied, so failed, alarm and tool-tip flags set on
 * them show on every card at once. Cards must be disposed to detach their handlers.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using InsulationResistanceOnlineMonitor.Models;
using InsulationResistanceOnlineMonitor.Services;

namespace InsulationResistanceOnlineMonitor.ViewModels
{
    /// <summary>
    /// View state for one polled device, identified by its slave address text. It is the source
    /// that channel cards subscribe to through PropertyChanged and through
    /// Results.CollectionChanged.
    /// </summary>
    public class PollTarget : INotifyPropertyChanged
    {
        /// <summary>
        /// Backing field for Profile. Only the Profile setter writes it, so that setter's selection
        /// reset always runs when the profile changes.
        /// </summary>
        private DeviceProfile _profile;

        /// <summary>
        /// Copy of SlaveText taken at construction and on each MarkSlaveTextAccepted call, so it
        /// can lag behind what the user is typing.
        /// </summary>
        public string LastAcceptedSlaveText { get; private set; }

        /// <summary>
        /// Accepts a decimal number or a hexadecimal number with a 0x or 0X prefix, in the range 1
        /// to 255. For example, "0x1F" gives 31 and " 17 " gives 17. The inputs "0", "256", "0x"
        /// and "-5" are all rejected. On any rejection it returns false and result stays 0.
        /// </summary>
        public static bool TryParseSlaveAddress(string text, out byte result)
        {
            result = 0;
            if (string.IsNullOrWhiteSpace(text)) return false;
            string t = text.Trim();
            int v;
            // The prefix is stripped before parsing because NumberStyles.HexNumber does not accept
            // it. Hex input also allows no sign.
            if (t.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            {
                if (!int.TryParse(t.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out v))
                    return false;
            }
            else if (!int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out v))
                return false;
            // Decimal input may carry a sign, so negative values get this far and are rejected
            // here.
            if (v < 1 || v > 255) return false;
            result = (byte)v;
            return true;
        }

        public string SlaveText
        {
            get { return _slaveText; }
            set { SetProperty(ref _slaveText, value, "SlaveText"); }
        }
        private string _slaveText = "1";

        /// <summary>
        /// Cache of raw values keyed by RegisterKey. ClearResults empties it together with Results.
        /// </summary>
        public Dictionary<RegisterKey, double> RawValueCache { get; private set; } = new Dictionary<RegisterKey, double>();

        /// <summary>
        /// Call this once the current SlaveText has been taken into use; nothing else updates
        /// LastAcceptedSlaveText.
        /// </summary>
        public void MarkSlaveTextAccepted() { LastAcceptedSlaveText = _slaveText; }

        public DeviceProfile Profile
        {
            get { return _profile; }
            // Raises Profile and PredefinedCommands before selecting the first command, so cards
            // listening to the target have already rebuilt their own lists. The selection change
            // then clears the write value and rebuilds the bit-field selections. A null profile or
            // an empty command list leaves nothing selected.
            set
            {
                if (ReferenceEquals(_profile, value)) return;
                _profile = value;
                Notify("Profile");
                Notify("PredefinedCommands");
                var cmds = _profile == null ? null : _profile.PredefinedCommands;
                SelectedPredefinedCommand = cmds == null || cmds.Count == 0 ? null : cmds[0];
            }
        }

        /// <summary>
        /// Re-raises PredefinedCommands without changing the profile. Subscribed cards react by
        /// rebuilding their filtered command lists, which is needed when the profile's command
        /// collection was edited in place.
        /// </summary>
        public void RefreshDerivedColumns()
        {
            Notify("PredefinedCommands");
        }

        public ObservableCollection<CommandDefinition> PredefinedCommands
        {
            get { return _profile == null ? null : _profile.PredefinedCommands; }
        }

        private string _predefinedWriteValueText = "";
        public string PredefinedWriteValueText
        {
            get { return _predefinedWriteValueText; }
            // A null value is stored as an empty string, so bindings never see null.
            set { SetProperty(ref _predefinedWriteValueText, value ?? "", "PredefinedWriteValueText"); }
        }

        private CommandDefinition _selectedPredefinedCommand;
        public CommandDefinition SelectedPredefinedCommand
        {
            get { return _selectedPredefinedCommand; }
            // The backing field is written directly here, without SetProperty, so that several
            // dependent notifications can be raised together. Picking a different command always
            // discards the typed write value, and any bit-field choices are rebuilt from the new
            // command's segments.
            set
            {
                if (ReferenceEquals(_selectedPredefinedCommand, value)) return;
                _selectedPredefinedCommand = value;
                Notify("SelectedPredefinedCommand");
                Notify("CanExecutePredefinedCommand");
                _predefinedWriteValueText = "";
                Notify("PredefinedWriteValueText");
                RebuildBitFieldSelections();
            }
        }

        private ObservableCollection<BitFieldSelection> _currentBitFieldSelections;
        public ObservableCollection<BitFieldSelection> CurrentBitFieldSelections
        {
            get
            {
                if (_currentBitFieldSelections == null)
                    _currentBitFieldSelections = new ObservableCollection<BitFieldSelection>();
                return _currentBitFieldSelections;
            }
        }

        /// <summary>
        /// Rebuilds the list in place rather than replacing the collection, so existing bindings
        /// stay attached. The list stays empty unless the selected command is in bit-field mode and
        /// has segments. That includes the case where no command is selected.
        /// </summary>
        private void RebuildBitFieldSelections()
        {
            CurrentBitFieldSelections.Clear();
            if (_selectedPredefinedCommand != null
                && _selectedPredefinedCommand.WriteMode == CommandWriteMode.BitFieldSelection
                && _selectedPredefinedCommand.BitFieldSegments != null)
            {
                foreach (BitFieldSegment seg in _selectedPredefinedCommand.BitFieldSegments)
                {
                    CurrentBitFieldSelections.Add(new BitFieldSelection(seg));
                }
            }
            Notify("CurrentBitFieldSelections");
        }

        /// <summary>
        /// Selection state of one bit-field segment; starts at the segment's first option value.
        /// </summary>
        public class BitFieldSelection : INotifyPropertyChanged
        {
            public BitFieldSegment SegmentRef { get; private set; }

            private int _selectedFieldValue;
            public int SelectedFieldValue
            {
                get { return _selectedFieldValue; }
                set
                {
                    if (_selectedFieldValue == value) return;
                    _selectedFieldValue = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("SelectedFieldValue"));
                }
            }

            /// <summary>
            /// The initial value is set on the field, so construction raises no event. A null
            /// segment, or one with no options, starts at 0.
            /// </summary>
            public BitFieldSelection(BitFieldSegment segment)
            {
                SegmentRef = segment;
                if (segment?.Options != null && segment.Options.Count > 0)
                    _selectedFieldValue = segment.Options[0].FieldValue;
                else
                    _selectedFieldValue = 0;
            }

            public event PropertyChangedEventHandler PropertyChanged;
        }

        public bool CanExecutePredefinedCommand { get { return _selectedPredefinedCommand != null; } }

        /// <summary>
        /// Set once in the constructor and never replaced. Cards subscribe to this collection
        /// instance, and replacing it would cut them off.
        /// </summary>
        public ObservableCollection<ResultGroup> Results { get; private set; }

        public PollTarget()
        {
            Results = new ObservableCollection<ResultGroup>();
            LastAcceptedSlaveText = _slaveText;
        }

        private string _lastUpdatedText = "";
        public string LastUpdatedText
        {
            get { return _lastUpdatedText; }
            set { SetProperty(ref _lastUpdatedText, value ?? "", "LastUpdatedText"); }
        }

        /// <summary>
        /// Raised only from NotifyResultsChanged. A merge replaces an item without changing the
        /// count, so UpsertResult notifies only when it adds a group.
        /// </summary>
        public bool HasResults { get { return Results != null && Results.Count > 0; } }

        public void NotifyResultsChanged()
        {
            Notify("HasResults");
        }

        /// <summary>
        /// Adds a result group, or merges it into an existing group with the same key or an
        /// overlapping address range of the same function code; merged fields are kept sorted by address.
        /// </summary>
        public void UpsertResult(ResultGroup group)
        {
            if (group == null || !group.HasFields) return;
            string key = group.ResultKey;
            byte fc = group.FunctionCode;
            int newStart = group.StartAddress;
            // A register count of zero or less is treated as one register, so every group covers
            // at least its start address.
            int newEnd = group.StartAddress + Math.Max(group.RegisterCount, 1) - 1;
            int exactIdx = -1;
            int overlapIdx = -1;
            // An exact key match wins and stops the scan. Among overlapping groups with the same
            // function code, the last one found is kept. Groups with another function code are
            // never merged.
            for (int i = 0; i < Results.Count; i++)
            {
                var r = Results[i];
                if (r.FunctionCode != fc) continue;
                if (r.ResultKey == key) { exactIdx = i; break; }
                int rStart = r.StartAddress;
                int rEnd = r.StartAddress + Math.Max(r.RegisterCount, 1) - 1;
                // Inclusive range test. Example: an existing group 0x10–0x13 and a new group
                // 0x12–0x15 overlap because 0x12 ≤ 0x13 and 0x10 ≤ 0x15.
                if (newStart <= rEnd && rStart <= newEnd) overlapIdx = i;
            }
            int mergeIdx = exactIdx >= 0 ? exactIdx : overlapIdx;
            if (mergeIdx >= 0)
            {
                var existing = Results[mergeIdx];
                // Works on a copy, so the existing group's list is never changed in place.
                var merged = new List<ResultField>(existing.Fields);
                foreach (var f in group.Fields)
                {
                    bool replaced = false;
                    for (int j = 0; j < merged.Count; j++)
                    {
                        if (merged[j].Address == f.Address)
                        {
                            // A field at the same address is replaced by the incoming object.
                            // Flags such as IsFailed on the old field are not carried over.
                            merged[j] = f;
                            replaced = true;
                            break;
                        }
                    }
                    if (!replaced)
                    {
                        // Inserts before the first field with a higher address, or appends if
                        // there is none. The list stays ascending as long as the existing fields
                        // were ascending.
                        int insertAt = merged.Count;
                        for (int j = 0; j < merged.Count; j++)
                        {
                            if (merged[j].Address > f.Address) { insertAt = j; break; }
                        }
                        merged.Insert(insertAt, f);
                    }
                }
                ushort newMinAddress = merged.Min(f => f.Address);
                ushort newMaxAddress = merged.Max(f => f.Address);
                // The span is recomputed from field addresses. Example: fields at 0x10 through
                // 0x15 give a StartAddress of 0x10 and a RegisterCount of 6. When StartAddress
                // moves, ResultKey changes too. The existing group's CommandName is kept.
                var updated = new ResultGroup
                {
                    CommandName = existing.CommandName,
                    FunctionCode = fc,
                    StartAddress = newMinAddress,
                    RegisterCount = newMaxAddress - newMinAddress + 1,
                    Fields = merged
                };
                // Assigning by index raises a Replace event on Results, and that event makes every
                // channel card rebuild.
                Results[mergeIdx] = updated;
            }
            else
            {
                Results.Add(group);
                NotifyResultsChanged();
            }
        }

        public void ClearResults()
        {
            // Clear raises a Reset event, so subscribed cards empty their own lists as well.
            Results.Clear();
            RawValueCache.Clear();
            LastUpdatedText = "";
            NotifyResultsChanged();
        }

        /// <summary>
        /// Returns the first field at this address, searching groups with the matching function
        /// code in Results order. Returns null when there is none.
        /// </summary>
        public ResultField FindField(byte functionCode, ushort address)
        {
            foreach (var g in Results)
            {
                if (g.FunctionCode != functionCode) continue;
                foreach (var f in g.Fields)
                {
                    if (f.Address == address) return f;
                }
            }
            return null;
        }

        /// <summary>Marks every field of the group with the given key as failed.</summary>
        public bool MarkResultFailed(string resultKey)
        {
            // Only the first group with the key is marked. The return value reports whether such a
            // group was found. Values stay in place; only the flag changes, and cards sharing
            // these fields see it.
            foreach (var g in Results)
            {
                if (g.ResultKey != resultKey) continue;
                foreach (var f in g.Fields) f.IsFailed = true;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Flags every field of every group while keeping its value.
        /// </summary>
        public void MarkAllResultsFailed()
        {
            foreach (var g in Results)
                foreach (var f in g.Fields) f.IsFailed = true;
        }

        private bool _isOnline;
        public bool IsOnline
        {
            get { return _isOnline; }
            // StatusText is derived from this flag, so both are raised together.
            set
            {
                if (_isOnline == value) return;
                _isOnline = value;
                Notify("IsOnline");
                Notify("StatusText");
            }
        }

        public string StatusText
        {
            // One of two fixed labels, chosen only by IsOnline.
            get { return _isOnline ? "在线" : "离线"; }
        }

        private void SetProperty<T>(ref T field, T value, string propertyName)
        {
            // Uses default equality, so setting an equal string raises no notification.
            if (EqualityComparer<T>.Default.Equals(field, value)) return;
            field = value;
            Notify(propertyName);
        }

        private void Notify(string propertyName)
        {
            if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }

    /// <summary>
    /// One channel's view of a PollTarget: results and predefined commands filtered to that channel
    /// (or to channel 0, which applies to all channels).
    /// </summary>
    public sealed class ChannelCardViewModel : INotifyPropertyChanged
    {
        public PollTarget Target { get; private set; }
        public byte Channel { get; private set; }

        /// <summary>
        /// Channel 0 marks a card that is not tied to any single channel, so its title is hidden
        /// and empty.
        /// </summary>
        public bool ShowChannelTitle { get { return Channel > 0; } }
        public string ChannelTitle { get { return Channel == 0 ? "" : "通道 " + Channel; } }

        public string ProfileName
        {
            get { return Target.Profile == null ? "" : Target.Profile.DisplayName; }
        }

        private bool _showDeviceTypeName;
        public bool ShowDeviceTypeName
        {
            get { return _showDeviceTypeName; }
            set
            {
                if (_showDeviceTypeName == value) return;
                _showDeviceTypeName = value;
                Notify("ShowDeviceTypeName");
            }
        }

        public ObservableCollection<ResultGroup> Results { get; private set; }
        public ObservableCollection<CommandDefinition> PredefinedCommands { get; private set; }

        private string _predefinedWriteValueText = "";

        /// <summary>
        /// Subscribes to the target's Results collection and PropertyChanged. Because the target
        /// holds these handlers, the card stays alive and keeps refreshing until Dispose is called.
        /// The initial refresh fills commands first and then results.
        /// </summary>
        public ChannelCardViewModel(PollTarget target, byte channel)
        {
            if (target == null) throw new ArgumentNullException("target");
            Target = target;
            Channel = channel;
            Results = new ObservableCollection<ResultGroup>();
            PredefinedCommands = new ObservableCollection<CommandDefinition>();

            Target.Results.CollectionChanged += Results_CollectionChanged;
            Target.PropertyChanged += Target_PropertyChanged;

            RefreshCommands();
            RefreshResults();
        }

        // ---- forwarded state ----

        public string SlaveText
        {
            // Writes go straight to the target. The echoed change then comes back through
            // Target_PropertyChanged.
            get { return Target.SlaveText; }
            set { Target.SlaveText = value; }
        }

        public DeviceProfile Profile
        {
            get { return Target.Profile; }
            set { Target.Profile = value; }
        }

        public bool IsOnline { get { return Target.IsOnline; } }
        public string StatusText { get { return Target.StatusText; } }
        public string LastUpdatedText { get { return Target.LastUpdatedText; } }
        /// <summary>
        /// Counts only this card's filtered groups, not the target's, which is why the target's
        /// HasResults is not forwarded.
        /// </summary>
        public bool HasResults { get { return Results.Count > 0; } }

        // ---- per-channel predefined command / bit-field selection ----

        private CommandDefinition _selectedPredefinedCommand;
        public CommandDefinition SelectedPredefinedCommand
        {
            get { return _selectedPredefinedCommand; }
            // The selection is per card and independent of PollTarget.SelectedPredefinedCommand.
            // Changing it clears this card's write value and rebuilds its bit-field selections.
            set
            {
                if (ReferenceEquals(_selectedPredefinedCommand, value)) return;
                _selectedPredefinedCommand = value;
                Notify("SelectedPredefinedCommand");
                Notify("CanExecutePredefinedCommand");
                PredefinedWriteValueText = "";
                RebuildBitFieldSelections();
            }
        }

        public string PredefinedWriteValueText
        {
            get { return _predefinedWriteValueText; }
            set
            {
                // The comparison runs before null is replaced, so a null value still passes and is
                // stored as an empty string.
                if (_predefinedWriteValueText == value) return;
                _predefinedWriteValueText = value ?? "";
                Notify("PredefinedWriteValueText");
            }
        }

        public bool CanExecutePredefinedCommand { get { return SelectedPredefinedCommand != null; } }

        private ObservableCollection<PollTarget.BitFieldSelection> _currentBitFieldSelections;
        public ObservableCollection<PollTarget.BitFieldSelection> CurrentBitFieldSelections
        {
            get
            {
                if (_currentBitFieldSelections == null)
                    _currentBitFieldSelections = new ObservableCollection<PollTarget.BitFieldSelection>();
                return _currentBitFieldSelections;
            }
        }

        /// <summary>
        /// Builds the card's own BitFieldSelection objects, so choices made on one card never
        /// affect another card or the target.
        /// </summary>
        private void RebuildBitFieldSelections()
        {
            CurrentBitFieldSelections.Clear();
            if (_selectedPredefinedCommand != null
                && _selectedPredefinedCommand.WriteMode == CommandWriteMode.BitFieldSelection
                && _selectedPredefinedCommand.BitFieldSegments != null)
            {
                foreach (BitFieldSegment seg in _selectedPredefinedCommand.BitFieldSegments)
                    CurrentBitFieldSelections.Add(new PollTarget.BitFieldSelection(seg));
            }
            Notify("CurrentBitFieldSelections");
        }

        // ---- refresh helpers ----

        private void RefreshCommands()
        {
            // The previous command is captured before the list is rebuilt. If the same object is
            // still offered, assigning it back hits the setter's reference check and returns
            // early. That keeps the typed value and the bit-field choices.
            CommandDefinition previous = SelectedPredefinedCommand;
            PredefinedCommands.Clear();
            var src = Target.Profile == null ? null : Target.Profile.PredefinedCommands;
            if (src != null)
            {
                foreach (var cmd in src)
                {
                    if (cmd == null) continue;
                    // Commands of the ModifySlaveAddress type are never offered on a card. Null
                    // entries are skipped.
                    if (cmd.SpecialType == SpecialCommandType.ModifySlaveAddress) continue;
                    // Channel 0 commands appear on every card; the others appear only on the card
                    // for their channel.
                    if (cmd.Channel == 0 || cmd.Channel == Channel)
                        PredefinedCommands.Add(cmd);
                }
            }
            SelectedPredefinedCommand = previous != null && PredefinedCommands.Contains(previous)
                ? previous
                : PredefinedCommands.FirstOrDefault();
        }

        /// <summary>
        /// Rebuilt from scratch on every change. Each copy keeps the source group's header range
        /// even when only some of its fields match. Groups with no matching field are dropped. The
        /// copies hold the same ResultField objects, so flag changes show without a rebuild.
        /// </summary>
        private void RefreshResults()
        {
            Results.Clear();
            foreach (var g in Target.Results)
            {
                var filtered = g.Fields.Where(f => f.Channel == 0 || f.Channel == Channel).ToList();
                if (filtered.Count == 0) continue;
                Results.Add(new ResultGroup
                {
                    CommandName = g.CommandName,
                    FunctionCode = g.FunctionCode,
                    StartAddress = g.StartAddress,
                    RegisterCount = g.RegisterCount,
                    Fields = filtered
                });
            }
            Notify("HasResults");
        }

        /// <summary>
        /// Every kind of change to the target's results triggers the same full rebuild, including
        /// add, replace and reset.
        /// </summary>
        private void Results_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            RefreshResults();
        }

        private void Target_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only the listed names are handled. A profile change arrives here twice, once as
            // Profile and once as PredefinedCommands, so the commands are refreshed twice. The
            // target's own command selection and write text are not forwarded.
            switch (e.PropertyName)
            {
                case "SlaveText":
                case "IsOnline":
                case "StatusText":
                case "LastUpdatedText":
                    Notify(e.PropertyName);
                    break;
                case "Profile":
                    Notify("Profile");
                    Notify("ProfileName");
                    RefreshCommands();
                    break;
                case "PredefinedCommands":
                    RefreshCommands();
                    break;
            }
        }

        /// <summary>
        /// Detaches both handlers added in the constructor. It must be called before a card is
        /// dropped.
        /// </summary>
        public void Dispose()
        {
            Target.Results.CollectionChanged -= Results_CollectionChanged;
            Target.PropertyChanged -= Target_PropertyChanged;
        }

        private void Notify(string propertyName)
        {
            if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }

    /// <summary>
    /// One displayed value. Only the flags and ToolTip raise change events. Name, Value, Unit and
    /// SubFields do not, so a changed reading is shown by replacing the field object, as
    /// UpsertResult does.
    /// </summary>
    public class ResultField : INotifyPropertyChanged
    {
        private bool _isFailed;
        private bool _isAlarming;
        private bool _isOverRange;
        private string _toolTip;

        public byte Channel { get; set; }
        public string Name { get; set; }
        public ushort Address { get; set; }
        public string Value { get; set; }
        public string Unit { get; set; }
        public bool IsNumeric { get; set; }

        public string ToolTip
        {
            get { return _toolTip; }
            set
            {
                if (_toolTip == value) return;
                _toolTip = value;
                // FullToolTip depends on ToolTip, so both names are raised.
                if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("ToolTip"));
                if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("FullToolTip"));
            }
        }

        public bool IsAlarming
        {
            get { return _isAlarming; }
            set
            {
                if (_isAlarming == value) return;
                _isAlarming = value;
                if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("IsAlarming"));
            }
        }

        /// <summary>When set, SubFieldsText shows "OL".</summary>
        public bool IsOverRange
        {
            get { return _isOverRange; }
            set
            {
                if (_isOverRange == value) return;
                _isOverRange = value;
                if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("IsOverRange"));
                // SubFieldsText returns "OL" while this flag is set, so its binding is refreshed
                // too.
                if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("SubFieldsText"));
            }
        }

        public bool IsFailed
        {
            get { return _isFailed; }
            set
            {
                if (_isFailed == value) return;
                _isFailed = value;
                // The handler is copied to a local first, so an unsubscribe between the check and
                // the call cannot leave it null.
                PropertyChangedEventHandler h = PropertyChanged;
                if (h != null) h(this, new PropertyChangedEventArgs("IsFailed"));
            }
        }

        public List<ResultField> SubFields { get; set; }

        /// <summary>
        /// String members start out empty and SubFields starts as an empty list, so the text
        /// builders below do not meet null from a new instance.
        /// </summary>
        public ResultField() { Name = ""; Value = ""; Unit = ""; SubFields = new List<ResultField>(); }

        public bool HasSubFields { get { return SubFields != null && SubFields.Count > 0; } }

        public string SubFieldsText
        {
            get
            {
                // The over-range flag takes precedence over any sub-field values.
                if (IsOverRange) return "OL";
                if (SubFields == null || SubFields.Count == 0) return "";
                var sb = new System.Text.StringBuilder();
                // Values are joined with single spaces, and each unit is appended with no space.
                // Example: sub-fields ("12.5", "MΩ") and ("3", "") give "12.5MΩ 3".
                foreach (var sf in SubFields)
                {
                    if (sb.Length > 0) sb.Append(" ");
                    sb.Append(sf.Value);
                    if (!string.IsNullOrEmpty(sf.Unit)) sb.Append(sf.Unit);
                }
                return sb.ToString();
            }
        }

        /// <summary>One "name: value unit" line per sub-field. Empty when there are no sub-fields.</summary>
        public string SubFieldsFullText
        {
            get
            {
                if (SubFields == null || SubFields.Count == 0) return "";
                var sb = new System.Text.StringBuilder();
                foreach (var sf in SubFields)
                {
                    // Lines are separated by "\n". Each unit is appended directly after its value,
                    // with no space in between.
                    if (sb.Length > 0) sb.Append("\n");
                    sb.Append(sf.Name);
                    sb.Append(": ");
                    sb.Append(sf.Value);
                    if (!string.IsNullOrEmpty(sf.Unit)) sb.Append(sf.Unit);
                }
                return sb.ToString();
            }
        }

        /// <summary>Name followed by a space. Empty when Name is absent.</summary>
        public string SubFieldsPrefix { get { return string.IsNullOrEmpty(Name) ? "" : Name + " "; } }

        /// <summary>Sub-field text (or the name when there are none) plus the judge reason, when present.</summary>
        public string FullToolTip
        {
            get
            {
                // Example: sub-field lines "A: 1\nB: 2" and the ToolTip "x" give the two lines,
                // then a blank line, then a labelled line ending in "x". With no ToolTip, only the
                // first part is returned.
                string parsed = HasSubFields ? SubFieldsFullText : Name;
                if (string.IsNullOrEmpty(ToolTip)) return parsed;
                if (string.IsNullOrEmpty(parsed)) return ToolTip;
                return parsed + "\n\n判断: " + ToolTip;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }

    /// <summary>
    /// One block of register results. Groups are replaced as a whole during merges and card
    /// rebuilds.
    /// </summary>
    public class ResultGroup
    {
        public string CommandName { get; set; }
        public byte FunctionCode { get; set; }
        public ushort StartAddress { get; set; }
        public int RegisterCount { get; set; }
        public List<ResultField> Fields { get; set; }

        public ResultGroup() { CommandName = ""; Fields = new List<ResultField>(); }

        public string HeaderText
        {
            // Example: a group with the name "Read", function code 3, start address 0x10 and a
            // count of 6 shows as "Read (0x03 @0x0010 ×6)".
            get { return string.Format("{0} (0x{1:X2} @0x{2:X4} ×{3})", CommandName, FunctionCode, StartAddress, RegisterCount); }
        }

        public bool HasFields { get { return Fields != null && Fields.Count > 0; } }

        /// <summary>
        /// Key built from function code and start address.
        /// </summary>
        public string ResultKey { get { return MakeKey(FunctionCode, StartAddress); } }

        /// <summary>
        /// Example: function code 3 and start address 0x10 give "03|0010". Fixed-width hex makes
        /// each pair produce a distinct key.
        /// </summary>
        public static string MakeKey(byte functionCode, ushort startAddress)
        {
            return string.Format("{0:X2}|{1:X4}", functionCode, startAddress);
        }
    }

    public class LogEntry
    {
        public DateTime Timestamp { get; set; }
        public string Direction { get; set; }
        public string Message { get; set; }
        /// <summary>
        /// The time is shown in 24-hour form with milliseconds, followed by the direction and the
        /// message, each field in brackets.
        /// </summary>
        public string DisplayText { get { return string.Format("[{0:HH:mm:ss.fff}] [{1}] {2}", Timestamp, Direction, Message); } }
    }

    /// <summary>
    /// Outcome of running one predefined command. Group carries any result block it produced.
    /// </summary>
    public sealed class PredefinedCommandResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public ResultGroup Group { get; set; }
    }

    public sealed class TestIssueResult
    {
        public TestIssueOutcome Outcome { get; set; }
        public string Detail { get; set; }
        /// <summary>
        /// Starts at -1 and keeps that value until a status value is assigned.
        /// </summary>
        public int StatusValue { get; set; } = -1;
    }
}
