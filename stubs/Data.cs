/*
 * Stand-in for NinjaTrader 8 (the host, which cannot be had here): market data and depth
 * subscriptions, market replay and historical tick requests. Replay files are text files of L1 and
 * L2 rows (the row form of Connection.Feed) at db/replay/<instrument>/<yyyyMMdd>.nrd in the user
 * data folder; the replay server that downloads fetch from is the folder replayserver/ laid out the
 * same way; the provider's tick history is db/tick/<instrument>.txt, one tick a line:
 * time (UTC, ISO 8601);price;volume;bid;ask.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using NinjaTrader.Cbi;
using NinjaTrader.Core;

namespace NinjaTrader.Data
{
    public enum MarketDataType { Ask, Bid, Last }
    public enum Operation { Add, Update, Remove }
    public enum BarsPeriodType { Tick }
    public enum LookupPolicies { Provider }
    public enum MergePolicy { DoNotMerge }

    public class MarketDataEventArgs : EventArgs
    {
        public Instrument Instrument { get; internal set; }
        public MarketDataType MarketDataType { get; internal set; }
        public double Price { get; internal set; }
        public long Volume { get; internal set; }
        public DateTime Time { get; internal set; }
    }

    public sealed class MarketDepthEventArgs : MarketDataEventArgs
    {
        public Operation Operation { get; internal set; }
        public int Position { get; internal set; }
        public string MarketMaker { get; internal set; }
    }

    public class MarketDepthRow
    {
        public string MarketMaker { get; set; }
        public double Price { get; set; }
        public long Volume { get; set; }
        public DateTime Time { get; set; }
    }

    public sealed class MarketData : IDisposable
    {
        readonly Instrument instrument;
        public MarketData(Instrument instrument) { this.instrument = instrument; instrument.MarketDataUpdate += Raise; }
        public event EventHandler<MarketDataEventArgs> Update;
        void Raise(MarketDataEventArgs e) { Update?.Invoke(this, e); }
        public void Dispose() { instrument.MarketDataUpdate -= Raise; }
    }

    /// <summary>
    /// Keeps the ask and bid books from the add, update and remove events before raising Update.
    /// </summary>
    public sealed class MarketDepth<T> : IDisposable where T : MarketDepthRow, new()
    {
        readonly Instrument instrument;
        public MarketDepth(Instrument instrument) { this.instrument = instrument; instrument.MarketDepthUpdate += Apply; }
        public List<T> Asks { get; } = new List<T>();
        public List<T> Bids { get; } = new List<T>();
        public event EventHandler<MarketDepthEventArgs> Update;

        void Apply(MarketDepthEventArgs e)
        {
            List<T> book = e.MarketDataType == MarketDataType.Ask ? Asks : Bids;
            if (e.Position > book.Count || (e.Operation != Operation.Add && e.Position == book.Count)) return;
            if (e.Operation == Operation.Remove) book.RemoveAt(e.Position);
            else
            {
                if (e.Operation == Operation.Add) book.Insert(e.Position, new T());
                T row = book[e.Position];
                row.MarketMaker = e.MarketMaker; row.Price = e.Price; row.Volume = e.Volume; row.Time = e.Time;
            }
            Update?.Invoke(this, e);
        }

        public void Dispose() { instrument.MarketDepthUpdate -= Apply; }
    }

    public static class MarketReplay
    {
        static string ReplayPath(string folder, Instrument instrument, DateTime day)
        {
            return Path.Combine(Globals.UserDataDir, folder, instrument.FullName, day.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + ".nrd");
        }

        /// <summary>
        /// Writes the rows of the instrument's replay files of the days from..to into path.
        /// </summary>
        public static void DumpMarketDepth(Instrument instrument, DateTime from, DateTime to, string path)
        {
            using (var csv = new StreamWriter(path))
                for (DateTime day = from.Date; day <= to.Date; day = day.AddDays(1))
                {
                    string file = ReplayPath(Path.Combine("db", "replay"), instrument, day);
                    if (File.Exists(file))
                        foreach (string row in File.ReadLines(file)) csv.WriteLine(row);
                }
        }

        /// <summary>
        /// Downloads the day's replay file from the replay server on a host thread, reporting the
        /// percent done.
        /// </summary>
        public static Task Download(Instrument instrument, DateTime day, Action<int> progress)
        {
            return Task.Run(() =>
            {
                string target = ReplayPath(Path.Combine("db", "replay"), instrument, day);
                using (var input = File.OpenRead(ReplayPath("replayserver", instrument, day)))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    using (var output = File.Create(target))
                    {
                        var buffer = new byte[4096];
                        int read;
                        while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            output.Write(buffer, 0, read);
                            progress((int)(input.Position * 100 / input.Length));
                        }
                    }
                }
            });
        }
    }

    public sealed class BarsPeriod
    {
        public BarsPeriodType BarsPeriodType { get; set; }
        public int Value { get; set; }
        public MarketDataType MarketDataType { get; set; }
    }

    public sealed class TradingHours
    {
        public string Name { get; private set; }
        public static TradingHours Get(string name) { return new TradingHours { Name = name }; }
    }

    /// <summary>
    /// Ticks as bars: one bar a tick, with its time in Globals.GeneralOptions.TimeZoneInfo.
    /// </summary>
    public sealed class Bars
    {
        internal readonly List<DateTime> Times = new List<DateTime>();
        internal readonly List<double> Closes = new List<double>(), Bids = new List<double>(), Asks = new List<double>();
        internal readonly List<long> Volumes = new List<long>();
        public int Count { get { return Times.Count; } }
        public DateTime GetTime(int index) { return Times[index]; }
        public double GetClose(int index) { return Closes[index]; }
        public long GetVolume(int index) { return Volumes[index]; }
        public double GetBid(int index) { return Bids[index]; }
        public double GetAsk(int index) { return Asks[index]; }
    }

    /// <summary>
    /// Requests the provider's ticks of the days from..to (dates in the platform's zone).
    /// </summary>
    public sealed class BarsRequest : IDisposable
    {
        readonly Instrument instrument;
        readonly DateTime from, to;

        public BarsRequest(Instrument instrument, DateTime from, DateTime to) { this.instrument = instrument; this.from = from; this.to = to; }
        public BarsPeriod BarsPeriod { get; set; }
        public TradingHours TradingHours { get; set; }
        public LookupPolicies LookupPolicy { get; set; }
        public MergePolicy MergePolicy { get; set; }
        public Bars Bars { get; } = new Bars();

        /// <summary>
        /// Calls back on a host thread; no tick file or no tick in the days gives ErrorCode.NoData.
        /// </summary>
        public void Request(Action<BarsRequest, ErrorCode, string> callback)
        {
            Task.Run(() =>
            {
                string file = Path.Combine(Globals.UserDataDir, "db", "tick", instrument.FullName + ".txt");
                foreach (string line in File.Exists(file) ? File.ReadAllLines(file) : new string[0])
                {
                    string[] f = line.Split(';');
                    if (f.Length != 5) continue;
                    DateTime utc = DateTime.Parse(f[0], CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
                    DateTime time = TimeZoneInfo.ConvertTimeFromUtc(utc, Globals.GeneralOptions.TimeZoneInfo);
                    if (time.Date < from.Date || time.Date > to.Date) continue;
                    Bars.Times.Add(time);
                    Bars.Closes.Add(Double.Parse(f[1], CultureInfo.InvariantCulture));
                    Bars.Volumes.Add(Int64.Parse(f[2], CultureInfo.InvariantCulture));
                    Bars.Bids.Add(Double.Parse(f[3], CultureInfo.InvariantCulture));
                    Bars.Asks.Add(Double.Parse(f[4], CultureInfo.InvariantCulture));
                }
                callback(this, Bars.Count == 0 ? ErrorCode.NoData : ErrorCode.NoError, Bars.Count == 0 ? "No ticks" : String.Empty);
            });
        }

        public void Dispose() { }
    }
}
