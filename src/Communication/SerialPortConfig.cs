/*
 * Holds the serial link's port name, baud rate, data bits, parity, stop bits and handshake, using
 * System.IO.Ports types.
 */
using System.IO.Ports;

namespace InsulationResistanceOnlineMonitor.Communication
{
    public class SerialPortConfig
    {
        public string PortName { get; set; }
        public int BaudRate { get; set; }
        public int DataBits { get; set; }
        public Parity Parity { get; set; }
        public StopBits StopBits { get; set; }
        public Handshake Handshake { get; set; }
    }
}
