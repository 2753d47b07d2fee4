using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using InsulationResistanceOnlineMonitor.ViewModels;
using Microsoft.Data.Sqlite;
using MiniExcelLibs;
using Xunit;

namespace InsulationResistanceOnlineMonitor.Tests
{
    public class HistoryStoreTests : IDisposable
    {
        private static readonly DateTime T0 = new DateTime(2026, 12, 1, 8, 0, 0);
        private readonly HistoryStore _store;

        public HistoryStoreTests()
        {
            AppFolder.Reset();
            _store = new HistoryStore();
        }

        public void Dispose()
        {
            _store.Dispose();
        }

        private void Add(int seconds, byte slave, string deviceTypeId, byte channel, params RegisterHistoryItem[] items)
        {
            _store.Add(new HistoryEntry { Timestamp = T0.AddSeconds(seconds), SlaveAddress = slave, DeviceTypeId = deviceTypeId, Channel = channel, Items = items.ToList() });
        }

        private static RegisterHistoryItem Item(string key, string name, string value, string unit = "")
        {
            return new RegisterHistoryItem { RegisterKey = key, RegisterName = name, DisplayValue = value, Unit = unit };
        }

        [Fact]
        public void FiltersPagesAndClearsByGroup()
        {
            for (int s = 0; s < 3; s++) Add(s, 1, "A", 0, Item("04:0000", "阻值", "50" + s), Item("04:0000", "单位", "MΩ"));
            Add(0, 2, "B", 1, Item("03:0001", "电压", "1"));
            Add(0, 2, "B", 2, Item("03:0001", "电压", "2"));
            Add(1, 2, "B", 0, Item("03:0001", "电压", "0"));

            long total;
            var page1 = _store.GetFlatRowsByFilterPaged(null, null, 1, null, null, 1, 2, out total);
            Assert.Equal(3, total);
            Assert.Equal(4, page1.Count);
            var page2 = _store.GetFlatRowsByFilterPaged(null, null, 1, null, null, 9, 2, out total);
            Assert.Equal(new[] { "502", "MΩ" }, page2.Select(r => r.DisplayValue));

            // A channel filter keeps that channel and the whole-device channel 0 rows.
            var channel1 = _store.GetFlatRowsByFilterPaged(null, null, 2, "B", 1, 1, 10, out total);
            Assert.Equal(new[] { "1", "0" }, channel1.Select(r => r.DisplayValue));
            _store.GetFlatRowsByFilterPaged(T0.AddSeconds(1), T0.AddSeconds(2), 1, null, null, 1, 10, out total);
            Assert.Equal(2, total);
            Assert.Equal(6, _store.GetAll().Count);

            _store.Clear(null, null, 2, null, null);
            Assert.False(_store.HasRecordsForSlave(2));
            Assert.True(_store.HasRecordsForSlave(1));
            _store.Clear();
            Assert.Equal(0, _store.GetRecordCount());

            // A refused write survives the timer's tries, is reported to a caller that flushes and
            // is written once the database takes it again.
            using (var conn = new SqliteConnection("Data Source=" + Path.Combine(AppFolder.BaseDirectory, "history", "history.db")))
            {
                conn.Open();
                var cmd = conn.CreateCommand();
                cmd.CommandText = "CREATE TRIGGER refuse BEFORE INSERT ON HistoryRecords BEGIN SELECT RAISE(ABORT, 'refused'); END;";
                cmd.ExecuteNonQuery();
                try
                {
                    Add(9, 7, "A", 0, Item("04:0000", "阻值", "9"));
                    Thread.Sleep(3500);
                    Assert.Throws<SqliteException>(() => _store.HasRecordsForSlave(7));
                }
                finally
                {
                    cmd.CommandText = "DROP TRIGGER refuse;";
                    cmd.ExecuteNonQuery();
                }
            }
            Assert.True(_store.HasRecordsForSlave(7));
            Assert.Single(_store.GetAll());
        }

        [Fact]
        public void CsvExportQuotesCommasQuotesAndLineBreaks()
        {
            Add(0, 3, "A", 0, Item("03:0002", "a,b", "x\"y", "Ω"), Item("03:0003", "plain", "line1\nline2"));
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".csv");
            try
            {
                _store.ExportCsv(path, null, null, null, null, null, id => id == "A" ? "3580" : null);
                string text = File.ReadAllText(path);
                Assert.StartsWith("\uFEFF时间,从站,设备类型,寄存器名,解释值,单位", text);
                Assert.Contains("2026-12-01 08:00:00,3,3580,\"a,b\",\"x\"\"y\",Ω", text);
                Assert.Contains(",plain,\"line1\nline2\",", text);
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void XlsxPivotWritesHeaderAndOneRowPerGroup()
        {
            Add(0, 1, "A", 0, Item("04:0000", "阻值", "500"), Item("04:0000", "单位", "MΩ"), Item("03:0010", "电压", "12", "V"));
            Add(5, 1, "A", 0, Item("04:0000", "单位", "GΩ"), Item("04:0000", "阻值", "2"));
            var columns = new List<PivotColumnInfo>
            {
                new PivotColumnInfo { RegisterKey = "04:0000", ColumnName = "绝缘电阻", IsBitField = true, BitFieldNames = new List<string> { "阻值", "单位" } },
                new PivotColumnInfo { RegisterKey = "03:0010", ColumnName = "电压" }
            };
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".xlsx");
            string emptyPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".xlsx");
            try
            {
                _store.ExportXlsxPivot(path, null, null, 1, "A", null, columns);
                var rows = MiniExcel.Query(path).Cast<IDictionary<string, object>>().ToList();
                Assert.Equal(new object[] { "时间", "从站", "绝缘电阻", "电压" }, rows[0].Values.ToArray());
                Assert.Equal(3, rows.Count);
                Assert.Equal(T0, Convert.ToDateTime(rows[1]["A"]));
                Assert.Equal(1, Convert.ToInt32(rows[1]["B"]));
                Assert.Equal("500 MΩ", rows[1]["C"]);
                Assert.Equal("12V", rows[1]["D"]);
                Assert.Equal("2 GΩ", rows[2]["C"]);

                // With no matching rows the sheet still carries the headers.
                _store.ExportXlsxPivot(emptyPath, null, null, 9, null, null, columns);
                var empty = MiniExcel.Query(emptyPath).Cast<IDictionary<string, object>>().ToList();
                Assert.Equal(new object[] { "时间", "从站", "绝缘电阻", "电压" }, Assert.Single(empty).Values.ToArray());
            }
            finally
            {
                File.Delete(path);
                File.Delete(emptyPath);
            }
        }
    }
}
