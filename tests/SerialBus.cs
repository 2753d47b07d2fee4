/*
 * A socat pty pair with the ModbusSlave stand-in serving one end; the program's own code opens
 * ProgramPort. Monitor builds a slave with the register map of the built-in device types.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using ModbusSlave;
using Xunit;

namespace InsulationResistanceOnlineMonitor.Tests
{
    public sealed class SerialBus : IDisposable
    {
        private readonly string _directory;
        private readonly Process _socat;

        public SerialBus(params SlaveConfig[] slaves)
        {
            _directory = Path.Combine(Path.GetTempPath(), "irm-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(_directory);
            ProgramPort = Path.Combine(_directory, "A");
            string devicePort = Path.Combine(_directory, "B");
            _socat = Process.Start(new ProcessStartInfo("socat",
                string.Format("pty,raw,echo=0,link={0} pty,raw,echo=0,link={1}", ProgramPort, devicePort)) { UseShellExecute = false });
            WaitUntil(() => File.Exists(ProgramPort) && File.Exists(devicePort), 5000);
            Server = new SlaveServer(devicePort, new ServerConfig { Slaves = slaves.ToList() });
            Server.Start();
        }

        public string ProgramPort { get; private set; }
        public SlaveServer Server { get; private set; }

        /// <summary>
        /// An insulation monitor: type code in holding 255, test register 0x0010, address register
        /// 0x0020, spare holding 0x0030, measurement word in input 0 and alarm word in input 7.
        /// </summary>
        public static SlaveConfig Monitor(byte address, ushort typeCode, ushort measurement, ushort alarm = 0)
        {
            var input = Enumerable.Range(0, 8).ToDictionary(i => (ushort)i, i => (ushort)0);
            input[0] = measurement;
            input[7] = alarm;
            return new SlaveConfig
            {
                Address = address,
                Holding = new Dictionary<ushort, ushort> { { 255, typeCode }, { 0x30, 0 } },
                Input = input,
                AddressRegister = 0x20,
                TestRegister = 0x10,
                TestBusyMs = 1500
            };
        }

        public static void WaitUntil(Func<bool> condition, int timeoutMs = 10000)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.ElapsedMilliseconds < timeoutMs, "condition not met in " + timeoutMs + " ms");
                Thread.Sleep(20);
            }
        }

        public void Dispose()
        {
            Server.Dispose();
            try { _socat.Kill(); _socat.WaitForExit(2000); } catch (InvalidOperationException) { }
            _socat.Dispose();
            try { Directory.Delete(_directory, true); } catch (IOException) { }
        }
    }
}
