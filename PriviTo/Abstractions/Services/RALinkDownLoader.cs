/*
 * Speaks a serial bootloader protocol through a caller-supplied send-and-receive delegate to
 * unlock, erase and program a target's flash from Intel hex text. Built commands carry a payload,
 * the command byte, a big-endian CRC16 of those bytes and the trailer 0xFF 0xFE. RaLinkTransaction
 * sends each command, then rejects error replies, wrongly sized replies and bad CRCs. SetMask must
 * come before InitializeRaLink, which runs echo, chip ID check, seed exchange, unlock, API version
 * check and erase in that order; the seed passes from getSeed to unlockFlash through _seed.
 * Records then go one at a time to WriteIntelHexLine, which keeps the 32-bit address in _address
 * between calls, and FinalizeBootload sends a reset.
 */
using System.Diagnostics;

namespace PriviTo.Abstractions.Services;

internal class RaLinkDownLoader
{
    /// <summary>
    /// Command bytes, fixed command arrays and reply sizes; each reply size is the exact length
    /// RaLinkTransaction demands for that command.
    /// </summary>
    public class Constants {
        public const int FAIL = 0;
        public const int SUCCESS = 1;
        /// <summary>
        /// Used by the XTEA routines as the per-round step of sum, and the arithmetic there relies
        /// on 32-bit wraparound.
        /// </summary>
        public const int DELTA = -1640531527;
        public const int NUM_ITERATIONS = 32;
        public const int REMOTE_NA_ACCESS_DENIED = 24;
        public const int REMOTE_NEGATIVE_ACKNOWLEDGE = 127;
        public const int PARTID1 = 0xCF;
        public const int PARTID2 = 0xAE;
        public const int PARTID3 = 0xBE;
        public const int REVID1 = 1;
        public const int REVID2 = 1;
        public const int REVID3 = 1;
        public const byte REMOTE_ECHO_CMD = 0xD0;
        public const int REMOTE_ECHO_CMD_SIZE_SEND = 5;
        public const int REMOTE_ECHO_CMD_SIZE_RESPONSE = 5;
        public const byte REMOTE_RESET_CMD = 0xD8;
        public const int REMOTE_RESET_CMD_SIZE_SEND = 5;
        public const int REMOTE_RESET_CMD_SIZE_RESPONSE = 5;
        public const byte REMOTE_GET_CHIP_ID_CMD = 0xD6;
        public const int REMOTE_GET_CHIP_ID_CMD_SIZE_SEND = 5;
        public const int REMOTE_GET_CHIP_ID_CMD_SIZE_RESPONSE = 9;
        public const byte REMOTE_GET_SEED_CMD = 0xDC;
        public const int REMOTE_GET_SEED_CMD_SIZE_SEND = 5;
        public const int REMOTE_GET_SEED_CMD_SIZE_RESPONSE = 13;
        public const int REMOTE_UNLOCK_FLASH_CMD = 0xD4;
        public const int REMOTE_UNLOCK_FLASH_CMD_SIZE_SEND = 13;
        public const int REMOTE_UNLOCK_FLASH_CMD_SIZE_RESPONSE = 7;
        public const byte REMOTE_GET_FLASH_API_VER_CMD = 0xD7;
        public const int REMOTE_GET_FLASH_API_VER_CMD_SIZE_SEND = 5;
        public const int REMOTE_GET_FLASH_API_VER_CMD_SIZE_RESPONSE = 7;
        public const byte REMOTE_ERASE_FLASH_CMD = 0xD1;
        public const int REMOTE_ERASE_FLASH_CMD_SIZE_SEND = 7;
        public const int REMOTE_ERASE_FLASH_CMD_SIZE_RESPONSE = 7;
        public const byte REMOTE_PROGR_FLASH32_CMD = 0xD5;
        /// <summary>
        /// Length of a full 32-byte data record: 4 address bytes, 32 data bytes, the command byte,
        /// 2 CRC bytes and 2 trailer bytes, which is the n + 9 that WriteIntelHexLine allocates.
        /// </summary>
        public const int REMOTE_PROGR_FLASH32_CMD_SIZE_SEND = 41;
        public const int READ_TIMEOUT_IN_SECONDS = 3;
        public const int REMOTE_PROGR_FLASH32_CMD_SIZE_RESPONSE = 11;

        public static readonly byte[] RemoteEchoCmd = [0xD0, 0x2A, 0x8D, 0xFF, 0xFE ];
        public static readonly byte[] RemoteResetCmd = [0xD8, 0xAB, 0x85, 0xFF, 0xFE ];

        public static byte[] RemoteGetChipIdCmd = [ 0xD6, 0x4A, 0x4B, 0xFF, 0xFE ];

        public static byte[] RemoteGetSeedCmd = [0xDC, 0xEB, 0x01, 0xFF, 0xFE ];
        /// <summary>
        /// Eight 16-bit words that xteaSetKey packs in pairs into the four 32-bit key words.
        /// </summary>
        public static readonly ushort[] AccessKey = [0xFFFF, 0xFFFF, 0xFFFF, 0xFFFF, 0xFFFF, 0xFFFF, 0xFFFF, 0xFFFF];

        public static byte[] RemoteGetFlashApiVersionCmd =
            [ 0xD7, 0x5A, 0x6A, 0xFF, 0xFE ];

        /// <summary>
        /// A static template that eraseFlash mutates in place: the mask goes into bytes 0–1 and the
        /// CRC into bytes 3–4, while the command byte stays at 2 and the trailer at 5–6.
        /// </summary>
        public static byte[] RemoteEraseFlashCmd =
            [ 0x00, 0x00, 0xD1, 0x00, 0x00, 0xFF, 0xFE ];

        /// <summary>
        /// Sixteen entries indexed by a 4-bit value, so updateCRC16WithByte advances the CRC one
        /// nibble per lookup.
        /// </summary>
        public static readonly ushort[] CRC16Lookup =
        [
            0x0000,0x1021,0x2042,0x3063,0x4084,0x50A5,0x60C6,0x70E7,0x8108,0x9129,
            0xA14A,0xB16B,0xC18C,0xD1AD,0xE1CE,0xF1EF
        ];
    }

    /// <summary>
    /// The reply buffers are static, so every instance shares them. InitializeRaLink reallocates
    /// them, and each successful transaction then replaces them with the returned array.
    /// </summary>
    public static byte[] RemoteEchoResponse;

    public static byte[] RemoteGetChipIdResponse;

    public static byte[] RemoteGetSeedResponse;

    /// <summary>
    /// Rebuilt on every InitializeRaLink; unlockFlash then fills in the seed and CRC.
    /// </summary>
    public static byte[] RemoteUnlockFlashCmd;
    public static byte[] RemoteUnlockFlashResponse;
    public static byte[] RemoteGetFlashApiVersionResponse;
    public static byte[] RemoteEraseFlashResponse;

    /// <summary>
    /// The current target address. Type 4 records set its upper half and type 0 records set its
    /// lower half, so it must persist across WriteIntelHexLine calls.
    /// </summary>
    private uint _address;
	/// <summary>
	/// The sector mask from SetMask; a zero mask makes eraseFlash throw.
	/// </summary>
	private ushort _localMask;
	/// <summary>
	/// Four 16-bit seed words from getSeed, transformed in place into the unlock response.
	/// </summary>
	private ushort[] _seed;
	private ushort[] _temp;
	private readonly Func<byte[], Task<byte[]>> _transaction;
	private uint[] _xteaKey;

    public RaLinkDownLoader(Func<byte[], Task<byte[]>> transaction) {
        _transaction = transaction;
    }

    /// <summary>
    /// The steps run in a fixed order, and any failure throws RALinkException and skips the
    /// remaining steps. unlockFlash needs _seed filled by getSeed, and eraseFlash needs a nonzero
    /// mask from SetMask.
    /// </summary>
    public async Task InitializeRaLink() {



        RemoteEchoResponse = new byte[Constants.REMOTE_ECHO_CMD_SIZE_RESPONSE];
        RemoteGetChipIdResponse = new byte[Constants.REMOTE_GET_CHIP_ID_CMD_SIZE_RESPONSE];
        RemoteGetSeedResponse = new byte[Constants.REMOTE_GET_SEED_CMD_SIZE_RESPONSE];
        RemoteUnlockFlashResponse = new byte[Constants.REMOTE_UNLOCK_FLASH_CMD_SIZE_RESPONSE];
        RemoteGetFlashApiVersionResponse = new byte[Constants.REMOTE_GET_FLASH_API_VER_CMD_SIZE_RESPONSE];
        RemoteEraseFlashResponse = new byte[Constants.REMOTE_ERASE_FLASH_CMD_SIZE_RESPONSE];

        // The key and seed arrays are allocated here, so getSeed and unlockFlash can only run
        // after this point.
        _xteaKey = new uint[4];
        _seed = new ushort[4];
        _temp = new ushort[4];

        // Bytes 0–7 take the seed, byte 8 is the unlock command, 9–10 the CRC and 11–12 the
        // trailer.
        RemoteUnlockFlashCmd = [ 0, 0, 0, 0, 0, 0, 0, 0, 0xD4, 0xAA, 0x55, 0xFF, 0xFE ];

        Debug.WriteLine("Remote Echo");

        await remoteEcho();

        Debug.WriteLine("Get Chip ID");

        await getChipId();

        Debug.WriteLine("Get Seed");
        await getSeed();

        Debug.WriteLine("Unlock flash");
        await unlockFlash();

        Debug.WriteLine("Get Flash API version");

        await getFlashApiVersion();

        Debug.WriteLine("Erase Flash");
        await eraseFlash();
    }

	private async Task remoteEcho() {
        // Allows two attempts. A success breaks out with retries at 2 or 1, while two thrown
        // transactions bring it to 0 and raise the error; the other query methods follow the same
        // pattern.
        int retries = 2;
        do {
            try {
                RemoteEchoResponse = await RaLinkTransaction(Constants.RemoteEchoCmd, Constants.REMOTE_ECHO_CMD_SIZE_RESPONSE);
                break;
            } catch (Exception e) {
                Debug.WriteLine(e);
            }
            retries--;
        } while (retries > 0);

        if (retries == 0)
            throw new RALinkException("Error in Remote Echo");

        for (int iIndex = 0; iIndex < Constants.REMOTE_ECHO_CMD_SIZE_RESPONSE; iIndex++) {
            Debug.WriteLine("RemoteEchoResponse {0}", RemoteEchoResponse[iIndex]);
        }
    }

	private async Task remoteReset() {
        try {
            await RaLinkTransaction(Constants.RemoteResetCmd, Constants.REMOTE_RESET_CMD_SIZE_RESPONSE);
        } catch (Exception) {
            // Disregard errors here as if they are send the packet back
            // the board will no longer be in the bootloader anyway.
        }
    }

	/// <summary>
	/// Feeds one byte into the CRC four bits at a time. The top nibble of crc is XORed with the
	/// byte's high nibble, then with its low nibble, and each result picks a table entry that is
	/// XORed into crc shifted left by four. With byte-sized input both indices stay within 0–15.
	/// </summary>
	private void updateCRC16WithByte(ref ushort crc, ushort value) {
        int i = ((crc >> 12) ^ (value >> 4));
        crc = (ushort)(((crc << 4) ^ Constants.CRC16Lookup[i]));
        i = ((crc >> 12) ^ (value & 0x0F));
        crc = (ushort)((crc << 4) ^ Constants.CRC16Lookup[i]);
    }

	/// <summary>
	/// Returns the reply only if it is not a reported error, has exactly bufferSize bytes and
	/// passes the CRC check. Every one of these failures, including an exception from the delegate,
	/// surfaces as RALinkException.
	/// </summary>
	private async Task<byte[]> RaLinkTransaction(byte[] input, int bufferSize) {
        ushort crc = 0xFFFF;

        byte[] buffer;
        try {
            buffer = await _transaction(input);
        } catch (Exception e) {
            Debug.WriteLine("Error reading packet: " + e.Message);
            throw new RALinkException("Error in RALink Transaction: " + e.Message);
        }

        // The two error replies are tested before the length check, so they are reported as such
        // whatever their size.
        if (buffer[0] == 0xFF && buffer[1] == 0xFD) {
            throw new RALinkException("CRC Error on send packet");
        }
        if (buffer[0] == 0xFF && buffer[1] == 0xFC) {
            throw new RALinkException("Overflow Error on send packet");
        }

        if (buffer.Length != bufferSize) {
            throw new RALinkException("Incorrect sizing: BytesRead = "+ buffer.Length + ", BufferSize = " + bufferSize);
        }

        // The last two bytes are the trailer, and the bytes before them end with the reply's own
        // CRC. Running the CRC from 0xFFFF over the payload plus that CRC leaves zero when the two
        // agree.
        for (int iIndex = 0; iIndex < bufferSize - 2; iIndex++) {
            updateCRC16WithByte(ref crc, buffer[iIndex]);
        }

        if (crc != 0) {
            throw new RALinkException($"CRC Error = 0x{crc:x4}");
        }
        return buffer;
    }

    /// <summary>
    /// Only the low 16 bits are kept, so 0x10003 becomes 0x0003.
    /// </summary>
    public void SetMask(int mask) {
        Debug.WriteLine("Mask = {0}", mask);
        _localMask = (ushort)mask;
    }

    /// <summary>
    /// Takes one ASCII record of the form :LLAAAATT followed by data, with hex digits at fixed
    /// offsets: byte count at 1–2, address at 3–6, type at 7–8 and data from 9 on. The record's own
    /// trailing checksum characters are not read.
    /// </summary>
    public async Task WriteIntelHexLine(byte[] buffer) {
        int retries = 2;
        // Sixteen words hold at most 32 data bytes, so a record must not carry more than that.
        ushort[] words = new ushort[16];

        if (buffer[0] != ':')
            throw new RALinkException("Data is not an intel hex record");

        // For example, the type characters '0','4' give 0x04.
        byte recordType = (byte)((byteToHex(buffer[7]) << 4) | (byteToHex(buffer[8])));

        switch (recordType) {
            case (4): {
                // Extended linear address: the first four data characters become the upper 16 bits
                // and the lower half is cleared, so data 0001 sets _address to 0x00010000.
                uint nextAddress = (uint)(byteToHex(buffer[9]) << 28) |
                                    (uint)(byteToHex(buffer[10]) << 24) |
                                    (uint)(byteToHex(buffer[11]) << 20) |
                                    (uint)(byteToHex(buffer[12]) << 16);
                _address = nextAddress;
                break;
            }
            case (0): {
                byte numberOfBytes = (byte)((byteToHex(buffer[1]) << 4) + (byteToHex(buffer[2])));
                {
                    // Keeps the upper half from the last type 4 record and replaces the lower
                    // half, so address 0100 after the example above gives 0x00010100.
                    _address &= 0xFFFF0000;
                    uint nextAddressLowerHalf =  (uint)(byteToHex(buffer[3]) << 12) +
                        (uint)(byteToHex(buffer[4]) << 8) +
                        (uint)(byteToHex(buffer[5]) << 4) +
                        (byteToHex(buffer[6]));
                    _address |= nextAddressLowerHalf;
                }
                {

                    int j = 9; // start index of the actual data in the hex record
                    // Each word is four hex characters read big-endian. Because of the integer
                    // division, the loop covers whole words only.
                    for (int i = 0; i < (numberOfBytes / 2); i++, j += 4) {
                        words[i] =
                            (ushort)((byteToHex(buffer[j]) << 12) +
                                (byteToHex(buffer[j + 1]) << 8) +
                                (byteToHex(buffer[j + 2]) << 4) +
                               (byteToHex(buffer[j + 3])));
                    }
                }

                // The buffer holds the address (4), data (n), command byte (1), CRC (2) and
                // trailer (2), so a 16-byte record gives 25 bytes and a 32-byte record gives 41.
                byte[] remoteProgramFlashCmd = new byte[( numberOfBytes + 9)];
                remoteProgramFlashCmd[0] = (byte)(_address >> 24);
                remoteProgramFlashCmd[1] = (byte)(_address >> 16);
                remoteProgramFlashCmd[2] = (byte)(_address >> 8);
                remoteProgramFlashCmd[3] = (byte)(_address);

                int j2 = 4;

                for (int i = 0; i < numberOfBytes / 2; i++, j2 += 2) {
                    remoteProgramFlashCmd[j2] = (byte)((words[i] >> 8) & 0xFF);
                    remoteProgramFlashCmd[j2 + 1] = (byte)((words[i]) & 0xFF);
                }

                remoteProgramFlashCmd[j2++] = Constants.REMOTE_PROGR_FLASH32_CMD;
                // The CRC covers the address, data and command byte, indices 0 through j2 - 1.
                ushort crc = getCRC(remoteProgramFlashCmd, 0, j2 - 1);
                remoteProgramFlashCmd[j2++] = (byte)((crc >> 8) & 0xFF);
                remoteProgramFlashCmd[j2++] = (byte)(crc & 0xFF);
                remoteProgramFlashCmd[j2++] = (0xFF);
                remoteProgramFlashCmd[j2] = (0xFE);

                // Starts empty so that a thrown transaction falls through both length tests to the
                // retry count.
                byte[] remoteProgramFlashResponse = [];

                do {
                    try {
                        remoteProgramFlashResponse = await RaLinkTransaction( remoteProgramFlashCmd,
                            Constants.REMOTE_PROGR_FLASH32_CMD_SIZE_RESPONSE);
                    } catch (Exception e) {
                        Debug.WriteLine("WriteLine Error. Retry: " + retries + ", Message: " + e);
                    }

                    if (remoteProgramFlashResponse.Length == 9) {

                        if (((ushort)(remoteProgramFlashResponse[0] << 8) | remoteProgramFlashResponse[1]) != Constants.REMOTE_PROGR_FLASH32_CMD) {
                            throw new RALinkException("Program flash return packet not understood");
                        }
                        if (((ushort)(remoteProgramFlashResponse[2] << 8) | remoteProgramFlashResponse[3]) != Constants.REMOTE_NA_ACCESS_DENIED) {
                            throw new RALinkException("Program flash return packet not understood");
                        }
                        if (remoteProgramFlashResponse[4] == Constants.REMOTE_NEGATIVE_ACKNOWLEDGE) {
                            throw new RALinkException("Program Flash Access Denied");
                        }

                        throw new RALinkException("Program flash return packet REALLY not understood");
                    }

                    // In an 11-byte reply the status word sits in bytes 4–5: 0 means the line was
                    // written, 1 means the target buffer is too small, and any other value is a
                    // failure.
                    if (remoteProgramFlashResponse.Length == Constants.REMOTE_PROGR_FLASH32_CMD_SIZE_RESPONSE) {
                        if ((ushort)((remoteProgramFlashResponse[4] << 8) +
                                      remoteProgramFlashResponse[5]) == 1) {
                            throw new RALinkException("Program flash buffer too small");
                        }

                        if ((ushort)((remoteProgramFlashResponse[4] << 8) +
                                      remoteProgramFlashResponse[5]) == 0) {
                            return;
                        }

                        throw new RALinkException(
                            $"Program flash Constants.FAIL status = {((remoteProgramFlashResponse[4] << 8) + remoteProgramFlashResponse[5])}");
                    }

                    retries -= 1;
                   Debug.WriteLine("Retrying within WriteIntelHexLine @ ");
                } while (retries != 0);

                if (retries == 0) {
                    throw new RALinkException("Fatal com error after 2 retries");
                }

                break;
            }
            case (1): {
                // Type 1 marks the end of the file. Nothing is sent here; the reset comes from
                // FinalizeBootload.
                Debug.WriteLine("File programmed OK.");
                break;
            }
            default: {

                // Any other type, including 2, 3 and 5, stops the download.
                throw new RALinkException("Record type unknown");
            }
        }
    }

	/// <summary>
	/// Converts one ASCII hex digit to its value: '7' gives 7 and 'B' gives 0x42 - 0x37 = 11.
	/// Anything outside 0–9 is treated as an upper-case letter, so digits must be upper case.
	/// </summary>
	private byte byteToHex(byte c) {

        if (c >= (byte)'0' && c <= (byte)'9') {
            c -= (byte)'0';
        } else {
            // A, B, C, D, E, F //
            c -= (byte)('A' - 10);
        }

        return c;
    }

	/// <summary>
	/// Runs the CRC from 0xFFFF over buffer[index1] through buffer[index2], both inclusive, with no
	/// final step.
	/// </summary>
	private ushort getCRC(byte[] buffer, int index1, int index2) {
        ushort crc = 0xFFFF;
        ///
        /// @brief Function that obtains de CRC16 from a vector of bytes
        /// @param buffer Vector of bytes.
        /// @param index1 Initial index to calculate.
        /// @param index2 Last index to calculate.
        /// @return CRC16 of the bytes
        ///

        for (int iIndex = index1; iIndex <= index2; iIndex++) {
            updateCRC16WithByte(ref crc, buffer[iIndex]);
        }

        return crc;
    }

    /// <summary>
    /// Packs the words in big-endian pairs: key16[0] becomes the high half and key16[1] the low
    /// half of _xteaKey[0], and so on.
    /// </summary>
    private void xteaSetKey(ushort[] key16) {
        ///
        /// @brief	XTEA. Sets the key from an Ushort key array
        /// @param	key16 Key in an Ushort array
        ///
		_xteaKey[0] = (((uint)key16[0]) << 16) + (uint)key16[1];
		_xteaKey[1] = (((uint)key16[2]) << 16) + (uint)key16[3];
		_xteaKey[2] = (((uint)key16[4]) << 16) + (uint)key16[5];
		_xteaKey[3] = (((uint)key16[6]) << 16) + (uint)key16[7];
    }

    /// <summary>
    /// Encrypts in place in blocks of four words, each block forming the two 32-bit halves v0 and
    /// v1. dataLength must be a multiple of 4 and must not exceed the array length.
    /// </summary>
    private void xteaEncode16(ushort[] data, byte dataLength) {
        ///
        /// @brief	XTEA. Encode the data array
        /// @param	data Data that has to be encoded.
        /// @param	dataLength Length of the data array that has to be encoded
        ///
        byte i = 0;
        while (i < dataLength) {
            int sum = 0;
            int v0 = (data[i] << 16) + data[i + 1];
            int v1 = (data[i + 2] << 16) + data[i + 3];

            byte n = Constants.NUM_ITERATIONS;
            while (n > 0)  {
                // sum + _xteaKey[...] mixes int and uint, so C# evaluates it as long. The cast
                // back to int keeps the low 32 bits, which gives the 32-bit wraparound the cipher
                // needs, and >>> is a logical shift like an unsigned right shift.
                v0 = (int)(v0 + ((((v1 << 4) ^ (v1 >>> 5)) + v1) ^ (sum + _xteaKey[(int)(sum & 3)])));
                sum += Constants.DELTA;
                // Bits 11–12 of sum pick the key word. An arithmetic shift of a negative sum
                // changes only higher bits, so the index matches the one an unsigned shift would
                // give.
                v1 = (int)(v1 + ((((v0 << 4) ^ (v0 >>> 5)) + v0) ^ (sum + _xteaKey[(int)((sum >> 11) & 3)])));
                n--;
            }

            data[i] = (ushort)(v0 >> 16);
            data[i + 1] = (ushort)(v0);
            data[i + 2] = (ushort)(v1 >> 16);
            data[i + 3] = (ushort)(v1);
            i += 4;
        }
    }

    /// <summary>
    /// Inverse of xteaEncode16: it runs the rounds in reverse with the same key and block layout.
    /// </summary>
    private void xteaDecode16(ushort[] data, byte dataLength) {
        ///
        /// @brief	XTEA. Decodes the data array.
        /// @param	data Buffer of data that has to be decoded.
        /// @param	dataLength Size of the buffer to be decoded.
        ///
        byte i = 0;

        while (i < dataLength)  {

            // sum starts at the wrapped product of DELTA and 32 and loses DELTA each round, so the
            // loop ends at zero after exactly 32 rounds.
            int sum = unchecked(Constants.DELTA * Constants.NUM_ITERATIONS);
            int v0 = (data[i] << 16) + data[i + 1];
            int v1 = (data[i + 2] << 16) + data[i + 3];

            while (sum != 0) {
                v1 -= (int)((((v0 << 4) ^ (v0 >>> 5)) + v0) ^ (sum + _xteaKey[((int)(((uint)sum) >> 11) & 3U)]));
                sum -= Constants.DELTA;
                v0 -= (int)((((v1 << 4) ^ (v1 >>> 5)) + v1) ^ (sum + _xteaKey[((int)(((uint)sum) & 3U))]));
            }

            data[i] = (ushort)(v0 >> 16);
            data[i + 1] = (ushort)(v0);
            data[i + 2] = (ushort)(v1 >> 16);
            data[i + 3] = (ushort)(v1);
            i += 4;
        }
    }

	/// <summary>
	/// Sends the sector mask as an erase command and reads the status. Failed transactions are
	/// retried back to back until 12 seconds after the method started.
	/// </summary>
	private async Task eraseFlash() {
        DateTime timeToEndRetries = DateTime.Now + TimeSpan.FromSeconds(12) ;

        if (_localMask == 0) {
            throw new RALinkException("Erase flash mask not set");
        }

        // A mask with bits above 0xFF only logs one line; otherwise each of bits 0–7 logs a letter
        // from A to H, so 0x05 logs A and C.
        if ((_localMask & 0xFF00) != 0) {
            Debug.WriteLine("\nMust be a non-TI280XX part");
        } else {
            if ((_localMask & 1) != 0) {
                Debug.WriteLine("A");
            }
            if ((_localMask & 2) != 0) {
                Debug.WriteLine("B");
            }
            if ((_localMask & 4) != 0) {
                Debug.WriteLine("C");
            }
            if ((_localMask & 8) != 0) {
                Debug.WriteLine("D");
            }
            if ((_localMask & 0x10) != 0) {
                Debug.WriteLine("E");
            }
            if ((_localMask & 0x20) != 0) {
                Debug.WriteLine("F");
            }
            if ((_localMask & 0x40) != 0) {
                Debug.WriteLine("G");
            }
            if ((_localMask & 0x80) != 0) {
                Debug.WriteLine("H");
            }
            Debug.WriteLine("] ");
        }

        // For mask 0x0003 the bytes are 00 03 D1, and their CRC goes into 3–4 ahead of the FF FE
        // trailer.
        Constants.RemoteEraseFlashCmd[0] = (byte)((_localMask >> 8) & 0xFF);
        Constants.RemoteEraseFlashCmd[1] = (byte)((_localMask) & 0xFF);

        Debug.WriteLine("LocalMask = {0}", _localMask);

        ushort crc = getCRC(Constants.RemoteEraseFlashCmd, 0, 2);

        Constants.RemoteEraseFlashCmd[3] = (byte)((crc >> 8) & 0xFF);
        Constants.RemoteEraseFlashCmd[4] = (byte)(crc & 0xFF);
        while (true) {
            try {
                RemoteEraseFlashResponse = await RaLinkTransaction(Constants.RemoteEraseFlashCmd, Constants.REMOTE_ERASE_FLASH_CMD_SIZE_RESPONSE);
            } catch (Exception e) {
                Debug.WriteLine(e);
                if (DateTime.Now > timeToEndRetries) {
                    throw new RALinkException("Failed retries to erase flash");
                }
                continue;
            }

            if (RemoteEraseFlashResponse.Length == 9) {
                if (((ushort)((RemoteEraseFlashResponse[0] << 8) | RemoteEraseFlashResponse[1])) == Constants.REMOTE_ERASE_FLASH_CMD) {
                    if (((ushort)((RemoteEraseFlashResponse[2] << 8) | RemoteEraseFlashResponse[3])) == Constants.REMOTE_NA_ACCESS_DENIED) {
                        if (RemoteEraseFlashResponse[4] == Constants.REMOTE_NEGATIVE_ACKNOWLEDGE) {
                            throw new RALinkException("Erase Flash Access Denied");
                        }
                    }
                }
                throw new RALinkException("Erase flash return packet not understood");
            }

            // The status word is in the first two bytes: 0 is success, 1 means the boot sector was
            // in the mask, and anything else fails.
            if (RemoteEraseFlashResponse.Length == Constants.REMOTE_ERASE_FLASH_CMD_SIZE_RESPONSE) {
                if (((ushort)((RemoteEraseFlashResponse[0] << 8) | RemoteEraseFlashResponse[1])) == 1) {
                    throw new RALinkException("Trying to erase boot sector not allowed");
                }

                if (((ushort)((RemoteEraseFlashResponse[0] << 8) | RemoteEraseFlashResponse[1])) == 0) {
                    Debug.WriteLine("OK.\n");
                    return;
                }
                throw new RALinkException($"Flash Erase Status not understood expected 0 or 1 read " +
                                          $"{(ushort)((RemoteEraseFlashResponse[0] << 8) | RemoteEraseFlashResponse[1])}" );
            }

            Debug.WriteLine("Flash erase status = {0}", (RemoteEraseFlashResponse[0] << 8) | RemoteEraseFlashResponse[1]);
            if (DateTime.Now > timeToEndRetries) {
                throw new RALinkException("Failed retries to erase flash");
            }
        }
    }

    private async Task getFlashApiVersion() {
        int retries = 2;

        do {
            try {
                RemoteGetFlashApiVersionResponse = await RaLinkTransaction(Constants.RemoteGetFlashApiVersionCmd, Constants.REMOTE_GET_FLASH_API_VER_CMD_SIZE_RESPONSE);
                break;
            } catch (Exception e) {
                Debug.WriteLine(e);
            }
            retries--;
        } while (retries > 0);

        if (retries == 0)
            throw new RALinkException("Fatal com error after 2 retries");

        // Lazy test for a few different API versions...
        int flashApiVersion =
            (ushort)((RemoteGetFlashApiVersionResponse[0] << 8) | RemoteGetFlashApiVersionResponse[1]);

        // Only 0x0100 and 0x0200 pass. The message prints the value in decimal, so 0x0300 appears
        // as 768.
        if (flashApiVersion != 0x0200 && flashApiVersion != 0x0100) {
            throw new RALinkException($"Flash API version {flashApiVersion} Fail");
        }

        Debug.WriteLine("-Flash API version {0}: OK", flashApiVersion);
    }

	/// <summary>
	/// Must run after getSeed. The four transformed seed words go big-endian into bytes 0–7, then a
	/// CRC over bytes 0–8 (the seed plus the 0xD4 command byte) goes into 9–10.
	/// </summary>
	private async Task unlockFlash() {

        int retries = 2;
        ushort crc = 0xFFFF;

        RemoteUnlockFlashCmd[0] = (byte)(_seed[0] >> 8);
        RemoteUnlockFlashCmd[1] = (byte)(_seed[0] & 0xFF);
        RemoteUnlockFlashCmd[2] = (byte)(_seed[1] >> 8);
        RemoteUnlockFlashCmd[3] = (byte)(_seed[1] & 0xFF);
        RemoteUnlockFlashCmd[4] = (byte)(_seed[2] >> 8);
        RemoteUnlockFlashCmd[5] = (byte)(_seed[2] & 0xFF);
        RemoteUnlockFlashCmd[6] = (byte)(_seed[3] >> 8);
        RemoteUnlockFlashCmd[7] = (byte)(_seed[3] & 0xFF);

        for (int iIndex = 0; iIndex < 9; iIndex++) {
            updateCRC16WithByte(ref crc, RemoteUnlockFlashCmd[iIndex]);
        }

        RemoteUnlockFlashCmd[9] = (byte)(crc >> 8);
        RemoteUnlockFlashCmd[10] = (byte)(crc & 0xFF);

        do {
            try {
                RemoteUnlockFlashResponse = await RaLinkTransaction(RemoteUnlockFlashCmd,
                    Constants.REMOTE_UNLOCK_FLASH_CMD_SIZE_RESPONSE);
                break;
            } catch (Exception e) {
                Debug.WriteLine(e);
            }
            retries--;
        } while (retries > 0);

        if (retries == 0)
            throw new RALinkException("Fatal com error after 2 retries");

        for (int iIndex = 0; iIndex < Constants.REMOTE_UNLOCK_FLASH_CMD_SIZE_RESPONSE; iIndex++) {
            Debug.WriteLine("RemoteUnlockFlashResponse {0}", RemoteUnlockFlashResponse[iIndex]);
        }

        // Status word 0 means the unlock succeeded, 16 means the target refused it, and any other
        // value is unexpected.
        if (((ushort)((RemoteUnlockFlashResponse[0] << 8) | RemoteUnlockFlashResponse[1])) == 0) {
            // Flash Unlock Success
        } else {
            if (((ushort)((RemoteUnlockFlashResponse[0] << 8) | RemoteUnlockFlashResponse[1])) == 16) {
                throw new RALinkException("Flash unlock Fail");
            } else {
                throw new RALinkException("Flash unlock not understood");
            }
        }
    }

	/// <summary>
	/// Reads four seed words from the first eight reply bytes, decrypts them with the access key,
	/// inverts every bit and encrypts the result again. The outcome stays in _seed for unlockFlash.
	/// </summary>
	private async Task getSeed() {
        int retries = 2;
        do {
            try {
                RemoteGetSeedResponse = await RaLinkTransaction(Constants.RemoteGetSeedCmd, Constants.REMOTE_GET_SEED_CMD_SIZE_RESPONSE);
                break;
            } catch (Exception e) {
                Debug.WriteLine(e);
            }
            retries--;
        } while (retries > 0);

        if (retries == 0)
            throw new RALinkException("Get Seed Failed");

        for (int iIndex = 0; iIndex < Constants.REMOTE_GET_SEED_CMD_SIZE_RESPONSE; iIndex++) {
            Debug.WriteLine("RemoteGetSeedResponse {0}", RemoteGetSeedResponse[iIndex]);
        }

        _seed[0] = (ushort)((RemoteGetSeedResponse[0] << 8) | RemoteGetSeedResponse[1]);
        _seed[1] = (ushort)((RemoteGetSeedResponse[2] << 8) | RemoteGetSeedResponse[3]);
        _seed[2] = (ushort)((RemoteGetSeedResponse[4] << 8) | RemoteGetSeedResponse[5]);
        _seed[3] = (ushort)((RemoteGetSeedResponse[6] << 8) | RemoteGetSeedResponse[7]);

        for (int iIndex = 0; iIndex < 4; iIndex++) {
            Debug.WriteLine("Original Seed[%d] = {0}:{1}", iIndex, _seed[iIndex]);
        }

        Debug.WriteLine("");

        xteaSetKey(Constants.AccessKey);
        xteaDecode16(_seed, 4);

        for (int iIndex = 0; iIndex < 4; iIndex++) {
            Debug.WriteLine("Decoded Seed[%d] = {0}:{1}", iIndex, _seed[iIndex]);
        }

        Debug.WriteLine("");

        // Bitwise inversion, so 0x1234 becomes 0xEDCB.
        _seed[0] = (ushort)~_seed[0];
        _seed[1] = (ushort)~_seed[1];
        _seed[2] = (ushort)~_seed[2];
        _seed[3] = (ushort)~_seed[3];

        for (int iIndex = 0; iIndex < 4; iIndex++) {
            Debug.WriteLine("Inverted Seed[%d] = {0}:{1}", iIndex, _seed[iIndex]);
        }

        Debug.WriteLine("");

        xteaEncode16(_seed, 4);

        for (int iIndex = 0; iIndex < 4; iIndex++) {
            Debug.WriteLine("Encoded Seed[%d] = {0}:{1}", iIndex, _seed[iIndex]);
        }

        Debug.WriteLine("");

        // _temp gets a decrypted copy of the encoded seed, which should equal the inverted words;
        // it is only written to debug output.
        _temp[0] = _seed[0];
        _temp[1] = _seed[1];
        _temp[2] = _seed[2];
        _temp[3] = _seed[3];

        xteaDecode16(_temp, 4);

        for (int iIndex = 0; iIndex < 4; iIndex++) {
            Debug.WriteLine("Temp[%d] = {0}:{1}", iIndex, _temp[iIndex]);
        }

         Debug.WriteLine("");
    }

	private async Task getChipId() {
        int retries = 2;

        do {
            try {
                RemoteGetChipIdResponse = await RaLinkTransaction(Constants.RemoteGetChipIdCmd, Constants.REMOTE_GET_CHIP_ID_CMD_SIZE_RESPONSE);
                break;
            } catch (Exception e) {
                Debug.WriteLine(e);
            }
            retries--;
        } while (retries > 0);

        if (retries == 0)
            throw new RALinkException("Error Getting Chip ID");



        for (int iIndex = 0; iIndex < Constants.REMOTE_GET_CHIP_ID_CMD_SIZE_RESPONSE; iIndex++) {
            Debug.WriteLine("RemoteGetChipIDResponse {0}", RemoteGetChipIdResponse[iIndex]);
        }

        // The part ID is the big-endian word in bytes 0–1 and the revision is in 2–3. The revision
        // must match the one paired with the reported part.
        int partId = (RemoteGetChipIdResponse[0] << 8) | RemoteGetChipIdResponse[1];
        if (partId != Constants.PARTID1 &&
            partId != Constants.PARTID2 &&
            partId != Constants.PARTID3) {
            Debug.WriteLine("PartID Failed read {0} expected {1} or {2} or {3}", partId, Constants.PARTID1, Constants.PARTID2, Constants.PARTID3);
            throw new RALinkException("Error Getting Chip ID");
        }

        int revId = (RemoteGetChipIdResponse[2] << 8) | RemoteGetChipIdResponse[3];
        if ((partId == Constants.PARTID1 && revId != Constants.REVID1) ||
            (partId == Constants.PARTID2 && revId != Constants.REVID2) ||
            (partId == Constants.PARTID3 && revId != Constants.REVID3)) {
            Debug.WriteLine("RevID failed read {0} expected {1} or {2} or {3}", revId, Constants.REVID1, Constants.REVID2, Constants.REVID3);
            throw new RALinkException("Error Getting Chip ID");
        }
    }

    /// <summary>
    /// remoteReset ignores errors, so a lost reply to the reset does not make this fail.
    /// </summary>
    public async Task FinalizeBootload() {
            await remoteReset();
    }

    /// <summary>
    /// Reports whether the echo succeeds within its two attempts, turning any exception into false.
    /// </summary>
    public async Task<bool> PingBootloader() {
        try {
            await remoteEcho();
            return true;
        } catch {
            return false;
        }
    }
}
