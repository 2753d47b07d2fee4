namespace InsulationResistanceOnlineMonitor
{
    /// <summary>
    /// MainWindow
    /// </summary>
    public partial class MainWindow : System.Windows.Window
    {
        private const int WmDeviceChange = 0x0219;
        private const int DbtDeviceNodesChanged = 0x0007;
        private const int DbtDeviceArrival = 0x8000;
        private const int DbtDeviceRemoveComplete = 0x8004;
        private readonly InsulationResistanceOnlineMonitor.ViewModels.MainViewModel _viewModel;
        private System.Windows.Interop.HwndSource _windowSource;
        private bool _deviceNotificationsEnabled;
        private HelpWindow _helpWindow;
        private bool _scrollPending;
        public MainWindow()
        {
            this.InitializeComponent();
            _viewModel = new InsulationResistanceOnlineMonitor.ViewModels.MainViewModel();
            this.DataContext = _viewModel;
            _viewModel.LogLines.CollectionChanged += LogLines_CollectionChanged;
            foreach (InsulationResistanceOnlineMonitor.ViewModels.LogEntry entry in _viewModel.LogLines)
            {
                AppendLogEntry(entry);
            }
            ScheduleScrollToEnd();
            _viewModel.AddSlaveDialogRequested += OnAddSlaveDialogRequested;
            _viewModel.HelpDialogRequested += OnHelpDialogRequested;
            this.SourceInitialized += MainWindow_SourceInitialized;
            this.Closing += MainWindow_Closing;
            this.Loaded += MainWindow_Loaded;
        }

        private void MainWindow_SourceInitialized(object sender, System.EventArgs e)
        {
            _windowSource = System.Windows.Interop.HwndSource.FromHwnd(new System.Windows.Interop.WindowInteropHelper(this).Handle);
            if (_windowSource == null) return;
            _deviceNotificationsEnabled = true;
            _windowSource.AddHook(WindowDeviceChangeHook);
        }

        private System.IntPtr WindowDeviceChangeHook(System.IntPtr hwnd, int msg, System.IntPtr wParam, System.IntPtr lParam, ref bool handled)
        {
            if (_deviceNotificationsEnabled && msg == WmDeviceChange)
            {
                int wParamValue = wParam.ToInt32();
                if (wParamValue == DbtDeviceArrival || wParamValue == DbtDeviceRemoveComplete || wParamValue == DbtDeviceNodesChanged)
                {
                    _viewModel.NotifySerialPortsChanged();
                }
            }

            return System.IntPtr.Zero;
        }

        private void MainWindow_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            this.Dispatcher.BeginInvoke(new System.Action(EnsurePortConnectedAtStartup), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        }

        private void EnsurePortConnectedAtStartup()
        {
            if (_viewModel.AvailablePorts.Count == 1)
            {
                _viewModel.SelectedPort = _viewModel.AvailablePorts[0];
                if (_viewModel.TryOpenPort())
                {
                    return;
                }
            }

            new SerialConnectionDialog(_viewModel)
            {
                Owner = this
            }.ShowDialog();
        }

        private void LogLines_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Add)
            {
                if (e.NewItems != null)
                {
                    foreach (InsulationResistanceOnlineMonitor.ViewModels.LogEntry entry in e.NewItems)
                    {
                        AppendLogEntry(entry);
                    }
                }
                ScheduleScrollToEnd();
            }
            else if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Remove)
            {
                RemoveFirstBlocks(e.OldItems == null ? 1 : e.OldItems.Count);
            }
            else if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Reset)
            {
                LogBox.Document.Blocks.Clear();
            }
        }

        private void AppendLogEntry(InsulationResistanceOnlineMonitor.ViewModels.LogEntry entry)
        {
            System.Windows.Media.Brush directionBrush = GetDirectionBrush(entry.Direction);
            System.Windows.Documents.Paragraph paragraph = new System.Windows.Documents.Paragraph
            {
                Margin = new System.Windows.Thickness(0),
                LineHeight = 16
            };

            paragraph.Inlines.Add(new System.Windows.Documents.Run(string.Format("[{0:HH:mm:ss.fff}] ", entry.Timestamp))
            {
                Foreground = TimestampBrush
            });
            paragraph.Inlines.Add(new System.Windows.Documents.Run("[" + entry.Direction + "] ")
            {
                Foreground = directionBrush,
                FontWeight = System.Windows.FontWeights.Bold
            });
            paragraph.Inlines.Add(new System.Windows.Documents.Run(entry.Message ?? "")
            {
                Foreground = directionBrush
            });
            LogBox.Document.Blocks.Add(paragraph);
        }

        private void RemoveFirstBlocks(int count)
        {
            for (int index = 0; index < count; index++)
            {
                System.Windows.Documents.Block firstBlock = LogBox.Document.Blocks.FirstBlock;
                if (firstBlock == null) break;
                LogBox.Document.Blocks.Remove(firstBlock);
            }
        }

        private void ScheduleScrollToEnd()
        {
            if (_scrollPending) return;
            _scrollPending = true;
            this.Dispatcher.BeginInvoke(new System.Action(() =>
            {
                _scrollPending = false;
                LogBox.ApplyTemplate();
                System.Windows.Controls.ScrollViewer scrollViewer = LogBox.Template.FindName("PART_ContentHost", LogBox) as System.Windows.Controls.ScrollViewer;
                if (scrollViewer != null)
                {
                    scrollViewer.ScrollToEnd();
                }
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        private static System.Windows.Media.Brush GetDirectionBrush(string direction)
        {
            switch (direction)
            {
                case "TX":
                    return TxBrush;
                case "RX":
                    return RxBrush;
                case "ERR":
                    return ErrBrush;
                case "SYS":
                    return SysBrush;
                default:
                    return DefaultBrush;
            }
        }

        private static System.Windows.Media.Brush GetLogBrush(string key, byte r, byte g, byte b)
        {
            return (System.Windows.Application.Current == null
                ? null
                : System.Windows.Application.Current.TryFindResource(key)) as System.Windows.Media.Brush
                    ?? MakeBrush(r, g, b);
        }

        private static System.Windows.Media.Brush MakeBrush(byte r, byte g, byte b)
        {
            System.Windows.Media.SolidColorBrush brush = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(r, g, b));
            brush.Freeze();
            return brush;
        }

        private void MainWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            string message = _viewModel.IsPolling
                ? "当前正在监测中，关闭程序将停止轮询并断开串口。\n确定要退出吗？"
                : "确定要退出程序吗？";

            System.Windows.MessageBoxResult result = System.Windows.MessageBox.Show(
                this,
                message,
                "退出确认",
                System.Windows.MessageBoxButton.OKCancel,
                System.Windows.MessageBoxImage.Question);

            if (result != System.Windows.MessageBoxResult.OK)
            {
                e.Cancel = true;
                return;
            }

            _deviceNotificationsEnabled = false;
            if (_windowSource != null)
            {
                _windowSource.RemoveHook(WindowDeviceChangeHook);
                _windowSource = null;
            }
            _viewModel.Shutdown();
        }

        private static InsulationResistanceOnlineMonitor.ViewModels.PollTarget ResolvePollTarget(System.Windows.FrameworkElement element)
        {
            InsulationResistanceOnlineMonitor.ViewModels.ChannelCardViewModel cardVm = element?.DataContext as InsulationResistanceOnlineMonitor.ViewModels.ChannelCardViewModel;
            if (cardVm != null)
            {
                return cardVm.Target;
            }

            return element?.DataContext as InsulationResistanceOnlineMonitor.ViewModels.PollTarget;
        }

        private void OpenCardProfileEditor_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            System.Windows.FrameworkElement element = sender as System.Windows.FrameworkElement;
            InsulationResistanceOnlineMonitor.ViewModels.ChannelCardViewModel card = element?.DataContext as InsulationResistanceOnlineMonitor.ViewModels.ChannelCardViewModel;
            if (card == null)
            {
                InsulationResistanceOnlineMonitor.ViewModels.PollTarget target = ResolvePollTarget(element);
                if (target != null)
                {
                    foreach (InsulationResistanceOnlineMonitor.ViewModels.ChannelCardViewModel c in _viewModel.ChannelCards)
                    {
                        if (ReferenceEquals(c.Target, target))
                        {
                            card = c;
                            break;
                        }
                    }
                }
            }

            ProfileEditorWindow dialog = new ProfileEditorWindow(_viewModel, card)
            {
                Owner = this
            };
            dialog.ShowDialog();
        }

        private void OpenSystemConfig_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            SystemConfigWindow dialog = new SystemConfigWindow(_viewModel)
            {
                Owner = this
            };
            dialog.ShowDialog();
        }

        private void OpenSerialConnectionDialog_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            SerialConnectionDialog dialog = new SerialConnectionDialog(_viewModel)
            {
                Owner = this
            };
            dialog.ShowDialog();
        }

        private void OpenAddressScan_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            AddressScanWindow dialog = new AddressScanWindow(_viewModel)
            {
                Owner = this
            };
            dialog.ShowDialog();
        }

        /// <summary>
        /// 弹出设备类型 + 通道选择对话框。成功返回 true 并填充 profile/channels；
        /// 用户取消或对话框被关闭返回 false（外部自行决定如何记录）。
        /// </summary>
        private bool TryPickDeviceTypeAndChannels(
            System.Windows.Window owner,
            byte address,
            out InsulationResistanceOnlineMonitor.ViewModels.DeviceProfile profile,
            out System.Collections.Generic.IList<byte> channels)
        {
            profile = null;
            channels = null;

            ChannelSelectionDialog pickerDialog = new ChannelSelectionDialog(
                address, _viewModel.Profiles, _viewModel.ShowDeviceTypeName)
            {
                Owner = owner ?? this,
                WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner
            };
            bool? result = pickerDialog.ShowDialog();
            if (result != true || pickerDialog.SelectedProfile == null)
            {
                return false;
            }

            profile = pickerDialog.SelectedProfile;
            channels = pickerDialog.SelectedChannels;
            return true;
        }

        private void OnHelpDialogRequested()
        {
            if (_helpWindow != null && _helpWindow.IsVisible)
            {
                _helpWindow.Activate();
                return;
            }

            _helpWindow = new HelpWindow
            {
                Owner = this
            };
            _helpWindow.Closed += delegate
            {
                _helpWindow = null;
            };
            _helpWindow.ShowDialog();
        }

        private async void OnAddSlaveDialogRequested()
        {
            if (_viewModel.IsBusy)
            {
                return;
            }

            byte firstUnused = _viewModel.GetFirstUnusedSlaveAddress();
            if (firstUnused == 0)
            {
                System.Windows.MessageBox.Show(
                    this,
                    "1~255 的从站地址已全部占用, 无法添加新从机。",
                    "无法添加",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Information);
                return;
            }

            AddSlaveDialog dlg = new AddSlaveDialog(firstUnused) { Owner = this };
            if (dlg.ShowDialog() != true)
            {
                return;
            }

            if (!_viewModel.Service.IsOpen)
            {
                System.Windows.MessageBox.Show(
                    this,
                    "请先在主界面打开串口, 再添加从机。",
                    "串口未打开",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Warning);
                return;
            }

            System.Collections.Generic.List<InsulationResistanceOnlineMonitor.ViewModels.MainViewModel.ProbedSlave> probedSlaves =
                new System.Collections.Generic.List<InsulationResistanceOnlineMonitor.ViewModels.MainViewModel.ProbedSlave>();
            System.Collections.Generic.List<string> skippedMessages = new System.Collections.Generic.List<string>();
            int total = dlg.Count;

            _viewModel.IsBusy = true;
            AddSlaveProgressWindow progressWindow = new AddSlaveProgressWindow(total) { Owner = this };
            progressWindow.Show();

            int index = 0;
            try
            {
                while (index < total)
                {
                    byte address = (byte)(dlg.StartAddress + index);
                    if (progressWindow.Token.IsCancellationRequested)
                    {
                        break;
                    }

                    progressWindow.UpdateProgress(index, total, string.Format("正在探测地址 {0} ({1}/{2})...", address, index + 1, total));

                    if (_viewModel.IsSlaveAddressUsed(address))
                    {
                        skippedMessages.Add(string.Format("地址 {0}: 已被占用", address));
                        progressWindow.UpdateProgress(index + 1, total, string.Format("地址 {0} 已占用, 跳过", address));
                        index++;
                        continue;
                    }

                    bool showType = _viewModel.ShowDeviceTypeName;
                    int? deviceTypeCode = await _viewModel.TryReadDeviceTypeCodeAsync(address, progressWindow.Token);
                    InsulationResistanceOnlineMonitor.ViewModels.DeviceProfile profile;
                    System.Collections.Generic.IList<byte> channels = null;
                    if (!deviceTypeCode.HasValue)
                    {
                        // 设备不回应设备类型查询: 用户勾选时弹出设备类型选择框
                        if (!showType || !TryPickDeviceTypeAndChannels(progressWindow, address, out profile, out channels))
                        {
                            skippedMessages.Add(string.Format("地址 {0}: {1}", address, showType ? "已取消设备类型选择" : "无响应"));
                            progressWindow.UpdateProgress(index + 1, total, showType
                                ? string.Format("地址 {0} 已跳过", address)
                                : string.Format("地址 {0} 无响应, 跳过", address));
                            index++;
                            continue;
                        }
                    }
                    else
                    {
                        profile = InsulationResistanceOnlineMonitor.ViewModels.DeviceTypeCodeResolver.ResolveProfile(_viewModel.Profiles, deviceTypeCode.Value);
                        if (profile == null)
                        {
                            // 不支持的设备类型码 : 用户勾选时弹出选择框让其纠正
                            if (!showType || !TryPickDeviceTypeAndChannels(progressWindow, address, out profile, out channels))
                            {
                                skippedMessages.Add(string.Format("地址 {0}: {1}", address, showType ? "已取消设备类型选择" : "设备类型配置缺失"));
                                progressWindow.UpdateProgress(index + 1, total, showType
                                    ? string.Format("地址 {0} 已跳过", address)
                                    : string.Format("地址 {0} 设备类型不支持, 跳过", address));
                                index++;
                                continue;
                            }
                        }
                        else if (profile.ChannelCount > 0)
                        {
                            ChannelSelectionDialog channelDialog = new ChannelSelectionDialog(
                                address, profile, showType)
                            {
                                Owner = progressWindow,
                                WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner
                            };
                            if (channelDialog.ShowDialog() != true)
                            {
                                skippedMessages.Add(string.Format("地址 {0}: 已取消通道选择", address));
                                progressWindow.UpdateProgress(index + 1, total, string.Format("地址 {0} 已跳过", address));
                                index++;
                                continue;
                            }

                            channels = channelDialog.SelectedChannels;
                        }
                    }

                    probedSlaves.Add(new InsulationResistanceOnlineMonitor.ViewModels.MainViewModel.ProbedSlave
                    {
                        Address = address,
                        Profile = profile,
                        Channels = channels
                    });

                    progressWindow.UpdateProgress(index + 1, total, showType ?
                        string.Format("地址 {0} 探测完成: {1}", address, profile.DisplayName) :
                        string.Format("地址 {0} 探测完成", address));
                    index++;
                }
            }
            catch (System.OperationCanceledException)
            {
                // User cancelled the probe. Keep whatever was collected so far.
            }
            catch (System.Exception ex)
            {
                System.Windows.MessageBox.Show(
                    this,
                    "探测过程中发生错误: " + ex.Message,
                    "添加从机失败",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Error);
            }
            finally
            {
                progressWindow.MarkFinished();
                _viewModel.IsBusy = false;
            }

            int skippedNotProbed = total - index;
            if (skippedNotProbed > 0)
            {
                skippedMessages.Add(string.Format("已取消探测: 剩余 {0} 个地址未探测", skippedNotProbed));
            }

            int added = _viewModel.AddProbedSlaves(probedSlaves);
            ShowAddSlaveSummary(added, total, skippedMessages);
        }

        private void ShowAddSlaveSummary(int added, int total, System.Collections.Generic.IList<string> skipped)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.AppendFormat("成功添加 {0} 台从机（探测地址共 {1} 个）。", added, total);
            if (skipped != null && skipped.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine();
                sb.AppendLine("跳过原因:");
                foreach (string line in skipped)
                {
                    sb.AppendLine("· " + line);
                }
            }

            System.Windows.MessageBoxImage icon = added > 0 ? System.Windows.MessageBoxImage.Information : System.Windows.MessageBoxImage.Exclamation;
            System.Windows.MessageBox.Show(
                this,
                sb.ToString(),
                "添加从机完成",
                System.Windows.MessageBoxButton.OK,
                icon);
        }

        private void OpenHistoryRecords_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            System.Windows.Controls.Button element = sender as System.Windows.Controls.Button;
            InsulationResistanceOnlineMonitor.ViewModels.ChannelCardViewModel channelCard = element?.DataContext as InsulationResistanceOnlineMonitor.ViewModels.ChannelCardViewModel;
            byte channel = channelCard?.Channel ?? 0;
            InsulationResistanceOnlineMonitor.ViewModels.PollTarget target = channelCard?.Target ?? ResolvePollTarget(element);
            string slaveText = target?.SlaveText;
            string profileId = target?.Profile?.ProfileId;
            bool supportsChannels = channelCard?.Target?.Profile != null && channelCard.Target.Profile.ChannelCount > 0;

            HistoryRecordsWindow dialog = new HistoryRecordsWindow(_viewModel, slaveText, profileId, channel, supportsChannels)
            {
                Owner = this
            };
            dialog.ShowDialog();
        }

        /// <summary>
        /// 删除卡片所属的从机（其全部通道卡片一并移除）。先确认删除；若该从机已有历史记录，
        /// 再询问是否一并清空。地址以当前 SlaveText 解析，无法解析时不询问历史记录。
        /// </summary>
        private void RemoveSlave_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            InsulationResistanceOnlineMonitor.ViewModels.PollTarget target = ResolvePollTarget(sender as System.Windows.FrameworkElement);
            if (target == null)
            {
                return;
            }

            System.Windows.MessageBoxResult confirm = System.Windows.MessageBox.Show(
                this,
                string.Format("确定要删除从机 {0} 吗？\n该从机的全部通道卡片都将被移除。", target.SlaveText),
                "删除从机",
                System.Windows.MessageBoxButton.OKCancel,
                System.Windows.MessageBoxImage.Question);
            if (confirm != System.Windows.MessageBoxResult.OK)
            {
                return;
            }

            bool clearHistory = false;
            byte address;
            if (InsulationResistanceOnlineMonitor.ViewModels.PollTarget.TryParseSlaveAddress(target.SlaveText, out address)
                && _viewModel.History.HasRecordsForSlave(address))
            {
                clearHistory = System.Windows.MessageBox.Show(
                    this,
                    string.Format("从机 {0} 存在历史记录。\n是否同时清空该从机的历史记录？", address),
                    "清空历史记录",
                    System.Windows.MessageBoxButton.YesNo,
                    System.Windows.MessageBoxImage.Question) == System.Windows.MessageBoxResult.Yes;
            }

            _viewModel.RemoveSlave(target, clearHistory);
        }

        private static readonly System.Windows.Media.Brush TimestampBrush = GetLogBrush("LogTimestampBrush", 127, 168, 204);
        private static readonly System.Windows.Media.Brush TxBrush = GetLogBrush("LogTxBrush", 0, 230, 118);
        private static readonly System.Windows.Media.Brush RxBrush = GetLogBrush("LogRxBrush", 0, 212, 255);
        private static readonly System.Windows.Media.Brush ErrBrush = GetLogBrush("LogErrBrush", 255, 77, 106);
        private static readonly System.Windows.Media.Brush SysBrush = GetLogBrush("LogSysBrush", 206, 147, 216);
        private static readonly System.Windows.Media.Brush DefaultBrush = GetLogBrush("LogDefaultBrush", 224, 240, 255);
    }
}
