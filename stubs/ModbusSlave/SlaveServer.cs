/*
 * Part of the stand-in for the insulation monitors on the RS-485 bus. Serves Modbus RTU requests
 * for the configured slaves on one serial port. A background thread collects bytes as they arrive
 * and answers every 8-byte frame with a good CRC (0x03, 0x04, 0x06; other functions get exception
 * 0x01). Bytes that form no such frame are dropped after a gap of silence, so the loop
 * resynchronises after garbage. Frames for an address no slave has, and frames with a bad CRC,
 * get no answer, as on a real bus.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Threading;

namespace ModbusSlave
{
    /// <summary>
    /// The bus stand-in: Start opens the port and runs the loop, Stop or Dispose ends both.
    /// </summary>
    public class SlaveServer : IDisposable
    {
        private readonly string _portName;
        private readonly ServerConfig _config;
        private readonly List<SlaveDevice> _slaves;
        private readonly int _gapMs;
        private SerialPort _port;
        private Thread _thread;
        private volatile bool _stopping;

        /// <summary>Uses config.Port as the port path.</summary>
        public SlaveServer(ServerConfig config) : this(config == null ? null : config.Port, config) { }

        public SlaveServer(string portName, ServerConfig config)
        {
            if (config == null) throw new ArgumentNullException(nameof(config));
            if (string.IsNullOrEmpty(portName)) throw new ArgumentException("No serial port given.", nameof(portName));
            _portName = portName;
            _config = config;
            _slaves = (config.Slaves ?? new List<SlaveConfig>()).Select(s => new SlaveDevice(s)).ToList();
            // 3.5 character times of 11 bits, but never below 20 ms, since a pty delivers bytes in bursts.
            _gapMs = Math.Max(20, (int)Math.Ceiling(3.5 * 11 * 1000.0 / config.BaudRate));
        }

        /// <summary>Called with one line per request served; null (the default) logs nothing.</summary>
        public Action<string> Log { get; set; }

        public IReadOnlyList<SlaveDevice> Slaves => _slaves;

        /// <summary>The slave now answering at address, or null.</summary>
        public SlaveDevice GetSlave(byte address)
        {
            return _slaves.FirstOrDefault(s => s.Address == address);
        }

        /// <summary>
        /// Opens the port and starts the background loop; throws if the port cannot be opened.
        /// </summary>
        public void Start()
        {
            if (_thread != null) throw new InvalidOperationException("Already started.");
            _port = new SerialPort(_portName, _config.BaudRate, _config.Parity, _config.DataBits, _config.StopBits)
            {
                ReadTimeout = 500,
                WriteTimeout = 500
            };
            _port.Open();
            _stopping = false;
            _thread = new Thread(Loop) { IsBackground = true, Name = "ModbusSlave" };
            _thread.Start();
        }

        /// <summary>Starts, then blocks until token is cancelled, then stops.</summary>
        public void Run(CancellationToken token)
        {
            Start();
            try { token.WaitHandle.WaitOne(); }
            finally { Stop(); }
        }

        /// <summary>
        /// Ends the loop (waiting up to a second for it) and closes the port; safe to call twice.
        /// </summary>
        public void Stop()
        {
            _stopping = true;
            if (_thread != null) _thread.Join(1000);
            _thread = null;
            if (_port != null)
            {
                try { _port.Close(); } catch (Exception) { }
                _port.Dispose();
                _port = null;
            }
        }

        public void Dispose()
        {
            Stop();
        }

        /// <summary>
        /// Polls the port every 2 ms rather than blocking in Read, so Stop is noticed quickly.
        /// </summary>
        private void Loop()
        {
            var buffer = new List<byte>();
            var chunk = new byte[256];
            DateTime lastByte = DateTime.UtcNow;
            while (!_stopping)
            {
                foreach (var s in _slaves) s.Tick();
                int n;
                try
                {
                    n = _port.BytesToRead > 0 ? _port.Read(chunk, 0, chunk.Length) : 0;
                }
                catch (Exception ex)
                {
                    if (_stopping) break;
                    Trace("port error: " + ex.Message);
                    Thread.Sleep(50);
                    continue;
                }
                if (n == 0)
                {
                    // A gap of silence ends whatever is left: a frame of another length with a good
                    // CRC is answered as an unknown function, anything else is garbage.
                    if (buffer.Count > 0 && (DateTime.UtcNow - lastByte).TotalMilliseconds >= _gapMs)
                    {
                        byte[] rest = buffer.ToArray();
                        buffer.Clear();
                        if (rest.Length >= 4 && CrcOk(rest, 0, rest.Length)) Serve(rest);
                        else Trace("dropped " + Hex(rest));
                    }
                    Thread.Sleep(2);
                    continue;
                }
                lastByte = DateTime.UtcNow;
                for (int i = 0; i < n; i++) buffer.Add(chunk[i]);
                TakeFrames(buffer);
            }
        }

        /// <summary>
        /// Serves every 8-byte window with a good CRC, dropping the bytes in front of it.
        /// </summary>
        private void TakeFrames(List<byte> buffer)
        {
            int i = 0;
            while (buffer.Count - i >= 8)
            {
                byte[] window = buffer.GetRange(i, 8).ToArray();
                if (!CrcOk(window, 0, 8)) { i++; continue; }
                if (i > 0) Trace("dropped " + Hex(buffer.GetRange(0, i).ToArray()));
                buffer.RemoveRange(0, i + 8);
                i = 0;
                Serve(window);
            }
        }

        /// <summary>
        /// Answers one frame whose CRC is already checked, if a slave has its address.
        /// </summary>
        private void Serve(byte[] frame)
        {
            SlaveDevice slave = GetSlave(frame[0]);
            if (slave == null)
            {
                Trace("no slave " + frame[0] + ": " + Hex(frame));
                return;
            }
            slave.Tick();
            byte[] reply = BuildReply(slave, frame);
            try { _port.Write(reply, 0, reply.Length); }
            catch (Exception ex) { Trace("write failed: " + ex.Message); return; }
            Trace(Hex(frame) + " -> " + Hex(reply));
        }

        /// <summary>
        /// Builds the reply (with CRC) for a request to slave; for a write to the address register
        /// the echo carries the old address because it is built before the write.
        /// </summary>
        private static byte[] BuildReply(SlaveDevice slave, byte[] frame)
        {
            byte addr = frame[0], fc = frame[1];
            if (frame.Length != 8 || (fc != 0x03 && fc != 0x04 && fc != 0x06))
                return ExceptionReply(addr, fc, 0x01);

            ushort start = (ushort)((frame[2] << 8) | frame[3]);
            ushort word = (ushort)((frame[4] << 8) | frame[5]);
            if (fc == 0x06)
            {
                byte[] echo = (byte[])frame.Clone();
                return slave.Write(start, word) ? echo : ExceptionReply(addr, fc, 0x02);
            }

            if (word < 1 || word > 125) return ExceptionReply(addr, fc, 0x03);
            var table = fc == 0x03 ? slave.Holding : slave.Input;
            var body = new byte[3 + word * 2];
            body[0] = addr;
            body[1] = fc;
            body[2] = (byte)(word * 2);
            for (int i = 0; i < word; i++)
            {
                ushort value;
                if (!table.TryGetValue((ushort)(start + i), out value)) return ExceptionReply(addr, fc, 0x02);
                body[3 + i * 2] = (byte)(value >> 8);
                body[4 + i * 2] = (byte)(value & 0xFF);
            }
            return AppendCrc(body);
        }

        private static byte[] ExceptionReply(byte addr, byte fc, byte code)
        {
            return AppendCrc(new byte[] { addr, (byte)(fc | 0x80), code });
        }

        /// <summary>
        /// Modbus CRC16: init 0xFFFF, polynomial 0xA001 (reflected), no final XOR.
        /// </summary>
        public static ushort Crc16(byte[] data, int offset, int count)
        {
            ushort crc = 0xFFFF;
            for (int i = offset; i < offset + count; i++)
            {
                crc ^= data[i];
                for (int bit = 0; bit < 8; bit++)
                    crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
            }
            return crc;
        }

        /// <summary>Returns body followed by its CRC, low byte first.</summary>
        public static byte[] AppendCrc(byte[] body)
        {
            ushort crc = Crc16(body, 0, body.Length);
            var frame = new byte[body.Length + 2];
            Array.Copy(body, frame, body.Length);
            frame[body.Length] = (byte)(crc & 0xFF);
            frame[body.Length + 1] = (byte)(crc >> 8);
            return frame;
        }

        /// <summary>True when the last two bytes of the range are the CRC of the bytes before them.</summary>
        private static bool CrcOk(byte[] data, int offset, int count)
        {
            ushort crc = Crc16(data, offset, count - 2);
            return data[offset + count - 2] == (byte)(crc & 0xFF) && data[offset + count - 1] == (byte)(crc >> 8);
        }

        private static string Hex(byte[] bytes)
        {
            return BitConverter.ToString(bytes).Replace('-', ' ');
        }

        private void Trace(string line)
        {
            var log = Log;
            if (log != null) log(line);
        }
    }
}
