/*
 * Serves per-second trade history to a local viewer over a named pipe, one request at a time on a
 * background thread. For each connection it reads a VWAP history request and, for the selected
 * instrument, adds every provider tick of the window with the bid and ask at that tick to a
 * VwapBackfillAccumulator, then writes its result. A request for another instrument or a failed
 * tick request is answered with Error set; a malformed request ends that connection only.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using NinjaTrader.Cbi;
using BrasaZo.History;

namespace NinjaTrader.NinjaScript.AddOns
{
    internal sealed class Nt8VwapHistoryServer : IDisposable
    {
        readonly Instrument instrument;
        /// <summary>
        /// The pipe currently waiting or serving, guarded by sync so Dispose can close it.
        /// </summary>
        NamedPipeServerStream active;
        readonly CancellationTokenSource stop = new CancellationTokenSource();
        readonly object sync = new object();

        internal Nt8VwapHistoryServer(Instrument selected)
        {
            instrument = selected;
            new Thread(Run) { IsBackground = true, Priority = ThreadPriority.BelowNormal, Name = "BrasaZo VWAP history" }.Start();
        }

        void Run()
        {
            while (!stop.IsCancellationRequested)
            {
                try
                {
                    using (var pipe = new NamedPipeServerStream(VwapBackfillProtocol.PipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous))
                    {
                        lock (sync) { if (stop.IsCancellationRequested) break; active = pipe; }
                        pipe.WaitForConnectionAsync(stop.Token).GetAwaiter().GetResult();
                        using (var reader = new BinaryReader(pipe, Encoding.UTF8, true))
                        using (var writer = new BinaryWriter(pipe, Encoding.UTF8, true))
                        {
                            string requested;
                            long from, to;
                            VwapBackfillProtocol.ReadRequest(reader, out requested, out from, out to);
                            var history = new VwapBackfillAccumulator(requested, instrument.MasterInstrument.TickSize, from, to);
                            VwapBackfillData data;
                            try
                            {
                                if (requested != instrument.FullName) throw new InvalidOperationException("Select the same instrument in the NT8 bridge");
                                Nt8ReplayDepthExportServer.RequestProviderTicks(instrument, from, to, stop.Token, (bars, zone) =>
                                {
                                    for (int i = 0; i < bars.Bars.Count; i++)
                                    {
                                        DateTime local = DateTime.SpecifyKind(bars.Bars.GetTime(i), DateTimeKind.Unspecified);
                                        long unix = new DateTimeOffset(TimeZoneInfo.ConvertTimeToUtc(local, zone)).ToUnixTimeMilliseconds();
                                        history.Add(unix, bars.Bars.GetClose(i), bars.Bars.GetBid(i), bars.Bars.GetAsk(i), bars.Bars.GetVolume(i));
                                    }
                                });
                                data = history.Finish();
                            }
                            catch (Exception exception)
                            {
                                data = history.Data;
                                data.Error = exception.GetBaseException().Message;
                            }
                            VwapBackfillProtocol.WriteResponse(writer, data);
                        }
                    }
                }
                catch (Exception exception)
                {
                    if (!stop.IsCancellationRequested)
                    {
                        Nt8BridgeDiscoveryLog.WriteLine("VWAP history: " + exception.GetType().Name);
                        stop.Token.WaitHandle.WaitOne(250);
                    }
                }
                finally
                {
                    lock (sync) active = null;
                }
            }
        }

        public void Dispose()
        {
            stop.Cancel();
            lock (sync) if (active != null) active.Dispose();
        }
    }
}
