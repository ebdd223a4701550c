/*
 * Stand-in for NinjaTrader 8 (the host, which cannot be had here): instruments, read from
 * instruments.txt in the user data folder (a root name and its tick size, one a line), and the data
 * connection, which takes market data rows in the form of the replay dump and delivers them to the
 * instrument's subscribers on the host thread.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using NinjaTrader.Core;
using NinjaTrader.Data;

namespace NinjaTrader.Cbi
{
    public enum ErrorCode { NoError, NoData }

    public sealed class MasterInstrument
    {
        public string Name { get; internal set; }
        public double TickSize { get; internal set; }
    }

    public sealed class Instrument
    {
        static readonly Dictionary<string, Instrument> Known = new Dictionary<string, Instrument>(StringComparer.OrdinalIgnoreCase);

        public string FullName { get; private set; }
        public MasterInstrument MasterInstrument { get; private set; }
        public HostDispatcher Dispatcher { get { return HostDispatcher.Instruments; } }
        internal event Action<MarketDataEventArgs> MarketDataUpdate;
        internal event Action<MarketDepthEventArgs> MarketDepthUpdate;

        /// <summary>
        /// Takes a root ("ES") or a contract ("ES 03-27"); a root that instruments.txt lacks gives
        /// null. The same name always gives the same instrument.
        /// </summary>
        public static Instrument GetInstrument(string name)
        {
            string[] parts = (name ?? String.Empty).Trim().Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
            string file = Path.Combine(Globals.UserDataDir, "instruments.txt");
            if (parts.Length == 0 || !File.Exists(file)) return null;
            foreach (string line in File.ReadAllLines(file))
            {
                string[] fields = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (fields.Length < 2 || !fields[0].Equals(parts[0], StringComparison.OrdinalIgnoreCase)) continue;
                string fullName = fields[0] + (parts.Length > 1 ? " " + parts[1].Trim() : String.Empty);
                lock (Known)
                {
                    Instrument instrument;
                    if (!Known.TryGetValue(fullName, out instrument))
                        Known[fullName] = instrument = new Instrument
                        {
                            FullName = fullName,
                            MasterInstrument = new MasterInstrument { Name = fields[0], TickSize = Double.Parse(fields[1], CultureInfo.InvariantCulture) }
                        };
                    return instrument;
                }
            }
            return null;
        }

        internal void Raise(MarketDataEventArgs e) { MarketDataUpdate?.Invoke(e); }
        internal void Raise(MarketDepthEventArgs e) { MarketDepthUpdate?.Invoke(e); }

        public override string ToString() { return FullName; }
    }

    public class Connection
    {
        /// <summary>
        /// The Playback connection while one is connected; null on the normal data feed.
        /// </summary>
        public static Connection PlaybackConnection { get; set; }

        /// <summary>
        /// Delivers one row as live data of the instrument, on the host thread:
        /// L1;kind;yyyyMMddHHmmss;fraction;price;volume (kind 0 ask, 1 bid, 2 last) or
        /// L2;side;yyyyMMddHHmmss;fraction;operation;position;marketMaker;price;volume (side 0 ask,
        /// 1 bid; operation 0 add, 1 update, 2 remove). Fraction is 100-ns ticks within the second.
        /// </summary>
        public static Task Feed(Instrument instrument, string row)
        {
            string[] f = row.Split(';');
            bool depth = f.Length == 9 && f[0] == "L2";
            if (!depth && (f.Length != 6 || f[0] != "L1")) throw new FormatException("Not an L1 or L2 row: " + row);
            DateTime time = DateTime.ParseExact(f[2], "yyyyMMddHHmmss", CultureInfo.InvariantCulture).AddTicks(Int64.Parse(f[3], CultureInfo.InvariantCulture));
            var type = (MarketDataType)Int32.Parse(f[1], CultureInfo.InvariantCulture);
            double price = Double.Parse(f[depth ? 7 : 4], CultureInfo.InvariantCulture);
            long volume = Int64.Parse(f[depth ? 8 : 5], CultureInfo.InvariantCulture);
            if (depth)
            {
                var e = new MarketDepthEventArgs
                {
                    Instrument = instrument, MarketDataType = type, Time = time, Operation = (Operation)Int32.Parse(f[4], CultureInfo.InvariantCulture),
                    Position = Int32.Parse(f[5], CultureInfo.InvariantCulture), MarketMaker = f[6], Price = price, Volume = volume
                };
                return instrument.Dispatcher.InvokeAsync(() => instrument.Raise(e));
            }
            var l1 = new MarketDataEventArgs { Instrument = instrument, MarketDataType = type, Time = time, Price = price, Volume = volume };
            return instrument.Dispatcher.InvokeAsync(() => instrument.Raise(l1));
        }
    }
}
