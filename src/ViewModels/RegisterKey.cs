/*
 * Value-type key that identifies a register across all devices by slave address, function code,
 * address and field index, with value equality for use in dictionaries and sets.
 */
using System;

namespace InsulationResistanceOnlineMonitor.ViewModels
{
    /// <summary>
    /// 全局寄存器唯一标识（用于扩展功能开关等）。
    /// </summary>
    public struct RegisterKey : IEquatable<RegisterKey>
    {
        public readonly byte SlaveAddress;
        public readonly byte FunctionCode;
        public readonly ushort Address;
        public readonly int FieldIndex;

        public RegisterKey(byte slaveAddress, byte functionCode, ushort address, int fieldIndex = 0)
        {
            SlaveAddress = slaveAddress;
            FunctionCode = functionCode;
            Address = address;
            FieldIndex = fieldIndex;
        }

        public bool Equals(RegisterKey other)
        {
            return SlaveAddress == other.SlaveAddress
                && FunctionCode == other.FunctionCode
                && Address == other.Address
                && FieldIndex == other.FieldIndex;
        }

        public override bool Equals(object obj) => obj is RegisterKey && Equals((RegisterKey)obj);

        public override int GetHashCode()
        {
            // Packs slave, code and address into one int and mixes in the field index: slave 1, FC
            // 3, address 0x0010, field 0 gives 0x01030010.
            return ((SlaveAddress << 24) | (FunctionCode << 16) | Address) ^ (FieldIndex * 397);
        }

        /// <summary>
        /// The text leaves out FieldIndex.
        /// </summary>
        public override string ToString() => $"从站{SlaveAddress}/0x{FunctionCode:X2}/0x{Address:X4}";
    }
}
