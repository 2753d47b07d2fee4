/*
 * One simulated insulation monitor of the RS-485 bus stand-in: its current address, its live
 * register tables and the test register's busy timer. SlaveServer serves requests against it;
 * tests may read and change the tables directly while the server runs.
 */
using System;
using System.Collections.Concurrent;

namespace ModbusSlave
{
    /// <summary>
    /// Live state of one slave, built from a SlaveConfig.
    /// </summary>
    public class SlaveDevice
    {
        private const ushort TestBusyBits = 0xE000; // bits 13-15
        private readonly object _sync = new object();
        private DateTime? _testBusyUntil;
        private volatile byte _address;

        public SlaveDevice(SlaveConfig config)
        {
            if (config == null) throw new ArgumentNullException(nameof(config));
            Config = config;
            _address = config.Address;
            Holding = new ConcurrentDictionary<ushort, ushort>(config.Holding ?? new System.Collections.Generic.Dictionary<ushort, ushort>());
            Input = new ConcurrentDictionary<ushort, ushort>(config.Input ?? new System.Collections.Generic.Dictionary<ushort, ushort>());
            // The two special registers are always writable, even when the table does not list them.
            if (config.AddressRegister.HasValue) Holding.TryAdd(config.AddressRegister.Value, config.Address);
            if (config.TestRegister.HasValue) Holding.TryAdd(config.TestRegister.Value, 0);
        }

        public SlaveConfig Config { get; private set; }

        /// <summary>Current address; changes after a write to the address register.</summary>
        public byte Address => _address;

        /// <summary>Holding registers (FC 0x03 / 0x06), register number to word.</summary>
        public ConcurrentDictionary<ushort, ushort> Holding { get; private set; }

        /// <summary>Input registers (FC 0x04), register number to word.</summary>
        public ConcurrentDictionary<ushort, ushort> Input { get; private set; }

        /// <summary>True while a started test keeps its busy bits set.</summary>
        public bool TestBusy
        {
            get { lock (_sync) return _testBusyUntil.HasValue; }
        }

        /// <summary>
        /// Handles a 0x06 write; a write of 1..255 to the address register moves the slave (0 is
        /// stored but ignored). Returns false, storing nothing, when the register is not in the
        /// holding table. A new address takes effect at once, so the caller must build its echo
        /// before calling this.
        /// </summary>
        public bool Write(ushort register, ushort value)
        {
            lock (_sync)
            {
                if (!Holding.ContainsKey(register)) return false;
                Holding[register] = value;
                if (register == Config.TestRegister && (value & TestBusyBits) != 0)
                    _testBusyUntil = DateTime.UtcNow.AddMilliseconds(Config.TestBusyMs);
                if (register == Config.AddressRegister && value >= 1 && value <= 255)
                    _address = (byte)value;
                return true;
            }
        }

        /// <summary>
        /// Ends a test whose busy time has passed by clearing bits 13-15 of the test register;
        /// the other bits stay. Called by the server loop every few milliseconds and before each
        /// request.
        /// </summary>
        public void Tick()
        {
            lock (_sync)
            {
                if (!_testBusyUntil.HasValue || DateTime.UtcNow < _testBusyUntil.Value) return;
                _testBusyUntil = null;
                ushort reg = Config.TestRegister.Value;
                ushort old;
                if (Holding.TryGetValue(reg, out old)) Holding[reg] = (ushort)(old & ~TestBusyBits);
            }
        }
    }
}
