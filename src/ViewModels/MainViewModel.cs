/*
 * Holds per-device polling state: PollTarget keeps one slave address, a device profile with
 * predefined write commands, the merged register read results and the online flag, while
 * ChannelCardViewModel shows one channel's slice of a target. Read groups enter through
 * PollTarget.UpsertResult, which merges them by function code and address. Any change to the
 * target's Results collection makes every subscribed card rebuild its filtered copy. The
 * ResultField objects are shared rather than copied, so failed, alarm and tool-tip flags set on
 * them show on every card at once. Cards must be disposed to detach their handlers.
 * MainViewModel, at the end, is the program's shared state: serial port, poll engine, slaves and
 * their cards, device types, history, settings and the log. Events from the poll thread and the
 * serial service reach it through the SynchronizationContext captured when it was created.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using InsulationResistanceOnlineMonitor.Communication;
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
                && _selectedPredefinedCommand.WriteMode == WriteDataMode.MaskBits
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
                && _selectedPredefinedCommand.WriteMode == WriteDataMode.MaskBits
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

    /// <summary>
    /// The view model every window shares. It owns the Modbus service, the poll engine and the
    /// history store, keeps one PollTarget per slave binding and one card per bound channel, and
    /// loads and saves device-types.json and settings.json. Events from other threads are posted
    /// to the SynchronizationContext captured in the constructor, or run inline when there is
    /// none. It shows no dialogs; the windows do.
    /// </summary>
    public class MainViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// LogLines keeps at most this many entries; the oldest are removed first.
        /// </summary>
        private const int MaxLogLines = 500;
        // 型号查询固定参数 (保持寄存器 255、读 1 个寄存器、超时 1000ms), 与地址扫描窗口一致
        private const ushort TypeRegisterAddress = 255;
        private const int TypeQueryTimeoutMs = 1000;
        /// <summary>
        /// Bits 13–15 of a test command's register are the start/status bits; any of them set
        /// means a test is still running.
        /// </summary>
        private const int TestBusyMask = 0xE000;

        private readonly SynchronizationContext _syncContext;
        private readonly ConfigStorage _storage;
        private readonly PollingEngine _engine;
        private readonly DeviceTypeStore _store;
        private readonly SystemSettings _settings;
        private readonly List<PollTarget> _targets = new List<PollTarget>();
        private readonly Dictionary<PollTarget, SlaveBinding> _bindings = new Dictionary<PollTarget, SlaveBinding>();
        private Timer _autoTestTimer;
        private string _openPortName;
        private volatile bool _isBusy;
        private bool _isPolling;
        private DeviceProfile _currentProfile;

        public MainViewModel()
        {
            _syncContext = SynchronizationContext.Current;
            LogLines = new ObservableCollection<LogEntry>();
            ChannelCards = new ObservableCollection<ChannelCardViewModel>();
            AvailablePorts = new ObservableCollection<string>();
            ClearLogCommand = new RelayCommand(p => RunOnContext(() => { lock (LogLines) LogLines.Clear(); }), null);
            TogglePollingCommand = new RelayCommand(p => { if (IsPolling) StopPolling(); else StartPolling(); }, null);
            AddSlaveCommand = new RelayCommand(p => { var h = AddSlaveDialogRequested; if (h != null) h(); }, null);
            HelpCommand = new RelayCommand(p => { var h = HelpDialogRequested; if (h != null) h(); }, null);
            ExecuteCardCommand = new RelayCommand(p => { _ = ExecuteCardCommandAsync(p as ChannelCardViewModel); }, null);

            _storage = new ConfigStorage(AppDomain.CurrentDomain.BaseDirectory);
            Service = new ModbusRtuService();
            Service.FrameTransferred += (direction, hex) => Log(direction, hex);
            _engine = new PollingEngine(Service);
            _engine.PollCommandSucceeded += (cmd, values) => RunOnContext(() => OnPollSucceeded(cmd, values));
            _engine.PollCommandFailed += (cmd, message) => RunOnContext(() => OnPollFailed(cmd, message));
            _engine.SlaveOnline += slave => RunOnContext(() => { var t = FindTarget(slave); if (t != null) t.IsOnline = true; });
            _engine.SlaveOffline += slave => RunOnContext(() => { var t = FindTarget(slave); if (t != null) { t.IsOnline = false; t.MarkAllResultsFailed(); } });
            _engine.SlaveCycleCompleted += slave => RunOnContext(() => SaveHistory(FindTarget(slave)));
            _engine.PollingStopped += causedByError => RunOnContext(() => OnPollingStopped(causedByError));
            History = new HistoryStore();

            try { _settings = _storage.LoadSettings(); }
            catch (Exception ex) { _settings = new SystemSettings(); Log("ERR", "读取系统设置失败: " + ex.Message); }
            try { _store = _storage.LoadDeviceTypes(); }
            catch (Exception ex) { _store = new DeviceTypeStore(); Log("ERR", "读取设备类型库失败: " + ex.Message); }

            foreach (var binding in _store.Bindings)
            {
                binding.Profile = FindProfile(binding.ProfileId);
                AddTarget(binding);
            }
            _currentProfile = Profiles.FirstOrDefault();
            RefreshPorts();
            Log("SYS", string.Format("已加载 {0} 个设备类型, {1} 台从机", Profiles.Count, _store.Bindings.Count));
            Log("SYS", Crc16Helper.SelfTest() ? "CRC16 自检通过" : "CRC16 自检失败");
        }

        public ModbusRtuService Service { get; private set; }
        public HistoryStore History { get; private set; }

        #region 日志

        public ObservableCollection<LogEntry> LogLines { get; private set; }
        public RelayCommand ClearLogCommand { get; private set; }

        /// <summary>
        /// Callable from any thread: the entry is added on the captured context, newest last.
        /// </summary>
        public void Log(string direction, string message)
        {
            var entry = new LogEntry { Timestamp = DateTime.Now, Direction = direction, Message = message };
            RunOnContext(() =>
            {
                lock (LogLines)
                {
                    LogLines.Add(entry);
                    while (LogLines.Count > MaxLogLines) LogLines.RemoveAt(0);
                }
            });
        }

        #endregion

        #region 串口

        public ObservableCollection<string> AvailablePorts { get; private set; }
        public int[] BaudRateOptions { get { return new[] { 1200, 2400, 4800, 9600, 19200, 38400, 57600, 115200 }; } }
        public int[] DataBitsOptions { get { return new[] { 7, 8 }; } }
        public Parity[] ParityOptions { get { return new[] { Parity.None, Parity.Odd, Parity.Even }; } }
        public StopBits[] StopBitsOptions { get { return new[] { StopBits.One, StopBits.Two }; } }

        public string SelectedPort
        {
            get { return _settings.PortName; }
            set { if (_settings.PortName == value) return; _settings.PortName = value; Notify("SelectedPort"); }
        }

        public int BaudRate
        {
            get { return _settings.BaudRate; }
            set { if (_settings.BaudRate == value) return; _settings.BaudRate = value; Notify("BaudRate"); }
        }

        public int DataBits
        {
            get { return _settings.DataBits; }
            set { if (_settings.DataBits == value) return; _settings.DataBits = value; Notify("DataBits"); }
        }

        public Parity Parity
        {
            get { return _settings.Parity; }
            set { if (_settings.Parity == value) return; _settings.Parity = value; Notify("Parity"); }
        }

        public StopBits StopBits
        {
            get { return _settings.StopBits; }
            set { if (_settings.StopBits == value) return; _settings.StopBits = value; Notify("StopBits"); }
        }

        public bool IsPortOpen { get { return Service.IsOpen; } }

        /// <summary>
        /// A manual operation is running; the windows set it around their own bus traffic too.
        /// </summary>
        public bool IsBusy
        {
            get { return _isBusy; }
            set { if (_isBusy == value) return; _isBusy = value; Notify("IsBusy"); }
        }

        /// <summary>
        /// Opens the selected port with the chosen settings, logs the outcome and, on success,
        /// saves the settings so the next start uses the same port.
        /// </summary>
        public bool TryOpenPort()
        {
            string port = SelectedPort;
            if (string.IsNullOrWhiteSpace(port))
            {
                Log("ERR", "未选择串口");
                return false;
            }
            try
            {
                Service.Open(new SerialPortConfig
                {
                    PortName = port,
                    BaudRate = BaudRate,
                    DataBits = DataBits,
                    Parity = Parity,
                    StopBits = StopBits,
                    Handshake = Handshake.None
                });
            }
            catch (Exception ex)
            {
                Log("ERR", ex.Message);
                Notify("IsPortOpen");
                return false;
            }
            _openPortName = port;
            Log("SYS", string.Format("串口 {0} 已打开 ({1}, {2}, {3}, {4})", port, BaudRate, DataBits, Parity, StopBits));
            SaveSettings();
            Notify("IsPortOpen");
            return true;
        }

        /// <summary>
        /// Closes an open port; otherwise opens it on a pool thread with IsBusy set until done.
        /// </summary>
        public void ExecuteTogglePort()
        {
            if (IsPortOpen)
            {
                _ = ClosePortAsync();
                return;
            }
            if (IsBusy) return;
            IsBusy = true;
            Task.Run(() =>
            {
                try { TryOpenPort(); }
                finally { IsBusy = false; }
            });
        }

        /// <summary>
        /// Stops polling, closes the port and marks every slave offline.
        /// </summary>
        public async Task ClosePortAsync()
        {
            StopAutoTest();
            await Task.Run(() =>
            {
                _engine.Stop();
                Service.Close();
            });
            OnPortClosed();
            Log("SYS", "串口已关闭");
        }

        /// <summary>
        /// Called when serial devices arrive or leave: refreshes the port list and, when the open
        /// port has gone, stops polling and closes it.
        /// </summary>
        public void NotifySerialPortsChanged()
        {
            RefreshPorts();
            string name = _openPortName;
            if (!Service.IsOpen || name == null || AvailablePorts.Contains(name, StringComparer.OrdinalIgnoreCase)) return;
            StopAutoTest();
            _engine.Stop();
            Service.Close();
            OnPortClosed();
            Log("ERR", string.Format("串口 {0} 已移除, 已停止轮询并关闭串口", name));
        }

        private void OnPortClosed()
        {
            _openPortName = null;
            IsPolling = false;
            foreach (var target in _targets) target.IsOnline = false;
            Notify("IsPortOpen");
        }

        private void RefreshPorts()
        {
            string[] names;
            try { names = SerialPort.GetPortNames(); }
            catch (Exception) { names = new string[0]; }
            // Clearing the list can make a bound combo push null into SelectedPort, so the choice
            // is put back afterwards.
            string selected = SelectedPort;
            AvailablePorts.Clear();
            foreach (var n in names.Distinct().OrderBy(n => n, StringComparer.OrdinalIgnoreCase))
                AvailablePorts.Add(n);
            SelectedPort = selected;
        }

        #endregion

        #region 轮询

        public RelayCommand TogglePollingCommand { get; private set; }

        public bool IsPolling
        {
            get { return _isPolling; }
            private set { if (_isPolling == value) return; _isPolling = value; Notify("IsPolling"); }
        }

        /// <summary>
        /// Builds one PollSlaveConfig per slave whose profile has readable poll commands and starts
        /// the engine; a refusal from the engine is logged.
        /// </summary>
        private void StartPolling()
        {
            if (!Service.IsOpen)
            {
                Log("ERR", "串口未打开, 无法启动轮询");
                return;
            }
            var slaves = new List<PollSlaveConfig>();
            foreach (var target in _targets)
            {
                var binding = _bindings[target];
                var profile = target.Profile;
                if (profile == null) continue;
                // A channel command is polled only when the binding has that channel.
                var commands = profile.PollCommands
                    .Where(c => c != null && (c.FunctionCode == 0x03 || c.FunctionCode == 0x04)
                        && (c.Channel == 0 || binding.Channels.Contains(c.Channel)))
                    .Select(c => new PollCommandConfig
                    {
                        SlaveAddress = binding.SlaveAddress,
                        Name = c.Name,
                        FunctionCode = c.FunctionCode,
                        StartAddress = c.StartAddress,
                        RegisterCount = c.RegisterCount,
                        Channel = c.Channel
                    }).ToList();
                if (commands.Count == 0) continue;
                slaves.Add(new PollSlaveConfig
                {
                    SlaveAddress = binding.SlaveAddress,
                    ReadTimeoutMs = profile.ReadTimeoutMs,
                    Commands = commands
                });
            }
            try
            {
                _engine.Start(slaves, _settings.PollCycleSeconds * 1000);
            }
            catch (Exception ex)
            {
                Log("ERR", "启动轮询失败: " + ex.Message);
                return;
            }
            IsPolling = true;
            Log("SYS", string.Format("开始轮询 {0} 台从机, 周期 {1}s", slaves.Count, _settings.PollCycleSeconds));
            RestartAutoTest();
        }

        private void StopPolling()
        {
            StopAutoTest();
            _engine.Stop();
            IsPolling = false;
        }

        private void RestartPollingIfRunning()
        {
            if (!IsPolling) return;
            StopPolling();
            StartPolling();
        }

        private void OnPollSucceeded(PollCommandConfig cmd, ushort[] values)
        {
            var target = FindTarget(cmd.SlaveAddress);
            if (target == null) return;
            ApplyReadResult(target, cmd.SlaveAddress, cmd.Name, cmd.FunctionCode, cmd.StartAddress, values);
        }

        private void OnPollFailed(PollCommandConfig cmd, string message)
        {
            Log("ERR", message);
            var target = FindTarget(cmd.SlaveAddress);
            if (target == null) return;
            // A merged group is keyed by its lowest field, which need not be the command's start.
            int end = cmd.StartAddress + cmd.RegisterCount - 1;
            var group = target.Results.FirstOrDefault(g => g.FunctionCode == cmd.FunctionCode
                && g.Fields.Any(f => f.Address >= cmd.StartAddress && f.Address <= end));
            if (group != null) target.MarkResultFailed(group.ResultKey);
        }

        private void OnPollingStopped(bool causedByError)
        {
            // A restart may already have started the engine again; then this stop is not news.
            if (_engine.IsRunning) return;
            StopAutoTest();
            IsPolling = false;
            Log(causedByError ? "ERR" : "SYS", causedByError ? "轮询因通信错误已停止" : "轮询已停止");
        }

        /// <summary>
        /// Interprets the words read from one slave into a result group and applies it in the
        /// order AddressScanWindow uses: raw-value cache, group, time, built-in judgments.
        /// </summary>
        private ResultGroup ApplyReadResult(PollTarget target, byte address, string name, byte functionCode, ushort startAddress, ushort[] values)
        {
            var lookup = ResultInterpreter.BuildRegisterLookup(address, target.Profile);
            var group = new ResultGroup
            {
                CommandName = name,
                FunctionCode = functionCode,
                StartAddress = startAddress,
                RegisterCount = values.Length,
                Fields = ResultInterpreter.BuildResultFields(address, functionCode, startAddress, values, lookup)
            };
            ResultInterpreter.UpdateRawValueCache(target, address, functionCode, startAddress, values, lookup);
            target.UpsertResult(group);
            target.LastUpdatedText = DateTime.Now.ToString("HH:mm:ss");
            ResultInterpreter.ApplyBuiltInJudgments(target, address);
            return group;
        }

        /// <summary>
        /// One HistoryEntry per bound channel with every SaveHistory register of that channel
        /// whose field is shown and not failed; a bit field gives one item per sub-field.
        /// </summary>
        private void SaveHistory(PollTarget target)
        {
            if (target == null || target.Profile == null) return;
            var binding = _bindings[target];
            var profile = target.Profile;
            foreach (byte channel in ChannelsOf(binding))
            {
                var items = new List<RegisterHistoryItem>();
                foreach (var reg in profile.Registers)
                {
                    if (reg == null || !reg.SaveHistory || (reg.Channel != 0 && reg.Channel != channel)) continue;
                    var field = target.FindField(reg.FunctionCode, reg.Address);
                    if (field == null || field.IsFailed) continue;
                    string key = string.Format(CultureInfo.InvariantCulture, "{0:X2}:{1:X4}", reg.FunctionCode, reg.Address);
                    if (reg.ValueMode == ValueMode.BitField)
                    {
                        foreach (var sub in field.SubFields)
                            items.Add(new RegisterHistoryItem { RegisterKey = key, RegisterName = sub.Name, DisplayValue = sub.Value, Unit = sub.Unit });
                    }
                    else
                    {
                        string name = string.IsNullOrEmpty(reg.DisplayName) ? "0x" + reg.Address.ToString("X4") : reg.DisplayName;
                        items.Add(new RegisterHistoryItem { RegisterKey = key, RegisterName = name, DisplayValue = field.Value, Unit = field.Unit });
                    }
                }
                History.Add(new HistoryEntry
                {
                    Timestamp = DateTime.Now,
                    SlaveAddress = binding.SlaveAddress,
                    DeviceTypeId = profile.ProfileId,
                    Channel = channel,
                    Items = items
                });
            }
        }

        #endregion

        #region 系统配置 / 自动测试

        public string PollCycleSecondsText { get { return _settings.PollCycleSeconds.ToString(CultureInfo.InvariantCulture); } }
        public string AutoTestIntervalText { get { return _settings.AutoTestInterval.ToString(CultureInfo.InvariantCulture); } }
        /// <summary>0 分钟, 1 小时。</summary>
        public int AutoTestIntervalUnitIndex { get { return _settings.AutoTestIntervalUnitIndex; } }
        public bool AutoTestEnabled { get { return _settings.AutoTestEnabled; } }

        /// <summary>
        /// Checks the raw texts, then stores them, applies the poll cycle to a running engine,
        /// restarts the auto test and saves the settings. On false, error names the field and its
        /// range and nothing changes.
        /// </summary>
        public bool TryApplySystemConfig(string pollCycleText, string autoTestIntervalText, int unitIndex, bool autoTestEnabled, out string error)
        {
            error = null;
            int minSeconds = PollingEngine.MinCyclePeriodMs / 1000;
            int maxSeconds = PollingEngine.MaxCyclePeriodMs / 1000;
            int seconds, interval;
            if (!int.TryParse((pollCycleText ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out seconds)
                || seconds < minSeconds || seconds > maxSeconds)
            {
                error = string.Format("轮询周期必须为 {0}~{1} 之间的整数(秒)。", minSeconds, maxSeconds);
                return false;
            }
            if (!int.TryParse((autoTestIntervalText ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out interval)
                || interval < 1)
            {
                error = "自动测试间隔必须为正整数。";
                return false;
            }
            _settings.PollCycleSeconds = seconds;
            _settings.AutoTestInterval = interval;
            _settings.AutoTestIntervalUnitIndex = unitIndex == 1 ? 1 : 0;
            _settings.AutoTestEnabled = autoTestEnabled;
            if (_engine.IsRunning) _engine.UpdateCyclePeriod(seconds * 1000);
            RestartAutoTest();
            SaveSettings();
            Notify("PollCycleSecondsText");
            Notify("AutoTestIntervalText");
            Notify("AutoTestIntervalUnitIndex");
            Notify("AutoTestEnabled");
            Log("SYS", string.Format("系统配置已更新: 轮询周期 {0}s, 自动测试间隔 {1}{2}, {3}",
                seconds, interval, unitIndex == 1 ? "小时" : "分钟", autoTestEnabled ? "启用" : "禁用"));
            return true;
        }

        /// <summary>
        /// Runs the auto test every interval while polling runs and the auto test is enabled.
        /// </summary>
        private void RestartAutoTest()
        {
            StopAutoTest();
            if (!IsPolling || !_settings.AutoTestEnabled) return;
            long periodMs = (long)_settings.AutoTestInterval * (_settings.AutoTestIntervalUnitIndex == 1 ? 3600000L : 60000L);
            // System.Threading.Timer accepts at most 0xFFFFFFFE ms (about 49 days).
            periodMs = Math.Min(periodMs, 0xFFFFFFFEL);
            _autoTestTimer = new Timer(state => RunOnContext(() => { _ = RunAutoTestAsync(); }), null, periodMs, periodMs);
        }

        private void StopAutoTest()
        {
            var timer = Interlocked.Exchange(ref _autoTestTimer, null);
            if (timer != null) timer.Dispose();
        }

        /// <summary>
        /// Issues each card's Test commands in MaskBits mode with the segment values last sent
        /// from that card, or each segment's first option.
        /// </summary>
        private async Task RunAutoTestAsync()
        {
            if (!IsPolling || !_settings.AutoTestEnabled) return;
            foreach (var card in ChannelCards.ToList())
            {
                var profile = card.Target.Profile;
                SlaveBinding binding;
                if (profile == null || !_bindings.TryGetValue(card.Target, out binding)) continue;
                byte address = binding.SlaveAddress;
                foreach (var command in card.PredefinedCommands.ToList())
                {
                    if (command.SpecialType != SpecialCommandType.Test || command.WriteMode != WriteDataMode.MaskBits) continue;
                    var settings = GetCardCommandSettings(address, profile.ProfileId, card.Channel, command.Name);
                    var selections = new List<PollTarget.BitFieldSelection>();
                    foreach (var segment in command.BitFieldSegments)
                    {
                        var selection = new PollTarget.BitFieldSelection(segment);
                        var saved = settings == null ? null : settings.FirstOrDefault(s => s != null && s.SegmentName == segment.Name);
                        if (saved != null) selection.SelectedFieldValue = saved.FieldValue;
                        selections.Add(selection);
                    }
                    ushort writeValue;
                    string detail;
                    if (!ResultInterpreter.TryBuildWriteValue(command, "", selections, out writeValue, out detail))
                    {
                        Log("ERR", string.Format("自动测试 从站 {0}: {1}", address, detail));
                        continue;
                    }
                    try
                    {
                        var result = await IssueTestCommandAsync(address, profile, command, writeValue);
                        Log(result.Outcome == TestIssueOutcome.Issued ? "SYS" : "ERR",
                            string.Format("自动测试 从站 {0}「{1}」: {2}", address, command.Name, DescribeTestOutcome(result)));
                    }
                    catch (Exception ex)
                    {
                        Log("ERR", string.Format("自动测试 从站 {0}「{1}」失败: {2}", address, command.Name, ex.Message));
                    }
                }
            }
        }

        private static string DescribeTestOutcome(TestIssueResult result)
        {
            switch (result.Outcome)
            {
                case TestIssueOutcome.Issued: return "测试已下发 " + result.Detail;
                case TestIssueOutcome.Busy: return "正在测试中，请稍后再执行";
                case TestIssueOutcome.ReadFailed: return "无法读取测试状态: " + result.Detail;
                default: return "非测试指令";
            }
        }

        /// <summary>
        /// Sends a Test command only when the device is not testing: it reads the command's own
        /// register first, and any of bits 13–15 set means Busy. A failed write throws to the
        /// caller like a plain write.
        /// </summary>
        public async Task<TestIssueResult> IssueTestCommandAsync(byte address, DeviceProfile profile, CommandDefinition command, ushort writeValue)
        {
            var result = new TestIssueResult();
            if (command == null || command.SpecialType != SpecialCommandType.Test)
            {
                result.Outcome = TestIssueOutcome.NotApplicable;
                return result;
            }
            int readTimeout = profile == null ? TypeQueryTimeoutMs : profile.ReadTimeoutMs;
            int writeTimeout = profile == null ? TypeQueryTimeoutMs : profile.WriteTimeoutMs;
            ushort status;
            try
            {
                ushort[] values = await Task.Run(() => Service.ReadHoldingRegisters(address, command.StartAddress, 1, CancellationToken.None, readTimeout));
                status = values[0];
            }
            catch (Exception ex)
            {
                result.Outcome = TestIssueOutcome.ReadFailed;
                result.Detail = ex.Message;
                return result;
            }
            result.StatusValue = status;
            if ((status & TestBusyMask) != 0)
            {
                result.Outcome = TestIssueOutcome.Busy;
                result.Detail = string.Format("状态 0x{0:X4}", status);
                return result;
            }
            await Task.Run(() => Service.WriteSingleRegister(address, command.StartAddress, writeValue, CancellationToken.None, writeTimeout));
            result.Outcome = TestIssueOutcome.Issued;
            result.Detail = string.Format("0x{0:X4}", writeValue);
            return result;
        }

        #endregion

        #region 卡片指令

        public RelayCommand ExecuteCardCommand { get; private set; }

        /// <summary>
        /// Runs the card's selected predefined command and logs the result. A write (0x06) is
        /// shown as the 0x03 echo of the written word, as AddressScanWindow does; a read is applied
        /// as polling applies it.
        /// </summary>
        public async Task<PredefinedCommandResult> ExecuteCardCommandAsync(ChannelCardViewModel card)
        {
            var result = await RunCardCommandAsync(card);
            Log(result.Success ? "SYS" : "ERR", result.Message);
            return result;
        }

        private async Task<PredefinedCommandResult> RunCardCommandAsync(ChannelCardViewModel card)
        {
            var command = card == null ? null : card.SelectedPredefinedCommand;
            if (command == null) return Fail("未选择指令");
            if (!Service.IsOpen) return Fail("串口未打开, 无法执行指令");
            if (IsBusy) return Fail("另一项手动操作正在执行，请稍后重试");
            var target = card.Target;
            var profile = target.Profile;
            SlaveBinding binding;
            if (profile == null || !_bindings.TryGetValue(target, out binding)) return Fail("从机未绑定设备类型");
            byte address = binding.SlaveAddress;

            IsBusy = true;
            try
            {
                ResultGroup group;
                string done;
                if (command.FunctionCode == 0x06)
                {
                    ushort writeValue;
                    string detail;
                    if (!ResultInterpreter.TryBuildWriteValue(command, card.PredefinedWriteValueText, card.CurrentBitFieldSelections, out writeValue, out detail))
                        return Fail(detail);
                    if (command.SpecialType == SpecialCommandType.Test)
                    {
                        var issue = await IssueTestCommandAsync(address, profile, command, writeValue);
                        if (issue.Outcome == TestIssueOutcome.Busy || issue.Outcome == TestIssueOutcome.ReadFailed)
                            return Fail(string.Format("从站 {0}「{1}」: {2}", address, command.Name, DescribeTestOutcome(issue)));
                    }
                    else
                    {
                        int timeout = profile.WriteTimeoutMs;
                        await Task.Run(() => Service.WriteSingleRegister(address, command.StartAddress, writeValue, CancellationToken.None, timeout));
                    }
                    foreach (var selection in card.CurrentBitFieldSelections)
                        SetCardCommandSegment(address, profile.ProfileId, card.Channel, command.Name, selection.SegmentRef.Name, selection.SelectedFieldValue);
                    group = ApplyReadResult(target, address, command.Name, 0x03, command.StartAddress, new[] { writeValue });
                    done = string.Format("写入 0x{0:X4} ({1})", writeValue, detail);
                }
                else
                {
                    byte functionCode = command.FunctionCode;
                    ushort count = command.RegisterCount < 1 ? (ushort)1 : command.RegisterCount;
                    int timeout = profile.ReadTimeoutMs;
                    ushort[] values = await Task.Run(() => functionCode == 0x04
                        ? Service.ReadInputRegisters(address, command.StartAddress, count, CancellationToken.None, timeout)
                        : Service.ReadHoldingRegisters(address, command.StartAddress, count, CancellationToken.None, timeout));
                    group = ApplyReadResult(target, address, command.Name, functionCode, command.StartAddress, values);
                    done = string.Format("读取 {0} 个寄存器", values.Length);
                }
                target.IsOnline = true;
                return new PredefinedCommandResult
                {
                    Success = true,
                    Message = string.Format("从站 {0}「{1}」执行成功: {2}", address, command.Name, done),
                    Group = group
                };
            }
            catch (TimeoutException ex)
            {
                target.IsOnline = false;
                return Fail(string.Format("从站 {0}「{1}」无响应: {2}", address, command.Name, ex.Message));
            }
            catch (Exception ex)
            {
                return Fail(string.Format("从站 {0}「{1}」执行失败: {2}", address, command.Name, ex.Message));
            }
            finally
            {
                IsBusy = false;
            }
        }

        private static PredefinedCommandResult Fail(string message)
        {
            return new PredefinedCommandResult { Success = false, Message = message };
        }

        #endregion

        #region 从机

        public ObservableCollection<ChannelCardViewModel> ChannelCards { get; private set; }
        public RelayCommand AddSlaveCommand { get; private set; }
        public event Action AddSlaveDialogRequested;

        /// <summary>
        /// A slave found by the add-slave probe, with the device type and channels picked for it.
        /// </summary>
        public class ProbedSlave
        {
            public byte Address { get; set; }
            public DeviceProfile Profile { get; set; }
            public IList<byte> Channels { get; set; }
        }

        public bool IsSlaveAddressUsed(byte address)
        {
            return _store.Bindings.Any(b => b.SlaveAddress == address);
        }

        /// <summary>
        /// The lowest address from 1 to 255 that no binding uses, or 0 when all are used.
        /// </summary>
        public byte GetFirstUnusedSlaveAddress()
        {
            for (int a = 1; a <= 255; a++)
            {
                if (!IsSlaveAddressUsed((byte)a)) return (byte)a;
            }
            return 0;
        }

        /// <summary>
        /// Adds a binding, a target and its cards for each probed slave with a profile and a free
        /// address, keeping only channels 1..ChannelCount; returns how many were added.
        /// </summary>
        public int AddProbedSlaves(IList<ProbedSlave> slaves)
        {
            int added = 0;
            if (slaves == null) return 0;
            foreach (var slave in slaves)
            {
                if (slave == null || slave.Profile == null || slave.Address == 0 || IsSlaveAddressUsed(slave.Address)) continue;
                var binding = new SlaveBinding { SlaveAddress = slave.Address, ProfileId = slave.Profile.ProfileId };
                if (slave.Channels != null)
                {
                    foreach (byte channel in slave.Channels.Distinct().OrderBy(c => c))
                    {
                        if (channel >= 1 && channel <= slave.Profile.ChannelCount) binding.Channels.Add(channel);
                    }
                }
                binding.Profile = slave.Profile;
                _store.Bindings.Add(binding);
                AddTarget(binding);
                added++;
                string channels = binding.Channels.Count == 0 ? "" : ", 通道 " + string.Join(",", binding.Channels);
                Log("SYS", ShowDeviceTypeName
                    ? string.Format("已添加从机 {0} (设备类型 {1}{2})", slave.Address, slave.Profile.DisplayName, channels)
                    : string.Format("已添加从机 {0}{1}", slave.Address, channels));
            }
            if (added > 0)
            {
                SaveStore();
                RestartPollingIfRunning();
            }
            return added;
        }

        /// <summary>
        /// Reads the device-type code (holding register 255) on a pool thread; null when the
        /// slave does not answer or answers with an error. Cancellation propagates.
        /// </summary>
        public Task<int?> TryReadDeviceTypeCodeAsync(byte address, CancellationToken token)
        {
            return Task.Run(() =>
            {
                try
                {
                    ushort[] values = Service.ReadHoldingRegisters(address, TypeRegisterAddress, 1, token, TypeQueryTimeoutMs);
                    return values.Length > 0 ? (int?)values[0] : null;
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception) { return null; }
            }, token);
        }

        /// <summary>
        /// Drops a slave's cards, target and binding, saves, and clears its history when asked.
        /// </summary>
        public void RemoveSlave(PollTarget target, bool clearHistory)
        {
            SlaveBinding binding;
            if (target == null || !_bindings.TryGetValue(target, out binding)) return;
            foreach (var card in ChannelCards.Where(c => ReferenceEquals(c.Target, target)).ToList())
            {
                card.Dispose();
                ChannelCards.Remove(card);
            }
            target.PropertyChanged -= Target_PropertyChanged;
            _targets.Remove(target);
            _bindings.Remove(target);
            _store.Bindings.Remove(binding);
            SaveStore();
            if (clearHistory) History.Clear(null, null, binding.SlaveAddress, null, null);
            Log("SYS", string.Format("已删除从机 {0}{1}", binding.SlaveAddress, clearHistory ? ", 并清空其历史记录" : ""));
            RestartPollingIfRunning();
        }

        private PollTarget AddTarget(SlaveBinding binding)
        {
            var target = new PollTarget { SlaveText = binding.SlaveAddressText, Profile = binding.Profile };
            target.MarkSlaveTextAccepted();
            target.PropertyChanged += Target_PropertyChanged;
            _targets.Add(target);
            _bindings[target] = binding;
            foreach (byte channel in ChannelsOf(binding))
                ChannelCards.Add(new ChannelCardViewModel(target, channel) { ShowDeviceTypeName = ShowDeviceTypeName });
            return target;
        }

        /// <summary>
        /// The bound channels, or channel 0 alone when the profile has none.
        /// </summary>
        private static IList<byte> ChannelsOf(SlaveBinding binding)
        {
            if (binding.Profile == null || binding.Profile.ChannelCount == 0 || binding.Channels.Count == 0)
                return new List<byte> { 0 };
            return binding.Channels.ToList();
        }

        private PollTarget FindTarget(byte address)
        {
            return _targets.FirstOrDefault(t => _bindings[t].SlaveAddress == address);
        }

        /// <summary>
        /// A card's edited slave text is taken when it parses to an address no other binding uses
        /// and polling is stopped, and the card's test parameters move with it; otherwise the text
        /// goes back to the last accepted one.
        /// </summary>
        private void Target_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var target = sender as PollTarget;
            if (e.PropertyName != "SlaveText" || target == null || target.SlaveText == target.LastAcceptedSlaveText) return;
            var binding = _bindings[target];
            byte address;
            string reason = null;
            if (!PollTarget.TryParseSlaveAddress(target.SlaveText, out address)) reason = "地址无效, 请输入 1~255";
            else if (IsPolling) reason = "轮询运行中不可修改从站地址";
            else if (_store.Bindings.Any(b => b != binding && b.SlaveAddress == address)) reason = string.Format("地址 {0} 已被占用", address);
            if (reason != null)
            {
                string text = target.SlaveText;
                target.SlaveText = target.LastAcceptedSlaveText;
                Log("ERR", string.Format("从站地址「{0}」未修改: {1}", text, reason));
                return;
            }
            string shown = address.ToString(CultureInfo.InvariantCulture);
            // Another form of the address is shown as the program writes it; that change comes
            // back here and is taken then.
            if (target.SlaveText != shown)
            {
                target.SlaveText = shown;
                return;
            }
            byte old = binding.SlaveAddress;
            binding.SlaveAddress = address;
            target.MarkSlaveTextAccepted();
            foreach (var setting in _store.CardSettings.Where(s => s != null && s.SlaveAddress == old)) setting.SlaveAddress = address;
            SaveStore();
            Log("SYS", string.Format("从站地址 {0} → {1}", old, address));
        }

        public bool ShowDeviceTypeName
        {
            get { return _settings.ShowDeviceTypeName; }
            set
            {
                if (_settings.ShowDeviceTypeName == value) return;
                _settings.ShowDeviceTypeName = value;
                foreach (var card in ChannelCards) card.ShowDeviceTypeName = value;
                SaveSettings();
                Notify("ShowDeviceTypeName");
            }
        }

        #endregion

        #region 设备类型

        public ObservableCollection<DeviceProfile> Profiles { get { return _store.Profiles; } }

        public event EventHandler CurrentProfileChanged;

        public DeviceProfile CurrentProfile
        {
            get { return _currentProfile; }
            set
            {
                if (ReferenceEquals(_currentProfile, value)) return;
                _currentProfile = value;
                Notify("CurrentProfile");
                Notify("RegisterCountText");
                var h = CurrentProfileChanged;
                if (h != null) h(this, EventArgs.Empty);
            }
        }

        public string RegisterCountText
        {
            get { return (_currentProfile == null ? 0 : _currentProfile.Registers.Count).ToString(CultureInfo.InvariantCulture); }
        }

        /// <summary>
        /// Writes device-types.json, lets every slave refresh what it derives from its profile and
        /// restarts a running poll, so what was saved is what is polled.
        /// </summary>
        public void SaveProfiles()
        {
            SaveStore();
            foreach (var target in _targets) target.RefreshDerivedColumns();
            RestartPollingIfRunning();
        }

        /// <summary>
        /// Re-reads device-types.json into Profiles, gives bindings and slaves their profile
        /// again by id and restarts a running poll.
        /// </summary>
        public void ReloadProfiles()
        {
            DeviceTypeStore loaded;
            try { loaded = _storage.LoadDeviceTypes(); }
            catch (Exception ex)
            {
                Log("ERR", "重新加载设备类型失败: " + ex.Message);
                return;
            }
            string currentId = _currentProfile == null ? null : _currentProfile.ProfileId;
            Profiles.Clear();
            foreach (var profile in loaded.Profiles) Profiles.Add(profile);
            foreach (var target in _targets)
            {
                var binding = _bindings[target];
                binding.Profile = FindProfile(binding.ProfileId);
                target.Profile = binding.Profile;
            }
            CurrentProfile = FindProfile(currentId) ?? Profiles.FirstOrDefault();
            Log("SYS", "设备类型已重新加载");
            RestartPollingIfRunning();
        }

        /// <summary>
        /// The segment values last sent from one card for one command, or null when none were.
        /// </summary>
        public ObservableCollection<CardSegmentSetting> GetCardCommandSettings(byte slave, string profileId, byte channel, string commandName)
        {
            var setting = FindCardSetting(slave, profileId, channel, commandName);
            return setting == null ? null : setting.Segments;
        }

        /// <summary>
        /// Stores one segment value as last sent from a card, creating what is missing, and saves.
        /// </summary>
        public void SetCardCommandSegment(byte slave, string profileId, byte channel, string commandName, string segmentName, int value)
        {
            var setting = FindCardSetting(slave, profileId, channel, commandName);
            if (setting == null)
            {
                setting = new CardCommandSetting { SlaveAddress = slave, ProfileId = profileId, Channel = channel, CommandName = commandName };
                _store.CardSettings.Add(setting);
            }
            var segment = setting.Segments.FirstOrDefault(s => s != null && s.SegmentName == segmentName);
            if (segment == null)
            {
                segment = new CardSegmentSetting { SegmentName = segmentName };
                setting.Segments.Add(segment);
            }
            segment.FieldValue = value;
            SaveStore();
        }

        private CardCommandSetting FindCardSetting(byte slave, string profileId, byte channel, string commandName)
        {
            return _store.CardSettings.FirstOrDefault(s => s != null && s.SlaveAddress == slave && s.ProfileId == profileId
                && s.Channel == channel && s.CommandName == commandName);
        }

        private DeviceProfile FindProfile(string profileId)
        {
            return profileId == null ? null : Profiles.FirstOrDefault(p => p != null && p.ProfileId == profileId);
        }

        #endregion

        public RelayCommand HelpCommand { get; private set; }
        public event Action HelpDialogRequested;

        /// <summary>
        /// Called when the main window closes: stops the auto test and polling, closes the port,
        /// writes the last history and saves the settings.
        /// </summary>
        public void Shutdown()
        {
            StopAutoTest();
            _engine.Dispose();
            Service.Dispose();
            History.Dispose();
            SaveSettings();
        }

        private void SaveStore()
        {
            try { _storage.SaveDeviceTypes(_store); }
            catch (Exception ex) { Log("ERR", "保存设备类型库失败: " + ex.Message); }
        }

        private void SaveSettings()
        {
            try { _storage.SaveSettings(_settings); }
            catch (Exception ex) { Log("ERR", "保存系统设置失败: " + ex.Message); }
        }

        /// <summary>
        /// Runs inline on the captured context or when there is none; otherwise posts.
        /// </summary>
        private void RunOnContext(Action action)
        {
            if (_syncContext == null || SynchronizationContext.Current == _syncContext) action();
            else _syncContext.Post(state => action(), null);
        }

        public void OnPropertyChanged(string propertyName)
        {
            Notify(propertyName);
        }

        private void Notify(string propertyName)
        {
            RunOnContext(() =>
            {
                var h = PropertyChanged;
                if (h != null) h(this, new PropertyChangedEventArgs(propertyName));
            });
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
