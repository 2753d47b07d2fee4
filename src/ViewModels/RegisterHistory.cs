/*
 * Plain records for register history. HistoryEntry with its RegisterHistoryItem list is one saved
 * snapshot of a device's displayed values. HistoryRecordRow is one flattened row of query results.
 * PivotColumnInfo describes one column when rows are laid out per register.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace InsulationResistanceOnlineMonitor.ViewModels
{
    /// <summary>
    /// 历史记录查询行。
    /// </summary>
    public class HistoryRecordRow
    {
        public DateTime Timestamp { get; set; }
        public byte SlaveAddress { get; set; }
        public string DeviceTypeId { get; set; }
        public string DeviceTypeName { get; set; }
        public byte Channel { get; set; }
        public string RegisterKey { get; set; }
        public string RegisterName { get; set; }
        public string DisplayValue { get; set; }
        public string Unit { get; set; }

        /// <summary>
        /// Formats with millisecond precision in a fixed year-month-day, 24-hour pattern.
        /// </summary>
        public string TimestampText { get { return Timestamp.ToString("yyyy-MM-dd HH:mm:ss.fff"); } }
        public string SlaveAddressText { get { return SlaveAddress.ToString(); } }
    }

    /// <summary>
    /// 透视用列定义。
    /// </summary>
    public class PivotColumnInfo
    {
        /// <summary>
        /// This RegisterKey is plain text, not the RegisterKey struct.
        /// </summary>
        public string RegisterKey { get; set; }
        public string ColumnName { get; set; }
        public bool IsBitField { get; set; }
        /// <summary>
        /// No default list is created, so this stays null until set.
        /// </summary>
        public List<string> BitFieldNames { get; set; }
    }

    /// <summary>
    /// 单个寄存器的显示快照（用于历史记录保存）。
    /// </summary>
    [DataContract]
    public class RegisterHistoryItem
    {
        [DataMember]
        public string RegisterKey { get; set; }

        [DataMember]
        public string RegisterName { get; set; }

        [DataMember]
        public string DisplayValue { get; set; }

        [DataMember]
        public string Unit { get; set; }
    }

    /// <summary>
    /// 一条历史记录——对应数据库中的一行。
    /// </summary>
    [DataContract]
    public class HistoryEntry
    {
        [DataMember]
        public DateTime Timestamp { get; set; }

        [DataMember]
        public byte SlaveAddress { get; set; }

        [DataMember]
        public string DeviceTypeId { get; set; }

        [DataMember]
        public byte Channel { get; set; }

        /// <summary>
        /// Has no initializer, so Items is null until a caller assigns a list.
        /// </summary>
        [DataMember]
        public List<RegisterHistoryItem> Items { get; set; }
    }
}
