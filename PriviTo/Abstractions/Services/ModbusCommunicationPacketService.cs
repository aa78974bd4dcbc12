/*
 * Builds Modbus RTU request frames for reading and writing registers and checks the replies that
 * come back. Each builder appends the CRC and says how many reply bytes to expect, so the caller
 * knows when a response is complete. Every reply passes through one shared check that refuses a
 * bad CRC and raises an exception reply. Reading then unpacks register values, while a write only
 * confirms the echoed start address.
 */
using PriviTo.Abstractions.Core;
using PriviTo.Abstractions.JALRAVO;
using PriviTo.Abstractions.JALRAVODevice;

namespace PriviTo.Abstractions.Services
{
    internal interface IModbusCommunicationPacketService
    {
        QueryPacket CreateGetterFor(ushort startAddress, ushort count);
        QueryPacket CreateSetterFor(ushort startAddress, ushort count, short[] values);
        IEnumerable<short> ValuesFromGetPacket(ResponsePacket packet);
        bool VerifyWriteResponse(ResponsePacket packet, ushort startAddress);
    }

    /// <summary>
    /// Modbus RTU framing for unit 1: function 0x03 reads holding registers, 0x10 writes multiple
    /// registers. Register values are big-endian; the CRC-16/MODBUS goes low byte first.
    /// </summary>
    internal class ModbusCommunicationPacketService : IModbusCommunicationPacketService
    {
        private const byte UNIT_ADDRESS = 1;
        private const byte READ_HOLDING_REGISTERS = 0x03;
        private const byte WRITE_MULTIPLE_REGISTERS = 0x10;

        public QueryPacket CreateGetterFor(ushort startAddress, ushort count)
        {
            // Start address and count each go high byte first: start 0x0102 and count 3 give 01 02
            // 00 03 after the unit and function bytes, and the expected reply is 5 + 2 * 3 = 11
            // bytes.
            var bytes = new List<byte> { UNIT_ADDRESS, READ_HOLDING_REGISTERS, (byte)(startAddress >> 8), (byte)startAddress, (byte)(count >> 8), (byte)count };
            // The reply holds address, function, byte count, 2 bytes a register and the CRC.
            return new QueryPacket(withCrc(bytes), 5 + 2 * count);
        }

        public QueryPacket CreateSetterFor(ushort startAddress, ushort count, short[] values)
        {
            // The seventh byte is the payload length, two bytes a register, so 3 registers give 6.
            var bytes = new List<byte> { UNIT_ADDRESS, WRITE_MULTIPLE_REGISTERS, (byte)(startAddress >> 8), (byte)startAddress, (byte)(count >> 8), (byte)count, (byte)(2 * count) };
            foreach (var value in values)
            {
                bytes.Add((byte)(value >> 8));
                bytes.Add((byte)value);
            }
            // The reply echoes address, function, start address and count, then the CRC.
            return new QueryPacket(withCrc(bytes), 8);
        }

        public IEnumerable<short> ValuesFromGetPacket(ResponsePacket packet)
        {
            var bytes = verified(packet);
            // Byte 2 counts the data bytes that follow, so 6 gives three registers.
            int count = bytes[2] / 2;
            var values = new short[count];
            for (int i = 0; i < count; i++)
            {
                // A value of 0xFF then 0xFE rebuilds as -2.
                values[i] = (short)((bytes[3 + 2 * i] << 8) | bytes[4 + 2 * i]);
            }
            return values;
        }

        public bool VerifyWriteResponse(ResponsePacket packet, ushort startAddress)
        {
            byte[] bytes;
            try
            {
                bytes = verified(packet);
            }
            catch (CommunicationErrorException)
            {
                // Only a CRC failure becomes false here; a ModBusException from an exception reply
                // still reaches the caller.
                return false;
            }
            // A write reply must be exactly 8 bytes, and the start address it echoes in bytes 2
            // and 3 must match the request.
            return bytes.Length == 8 && ((bytes[2] << 8) | bytes[3]) == startAddress;
        }

        /// <summary>
        /// Refuses a reply whose CRC does not match and turns an exception reply into ModBusException.
        /// </summary>
        private static byte[] verified(ResponsePacket packet)
        {
            var bytes = packet.Bytes.ToArray();
            // The length leaves out the two trailing CRC bytes. A reply with fewer than 3 other
            // bytes is refused before the CRC is read.
            int length = bytes.Length - 2;
            if (length < 3 || crc(bytes, length) != (bytes[length] | (bytes[length + 1] << 8)))
            {
                throw new CommunicationErrorException("CRC Error from Modbus");
            }
            // An exception reply has the top bit of the function code set, for example 0x83 for a
            // failed read.
            if ((bytes[1] & 0x80) != 0)
            {
                throw new ModBusException(bytes[2]);
            }
            return bytes;
        }

        private static byte[] withCrc(List<byte> bytes)
        {
            ushort value = crc(bytes, bytes.Count);
            bytes.Add((byte)value);
            bytes.Add((byte)(value >> 8));
            return bytes.ToArray();
        }

        /// <summary>
        /// CRC-16/MODBUS: reflected polynomial 0xA001, initial value 0xFFFF.
        /// </summary>
        private static ushort crc(IReadOnlyList<byte> bytes, int length)
        {
            ushort crc = 0xFFFF;
            for (int i = 0; i < length; i++)
            {
                crc ^= bytes[i];
                for (int bit = 0; bit < 8; bit++)
                {
                    // Each byte is XORed into the low end, then shifted right eight times, XORing
                    // 0xA001 whenever the bit shifted out is 1.
                    crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
                }
            }
            return crc;
        }
    }
}
