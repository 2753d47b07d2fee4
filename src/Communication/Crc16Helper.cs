/*
 * Computes the Modbus RTU CRC16 of a frame and its two-byte trailer, and checks the routine
 * against fixed inputs.
 */
using System;
using System.Globalization;
using System.Text;

namespace InsulationResistanceOnlineMonitor.Communication
{
    /// <summary>
    /// Modbus RTU CRC16 计算。
    /// 规范要求: 初始 0xFFFF, 逐字节 XOR, 右移 1, 若最低位为 1 则异或多项式 0xA001; 最终按小端(低字节在前, 高字节在后)输出。
    /// </summary>
    public static class Crc16Helper
    {
        public static ushort CalculateCrc16(byte[] data)
        {
            if (data == null) throw new ArgumentNullException("data");
            ushort crc = 0xFFFF;
            for (int i = 0; i < data.Length; i++)
            {
                crc ^= data[i];
                for (int j = 0; j < 8; j++)
                {
                    if ((crc & 1) != 0) crc = (ushort)((crc >> 1) ^ 0xA001);
                    else crc >>= 1;
                }
            }
            return crc;
        }

        /// <summary>
        /// Returns the low byte first, the order in which the CRC is appended to an RTU frame; for
        /// "123456789" (0x4B37) this gives 0x37 and then 0x4B.
        /// </summary>
        public static byte[] CalculateCrc16Bytes(byte[] data)
        {
            ushort crc = CalculateCrc16(data);
            return new byte[] { (byte)(crc & 0xFF), (byte)((crc >> 8) & 0xFF) };
        }

        /// <summary>
        /// True only when all three known inputs give their expected values; the first two frames
        /// are written as dash-separated hex.
        /// </summary>
        public static bool SelfTest()
        {
            bool ok1 = Check("01-03-00-00-00-0A", 0xCDC5);
            bool ok2 = Check("01-06-00-01-12-34", 0x7DD5);
            // ASCII "123456789" 的经典 CRC16/MODBUS (0xFFFF 初值) = 0x4B37
            bool ok3 = Check(Encoding.ASCII.GetBytes("123456789"), 0x4B37);
            return ok1 && ok2 && ok3;
        }

        private static bool Check(string hexWithDash, ushort expected)
        {
            // Each dash-separated part is parsed as hex, so "01-03" becomes bytes 0x01 and 0x03. A
            // part that is not hex makes byte.Parse throw.
            string[] parts = hexWithDash.Split('-');
            byte[] data = new byte[parts.Length];
            for (int i = 0; i < parts.Length; i++)
                data[i] = byte.Parse(parts[i], NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            return Check(data, expected);
        }

        private static bool Check(byte[] data, ushort expected)
        {
            return CalculateCrc16(data) == expected;
        }
    }
}
