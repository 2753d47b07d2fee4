/*
 * Runs a background loop that reads every configured command of each station in turn through a
 * shared ModbusRtuService, then waits out the rest of the cycle period. Start validates the whole
 * configuration, snapshots it and launches the loop. Stop cancels the token and waits for the
 * task, and the loop's finally clears the state and raises PollingStopped. Results leave only
 * through events raised on the loop's thread. _stateLock guards _running, _cts and _pollTask
 * between Start, Stop and the loop's exit.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace InsulationResistanceOnlineMonitor.Communication
{
    /// <summary>
    /// 单个轮询从机配置: 从站地址、读超时与该从机的轮询指令列表。
    /// </summary>
    public sealed class PollSlaveConfig
    {
        /// <summary>
        /// The station named in the online, offline and cycle-completed events; the reads
        /// themselves go to each command's own SlaveAddress.
        /// </summary>
        public byte SlaveAddress { get; set; }

        /// <summary>
        /// 该从机的读超时(ms); 0 表示使用服务默认读超时。
        /// </summary>
        public int ReadTimeoutMs { get; set; }

        /// <summary>
        /// 该从机的轮询指令列表。
        /// </summary>
        public List<PollCommandConfig> Commands { get; set; }
    }

    /// <summary>
    /// 单条轮询指令: 从站地址 + 功能码 + 起始地址 + 数量。
    /// </summary>
    public sealed class PollCommandConfig
    {
        /// <summary>
        /// The address each read is sent to; Start does not compare it with the owning
        /// PollSlaveConfig's address.
        /// </summary>
        public byte SlaveAddress { get; set; }
        public string Name { get; set; }
        public byte FunctionCode { get; set; }
        public ushort StartAddress { get; set; }
        public ushort RegisterCount { get; set; }
        /// <summary>
        /// Not read by the engine; it only travels with the command to event handlers.
        /// </summary>
        public byte Channel { get; set; }
    }

    /// <summary>
    /// 轮询引擎: 通过<see cref="ModbusRtuService"/>在后台任务中按周期依次轮询各从机的全部指令,
    /// 以事件报告结果、从机在线/离线与轮询停止。
    /// </summary>
    public class PollingEngine : IDisposable
    {
        /// <summary>
        /// 轮询周期允许范围(ms)。
        /// </summary>
        public const int MinCyclePeriodMs = 1000;
        /// <summary>
        /// The wait loop sleeps in steps of MinCyclePeriodMs, so even this longest period reacts to
        /// Stop within about one second.
        /// </summary>
        public const int MaxCyclePeriodMs = 3600000; // 1 小时

        /// <summary>
        /// 每个从机最多允许的轮询指令条数。
        /// </summary>
        public const int MaxCommandsPerSlave = 10;

        private readonly ModbusRtuService _service;
        private CancellationTokenSource _cts;
        private Task _pollTask;
        /// <summary>
        /// Volatile, so IsRunning can be read from other threads without taking the lock and still
        /// see the loop's final false.
        /// </summary>
        private volatile bool _running;

        // 轮询周期(ms): 运行期允许通过 UpdateCyclePeriod 动态调整, 下一轮轮询后生效。
        private int _cyclePeriodMs;

        /// <summary>
        /// 轮询指令成功回调
        /// </summary>
        public event Action<PollCommandConfig, ushort[]> PollCommandSucceeded;

        /// <summary>
        /// 轮询指令失败回调
        /// </summary>
        public event Action<PollCommandConfig, string> PollCommandFailed;

        /// <summary>
        /// 某从机本轮指令全部处理完成。
        /// </summary>
        public event Action<byte> SlaveCycleCompleted;

        /// <summary>
        /// 从机超时无应答(离线)。
        /// </summary>
        public event Action<byte> SlaveOffline;

        /// <summary>
        /// 从机本轮首次成功应答(在线)。
        /// </summary>
        public event Action<byte> SlaveOnline;

        /// <summary>
        /// 轮询已停止; 参数表示是否因错误停止(而非主动取消)。
        /// </summary>
        public event Action<bool> PollingStopped;

        /// <summary>
        /// 是否正在轮询。
        /// </summary>
        public bool IsRunning { get { return _running; } }
        
        /// <summary>
        /// 保护运行状态(_running/_cts/_pollTask)的锁。
        /// </summary>
        private readonly object _stateLock = new object();

        /// <summary>
        /// The service is shared, not owned: Dispose stops polling but never closes the port.
        /// </summary>
        public PollingEngine(ModbusRtuService service)
        {
            if (service == null) throw new ArgumentNullException(nameof(service));
            _service = service;
        }

        /// <summary>
        /// 开始轮询。
        /// </summary>
        public void Start(IList<PollSlaveConfig> slaves, int cyclePeriodMs)
        {
            // All checks run before the lock and before any state change, so a bad configuration
            // throws without starting anything.
            if (slaves == null || slaves.Count == 0)
                throw new ArgumentException("至少需要配置一个轮询从机", nameof(slaves));
            if (cyclePeriodMs < MinCyclePeriodMs || cyclePeriodMs > MaxCyclePeriodMs)
                throw new ArgumentOutOfRangeException(nameof(cyclePeriodMs), $"轮询周期必须在 {MinCyclePeriodMs / 1000}~{MaxCyclePeriodMs / 1000}s 之间");

            foreach (var slave in slaves)
            {
                if (slave == null)
                    throw new ArgumentException("轮询从机不能为空", nameof(slaves));
                if (slave.SlaveAddress < 1 || slave.SlaveAddress > 255)
                    throw new ArgumentOutOfRangeException(nameof(slaves), "从站地址必须在 1~255 之间");
                // 0 selects the service default; any other value must lie between 100 and 60000
                // ms, the lower bound matching the service's ReadSliceMs floor.
                if (slave.ReadTimeoutMs != 0 && (slave.ReadTimeoutMs < 100 || slave.ReadTimeoutMs > 60000))
                    throw new ArgumentOutOfRangeException(nameof(slaves), $"从站 {slave.SlaveAddress} 的读超时必须为 0(使用服务默认) 或 100~60000ms");
                if (slave.Commands == null || slave.Commands.Count == 0)
                    throw new ArgumentException($"从站 {slave.SlaveAddress} 未配置轮询指令", nameof(slaves));
                if (slave.Commands.Count > MaxCommandsPerSlave)
                    throw new ArgumentException($"从站 {slave.SlaveAddress} 的轮询指令超过 {MaxCommandsPerSlave} 条上限", nameof(slaves));

                foreach (var cmd in slave.Commands)
                {
                    if (cmd == null)
                        throw new ArgumentException("轮询指令不能为空", nameof(slaves));
                    // Only reads are polled. ReadCommand sends 0x04 as an input-register read and
                    // everything else as a holding-register read, so this check limits that second
                    // branch to 0x03.
                    if (cmd.FunctionCode != 0x03 && cmd.FunctionCode != 0x04)
                        throw new ArgumentOutOfRangeException(nameof(slaves), $"轮询指令功能码必须是 0x03 或 0x04, 实际 0x{cmd.FunctionCode:X2}");
                    if (cmd.RegisterCount < 1 || cmd.RegisterCount > 125)
                        throw new ArgumentOutOfRangeException(nameof(slaves), "读取数量必须在 1~125 之间");
                }
            }

            lock (_stateLock)
            {
                if (_running)
                    throw new InvalidOperationException("轮询已在运行中, 请先停止当前轮询。");
                if (!_service.IsOpen)
                    throw new InvalidOperationException("串口未打开, 无法启动轮询。");

                // 持有独立的集合快照, 避免 UI 层后续对配置集合的增删影响正在运行的轮询
                var snapshot = new PollSlaveConfig[slaves.Count];
                // Only the list is copied; the PollSlaveConfig objects and their Commands lists
                // are still shared with the caller.
                for (int i = 0; i < slaves.Count; i++)
                    snapshot[i] = slaves[i];

                // Each run gets a new token source; the loop's finally disposes it only if it is
                // still the current one.
                _cts = new CancellationTokenSource();
                CancellationToken token = _cts.Token;
                _cyclePeriodMs = cyclePeriodMs;
                _running = true;
                // LongRunning gives the blocking serial loop its own thread rather than occupying
                // a pool thread for the whole run. The task takes no token, so a Stop that comes
                // before the thread starts still runs PollLoop, whose finally clears the state.
                _pollTask = Task.Factory.StartNew(
                    () => PollLoop(snapshot, token),
                    CancellationToken.None,
                    TaskCreationOptions.LongRunning,
                    TaskScheduler.Default);
            }
        }

        /// <summary>
        /// 运行期更新轮询周期(ms): 下一轮轮询后生效, 不需停止/重启引擎。
        /// </summary>
        public void UpdateCyclePeriod(int cyclePeriodMs)
        {
            if (cyclePeriodMs < MinCyclePeriodMs || cyclePeriodMs > MaxCyclePeriodMs)
                throw new ArgumentOutOfRangeException(nameof(cyclePeriodMs), $"周期必须在 {MinCyclePeriodMs / 1000}~{MaxCyclePeriodMs / 1000}s 之间");
            // Pairs with the Volatile.Read in the wait loop, which re-reads the period on every
            // wait step, so a change also lengthens or shortens a wait already in progress.
            Volatile.Write(ref _cyclePeriodMs, cyclePeriodMs);
        }

        /// <summary>
        /// 停止轮询: 发出取消并最多等待 waitTimeoutMs 让轮询任务退出;
        /// 返回任务是否已在时限内结束。任务结束时会触发 PollingStopped。
        /// </summary>
        public bool Stop(int waitTimeoutMs = 3000)
        {
            CancellationTokenSource localCts;
            Task localTask;
            // The fields are copied under the lock and used outside it, so Stop never holds the
            // lock while waiting for the loop, whose finally needs the same lock.
            lock (_stateLock)
            {
                if (!_running)
                    return true;

                localCts = _cts;
                localTask = _pollTask;
            }

            if (localCts != null)
            {
                // The loop's finally may already have disposed this source, so Cancel can throw
                // ObjectDisposedException, which only means the loop has ended.
                try { localCts.Cancel(); }
                catch (ObjectDisposedException) { }
            }

            bool stopped = true;
            if (localTask != null)
            {
                // Wait returns false if the loop is still inside a blocking read after
                // waitTimeoutMs; an AggregateException means the task has already ended by
                // faulting, so it counts as stopped.
                try { stopped = localTask.Wait(waitTimeoutMs); }
                catch (AggregateException) { stopped = true; }
            }

            return stopped;
        }

        private void PollLoop(PollSlaveConfig[] slaves, CancellationToken token)
        {
            // Set only for a port-level failure; finally combines it with the token's state to
            // tell PollingStopped whether the stop was an error.
            bool ioErrorEncountered = false;
            try
            {
                while (!token.IsCancellationRequested)
                {
                    // Timing starts before the first read, so the period covers read time plus
                    // wait; with a 5000 ms period and 1200 ms of reads, the loop then waits 3800
                    // ms.
                    var sw = Stopwatch.StartNew();

                    foreach (var slave in slaves)
                    {
                        bool cyclePreempted = false;
                        // Reset per station per cycle, so SlaveOnline fires after the first
                        // successful read of every cycle, not only on a change of state.
                        bool slaveOnlineNotified = false;
                        foreach (var cmd in slave.Commands)
                        {
                            if (token.IsCancellationRequested)
                            {
                                cyclePreempted = true;
                                break;
                            }

                            try
                            {
                                // 从机配置了读超时则使用之, 否则使用服务默认读超时
                                int timeoutMs = (slave.ReadTimeoutMs > 0) ? slave.ReadTimeoutMs : _service.ReadTimeoutMs;
                                // The per-station timeout is used by the service as the reply
                                // deadline and to size its lock wait.
                                ushort[] values = ReadCommand(cmd, token, timeoutMs);
                                RaiseCommandSucceeded(cmd, values);
                                
                                if (!slaveOnlineNotified)
                                {
                                    RaiseSlaveOnline(slave.SlaveAddress);
                                    slaveOnlineNotified = true;
                                }
                            }
                            catch (OperationCanceledException)
                            {
                                cyclePreempted = true;
                                break;
                            }
                            catch (TimeoutException tEx)
                            {
                                RaiseCommandFailed(cmd, $"轮询失败(从站 {cmd.SlaveAddress}, 指令 \"{cmd.Name}\"): {tEx.Message}");
                                // A timeout abandons the station's remaining commands for this
                                // cycle but not the cycle itself: SlaveCycleCompleted still fires
                                // and polling moves on to the next station.
                                RaiseSlaveOffline(slave.SlaveAddress);
                                break;
                            }
                            catch (Exception ex)
                            {
                                RaiseCommandFailed(cmd, $"轮询失败(从站 {cmd.SlaveAddress}, 指令 \"{cmd.Name}\"): {ex.Message}");

                                // 协议级错误只影响当前指令, 继续下一条; IO 错误或串口已关闭则停止轮询
                                if (!IsIOException(ex) && _service.IsOpen)
                                {
                                    continue;
                                }

                                // Reached only for an IOException somewhere in the chain or a
                                // closed port; the whole loop ends and PollingStopped reports an
                                // error.
                                ioErrorEncountered = true;
                                cyclePreempted = true;
                                break;
                            }
                        }

                        if (cyclePreempted)
                        {
                            // Returning from inside the station loop skips SlaveCycleCompleted for
                            // this station and for all later ones.
                            return; // 由 finally 触发 PollingStopped(...)
                        }
                        
                        RaiseSlaveCycleCompleted(slave.SlaveAddress);
                    }

                    // 等待本周期剩余时间, 分段等待以便及时响应取消与周期调整
                    long remainingOnTick;
                    // E.g. with 3800 ms left the loop waits 1000, 1000, 1000 and then 800 ms; a
                    // period shortened below the elapsed time ends the wait at once.
                    while ((remainingOnTick = Volatile.Read(ref _cyclePeriodMs) - sw.ElapsedMilliseconds) > 0)
                    {
                        int waitStepMs = remainingOnTick > MinCyclePeriodMs ? MinCyclePeriodMs : (int)remainingOnTick;
                        // WaitOne returns true when the token is cancelled, ending the loop
                        // without waiting out the step.
                        if (token.WaitHandle.WaitOne(waitStepMs))
                        {
                            return;
                        }
                    }
                }
            }
            finally
            {
                lock (_stateLock)
                {
                    // Cleared under the lock, so once IsRunning reads false a new Start can create
                    // fresh state without racing this cleanup.
                    _running = false;
                    // The check compares tokens, so only the source that produced this loop's
                    // token is disposed.
                    if (_cts != null && _cts.Token == token)
                    {
                        _cts.Dispose();
                        _cts = null;
                    }
                    _pollTask = null;
                }

                // 发生 IO 错误或未经取消而退出时视为因错误停止
                bool causedByError = ioErrorEncountered || !token.IsCancellationRequested;
                // Any exit without a cancel request counts as an error, including an exception
                // thrown from an event handler. PollingStopped handlers run on the loop thread
                // after the state has been cleared.
                RaisePollingStopped(causedByError);
            }
        }

        /// <summary>
        /// 判断异常或其内部异常链(最多 5 层)中是否包含 IOException
        /// </summary>
        private static bool IsIOException(Exception ex)
        {
            // Walks at most five levels; e.g. an exception whose InnerException is an IOException
            // is found at depth 1, while one nested six deep is not.
            var current = ex;
            for (int depth = 0; current != null && depth < 5; current = current.InnerException, depth++)
            {
                if (current is System.IO.IOException)
                    return true;
            }
            return false;
        }

        private ushort[] ReadCommand(PollCommandConfig cmd, CancellationToken token, int pollTimeoutMs)
        {
            // Any code other than 0x04 reads holding registers; Start has already limited the
            // codes to 0x03 and 0x04.
            if (cmd.FunctionCode == 0x04)
            {
                return _service.ReadInputRegisters(cmd.SlaveAddress, cmd.StartAddress, cmd.RegisterCount, token, pollTimeoutMs);
            }
            return _service.ReadHoldingRegisters(cmd.SlaveAddress, cmd.StartAddress, cmd.RegisterCount, token, pollTimeoutMs);
        }

        private void RaiseCommandSucceeded(PollCommandConfig cmd, ushort[] values)
        {
            PollCommandSucceeded?.Invoke(cmd, values);
        }

        private void RaiseCommandFailed(PollCommandConfig cmd, string message)
        {
            PollCommandFailed?.Invoke(cmd, message);
        }
        
        private void RaiseSlaveCycleCompleted(byte slave)
        {
            SlaveCycleCompleted?.Invoke(slave);
        }

        private void RaiseSlaveOffline(byte slave)
        {
            SlaveOffline?.Invoke(slave);
        }

        private void RaiseSlaveOnline(byte slave)
        {
            SlaveOnline?.Invoke(slave);
        }

        private void RaisePollingStopped(bool causedByError)
        {
            PollingStopped?.Invoke(causedByError);
        }

        /// <summary>
        /// Stop waits up to its default 3000 ms and its result is ignored, so Dispose can return
        /// while a read is still finishing.
        /// </summary>
        public void Dispose()
        {
            Stop();
        }
    }
}
