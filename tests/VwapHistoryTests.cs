/*
 * Checks the VWAP backfill over VwapBackfillProtocol's pipe, where a started router answers a time
 * window with Host's provider ticks grouped in one-second bins. The accumulator and the protocol's
 * read checks are also exercised directly. A trade's volume goes to the ask or the bid when its
 * price equals that quote, and to unknown volume otherwise, with means in ticks.
 */
using System.IO;
using System.IO.Pipes;
using BrasaZo.History;
using NinjaTrader.NinjaScript.AddOns;
using Xunit;

namespace NTDepthMap.Tests
{
    public class VwapHistoryTests
    {
        static VwapBackfillData Request(string instrument, long from, long to)
        {
            return Host.Connect(VwapBackfillProtocol.PipeName, PipeDirection.InOut, client =>
            {
                using (client)
                {
                    VwapBackfillProtocol.WriteRequest(new BinaryWriter(client), instrument, from, to);
                    return VwapBackfillProtocol.ReadResponse(new BinaryReader(client), instrument, from, to);
                }
            });
        }

        [Fact]
        public void ARequestGetsTheProviderTicksOfItsWindowInSecondBins()
        {
            using (var router = new InstrumentEventRouter(null))
            {
                Assert.True(router.Start(Host.Contract));
                VwapBackfillData data = Request(Host.Contract, Host.NoonMs, Host.NoonMs + 10000);
                Assert.Equal("", data.Error);
                Assert.Equal(3, data.Trades);
                Assert.Equal(2, data.DistinctQuotes);
                // Noon+100 and noon+600 fall in the first bin, and noon+1200 in the second.
                Assert.Equal(new[] { Host.NoonMs, Host.NoonMs + 1000 }, new[] { data.Bins[0].TimeMs, data.Bins[1].TimeMs });
                Assert.Equal(2, data.Bins[0].Ask.Weight);
                // Means are in ticks: 6010.5 / 0.25 = 24042 and 6010.25 / 0.25 = 24041.
                Assert.Equal(24042, data.Bins[0].Ask.Mean);
                Assert.Equal(1, data.Bins[0].Bid.Weight);
                Assert.Equal(24041, data.Bins[0].Bid.Mean);
                Assert.Equal(Host.NoonMs + 600, data.Bins[0].LastMs);
                // This 6010.5 trade sits between the 6010.25 bid and the 6010.75 ask, so its 3
                // lots are unknown.
                Assert.Equal(3, data.Bins[1].UnknownVolume);
                Assert.Equal(0, data.Bins[1].Ask.Weight + data.Bins[1].Bid.Weight);

                Assert.Equal("Select the same instrument in the NT8 bridge", Request("NQ 03-27", Host.NoonMs, Host.NoonMs + 10000).Error);
                // A window one to two seconds after the Unix epoch lies far outside the provider's
                // range.
                Assert.StartsWith("Historical ticks unavailable", Request(Host.Contract, 1000, 2000).Error);
                // A malformed request ends its connection only; the next one is served.
                Host.Connect(VwapBackfillProtocol.PipeName, PipeDirection.InOut, client => { using (client) VwapBackfillProtocol.WriteRequest(new BinaryWriter(client), Host.Contract, 1500, 2000); return 0; });
                Assert.Equal(3, Request(Host.Contract, Host.NoonMs, Host.NoonMs + 10000).Trades);
            }
        }

        [Fact]
        public void TheAccumulatorKeepsTheWindowSortsTradesBySideAndNamesWhatItCouldNotVerify()
        {
            var history = new VwapBackfillAccumulator("ES", 0.25, 10000, 20000);
            // Arguments run time, price, bid, ask, volume, as the bins below show. 9999 is before
            // the 10000 start and 20000 equals the end, so neither trade counts.
            history.Add(9999, 100, 99.75, 100, 1);
            history.Add(20000, 100, 99.75, 100, 1);
            Assert.Equal("Provider returned no trades in the requested window", history.Finish().Error);

            // A bid equal to the trade with a one-tick spread, or no quote, cannot be told from a stale stamp.
            history = new VwapBackfillAccumulator("ES", 0.25, 10000, 20000);
            history.Add(12000, 100, 100, 100.25, 3);
            history.Add(12800, 100, 0, 0, 5);
            Assert.Equal("Bid/ask stamps could not be verified; using recorded history", history.Finish().Error);

            history = new VwapBackfillAccumulator("ES", 0.25, 10000, 20000);
            history.Add(12500, 100.25, 100, 100.25, 2);
            // These are added out of time order. The 12000 trade is at the bid of a two-tick
            // spread, 12500 is at the ask, and 12700 is at 100.1 between quotes; all three fall in
            // one bin. So the bid mean is 100 / 0.25 = 400, the ask mean 401, and 4 lots are
            // unknown.
            history.Add(12000, 100, 100, 100.5, 3);
            history.Add(12700, 100.1, 100, 100.25, 4);
            VwapBackfillData data = history.Finish();
            Assert.Equal("", data.Error);
            Assert.Equal(new long[] { 3, 3, 12500, 12700 }, new[] { data.Trades, data.DistinctQuotes, data.FirstMs, data.LastMs });
            HistoryBin bin = Assert.Single(data.Bins);
            Assert.Equal(new double[] { 2, 401, 3, 400, 4 }, new[] { bin.Ask.Weight, bin.Ask.Mean, bin.Bid.Weight, bin.Bid.Mean, bin.UnknownVolume });
        }

        [Fact]
        public void TheProtocolRejectsWhatBreaksItsRules()
        {
            // 1500 is off a whole second; the second window is one second longer than MaxWindowMs.
            Assert.Throws<InvalidDataException>(() => RoundTripRequest(1500, 3000));
            Assert.Throws<InvalidDataException>(() => RoundTripRequest(1000, 1000 + VwapBackfillProtocol.MaxWindowMs + 1000));
            var data = new VwapBackfillData { Instrument = "ES", TickSize = 0.25, FromMs = 1000, ToMs = 5000, Error = "x" };
            // The response says FromMs 1000, but the reader expects 2000.
            Assert.Throws<InvalidDataException>(() => RoundTripResponse(data, 2000));
            data.Bins = new[] { new HistoryBin { TimeMs = 2000, FirstMs = 2000, LastMs = 2000 }, new HistoryBin { TimeMs = 1000, FirstMs = 1000, LastMs = 1000 } };
            // The bins are in falling time order.
            Assert.Throws<InvalidDataException>(() => RoundTripResponse(data, 1000));
        }

        static void RoundTripRequest(long from, long to)
        {
            var stream = new MemoryStream();
            VwapBackfillProtocol.WriteRequest(new BinaryWriter(stream), "ES", from, to);
            stream.Position = 0;
            string instrument;
            VwapBackfillProtocol.ReadRequest(new BinaryReader(stream), out instrument, out from, out to);
        }

        static void RoundTripResponse(VwapBackfillData data, long from)
        {
            var stream = new MemoryStream();
            VwapBackfillProtocol.WriteResponse(new BinaryWriter(stream), data);
            stream.Position = 0;
            VwapBackfillProtocol.ReadResponse(new BinaryReader(stream), "ES", from, 5000);
        }
    }
}
