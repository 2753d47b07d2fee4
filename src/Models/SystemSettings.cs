/*
 * The system settings kept in settings.json beside the program: the serial link last opened, the
 * poll cycle, the auto-test interval with its unit and switch, and whether device-type names are
 * shown. Enums are stored by name.
 */
using System.IO.Ports;
using System.Runtime.Serialization;

namespace InsulationResistanceOnlineMonitor.Models
{
    /// <summary>
    /// 系统设置（串口参数、轮询周期、自动测试、显示选项）。
    /// </summary>
    [DataContract]
    public class SystemSettings
    {
        [DataMember]
        public string PortName { get; set; }
        [DataMember]
        public int BaudRate { get; set; } = 9600;
        [DataMember]
        public int DataBits { get; set; } = 8;
        [DataMember]
        public Parity Parity { get; set; } = Parity.None;
        [DataMember]
        public StopBits StopBits { get; set; } = StopBits.One;
        /// <summary>轮询周期（秒）。</summary>
        [DataMember]
        public int PollCycleSeconds { get; set; } = 5;
        /// <summary>自动测试间隔，单位由 AutoTestIntervalUnitIndex 给出（0 分钟，1 小时）。</summary>
        [DataMember]
        public int AutoTestInterval { get; set; } = 60;
        [DataMember]
        public int AutoTestIntervalUnitIndex { get; set; }
        [DataMember]
        public bool AutoTestEnabled { get; set; }
        [DataMember]
        public bool ShowDeviceTypeName { get; set; } = true;
    }
}
