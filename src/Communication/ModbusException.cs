/*
 * Defines one exception for a Modbus exception reply and another for a failed CRC check. It also
 * turns standard exception codes into readable text.
 */
using System;

namespace InsulationResistanceOnlineMonitor.Communication
{
    /// <summary>
    /// Modbus 异常响应 (FC|0x80) 时使用。
    /// CRC 校验失败时使用 ModbusCrcException。
    /// </summary>
    public class ModbusException : Exception
    {
        public byte SlaveAddress { get; private set; }
        /// <summary>Modbus 异常码</summary>
        public byte ExceptionCode { get; private set; }
        public ModbusException(string message) : base(message) { }
        /// <summary>
        /// Keeps the responding slave address and the exception code from the reply. The
        /// message-only constructor leaves both at 0.
        /// </summary>
        public ModbusException(byte slaveAddress, byte exceptionCode, string message)
            : base(message)
        {
            SlaveAddress = slaveAddress;
            ExceptionCode = exceptionCode;
        }
    }

    /// <summary>
    /// CRC 校验失败时使用。
    /// </summary>
    public class ModbusCrcException : Exception
    {
        public ModbusCrcException(string message) : base(message) { }
    }

    public static class ModbusExceptionCodes
    {
        /// <summary>
        /// Returns the Chinese and English names of the listed standard codes. Any other code, such
        /// as 0x07, yields an unknown-code text showing the code as two hex digits.
        /// </summary>
        public static string GetDescription(byte code)
        {
            switch (code)
            {
                case 0x01: return "非法功能 (ILLEGAL FUNCTION)";
                case 0x02: return "非法数据地址 (ILLEGAL DATA ADDRESS)";
                case 0x03: return "非法数据值 (ILLEGAL DATA VALUE)";
                case 0x04: return "从站设备故障 (SERVER DEVICE FAILURE)";
                case 0x05: return "确认 (ACKNOWLEDGE)";
                case 0x06: return "从站设备忙 (SERVER DEVICE BUSY)";
                case 0x08: return "存储区奇偶校验错误 (MEMORY PARITY ERROR)";
                case 0x0A: return "网关路径不可用 (GATEWAY PATH UNAVAILABLE)";
                case 0x0B: return "网关目标设备无响应 (GATEWAY TARGET DEVICE FAILED TO RESPOND)";
                default: return string.Format("未知异常码 0x{0:X2}", code);
            }
        }
    }
}
