/*
 * Shows logged register history for one device profile as a paged grid, with one row per
 * acquisition group and one column per register marked for history saving. On load, the device
 * type and channel selectors are filled while _initializingControls is set, which keeps
 * DeviceTypeCombo's change handler quiet; then a query runs. Every query path goes through
 * ReadFilters and LoadPage. LoadPage asks History for one page of flat rows plus a total, pivots
 * them with BuildPivotTable, and refreshes the pager and the storage-size warnings. Export and
 * clear reuse the same filters, and pager state lives in _currentPage, _pageSize and _totalGroups.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using InsulationResistanceOnlineMonitor.ViewModels;
using Microsoft.Win32;

namespace InsulationResistanceOnlineMonitor
{
    public partial class HistoryRecordsWindow : Window
    {
        private readonly MainViewModel _vm;
        /// <summary>
        /// History is read through _vm on each access, so query, export and clear all use the store
        /// the view model holds at that moment.
        /// </summary>
        private HistoryStore History { get { return _vm.History; } }

        /// <summary>
        /// Channel choice for ChannelCombo; ToString returns Display, so the combo shows the label
        /// without a DisplayMemberPath.
        /// </summary>
        private class ChannelItem
        {
            public string Display { get; set; }
            public byte Channel { get; set; }
            public override string ToString() { return Display; }
        }

        /// <summary>
        /// Says where rows for one register key land in the grid: the target column and, for
        /// bit-field registers, the bit display names in profile order, which fix the order of the
        /// joined bit text.
        /// </summary>
        private class BitFieldColInfo
        {
            public string ColumnName;
            public bool IsBitField;
            public List<string> BitFieldNames;
        }

        // 列名常量
        private const string ColTime = "时间";
        /// <summary>
        /// Time and slave are always the first two grid columns; register columns follow in profile
        /// order.
        /// </summary>
        private const string ColSlave = "从站";

        // 总组数 (用于计算总页数)
        private long _totalGroups = 0;

        /// <summary>
        /// One-based page index; ExecuteQuery resets it to 1, and the pager handlers keep it within
        /// 1..TotalPages.
        /// </summary>
        private int _currentPage = 1;
        /// <summary>
        /// Matches the default 100 item in PageSizeCombo, so the SelectionChanged raised while the
        /// XAML loads finds no change and does not query.
        /// </summary>
        private int _pageSize = 100;

        // 容量预警 (数据库体积)
        private const long WarnYellowBytes = 1L * 1024 * 1024 * 1024; // 1GB 提示
        /// <summary>
        /// Byte thresholds checked by UpdateStatusBar from the highest down; the 1L keeps the
        /// multiplication in long, since 2 or 5 times 1024^3 exceeds the int range.
        /// </summary>
        private const long WarnOrangeBytes = 2L * 1024 * 1024 * 1024; // 2GB 高亮+弹窗
        private const long WarnRedBytes = 5L * 1024 * 1024 * 1024;    // 5GB 红色+非常醒目
        /// <summary>
        /// Set once the red-level message box has been shown, so later page loads in this window
        /// only update the banner.
        /// </summary>
        private bool _dangerPopupShown = false;

        /// <summary>
        /// Selected device profile id, replaced by the first profile when empty and device types
        /// are shown, and changed through DeviceTypeCombo; when empty, querying and exporting stop
        /// with a status message.
        /// </summary>
        private string _currentProfileId = null;
        /// <summary>
        /// Caller's presets, applied once on load; _showChannelSelector matters only when device
        /// type names are hidden.
        /// </summary>
        private readonly string _initialSlave;
        private readonly byte _initialChannel;
        private readonly bool _showChannelSelector;

        // 记录初始化下拉框控件是否已完成选择(防止初始化期间触发查询导致重复请求)
        private bool _initializingControls = false;

        /// <summary>
        /// Opens with no preset slave or profile, channel 0 and the channel selector allowed.
        /// </summary>
        public HistoryRecordsWindow(MainViewModel vm)
            : this(vm, null, null, 0, true) { }

        public HistoryRecordsWindow(MainViewModel vm, string initialSlave, string profileId, byte initialChannel, bool showChannelSelector)
        {
            _vm = vm;
            _initialSlave = initialSlave;
            _currentProfileId = profileId;
            _initialChannel = initialChannel;
            _showChannelSelector = showChannelSelector;
            InitializeComponent();
            // Selector setup waits for Loaded; the finally clears the flag even if setup throws,
            // so later user changes to the device type still query.
            Loaded += delegate(object s, RoutedEventArgs e)
            {
                _initializingControls = true;
                try
                {
                    InitializeDeviceTypeSelector();
                    InitializeChannelSelector();
                    ApplyInitialFilters();
                }
                finally
                {
                    _initializingControls = false;
                }
                // The initial query runs after the flag is cleared and any preset slave is already
                // in the box.
                ExecuteQuery();
            };
        }

        /// <summary>
        /// With device types shown, the channel selector appears only if the current profile has a
        /// positive ChannelCount; otherwise it follows the constructor flag.
        /// </summary>
        private bool IsChannelSelectorVisible()
        {
            if (_vm.ShowDeviceTypeName)
            {
                DeviceProfile profile = _vm.Profiles.FirstOrDefault(x => x.ProfileId == _currentProfileId);
                return profile != null && profile.ChannelCount > 0;
            }
            return _showChannelSelector;
        }

        private void InitializeDeviceTypeSelector()
        {
            // Without device type names the slave box is disabled, so the slave filter stays at
            // the caller's preset, or empty, meaning all slaves.
            if (!_vm.ShowDeviceTypeName)
            {
                DeviceTypeLabel.Visibility = Visibility.Collapsed;
                DeviceTypeCombo.Visibility = Visibility.Collapsed;
                SlaveAddressBox.IsEnabled = false;
                return;
            }

            DeviceTypeLabel.Visibility = Visibility.Visible;
            DeviceTypeCombo.Visibility = Visibility.Visible;
            SlaveAddressBox.IsEnabled = true;

            DeviceTypeCombo.DisplayMemberPath = "DisplayName";
            DeviceTypeCombo.ItemsSource = _vm.Profiles;

            // An empty id falls back to the first profile; with no profiles it stays empty, and
            // LoadPage later reports that no device type is bound.
            if (string.IsNullOrEmpty(_currentProfileId) && _vm.Profiles.Count > 0)
            {
                _currentProfileId = _vm.Profiles[0].ProfileId;
            }

            // If the id matches no profile, the combo shows the first profile instead, and the
            // queries use that profile's id.
            var selectedProfile = _vm.Profiles.FirstOrDefault(p => p.ProfileId == _currentProfileId)
                ?? _vm.Profiles.FirstOrDefault();
            if (selectedProfile != null) _currentProfileId = selectedProfile.ProfileId;
            DeviceTypeCombo.SelectedItem = selectedProfile;
        }

        private void DeviceTypeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Skips selections made during Loaded setup and re-selection of the same profile, so
            // only a real switch rebuilds channels and queries.
            if (_initializingControls) return;
            var selected = DeviceTypeCombo.SelectedItem as DeviceProfile;
            if (selected == null || _currentProfileId == selected.ProfileId) return;

            _currentProfileId = selected.ProfileId;
            // Channels are rebuilt before querying because the new profile's ChannelCount may
            // differ; this also re-decides whether the selector is shown.
            InitializeChannelSelector();

            // 切换设备类型后,刷新查询(寄存器列会随设备类型变化)
            if (IsLoaded) ExecuteQuery();
        }

        private void InitializeChannelSelector()
        {
            if (!IsChannelSelectorVisible())
            {
                ChannelLabel.Visibility = Visibility.Collapsed;
                ChannelCombo.Visibility = Visibility.Collapsed;
                return;
            }

            ChannelLabel.Visibility = Visibility.Visible;
            ChannelCombo.Visibility = Visibility.Visible;

            var items = new List<ChannelItem>();

            // 根据当前设备类型的通道数动态生成通道选项
            DeviceProfile profile = _vm.Profiles.FirstOrDefault(p => p.ProfileId == _currentProfileId);
            // A missing profile or non-positive count falls back to 8 channels; this only happens
            // when visibility came from the constructor flag, since otherwise the selector is
            // hidden.
            int channelCount = (profile != null && profile.ChannelCount > 0) ? profile.ChannelCount : 8;
            for (int i = 1; i <= channelCount; i++)
            {
                items.Add(new ChannelItem { Display = string.Format("通道 {0}", i), Channel = (byte)i });
            }

            ChannelCombo.ItemsSource = items;
            // Preselects the caller's channel, or the first item when that channel is not listed;
            // e.g. initial channel 0 with 4 channels selects 通道 1.
            ChannelCombo.SelectedItem = items.FirstOrDefault(x => x.Channel == _initialChannel) ?? items[0];
        }

        private void ApplyInitialFilters()
        {
            // Only fills the slave box; the query reads it back through ReadFilters.
            if (!string.IsNullOrEmpty(_initialSlave))
            {
                SlaveAddressBox.Text = _initialSlave;
            }
        }

        /// <summary>
        /// Reads every filter fresh from the controls; a null output means that filter is not
        /// applied.
        /// </summary>
        private void ReadFilters(out DateTime? start, out DateTime? end, out byte? slave, out byte? channel)
        {
            start = StartDatePicker.SelectedDate.HasValue ? StartDatePicker.SelectedDate.Value.Date : (DateTime?)null;
            // The end date is widened to the last millisecond of that day, so picking the same day
            // for start and end covers 00:00:00.000 through 23:59:59.999.
            end = EndDatePicker.SelectedDate.HasValue ? EndDatePicker.SelectedDate.Value.Date.AddDays(1).AddMilliseconds(-1) : (DateTime?)null;

            slave = null;
            string s = (SlaveAddressBox.Text ?? "").Trim();
            if (!string.IsNullOrEmpty(s))
            {
                byte v;
                // Text that is not a byte, such as 300 or abc, leaves slave null, so the query
                // runs for all slaves.
                if (byte.TryParse(s, out v)) slave = v;
            }

            channel = null;
            // A hidden selector yields no channel filter, even if the combo still holds an older
            // selection.
            if (IsChannelSelectorVisible())
            {
                var sel = ChannelCombo.SelectedItem as ChannelItem;
                if (sel != null) channel = sel.Channel;
            }
        }

        private void QueryButton_Click(object sender, RoutedEventArgs e)
        {
            ExecuteQuery();
        }

        /// <summary>
        /// Guarded only by IsLoaded, so selections assigned while the XAML is being built do not
        /// query; once loaded, every channel change reruns the query from page 1.
        /// </summary>
        private void ChannelCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // 通道切换后, 寄存器列集合变化, 自动刷新查询
            if (IsLoaded) ExecuteQuery();
        }

        // 获取"当前设备类型 + 当前通道"下所有勾选「保存历史」的寄存器列(按 UI 显示名, 去重保序)
        private List<string> GetSaveHistoryColumnNames(string deviceTypeId, byte channel)
        {
            var cols = new List<string>();
            if (string.IsNullOrEmpty(deviceTypeId)) return cols;

            DeviceProfile profile = _vm.Profiles.FirstOrDefault(p => p.ProfileId == deviceTypeId);
            if (profile == null || profile.Registers == null) return cols;

            foreach (var r in profile.Registers)
            {
                if (r == null || !r.SaveHistory) continue;
                // Channel 0 marks a register shared by all channels and is kept for any channel,
                // while channel-specific registers must match; with channel 0 passed, only shared
                // registers remain.
                if (r.Channel != 0 && r.Channel != channel) continue;

                string name = r.DisplayName;
                // A register without a display name is labelled by its address as four hex digits,
                // e.g. address 16 gives 0x0010.
                if (string.IsNullOrEmpty(name)) name = "0x" + r.Address.ToString("X4");
                // Registers sharing a display name collapse into one column at the first one's
                // position.
                if (!cols.Contains(name)) cols.Add(name);
            }

            return cols;
        }

        // 构建 "FuncCode:Address" -> 列信息 映射, 用于把库内 RegisterKey 对应到界面列
        private Dictionary<string, BitFieldColInfo> BuildRegisterKeyMap(string deviceTypeId, byte channel)
        {
            var map = new Dictionary<string, BitFieldColInfo>(StringComparer.Ordinal);
            if (string.IsNullOrEmpty(deviceTypeId)) return map;

            DeviceProfile profile = _vm.Profiles.FirstOrDefault(p => p.ProfileId == deviceTypeId);
            if (profile == null || profile.Registers == null) return map;

            foreach (var r in profile.Registers)
            {
                if (r == null || !r.SaveHistory) continue;
                if (r.Channel != 0 && r.Channel != channel) continue;

                // The key is function code and address in upper-case hex, e.g. function 3 and
                // address 0x10 give 03:0010; a row's RegisterKey only matches when written the
                // same way.
                string key = string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "{0:X2}:{1:X4}", r.FunctionCode, r.Address);
                string colName = string.IsNullOrEmpty(r.DisplayName)
                    ? "0x" + r.Address.ToString("X4") : r.DisplayName;

                var info = new BitFieldColInfo
                {
                    ColumnName = colName,
                    IsBitField = r.ValueMode == ValueMode.BitField,
                    BitFieldNames = new List<string>()
                };
                if (info.IsBitField && r.BitFields != null)
                {
                    foreach (var bf in r.BitFields)
                    {
                        info.BitFieldNames.Add(bf.DisplayName ?? "");
                    }
                }
                // A later register with the same key replaces the earlier entry; different keys
                // may still point at one shared column name.
                map[key] = info;
            }
            return map;
        }

        /// <summary>
        /// Same filtering, keys and column names as BuildRegisterKeyMap, but kept as an ordered
        /// list for the export, with no merging of duplicate keys or names.
        /// </summary>
        private List<PivotColumnInfo> BuildPivotColumns(string deviceTypeId, byte channel)
        {
            var result = new List<PivotColumnInfo>();
            if (string.IsNullOrEmpty(deviceTypeId)) return result;

            // 通过 Profiles 找设备类型的寄存器定义(与 BuildPivotTable 同源逻辑)
            DeviceProfile profile = _vm.Profiles.FirstOrDefault(p => p.ProfileId == deviceTypeId);
            if (profile == null || profile.Registers == null) return result;

            foreach (var r in profile.Registers)
            {
                if (r == null || !r.SaveHistory) continue;
                if (r.Channel != 0 && r.Channel != channel) continue;

                string key = string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "{0:X2}:{1:X4}", r.FunctionCode, r.Address);
                string colName = string.IsNullOrEmpty(r.DisplayName)
                    ? "0x" + r.Address.ToString("X4")
                    : r.DisplayName;

                bool isBitField = r.ValueMode == ValueMode.BitField;
                var bfNames = new List<string>();
                if (isBitField && r.BitFields != null)
                {
                    foreach (var bf in r.BitFields)
                    {
                        bfNames.Add(bf.DisplayName ?? "");
                    }
                }

                result.Add(new PivotColumnInfo
                {
                    RegisterKey = key,
                    ColumnName = colName,
                    IsBitField = isBitField,
                    BitFieldNames = bfNames
                });
            }

            return result;
        }

        // 把一页平铺记录透视为 DataGrid 表(每组采集一行, 每个寄存器一列)
        private DataTable BuildPivotTable(List<HistoryRecordRow> rows, string deviceTypeId, byte channel)
        {
            // Both lookups use the same profile and channel, so every mapped column name is also a
            // column of the table.
            var saveNames = GetSaveHistoryColumnNames(deviceTypeId, channel);
            var keyMap = BuildRegisterKeyMap(deviceTypeId, channel);

            DataTable table = new DataTable();
            table.Columns.Add(ColTime, typeof(string));
            table.Columns.Add(ColSlave, typeof(string));
            // Value columns are strings because cells hold formatted text: values with units or
            // joined bit values.
            foreach (string n in saveNames) table.Columns.Add(n, typeof(string));

            // 聚合: 时间+从站+通道 -> (列名 -> 字符串值)
            // 先把 BitField 行按 registerKey 分桶, 再统一格式化
            var groupOrder = new List<string>();
            var groupRow = new Dictionary<string, DataRow>();                  // 时间|从站|通道 -> 行
            var groupRegKey = new Dictionary<string, Dictionary<string, string>>(); // 时间|从站|通道|regKey -> (位名 -> 显示值)

            foreach (var r in rows)
            {
                // Rows with identical timestamp text, slave text and channel form one acquisition
                // group, which becomes one grid row.
                string groupKey = r.TimestampText + "|" + r.SlaveAddressText + "|" + r.Channel;

                DataRow dr;
                if (!groupRow.TryGetValue(groupKey, out dr))
                {
                    dr = table.NewRow();
                    dr[ColTime] = r.TimestampText;
                    dr[ColSlave] = r.SlaveAddressText;
                    groupRow[groupKey] = dr;
                    // groupOrder keeps the first-seen order of groups, so grid rows follow the
                    // order History returned the flat rows.
                    groupOrder.Add(groupKey);
                }

                BitFieldColInfo colInfo;
                if (!string.IsNullOrEmpty(r.RegisterKey) && keyMap.TryGetValue(r.RegisterKey, out colInfo))
                {
                    if (colInfo.IsBitField)
                    {
                        // 位域: 先收集该寄存器所有 bit 行, 最后统一拼接
                        string bitKey = groupKey + "|" + r.RegisterKey;
                        Dictionary<string, string> bfs;
                        if (!groupRegKey.TryGetValue(bitKey, out bfs))
                        {
                            bfs = new Dictionary<string, string>();
                            groupRegKey[bitKey] = bfs;
                        }
                        // Bits are keyed by RegisterName, which must equal a BitFieldNames entry
                        // to be printed later; a repeated bit name keeps the last value.
                        bfs[r.RegisterName ?? ""] = r.DisplayValue ?? "";
                    }
                    else
                    {
                        // 非位域: 直接写入该列(数值 + 单位), 同列会被后续同桶行覆盖(正常一行一寄存器)
                        if (!string.IsNullOrEmpty(colInfo.ColumnName) && table.Columns.Contains(colInfo.ColumnName))
                        {
                            // A null DisplayValue gives an empty cell rather than the bare unit;
                            // e.g. 12.5 with unit MΩ shows 12.5MΩ.
                            dr[colInfo.ColumnName] = r.DisplayValue != null ? r.DisplayValue + r.Unit : "";
                        }
                    }
                }
                else
                {
                    // 找不到映射(例如已删除的设备类型): 按寄存器名写入同名的已有列
                    if (!string.IsNullOrEmpty(r.RegisterName) && table.Columns.Contains(r.RegisterName))
                    {
                        // Unmapped rows still fill a cell when their RegisterName equals an
                        // existing column name; otherwise the value is dropped.
                        dr[r.RegisterName] = r.DisplayValue != null ? r.DisplayValue + r.Unit : "";
                    }
                }
            }

            // 把位域分桶里的各 bit 拼成文本, 写回对应列
            foreach (var kv in groupRegKey)
            {
                // Splits at the last separator: register keys contain a colon but no pipe, so the
                // text before it is the whole group key even though that key itself contains
                // pipes.
                int sep = kv.Key.LastIndexOf('|');
                string groupKey = kv.Key.Substring(0, sep);
                string regKey = kv.Key.Substring(sep + 1);

                BitFieldColInfo colInfo;
                DataRow dr;
                if (keyMap.TryGetValue(regKey, out colInfo) && groupRow.TryGetValue(groupKey, out dr))
                {
                    StringBuilder sb = new StringBuilder();
                    // Bit values are joined with single spaces in profile order, and bits with no
                    // logged row are skipped; e.g. bits A, B and C with only A and C logged give
                    // the A value, a space, then the C value.
                    foreach (string bn in colInfo.BitFieldNames)
                    {
                        string bitVal;
                        if (kv.Value.TryGetValue(bn, out bitVal) && bitVal != null)
                        {
                            if (sb.Length > 0) sb.Append(" ");
                            sb.Append(bitVal);
                        }
                    }
                    if (!string.IsNullOrEmpty(colInfo.ColumnName) && table.Columns.Contains(colInfo.ColumnName))
                    {
                        dr[colInfo.ColumnName] = sb.ToString();
                    }
                }
            }

            // Rows are attached only after every cell, including joined bit text, has been
            // written.
            foreach (string gk in groupOrder)
            {
                table.Rows.Add(groupRow[gk]);
            }
            return table;
        }

        private void ExecuteQuery()
        {
            // A new query always starts at page 1; the pager buttons call LoadPage directly to
            // keep the chosen page.
            _currentPage = 1;
            LoadPage();
        }

        private void LoadPage()
        {
            try
            {
                DateTime? start, end;
                byte? slave, channelFilter;
                ReadFilters(out start, out end, out slave, out channelFilter);

                // Without a profile nothing can be pivoted, so the grid and pager are reset and
                // the status explains why.
                if (string.IsNullOrEmpty(_currentProfileId))
                {
                    _totalGroups = 0;
                    RecordsGrid.ItemsSource = null;
                    UpdatePaginationUI();
                    UpdateStatusBar();
                    StatusText.Text = "未绑定设备类型, 无法查询历史";
                    return;
                }

                // 没有可保存的寄存器列时给出明确提示(避免误以为查询失败)
                byte effectiveChannel = channelFilter ?? 0;
                // Channel 0 stands in when no channel filter is set, so only shared registers
                // count toward the columns while the selector is hidden.
                List<string> saveNames = this.GetSaveHistoryColumnNames(_currentProfileId, effectiveChannel);
                if (saveNames.Count == 0)
                {
                    _totalGroups = 0;
                    RecordsGrid.ItemsSource = null;
                    UpdatePaginationUI();
                    UpdateStatusBar();
                    StatusText.Text = "当前设备未勾选任何「保存历史」的寄存器";
                    return;
                }

                // 分页查询, 同时取总组数用于分页计算
                long totalGroups;
                // totalGroups counts the groups of the whole filter and drives the
                // pager, while rows holds only the requested page.
                List<HistoryRecordRow> rows = History.GetFlatRowsByFilterPaged(
                    start, end, slave, _currentProfileId, channelFilter,
                    _currentPage, _pageSize, out totalGroups);

                _totalGroups = totalGroups;

                if (totalGroups == 0)
                {
                    RecordsGrid.ItemsSource = null;
                    UpdatePaginationUI();
                    UpdateStatusBar();
                    StatusText.Text = "未查询到符合条件的历史记录";
                    return;
                }

                // Ceiling division, e.g. 250 groups at 100 per page gives (250 + 99) / 100 = 3
                // pages; the clamp keeps _currentPage within 1..totalPages for the pager display.
                long totalPages = (totalGroups + _pageSize - 1) / _pageSize;
                if (_currentPage < 1) _currentPage = 1;
                if (_currentPage > totalPages) _currentPage = (int)totalPages;

                DataTable pivot = BuildPivotTable(rows, _currentProfileId, effectiveChannel);
                RecordsGrid.ItemsSource = pivot.DefaultView;

                UpdatePaginationUI();
                UpdateStatusBar();

                // Slave shows 全部 when no slave filter is set, and channel shows 公共 when the
                // selector is hidden.
                StatusText.Text = string.Format("共 {0} 组采集记录(从站 {1}, 通道 {2}, 历史列 {3} 个)",
                    totalGroups,
                    slave.HasValue ? slave.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) : "全部",
                    IsChannelSelectorVisible() ? effectiveChannel.ToString(System.Globalization.CultureInfo.InvariantCulture) : "公共",
                    saveNames.Count);
            }
            catch (Exception ex)
            {
                // Any failure, including pivoting or the size check, ends here and is shown and
                // logged instead of propagating out of the event handler.
                StatusText.Text = "查询失败: " + ex.Message;
                _vm.Log("ERR", "历史查询失败: " + ex.Message);
            }
        }

        private void UpdateStatusBar()
        {
            // 明细数据库体积 & 容量预警
            long sz = History.GetDatabaseSizeBytes();
            // Bytes to MiB, e.g. 1,610,612,736 bytes shows 1536.0 MB.
            double mb = sz / 1048576.0;
            StorageInfoText.Text = string.Format("历史库:已使用 {0:F1} MB", mb);

            // 数值颜色: 默认灰, 接近阈值渐变为橙/红
            System.Windows.Media.Brush sizeBrush;
            // Checked from the highest threshold down, so each size gets one colour: the theme
            // brush below 1 GiB, then dark goldenrod, orange and red.
            if (sz >= WarnRedBytes)
            {
                sizeBrush = System.Windows.Media.Brushes.Red;
            }
            else if (sz >= WarnOrangeBytes)
            {
                sizeBrush = System.Windows.Media.Brushes.Orange;
            }
            else if (sz >= WarnYellowBytes)
            {
                sizeBrush = System.Windows.Media.Brushes.DarkGoldenrod;
            }
            else
            {
                // Resource lookup from the window's resource chain, used only below the lowest
                // threshold.
                sizeBrush = (Brush)FindResource("TextSecondaryBrush");
            }
            StorageInfoText.Foreground = sizeBrush;

            // 顶部醒目预警条 (>=2GB)
            if (sz >= WarnOrangeBytes)
            {
                // From 2 GiB the banner appears with orange tones and advice; at 5 GiB or more it
                // switches to red tones and stronger wording.
                bool isRed = sz >= WarnRedBytes;
                WarningBanner.Background = isRed
                    ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xF8, 0xD7, 0xDA))
                    : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xFF, 0xE5, 0xCC));
                WarningBanner.BorderBrush = isRed
                    ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xF5, 0xC6, 0xCB))
                    : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xFF, 0xCC, 0x99));
                WarningText.Foreground = isRed ? System.Windows.Media.Brushes.DarkRed : System.Windows.Media.Brushes.DarkOrange;
                WarningText.Text = string.Format(isRed
                    ? "历史数据库已达 {0:F1} GB, 体积过大! 请及时清理历史数据以避免磁盘空间不足。"
                    : "历史数据库已达 {0:F1} GB, 建议及时清理以避免磁盘空间不足。", sz / 1073741824.0);
                WarningBanner.Visibility = Visibility.Visible;

                // The dialog appears at most once per window, while the banner reappears on every
                // page load.
                if (isRed && !_dangerPopupShown)
                {
                    _dangerPopupShown = true;
                    MessageBox.Show(this,
                        string.Format("历史数据库体积已达 {0:F1} GB, 超过 {1:F0} GB 危险阈值。\n系统不会自动清理数据, 请及时手动清空历史记录以避免磁盘空间不足。", sz / 1073741824.0, WarnRedBytes / 1073741824.0),
                        "容量危险预警", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            else
            {
                // Dropping below 2 GiB, for example after clearing, hides the banner again.
                WarningBanner.Visibility = Visibility.Collapsed;
            }
        }

        private void WarningDismissButton_Click(object sender, RoutedEventArgs e)
        {
            // Hides the banner only until the next UpdateStatusBar, which runs on every page load.
            WarningBanner.Visibility = Visibility.Collapsed;
        }

        // ---- 分页逻辑 ----

        private int TotalPages
        {
            get
            {
                // Zero groups gives zero pages, which disables all pager buttons.
                return _totalGroups > 0 ? (int)((_totalGroups + _pageSize - 1) / _pageSize) : 0;
            }
        }

        private void UpdatePaginationUI()
        {
            int totalPages = TotalPages;
            // With no data this reads 第 1 / 0 页, since _currentPage stays at 1.
            PageInfoText.Text = string.Format("第 {0} / {1} 页", _currentPage, totalPages);
            bool enabled = totalPages > 0;
            FirstPageButton.IsEnabled = enabled && _currentPage > 1;
            PrevPageButton.IsEnabled = enabled && _currentPage > 1;
            NextPageButton.IsEnabled = enabled && _currentPage < totalPages;
            LastPageButton.IsEnabled = enabled && _currentPage < totalPages;
        }

        private void FirstPageButton_Click(object sender, RoutedEventArgs e)
        {
            if (_currentPage != 1)
            {
                _currentPage = 1;
                LoadPage();
            }
        }

        private void PrevPageButton_Click(object sender, RoutedEventArgs e)
        {
            if (_currentPage > 1)
            {
                _currentPage--;
                LoadPage();
            }
        }

        private void NextPageButton_Click(object sender, RoutedEventArgs e)
        {
            // Bounded by TotalPages from the last load, so Next stops at the last known page.
            if (_currentPage < TotalPages)
            {
                _currentPage++;
                LoadPage();
            }
        }

        private void LastPageButton_Click(object sender, RoutedEventArgs e)
        {
            int totalPages = TotalPages;
            if (totalPages > 0 && _currentPage != totalPages)
            {
                _currentPage = totalPages;
                LoadPage();
            }
        }

        private void JumpButton_Click(object sender, RoutedEventArgs e)
        {
            int page;
            string text = JumpPageBox.Text == null ? "" : JumpPageBox.Text.Trim();
            // Rejects non-numbers, zero and negatives; larger numbers are clamped below, e.g. 99
            // with 3 pages jumps to page 3.
            if (!int.TryParse(text, out page) || page < 1)
            {
                StatusText.Text = "请输入有效的页码";
                return;
            }

            int totalPages = TotalPages;
            if (totalPages == 0)
            {
                StatusText.Text = "暂无数据";
                return;
            }

            if (page > totalPages) page = totalPages;

            if (page != _currentPage)
            {
                _currentPage = page;
                LoadPage();
            }
            // The box is cleared only after a valid jump attempt; invalid input stays for
            // correction.
            JumpPageBox.Text = "";
        }

        private void PageSizeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Falls back to 100 when no item is selected or its content is not a positive number.
            int newSize = 100;
            ComboBoxItem item = PageSizeCombo.SelectedItem as ComboBoxItem;
            if (item != null)
            {
                int v;
                if (int.TryParse(item.Content == null ? "" : item.Content.ToString(), out v) && v > 0)
                    newSize = v;
            }

            if (newSize != _pageSize)
            {
                _pageSize = newSize;
                // Changing the size resets to page 1, since the old index may be past the new last
                // page.
                _currentPage = 1;
                if (IsLoaded) LoadPage();
            }
        }

        private void ExportButton_Click(object sender, RoutedEventArgs e)
        {
            DateTime? start;
            DateTime? end;
            byte? slave;
            byte? channelFilter;
            // Export uses the same filters as the grid, read fresh from the controls.
            ReadFilters(out start, out end, out slave, out channelFilter);

            if (string.IsNullOrEmpty(_currentProfileId))
            {
                StatusText.Text = "设备错误, 无法导出";
                return;
            }

            SaveFileDialog dlg = new SaveFileDialog();
            dlg.Filter = "Excel 工作簿 (*.xlsx)|*.xlsx";
            // The default name embeds the current local time down to the second.
            dlg.FileName = string.Format("history_{0:yyyyMMdd_HHmmss}.xlsx", DateTime.Now);
            dlg.DefaultExt = ".xlsx";
            dlg.Title = "导出历史记录";
            // A cancelled or closed dialog returns false or null, and either way nothing is
            // exported.
            if (!dlg.ShowDialog().GetValueOrDefault()) return;

            try
            {
                List<PivotColumnInfo> pivotCols = this.BuildPivotColumns(_currentProfileId, channelFilter ?? 0);
                History.ExportXlsxPivot(dlg.FileName, start, end, slave, _currentProfileId, channelFilter, pivotCols);
                StatusText.Text = "已导出: " + dlg.FileName;
                _vm.Log("SYS", "历史记录已导出: " + dlg.FileName);
            }
            catch (Exception ex)
            {
                StatusText.Text = "导出失败: " + ex.Message;
                _vm.Log("ERR", "导出历史失败: " + ex.Message);
            }
        }

        private void ClearButton_Click(object sender, RoutedEventArgs e)
        {
            DateTime? start;
            DateTime? end;
            byte? slave;
            byte? channelFilter;
            ReadFilters(out start, out end, out slave, out channelFilter);

            // The profile is not part of this test, so with no date, slave or channel the dialog
            // offers only a full clear.
            bool hasFilter = start.HasValue || end.HasValue || slave.HasValue || channelFilter.HasValue;

            string confirmText;
            MessageBoxButton confirmBtn;
            if (hasFilter)
            {
                confirmText = "当前设置了筛选条件。\n选择「是」清空全部历史记录；\n选择「否」仅清空当前筛选条件下的记录；\n选择「取消」不操作。";
                confirmBtn = MessageBoxButton.YesNoCancel;
            }
            else
            {
                confirmText = "确定清空全部历史记录吗? 此操作不可恢复。";
                confirmBtn = MessageBoxButton.YesNo;
            }

            MessageBoxResult res = MessageBox.Show(confirmText, "清空历史", confirmBtn, MessageBoxImage.Warning);

            // Cancel aborts; without filters No aborts; Yes always clears everything; No with
            // filters clears only matching records of the current profile.
            if (res == MessageBoxResult.Cancel) return;
            if (!hasFilter && res == MessageBoxResult.No) return;

            try
            {
                if (res == MessageBoxResult.Yes)
                {
                    History.Clear();
                    StatusText.Text = "已清空全部历史记录";
                    _vm.Log("SYS", "历史记录已清空(全部)");
                }
                else
                {
                    History.Clear(start, end, slave, _currentProfileId, channelFilter);
                    StatusText.Text = "已清空筛选条件下的历史记录";
                    _vm.Log("SYS", "历史记录已清空(按筛选条件)");
                }
                // Re-querying from page 1 refreshes the grid, the pager and the database size
                // display after the clear.
                ExecuteQuery();
            }
            catch (Exception ex)
            {
                StatusText.Text = "清空失败: " + ex.Message;
                _vm.Log("ERR", "清空历史失败: " + ex.Message);
            }
        }
    }
}
