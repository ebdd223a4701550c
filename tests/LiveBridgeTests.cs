/*
 * Checks the live bridge from the viewer's side. An InstrumentEventRouter, or an
 * Nt8BridgePublisher on its own, serves the named pipe. Subscribe checks the stream header, and
 * AssertRecord decodes one fixed 69-byte record field by field. Rows go in through
 * Connection.Feed, and the tests check their order, the flag on the book replayed to a new
 * subscriber, what happens with no subscriber, that Stop leaves no listener, and that sequence
 * numbers only rise across restarts. Every test uses the one pipe name, so they depend on Host's
 * assembly setting that runs tests one at a time.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using NinjaTrader.Cbi;
using NinjaTrader.NinjaScript.AddOns;
using Xunit;

namespace NTDepthMap.Tests
{
    public class LiveBridgeTests
    {
        const string Pipe = "NTDepthMap.Tests.RawEventBridge";

        /// <summary>
        /// Reads the stream header and returns the reader for the records that follow.
        /// </summary>
        static BinaryReader Subscribe()
        {
            // The pipe is opened for reading only; the returned reader wraps the client stream, so
            // disposing the reader ends the connection.
            return Host.Connect(Pipe, PipeDirection.In, client =>
            {
                var reader = new BinaryReader(client);
                Assert.Equal(Nt8BridgeProtocol.Magic, reader.ReadInt32());
                Assert.Equal(Host.Contract, reader.ReadString());
                Assert.Equal(0.25, reader.ReadDouble());
                return reader;
            });
        }

        /// <summary>
        /// The reads trace the layout: kind, side, operation and flags bytes, a 4-byte position,
        /// the price, the price in ticks (6010.5 / 0.25 = 24042), volume, the time in ticks, one
        /// more positive 8-byte value, a length byte and a 20-byte ASCII field. That is 69 bytes in
        /// all, with the positive value at offset 40.
        /// </summary>
        static void AssertRecord(BinaryReader r, byte kind, byte side, byte operation, byte flags, int position, double price, long volume, string time, string marketMaker)
        {
            Assert.Equal(new[] { kind, side, operation, flags }, r.ReadBytes(4));
            Assert.Equal(position, r.ReadInt32());
            Assert.Equal(price, r.ReadDouble());
            Assert.Equal((long)Math.Round(price / 0.25), r.ReadInt64());
            Assert.Equal(volume, r.ReadInt64());
            Assert.Equal(DateTime.Parse(time).Ticks, r.ReadInt64());
            Assert.True(r.ReadInt64() > 0);
            byte length = r.ReadByte();
            Assert.Equal(marketMaker, System.Text.Encoding.ASCII.GetString(r.ReadBytes(20), 0, length));
        }

        [Fact(Timeout = 60000)]
        public async Task StartBridgeStreamsTheRowsAndGivesANewSubscriberTheBookFirst()
        {
            using (var router = new InstrumentEventRouter(Pipe))
            {
                Assert.True(router.Start(Host.Contract));
                Assert.True(router.IsAttached);
                Assert.Equal(Host.Contract, router.InstrumentName);
                Instrument instrument = Instrument.GetInstrument(Host.Contract);
                using (BinaryReader viewer = Subscribe())
                {
                    // The snapshot of the still empty book is queued on connection; rows follow it.
                    await Task.Delay(200);
                    // The 2500000 field comes back as the .25 seconds in the first record's time.
                    await Connection.Feed(instrument, "L1;2;20261215093000;2500000;6010.5;2");
                    await Connection.Feed(instrument, "L1;1;20261215093000;0;6010.25;5");
                    await Connection.Feed(instrument, "L2;0;20261215093001;0;0;0;CME;6010.5;7");
                    // Row times are Eastern, the platform's zone here; records carry UTC.
                    AssertRecord(viewer, 1, 2, 0, 0, 0, 6010.5, 2, "2026-12-15 14:30:00.25", "");
                    AssertRecord(viewer, 1, 1, 0, 0, 0, 6010.25, 5, "2026-12-15 14:30:00", "");
                    AssertRecord(viewer, 2, 0, 0, 0, 0, 6010.5, 7, "2026-12-15 14:30:01", "CME");
                }
                // The publisher finds the subscriber gone on its next write.
                await Connection.Feed(instrument, "L2;1;20261215093002;0;0;0;CME;6010.25;4");
                // The second subscriber gets the book first, each record with flag 1. It holds
                // both L2 levels, including the row fed while nobody listened, and the side-1 L1
                // row, but not the side-2 L1 row. Records after the book carry flag 0 again.
                using (BinaryReader viewer = Subscribe())
                {
                    AssertRecord(viewer, 2, 0, 0, 1, 0, 6010.5, 7, "2026-12-15 14:30:01", "CME");
                    AssertRecord(viewer, 2, 1, 0, 1, 0, 6010.25, 4, "2026-12-15 14:30:02", "CME");
                    AssertRecord(viewer, 1, 1, 0, 1, 0, 6010.25, 5, "2026-12-15 14:30:00", "");
                    await Connection.Feed(instrument, "L2;1;20261215093003;0;2;0;CME;6010.25;0");
                    AssertRecord(viewer, 2, 1, 2, 0, 0, 6010.25, 0, "2026-12-15 14:30:03", "CME");
                }
                router.Stop();
                Assert.False(router.IsAttached);
            }
        }

        [Fact]
        public void AnUnknownRootAttachesNothing()
        {
            using (var router = new InstrumentEventRouter(Pipe))
            {
                // ZZ is not a root in the host's instruments.txt, which lists only ES and NQ, so
                // Start fails and nothing attaches.
                Assert.False(router.Start("ZZ"));
                Assert.False(router.IsAttached);
            }
        }

        [Fact]
        public void RecordsPublishedWithNoSubscriberAreDiscarded()
        {
            using (var publisher = new Nt8BridgePublisher(Pipe))
            {
                publisher.Start(Host.Contract, 0.25);
                publisher.Publish(new RawEventRecord { Kind = 1 });
                // With no subscriber the record is neither queued nor counted as dropped.
                Assert.Equal(0, publisher.QueueDepth);
                Assert.Equal(0, publisher.DroppedEvents);
            }
        }

        [Fact]
        public void StopWithNoSubscriberLeavesNoPipeListening()
        {
            using (var publisher = new Nt8BridgePublisher(Pipe))
            {
                publisher.Start(Host.Contract, 0.25);
                // Gives the publisher's worker time to start listening before Stop is timed.
                Thread.Sleep(200);
                var watch = System.Diagnostics.Stopwatch.StartNew();
                publisher.Stop();
                // The worker leaves on its own, well before Stop's 500 ms grace ends.
                Assert.True(watch.ElapsedMilliseconds < 400, watch.ElapsedMilliseconds + " ms");
                using (var client = new NamedPipeClientStream(".", Pipe, PipeDirection.In))
                    Assert.Throws<TimeoutException>(() => client.Connect(500));
            }
        }

        /// <summary>
        /// A producer publishes numbered records without pause while the viewer restarts the
        /// bridge and reconnects: every viewer must see the numbers only rise.
        /// </summary>
        [Fact]
        public void ARestartOrAReconnectSendsNoStaleRecords()
        {
            using (var publisher = new Nt8BridgePublisher(Pipe))
            {
                publisher.Start(Host.Contract, 0.25);
                // Read and written only through Volatile so the producer thread sees the main
                // thread set it to false.
                bool producing = true;
                var producer = new Thread(() =>
                {
                    for (long i = 1; Volatile.Read(ref producing); i++) publisher.Publish(new RawEventRecord { Sequence = i });
                }) { IsBackground = true };
                producer.Start();
                long last = 0;
                for (int viewer = 0; viewer < 5; viewer++)
                    using (BinaryReader reader = Subscribe())
                        for (int i = 0; i < 20000; i++)
                        {
                            // Halfway through each thousand records the publisher is started again
                            // on the same contract while the producer keeps publishing.
                            if (i % 1000 == 500) publisher.Start(Host.Contract, 0.25);
                            // The sequence is the 8-byte field at offset 40, the one AssertRecord
                            // only checks to be positive.
                            long sequence = BitConverter.ToInt64(reader.ReadBytes(69), 40);
                            // last carries over between viewers, so each new connection must also
                            // start above the last sequence the previous one read.
                            Assert.True(sequence > last, sequence + " after " + last);
                            last = sequence;
                        }
                Volatile.Write(ref producing, false);
                producer.Join();
            }
        }
    }
}
