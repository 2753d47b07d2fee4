/*
 * Keeps insulation-resistance history in a SQLite file under the application folder, with new
 * entries queued in memory and written in batches. Add queues an entry. Flush moves the whole
 * queue into the database in one transaction, one row per register item, then appends the entries
 * to a size-capped in-memory cache. Flush runs from a three-second timer, when 100 entries are
 * waiting, before every query and export, and on Dispose. Filtered reads, deletes and exports
 * share one WHERE builder, so time, slave, device type and channel filters mean the same in each.
 * Pivot exports stream rows grouped by timestamp, slave and channel into one output row per group.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Microsoft.Data.Sqlite;
using MiniExcelLib.Core.Attributes;
using MiniExcelLib.OpenXml;
using MiniExcelLib;

namespace InsulationResistanceOnlineMonitor.ViewModels
{
    /// <summary>
    /// Owns a timer, so it must be disposed; Dispose stops the timer and writes whatever is still
    /// queued.
    /// </summary>
    public class HistoryStore : IDisposable
    {
        /// <summary>
        /// Full path of the SQLite file, fixed in the constructor; every connection is opened
        /// against this path.
        /// </summary>
        private readonly string _dbPath;
        /// <summary>
        /// Entries accepted by Add but not yet written; a concurrent queue because Add and the
        /// timer callback can run on different threads.
        /// </summary>
        private readonly ConcurrentQueue<HistoryEntry> _pending = new ConcurrentQueue<HistoryEntry>();
        /// <summary>
        /// Entries already committed to the database, oldest first; trimmed from the front in Flush
        /// so it never holds more than MaxCacheEntries entries (entries, not register rows).
        /// </summary>
        private readonly List<HistoryEntry> _cache = new List<HistoryEntry>();
        /// <summary>
        /// Guards every read and write of _cache.
        /// </summary>
        private readonly object _cacheLock = new object();
        /// <summary>
        /// Serialises Flush (and Clear against it) so two batches never drain the queue or insert at
        /// the same time, which keeps each entry's rows contiguous by Id; the pivot grouping relies
        /// on that.
        /// </summary>
        private readonly object _flushLock = new object();
        /// <summary>
        /// Fires Flush on a thread-pool thread; set to null in Dispose so a second Dispose does
        /// nothing.
        /// </summary>
        private Timer _flushTimer;

        /// <summary>
        /// 内存缓存中的最大记录条数，超出时丢弃最早的缓存记录。
        /// 所有数据都写入 SQLite，这个值只影响运行时内存占用，不影响数据是否落盘。
        /// </summary>
        public int MaxCacheEntries { get; set; } = 20000;

        /// <summary>
        /// 当前内存缓存中的记录条数。
        /// </summary>
        public int CacheCount
        {
            get { lock (_cacheLock) { return _cache.Count; } }
        }

        /// <summary>
        /// The database folder and schema are created before the timer starts, so the first timed
        /// Flush never meets a missing table.
        /// </summary>
        public HistoryStore()
        {
            string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "history");
            if (!Directory.Exists(dir))
                Directory.CreateDirectory(dir);
            _dbPath = Path.Combine(dir, "history.db");
            InitDatabase();
            // First tick after 3000 ms, then every 3000 ms; the state argument is unused by Flush.
            // A failed timed write stays queued for the next tick.
            _flushTimer = new Timer(state => { try { Flush(state); } catch (Exception) { } }, null, 3000, 3000);
        }

        /// <summary>
        /// Creates the table and indexes if absent and switches the journal to WAL, then brings an
        /// existing table up to the current column set. CREATE TABLE IF NOT EXISTS leaves an
        /// existing table unchanged, which is why the migration calls follow it.
        /// </summary>
        private void InitDatabase()
        {
            using (var conn = OpenConnection())
            {
                conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = @"
CREATE TABLE IF NOT EXISTS HistoryRecords (
    Id            INTEGER PRIMARY KEY AUTOINCREMENT,
    Timestamp     TEXT NOT NULL,
    SlaveAddress  INTEGER NOT NULL,
    DeviceTypeId  TEXT NOT NULL,
    Channel       INTEGER NOT NULL DEFAULT 0,
    RegisterKey   TEXT NOT NULL DEFAULT '',
    RegisterName  TEXT NOT NULL,
    DisplayValue  TEXT NOT NULL,
    Unit          TEXT
);
CREATE INDEX IF NOT EXISTS idx_history_ts ON HistoryRecords(Timestamp);
CREATE INDEX IF NOT EXISTS idx_history_slave ON HistoryRecords(SlaveAddress);
CREATE INDEX IF NOT EXISTS idx_history_dev ON HistoryRecords(DeviceTypeId);
PRAGMA journal_mode=WAL;";
                    // All statements in the text run in this one call, in order.
                    cmd.ExecuteNonQuery();
                }
                // Renames DeviceType to DeviceTypeId only when the old name exists and the new one
                // does not, so repeated start-ups are no-ops.
                MigrateOldColumn(conn, "HistoryRecords", "DeviceType", "DeviceTypeId");
                // Added columns take their DEFAULT value on existing rows: an empty RegisterKey
                // and Channel 0.
                MigrateAddColumn(conn, "HistoryRecords", "RegisterKey", "TEXT NOT NULL DEFAULT ''");
                MigrateAddColumn(conn, "HistoryRecords", "Channel", "INTEGER NOT NULL DEFAULT 0");
            }
        }

        private static void MigrateOldColumn(SqliteConnection conn, string table,
            string oldCol, string newCol)
        {
            // SQLite column names are case-insensitive, so the lookup ignores case too.
            var cols = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = $"PRAGMA table_info({table});";
                using (var r = cmd.ExecuteReader())
                {
                    while (r.Read())
                        cols.Add(r.GetString(1));
                }
            }
            if (cols.Contains(oldCol) && !cols.Contains(newCol))
            {
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = $"ALTER TABLE {table} RENAME COLUMN {oldCol} TO {newCol};";
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Adds a column with the given SQL definition when the table lacks it; a column that
        /// already exists is left as it is, even if its definition differs.
        /// </summary>
        private static void MigrateAddColumn(SqliteConnection conn, string table,
            string col, string definition)
        {
            var cols = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = $"PRAGMA table_info({table});";
                using (var r = cmd.ExecuteReader())
                {
                    while (r.Read())
                        cols.Add(r.GetString(1));
                }
            }
            if (!cols.Contains(col))
            {
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = $"ALTER TABLE {table} ADD COLUMN {col} {definition};";
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Returns a new, unopened connection; every caller opens it and disposes it within one
        /// method. ReadWriteCreate creates the file if it is missing.
        /// </summary>
        private SqliteConnection OpenConnection()
        {
            var builder = new SqliteConnectionStringBuilder
            {
                DataSource = _dbPath,
                Mode = SqliteOpenMode.ReadWriteCreate,
                Cache = SqliteCacheMode.Shared
            };
            return new SqliteConnection(builder.ToString());
        }

        /// <summary>
        /// Returns the length of the main database file only; in WAL mode, recently committed pages
        /// may still sit in the separate -wal file and are not counted here.
        /// </summary>
        public long GetDatabaseSizeBytes()
        {
            if (!File.Exists(_dbPath)) return 0;
            return new FileInfo(_dbPath).Length;
        }

        /// <summary>
        /// Counts register rows, not entries, and does not flush first, so queued entries are not
        /// included.
        /// </summary>
        public long GetRecordCount()
        {
            return ExecuteScalarLong("SELECT COUNT(*) FROM HistoryRecords;", null);
        }

        /// <summary>
        /// Flushes first so that entries still in the queue for this slave are counted.
        /// </summary>
        public bool HasRecordsForSlave(byte slaveAddress)
        {
            Flush(null);
            return ExecuteScalarLong("SELECT COUNT(*) FROM HistoryRecords WHERE SlaveAddress = @slave",
                new Dictionary<string, object> { { "@slave", (int)slaveAddress } }) > 0;
        }

        /// <summary>
        /// Runs a single-value query on its own connection; a null result becomes 0, and any
        /// numeric result is widened to long.
        /// </summary>
        private long ExecuteScalarLong(string sql, Dictionary<string, object> parameters)
        {
            using (var conn = OpenConnection())
            {
                conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = sql;
                    AddParameters(cmd, parameters);
                    var result = cmd.ExecuteScalar();
                    return result == null ? 0 : Convert.ToInt64(result);
                }
            }
        }

        private static void AddParameters(SqliteCommand cmd, Dictionary<string, object> parameters)
        {
            if (parameters == null) return;
            foreach (var kv in parameters)
            {
                cmd.Parameters.AddWithValue(kv.Key, kv.Value);
            }
        }

        /// <summary>
        /// Entries that are null or have no items are silently dropped, because they would produce
        /// no rows.
        /// </summary>
        public void Add(HistoryEntry entry)
        {
            if (entry == null || entry.Items == null || entry.Items.Count == 0) return;
            _pending.Enqueue(entry);
            // Once 100 entries are queued, the write happens on the caller's thread instead of
            // waiting for the timer.
            if (_pending.Count >= 100)
            {
                // A failed write stays queued for the timer's next tick.
                try { Flush(null); } catch (Exception) { }
            }
        }

        /// <summary>
        /// Signature matches TimerCallback; callers outside the timer pass null. Drains the queue,
        /// inserts one row per item in a single transaction, then caches the batch. If the insert
        /// throws, the batch is neither committed nor cached but queued again, ahead of newer
        /// entries, and the exception propagates.
        /// </summary>
        public void Flush(object state)
        {
            // Cheap check before locking; the same check repeats inside the lock because another
            // thread may have drained the queue in between.
            if (_pending.IsEmpty) return;
            lock (_flushLock)
            {
                if (_pending.IsEmpty) return;

                var batch = new List<HistoryEntry>();
                HistoryEntry e;
                while (_pending.TryDequeue(out e))
                {
                    batch.Add(e);
                }

                if (batch.Count == 0) return;

                // The batch has already been dequeued here, so if this block throws, it goes back
                // to the front of the queue for the next Flush, and the caller sees the error.
                try
                {
                    using (var conn = OpenConnection())
                    {
                        conn.Open();
                        using (var tx = conn.BeginTransaction())
                        {
                            using (var cmd = conn.CreateCommand())
                            {
                                cmd.Transaction = tx;
                                cmd.CommandText = @"INSERT INTO HistoryRecords
    (Timestamp, SlaveAddress, DeviceTypeId, Channel, RegisterKey, RegisterName, DisplayValue, Unit)
VALUES (@ts, @slave, @dev, @channel, @rkey, @name, @val, @unit)";
                                // The command is prepared once with typed parameters and only the
                                // values change per row, avoiding a new command for each item.
                                var pTs = cmd.Parameters.Add("@ts", SqliteType.Text);
                                var pSlave = cmd.Parameters.Add("@slave", SqliteType.Integer);
                                var pDev = cmd.Parameters.Add("@dev", SqliteType.Text);
                                var pChannel = cmd.Parameters.Add("@channel", SqliteType.Integer);
                                var pRKey = cmd.Parameters.Add("@rkey", SqliteType.Text);
                                var pName = cmd.Parameters.Add("@name", SqliteType.Text);
                                var pVal = cmd.Parameters.Add("@val", SqliteType.Text);
                                var pUnit = cmd.Parameters.Add("@unit", SqliteType.Text);

                                foreach (var entry in batch)
                                {
                                    // Fixed-width text with milliseconds. All timestamps share this
                                    // layout, so string comparison in SQL matches chronological order;
                                    // BuildWhere relies on this.
                                    string tsStr = entry.Timestamp.ToString("yyyy-MM-dd HH:mm:ss.fff");
                                    pSlave.Value = entry.SlaveAddress;
                                    pDev.Value = entry.DeviceTypeId ?? "";
                                    pChannel.Value = (int)entry.Channel;

                                    // One database row per register item; all rows of an entry share
                                    // its timestamp, slave, device type and channel, which is how the
                                    // readers regroup them.
                                    foreach (var item in entry.Items)
                                    {
                                        pTs.Value = tsStr;
                                        pRKey.Value = item.RegisterKey ?? "";
                                        pName.Value = item.RegisterName ?? "";
                                        pVal.Value = item.DisplayValue ?? "";
                                        pUnit.Value = item.Unit ?? "";
                                        cmd.ExecuteNonQuery();
                                    }
                                }
                                tx.Commit();
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    var requeue = new List<HistoryEntry>(batch);
                    while (_pending.TryDequeue(out e)) requeue.Add(e);
                    foreach (var entry in requeue) _pending.Enqueue(entry);
                    throw;
                }

                // Caching happens only after a successful commit, so the cache never holds entries
                // missing from the database.
                lock (_cacheLock)
                {
                    _cache.AddRange(batch);
                    // Example: with MaxCacheEntries 20000 and 20150 cached entries, the first 150
                    // (the oldest) are removed.
                    if (_cache.Count > MaxCacheEntries)
                    {
                        _cache.RemoveRange(0, _cache.Count - MaxCacheEntries);
                    }
                }
            }
        }

        /// <summary>
        /// Returns every entry rebuilt from the database once; the cached entries are all committed
        /// there already.
        /// </summary>
        public List<HistoryEntry> GetAll()
        {
            Flush(null);
            return LoadFromDb("1=1", null);
        }

        /// <summary>
        /// Both ends are inclusive, as in BuildWhere.
        /// </summary>
        public List<HistoryEntry> GetByTimeRange(DateTime start, DateTime end)
        {
            return GetByFilter(start, end, null, null, null);
        }

        public List<HistoryEntry> GetBySlave(byte slave)
        {
            return GetByFilter(null, null, slave, null, null);
        }

        /// <summary>
        /// 按驱动设备类型ID过滤记录
        /// </summary>
        public List<HistoryEntry> GetByDeviceTypeId(string deviceTypeId)
        {
            return GetByFilter(null, null, null, deviceTypeId, null);
        }

        /// <summary>
        /// 按给定条件过滤导出。任一条件为 null/空时，表示不按该条件限制。
        /// </summary>
        public List<HistoryEntry> GetByFilter(DateTime? start, DateTime? end,
                                              byte? slave, string deviceTypeId, byte? channel)
        {
            Flush(null);
            var parameters = BuildWhere(start, end, slave, deviceTypeId, channel, out string whereClause);
            return LoadFromDb(whereClause, parameters);
        }

        /// <summary>
        /// 按给定条件查询，返回逐行展开的记录，不按分组聚合。
        /// </summary>
        public List<HistoryRecordRow> GetFlatRowsByFilter(DateTime? start, DateTime? end,
                                                           byte? slave, string deviceTypeId, byte? channel)
        {
            Flush(null);
            var parameters = BuildWhere(start, end, slave, deviceTypeId, channel, out string whereClause);
            return LoadFlatRows(whereClause, parameters);
        }

        /// <summary>
        /// 获取数据库中实际存在的驱动设备类型ID列表
        /// </summary>
        public List<string> GetDistinctDeviceTypeIds()
        {
            Flush(null);
            var list = new List<string>();
            using (var conn = OpenConnection())
            {
                conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "SELECT DISTINCT DeviceTypeId FROM HistoryRecords ORDER BY DeviceTypeId;";
                    using (var r = cmd.ExecuteReader())
                    {
                        while (r.Read())
                        {
                            string v = r.GetString(0);
                            if (!string.IsNullOrEmpty(v)) list.Add(v);
                        }
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// With no filters, this empties the queue, the cache and the whole table.
        /// </summary>
        public void Clear()
        {
            Clear(null, null, null, null, null);
        }

        /// <summary>
        /// 按给定条件删除记录。start/end/slave/deviceTypeId/channel 任一为 null 表示不限制该条件。
        /// </summary>
        public void Clear(DateTime? start, DateTime? end, byte? slave, string deviceTypeId, byte? channel)
        {
            // An empty deviceTypeId counts as no filter, matching BuildWhere.
            bool anyFilter = start.HasValue || end.HasValue || slave.HasValue
                             || !string.IsNullOrEmpty(deviceTypeId) || channel.HasValue;

            // Taken like Flush, so a batch being written cannot land after this delete.
            lock (_flushLock)
            {
                // 内存缓存与待写队列按相同条件擦除
                if (!anyFilter)
                {
                    lock (_cacheLock) { _cache.Clear(); }
                    HistoryEntry e;
                    // Drains the queue, discarding everything.
                    while (_pending.TryDequeue(out e)) { }
                }
                else
                {
                    lock (_cacheLock)
                    {
                        // The in-memory match uses MatchesFilter, which mirrors BuildWhere, so memory
                        // and database lose the same records.
                        _cache.RemoveAll(e => MatchesFilter(e, start, end, slave, deviceTypeId, channel));
                    }
                    // A ConcurrentQueue cannot remove items in place, so it is drained and survivors
                    // are re-enqueued in their original order.
                    var keep = new List<HistoryEntry>();
                    HistoryEntry item;
                    while (_pending.TryDequeue(out item))
                    {
                        if (!MatchesFilter(item, start, end, slave, deviceTypeId, channel))
                            keep.Add(item);
                    }
                    foreach (var k in keep) _pending.Enqueue(k);
                }

                // With no filter the clause is "1=1", so the DELETE removes every row.
                var parameters = BuildWhere(start, end, slave, deviceTypeId, channel, out string whereClause);
                using (var conn = OpenConnection())
                {
                    conn.Open();
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = "DELETE FROM HistoryRecords WHERE " + whereClause + ";";
                        AddParameters(cmd, parameters);
                        cmd.ExecuteNonQuery();
                    }
                }
            }
        }

        /// <summary>
        /// In-memory version of BuildWhere: both time bounds are inclusive, an empty deviceTypeId
        /// is ignored, and a null entry never matches, so it is never removed.
        /// </summary>
        private static bool MatchesFilter(HistoryEntry e, DateTime? start, DateTime? end,
                                          byte? slave, string deviceTypeId, byte? channel)
        {
            if (e == null) return false;
            if (start.HasValue && e.Timestamp < start.Value) return false;
            if (end.HasValue && e.Timestamp > end.Value) return false;
            if (slave.HasValue && e.SlaveAddress != slave.Value) return false;
            if (!string.IsNullOrEmpty(deviceTypeId) && e.DeviceTypeId != deviceTypeId) return false;
            if (channel.HasValue)
            {
                // 与 SQL 口径对齐：选 CH0 时只匹配 Channel=0 的行；
                // 选通道 N（N≠0）时匹配 Channel=0 或 Channel=N。
                if (channel.Value == 0)
                {
                    // Example: filter CH0 keeps only Channel 0.
                    if (e.Channel != 0) return false;
                }
                else
                {
                    // Example: filter channel 3 keeps Channel 0 and Channel 3 and rejects Channel
                    // 2.
                    if (e.Channel != 0 && e.Channel != channel.Value) return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Exports every row with no filter, using raw device type IDs.
        /// </summary>
        public void ExportCsv(string filePath)
        {
            ExportCsv(filePath, null, null, null, null, null, null);
        }

        /// <summary>
        /// 按给定条件导出 CSV。start/end/slave/deviceTypeId/channel 任一为 null 表示不限制该维度。
        /// deviceTypeResolver 用于把数据库里的 DeviceTypeId 解析成显示名，可为 null。
        /// </summary>
        public void ExportCsv(string filePath, DateTime? start, DateTime? end,
                              byte? slave, string deviceTypeId, byte? channel,
                              Func<string, string> deviceTypeResolver)
        {
            // Flushes first so queued entries appear in the file.
            Flush(null);

            var parameters = BuildWhere(start, end, slave, deviceTypeId, channel, out string whereClause);

            // 导出为「一行 CSV 一条记录」，直接遍历数据库结果逐行写出，
            // 不把整个结果集放进内存。
            const string tableName = "HistoryRecords";
            const string orderClause = " ORDER BY Id;";

            string selectSql = "SELECT Timestamp, SlaveAddress, DeviceTypeId, RegisterKey, RegisterName, DisplayValue, Unit" +
                               " FROM " + tableName + " WHERE " + whereClause + orderClause;

            using (var conn = OpenConnection())
            {
                conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = selectSql;
                    AddParameters(cmd, parameters);

                    using (var reader = cmd.ExecuteReader())
                    using (var writer = new StreamWriter(filePath, false, new UTF8Encoding(false)))
                    {
                        // The encoding writes no preamble, so the BOM is written here explicitly
                        // as the first character; the file therefore starts with exactly one UTF-8
                        // BOM.
                        writer.Write('\uFEFF');
                        // Six columns: time, slave, device type, register name, value, unit. The
                        // channel is not written.
                        writer.WriteLine("时间,从站,设备类型,寄存器名,解释值,单位");
                        while (reader.Read())
                        {
                            string tsRaw = reader.GetString(0);
                            int slaveAddr = reader.GetInt32(1);
                            string devIdRaw = reader.GetString(2);
                            string regName = reader.GetString(4);
                            string dispVal = reader.GetString(5);
                            // Unit is the only nullable column in the schema, so only it is
                            // checked for NULL.
                            string unitVal = reader.IsDBNull(6) ? "" : reader.GetString(6);

                            // Falls back to the raw ID when there is no resolver or it returns
                            // null or empty.
                            string displayDevName = devIdRaw;
                            if (deviceTypeResolver != null)
                            {
                                string resolved = deviceTypeResolver(devIdRaw);
                                if (!string.IsNullOrEmpty(resolved)) displayDevName = resolved;
                            }

                            // The timestamp is not escaped; it is assumed to contain no comma,
                            // quote or newline. The slave is a plain integer.
                            writer.WriteLine(string.Format("{0},{1},{2},{3},{4},{5}",
                                FormatCsvTimestamp(tsRaw),
                                slaveAddr,
                                CsvEscape(displayDevName),
                                CsvEscape(regName),
                                CsvEscape(dispVal),
                                CsvEscape(unitVal)));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 导出数据透视 CSV：每行 = (时间, 从站, 通道) 分组，每个给定的寄存器列一列。
        /// 分组逐行写出（每次只持有当前分组的 string[]），大数据量下也不吃内存。
        /// </summary>
        public void ExportCsvPivot(string filePath,
                                   DateTime? start, DateTime? end,
                                   byte? slave,
                                   string deviceTypeId, byte? channel,
                                   List<PivotColumnInfo> columns)
        {
            // A null column list produces a file with only the time and slave columns.
            if (columns == null) columns = new List<PivotColumnInfo>();
            Flush(null);
            int colCount = columns.Count;
            using (var writer = new StreamWriter(filePath, false, new UTF8Encoding(false)))
            {
                // One explicit BOM, as in ExportCsv.
                writer.Write('\uFEFF');

                var sb = new StringBuilder();
                sb.Append("时间,从站");
                for (int i = 0; i < colCount; i++)
                {
                    sb.Append(',');
                    sb.Append(CsvEscape(columns[i].ColumnName ?? ""));
                }
                writer.WriteLine(sb.ToString());

                // Rows come lazily from the database reader, which stays open until this loop
                // finishes or throws.
                foreach (var row in EnumeratePivotRows(start, end, slave, deviceTypeId, channel, columns))
                {
                    // Reuses the builder for each row instead of allocating a new one.
                    sb.Length = 0;
                    sb.Append(CsvEscape(FormatCsvTimestamp(row.TimestampRaw)));
                    sb.Append(',');
                    // Formatted with the invariant culture so the number never picks up
                    // culture-specific characters.
                    sb.Append(row.SlaveAddress.ToString(CultureInfo.InvariantCulture));
                    for (int i = 0; i < colCount; i++)
                    {
                        sb.Append(',');
                        // Values left null (a column with no matching reading in this group)
                        // become empty cells.
                        sb.Append(CsvEscape(row.Values[i] ?? ""));
                    }
                    writer.WriteLine(sb.ToString());
                }
            }
        }

        /// <summary>
        /// 导出数据透视 XLSX：每行 = (时间, 从站, 通道) 分组，每个给定的寄存器列一列。
        /// 与 CSV 透视导出共用同一行来源，经 MiniExcel 分组逐行流式写出。
        /// </summary>
        public void ExportXlsxPivot(string filePath,
                                    DateTime? start, DateTime? end,
                                    byte? slave,
                                    string deviceTypeId, byte? channel,
                                    List<PivotColumnInfo> columns)
        {
            // Like ExportCsvPivot, a null column list leaves only time and slave.
            if (columns == null) columns = new List<PivotColumnInfo>();
            Flush(null);

            // Column keys Timestamp, Slave and C0..Cn must match the dictionary keys produced by
            // ToMiniExcelRows and the column names of CreateEmptyPivotTable.
            var dynColumns = new List<DynamicExcelColumn>();
            dynColumns.Add(new DynamicExcelColumn("Timestamp") { Index = 0, Name = "时间", Width = 22, Format = "yyyy-mm-dd hh:mm:ss" });
            dynColumns.Add(new DynamicExcelColumn("Slave") { Index = 1, Name = "从站", Width = 8 });
            for (int i = 0; i < columns.Count; i++)
            {
                // Bit-field columns are wider because CompletePivotRow joins several bit values
                // into one cell.
                dynColumns.Add(new DynamicExcelColumn("C" + i) { Index = i + 2, Name = columns[i].ColumnName ?? "", Width = columns[i].IsBitField ? 32 : 18 });
            }
            var config = new OpenXmlConfiguration
            {
                DynamicColumns = dynColumns.ToArray(),
                AutoFilter = false
            };

            // Nothing is read yet; the query runs only when the enumerator below first moves.
            var rows = EnumeratePivotRows(start, end, slave, deviceTypeId, channel, columns);
            var exporter = MiniExcelLib.MiniExcelV2.Exporters.GetOpenXmlExporter();
            using (var enu = ToMiniExcelRows(rows, columns.Count).GetEnumerator())
            {
                // Reads the first row ahead. If there is one, the export continues from that row
                // without running the query again. If there are none, an empty table with the same
                // columns is exported instead, so the sheet still has the headers.
                object sheetData = enu.MoveNext() ? EnumerateFromCurrent(enu) : CreateEmptyPivotTable(columns);
                // Runs inside the using block so the enumerator, and with it the database reader,
                // is disposed only after the whole sheet is written.
                exporter.Export(filePath, sheetData, true, "Sheet1", true, config);
            }
        }

        /// <summary>
        /// Expects an enumerator already moved onto a valid item; do-while yields that current item
        /// first and then continues. It fails when given a fresh enumerator.
        /// </summary>
        private static IEnumerable<IDictionary<string, object>> EnumerateFromCurrent(IEnumerator<IDictionary<string, object>> enumerator)
        {
            do
            {
                yield return enumerator.Current;
            } while (enumerator.MoveNext());
        }

        /// <summary>
        /// Column names and types mirror the row dictionaries: a DateTime timestamp, an int slave,
        /// and string value columns C0..Cn.
        /// </summary>
        private static System.Data.DataTable CreateEmptyPivotTable(List<PivotColumnInfo> columns)
        {
            var table = new System.Data.DataTable();
            table.Columns.Add("Timestamp", typeof(DateTime));
            table.Columns.Add("Slave", typeof(int));
            for (int i = 0; i < columns.Count; i++)
            {
                table.Columns.Add("C" + i, typeof(string));
            }
            return table;
        }

        /// <summary>
        /// Converts each pivot row into a dictionary keyed by the export column keys, keeping
        /// enumeration lazy.
        /// </summary>
        private static IEnumerable<IDictionary<string, object>> ToMiniExcelRows(IEnumerable<PivotExportRow> rows, int columnCount)
        {
            foreach (var row in rows)
            {
                var dict = new Dictionary<string, object>(StringComparer.Ordinal);
                DateTime ts;
                // A parsed DateTime lets the sheet apply the column's date format. An unparsable
                // value is written as a trimmed string instead.
                dict["Timestamp"] = TryParseHistoryTimestamp(row.TimestampRaw, out ts) ? (object)ts : FormatCsvTimestamp(row.TimestampRaw);
                dict["Slave"] = row.SlaveAddress;
                for (int i = 0; i < columnCount; i++)
                {
                    // Empty strings replace null so missing readings become blank cells.
                    dict["C" + i] = row.Values[i] ?? "";
                }
                yield return dict;
            }
        }

        /// <summary>
        /// First tries the stored format with and without milliseconds using the invariant culture,
        /// then falls back to a culture-dependent general parse.
        /// </summary>
        private static bool TryParseHistoryTimestamp(string raw, out DateTime timestamp)
        {
            return DateTime.TryParseExact(raw, new[] { "yyyy-MM-dd HH:mm:ss.fff", "yyyy-MM-dd HH:mm:ss" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out timestamp)
                || DateTime.TryParse(raw, out timestamp);
        }

        /// <summary>流式扫描 SQLite，产出透视导出的每一行 (时间, 从站, 各寄存器列值)。CSV 与 XLSX 透视导出共用。</summary>
        private IEnumerable<PivotExportRow> EnumeratePivotRows(DateTime? start, DateTime? end,
                                          byte? slave,
                                          string deviceTypeId, byte? channel,
                                          List<PivotColumnInfo> columns)
        {
            // Builds lookup tables from RegisterKey and from ColumnName to column position. When
            // two columns share a key or name, the first one wins.
            int colCount = columns.Count;
            var keyToIndex = new Dictionary<string, int>(StringComparer.Ordinal);
            var nameToIndex = new Dictionary<string, int>(StringComparer.Ordinal);
            for (int i = 0; i < colCount; i++)
            {
                var c = columns[i];
                if (!string.IsNullOrEmpty(c.RegisterKey) && !keyToIndex.ContainsKey(c.RegisterKey))
                    keyToIndex[c.RegisterKey] = i;
                if (!string.IsNullOrEmpty(c.ColumnName) && !nameToIndex.ContainsKey(c.ColumnName))
                    nameToIndex[c.ColumnName] = i;
            }

            // The same filter as the other readers. Rows are read in Id order, which keeps each
            // flushed entry's items together.
            var parameters = BuildWhere(start, end, slave, deviceTypeId, channel, out string whereClause);
            const string tableName = "HistoryRecords";
            const string orderClause = " ORDER BY Id;";

            using (var conn = OpenConnection())
            {
                conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "SELECT Timestamp, SlaveAddress, Channel, RegisterKey, RegisterName, DisplayValue, Unit" +
                                      " FROM " + tableName + " WHERE " + whereClause + orderClause;
                    AddParameters(cmd, parameters);
                    using (var reader = cmd.ExecuteReader())
                    {
                        string curGroup = null;
                        PivotExportRow curRow = null;
                        string[] curValues = null;
                        // Bit-field readings for the current group, keyed by column index and then
                        // by register name; they are combined into one cell when the group ends.
                        var bitBufs = new Dictionary<int, Dictionary<string, string>>();

                        while (reader.Read())
                        {
                            string ts = reader.GetString(0);
                            int slaveInt = reader.GetInt32(1);
                            int ch = reader.GetInt32(2);
                            string rkey = reader.GetString(3);
                            string rname = reader.GetString(4);
                            string val = reader.GetString(5);
                            string unit = reader.IsDBNull(6) ? "" : reader.GetString(6);

                            // The grouping follows consecutive rows only. Example: rows ordered
                            // T1/1/0, T1/1/0, T1/2/0, T1/1/0 give three output rows, because the
                            // group changes twice. The device type is not part of the key.
                            string groupKey = ts + "|" + slaveInt + "|" + ch;
                            if (groupKey != curGroup)
                            {
                                // The finished row is completed from the bit buffers and yielded
                                // before the buffers are cleared for the next group; reversing
                                // this order would lose its bit values.
                                if (curRow != null)
                                {
                                    CompletePivotRow(curRow, columns, bitBufs);
                                    yield return curRow;
                                }
                                curGroup = groupKey;
                                // One slot per requested column; slots with no matching reading
                                // stay null.
                                curRow = new PivotExportRow { TimestampRaw = ts, SlaveAddress = slaveInt, Values = new string[colCount] };
                                curValues = curRow.Values;
                                bitBufs.Clear();
                            }

                            int idx;
                            // Matches on RegisterKey first. If the key is empty or unknown, it
                            // tries RegisterName against the column names. Rows that match neither
                            // are ignored.
                            if ((!string.IsNullOrEmpty(rkey) && keyToIndex.TryGetValue(rkey, out idx)) ||
                                (!string.IsNullOrEmpty(rname) && nameToIndex.TryGetValue(rname, out idx)))
                            {
                                var col = columns[idx];
                                if (col.IsBitField)
                                {
                                    Dictionary<string, string> buf;
                                    if (!bitBufs.TryGetValue(idx, out buf))
                                    {
                                        buf = new Dictionary<string, string>(StringComparer.Ordinal);
                                        bitBufs[idx] = buf;
                                    }
                                    // A repeated register name within the group overwrites the
                                    // earlier value.
                                    buf[rname ?? ""] = val ?? "";
                                }
                                else
                                {
                                    // The value and unit are joined with no separator; a later
                                    // matching row in the same group overwrites this slot.
                                    curValues[idx] = val + unit;
                                }
                            }
                        }
                        // Emits the last group, which no following row can close.
                        if (curRow != null)
                        {
                            CompletePivotRow(curRow, columns, bitBufs);
                            yield return curRow;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// For each bit-field column that received readings, joins the buffered values with single
        /// spaces in the order of BitFieldNames. Example: names A, B, C with buffered A="x" and
        /// C="z" give "x z". Bit-field columns with no readings keep their null slot.
        /// </summary>
        private static void CompletePivotRow(PivotExportRow row, List<PivotColumnInfo> columns, Dictionary<int, Dictionary<string, string>> bitBufs)
        {
            for (int i = 0; i < columns.Count; i++)
            {
                Dictionary<string, string> buf;
                if (columns[i].IsBitField && bitBufs.TryGetValue(i, out buf))
                {
                    var sb = new StringBuilder();
                    foreach (string bn in columns[i].BitFieldNames)
                    {
                        string v;
                        if (buf.TryGetValue(bn ?? "", out v) && v != null)
                        {
                            if (sb.Length > 0) sb.Append(' ');
                            sb.Append(v);
                        }
                    }
                    row.Values[i] = sb.ToString();
                }
            }
        }

        /// <summary>
        /// Builds an AND-joined clause plus its parameters. With no filters the clause is "1=1", so
        /// callers can always append it after WHERE. Time bounds are inclusive and formatted like
        /// the stored text, so the comparisons are plain string comparisons.
        /// </summary>
        private Dictionary<string, object> BuildWhere(DateTime? start, DateTime? end,
                                                       byte? slave, string deviceTypeId, byte? channel,
                                                       out string where)
        {
            var clauses = new List<string>();
            var p = new Dictionary<string, object>();
            if (start.HasValue) { clauses.Add("Timestamp >= @start"); p["@start"] = start.Value.ToString("yyyy-MM-dd HH:mm:ss.fff"); }
            if (end.HasValue) { clauses.Add("Timestamp <= @end"); p["@end"] = end.Value.ToString("yyyy-MM-dd HH:mm:ss.fff"); }
            if (slave.HasValue) { clauses.Add("SlaveAddress = @slave"); p["@slave"] = (int)slave.Value; }
            if (!string.IsNullOrEmpty(deviceTypeId)) { clauses.Add("DeviceTypeId = @dev"); p["@dev"] = deviceTypeId; }
            if (channel.HasValue)
            {
                if (channel.Value == 0)
                {
                    // 选 CH0：只匹配 Channel=0 的行。
                    clauses.Add("Channel = @channel");
                    p["@channel"] = 0;
                }
                else
                {
                    // 选具体通道号：保留 Channel=0 的历史整机行 + Channel=N 的精确行。
                    clauses.Add("(Channel = @ch0 OR Channel = @chN)");
                    p["@ch0"] = 0;
                    p["@chN"] = (int)channel.Value;
                }
            }
            where = clauses.Count == 0 ? "1=1" : string.Join(" AND ", clauses);
            return p;
        }

        /// <summary>分页查询历史记录，返回当前页的数据和总组数。使用 SQL LIMIT/OFFSET 严格逐页，不会一次拉取全部数据到内存。</summary>
        public List<HistoryRecordRow> GetFlatRowsByFilterPaged(DateTime? start, DateTime? end,
                                                                 byte? slave, string deviceTypeId, byte? channel,
                                                                 int pageIndex, int pageSize,
                                                                 out long totalGroups)
        {
            // Pages count groups of rows sharing a timestamp, slave and channel, not single rows.
            // Returns every stored row of the groups on the requested page.
            Flush(null);
            var parameters = BuildWhere(start, end, slave, deviceTypeId, channel, out string where);
            const string tableName = "HistoryRecords";

            // Out-of-range page arguments are clamped to 1 instead of rejected.
            if (pageIndex < 1) pageIndex = 1;
            if (pageSize < 1) pageSize = 1;

            using (var conn = OpenConnection())
            {
                conn.Open();

                // Counts the distinct groups that match the filter.
                string countSql = "SELECT COUNT(*) FROM (SELECT DISTINCT Timestamp, SlaveAddress, Channel FROM " + tableName + " WHERE " + where + ");";
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = countSql;
                    AddParameters(cmd, parameters);
                    var result = cmd.ExecuteScalar();
                    totalGroups = result == null ? 0 : Convert.ToInt64(result);
                }

                if (totalGroups == 0)
                    return new List<HistoryRecordRow>();

                // Example: 120 groups with pageSize 50 give 3 pages. A requested page 5 is clamped
                // to 3, giving offset 100 and the last 20 groups.
                long totalPages = (totalGroups + pageSize - 1) / pageSize;
                if (pageIndex > totalPages) pageIndex = (int)totalPages;

                int offset = (pageIndex - 1) * pageSize;
                string groupKeyColumns = "Timestamp, SlaveAddress, Channel";

                using (var cmd = conn.CreateCommand())
                {
                    // A TEMP table belongs to its connection. It is emptied before each fill, so
                    // it holds only this page's group keys, sorted by time, slave and channel.
                    cmd.CommandText =
                        "CREATE TEMP TABLE IF NOT EXISTS _page_groups (ts TEXT, slave INTEGER, ch INTEGER);" +
                        "DELETE FROM _page_groups;" +
                        "INSERT INTO _page_groups " +
                        "SELECT DISTINCT " + groupKeyColumns +
                        " FROM " + tableName + " WHERE " + where +
                        " ORDER BY Timestamp, SlaveAddress, Channel LIMIT @lim OFFSET @off;";
                    AddParameters(cmd, parameters);
                    cmd.Parameters.AddWithValue("@lim", pageSize);
                    cmd.Parameters.AddWithValue("@off", offset);
                    cmd.ExecuteNonQuery();
                }

                var rows = new List<HistoryRecordRow>();
                using (var cmd = conn.CreateCommand())
                {
                    // The filter is applied again after the join because a group key does not
                    // include the device type: the same timestamp, slave and channel could also
                    // match rows that the filter excludes.
                    cmd.CommandText =
                        "SELECT h.Timestamp, h.SlaveAddress, h.DeviceTypeId, h.Channel, h.RegisterKey, h.RegisterName, h.DisplayValue, h.Unit" +
                        " FROM " + tableName + " h" +
                        " JOIN _page_groups g ON h.Timestamp = g.ts AND h.SlaveAddress = g.slave AND h.Channel = g.ch" +
                        " WHERE " + where +
                        " ORDER BY h.Id;";
                    AddParameters(cmd, parameters);

                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            rows.Add(new HistoryRecordRow
                            {
                                Timestamp = DateTime.Parse(reader.GetString(0)),
                                SlaveAddress = (byte)reader.GetInt32(1),
                                DeviceTypeId = reader.GetString(2),
                                Channel = (byte)reader.GetInt32(3),
                                RegisterKey = reader.GetString(4),
                                RegisterName = reader.GetString(5),
                                DisplayValue = reader.GetString(6),
                                Unit = reader.IsDBNull(7) ? "" : reader.GetString(7)
                            });
                        }
                    }
                }
                return rows;
            }
        }

        /// <summary>
        /// Returns one object per row, in Id order, with no grouping. The whole result is held in
        /// memory.
        /// </summary>
        private List<HistoryRecordRow> LoadFlatRows(string whereClause, Dictionary<string, object> parameters)
        {
            var list = new List<HistoryRecordRow>();
            const string tableName = "HistoryRecords";
            const string orderClause = " ORDER BY Id;";
            var sql = "SELECT Timestamp, SlaveAddress, DeviceTypeId, Channel, RegisterKey, RegisterName, DisplayValue, Unit" +
                      " FROM " + tableName + " WHERE " + whereClause + orderClause;
            using (var conn = OpenConnection())
            {
                conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = sql;
                    AddParameters(cmd, parameters);
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            list.Add(new HistoryRecordRow
                            {
                                Timestamp = DateTime.Parse(reader.GetString(0)),
                                SlaveAddress = (byte)reader.GetInt32(1),
                                DeviceTypeId = reader.GetString(2),
                                Channel = (byte)reader.GetInt32(3),
                                RegisterKey = reader.GetString(4),
                                RegisterName = reader.GetString(5),
                                DisplayValue = reader.GetString(6),
                                Unit = reader.IsDBNull(7) ? "" : reader.GetString(7)
                            });
                        }
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Rebuilds entries by gathering rows that share timestamp, slave, device type and channel.
        /// The order of first appearance by Id is kept in the keys list, because the dictionary
        /// does not preserve it.
        /// </summary>
        private List<HistoryEntry> LoadFromDb(string whereClause, Dictionary<string, object> parameters)
        {
            var map = new Dictionary<string, HistoryEntry>();
            var keys = new List<string>();

            const string tableName = "HistoryRecords";
            const string orderClause = " ORDER BY Id;";

            var sql = "SELECT Timestamp, SlaveAddress, DeviceTypeId, Channel, RegisterKey, RegisterName, DisplayValue, Unit" +
                      " FROM " + tableName + " WHERE " + whereClause + orderClause;
            using (var conn = OpenConnection())
            {
                conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = sql;
                    AddParameters(cmd, parameters);
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            string tsStr = reader.GetString(0);
                            byte slave = (byte)reader.GetInt32(1);
                            string devType = reader.GetString(2);
                            byte channel = (byte)reader.GetInt32(3);
                            string regKey = reader.GetString(4);
                            string name = reader.GetString(5);
                            string val = reader.GetString(6);
                            string unit = reader.IsDBNull(7) ? "" : reader.GetString(7);

                            HistoryEntry entry;
                            // Unlike the pivot grouping, this key includes the device type and
                            // does not require the rows to be consecutive.
                            string key = tsStr + "|" + slave + "|" + devType + "|" + channel;
                            if (!map.TryGetValue(key, out entry))
                            {
                                entry = new HistoryEntry
                                {
                                    Timestamp = DateTime.Parse(tsStr),
                                    SlaveAddress = slave,
                                    DeviceTypeId = devType,
                                    Channel = channel,
                                    Items = new List<RegisterHistoryItem>()
                                };
                                map[key] = entry;
                                keys.Add(key);
                            }
                            entry.Items.Add(new RegisterHistoryItem
                                {
                                    RegisterKey = regKey,
                                    RegisterName = name,
                                    DisplayValue = val,
                                    Unit = unit
                                });
                        }
                    }
                }
            }

            return keys.Select(k => map[k]).ToList();
        }

        /// <summary>
        /// Text already in the "yyyy-MM-dd HH:mm:ss" layout keeps its first 19 characters, so a
        /// stored value loses only its ".fff" milliseconds. Other text is parsed and reformatted,
        /// or returned unchanged if it cannot be parsed.
        /// </summary>
        private static string FormatCsvTimestamp(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return "";
            if (raw.Length >= 19 && raw[4] == '-' && raw[7] == '-' && raw[10] == ' ' && raw[13] == ':' && raw[16] == ':')
            {
                return raw.Substring(0, 19);
            }
            DateTime dt;
            if (!DateTime.TryParse(raw, out dt))
                return raw;
            return dt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Quotes a field only when it contains a comma, a double quote or a line feed, doubling
        /// inner quotes: a"b becomes "a""b".
        /// </summary>
        private static string CsvEscape(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            if (!s.Contains(",") && !s.Contains("\"") && !s.Contains("\n")) return s;
            return "\"" + s.Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// Stops the timer before the final flush so no new timed flush starts after disposal. Any
        /// flush already running is waited for under _flushLock, even when it left the queue empty.
        /// </summary>
        public void Dispose()
        {
            if (_flushTimer != null)
            {
                _flushTimer.Dispose();
                _flushTimer = null;
            }
            lock (_flushLock) Flush(null);
        }

        /// <summary>透视导出的一行：一个(时间, 从站)组合及其各寄存器列的显示值。</summary>
        private sealed class PivotExportRow
        {
            public string TimestampRaw;
            public int SlaveAddress;
            public string[] Values;
        }
    }
}
