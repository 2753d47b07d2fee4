/*
 * Runs Modbus RTU request/reply exchanges over one serial port. The read and write methods build a
 * frame with a CRC. ExecuteTransaction sends it under a one-at-a-time lock, and ReceiveResponse
 * reads bytes until the layout implied by the reply's function code is complete. The Parse methods
 * then check address, function code, lengths and CRC and decode the data. Open must succeed before
 * any transaction, and Close or Dispose release the port; every sent and received frame is passed
 * to FrameTransferred as spaced hex.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.IO.Ports;

namespace InsulationResistanceOnlineMonitor.Communication
{
    /// <summary>
    /// Modbus RTU 通信服务: 基于 .NET SerialPort 的标准库实现, 不使用第三方通讯组件包。
    /// 提供: 打开/关闭串口、读保持寄存器(0x03)/读输入寄存器(0x04)、写单个寄存器(0x06)。
    /// CRC-16/Modbus 校验、帧构建与解析均实现于 Crc16Helper 与本类。
    /// </summary>
    public class ModbusRtuService : IDisposable
    {
        private SerialPort _serialPort;
        /// <summary>
        /// The semaphore has a single slot, so a poll loop and a write from elsewhere cannot
        /// interleave bytes on the bus; ExecuteTransaction releases it in finally even when sending
        /// or receiving throws.
        /// </summary>
        private readonly SemaphoreSlim _transactionLock = new SemaphoreSlim(1, 1); // 同一时间只允许一个事务
        private bool _disposed = false;
        /// <summary>
        /// Default whole-reply deadline when a caller passes no per-call timeout; it also feeds the
        /// lock wait computed in ExecuteTransaction.
        /// </summary>
        private int _readTimeoutMs = 1000; // 响应超时(ms), 可在打开后调整
        private int _writeTimeoutMs = 1000; // 帧发送超时(ms)

        /// <summary>
        /// 响应等待分片(ms): 单字节读取的最长阻塞时间取剩余整帧时限与本值中的较小者,
        /// 收到字节不会刷新总时限, 避免持续的噪声帧无限占用串口锁。
        /// </summary>
        private const int ReadSliceMs = 100;

        /// <summary>
        /// 帧收发日志事件
        /// </summary>
        public event Action<string, string> FrameTransferred; // (方向, 帧HEX)

        /// <summary>
        /// 串口是否已打开
        /// </summary>
        public bool IsOpen => _serialPort != null && _serialPort.IsOpen;

        /// <summary>
        /// 响应读超时(ms)
        /// </summary>
        public int ReadTimeoutMs
        {
            get => _readTimeoutMs;
            set
            {
                // The floor equals ReadSliceMs, so a configured timeout is never shorter than one
                // read slice.
                if (value < ReadSliceMs)
                    throw new ArgumentOutOfRangeException(nameof(value), "读超时不能小于 100ms");

                _readTimeoutMs = value;

                if (_serialPort != null)
                {
                    // Only an existing port is updated here; Open copies the stored value into
                    // each new SerialPort, so setting it before Open also takes effect.
                    _serialPort.ReadTimeout = value;
                }
            }
        }

        /// <summary>
        /// 写超时(ms)
        /// </summary>
        public int WriteTimeoutMs
        {
            get => _writeTimeoutMs;
            set
            {
                if (value < ReadSliceMs)
                    throw new ArgumentOutOfRangeException(nameof(value), "写超时不能小于 100ms");

                _writeTimeoutMs = value;

                if (_serialPort != null)
                {
                    _serialPort.WriteTimeout = value;
                }
            }
        }

        #region 串口管理

        /// <summary>
        /// 打开串口(先关闭已存在的串口连接)
        /// </summary>
        public void Open(SerialPortConfig config)
        {
            if (config == null) throw new ArgumentNullException(nameof(config));
            if (string.IsNullOrEmpty(config.PortName))
                throw new ArgumentException("串口号不能为空", nameof(config));

            // Closing first means reopening with new settings releases the old handle; if the new
            // open then fails, the service is left with no port rather than the old one.
            Close();

            var candidate = new SerialPort(config.PortName, config.BaudRate, config.Parity, config.DataBits, config.StopBits)
            {
                ReadTimeout = _readTimeoutMs,
                WriteTimeout = _writeTimeoutMs,
                Handshake = config.Handshake
            };

            // The field is assigned only after Open succeeds, so a failed attempt never leaves a
            // disposed SerialPort in _serialPort and IsOpen stays false.
            try
            {
                candidate.Open();
            }
            catch (UnauthorizedAccessException ex)
            {
                candidate.Dispose();
                throw new UnauthorizedAccessException($"打开串口 {config.PortName} 失败: 串口被其他程序占用或无访问权限。", ex);
            }
            catch (System.IO.IOException ex)
            {
                candidate.Dispose();
                // Rethrown as IOException with the original as InnerException, so callers that
                // test the exception chain for IOException, such as PollingEngine, treat it as a
                // port fault.
                throw new System.IO.IOException($"打开串口 {config.PortName} 失败: 串口不存在或发生 IO 错误。", ex);
            }
            catch (Exception)
            {
                candidate.Dispose(); // 其余异常同样释放句柄, 保证串口句柄不泄漏
                throw;
            }

            _serialPort = candidate;
        }

        /// <summary>
        /// 关闭串口
        /// </summary>
        public void Close()
        {
            if (_serialPort != null)
            {
                try
                {
                    if (_serialPort.IsOpen)
                    {
                        _serialPort.Close();
                    }
                }
                catch (System.IO.IOException)
                {
                    // 已关闭或异常
                }
                finally
                {
                    // Dispose and nulling run in finally, so even when Close throws an IOException
                    // the handle is released and IsOpen reports false afterwards.
                    _serialPort.Dispose();
                    _serialPort = null;
                }
            }
        }

        #endregion

        #region Modbus 读写操作

        /// <summary>
        /// 读保持寄存器 (功能码 0x03)
        /// </summary>
        public ushort[] ReadHoldingRegisters(byte slaveAddress, ushort startAddress, ushort registerCount, CancellationToken cancellationToken, int pollTimeoutMs = 0)
        {
            // Build, send and parse run in that order; an out-of-range count or address throws
            // from the build step before the port is touched.
            var request = BuildReadHoldingRegistersFrame(slaveAddress, startAddress, registerCount);
            byte[] response = ExecuteTransaction(request, cancellationToken, pollTimeoutMs);
            return ParseReadRegistersResponse(0x03, slaveAddress, response, registerCount);
        }

        /// <summary>
        /// 读输入寄存器 (功能码 0x04)
        /// </summary>
        public ushort[] ReadInputRegisters(byte slaveAddress, ushort startAddress, ushort registerCount, CancellationToken cancellationToken, int pollTimeoutMs = 0)
        {
            var request = BuildReadInputRegistersFrame(slaveAddress, startAddress, registerCount);
            byte[] response = ExecuteTransaction(request, cancellationToken, pollTimeoutMs);
            return ParseReadRegistersResponse(0x04, slaveAddress, response, registerCount);
        }

        /// <summary>
        /// 探测从站是否有应答: 先用 0x03 读 1 个寄存器, 超时则再用 0x04 读 1 个寄存器。
        /// 任何协议级应答(正常/异常响应、CRC 错误)都视为从站存在;
        /// 两次均超时或发生 IO 错误时视为从站不存在。
        /// </summary>
        public bool ProbeSlaveExists(byte slaveAddress, int timeoutMs, CancellationToken cancellationToken)
        {
            // Any reply to 0x03 returns true at once. Only a TimeoutException, meaning no reply
            // before the deadline or no lock within the lock wait, falls through to the 0x04
            // attempt. Cancellation is rethrown in both attempts, so a stop request is never
            // reported as a missing station, and so is the InvalidOperationException of a port
            // that is not open, which is no reply either.
            try
            {
                ReadHoldingRegisters(slaveAddress, 0, 1, cancellationToken, timeoutMs);
                return true;
            }
            catch (OperationCanceledException) { throw; }
            catch (TimeoutException)
            {
                // 0x03 无响应时不能断定从站掉线(从站可能不支持 0x03), 继续用 0x04 探测。
            }
            catch (ModbusException)
            {
                // 异常响应同样表明从站有应答
                return true;
            }
            catch (ModbusCrcException)
            {
                // 校验失败的应答至少表明从站有应答(传输质量问题而非掉线)
                return true;
            }
            catch (System.IO.IOException) { return false; }
            catch (InvalidOperationException) { throw; }
            catch
            {
                return true;
            }

            try
            {
                // The second attempt uses the same timeoutMs, so a silent station costs about two
                // full timeouts before false is returned.
                ReadInputRegisters(slaveAddress, 0, 1, cancellationToken, timeoutMs);
                return true;
            }
            catch (OperationCanceledException) { throw; }
            catch (TimeoutException) { return false; }
            catch (System.IO.IOException) { return false; }
            catch (InvalidOperationException) { throw; }
            catch
            {
                // 任何协议级应答(正常/异常响应、CRC 错误)都说明从站存在
                return true;
            }
        }

        /// <summary>
        /// 写单个寄存器 (功能码 0x06)
        /// acceptAltSlaveAddress: 额外容许的应答从站地址, 设置后回显校验跳过地址字节。
        /// </summary>
        public void WriteSingleRegister(byte slaveAddress, ushort registerAddress, ushort value, CancellationToken cancellationToken, int writeTimeoutMs = 0, byte? acceptAltSlaveAddress = null)
        {
            // writeTimeoutMs becomes the reply deadline of the transaction, not
            // SerialPort.WriteTimeout; 0 falls back to the service's ReadTimeoutMs.
            var request = BuildWriteSingleRegisterFrame(slaveAddress, registerAddress, value);
            byte[] response = ExecuteTransaction(request, cancellationToken, writeTimeoutMs);
            // The request is passed to the parser because a 0x06 reply must echo the request's
            // first six bytes.
            ParseWriteSingleRegisterResponse(slaveAddress, request, response, acceptAltSlaveAddress);
        }

        /// <summary>
        /// 构建读保持寄存器请求帧
        /// </summary>
        public static byte[] BuildReadHoldingRegistersFrame(byte slaveAddress, ushort startAddress, ushort registerCount)
        {
            return BuildReadRegistersFrame(0x03, slaveAddress, startAddress, registerCount);
        }

        /// <summary>
        /// 构建读输入寄存器请求帧
        /// </summary>
        public static byte[] BuildReadInputRegistersFrame(byte slaveAddress, ushort startAddress, ushort registerCount)
        {
            return BuildReadRegistersFrame(0x04, slaveAddress, startAddress, registerCount);
        }

        /// <summary>
        /// Shared by the 0x03 and 0x04 builders. The result is always 8 bytes: six of header and
        /// two of CRC.
        /// </summary>
        private static byte[] BuildReadRegistersFrame(byte functionCode, byte slaveAddress, ushort startAddress, ushort registerCount)
        {
            ValidateSlaveAddress(slaveAddress);
            // 125 registers need 250 data bytes, which still fits the reply's one-byte byte-count
            // field and the 250 limit checked in ReceiveResponse.
            if (registerCount < 1 || registerCount > 125)
                throw new ArgumentOutOfRangeException(nameof(registerCount), "读取数量必须在 1~125 之间");

            // Address and count go high byte first; e.g. start 0x1234 and count 10 give 12 34 00
            // 0A after the station and function bytes.
            byte[] body = new byte[]
            {
                slaveAddress,
                functionCode,
                (byte)(startAddress >> 8),
                (byte)(startAddress & 0xFF),
                (byte)(registerCount >> 8),
                (byte)(registerCount & 0xFF)
            };
            return AppendCrc(body);
        }

        /// <summary>
        /// 构建写单个寄存器请求帧
        /// </summary>
        public static byte[] BuildWriteSingleRegisterFrame(byte slaveAddress, ushort registerAddress, ushort value)
        {
            ValidateSlaveAddress(slaveAddress);

            // Same 8-byte layout as a read request, with the value in place of the count; e.g.
            // value 500 (0x01F4) is sent as 01 F4.
            byte[] body = new byte[]
            {
                slaveAddress,
                0x06,
                (byte)(registerAddress >> 8),
                (byte)(registerAddress & 0xFF),
                (byte)(value >> 8),
                (byte)(value & 0xFF)
            };
            return AppendCrc(body);
        }

        /// <summary>
        /// 解析读取寄存器应答帧(返回寄存器值数组)
        /// </summary>
        public static ushort[] ParseReadHoldingRegistersResponse(byte slaveAddress, byte[] response, ushort expectedCount)
        {
            return ParseReadRegistersResponse(0x03, slaveAddress, response, expectedCount);
        }

        /// <summary>
        /// 解析读输入寄存器应答帧(返回寄存器值数组)
        /// </summary>
        public static ushort[] ParseReadInputRegistersResponse(byte slaveAddress, byte[] response, ushort expectedCount)
        {
            return ParseReadRegistersResponse(0x04, slaveAddress, response, expectedCount);
        }

        /// <summary>
        /// Order matters. The header check runs first, so a 5-byte exception reply throws a
        /// ModbusException carrying its exception code instead of failing the byte-count test. The
        /// lengths are checked before the CRC, so a truncated frame is reported as a length error.
        /// </summary>
        private static ushort[] ParseReadRegistersResponse(byte functionCode, byte slaveAddress, byte[] response, ushort expectedCount)
        {
            if (response == null) throw new ArgumentNullException(nameof(response));
            if (response.Length < 5) // 最小有效帧: 地址+功能码+字节数+CRC
                throw new ModbusException($"响应帧长度不足(仅 {response.Length} 字节), 帧不完整。");

            ValidateResponseHeader(slaveAddress, functionCode, response);

            int byteCount = response[2];
            // E.g. expectedCount 2 requires a byte count of 4 and then a total length of 3 + 4 + 2
            // = 9.
            if (byteCount != expectedCount * 2)
                throw new ModbusException($"响应数据长度不符: 期望 {expectedCount * 2} 字节, 实际 {byteCount} 字节。");

            if (response.Length != 3 + byteCount + 2)
                throw new ModbusException("响应帧总长与字节数声明不一致, 帧可能损坏。");

            // CRC 校验
            VerifyCrc(response);

            // Registers are big-endian: bytes 01 2C at offsets 3 and 4 decode to 0x012C = 300.
            ushort[] result = new ushort[expectedCount];
            for (int i = 0; i < expectedCount; i++)
            {
                int high = response[3 + i * 2];
                int low = response[4 + i * 2];
                result[i] = (ushort)((high << 8) | low);
            }
            return result;
        }

        /// <summary>
        /// 解析写单寄存器应答帧(回显校验)
        /// request 为原始请求帧(完整 8 字节), 用于比对应答回显数据是否一致。
        /// acceptAltSlaveAddress: 额外容许的应答地址。
        /// </summary>
        public static void ParseWriteSingleRegisterResponse(byte slaveAddress, byte[] request, byte[] response, byte? acceptAltSlaveAddress = null)
        {
            if (response == null) throw new ArgumentNullException(nameof(response));
            if (response.Length < 5)
                throw new ModbusException($"响应帧长度不足(仅 {response.Length} 字节), 帧不完整。");

            // The length test follows the header check, so a 5-byte exception reply surfaces as
            // the station's exception, not as a length error.
            ValidateResponseHeader(slaveAddress, 0x06, response, acceptAltSlaveAddress);

            if (response.Length != 8)
                throw new ModbusException($"0x06 响应帧长度错误(期望 8 字节, 实际 {response.Length} 字节)。");

            VerifyCrc(response);

            // 回显校验: 前 6 字节(地址+功能码+寄存器地址+数据)应与请求一致
            if (acceptAltSlaveAddress.HasValue)
            {
                // With an alternative address the reply's station byte may differ from the
                // request, and the header check has already limited it to the two allowed values.
                // So only function code, register address and value are compared; request must
                // hold at least 6 bytes.
                for (int i = 1; i < 6; i++) // 跳过地址字节
                {
                    if (request[i] != response[i])
                        throw new ModbusException("0x06 响应帧与请求帧回显不一致, 从站可能未正确执行写入。");
                }
            }
            else
            {
                for (int i = 0; i < 6; i++)
                {
                    if (request[i] != response[i])
                        throw new ModbusException("0x06 响应帧与请求帧回显不一致, 从站可能未正确执行写入。");
                }
            }
        }

        /// <summary>
        /// 校验应答帧头(地址/功能码/异常应答), acceptAltSlaveAddress 额外容许的应答地址
        /// </summary>
        private static void ValidateResponseHeader(byte slaveAddress, byte functionCode, byte[] response, byte? acceptAltSlaveAddress = null)
        {
            // When acceptAltSlaveAddress is null both tests compare against slaveAddress, so only
            // the requested address passes; with slave 1 and alternative 5, a reply from 1 or 5 is
            // accepted.
            if (response[0] != slaveAddress && response[0] != (acceptAltSlaveAddress ?? slaveAddress))
            {
                throw new ModbusException($"响应从站地址不匹配: 期望 {slaveAddress} (0x{slaveAddress:X2})" + (acceptAltSlaveAddress.HasValue ? $" 或 {acceptAltSlaveAddress.Value} (0x{acceptAltSlaveAddress.Value:X2})" : "") + $", 实际 {response[0]} (0x{response[0]:X2})。");
            }

            byte funcInResp = response[1];
            // An exception reply sets the top bit of the function code, e.g. 0x03 becomes 0x83;
            // its third byte is the exception code, or 0 when the frame is shorter.
            if (funcInResp == (functionCode | 0x80))
            {
                byte exceptionCode = response.Length >= 3 ? response[2] : (byte)0;
                throw new ModbusException(
                    slaveAddress,
                    exceptionCode,
                    $"从站 {slaveAddress} 返回异常响应(功能码 0x{funcInResp:X2}): {ModbusExceptionCodes.GetDescription(exceptionCode)}");
            }

            if (funcInResp != functionCode)
            {
                throw new ModbusException($"响应功能码不匹配: 期望 0x{functionCode:X2}, 实际 0x{funcInResp:X2}。");
            }
        }

        #endregion

        #region 事务执行与收发

        /// <summary>
        /// 执行一次 Modbus RTU 一问一答事务(独占锁; 发送请求后在整帧时限内接收应答)。
        /// </summary>
        private byte[] ExecuteTransaction(byte[] request, CancellationToken cancellationToken, int pollTimeoutMs = 0)
        {
            // Checked before taking the lock, so an unopened port fails immediately with
            // InvalidOperationException instead of waiting.
            if (_serialPort == null || !_serialPort.IsOpen)
                throw new InvalidOperationException("串口未打开, 请先打开串口。");

            // 等待串口空闲的时限: 本次应答超时再加 3000ms 余量
            int lockWaitMs = (pollTimeoutMs > 0 ? Math.Max(pollTimeoutMs, _readTimeoutMs) : _readTimeoutMs) + 3000;
            // The lock wait is the larger of the call's timeout and the default, plus 3000 ms;
            // e.g. pollTimeoutMs 500 with default 1000 gives 4000 ms, and 2000 gives 5000 ms. The
            // wait is cancellable, and a lock timeout surfaces as TimeoutException, the same type
            // as a silent station.
            if (!_transactionLock.Wait(lockWaitMs, cancellationToken))
                throw new TimeoutException($"等待串口空闲超时({lockWaitMs}ms): 串口正被其他操作占用, 请稍候重试。");

            try
            {
                cancellationToken.ThrowIfCancellationRequested();

                // Stale bytes, such as a late reply to an earlier request, are dropped so
                // ReceiveResponse starts at the first byte of this reply.
                _serialPort.DiscardInBuffer();
                _serialPort.DiscardOutBuffer();

                // 记录发送帧
                RaiseFrameTransferred("TX", ToHex(request));

                _serialPort.Write(request, 0, request.Length);

                // 整帧时限取应答超时与按波特率估算的应答最短传输时长中的较大者
                int effectivePollTimeoutMs = (pollTimeoutMs > 0) ? pollTimeoutMs : _readTimeoutMs;

                int expectedResponseLen;
                byte reqFunc = request[1];
                // The reply length is predicted from the request: a read of N registers returns 5
                // + 2N bytes, anything else 8.
                if (reqFunc == 0x03 || reqFunc == 0x04)
                {
                    ushort readCount = (ushort)((request[4] << 8) | request[5]);
                    expectedResponseLen = 5 + 2 * readCount;
                }
                else
                {
                    expectedResponseLen = 8;
                }

                const int bitsPerChar = 11;
                // At 11 bits per character, 10 registers (25 bytes) at 9600 baud need ceil(275000
                // / 9600) = 29 ms plus 5, i.e. 34 ms; at 1200 baud the result is 235 ms. The
                // deadline uses this value only when it exceeds the timeout, so a whole reply can
                // still arrive at slow rates; the floor of 5 bytes covers an exception reply.
                int minTxCapableMs = (int)Math.Ceiling(Math.Max(expectedResponseLen, 5) * bitsPerChar * 1000.0 / _serialPort.BaudRate) + 5;

                // Environment.TickCount can wrap; ReadOneByte compares against it with unchecked
                // subtraction, so the deadline still holds across the wrap.
                int deadlineTick = Environment.TickCount + Math.Max(effectivePollTimeoutMs, minTxCapableMs);
                byte[] response;
                try
                {
                    // Only TimeoutException is rewrapped with wiring hints; ModbusException and
                    // cancellation pass through unchanged, and no RX frame is logged when
                    // receiving fails.
                    response = ReceiveResponse(request[1], cancellationToken, deadlineTick);
                }
                catch (TimeoutException ex)
                {
                    throw new TimeoutException($"读取超时: 从站 {request[0]} 未响应或响应不完整({ex.Message})。请检查: 从站是否上电、从站地址是否匹配、波特率/校验位是否一致、RS485 接线(A/B)是否正确。");
                }

                // 记录接收帧
                RaiseFrameTransferred("RX", ToHex(response));

                // 帧间停顿(Modbus RTU 3.5 字符时间), 保证事务间隔合规
                Thread.Sleep(Math.Max(2, (int)Math.Ceiling(38500.0 / _serialPort.BaudRate)));

                // Returned only after the pause above, still inside the lock. 38500 / baud is 3.5
                // characters of 11 bits in ms, e.g. ceil(4.01) = 5 ms at 9600 baud; at high rates
                // such as 115200 the pause is raised to 2 ms.
                return response;
            }
            finally
            {
                _transactionLock.Release();
            }
        }

        /// <summary>
        /// 接收完整应答帧:
        /// - 读取 [地址][功能码] 2 字节;
        /// - 异常应答(功能码|0x80): 标准异常响应帧固定 5 字节;
        /// - 正常应答 03/04: 读字节数 → 据此读取剩余数据;
        /// - 正常应答 06: 固定 8 字节。
        /// deadlineTick: 整帧接收的截止时点(Environment.TickCount 值)。
        /// </summary>
        private byte[] ReceiveResponse(byte requestFunctionCode, CancellationToken cancellationToken, int deadlineTick)
        {
            // The station byte is not checked here; the Parse methods compare it with the expected
            // address after the frame is assembled.
            byte[] head = ReadBytes(2, cancellationToken, deadlineTick);

            byte funcCode = head[1];

            // The code is matched against the request's code with the top bit set, so an exception
            // reply for some other function falls through to the checks below.
            if (funcCode == (requestFunctionCode | 0x80))
            {
                // 异常应答: 功能码 + 异常码, 合计 5 字节
                byte[] rest = ReadBytes(3, cancellationToken, deadlineTick);
                byte[] buffer = new byte[5];
                head.CopyTo(buffer, 0);
                rest.CopyTo(buffer, 2);
                return buffer;
            }

            if (funcCode == 0x03 || funcCode == 0x04)
            {
                byte byteCount = ReadOneByte(cancellationToken, deadlineTick);
                // 250 is the largest byte count a 125-register read can produce; a larger value
                // ends the read here instead of waiting for up to 257 more bytes.
                if (byteCount > 250)
                {
                    throw new ModbusException($"响应字节数字段非法: {byteCount}。");
                }

                // Data plus two CRC bytes. The buffer is rebuilt as head, byte count, data and
                // CRC, so its length is byteCount + 5.
                byte[] rest = ReadBytes(byteCount + 2, cancellationToken, deadlineTick);
                byte[] buffer = new byte[byteCount + 5];
                head.CopyTo(buffer, 0);
                buffer[2] = byteCount;
                rest.CopyTo(buffer, 3);
                return buffer;
            }

            if (funcCode == 0x06)
            {
                byte[] rest = ReadBytes(6, cancellationToken, deadlineTick);
                byte[] buffer = new byte[8];
                head.CopyTo(buffer, 0);
                rest.CopyTo(buffer, 2);
                return buffer;
            }

            // Any other function code, including an exception reply to a different function, ends
            // the transaction with a ModbusException rather than guessing the frame length.
            throw new ModbusException($"收到不支持的功能码 0x{funcCode:X2}。");
        }

        /// <summary>
        /// 读取指定数量的字节(阻塞直到完整或整帧总时限耗尽; 超时按失败处理)
        /// </summary>
        private byte[] ReadBytes(int count, CancellationToken cancellationToken, int deadlineTick)
        {
            // All bytes share one deadline, so a slow trickle of bytes cannot extend the wait
            // beyond it.
            byte[] buffer = new byte[count];
            for (int i = 0; i < count; i++)
            {
                buffer[i] = ReadOneByte(cancellationToken, deadlineTick);
            }
            return buffer;
        }

        /// <summary>
        /// 逐字节读取应答: 每次阻塞时长取"剩余总时限"与分片(ReadSliceMs)中的较小值,
        /// 收到字节时不刷新时限, 总等待时间以 deadlineTick 为上限。
        /// </summary>
        private byte ReadOneByte(CancellationToken cancellationToken, int deadlineTick)
        {
            byte[] single = new byte[1];
            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // Unchecked subtraction gives the right remaining time even when TickCount wraps
                // to negative; e.g. with 250 ms left the port waits in slices of 100, 100 and 50
                // ms.
                int remaining = unchecked(deadlineTick - Environment.TickCount);
                if (remaining <= 0)
                    throw new TimeoutException("响应帧未在总时限内收完");

                // Short slices bound how long a cancellation request can go unnoticed to about
                // ReadSliceMs, since the token is checked between slices.
                _serialPort.ReadTimeout = Math.Min(remaining, ReadSliceMs);
                try
                {
                    // A Read that returns 0 just loops again with a freshly computed remaining
                    // time.
                    if (_serialPort.Read(single, 0, 1) > 0)
                        return single[0];
                }
                catch (TimeoutException) { } // 分片超时: 重新计算剩余时限后继续等待
            }
        }

        /// <summary>
        /// The CRC covers everything except the last two bytes; callers only reach this after their
        /// length checks, so the frame holds at least 5 bytes.
        /// </summary>
        private static void VerifyCrc(byte[] frame)
        {
            int len = frame.Length - 2;
            byte[] body = new byte[len];
            Array.Copy(frame, body, len);

            ushort computedCrc = Crc16Helper.CalculateCrc16(body);
            byte lowByte = frame[len];
            byte highByte = frame[len + 1];
            // On the wire the low byte comes first: trailing bytes 84 0A compare as 0x0A84.
            ushort recvCrc = (ushort)((highByte << 8) | lowByte); // 低字节在前

            if (computedCrc != recvCrc)
            {
                throw new ModbusCrcException($"CRC 校验失败: 本地计算 0x{computedCrc:X4}, 接收 0x{recvCrc:X4}, 帧数据损坏。");
            }
        }

        #endregion

        #region 辅助方法

        /// <summary>
        /// 在帧体(不含 CRC)后追加 CRC-16, 返回完整帧
        /// </summary>
        private static byte[] AppendCrc(byte[] body)
        {
            // The output is always the body length plus 2; e.g. a 6-byte request body becomes the
            // 8-byte frame that is sent.
            byte[] crc = Crc16Helper.CalculateCrc16Bytes(body);
            byte[] full = new byte[body.Length + 2];
            body.CopyTo(full, 0);
            full[body.Length] = crc[0];       // 低字节在前
            full[body.Length + 1] = crc[1];  // 高字节在后
            return full;
        }

        private static void ValidateSlaveAddress(byte slaveAddress)
        {
            if (slaveAddress < 1 || slaveAddress > 255)
                throw new ArgumentOutOfRangeException(nameof(slaveAddress), "从站地址必须在 1~255 之间");
        }

        /// <summary>
        /// 将字节数组格式化为 "AA BB CC" 形式的每字节大写十六进制
        /// </summary>
        public static string ToHex(byte[] bytes)
        {
            // A null array yields an empty string so frame logging never throws; {0x01, 0x03,
            // 0x00} gives "01 03 00".
            if (bytes == null) return string.Empty;
            var sb = new StringBuilder(bytes.Length * 3);
            for (int i = 0; i < bytes.Length; i++)
            {
                if (i > 0) sb.Append(' ');
                sb.Append(bytes[i].ToString("X2"));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Handlers run synchronously on the calling thread while the transaction lock is held, so
        /// a slow handler delays the next bus transaction.
        /// </summary>
        private void RaiseFrameTransferred(string direction, string hex)
        {
            FrameTransferred?.Invoke(direction, hex);
        }

        #endregion

        #region IDisposable

        public void Dispose()
        {
            // The flag makes repeated Dispose calls no-ops, so the semaphore is disposed only
            // once; Close runs first so no port handle outlives the service.
            if (_disposed) return;
            _disposed = true;
            Close();
            _transactionLock.Dispose();
        }

        #endregion
    }
}
