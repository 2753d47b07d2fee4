/*
 * Drives ModbusRtuService against a SerialBus and against frames built by hand. The first two
 * tests open the bus's ProgramPort and check reads, writes, probes, exception replies, timeouts
 * and the refusal after Close, while FrameTransferred reports each frame as a direction and hex
 * text. The third test calls the static builders and parsers directly, with Frame appending a
 * correct CRC so that only the field under test is wrong.
 */
using System;
using System.Diagnostics;
using System.IO.Ports;
using System.Threading;
using InsulationResistanceOnlineMonitor.Communication;
using Xunit;

namespace InsulationResistanceOnlineMonitor.Tests
{
    public class ModbusRtuServiceTests
    {
        private static SerialPortConfig Config(string port)
        {
            // Every test uses 9600 baud, 8 data bits, no parity and one stop bit.
            return new SerialPortConfig { PortName = port, BaudRate = 9600, DataBits = 8, Parity = Parity.None, StopBits = StopBits.One };
        }

        [Fact]
        public void ReadsAndWritesThroughTheStandInThenRefusesWhenClosed()
        {
            using (var bus = new SerialBus(SerialBus.Monitor(1, 3580, (1 << 12) | 500)))
            using (var service = new ModbusRtuService())
            {
                string frames = "";
                service.FrameTransferred += (direction, hex) => frames += direction + ":" + hex + ";";
                service.Open(Config(bus.ProgramPort));
                Assert.True(service.IsOpen);

                // Slave 1 serves the Monitor's second argument at holding register 255 and its
                // third argument at input register 0.
                Assert.Equal(new ushort[] { 3580 }, service.ReadHoldingRegisters(1, 255, 1, CancellationToken.None));
                Assert.Equal((1 << 12) | 500, service.ReadInputRegisters(1, 0, 8, CancellationToken.None)[0]);
                service.WriteSingleRegister(1, 0x30, 0x1234, CancellationToken.None);
                Assert.Equal(0x1234, bus.Server.GetSlave(1).Holding[0x30]);
                // The first frame sent is the read of 255: slave 01, function 03, address 00 FF,
                // count 00 01.
                Assert.StartsWith("TX:01 03 00 FF 00 01", frames);

                service.Close();
                Assert.False(service.IsOpen);
                // Once the port is closed, every request throws instead of waiting for a reply.
                Assert.Throws<InvalidOperationException>(() => service.ReadHoldingRegisters(1, 255, 1, CancellationToken.None));
                // A closed port is no reply, so the probe reports the error rather than a station.
                Assert.Throws<InvalidOperationException>(() => service.ProbeSlaveExists(1, 300, CancellationToken.None));
            }
        }

        [Fact]
        public void ProbeFindsPresentSlaveAndExceptionReplySurfacesWithItsCode()
        {
            using (var bus = new SerialBus(SerialBus.Monitor(1, 3580, 0)))
            using (var service = new ModbusRtuService())
            {
                service.Open(Config(bus.ProgramPort));
                Assert.True(service.ProbeSlaveExists(1, 300, CancellationToken.None));
                var watch = Stopwatch.StartNew();
                // A slave that does not answer gives false rather than an exception.
                Assert.False(service.ProbeSlaveExists(9, 300, CancellationToken.None));
                // Both the 0x03 and the 0x04 attempt waited out their timeout.
                Assert.True(watch.ElapsedMilliseconds >= 550, watch.ElapsedMilliseconds + " ms");

                // Register 0x0100 is not served, so the slave replies with exception code 2, which
                // ModbusException carries along with the slave address.
                var ex = Assert.Throws<ModbusException>(() => service.ReadHoldingRegisters(1, 0x0100, 1, CancellationToken.None));
                Assert.Equal(2, ex.ExceptionCode);
                Assert.Equal(1, ex.SlaveAddress);
                // With no reply from slave 9, this read ends in TimeoutException.
                Assert.Throws<TimeoutException>(() => service.ReadHoldingRegisters(9, 0, 1, CancellationToken.None, 200));
            }
        }

        private static byte[] Frame(params byte[] body)
        {
            // The two CRC bytes follow the body in the order CalculateCrc16Bytes returns them.
            byte[] crc = Crc16Helper.CalculateCrc16Bytes(body);
            byte[] frame = new byte[body.Length + 2];
            body.CopyTo(frame, 0);
            frame[body.Length] = crc[0];
            frame[body.Length + 1] = crc[1];
            return frame;
        }

        [Fact]
        public void FrameBuildersAndParsersCheckCrcLengthEchoAndAddress()
        {
            Assert.Equal(new byte[] { 0x01, 0x03, 0x00, 0x00, 0x00, 0x0A, 0xC5, 0xCD }, ModbusRtuService.BuildReadHoldingRegistersFrame(1, 0, 10));
            Assert.Equal(new byte[] { 0x01, 0x06, 0x00, 0x01, 0x12, 0x34, 0xD5, 0x7D }, ModbusRtuService.BuildWriteSingleRegisterFrame(1, 1, 0x1234));
            // A count of 126 registers is refused by the builder itself, before any frame is sent.
            Assert.Throws<ArgumentOutOfRangeException>(() => ModbusRtuService.BuildReadInputRegistersFrame(1, 0, 126));

            Assert.Equal(new ushort[] { 300 }, ModbusRtuService.ParseReadHoldingRegistersResponse(1, Frame(0x01, 0x03, 0x02, 0x01, 0x2C), 1));
            var corrupt = Frame(0x01, 0x04, 0x02, 0x01, 0x2C);
            // Flipping a data byte after the CRC was taken makes the CRC check fail.
            corrupt[4] ^= 0xFF;
            Assert.Throws<ModbusCrcException>(() => ModbusRtuService.ParseReadInputRegistersResponse(1, corrupt, 1));
            // Function 0x83 is 0x03 with its high bit set, marking an exception reply, so the
            // parser throws with code 2.
            var exception = Assert.Throws<ModbusException>(() => ModbusRtuService.ParseReadHoldingRegistersResponse(1, Frame(0x01, 0x83, 0x02), 1));
            Assert.Equal(2, exception.ExceptionCode);
            // A wrong expected count (2) and a wrong slave address (2) are each refused.
            Assert.Throws<ModbusException>(() => ModbusRtuService.ParseReadHoldingRegistersResponse(1, Frame(0x01, 0x03, 0x02, 0x01, 0x2C), 2));
            Assert.Throws<ModbusException>(() => ModbusRtuService.ParseReadHoldingRegistersResponse(2, Frame(0x01, 0x03, 0x02, 0x01, 0x2C), 1));

            byte[] request = ModbusRtuService.BuildWriteSingleRegisterFrame(1, 0x20, 5);
            // A write reply must echo the request, so a reply carrying 6 instead of 5 throws.
            ModbusRtuService.ParseWriteSingleRegisterResponse(1, request, (byte[])request.Clone());
            Assert.Throws<ModbusException>(() => ModbusRtuService.ParseWriteSingleRegisterResponse(1, request, Frame(0x01, 0x06, 0x00, 0x20, 0x00, 0x06)));
            // A reply from the new address passes only when that address is allowed.
            byte[] fromNew = Frame(0x05, 0x06, 0x00, 0x20, 0x00, 0x05);
            ModbusRtuService.ParseWriteSingleRegisterResponse(1, request, fromNew, 5);
            Assert.Throws<ModbusException>(() => ModbusRtuService.ParseWriteSingleRegisterResponse(1, request, fromNew));
        }
    }
}
