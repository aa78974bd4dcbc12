/*
 * Runs the serial device class against a POSIX pseudo-terminal. The device opens the slave side by
 * its path, while a background thread on the master side parses each Modbus RTU request, keeps
 * registers in a dictionary and replies according to Mode. Each test gets a fresh controller and a
 * connected device from InitializeAsync, switches Mode between calls to provoke exception replies,
 * bad checksums, silence or bootloader echoes, and then checks Registers and Requests.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using PriviTo.Abstractions.JALRAVO;
using PriviTo.Abstractions.JALRAVODevice;
using PriviTo.JALRAVODevice;

namespace LittleUpdaterTool.Tests.PriviTo;

/// <summary>
/// The serial device itself on one end of a pseudo-terminal pair, the test playing a Modbus RTU
/// controller (unit 1) on the other end.
/// </summary>
public class SerialModbusTests : IAsyncLifetime
{
    /// <summary>
    /// How the controller thread answers: Answer gives a normal Modbus reply, and the other values
    /// replace it, spoil it or withhold it.
    /// </summary>
    public enum Reply { Answer, ModbusException, CorruptCrc, Silent, Bootloader }

    private readonly PtyController _controller = new();
    private WinJalravoSerialDevice _device = null!;

    public async Task InitializeAsync()
    {
        _device = new WinJalravoSerialDevice(_controller.PortName);
        Assert.True(await _device.Connect());
    }

    public async Task DisposeAsync()
    {
        // The device is disconnected before the master is closed, so the serve loop ends through
        // its IOException catch.
        await _device.Disconnect();
        _controller.Dispose();
    }

    [Fact]
    public async Task Registers_written_are_read_back()
    {
        await _device.Write(0x10, new short[] { 1, -2, 0x1234 });
        await _device.Write(0x20, 7);

        Assert.Equal(new short[] { 1, -2, 0x1234 }, await _device.Read(0x10, 3));
        Assert.Equal(7, await _device.Read(0x20));
    }

    [Fact]
    public async Task Long_reads_and_writes_are_split_into_packets()
    {
        // Writing 130 registers takes 59+59+12 registers at 100, 159 and 218, since a write frame
        // is 9 bytes plus 2 per register (9+118 = 127). Reading takes 61+61+8, since a reply is 5
        // bytes plus 2 per register (5+122 = 127).
        var values = Enumerable.Range(0, 130).Select(i => (short)(i * 3)).ToArray();
        await _device.Write(100, values);
        var read = await _device.Read(100, 130);

        Assert.Equal(values, read);
        // 128-byte packets carry at most 59 registers a write and 61 a read.
        Assert.Equal(new[] { (0x10, 100, 59), (0x10, 159, 59), (0x10, 218, 12), (0x03, 100, 61), (0x03, 161, 61), (0x03, 222, 8) },
            _controller.Requests.Select(r => ((int)r.Function, (int)r.Address, (int)r.Count)));
    }

    [Fact]
    public async Task Faulty_replies_are_refused()
    {
        // The exception code 2 comes from the fixed exception reply that the controller builds.
        _controller.Mode = Reply.ModbusException;
        var exception = await Assert.ThrowsAsync<ModBusException>(() => _device.Read(5, 2));
        Assert.Equal(2, exception.ExceptionCode);

        // Flipping the high CRC byte must fail both the read and the write-echo check.
        _controller.Mode = Reply.CorruptCrc;
        await Assert.ThrowsAsync<CommunicationErrorException>(() => _device.Read(5, 2));
        await Assert.ThrowsAsync<CommunicationErrorException>(() => _device.Write(5, 1));

        // In Silent mode the controller swallows the request one byte at a time and never replies,
        // so the device times out.
        _controller.Mode = Reply.Silent;
        await Assert.ThrowsAsync<TimeoutException>(() => _device.Read(5, 2));
    }

    [Fact]
    public async Task SaveToFlash_and_JumpToBootloader_write_their_command_and_take_a_silent_controller()
    {
        Assert.True(await _device.SaveToFlash(511, 32767, 4096));
        await _device.JumpToBootloader(510, 0x7FFF);
        Assert.Equal(32767, _controller.Registers[511]);
        Assert.Equal(0x7FFF, _controller.Registers[510]);

        _controller.Mode = Reply.Silent;
        // With no reply, SaveToFlash reports false, and CommunicationTimeout is again 1.0
        // afterwards despite the 300 passed in.
        Assert.False(await _device.SaveToFlash(511, 32767, 300));
        Assert.Equal(1.0, _device.CommunicationTimeout);
        await _device.JumpToBootloader(510, 0x7FFF);
    }

    [Fact]
    public async Task PingBootloader_answers_whether_the_bootloader_echoes()
    {
        // In Bootloader mode the controller echoes the 5-byte frame back unchanged.
        _controller.Mode = Reply.Bootloader;
        Assert.True(await _device.PingBootloader());

        _controller.Mode = Reply.Silent;
        Assert.False(await _device.PingBootloader());
    }

    private sealed class PtyController : IDisposable
    {
        [DllImport("libc", SetLastError = true)] private static extern int posix_openpt(int flags);
        [DllImport("libc")] private static extern int grantpt(int fd);
        [DllImport("libc")] private static extern int unlockpt(int fd);
        [DllImport("libc")] private static extern IntPtr ptsname(int fd);

        private readonly FileStream _master;

        public Dictionary<ushort, short> Registers { get; } = new();
        public List<(byte Function, ushort Address, ushort Count)> Requests { get; } = new();
        /// <summary>
        /// Mode is volatile so that a test's change is seen by the serve thread on its next
        /// request.
        /// </summary>
        public volatile Reply Mode = Reply.Answer;
        public string PortName { get; }

        public PtyController()
        {
            // The SafeFileHandle below takes ownership of fd, so disposing _master closes the
            // master side.
            int fd = posix_openpt(0x2 | 0x100); // O_RDWR | O_NOCTTY
            Assert.True(fd >= 0 && grantpt(fd) == 0 && unlockpt(fd) == 0);
            // ptsname returns the slave device path, which the device under test opens as its
            // port.
            PortName = Marshal.PtrToStringAnsi(ptsname(fd))!;
            // A buffer size of 1 disables FileStream buffering, so each read sees bytes as soon as
            // they arrive.
            _master = new FileStream(new SafeFileHandle(fd, true), FileAccess.ReadWrite, 1);
            new Thread(serve) { IsBackground = true }.Start();
        }

        private void serve()
        {
            try
            {
                while (true)
                {
                    // The first byte is the unit id. In Silent mode only that byte is dropped, so
                    // a whole frame is consumed over successive loops.
                    var request = read(1);
                    if (Mode == Reply.Silent) continue;
                    if (Mode == Reply.Bootloader)
                    {
                        // the RALink echo frame is answered with itself
                        request.AddRange(read(4));
                        _master.Write(request.ToArray());
                        continue;
                    }
                    request.AddRange(read(1));
                    // For 0x10 the 5 bytes are address, count and byte count. For other functions
                    // the 6 bytes are address, count and CRC.
                    request.AddRange(read(request[1] == 0x10 ? 5 : 6));
                    // request[6] is the byte count of the register data, followed by the 2 CRC
                    // bytes.
                    if (request[1] == 0x10) request.AddRange(read(request[6] + 2));
                    // The CRC travels low byte first, so it is rebuilt as low | high << 8.
                    Assert.Equal(crc(request.Take(request.Count - 2)), request[^2] | (request[^1] << 8));

                    // Address and count are big-endian. For example, bytes 0x00 0x64 give address
                    // 100.
                    ushort address = (ushort)((request[2] << 8) | request[3]), count = (ushort)((request[4] << 8) | request[5]);
                    Requests.Add((request[1], address, count));
                    var reply = new List<byte> { 1, request[1] };
                    if (request[1] == 0x03)
                    {
                        reply.Add((byte)(2 * count));
                        for (int i = 0; i < count; i++)
                        {
                            // Registers that were never written read back as 0, and the ushort
                            // cast wraps the address past 65535.
                            var value = Registers.GetValueOrDefault((ushort)(address + i));
                            reply.AddRange(new[] { (byte)(value >> 8), (byte)value });
                        }
                    }
                    else
                    {
                        for (int i = 0; i < count; i++)
                            Registers[(ushort)(address + i)] = (short)((request[7 + 2 * i] << 8) | request[8 + 2 * i]);
                        // A write reply echoes the 4 bytes of address and count.
                        reply.AddRange(request.Skip(2).Take(4));
                    }
                    // An exception reply sets the high bit of the function byte and carries code
                    // 2, replacing any data built above.
                    if (Mode == Reply.ModbusException) reply = new List<byte> { 1, (byte)(request[1] | 0x80), 2 };
                    var check = crc(reply);
                    // The CRC is appended low byte first. CorruptCrc XORs the high byte with 0xFF.
                    reply.AddRange(new[] { (byte)check, (byte)((check >> 8) ^ (Mode == Reply.CorruptCrc ? 0xFF : 0)) });
                    _master.Write(reply.ToArray());
                    _master.Flush();
                }
            }
            catch (IOException)
            {
                // the device closed its end
            }
        }

        private List<byte> read(int count)
        {
            var buffer = new byte[count];
            // ReadExactly blocks until count bytes arrive. End of stream raises
            // EndOfStreamException, an IOException, which serve catches.
            _master.ReadExactly(buffer);
            return buffer.ToList();
        }

        /// <summary>
        /// CRC-16/MODBUS, computed here independently of the library.
        /// </summary>
        private static int crc(IEnumerable<byte> bytes)
        {
            int crc = 0xFFFF;
            foreach (var b in bytes)
            {
                crc ^= b;
                // Each bit shifts right and XORs in 0xA001 when the dropped bit was 1, as
                // CRC-16/MODBUS specifies.
                for (int bit = 0; bit < 8; bit++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1;
            }
            return crc;
        }

        public void Dispose() => _master.Dispose();
    }
}
