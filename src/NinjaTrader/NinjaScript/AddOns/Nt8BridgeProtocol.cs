/*
 * The stream that Nt8BridgePublisher sends to the viewer on "NTDepthMap.RawEventBridge.v1". It
 * starts with a header written by BinaryWriter: Int32 Magic (ASCII "REB1"), string instrument
 * (length-prefixed UTF-8), Double tick size. Then come RawEventRecords, each a fixed 69-byte
 * little-endian record:
 *   0 byte   Kind          1 = Level 1 (market data), 2 = Level 2 (market depth)
 *   1 byte   Side          0 ask, 1 bid, 2 last (Level 1 only)
 *   2 byte   Operation     0 add, 1 update, 2 remove (Level 2; 0 for Level 1)
 *   3 byte   Flags         1 = part of the book snapshot a new subscriber gets first
 *   4 int32  Position      depth row (Level 2; 0 for Level 1)
 *   8 double Price
 *  16 int64  PriceTicks    Price in whole ticks, rounded away from zero
 *  24 int64  Volume
 *  32 int64  TimeUtcTicks  event time, UTC DateTime ticks (100 ns since 0001-01-01)
 *  40 int64  Sequence      counts every record the router made, so a gap shows dropped records
 *  48 byte   MarketMaker length (0..20), then 20 bytes of ASCII, zero padded
 */
using System;
using System.IO;

namespace NinjaTrader.NinjaScript.AddOns
{
    internal struct RawEventRecord
    {
        internal byte Kind, Side, Operation, Flags;
        internal int Position;
        internal double Price;
        internal long PriceTicks, Volume, TimeUtcTicks, Sequence;
        internal string MarketMaker;
    }

    internal static class Nt8BridgeProtocol
    {
        internal const int Magic = 826426706;
        const int MarketMakerBytes = 20;

        internal static void WriteInstrument(BinaryWriter w, string instrument, double tickSize)
        { w.Write(Magic); w.Write(instrument); w.Write(tickSize); }

        /// <summary>
        /// Writes the record at offset and returns the offset after it.
        /// </summary>
        internal static int WriteRawEvent(byte[] frame, int offset, RawEventRecord record)
        {
            frame[offset] = record.Kind; frame[offset + 1] = record.Side; frame[offset + 2] = record.Operation; frame[offset + 3] = record.Flags;
            offset = Put(frame, offset + 4, record.Position, 4);
            offset = Put(frame, offset, BitConverter.DoubleToInt64Bits(record.Price), 8);
            offset = Put(frame, offset, record.PriceTicks, 8);
            offset = Put(frame, offset, record.Volume, 8);
            offset = Put(frame, offset, record.TimeUtcTicks, 8);
            offset = Put(frame, offset, record.Sequence, 8);
            string maker = record.MarketMaker ?? String.Empty;
            int length = Math.Min(maker.Length, MarketMakerBytes);
            frame[offset++] = (byte)length;
            for (int i = 0; i < MarketMakerBytes; i++) frame[offset++] = i < length ? (byte)(maker[i] < 128 ? maker[i] : '?') : (byte)0;
            return offset;
        }

        static int Put(byte[] frame, int offset, long value, int bytes)
        {
            for (int i = 0; i < bytes; i++) frame[offset++] = (byte)(value >> (8 * i));
            return offset;
        }
    }
}
