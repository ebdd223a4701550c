/*
 * Checks the replay depth export served on ReplayDepthExportProtocol's pipe once an
 * InstrumentEventRouter has started on the contract. Request plays the viewer: it sends the
 * request and reads the response with optional progress lines. On success it reads the CSV before
 * acknowledging, after which the server removes the CSV's folder. The tests cover export from a
 * local replay file, export from the provider ticks when no file exists, the errors for requests
 * that cannot be served, and a download that is kept or rolled back depending on whether it holds
 * L2 rows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Security.Cryptography;
using BrasaZo.History;
using NinjaTrader.Cbi;
using NinjaTrader.Core;
using NinjaTrader.NinjaScript.AddOns;
using Xunit;

namespace NTDepthMap.Tests
{
    public class ReplayDepthExportTests
    {
        /// <summary>
        /// Depth holds L2 rows as well as an L1 row; Trades holds a single L1 trade row and no L2
        /// row, which the download test relies on.
        /// </summary>
        static readonly string[] Depth = { "L2;0;20250314093000;0;0;0;CME;6001.25;12", "L1;2;20250314093000;2500000;6001.25;3", "L2;1;20250314093001;0;1;0;CME;6001;9" };
        static readonly string[] Trades = { "L1;2;20250313093000;0;6001.25;3" };

        /// <summary>
        /// The viewer's request; after a success it reads the CSV, then acknowledges.
        /// </summary>
        static ReplayDepthExport Request(string instrument, string date, bool download = false, List<string> progress = null, List<string> csv = null)
        {
            return Host.Connect(ReplayDepthExportProtocol.PipeName, PipeDirection.InOut, client =>
            {
                using (client)
                {
                    var writer = new BinaryWriter(client);
                    ReplayDepthExportProtocol.WriteRequest(writer, instrument, date, download);
                    ReplayDepthExport result = ReplayDepthExportProtocol.ReadResponse(new BinaryReader(client), instrument, date, progress == null ? null : (Action<string>)progress.Add);
                    // An error answer returns before any CSV read or acknowledgement.
                    if (result.Error.Length > 0) return result;
                    // The CSV has to be read before the acknowledgement, because its folder is
                    // deleted once the server gets it, as the wait below shows.
                    csv?.AddRange(File.ReadAllLines(result.CsvPath));
                    writer.Write(true);
                    writer.Flush();
                    Host.WaitUntil(() => !Directory.Exists(Path.GetDirectoryName(result.CsvPath)));
                    return result;
                }
            });
        }

        static string Sha256(string path)
        {
            // Lower-case hex without dashes, 64 characters for SHA-256.
            using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(path))).Replace("-", "").ToLowerInvariant();
        }

        [Fact]
        public void ADayWithAReplayFileIsExportedFromIt()
        {
            string source = Host.Write(Host.Replay(Path.Combine("db", "replay"), "20250314"), Depth);
            // The router is built with a null pipe name here, yet the export pipe is still served.
            using (var router = new InstrumentEventRouter(null))
            {
                Assert.True(router.Start(Host.Contract));
                var csv = new List<string>();
                ReplayDepthExport result = Request(Host.Contract, "20250314", csv: csv);
                Assert.Equal("", result.Error);
                Assert.Equal("Replay", result.SourceKind);
                Assert.Equal(Sha256(source), result.SourceHash);
                Assert.Equal(Host.Eastern.Id, result.TimeZoneId);
                Assert.Equal(0.25, result.TickSize);
                Assert.Equal(Depth, csv);
            }
        }

        [Fact]
        public void WithoutAReplayFileTheProviderTicksOfTheLastEightDaysAreExported()
        {
            using (var router = new InstrumentEventRouter(null))
            {
                Assert.True(router.Start(Host.Contract));
                var csv = new List<string>();
                ReplayDepthExport result = Request(Host.Contract, Host.TickDay.ToString("yyyyMMdd"), csv: csv);
                Assert.Equal("", result.Error); Assert.Equal("ProviderTicks", result.SourceKind);
                string noon = Host.TickDay.ToString("yyyyMMdd") + "120000;";
                // Host's ticks, stored in UTC, come back at Eastern noon. The first tick (100 ms,
                // 1000000 in the fraction field) gives bid, ask and trade rows. The second changes
                // no quote, so only its trade row appears. The third, at 1.2 s, changes only the
                // ask, to 6010.75, so an ask row comes before its trade.
                Assert.Equal(new[]
                {
                    "L1;1;" + noon + "1000000;6010.25;0", "L1;0;" + noon + "1000000;6010.5;0", "L1;2;" + noon + "1000000;6010.5;2",
                    "L1;2;" + noon + "6000000;6010.25;1",
                    "L1;0;" + noon.Replace("120000;", "120001;") + "2000000;6010.75;0", "L1;2;" + noon.Replace("120000;", "120001;") + "2000000;6010.5;3"
                }, csv);
                Assert.Equal(64, result.SourceHash.Length);
            }
        }

        [Fact]
        public void RequestsThatCannotBeServedAnswerWithAnError()
        {
            using (var router = new InstrumentEventRouter(null))
            {
                Assert.True(router.Start(Host.Contract));
                Assert.Equal("Select the same instrument in the NT8 bridge", Request("NQ 03-27", "20250314").Error);
                // No replay file is written for 20250102, and the date lies outside the eight-day
                // tick range, so this error is expected.
                Assert.Equal("Historical ticks are limited to the last eight days", Request(Host.Contract, "20250102").Error);
                Assert.NotEmpty(Request(Host.Contract, "2025x314").Error);
                // PlaybackConnection is static, so the finally clears it for the tests that
                // follow.
                Connection.PlaybackConnection = new Connection();
                try { Assert.Equal("Import replay files while connected to the normal data feed, not Playback", Request(Host.Contract, "20250314").Error); }
                finally { Connection.PlaybackConnection = null; }
            }
        }

        [Fact]
        public void ADownloadIsKeptWhenItHoldsDepthAndOtherwiseTheBackupIsRestored()
        {
            // For 20250313 the local file has no depth and the replayserver copy does; for
            // 20250312 it is the other way round.
            string kept = Host.Write(Host.Replay(Path.Combine("db", "replay"), "20250313"), Trades);
            Host.Write(Host.Replay("replayserver", "20250313"), Depth);
            string restored = Host.Write(Host.Replay(Path.Combine("db", "replay"), "20250312"), Depth);
            Host.Write(Host.Replay("replayserver", "20250312"), Trades);
            using (var router = new InstrumentEventRouter(null))
            {
                Assert.True(router.Start(Host.Contract));
                var progress = new List<string>();
                var csv = new List<string>();
                Assert.Equal("Replay", Request(Host.Contract, "20250313", true, progress, csv).SourceKind);
                Assert.Contains("Downloading market replay data… 100%", progress);
                Assert.Equal(Depth, csv);
                // The backup disappears some time after the response, so the test waits for it.
                Host.WaitUntil(() => !File.Exists(kept + ".backup"));
                Assert.Equal(Depth, File.ReadAllLines(kept));

                csv.Clear();
                Assert.Equal("Replay", Request(Host.Contract, "20250312", true, csv: csv).SourceKind);
                // The CSV shows the downloaded trades-only file; only afterwards is the local
                // depth file put back from its backup.
                Assert.Equal(Trades, csv);
                Host.WaitUntil(() => File.ReadAllLines(restored).SequenceEqual(Depth));
                Assert.False(File.Exists(restored + ".backup"));
            }
        }
    }
}
