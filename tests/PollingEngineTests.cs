/*
 * Checks that PollingEngine refuses bad arguments and how it runs against a SerialBus. Slave
 * builds a PollSlaveConfig whose commands each read 8 registers from address 0 with the given
 * function code. The running test queues every engine event to check their order per slave, then
 * stops the engine and also starts and stops it repeatedly.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using InsulationResistanceOnlineMonitor.Communication;
using Xunit;

namespace InsulationResistanceOnlineMonitor.Tests
{
    public class PollingEngineTests
    {
        private static PollSlaveConfig Slave(byte address, int commandCount = 1, byte functionCode = 4)
        {
            // Every command shares the same name and address, so commandCount only tests the limit
            // on commands per slave.
            return new PollSlaveConfig
            {
                SlaveAddress = address,
                ReadTimeoutMs = 500,
                Commands = Enumerable.Range(0, commandCount).Select(i => new PollCommandConfig
                {
                    SlaveAddress = address, Name = "读取测量值", FunctionCode = functionCode, StartAddress = 0, RegisterCount = 8
                }).ToList()
            };
        }

        [Fact]
        public void StartRefusesBadConfiguration()
        {
            using (var service = new ModbusRtuService())
            using (var engine = new PollingEngine(service))
            {
                // These calls are refused in turn: no slaves, a 999 ms cycle, a cycle over
                // MaxCyclePeriodMs, 11 commands for one slave, and function code 6. The last call
                // has valid arguments on a service that was never opened, and it throws
                // InvalidOperationException.
                Assert.Throws<ArgumentException>(() => engine.Start(new List<PollSlaveConfig>(), 1000));
                Assert.Throws<ArgumentOutOfRangeException>(() => engine.Start(new[] { Slave(1) }, 999));
                Assert.Throws<ArgumentOutOfRangeException>(() => engine.Start(new[] { Slave(1) }, PollingEngine.MaxCyclePeriodMs + 1));
                Assert.Throws<ArgumentException>(() => engine.Start(new[] { Slave(1, 11) }, 1000));
                Assert.Throws<ArgumentOutOfRangeException>(() => engine.Start(new[] { Slave(1, 1, 6) }, 1000));
                Assert.Throws<InvalidOperationException>(() => engine.Start(new[] { Slave(1) }, 1000));
                Assert.False(engine.IsRunning);
            }
        }

        [Fact]
        public void RunningEngineReportsPresentAndAbsentSlavesAndStopsOnRequest()
        {
            using (var bus = new SerialBus(SerialBus.Monitor(1, 3580, (1 << 12) | 500)))
            using (var service = new ModbusRtuService())
            using (var engine = new PollingEngine(service))
            {
                service.Open(new SerialPortConfig { PortName = bus.ProgramPort, BaudRate = 9600, DataBits = 8, Parity = Parity.None, StopBits = StopBits.One });
                var events = new ConcurrentQueue<string>();
                ushort[] read = null;
                engine.PollCommandSucceeded += (cmd, values) => { read = values; events.Enqueue("ok" + cmd.SlaveAddress); };
                engine.PollCommandFailed += (cmd, message) => events.Enqueue("fail" + cmd.SlaveAddress);
                engine.SlaveOnline += a => events.Enqueue("online" + a);
                engine.SlaveOffline += a => events.Enqueue("offline" + a);
                engine.SlaveCycleCompleted += a => events.Enqueue("cycle" + a);
                bool? stoppedByError = null;
                engine.PollingStopped += error => stoppedByError = error;

                // Slave 1 answers and slave 9 does not; each slave reports its result, then online
                // or offline, then cycle completion, one slave after the other.
                engine.Start(new[] { Slave(1), Slave(9) }, 1000);
                Assert.True(engine.IsRunning);
                SerialBus.WaitUntil(() => events.Contains("cycle9"));
                Assert.Equal(new[] { "ok1", "online1", "cycle1", "fail9", "offline9", "cycle9" }, events.Take(6));
                Assert.Equal((1 << 12) | 500, read[0]);

                // Stop returns true, and PollingStopped reports false for a stop that was
                // requested.
                Assert.True(engine.Stop());
                SerialBus.WaitUntil(() => stoppedByError.HasValue);
                Assert.False(stoppedByError.Value);
                Assert.False(engine.IsRunning);

                // A stop that comes before the loop's thread has begun still ends the run.
                for (int i = 0; i < 20; i++)
                {
                    // Twenty rounds raise the chance that Stop arrives before the thread has
                    // started.
                    engine.Start(new[] { Slave(1) }, 1000);
                    Assert.True(engine.Stop());
                    Assert.False(engine.IsRunning);
                }
            }
        }
    }
}
