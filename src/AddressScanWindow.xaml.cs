/*
 * Probes a range of slave addresses on a background task, then lets the operator confirm one
 * address by reading its type register and run that device's predefined commands through the
 * shared ModbusRtuService. The scan fills Results row by row through the dispatcher. When it ends,
 * online rows are folded into _validAddressSet, which feeds the address combo. Confirming resolves
 * a DeviceProfile from the per-window cache, the type code or a manual dialog, then builds a local
 * PollTarget whose results back the return-value grid. The flags _isScanning, _isProbing and
 * _isCommandExecuting, together with the view model's IsBusy, keep the three operations from
 * overlapping, and any edit of the address text discards the confirmed device.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using InsulationResistanceOnlineMonitor.Communication;
using InsulationResistanceOnlineMonitor.ViewModels;

namespace InsulationResistanceOnlineMonitor
{
    /// <summary>
    /// 绝缘电阻设备地址扫描窗口。
    ///
    /// 定位: 绝缘电阻测试设备的附属功能窗口（而非技术参数配置模块），
    /// 单次打开仅配置单台设备。输入从站地址后必须先点击「确定」，
    /// 确认可读取设备类型后，才允许执行读取状态 / 写入 / 测试 / 修改从站地址等指令。
    ///
    /// 地址扫描: 在后台线程中逐地址调用 ProbeSlaveExists 探测从站是否在线，
    /// UI 通过 _dispatcher.BeginInvoke 更新；可通过取消按钮或关闭窗口中止。
    ///
    /// 所有通信都经由 MainViewModel.Service（ModbusRtuService）进行。
    /// </summary>
    public partial class AddressScanWindow : Window, System.ComponentModel.INotifyPropertyChanged
    {
        // 型号查询固定参数 (起始地址 255、读 1 个寄存器、超时 1000ms)
        private const ushort TypeRegisterAddress = 255;
        /// <summary>
        /// ScanButton_Click reuses this value as the timeout for each scan probe, so changing it
        /// affects both the type query and every address probed during a scan.
        /// </summary>
        private const int TypeQueryTimeoutMs = 1000;

        /// <summary>
        /// Supplies the service, the profiles, ShowDeviceTypeName, and the shared IsBusy and
        /// IsPolling flags that are checked before any bus traffic.
        /// </summary>
        private readonly MainViewModel _viewModel;
        private readonly ModbusRtuService _service;
        /// <summary>
        /// Taken from the application so that RunScan, which runs off the UI thread, can post row
        /// and progress updates back to the UI thread.
        /// </summary>
        private readonly Dispatcher _dispatcher;

        /// <summary>
        /// Exists only while a scan runs; FinishScan or OnClosing disposes it and sets it back to
        /// null.
        /// </summary>
        private CancellationTokenSource? _cts;
        private bool _isScanning;
        /// <summary>
        /// Holds the profiles of addresses confirmed in this window. A hit lets 「确定」 skip the type
        /// query. Only non-null profiles are stored, and MigrateConfirmedAddress moves an entry
        /// when a slave address is rewritten.
        /// </summary>
        private readonly Dictionary<byte, DeviceProfile> _deviceTypes = new Dictionary<byte, DeviceProfile>();
        /// <summary>
        /// Source of the address combo's items. It is rebuilt from the scan rows when a scan ends
        /// and extended by confirmations; ValidAddresses is its sorted mirror.
        /// </summary>
        private readonly HashSet<byte> _validAddressSet = new HashSet<byte>();

        // 「确定」型号查询进行中标志。扫描 / 执行 / 探测 任意一方进行中时,
        // UpdateButtons 会禁用操作按钮。
        private bool _isProbing;
        /// <summary>
        /// Set by ExecuteCommand_Click around the bus call and always cleared in that method's
        /// finally block.
        /// </summary>
        private bool _isCommandExecuting;

        // 为 true 时改写地址文本不会清空当前配置。
        private bool _suppressAddressReset;
        /// <summary>
        /// Created fresh by ApplyConfirmedConfiguration and null whenever no usable device is
        /// confirmed. Because CanExecuteSelectedCommand requires it, a null value disables
        /// execution.
        /// </summary>
        private PollTarget? _configTarget;
        /// <summary>
        /// Can hold an address while _confirmedProfile is null, which happens when the device
        /// answered but no profile matches its type.
        /// </summary>
        private byte? _confirmedAddress;
        private DeviceProfile? _confirmedProfile;
        /// <summary>
        /// RunScan reads this list on the worker thread by index, so its rows must stay in address
        /// order and must not be replaced while a scan runs.
        /// </summary>
        private ObservableCollection<ScanResultItem> _results;
        private bool _isConfigVisible;
        /// <summary>
        /// 0 when the confirmed profile has no channels; otherwise a value from 1 to ChannelCount.
        /// </summary>
        private byte _selectedChannel;
        private CommandDefinition? _selectedCommand;
        private string _startAddressText = "1";
        private string _endAddressText = "255";
        private string _configSlaveAddressText = "";
        private string _confirmedTypeText = "";
        private string _commandWriteValueText = "";
        private string _executionStatusText = "就绪";
        private Brush _executionStatusBrush = Brushes.Gray;

        public ObservableCollection<ScanResultItem> Results
        {
            get => _results;
            private set
            {
                _results = value;
                // The result grid has no ItemsSource binding in the XAML, so the setter assigns
                // the new collection to it directly.
                ResultGrid.ItemsSource = _results;
            }
        }

        /// <summary>
        /// Sorted copy of _validAddressSet bound to the editable slave-address combo; only
        /// RefreshValidAddresses changes its contents.
        /// </summary>
        public ObservableCollection<byte> ValidAddresses { get; private set; }

        // 扫描地址范围输入框绑定
        public string StartAddressText { get => _startAddressText; set => _startAddressText = value; }
        /// <summary>
        /// These two raise no change notification; they are read only when 扫描 is clicked, and
        /// TryParseAddress parses them.
        /// </summary>
        public string EndAddressText { get => _endAddressText; set => _endAddressText = value; }
        /// <summary>
        /// Holds 1 to ChannelCount of the confirmed profile; when it is empty,
        /// HasIndependentChannels is false and the channel row is hidden.
        /// </summary>
        public ObservableCollection<byte> AvailableChannels { get; private set; }
        public ObservableCollection<CommandDefinition> AvailableCommands { get; private set; }
        /// <summary>
        /// Rebuilt for each selected command, and only filled for BitField write mode;
        /// TryBuildWriteValue reads the selections from here.
        /// </summary>
        public ObservableCollection<PollTarget.BitFieldSelection> CommandBitFieldSelections { get; private set; }
        /// <summary>
        /// Filtered view of _configTarget's result fields: fields for channel 0 plus fields for the
        /// selected channel.
        /// </summary>
        public ObservableCollection<ResultField> ReturnValues { get; private set; }

        /// <summary>地址配置框文本（唯一从站地址输入框）。编辑即表示重新选定设备，
        /// 除内部迁移/刷新外，改写都会清空通道/指令/结果并重新禁用操作区，
        /// 保证指令一定只作用于刚输入并确认的那台设备。</summary>
        public string ConfigSlaveAddressText
        {
            get => _configSlaveAddressText;
            set
            {
                // Trimming before the comparison means " 5 " and "5" count as the same text, so
                // whitespace-only edits keep the confirmed device.
                string normalized = (value ?? string.Empty).Trim();
                if (_configSlaveAddressText == normalized)
                {
                    return;
                }

                _configSlaveAddressText = normalized;
                Notify(nameof(ConfigSlaveAddressText));
                // MigrateConfirmedAddress and RefreshValidAddresses set _suppressAddressReset
                // while they change the text for internal reasons, so the confirmed device
                // survives; any other change clears it.
                if (!_suppressAddressReset)
                {
                    ClearConfiguration();
                }
            }
        }

        /// <summary>独立设备配置区。确认成功前隐藏，避免通道/指令仍属于上一台设备。</summary>
        public bool IsConfigVisible
        {
            get => _isConfigVisible;
            private set
            {
                if (_isConfigVisible == value)
                {
                    return;
                }

                _isConfigVisible = value;
                Notify(nameof(IsConfigVisible));
            }
        }

        public string ConfirmedTypeText
        {
            get => _confirmedTypeText;
            private set
            {
                if (_confirmedTypeText == value)
                {
                    return;
                }

                _confirmedTypeText = value ?? string.Empty;
                Notify(nameof(ConfirmedTypeText));
            }
        }

        /// <summary>
        /// This property has no change notification of its own, so every place that changes
        /// AvailableChannels calls Notify(nameof(HasIndependentChannels)) to keep the channel row's
        /// visibility in step.
        /// </summary>
        public bool HasIndependentChannels => AvailableChannels != null && AvailableChannels.Count > 0;

        public byte SelectedChannel
        {
            get => _selectedChannel;
            set
            {
                if (_selectedChannel == value)
                {
                    return;
                }

                _selectedChannel = value;
                Notify(nameof(SelectedChannel));
                // Commands are filtered by channel, so a new channel rebuilds the list. Because
                // the setter returns early on an unchanged value, code that needs a refresh anyway
                // calls RefreshCommands itself.
                RefreshCommands();
            }
        }

        public CommandDefinition? SelectedCommand
        {
            get => _selectedCommand;
            set
            {
                if (_selectedCommand == value)
                {
                    return;
                }

                _selectedCommand = value;
                Notify(nameof(SelectedCommand));
                Notify(nameof(CanExecuteSelectedCommand));
                // Switching commands drops the previous write text, bit-field choices and status,
                // so a value typed for one register is not sent to another.
                CommandWriteValueText = string.Empty;
                RebuildCommandBitFieldSelections();
                RefreshReturnValues();
                ExecutionStatusText = value == null ? "请选择指令" : "就绪";
                ExecutionStatusBrush = Brushes.Gray;
            }
        }

        public string CommandWriteValueText
        {
            get => _commandWriteValueText;
            set
            {
                string normalized = value ?? string.Empty;
                if (_commandWriteValueText == normalized)
                {
                    return;
                }

                _commandWriteValueText = normalized;
                Notify(nameof(CommandWriteValueText));
            }
        }

        // 扫描 / 执行 / 探测 任意一方进行中时不可执行指令。
        public bool CanExecuteSelectedCommand =>
            _configTarget != null && _confirmedProfile != null &&
            SelectedCommand != null &&
            !_isScanning && !_isCommandExecuting && !_isProbing;

        /// <summary>扫描、执行或探测期间禁止修改地址输入。</summary>
        public bool IsAddressInputEnabled => !_isScanning && !_isCommandExecuting && !_isProbing;

        public string ExecutionStatusText
        {
            get => _executionStatusText;
            private set
            {
                // Unlike the other setters, this one has no equality check, so assigning the same
                // text still raises a change notification.
                _executionStatusText = value ?? string.Empty;
                Notify(nameof(ExecutionStatusText));
            }
        }

        public Brush ExecutionStatusBrush
        {
            get => _executionStatusBrush;
            private set
            {
                _executionStatusBrush = value ?? Brushes.Gray;
                Notify(nameof(ExecutionStatusBrush));
            }
        }

        public AddressScanWindow(MainViewModel viewModel)
        {
            InitializeComponent();
            _viewModel = viewModel;
            _service = viewModel.Service;
            _dispatcher = Application.Current.Dispatcher;
            // Every collection is created before DataContext is set and before ClearConfiguration
            // runs, because that method clears them and would fail on null.
            Results = new ObservableCollection<ScanResultItem>();
            ValidAddresses = new ObservableCollection<byte>();
            AvailableChannels = new ObservableCollection<byte>();
            AvailableCommands = new ObservableCollection<CommandDefinition>();
            CommandBitFieldSelections = new ObservableCollection<PollTarget.BitFieldSelection>();
            ReturnValues = new ObservableCollection<ResultField>();
            // The window is its own binding source, so the XAML bindings resolve to the properties
            // declared here.
            DataContext = this;
            // When type names are not to be shown, the whole type text block is hidden.
            ConfirmedTypeBlock.Visibility = _viewModel.ShowDeviceTypeName ? Visibility.Visible : Visibility.Collapsed;
            ClearConfiguration();
            UpdateButtons();
        }

        private void ClearConfiguration()
        {
            // The three fields are cleared together because ExecuteCommand_Click and
            // CanExecuteSelectedCommand require all of them.
            _confirmedAddress = null;
            _confirmedProfile = null;
            _configTarget = null;

            ConfirmedTypeText = string.Empty;
            IsConfigVisible = false;
            AvailableChannels.Clear();
            AvailableCommands.Clear();
            SelectedCommand = null;
            CommandBitFieldSelections.Clear();
            ReturnValues.Clear();
            Notify(nameof(HasIndependentChannels));
            Notify(nameof(CanExecuteSelectedCommand));

            ExecutionStatusText = "请输入从站地址并点击「确定」";
            ExecutionStatusBrush = Brushes.Gray;
            UpdateButtons();
        }

        private void ApplyConfirmedConfiguration(byte address, DeviceProfile profile)
        {
            // Captured before anything changes so a re-confirm keeps the operator's channel when
            // the new profile still has it. For example, previous 3 with 4 channels keeps 3, while
            // previous 3 with 2 channels falls back to 1.
            byte previousChannel = SelectedChannel;
            _confirmedAddress = address;
            _confirmedProfile = profile;
            _configTarget = new PollTarget
            {
                SlaveText = address.ToString(CultureInfo.InvariantCulture),
                Profile = profile,
            };
            // The new target starts with no results, so the return-value grid is empty for the
            // newly confirmed device.
            _configTarget.ClearResults();

            AvailableChannels.Clear();
            AvailableCommands.Clear();
            // Reset before the new channels are added, so RefreshCommands cannot keep a command
            // object from the previous device as the selection.
            SelectedCommand = null;
            CommandBitFieldSelections.Clear();
            ReturnValues.Clear();

            int channelCount = profile.ChannelCount;
            for (int channel = 1; channel <= channelCount; channel++)
            {
                AvailableChannels.Add((byte)channel);
            }

            if (channelCount > 0)
            {
                SelectedChannel = previousChannel >= 1 && previousChannel <= channelCount
                    ? previousChannel
                    : (byte)1;
            }
            else
            {
                // 0 means no channel, so RefreshCommands and RefreshReturnValues keep only
                // channel-0 entries.
                SelectedChannel = 0;
            }

            ConfirmedTypeText = _viewModel.ShowDeviceTypeName
                ? "设备类型: " + profile.DisplayName
                : string.Empty;
            IsConfigVisible = true;

            Notify(nameof(HasIndependentChannels));
            // Called explicitly because the SelectedChannel setter refreshes only on a change, for
            // example when re-confirming leaves channel 1 selected.
            RefreshCommands();
            ExecutionStatusText = "就绪";
            ExecutionStatusBrush = Brushes.Gray;
            Notify(nameof(CanExecuteSelectedCommand));
            UpdateButtons();
        }

        private void RefreshCommands()
        {
            if (AvailableCommands == null)
            {
                return;
            }

            CommandDefinition? previous = SelectedCommand;
            AvailableCommands.Clear();
            if (_confirmedProfile?.PredefinedCommands != null)
            {
                foreach (CommandDefinition? definition in _confirmedProfile.PredefinedCommands)
                {
                    if (definition == null)
                    {
                        continue;
                    }

                    // Channel 0 marks a command common to all channels, which is always listed.
                    // With channel 2 selected, commands for channel 0 and channel 2 are kept and
                    // commands for channels 1 and 3 are dropped. Without channels, only channel-0
                    // commands remain.
                    bool include = definition.Channel == 0 ||
                        (HasIndependentChannels && definition.Channel == SelectedChannel);
                    if (include)
                    {
                        AvailableCommands.Add(definition);
                    }
                }
            }

            // Keeps the previous selection if the same instance is still offered, otherwise the
            // first command, otherwise null. When the previous selection is kept, the setter
            // returns early, so the next line applies the new channel filter to the return values.
            SelectedCommand = previous != null && AvailableCommands.Contains(previous)
                ? previous
                : AvailableCommands.Count > 0 ? AvailableCommands[0] : null;
            RefreshReturnValues();
            Notify(nameof(CanExecuteSelectedCommand));
            UpdateButtons();
        }

        private void RebuildCommandBitFieldSelections()
        {
            if (CommandBitFieldSelections == null)
            {
                return;
            }

            CommandBitFieldSelections.Clear();
            // Only BitField commands with segments get selection entries; for any other command
            // the list stays empty.
            if (SelectedCommand == null ||
                SelectedCommand.WriteMode != WriteDataMode.MaskBits ||
                SelectedCommand.BitFieldSegments == null)
            {
                return;
            }

            foreach (BitFieldSegment segment in SelectedCommand.BitFieldSegments)
            {
                // Creates one selection per segment, in the order the command defines them.
                CommandBitFieldSelections.Add(new PollTarget.BitFieldSelection(segment));
            }
        }

        private void RefreshReturnValues()
        {
            if (ReturnValues == null)
            {
                return;
            }

            ReturnValues.Clear();
            // Before a device is confirmed there are no results to show.
            if (_configTarget == null)
            {
                return;
            }

            bool independentChannels = HasIndependentChannels;
            byte selectedChannel = SelectedChannel;
            foreach (ResultGroup? group in _configTarget.Results)
            {
                if (group?.Fields == null)
                {
                    continue;
                }

                foreach (ResultField? field in group.Fields)
                {
                    if (field == null)
                    {
                        continue;
                    }

                    // Uses the same channel filter as RefreshCommands: channel-0 fields always
                    // appear, and per-channel fields appear only for the selected channel.
                    if (field.Channel == 0 ||
                        (independentChannels && field.Channel == selectedChannel))
                    {
                        ReturnValues.Add(field);
                    }
                }
            }
        }

        /// <summary>集中维护扫描 / 取消 / 确定按钮的 IsEnabled 状态。</summary>
        private void UpdateButtons()
        {
            // Any of the three operations blocks scanning and confirming. Cancel is enabled only
            // during a scan, because it can only cancel scans.
            bool busy = _isScanning || _isCommandExecuting || _isProbing;
            if (ScanButton != null)
            {
                ScanButton.IsEnabled = !busy;
            }

            if (CancelButton != null)
            {
                CancelButton.IsEnabled = _isScanning;
            }

            if (ConfirmButton != null)
            {
                ConfirmButton.IsEnabled = !busy;
            }

            // These computed properties have no setters, so their bindings are refreshed here
            // after a flag changes.
            Notify(nameof(CanExecuteSelectedCommand));
            Notify(nameof(IsAddressInputEnabled));
        }

        /// <summary>
        /// 无法自动识别设备类型时弹出 ChannelSelectionDialog 供用户手动选择，
        /// 仅在 ShowDeviceTypeName 为 true 时调用。
        /// </summary>
        private bool TryPickDeviceType(byte address, out DeviceProfile? profile)
        {
            profile = null;
            // Returns false when the dialog is dismissed or no profile is chosen, leaving profile
            // null.
            var dialog = new ChannelSelectionDialog(address, _viewModel.Profiles, _viewModel.ShowDeviceTypeName, false)
            {
                Owner = this,
            };
            if (dialog.ShowDialog() != true || dialog.SelectedProfile == null)
            {
                return false;
            }

            profile = dialog.SelectedProfile;
            return true;
        }

        /// <summary>
        /// 点击「确定」: 查询并确认该地址的设备类型。成功才显示独立设备区；
        /// 无响应时清空旧配置。
        /// </summary>
        private async void ConfirmButton_Click(object sender, RoutedEventArgs e)
        {
            // The handler is async void, so this guard stops a second click from starting another
            // type query while an operation is still awaiting.
            if (_isScanning || _isProbing || _isCommandExecuting)
            {
                return;
            }

            if (!TryParseAddress(ConfigSlaveAddressText, out byte address))
            {
                MessageBox.Show(this, "从站地址无效，请输入 1~255。", "参数错误",
                    MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }

            // The service is shared with the main window, and the port can only be opened there.
            if (!_service.IsOpen)
            {
                MessageBox.Show(this, "请先在主界面打开串口。", "串口未打开",
                    MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }

            // IsBusy is shared with the view model's other manual operations. It is taken here for
            // the type query and released in finally.
            if (_viewModel.IsBusy)
            {
                MessageBox.Show(this, "另一项手动操作正在执行，请稍后重试。", "执行条件未满足",
                    MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }

            _isProbing = true;
            _viewModel.IsBusy = true;
            UpdateButtons();
            ExecutionStatusText = $"正在匹配地址 {address} 的设备类型...";
            ExecutionStatusBrush = Brushes.Gray;
            try
            {
                int identifierCode = 0;
                // A cache hit skips the bus query entirely; cached profiles are never null.
                if (!_deviceTypes.TryGetValue(address, out var profile))
                {
                    int? code = await QueryDeviceTypeAsync(address);
                    if (code == null)
                    {
                        // When no type code comes back, the address can still be configured only
                        // if type names are shown and the operator picks a profile; otherwise it
                        // is treated as having no device.
                        if (!_viewModel.ShowDeviceTypeName || !TryPickDeviceType(address, out profile))
                        {
                            ClearConfiguration();
                            ExecutionStatusText = $"地址 {address} 无效(无响应)";
                            ExecutionStatusBrush = Brushes.Firebrick;
                            MessageBox.Show(this, $"地址 {address} 无效: 设备无响应。", "地址无效",
                                MessageBoxButton.OK, MessageBoxImage.Exclamation);
                            return;
                        }
                    }
                    else
                    {
                        identifierCode = code.Value;
                        // A null result means no profile exists for that code, and the next block
                        // handles that case.
                        profile = DeviceTypeCodeResolver.ResolveProfile(_viewModel.Profiles, identifierCode);
                    }
                }

                if (profile == null)
                {
                    // The device answered but has no profile. The address is still recorded as
                    // valid and _confirmedAddress is set, but _configTarget stays null and the
                    // configuration area is hidden, so no command can run. An empty type name from
                    // GetTypeName yields 未知设备; a non-empty name yields 设备错误.
                    if (!_viewModel.ShowDeviceTypeName || !TryPickDeviceType(address, out profile))
                    {
                        string typeName = DeviceTypeCodeResolver.GetTypeName(identifierCode);
                        _confirmedAddress = address;
                        _confirmedProfile = null;
                        _configTarget = null;
                        IsConfigVisible = false;
                        ConfirmedTypeText = string.IsNullOrEmpty(typeName) ? "未知设备" : "设备错误";
                        ExecutionStatusText = string.IsNullOrEmpty(typeName)
                            ? "地址有效，但设备类型无法识别"
                            : "地址有效，但设备类型配置缺失";
                        ExecutionStatusBrush = Brushes.DarkGoldenrod;
                        AddValidAddress(address);
                        Notify(nameof(CanExecuteSelectedCommand));
                        UpdateButtons();
                        return;
                    }
                }

                // Reached only with a non-null profile; caching it lets later confirmations of the
                // same address skip the query.
                _deviceTypes[address] = profile;
                AddValidAddress(address);
                ApplyConfirmedConfiguration(address, profile);
                // Replaces the 就绪 status that ApplyConfirmedConfiguration wrote just before.
                ExecutionStatusText = $"地址 {address} 已确认";
                ExecutionStatusBrush = Brushes.SeaGreen;
            }
            catch (TimeoutException)
            {
                ClearConfiguration();
                ExecutionStatusText = $"地址 {address} 离线(超时)";
                ExecutionStatusBrush = Brushes.Firebrick;
                MessageBox.Show(this, $"地址 {address} 无效: 设备无响应。", "地址无效",
                    MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
            catch (Exception ex)
            {
                ClearConfiguration();
                ExecutionStatusText = $"查询失败: {ex.Message}";
                ExecutionStatusBrush = Brushes.Firebrick;
            }
            finally
            {
                // Runs even after the early returns inside the try block, so the local and shared
                // busy flags are always released.
                _isProbing = false;
                _viewModel.IsBusy = false;
                UpdateButtons();
            }
        }

        /// <summary>
        /// 后台线程读取保持寄存器 255 的 1 个寄存器 (超时 1000ms) 作为设备类型码。
        /// 无响应或出错时返回 null。
        /// </summary>
        private async Task<int?> QueryDeviceTypeAsync(byte address)
        {
            try
            {
                // Runs the blocking read off the UI thread, using the fixed 1000 ms timeout
                // because no profile timeout is known yet.
                ushort[] values = await Task.Run(
                    () => _service.ReadHoldingRegisters(address, TypeRegisterAddress, 1,
                        CancellationToken.None, TypeQueryTimeoutMs));
                if (values == null || values.Length == 0)
                {
                    return null;
                }

                // The first register's raw value becomes the type code; for example, 0x0102
                // becomes 258.
                return values[0];
            }
            catch
            {
                // Every failure, including a timeout, becomes null, and the caller treats null as
                // no response.
                return null;
            }
        }

        private async void ExecuteCommand_Click(object sender, RoutedEventArgs e)
        {
            if (_isCommandExecuting || _isProbing)
            {
                return;
            }

            if (!_confirmedAddress.HasValue || _confirmedProfile == null || _configTarget == null)
            {
                MessageBox.Show(this, "请先输入从站地址并点击「确定」。", "地址未确认",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            CommandDefinition? command = SelectedCommand;
            if (command == null)
            {
                MessageBox.Show(this, "请选择要执行的指令。", "未选择指令",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (!_service.IsOpen)
            {
                MessageBox.Show(this, "请先在主界面打开串口。", "执行条件未满足",
                    MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }

            if (_isScanning)
            {
                MessageBox.Show(this, "地址扫描进行中，请等待扫描完成或先取消扫描。", "执行条件未满足",
                    MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }

            if (_viewModel.IsBusy)
            {
                MessageBox.Show(this, "另一项手动操作正在执行，请稍后重试。", "执行条件未满足",
                    MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }

            // Only the address-change command is refused while polling runs; other commands can
            // run alongside polling.
            if (command.SpecialType == SpecialCommandType.ModifySlaveAddress && _viewModel.IsPolling)
            {
                MessageBox.Show(this, "轮询运行中不可执行「修改从站地址」，请先停止轮询。", "执行条件未满足",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The confirmed state is copied into locals before the first await. An address change
            // replaces _configTarget through MigrateConfirmedAddress, and the catch blocks must
            // still update the target the command actually ran against.
            byte address = _confirmedAddress.Value;
            DeviceProfile profile = _confirmedProfile;
            PollTarget target = _configTarget;
            _isCommandExecuting = true;
            _viewModel.IsBusy = true;
            UpdateButtons();
            ExecutionStatusText = $"正在执行「{command.Name}」...";
            ExecutionStatusBrush = Brushes.Gray;
            try
            {
                // Function code 0x06 (Modbus write single register) takes the write path; every
                // other code takes the read path.
                if (command.FunctionCode == 0x06)
                {
                    await ExecuteWriteAsync(target, address, profile, command);
                }
                else
                {
                    await ExecuteReadAsync(target, address, profile, command);
                }
            }
            catch (TimeoutException tex)
            {
                // Timeouts and serial I/O errors mark the device offline. A Modbus exception
                // response means the slave answered, so it and other errors leave the device
                // marked online.
                target.IsOnline = false;
                ExecutionStatusText = $"失败: 从站无响应({tex.Message})";
                ExecutionStatusBrush = Brushes.Firebrick;
            }
            catch (ModbusException mex)
            {
                target.IsOnline = true;
                ExecutionStatusText = $"失败: 从站返回异常响应({mex.Message})";
                ExecutionStatusBrush = Brushes.Firebrick;
            }
            catch (System.IO.IOException ioex)
            {
                target.IsOnline = false;
                ExecutionStatusText = $"失败: 串口通信异常({ioex.Message})";
                ExecutionStatusBrush = Brushes.Firebrick;
            }
            catch (Exception ex)
            {
                target.IsOnline = true;
                ExecutionStatusText = $"失败: {ex.Message}";
                ExecutionStatusBrush = Brushes.Firebrick;
            }
            finally
            {
                _isCommandExecuting = false;
                _viewModel.IsBusy = false;
                UpdateButtons();
            }
        }

        private async Task ExecuteReadAsync(PollTarget target, byte address, DeviceProfile profile,
            CommandDefinition command)
        {
            byte functionCode = command.FunctionCode;
            ushort startAddress = command.StartAddress;
            // A register count of 0 is raised to 1, so the read always requests at least one
            // register.
            ushort count = command.RegisterCount < 1 ? (ushort)1 : command.RegisterCount;
            int timeout = profile.ReadTimeoutMs;

            // Code 0x04 reads input registers; every other code, including 0x03, reads holding
            // registers.
            ushort[] values = await Task.Run(() => functionCode == 0x04
                ? _service.ReadInputRegisters(address, startAddress, count, CancellationToken.None, timeout)
                : _service.ReadHoldingRegisters(address, startAddress, count, CancellationToken.None, timeout));

            // The lookup maps register keys to definitions for this address and profile; it is
            // used both to build the fields and to update the raw-value cache.
            Dictionary<RegisterKey, RegisterDefinition> lookup = ResultInterpreter.BuildRegisterLookup(address, profile);
            var group = new ResultGroup
            {
                CommandName = command.Name,
                FunctionCode = functionCode,
                StartAddress = startAddress,
                RegisterCount = count,
                Fields = ResultInterpreter.BuildResultFields(address, functionCode, startAddress, values, lookup),
            };

            ApplyResultGroup(target, address, group, values, lookup);
            ExecutionStatusText = "执行成功";
            ExecutionStatusBrush = Brushes.SeaGreen;
            // The device is marked online only after the results have been applied.
            target.IsOnline = true;
        }

        private async Task ExecuteWriteAsync(PollTarget target, byte address, DeviceProfile profile,
            CommandDefinition command)
        {
            // Builds a single 16-bit value from the write text or the bit-field selections. On
            // failure only the status is set, and nothing is sent on the bus.
            if (!ResultInterpreter.TryBuildWriteValue(
                command, CommandWriteValueText, CommandBitFieldSelections,
                out ushort writeValue, out string error))
            {
                ExecutionStatusText = $"失败: {error}";
                ExecutionStatusBrush = Brushes.Firebrick;
                return;
            }

            if (command.SpecialType == SpecialCommandType.ModifySlaveAddress)
            {
                // Only the low byte of the built value is used as the new address; for example, a
                // value of 7 gives address 7.
                byte newAddress = (byte)writeValue;
                // A write to the same address is refused before any probe is sent.
                if (newAddress == address)
                {
                    ExecutionStatusText = $"已取消: 新地址({newAddress})与当前地址相同";
                    ExecutionStatusBrush = Brushes.Firebrick;
                    return;
                }

                int probeTimeout = profile.ReadTimeoutMs;
                // The new address is probed first. If a device answers there, the operator must
                // explicitly agree before a duplicate address is created.
                bool occupied = await Task.Run(() =>
                    _service.ProbeSlaveExists(newAddress, probeTimeout, CancellationToken.None));
                if (occupied)
                {
                    MessageBoxResult confirm = MessageBox.Show(this,
                        $"地址 {newAddress} 上已检测到设备响应。\n" +
                        "继续写入将导致总线上出现两个同地址从站。\n\n是否仍要修改?",
                        "地址冲突确认",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Warning);
                    if (confirm != MessageBoxResult.Yes)
                    {
                        ExecutionStatusText = $"已取消「{command.Name}」: 地址 {newAddress} 已被占用";
                        ExecutionStatusBrush = Brushes.Firebrick;
                        return;
                    }
                }

                int writeTimeout = profile.WriteTimeoutMs;
                // The write is sent to the old address, with newAddress passed as an extra
                // argument to WriteSingleRegister.
                await Task.Run(() => _service.WriteSingleRegister(
                    address, command.StartAddress, writeValue, CancellationToken.None, writeTimeout, newAddress));

                // After success, the cache, the valid set, the address box and the configuration
                // all move to the new address. No echo result group is built for this command.
                MigrateConfirmedAddress(address, newAddress, profile);
                ExecutionStatusText = $"成功: 从站地址 {address} → {newAddress}";
                ExecutionStatusBrush = Brushes.SeaGreen;
                return;
            }

            int timeout = profile.WriteTimeoutMs;
            // Test commands are sent through the view model's IssueTestCommandAsync rather than a
            // direct write. The Busy and ReadFailed outcomes stop here; every other outcome
            // continues to the echo step below.
            if (command.SpecialType == SpecialCommandType.Test)
            {
                TestIssueResult testIssue = await _viewModel.IssueTestCommandAsync(address, profile, command, writeValue);
                if (testIssue.Outcome == TestIssueOutcome.Busy)
                {
                    ExecutionStatusText = "正在测试中，请稍后再执行";
                    ExecutionStatusBrush = Brushes.Firebrick;
                    MessageBox.Show(this, "正在测试中，请稍后再执行", "测试进行中", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                if (testIssue.Outcome == TestIssueOutcome.ReadFailed)
                {
                    string reason = $"无法读取测试状态: {testIssue.Detail}";
                    ExecutionStatusText = $"失败: {reason}";
                    ExecutionStatusBrush = Brushes.Firebrick;
                    MessageBox.Show(this, reason, "读取状态失败", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
            }
            else
            {
                await Task.Run(() => _service.WriteSingleRegister(
                    address, command.StartAddress, writeValue, CancellationToken.None, timeout));
            }

            Dictionary<RegisterKey, RegisterDefinition> lookup = ResultInterpreter.BuildRegisterLookup(address, profile);
            // Nothing is read back. The written value is recorded as if the holding register
            // (0x03) at the command's start address held it, so the return-value grid shows what
            // was written.
            ushort[] echo = new[] { writeValue };
            var group = new ResultGroup
            {
                CommandName = command.Name,
                FunctionCode = 0x03,
                StartAddress = command.StartAddress,
                RegisterCount = 1,
                Fields = ResultInterpreter.BuildResultFields(address, 0x03, command.StartAddress, echo, lookup),
            };

            ApplyResultGroup(target, address, group, echo, lookup);
            ExecutionStatusText = "执行成功";
            ExecutionStatusBrush = Brushes.SeaGreen;
            target.IsOnline = true;
        }

        private void ApplyResultGroup(PollTarget target, byte address, ResultGroup group, ushort[] values,
            Dictionary<RegisterKey, RegisterDefinition> lookup)
        {
            if (target == null)
            {
                return;
            }

            // Order of steps: the raw-value cache first, then the result group, the timestamp and
            // the built-in judgments, and finally the filtered ReturnValues view.
            ResultInterpreter.UpdateRawValueCache(target, address,
                group.FunctionCode, group.StartAddress, values, lookup);
            target.UpsertResult(group);
            target.LastUpdatedText = DateTime.Now.ToString("HH:mm:ss");
            ResultInterpreter.ApplyBuiltInJudgments(target, address);
            RefreshReturnValues();
        }

        private void MigrateConfirmedAddress(byte oldAddress, byte newAddress, DeviceProfile profile)
        {
            // The old address's cache entry and valid-set membership move to the new address
            // before the combo list is rebuilt.
            _deviceTypes.Remove(oldAddress);
            _deviceTypes[newAddress] = profile;
            _validAddressSet.Remove(oldAddress);
            _validAddressSet.Add(newAddress);
            RefreshValidAddresses();
            // The suppression flag keeps the text change from clearing the configuration.
            // ApplyConfirmedConfiguration then builds a new target for the new address, starting
            // with empty results.
            _suppressAddressReset = true;
            ConfigSlaveAddressText = newAddress.ToString(CultureInfo.InvariantCulture);
            _suppressAddressReset = false;
            ApplyConfirmedConfiguration(newAddress, profile);
        }

        /// <summary>
        /// 选中结果表行时把该地址填入地址框，便于随后确定、执行操作。
        /// </summary>
        private void ResultGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Picking a row whose address differs from the current text discards the confirmed
            // device through the ConfigSlaveAddressText setter, so 确定 must be pressed again.
            if (ResultGrid.SelectedItem is ScanResultItem item)
            {
                ConfigSlaveAddressText = item.AddressText;
            }
        }

        /// <summary>
        /// 点击「扫描」: 校验输入，生成结果集，启动后台任务。
        /// 每次启动前清除之前的所有扫描记录。
        /// </summary>
        private void ScanButton_Click(object sender, RoutedEventArgs e)
        {
            if (_isScanning || _isProbing)
            {
                return;
            }

            if (_viewModel.IsPolling)
            {
                MessageBox.Show("轮询运行中不可扫描地址，请先停止轮询", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (!TryParseAddress(StartAddressText, out byte startAddr))
            {
                MessageBox.Show("起始地址无效, 请输入 1~255", "参数错误",
                    MessageBoxButton.OK, MessageBoxImage.Exclamation);
                StartAddrBox.Focus();
                return;
            }

            if (!TryParseAddress(EndAddressText, out byte endAddr))
            {
                MessageBox.Show("结束地址无效, 请输入 1~255", "参数错误",
                    MessageBoxButton.OK, MessageBoxImage.Exclamation);
                EndAddrBox.Focus();
                return;
            }

            // Start 20 with end 10 is refused; equal values are accepted and scan a single
            // address.
            if (startAddr > endAddr)
            {
                MessageBox.Show("起始地址不能大于结束地址", "参数错误",
                    MessageBoxButton.OK, MessageBoxImage.Exclamation);
                StartAddrBox.Focus();
                return;
            }

            if (!_service.IsOpen)
            {
                MessageBox.Show("请先在主界面打开串口", "扫描条件未满足",
                    MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }

            // The range is inclusive, so 1 to 255 gives 255 probes.
            int total = endAddr - startAddr + 1;

            // 每次启动前清除所有扫描记录
            Results.Clear();

            // One row is added per address in ascending order, so the row for the n-th probed
            // address sits at index n, which RunScan relies on.
            for (int addr = startAddr; addr <= endAddr; addr++)
            {
                Results.Add(new ScanResultItem { Address = (byte)addr });
            }

            // The valid set is emptied at the start, including addresses confirmed earlier, so the
            // combo stays empty until FinishScan rebuilds the set from the rows.
            _validAddressSet.Clear();
            RefreshValidAddresses();
            _cts = new CancellationTokenSource();
            _isScanning = true;
            UpdateButtons();

            ProgressBar.Value = 0;
            ProgressBar.Maximum = total;
            ProgressText.Text = $"扫描中 0 / {total}";

            int timeoutMs = TypeQueryTimeoutMs; // 地址探测使用 1000ms
            int intervalMs = 50; // 相邻地址探测之间的间隔
            CancellationToken ct = _cts.Token;

            // 启动后台扫描任务
            _ = Task.Run(() => RunScan(startAddr, endAddr, timeoutMs, intervalMs, total, ct));
        }

        /// <summary>点击取消按钮取消扫描。</summary>
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            if (_cts != null && _isScanning)
            {
                // This only signals the token. RunScan notices at its next check or during its
                // interval wait and reports through FinishScan, which clears _isScanning.
                _cts.Cancel();
                _dispatcher.BeginInvoke(new Action(() =>
                {
                    ProgressText.Text = "正在取消...";
                }));
            }
        }

        /// <summary>
        /// 后台探测循环。逐地址调用 ProbeSlaveExists；UI 更新切回 Dispatcher。
        /// </summary>
        private void RunScan(byte startAddr, byte endAddr, int timeoutMs, int intervalMs,
            int total, CancellationToken ct)
        {
            int done = 0;
            try
            {
                for (int addr = startAddr; addr <= endAddr; addr++)
                {
                    byte slaveAddress = (byte)addr;
                    ct.ThrowIfCancellationRequested();

                    // Index done equals addr minus startAddr; for example, with start 10, address
                    // 12 uses row 2.
                    var item = _results[done];
                    bool ok;
                    string detail;
                    try
                    {
                        // A false result is shown as offline(timeout). Other exceptions mark the
                        // row invalid with their message, while cancellation is rethrown to the
                        // outer handler.
                        ok = _service.ProbeSlaveExists(slaveAddress, timeoutMs, ct);
                        detail = ok ? "在线" : "离线(超时)";
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        ok = false;
                        detail = $"无效({ex.Message})";
                    }

                    done++;
                    // Copied so each queued UI update shows its own count rather than whatever
                    // done holds when the update runs.
                    var capDone = done;
                    _dispatcher.BeginInvoke(new Action(() =>
                    {
                        item.IsValid = ok;
                        item.StatusText = detail;
                        ProgressBar.Value = capDone;
                        ProgressText.Text = $"扫描中 {capDone} / {total}";
                    }), System.Windows.Threading.DispatcherPriority.Normal);

                    // 地址间隔等待，取消时立即结束
                    if (done < total && intervalMs > 0)
                    {
                        // WaitOne returns true when the token is signalled during the pause, so a
                        // cancel ends the wait at once. No pause follows the last address.
                        if (ct.WaitHandle.WaitOne(intervalMs))
                        {
                            ct.ThrowIfCancellationRequested();
                        }
                    }
                }

                FinishScan(() =>
                {
                    // The count is taken when the callback runs on the UI thread, after
                    // UpdateValidAddressesFromResults has rebuilt the set.
                    int found = _validAddressSet.Count;
                    return $"完成: 发现 {found} / {total} 个在线设备";
                });
            }
            catch (OperationCanceledException)
            {
                // done counts only the probes that finished before the cancellation.
                FinishScan(() => $"已取消(进度 {done}/{total})");
            }
            catch (Exception ex)
            {
                FinishScan(() => $"扫描异常: {ex.Message}");
            }
        }

        private void FinishScan(Func<string> buildProgressText)
        {
            // Background priority is below the Normal priority of the per-row updates, so every
            // queued row update is applied before the valid addresses are collected.
            _dispatcher.BeginInvoke(new Action(() =>
            {
                UpdateValidAddressesFromResults();
                ProgressText.Text = buildProgressText();
                // 扫描结束后默认选中第一个有效地址
                SelectFirstValidAddress();
                // May already be null if OnClosing disposed the source.
                if (_cts != null)
                {
                    _cts.Dispose();
                    _cts = null;
                }
                _isScanning = false;
                UpdateButtons();
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// 从结果集汇总所有 IsValid 的地址写入 _validAddressSet，并刷新有效地址列表。
        /// </summary>
        private void UpdateValidAddressesFromResults()
        {
            // A full rebuild in which only rows marked IsValid count.
            _validAddressSet.Clear();
            if (_results != null)
            {
                foreach (ScanResultItem item in _results)
                {
                    if (item.IsValid)
                    {
                        _validAddressSet.Add(item.Address);
                    }
                }
            }

            RefreshValidAddresses();
        }

        /// <summary>型号查询/配置成功的地址并入有效地址集合，供后续选择。</summary>
        private void AddValidAddress(byte address)
        {
            // HashSet.Add returns false for an address already present, so the combo list is
            // rebuilt only when something new is added.
            if (_validAddressSet.Add(address))
            {
                RefreshValidAddresses();
            }
        }

        private void RefreshValidAddresses()
        {
            if (ValidAddresses == null)
            {
                return;
            }

            // 地址 ItemsSource 刷新不应清空用户刚输入的目标地址。
            string currentInput = _configSlaveAddressText;
            // The earlier flag value is restored rather than reset to false, because
            // MigrateConfirmedAddress calls this method with suppression already on.
            bool previousSuppress = _suppressAddressReset;
            _suppressAddressReset = true;
            // If clearing the editable combo's items changes its Text and pushes a new value into
            // ConfigSlaveAddressText, suppression stops that from clearing the configuration, and
            // the check below restores the typed text.
            ValidAddresses.Clear();
            foreach (byte addr in _validAddressSet.OrderBy(a => a))
            {
                ValidAddresses.Add(addr);
            }

            if (_configSlaveAddressText != currentInput)
            {
                ConfigSlaveAddressText = currentInput;
            }
            _suppressAddressReset = previousSuppress;
        }

        private void SelectFirstValidAddress()
        {
            if (_validAddressSet.Count == 0)
            {
                return;
            }

            // Picks the lowest valid address. Setting it through the property discards any
            // confirmed device, so 确定 must be pressed again.
            byte first = _validAddressSet.Min();
            ConfigSlaveAddressText = first.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// 地址输入框允许十进制 (1~255) 或十六进制 (0x01~0xFF)。
        /// </summary>
        private static bool TryParseAddress(string? text, out byte result)
        {
            result = 0;
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            string t = text.Trim();
            int parsed;
            // A 0x prefix in any letter case means hex: "0x1A" gives 26 and "0xff" gives 255,
            // while "0x" alone fails because an empty remainder does not parse. Anything else is
            // parsed as decimal, so "12" gives 12.
            if (t.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ||
                t.StartsWith("0X", StringComparison.Ordinal))
            {
                if (!int.TryParse(t.Substring(2), NumberStyles.HexNumber,
                    CultureInfo.InvariantCulture, out parsed))
                {
                    return false;
                }
            }
            else if (!int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed))
            {
                return false;
            }

            // 0 and values above 255 are rejected; "256", "0x100" and a signed "-5" all fail here.
            if (parsed < 1 || parsed > 255)
            {
                return false;
            }

            result = (byte)parsed;
            return true;
        }

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

        private void Notify(string propertyName)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Closing cancels a running scan. RunScan then posts FinishScan, whose null check on
            // _cts covers the source already disposed here.
            if (_cts != null && _isScanning)
            {
                _cts.Cancel();
                _cts.Dispose();
                _cts = null;
            }

            base.OnClosing(e);
        }
    }
}
