/*
 * Builds per-second trade history for an instrument and defines the binary pipe messages that
 * carry it and replay order-book export results. VwapBackfillAccumulator takes trades one at a
 * time, sorts each into a one-second bin, and splits its volume into ask-side, bid-side or unknown
 * using the quote at the trade, with WeightedMoments keeping a running weighted mean and spread of
 * tick prices per side. Finish hands over the bins in ascending time order, which
 * VwapBackfillProtocol.ReadResponse then requires. Each protocol class writes fields in a fixed
 * order that its reader consumes in the same order, and every reader rejects data that does not
 * echo the request or breaks a range rule by throwing InvalidDataException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.ExceptionServices;

namespace BrasaZo.History
{
  /// <summary>
  /// Running weighted mean and M2, the weighted sum of squared deviations, so the weighted variance
  /// is M2 / Weight. Adding price 100 with volume 2, then 102 with volume 2, gives Mean 101, M2 4
  /// and Weight 4, so the variance is 1.
  /// </summary>
  internal struct WeightedMoments
  {
    internal double Weight;
    internal double Mean;
    internal double M2;

    internal void Add(double price, double volume)
    {
      // Rejecting non-finite values and non-positive volume keeps w above zero, so the divisions
      // below are always defined.
      if (!Finite(price) || !Finite(volume) || volume <= 0) return;
      double w = Weight + volume;
      double d = price - Mean;
      Mean += d * (volume / w);
      M2 += d * d * (Weight / w) * volume;
      Weight = w;
    }

    internal static bool Finite(double x) { return !Double.IsNaN(x) && !Double.IsInfinity(x); }
  }

  /// <summary>
  /// One second of trades: TimeMs is the start of the second, FirstMs and LastMs its first and
  /// latest trade; Bid and Ask hold the tick prices of the volume traded on each side.
  /// </summary>
  internal struct HistoryBin
  {
    internal long TimeMs, FirstMs, LastMs;
    internal WeightedMoments Bid, Ask;
    internal double UnknownVolume;
  }

  /// <summary>
  /// An empty Error marks a result the sender considers verified; FirstMs and LastMs are the first
  /// and latest accepted trade times.
  /// </summary>
  internal sealed class VwapBackfillData
  {
    internal string Instrument = "";
    internal double TickSize;
    internal long FromMs, ToMs, FirstMs, LastMs, Trades, DistinctQuotes;
    internal HistoryBin[] Bins = new HistoryBin[0];
    internal string Error = "";
  }

  internal sealed class VwapBackfillAccumulator
  {
    internal readonly VwapBackfillData Data;
    /// <summary>
    /// Keyed by the start of each second; the sorted order carries through to Finish and meets the
    /// reader's rule that bin times strictly increase.
    /// </summary>
    private readonly SortedDictionary<long, HistoryBin> bins = new SortedDictionary<long, HistoryBin>();
    internal VwapBackfillAccumulator(string instrument, double tick, long from, long to)
    { Data = new VwapBackfillData { Instrument = instrument, TickSize = tick, FromMs = from, ToMs = to }; }

    internal void Add(long ms, double price, double bid, double ask, double volume)
    {
      // Accepts only trades inside the half-open window [FromMs, ToMs); an invalid tick size
      // rejects every trade.
      if (ms < Data.FromMs || ms >= Data.ToMs || volume <= 0 || !WeightedMoments.Finite(price) || !WeightedMoments.Finite(volume) ||
        !WeightedMoments.Finite(Data.TickSize) || Data.TickSize <= 0) return;
      Data.Trades++;
      // Zero marks an unset value, so FirstMs is the first accepted trade in arrival order while
      // LastMs is the maximum seen.
      if (Data.FirstMs == 0) Data.FirstMs = ms;
      Data.LastMs = Math.Max(Data.LastMs, ms);
      // Floors to the whole second, so 12345 becomes 12000.
      long second = ms / 1000L * 1000L;
      HistoryBin b;
      bins.TryGetValue(second, out b);
      b.TimeMs = second;
      if (b.FirstMs == 0) b.FirstMs = ms;
      b.LastMs = Math.Max(b.LastMs, ms);
      bool validQuote = WeightedMoments.Finite(bid) && WeightedMoments.Finite(ask) && bid > 0 && ask > bid;
      // Moments are kept in ticks: price 4500.25 with tick 0.25 gives 18001.
      double tickPrice = Math.Round(price / Data.TickSize, MidpointRounding.AwayFromZero);
      if (validQuote)
      {
        // Counts quotes that do not match the pattern of a bid equal to the trade price with a
        // spread of exactly one tick, within 1% of a tick. Bid 100, ask 100.25, tick 0.25 and
        // price 100 is not counted.
        if (Math.Abs(bid - price) > Data.TickSize * 0.01 || Math.Abs((ask - bid) - Data.TickSize) > Data.TickSize * 0.01)
          Data.DistinctQuotes++;
      }
      // A trade at or above the ask goes to the ask side and at or below the bid to the bid side;
      // without a valid quote, or between bid and ask, its volume only adds to UnknownVolume.
      if (validQuote && price >= ask) b.Ask.Add(tickPrice, volume);
      else if (validQuote && price <= bid) b.Bid.Add(tickPrice, volume);
      else b.UnknownVolume += volume;
      // Writing the bin back stores the updated copy under its second.
      bins[second] = b;
    }

    internal VwapBackfillData Finish()
    {
      Data.Bins = new HistoryBin[bins.Count];
      bins.Values.CopyTo(Data.Bins, 0);
      // An empty result or one with no counted quote carries an Error, which spares it the
      // reader's coverage check.
      if (Data.Trades == 0) Data.Error = "Provider returned no trades in the requested window";
      else if (Data.DistinctQuotes == 0) Data.Error = "Bid/ask stamps could not be verified; using recorded history";
      return Data;
    }
  }

  internal static class VwapBackfillProtocol
  {
    internal const string PipeName = "BrasaZo.NT8.VwapHistory.v1";
    internal const int Magic = 827803734;
    /// <summary>
    /// 172,800,000 ms, which is two days.
    /// </summary>
    internal const long MaxWindowMs = 2L * 24L * 60L * 60L * 1000L;

    internal static void WriteRequest(BinaryWriter w, string instrument, long from, long to)
    { w.Write(Magic); w.Write(instrument); w.Write(from); w.Write(to); w.Flush(); }

    internal static void ReadRequest(BinaryReader r, out string instrument, out long from, out long to)
    {
      if (r.ReadInt32() != Magic) throw new InvalidDataException("Unsupported VWAP history request");
      instrument = r.ReadString(); from = r.ReadInt64(); to = r.ReadInt64();
      // Requires a positive start, both bounds on whole seconds, an end after the start, a window
      // of at most two days and an instrument of at most 128 characters.
      if (instrument.Length > 128 || from <= 0 || from % 1000 != 0 || to % 1000 != 0 || to <= from || to - from > MaxWindowMs)
        throw new InvalidDataException("VWAP history requests must cover at most two days in whole seconds");
    }

    internal static void WriteResponse(BinaryWriter w, VwapBackfillData data)
    {
      // Field order here must match ReadResponse exactly.
      w.Write(Magic); w.Write(data.Instrument); w.Write(data.Error); w.Write(data.TickSize); w.Write(data.FromMs); w.Write(data.ToMs);
      w.Write(data.FirstMs); w.Write(data.LastMs); w.Write(data.Trades); w.Write(data.DistinctQuotes); w.Write(data.Bins.Length);
      foreach (HistoryBin b in data.Bins)
      {
        w.Write(b.TimeMs); w.Write(b.FirstMs); w.Write(b.LastMs); WriteMoments(w, b.Bid); WriteMoments(w, b.Ask); w.Write(b.UnknownVolume);
      }
      w.Flush();
    }

    internal static VwapBackfillData ReadResponse(BinaryReader r, string instrument, long from, long to)
    {
      if (r.ReadInt32() != Magic) throw new InvalidDataException("Unsupported VWAP history response");
      VwapBackfillData data = new VwapBackfillData
      { Instrument = r.ReadString(), Error = r.ReadString(), TickSize = r.ReadDouble(), FromMs = r.ReadInt64(), ToMs = r.ReadInt64(),
        FirstMs = r.ReadInt64(), LastMs = r.ReadInt64(), Trades = r.ReadInt64(), DistinctQuotes = r.ReadInt64() };
      int n = r.ReadInt32();
      // The header must echo the request; the instrument is compared ignoring case. The bin count
      // is capped at 172,800, one bin per second of the largest window.
      if (!String.Equals(data.Instrument, instrument, StringComparison.OrdinalIgnoreCase) ||
        data.FromMs != from || data.ToMs != to || n < 0 || n > MaxWindowMs / 1000L || data.Error.Length > 2048 ||
        !WeightedMoments.Finite(data.TickSize) || data.TickSize <= 0)
        throw new InvalidDataException("Invalid VWAP history response");
      data.Bins = new HistoryBin[n];
      long previous = 0;
      for (int i = 0; i < n; i++)
      {
        HistoryBin b = new HistoryBin { TimeMs = r.ReadInt64(), FirstMs = r.ReadInt64(), LastMs = r.ReadInt64(),
          Bid = ReadMoments(r), Ask = ReadMoments(r), UnknownVolume = r.ReadDouble() };
        // Each bin must start on a whole second inside the window, later than the previous one,
        // with FirstMs..LastMs falling within its own second.
        if (b.TimeMs < from || b.TimeMs >= to || b.TimeMs % 1000 != 0 || b.TimeMs <= previous ||
          b.FirstMs < b.TimeMs || b.LastMs < b.FirstMs || b.LastMs >= b.TimeMs + 1000 ||
          !WeightedMoments.Finite(b.UnknownVolume) || b.UnknownVolume < 0)
          throw new InvalidDataException("Invalid VWAP history bin");
        data.Bins[i] = b;
        previous = b.TimeMs;
      }
      // A result without an Error must show at least one trade, one counted quote and one bin,
      // with trade times inside the window.
      if (data.Error.Length == 0 && (data.Trades <= 0 || data.DistinctQuotes <= 0 || n == 0 ||
        data.FirstMs < from || data.LastMs >= to || data.LastMs < data.FirstMs))
        throw new InvalidDataException("Unverified VWAP history coverage");
      return data;
    }

    private static void WriteMoments(BinaryWriter w, WeightedMoments m) { w.Write(m.Weight); w.Write(m.Mean); w.Write(m.M2); }
    private static WeightedMoments ReadMoments(BinaryReader r)
    {
      WeightedMoments m = new WeightedMoments { Weight = r.ReadDouble(), Mean = r.ReadDouble(), M2 = r.ReadDouble() };
      // Weight zero is allowed, which is how a side with no trades arrives.
      if (!WeightedMoments.Finite(m.Weight) || !WeightedMoments.Finite(m.Mean) || !WeightedMoments.Finite(m.M2) ||
        m.Weight < 0 || m.M2 < 0) throw new InvalidDataException("Invalid VWAP moments");
      return m;
    }
  }
  internal sealed class ReplayDepthExport
  {
    /// <summary>
    /// Error is empty on success; the reader then requires a 64-character SourceHash, a CSV path
    /// and a time zone id.
    /// </summary>
    internal string Instrument = "", Date = "", CsvPath = "", TimeZoneId = "", SourceHash = "", Error = "";
    internal string SourceKind = "Replay";
    internal double TickSize;
  }

  internal static class ReplayDepthExportProtocol
  {
    internal const string PipeName = "BrasaZo.NT8.ReplayHistory.v3";
    private const int Magic = 861029460;

    /// <summary>
    /// download defaults to false and is always sent as a fourth field.
    /// </summary>
    internal static void WriteRequest(BinaryWriter w, string instrument, string date, bool download = false)
    { w.Write(Magic); w.Write(instrument); w.Write(date); w.Write(download); w.Flush(); }

    /// <summary>
    /// Overload for callers that ignore the download flag; the flag is still read so the stream
    /// stays aligned.
    /// </summary>
    internal static void ReadRequest(BinaryReader r, out string instrument, out string date)
    {
      bool ignored;
      ReadRequest(r, out instrument, out date, out ignored);
    }

    internal static void ReadRequest(BinaryReader r, out string instrument, out string date, out bool download)
    {
      if (r.ReadInt32() != Magic) throw new InvalidDataException("Unsupported replay export request");
      instrument = r.ReadString(); date = r.ReadString(); download = r.ReadBoolean();
      // The date must be exactly eight characters.
      if (instrument.Length > 128 || date.Length != 8) throw new InvalidDataException("Invalid replay export request");
    }

    /// <summary>
    /// A progress frame is tagged 1; the final response is tagged 2.
    /// </summary>
    internal static void WriteProgress(BinaryWriter w, string message)
    { w.Write(Magic); w.Write((byte)1); w.Write(message); w.Flush(); }

    internal static void WriteResponse(BinaryWriter w, ReplayDepthExport d)
    {
      w.Write(Magic); w.Write((byte)2);
      w.Write(d.Instrument); w.Write(d.Date); w.Write(d.CsvPath); w.Write(d.TimeZoneId);
      w.Write(d.SourceHash); w.Write(d.Error); w.Write(d.TickSize); w.Write(d.SourceKind);
      w.Flush();
    }

    internal static ReplayDepthExport ReadResponse(BinaryReader r, string instrument, string date,
      Action<string> progress = null)
    {
      int progressCount = 0;
      while (true)
      {
        // Once more than 10000 progress frames have been read, the response is rejected.
        if (progressCount > 10000 || r.ReadInt32() != Magic)
          throw new InvalidDataException("Unsupported replay export response");
        byte kind = r.ReadByte();
        if (kind == 2) break;
        if (kind != 1)
          throw new InvalidDataException("Invalid replay progress response");
        string message = r.ReadString();
        if (message.Length > 2048)
          throw new InvalidDataException("Replay progress is too long");
        // Each progress message goes to the callback in order before the final response is read.
        if (progress != null) progress(message);
        progressCount++;
      }
      ReplayDepthExport d = new ReplayDepthExport
      { Instrument = r.ReadString(), Date = r.ReadString(), CsvPath = r.ReadString(), TimeZoneId = r.ReadString(),
        SourceHash = r.ReadString(), Error = r.ReadString(), TickSize = r.ReadDouble(), SourceKind = r.ReadString() };
      // Instrument and date must match the request exactly, case included, and string lengths and
      // the tick size are bounded.
      if (d.Instrument != instrument || d.Date != date || d.Error.Length > 2048 || d.CsvPath.Length > 1024 ||
        d.TimeZoneId.Length > 128 || d.SourceKind.Length > 64 ||
        Double.IsNaN(d.TickSize) || Double.IsInfinity(d.TickSize) || d.TickSize <= 0)
        throw new InvalidDataException("Replay export does not match the requested instrument/date");
      if (d.Error.Length == 0 && (d.SourceHash.Length != 64 || d.CsvPath.Length == 0 || d.TimeZoneId.Length == 0))
        throw new InvalidDataException("Incomplete replay export identity");
      return d;
    }
  }
}
