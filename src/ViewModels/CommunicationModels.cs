/*
 * Enumerations for the communication settings: how raw register data is typed, mapped and shown,
 * how a write's data is formed, which special commands exist and how a test request ended. The
 * DataContract ones serialize by their EnumMember strings.
 */
using System;
using System.IO.Ports;
using System.Runtime.Serialization;

namespace InsulationResistanceOnlineMonitor.ViewModels
{
    #region 枚举

    /// <summary>
    /// 数据类型枚举
    /// </summary>
    [DataContract]
    public enum DataType
    {
        /// <summary>
        /// DataContractSerializer writes the EnumMember Value text, not the number, so stored
        /// settings survive reordering members but not changing a Value string.
        /// </summary>
        [EnumMember(Value = "UInt16")]
        UInt16 = 0,
        [EnumMember(Value = "Int16")]
        Int16,
        [EnumMember(Value = "UInt32")]
        UInt32,
        [EnumMember(Value = "Float32")]
        Float32
    }

    /// <summary>
    /// 值模式枚举
    /// </summary>
    [DataContract]
    public enum ValueMode
    {
        [EnumMember(Value = "Linear")]
        Linear = 0,
        [EnumMember(Value = "ValueMap")]
        ValueMap,
        [EnumMember(Value = "BitField")]
        BitField
    }

    /// <summary>
    /// 显示类别枚举
    /// </summary>
    [DataContract]
    public enum DisplayCategory
    {
        [EnumMember(Value = "Numeric")]
        Numeric = 0,
        [EnumMember(Value = "Text")]
        Text,
        [EnumMember(Value = "Status")]
        Status
    }

    /// <summary>
    /// 写入数据模式枚举
    /// </summary>
    [DataContract]
    public enum WriteDataMode
    {
        [EnumMember(Value = "MaskBits")]
        MaskBits = 0,
        [EnumMember(Value = "UserInput")]
        UserInput,
        [EnumMember(Value = "FixedValue")]
        FixedValue
    }

    /// <summary>
    /// 特殊命令类型枚举
    /// </summary>
    [DataContract]
    public enum SpecialCommandType
    {
        /// <summary>
        /// None is 0, so a default-initialized SpecialCommandType field reads as None.
        /// </summary>
        [EnumMember(Value = "None")]
        None = 0,
        [EnumMember(Value = "ModifySlaveAddress")]
        ModifySlaveAddress,
        [EnumMember(Value = "Test")]
        Test
    }

    /// <summary>
    /// 测试请求的下发结果。
    /// </summary>
    public enum TestIssueOutcome
    {
        /// <summary>
        /// 不适用
        /// </summary>
        NotApplicable = 0,

        /// <summary>
        /// 测试请求成功下发
        /// </summary>
        Issued,

        /// <summary>
        /// 从站忙
        /// </summary>
        Busy,

        /// <summary>
        /// 读取失败
        /// </summary>
        ReadFailed
    }
    #endregion
}
