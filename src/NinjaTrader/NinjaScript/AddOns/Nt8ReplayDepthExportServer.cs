/*
 * Serves one-day data exports to a local viewer over a named pipe, handling one request at a time
 * on a background thread. For each connection it reads a request, checks that it names the
 * selected instrument and that Playback is not connected, and tries to dump the day's recorded
 * market-replay depth into a fresh temp CSV. It hashes the replay source and rejects the export if
 * that file changed meanwhile. If any step of the replay path fails, it builds the CSV from
 * provider tick history instead. The response carries path, hash, time zone, source kind or error.
 * After a success the temp directory is deleted only once the client acknowledges.
 */
using System;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using NinjaTrader.Cbi;
using NinjaTrader.Core;
using NinjaTrader.Data;
using NinjaTrader.Gui;
using BrasaZo.History;
namespace NinjaTrader.NinjaScript.AddOns
{
    internal sealed class Nt8ReplayDepthExportServer : IDisposable
    {
        readonly Instrument instrument;
        /// <summary>
        /// The pipe currently waiting or serving, guarded by sync so Dispose can close it and
        /// unblock Run.
        /// </summary>
        NamedPipeServerStream active;
        readonly CancellationTokenSource stop = new CancellationTokenSource();
        readonly object sync = new object();
        internal Nt8ReplayDepthExportServer(Instrument selected)
        {
            instrument = selected;
            // The listener thread starts immediately and loops until Dispose cancels stop.
            new Thread(Run) { IsBackground = true, Priority = ThreadPriority.BelowNormal, Name = "BrasaZo replay depth export" }.Start();
        }
        void Run()
        {
            while (!stop.IsCancellationRequested)
            {
                // These are declared outside the try so the finally can dispose the download and
                // delete the directory on every path.
                string dir = null; Nt8ReplayDownload download = null;
                try
                {
                    using (var pipe = new NamedPipeServerStream(
                        ReplayDepthExportProtocol.PipeName,
                        PipeDirection.InOut,
                        1,
                        PipeTransmissionMode.Byte,
                        PipeOptions.Asynchronous))
                    {
                        // Publishing the pipe under the same lock Dispose uses means either
                        // Dispose closes this pipe or Run sees the cancellation and leaves, so no
                        // pipe is left listening.
                        lock (sync) { if (stop.IsCancellationRequested) break; active = pipe; }
                        // Cancellation makes this throw; the outer catch stays silent once stop is
                        // requested.
                        pipe.WaitForConnectionAsync(stop.Token).GetAwaiter().GetResult();
                        // One-shot timer: after 20 minutes it disposes the pipe, so any blocked
                        // read or write fails and the loop moves to the next connection.
                        using (var timeout = new Timer(_ => { try { pipe.Dispose(); } catch { } }, null, 20 * 60 * 1000, Timeout.Infinite))
                        using (var reader = new BinaryReader(pipe, Encoding.UTF8, true))
                        using (var writer = new BinaryWriter(pipe, Encoding.UTF8, true))
                        {
                            string requestedInstrument, date;
                            bool backup;
                            ReplayDepthExportProtocol.ReadRequest(reader, out requestedInstrument, out date, out backup);
                            // Built before validation so that even an error response echoes the
                            // request's instrument and date plus the tick size.
                            var result = new ReplayDepthExport
                            {
                                Instrument = requestedInstrument, Date = date, TickSize = instrument.MasterInstrument.TickSize
                            };
                            try
                            {
                                if (requestedInstrument != instrument.FullName) throw new InvalidOperationException("Select the same instrument in the NT8 bridge");
                                if (Connection.PlaybackConnection != null) throw new InvalidOperationException("Import replay files while connected to the normal data feed, not Playback");
                                // A malformed date throws here, outside the replay try, so it
                                // becomes result.Error rather than triggering the tick fallback.
                                DateTime day = DateTime.ParseExact(date, "yyyyMMdd", CultureInfo.InvariantCulture);
                                // A unique subdirectory per request keeps concurrent leftovers
                                // apart and bounds what the finally deletes.
                                dir = Path.Combine(Path.GetTempPath(), "BrasaZo-ReplayDepth", Guid.NewGuid().ToString("N"));
                                Directory.CreateDirectory(dir);
                                result.CsvPath = Path.Combine(dir, "replay.csv");
                                result.TimeZoneId = Globals.GeneralOptions.TimeZoneInfo.Id;
                                try
                                {
                                    // The download is committed only if recorded depth is found
                                    // below; otherwise the finally disposes it and logs any
                                    // failure.
                                    if (backup)
                                        download = Nt8ReplayDownload.Acquire(instrument, day, stop.Token, message =>
                                            ReplayDepthExportProtocol.WriteProgress(writer, message));
                                    string source = Nt8ReplayDownload.ReplayFile(instrument, day);
                                    var fileInfo = new FileInfo(source);
                                    // Copying the provider's append-only file requires locking its writer. Export the immutable bytes in place and validate before publishing.
                                    if (!fileInfo.Exists) throw new FileNotFoundException("Download this date using NT8 Get Market Replay data first");
                                    // Length and last-write time taken before hashing and
                                    // exporting are compared afterwards, so the hash only stands
                                    // for bytes that stayed unchanged.
                                    long beforeLength = fileInfo.Length;
                                    long beforeWrite = fileInfo.LastWriteTimeUtc.Ticks;
                                    using (var sha = SHA256.Create())
                                    using (var input = File.OpenRead(source))
                                        result.SourceHash = BitConverter.ToString(sha.ComputeHash(input)).Replace("-", "").ToLowerInvariant();
                                    ReplayDepthExportProtocol.WriteProgress(writer, "Exporting and validating recorded Level II depth…");
                                    var previousCulture = Thread.CurrentThread.CurrentCulture;
                                    try
                                    {
                                        // The invariant culture is set only for the dump, so any
                                        // culture-sensitive formatting in it does not follow the
                                        // user's settings; the previous culture is always
                                        // restored.
                                        Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
                                        MarketReplay.DumpMarketDepth(instrument, day, day, result.CsvPath);
                                    }
                                    finally { Thread.CurrentThread.CurrentCulture = previousCulture; }
                                    fileInfo.Refresh();
                                    if (fileInfo.Length != beforeLength || fileInfo.LastWriteTimeUtc.Ticks != beforeWrite)
                                        throw new IOException("Replay source changed during export; retry after download finishes");
                                    if (!File.Exists(result.CsvPath) || new FileInfo(result.CsvPath).Length == 0) throw new InvalidDataException("NT8 returned an empty replay export");
                                    bool hasRecordedDepth = false;
                                    using (var candidate = File.OpenText(result.CsvPath))
                                    {
                                        string row;
                                        long line = 0;
                                        while ((row = candidate.ReadLine()) != null)
                                        {
                                            // Cancellation is checked every 8192 lines; the scan
                                            // stops at the first row that starts with L2;.
                                            if ((++line & 8191) == 0) stop.Token.ThrowIfCancellationRequested();
                                            if (row.StartsWith("L2;", StringComparison.Ordinal)) { hasRecordedDepth = true; break; }
                                        }
                                    }
                                    // A CSV with no L2 rows is still returned as a result, but the
                                    // download is not committed.
                                    if (hasRecordedDepth) download?.Commit();
                                }
                                catch (Exception replayFailure)
                                {
                                    // Any replay-path failure, including a missing file, a changed
                                    // source or an empty export, falls back to provider ticks; the
                                    // exception type name goes to the client as progress.
                                    ReplayDepthExportProtocol.WriteProgress(writer, "Replay unavailable; requesting historical ticks (" + replayFailure.GetType().Name + ")…");
                                    ExportProviderTicks(day, result);
                                }
                            }
                            catch (Exception exception)
                            {
                                result.Error = exception.GetBaseException().Message;
                                // The base exception's message is cut to 1800 characters.
                                if (result.Error.Length > 1800) result.Error = result.Error.Substring(0, 1800);
                            }
                            ReplayDepthExportProtocol.WriteResponse(writer, result);
                            // After a success the server blocks for one boolean from the client,
                            // so the CSV survives until the client has read it; the finally then
                            // deletes it.
                            if (result.Error.Length == 0) reader.ReadBoolean();
                        }
                    }
                }
                catch (Exception exception)
                {
                    // Errors during shutdown are ignored. Other errors are logged by type, then
                    // the loop pauses 250 ms, or less if stop is signalled.
                    if (!stop.IsCancellationRequested)
                    {
                        Nt8BridgeDiscoveryLog.WriteLine("Replay depth export: " + exception.GetType().Name);
                        stop.Token.WaitHandle.WaitOne(250);
                    }
                }
                finally
                {
                    lock (sync) active = null;
                    if (download != null)
                    {
                        try { download.Dispose(); }
                        catch (Exception exception) { Nt8BridgeDiscoveryLog.WriteLine("Replay backup restore: " + exception.Message); }
                    }
                    if (dir != null)
                    {
                        string root = Path.GetFullPath(Path.Combine(Path.GetTempPath(), "BrasaZo-ReplayDepth"));
                        // The directory is deleted only if it resolves under the temp root. The
                        // trailing separator keeps a sibling path that merely begins with the
                        // root's name from matching.
                        if (Path.GetFullPath(dir).StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                            try { Directory.Delete(dir, true); } catch { }
                    }
                }
            }
        }
        /// <summary>
        /// The window runs from midnight Eastern time on the given day to the next midnight, in UTC
        /// milliseconds, and is cut at the current time. For example, on a day when Eastern time is
        /// UTC-5, from falls at 05:00 UTC.
        /// </summary>
        void ExportProviderTicks(DateTime day, ReplayDepthExport result)
        {
            TimeZoneInfo et = TimeZoneInfo.FindSystemTimeZoneById("Eastern Standard Time");
            long from = new DateTimeOffset(TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(day.Date, DateTimeKind.Unspecified), et)).ToUnixTimeMilliseconds();
            long to = Math.Min(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                new DateTimeOffset(TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(day.Date.AddDays(1), DateTimeKind.Unspecified), et)).ToUnixTimeMilliseconds());
            // It rejects an empty window, such as a day in the future, or one starting more than 8
            // × 24 hours ago.
            if (to <= from || from < DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - (8L * 24 * 60 * 60 * 1000))
                throw new InvalidOperationException("Historical ticks are limited to the last eight days");
            RequestProviderTicks(instrument, from, to, stop.Token, (bars, zone) =>
            {
                // Quotes count as present if any bar has a positive bid and an ask
                // above it, and either the bid differs from the trade price or the
                // spread differs from one tick by more than 1% of a tick. A
                // NotSupportedException leaves this false, so no quote rows are
                // written.
                bool hasBidAskSeries = false;
                try
                {
                    for (int i = 0; i < bars.Bars.Count; i++)
                    {
                        double tradeSample = bars.Bars.GetClose(i), bidSample = bars.Bars.GetBid(i), askSample = bars.Bars.GetAsk(i);
                        double tick = instrument.MasterInstrument.TickSize;
                        if (bidSample > 0 && askSample > bidSample && (Math.Abs(bidSample - tradeSample) > tick * .01 || Math.Abs((askSample - bidSample) - tick) > tick * .01)) { hasBidAskSeries = true; break; }
                    }
                }
                catch (NotSupportedException) { }
                using (var csv = new StreamWriter(result.CsvPath, false, new UTF8Encoding(false), 65536))
                {
                    double lastBid = 0, lastAsk = 0;
                    long ticks = 0;
                    for (int i = 0; i < bars.Bars.Count; i++)
                    {
                        if ((i & 8191) == 0) stop.Token.ThrowIfCancellationRequested();
                        // Bar times are read as local to the configured zone,
                        // converted to UTC milliseconds and kept only within the
                        // half-open window [from, to).
                        DateTime local = DateTime.SpecifyKind(bars.Bars.GetTime(i), DateTimeKind.Unspecified);
                        long unix = new DateTimeOffset(TimeZoneInfo.ConvertTimeToUtc(local, zone)).ToUnixTimeMilliseconds();
                        if (unix < from || unix >= to) continue;
                        string stamp = local.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
                        // Fraction is the 100-ns ticks within the second; e.g. 0.25 s
                        // past the stamp gives 2500000.
                        string fraction = (local.Ticks % TimeSpan.TicksPerSecond).ToString(CultureInfo.InvariantCulture);
                        double bid = hasBidAskSeries ? bars.Bars.GetBid(i) : 0;
                        double ask = hasBidAskSeries ? bars.Bars.GetAsk(i) : 0;
                        if (bid > 0 && ask > bid)
                        {
                            // Bid (kind 1) and ask (kind 0) rows are written only when
                            // the value changes; trades are kind 2 rows that carry
                            // volume.
                            if (bid != lastBid) { WriteTick(csv, 1, stamp, fraction, bid, 0); lastBid = bid; }
                            if (ask != lastAsk) { WriteTick(csv, 0, stamp, fraction, ask, 0); lastAsk = ask; }
                        }
                        long volume = bars.Bars.GetVolume(i);
                        double price = bars.Bars.GetClose(i);
                        if (price > 0 && volume > 0) { WriteTick(csv, 2, stamp, fraction, price, volume); ticks++; }
                    }
                    // Throws if no trade row fell inside the window.
                    if (ticks == 0) throw new InvalidDataException("No historical ticks were supplied");
                }
                result.SourceKind = hasBidAskSeries ? "ProviderTicks" : "ProviderTicksNoQuotes";
            });
            // Here the hash covers the CSV itself, while the replay path hashes the source file.
            using (var sha = SHA256.Create()) using (var input = File.OpenRead(result.CsvPath)) result.SourceHash = BitConverter.ToString(sha.ComputeHash(input)).Replace("-", "").ToLowerInvariant();
        }
        /// <summary>
        /// Requests the provider's ticks for the window [from, to) of UTC milliseconds on the
        /// instrument's thread and hands them, with the zone their times are in, to handle on the
        /// data callback's thread. Any error set there is rethrown here.
        /// </summary>
        internal static void RequestProviderTicks(Instrument instrument, long from, long to, CancellationToken token, Action<BarsRequest, TimeZoneInfo> handle)
        {
            // Continuations run asynchronously, so completing this from the data callback never
            // runs waiting code on that callback's thread.
            var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            BarsRequest pending = null;
            instrument.Dispatcher.InvokeAsync(() =>
            {
                try
                {
                    TimeZoneInfo zone = Globals.GeneralOptions.TimeZoneInfo;
                    // The window is turned into whole dates in the user's configured zone for the
                    // request; exact bounds are re-applied per tick below.
                    DateTime start = TimeZoneInfo.ConvertTime(DateTimeOffset.FromUnixTimeMilliseconds(from), zone).DateTime.Date;
                    DateTime end = TimeZoneInfo.ConvertTime(DateTimeOffset.FromUnixTimeMilliseconds(to - 1), zone).DateTime.Date;
                    pending = new BarsRequest(instrument, start, end)
                    {
                        BarsPeriod = new BarsPeriod { BarsPeriodType = BarsPeriodType.Tick, Value = 1, MarketDataType = MarketDataType.Last },
                        TradingHours = TradingHours.Get("Default 24 x 7"),
                        LookupPolicy = LookupPolicies.Provider, MergePolicy = MergePolicy.DoNotMerge
                    };
                    pending.Request((bars, error, message) =>
                    {
                        try
                        {
                            if (error != ErrorCode.NoError) throw new InvalidOperationException("Historical ticks unavailable: " + error);
                            handle(bars, zone);
                            done.TrySetResult(true);
                        }
                        catch (Exception exception) { done.TrySetException(exception); }
                        finally { pending.Dispose(); }
                    });
                }
                catch (Exception exception) { done.TrySetException(exception); }
            });
            // Waits up to 90 s, and cancellation throws as well; GetResult then rethrows any error
            // set in the callback. A request that has not answered by then is disposed on the
            // instrument's thread, after the call that made it.
            try { if (!done.Task.Wait(90000, token)) throw new TimeoutException("Historical tick export timed out"); }
            finally { if (!done.Task.IsCompleted) instrument.Dispatcher.InvokeAsync(() => { if (pending != null) pending.Dispose(); }); }
            done.Task.GetAwaiter().GetResult();
        }
        static void WriteTick(StreamWriter csv, int kind, string stamp, string fraction, double price, long volume)
        {
            // Row layout is L1;kind;stamp;fraction;price;volume, with the price in round-trip R
            // format.
            csv.WriteLine("L1;" + kind + ";" + stamp + ";" + fraction + ";" + price.ToString("R", CultureInfo.InvariantCulture) + ";" +
                volume.ToString(CultureInfo.InvariantCulture));
        }
        public void Dispose()
        {
            // Cancels first, then closes the active pipe so a blocked wait or read ends; the
            // thread itself is not joined.
            stop.Cancel();
            lock (sync) if (active != null) active.Dispose();
        }
    }
}
