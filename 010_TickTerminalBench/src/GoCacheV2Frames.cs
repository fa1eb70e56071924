/*
 * Decodes one binary trade frame into a GoCacheV2Frame. A 14-byte header gives version, frame
 * type, symbol length and row count; the UTF-8 symbol follows, then rows of 43 fixed bytes plus a
 * variable-length trade id. Integers and doubles are little-endian, and each read is checked
 * against count first, so a short or malformed payload returns false with an error code and a null
 * frame.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace TickTerminalBench
{
    public enum GoCacheV2FrameType { Delta = 1, Snapshot = 2 }
    public readonly struct GoCacheV2Trade
    {
        public readonly string Symbol;
        public readonly string TradeId;
        public readonly float Price;
        public readonly float Size;
        public readonly bool IsBuy;
        public readonly long ExchangeTimeMs;
        public readonly long ReceiveTimeMs;
        public readonly ulong Sequence;
        public GoCacheV2Trade(string symbol, string tradeId, float price, float size, bool isBuy, long exchangeTimeMs, long receiveTimeMs, ulong sequence)
        {
            // Null strings become empty.
            Symbol = symbol ?? string.Empty; TradeId = tradeId ?? string.Empty; Price = price; Size = size; IsBuy = isBuy;
            ExchangeTimeMs = exchangeTimeMs; ReceiveTimeMs = receiveTimeMs; Sequence = sequence;
        }
    }
    public sealed class GoCacheV2Frame
    {
        public long ObservedReceiveMs { get; internal set; }
        /// <summary>
        /// Set only within the assembly; a frame counts as the last slice unless changed.
        /// </summary>
        public bool IsLastSlice { get; internal set; } = true;
        public GoCacheV2FrameType Type { get; }
        public string Symbol { get; }
        public IReadOnlyList<GoCacheV2Trade> Trades { get; }
        public GoCacheV2Frame(GoCacheV2FrameType type, string symbol, IReadOnlyList<GoCacheV2Trade> trades)
        {
            Type = type; Symbol = symbol ?? string.Empty; Trades = trades ?? Array.Empty<GoCacheV2Trade>();
        }
    }
    public static class GoCacheV2BinaryDecoder
    {
        const byte Version = 1; const int HeaderBytes = 14; const int RowFixedBytes = 43;
        public static bool TryDecode(byte[] payload, int count, out GoCacheV2Frame frame, out string error)
        {
            frame = null; error = string.Empty;
            // count is the number of usable bytes; bytes after the last row are ignored.
            if (payload == null || count < HeaderBytes) { error = "payload_too_short"; return false; }
            if (payload[0] != 'L' || payload[1] != 'C' || payload[2] != 'V' || payload[3] != '2') { error = "bad_magic"; return false; }
            if (payload[4] != Version) { error = "unsupported_version"; return false; }
            var type = (GoCacheV2FrameType)payload[5];
            if (type != GoCacheV2FrameType.Delta && type != GoCacheV2FrameType.Snapshot) { error = "unsupported_frame_type"; return false; }
            // Header: bytes 0 to 3 magic, 4 version, 5 type, symbol length at 8 and row count at
            // 10; bytes 6 and 7 are not read.
            int symbolLength = ReadUInt16(payload, 8); uint rows = ReadUInt32(payload, 10);
            int offset = HeaderBytes;
            if (!HasBytes(count, offset, symbolLength)) { error = "truncated_symbol"; return false; }
            string symbol = Encoding.UTF8.GetString(payload, offset, symbolLength); offset += symbolLength;
            // Capacity is capped at 4096 so a large declared row count cannot force a big
            // allocation before rows are checked; the list grows as rows parse.
            var trades = new List<GoCacheV2Trade>((int)Math.Min(rows, 4096));
            for (uint row = 0; row < rows; row++)
            {
                if (!HasBytes(count, offset, RowFixedBytes)) { error = "truncated_row"; return false; }
                // Row: exchange time at 0, receive time at 8, sequence at 16, price at 24, size at
                // 32, side at 40, id length at 41.
                long exchangeTime = unchecked((long)ReadUInt64(payload, offset));
                long receiveTime = unchecked((long)ReadUInt64(payload, offset + 8));
                ulong sequence = ReadUInt64(payload, offset + 16);
                // Stored doubles are narrowed to float, losing precision beyond float range.
                float price = (float)ReadFloat64(payload, offset + 24);
                float size = (float)ReadFloat64(payload, offset + 32);
                byte side = payload[offset + 40];
                int idLength = ReadUInt16(payload, offset + 41); offset += RowFixedBytes;
                if (!HasBytes(count, offset, idLength)) { error = "truncated_trade_id"; return false; }
                string tradeId = Encoding.UTF8.GetString(payload, offset, idLength); offset += idLength;
                // Any side byte other than 'S' counts as a buy.
                trades.Add(new GoCacheV2Trade(symbol, tradeId, price, size, side != (byte)'S', exchangeTime, receiveTime, sequence));
            }
            frame = new GoCacheV2Frame(type, symbol, trades);
            return true;
        }
        /// <summary>
        /// Compares count - offset with length so the sum never overflows; count 20, offset 14
        /// allows length 6 but not 7.
        /// </summary>
        static bool HasBytes(int count, int offset, int length) { return offset >= 0 && length >= 0 && offset <= count && count - offset >= length; }
        /// <summary>
        /// Little-endian: bytes 0x34 then 0x12 read as 0x1234.
        /// </summary>
        static ushort ReadUInt16(byte[] payload, int offset) { return (ushort)(payload[offset] | (payload[offset + 1] << 8)); }
        static uint ReadUInt32(byte[] payload, int offset) { return (uint)(payload[offset] | (payload[offset + 1] << 8) | (payload[offset + 2] << 16) | (payload[offset + 3] << 24)); }
        static ulong ReadUInt64(byte[] payload, int offset)
        {
            return payload[offset] | ((ulong)payload[offset + 1] << 8) | ((ulong)payload[offset + 2] << 16) | ((ulong)payload[offset + 3] << 24) |
                ((ulong)payload[offset + 4] << 32) | ((ulong)payload[offset + 5] << 40) | ((ulong)payload[offset + 6] << 48) | ((ulong)payload[offset + 7] << 56);
        }
        static double ReadFloat64(byte[] payload, int offset)
        {
            // BitConverter uses machine order, so on big-endian machines the eight bytes are
            // reversed first.
            if (BitConverter.IsLittleEndian) return BitConverter.ToDouble(payload, offset);
            var little = new byte[8]; for (int i = 0; i < 8; i++) little[i] = payload[offset + 7 - i];
            return BitConverter.ToDouble(little, 0);
        }
    }
}
