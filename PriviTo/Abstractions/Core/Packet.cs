/*
 * Byte packets held as array copies; query packets also record the expected response length, and
 * each kind converts a maximum packet size into how many two-byte parameters fit after its fixed
 * overhead.
 */
using System.Collections.Generic;
using System.Linq;

namespace PriviTo.Abstractions.Core
{
    internal abstract class Packet
    {
        #region Constructors
        protected Packet(IEnumerable<byte> bytes)
        {
            // ToArray takes a snapshot, so later changes to the caller's sequence don't reach the
            // packet; null stays null.
            Bytes = bytes == null ? null : bytes.ToArray();
        }
        #endregion

        #region Public Properties
        public IEnumerable<byte> Bytes { get; }

        public int PacketLength => Bytes.Count();
        #endregion
    }

    internal class ResponsePacket : Packet
    {
        #region Constructors
        public ResponsePacket(IEnumerable<byte> bytes) : base(bytes) { }
        #endregion

        #region Public Methods / Operators
        public static int MaxPacketSizeToMaxNumberOfParameters(int packetSize)
        {
            // Integer division truncates: 64 gives (64 - 5) / 2 = 29.
            return (packetSize - 5) / 2;
        }
        #endregion
    }

    internal class QueryPacket : Packet
    {
        #region Constructors
        public QueryPacket(IEnumerable<byte> bytes, int expectedResponse) : base(bytes)
        {
            ResponseLength = expectedResponse;
        }
        #endregion

        #region Public Properties
        public int ResponseLength { get; set; }
        #endregion

        #region Public Methods / Operators
        public static int MaxPacketSizeToMaxNumberOfParameters(int packetSize)
        {
            // With 9 subtracted, 64 gives (64 - 9) / 2 = 27.
            return (packetSize - 9) / 2;
        }
        #endregion
    }
}
