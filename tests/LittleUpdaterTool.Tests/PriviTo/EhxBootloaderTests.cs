/*
 * Parses a small EHX file through both library serializers and bootloads it with
 * ModbusFirmwareUpdater over a transaction function that answers in the bootloader's place.
 * ParseEhx puts the hex records as r0, r1, r2 nodes into the inner ehx-data XML and wraps it as
 * Base64 in an outer file element, so parsing runs the outer deserializer, decodes the data and
 * runs the inner one. bootload checks each outgoing frame's CRC and trailer, picks a reply by
 * frame length and command byte, records unlock, erase, program and reset frames, and appends CRC
 * and trailer to the reply.
 */
using System.Text;
using PriviTo.Abstractions.Ehx;
using PriviTo.Abstractions.FirmwareUpdater;
using PriviTo.Abstractions.Services;

namespace LittleUpdaterTool.Tests.PriviTo;

/// <summary>
/// An EHX file parsed by the library and bootloaded over a transaction function that plays the
/// RALink bootloader, checking every frame's CRC-16 on its own.
/// </summary>
public class EhxBootloaderTests
{
    private static readonly string[] Records = { ":020000040001F9", ":04001000ABCD1234C2", ":00000001FF" };

    /// <summary>
    /// Each test instance has its own lists, since xUnit makes one instance per test.
    /// </summary>
    private readonly List<byte[]> _erases = new(), _programs = new(), _unlocks = new();
    private readonly List<double> _progress = new();
    private int _resets;

    internal static EhxData ParseEhx()
    {
        var inner = "<ehx-data><author>tests</author><target>TEST-TARGET</target><sector-mask>3</sector-mask>" +
                    "<hex>" + string.Concat(Records.Select((r, i) => $"<r{i}>{r}</r{i}>")) + "</hex></ehx-data>";
        var file = $"<file><docType>ehx</docType><data>{Convert.ToBase64String(Encoding.UTF8.GetBytes(inner))}</data></file>";

        var entity = new EhxSerializer().Deserialize(new MemoryStream(Encoding.UTF8.GetBytes(file)));
        return new EhxDataSerializer().Deserialize(entity.DecodedData());
    }

    [Fact]
    public async Task An_ehx_file_is_bootloaded_through_the_ralink_session()
    {
        var ehx = ParseEhx();
        Assert.Equal("TEST-TARGET", ehx.target);
        Assert.Equal(Records, ehx.hex.DocumentNodes.Select(n => n.Data));

        // Unlock status 0 lets the session go on to erase and program.
        await bootload(ehx, unlockStatus: 0);

        // Standard XTEA (logical shifts) with the all-ones access key: the seed 01..08 decoded,
        // inverted and encoded again.
        Assert.Equal(Convert.FromHexString("1C0C7AF4F918DF31"), _unlocks.Single()[..8]);
        Assert.Equal(new byte[] { 0x00, 0x03 }, _erases.Single()[..2]);
        var program = _programs.Single();
        Assert.Equal(new byte[] { 0x00, 0x01, 0x00, 0x10, 0xAB, 0xCD, 0x12, 0x34 }, program[..8]);
        Assert.Equal(new[] { 0.0, 1.0 / 3, 2.0 / 3 }, _progress);
        Assert.Equal(1, _resets);
    }

    [Fact]
    public async Task Bootloader_faults_give_RALinkException()
    {
        // The echo reply FF FD is returned without CRC or trailer, which the updater reports as an
        // echo error.
        var crcError = await Assert.ThrowsAsync<RALinkException>(() => bootload(ParseEhx(), unlockStatus: 0, echoReply: new byte[] { 0xFF, 0xFD }));
        Assert.Equal("Error in Remote Echo", crcError.Message);

        // Unlock status 16 stops the session before any erase.
        var refused = await Assert.ThrowsAsync<RALinkException>(() => bootload(ParseEhx(), unlockStatus: 16));
        Assert.Equal("Flash unlock Fail", refused.Message);
        Assert.Empty(_erases);
    }

    private Task bootload(EhxData ehx, int unlockStatus, byte[]? echoReply = null)
    {
        Task<byte[]> bootloader(byte[] frame)
        {
            // A CRC appended high byte first makes the CRC over data plus CRC come out 0, so each
            // frame is checked whole; only the FF FE trailer is left out.
            Assert.Equal(0, crc(frame.Take(frame.Length - 2)));
            Assert.Equal(new byte[] { 0xFF, 0xFE }, frame[^2..]);

            // The command byte sits at a different position for each frame kind, so length and
            // position pick the reply; any other frame fails the test.
            byte[] data = frame.Length switch
            {
                5 when frame[0] == 0xD0 => echoReply ?? new byte[] { 0xD0 },
                5 when frame[0] == 0xD6 => new byte[] { 0x00, 0xCF, 0x00, 0x01, 0xD6 },
                5 when frame[0] == 0xDC => new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 0xDC },
                5 when frame[0] == 0xD7 => new byte[] { 0x02, 0x00, 0xD7 },
                5 when frame[0] == 0xD8 => record(ref _resets, new byte[] { 0xD8 }),
                13 when frame[8] == 0xD4 => add(_unlocks, frame, new byte[] { 0, (byte)unlockStatus, 0xD4 }),
                7 when frame[2] == 0xD1 => add(_erases, frame, new byte[] { 0, 0, 0xD1 }),
                _ when frame[^5] == 0xD5 => add(_programs, frame, new byte[] { 0, 0, 0, 0, 0, 0, 0xD5 }),
                _ => throw new InvalidOperationException("unexpected frame")
            };
            // Reference comparison: true only when the echo branch returned echoReply itself,
            // which is then sent raw.
            if (echoReply != null && data == echoReply) return Task.FromResult(data);
            var check = crc(data);
            // The CRC goes high byte first, then the FF FE trailer: reply D0 becomes D0, CRC high,
            // CRC low, FF, FE.
            return Task.FromResult(data.Concat(new[] { (byte)(check >> 8), (byte)check, (byte)0xFF, (byte)0xFE }).ToArray());
        }

        return new ModbusFirmwareUpdater(new RecordingProgress(_progress), ehx, CancellationToken.None, bootloader).Bootload();
    }

    private static byte[] add(List<byte[]> frames, byte[] frame, byte[] reply)
    {
        frames.Add(frame);
        return reply;
    }

    /// <summary>
    /// ref lets the switch expression count resets on the field while still yielding the reply.
    /// </summary>
    private static byte[] record(ref int count, byte[] reply)
    {
        count++;
        return reply;
    }

    /// <summary>
    /// CRC-16 with polynomial 0x1021 and start value 0xFFFF, bit by bit.
    /// </summary>
    private static int crc(IEnumerable<byte> bytes)
    {
        // Each byte is XORed into the high byte and shifted out bit by bit, XORing 0x1021 when the
        // top bit falls off, with masks keeping 16 bits; no bytes at all return 0xFFFF.
        int crc = 0xFFFF;
        foreach (var b in bytes)
        {
            crc ^= b << 8;
            for (int bit = 0; bit < 8; bit++) crc = (crc & 0x8000) != 0 ? ((crc << 1) ^ 0x1021) & 0xFFFF : (crc << 1) & 0xFFFF;
        }
        return crc;
    }

    private sealed class RecordingProgress(List<double> values) : IProgress<double>
    {
        /// <summary>
        /// Collects every reported value in order.
        /// </summary>
        public void Report(double value) => values.Add(value);
    }
}
