// The stand-in host's user data folder for the tests, and the viewer's side of the pipes.
using System;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using NinjaTrader.Core;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NTDepthMap.Tests
{
    static class Host
    {
        internal static readonly string Contract = "ES 03-27";
        internal static readonly TimeZoneInfo Eastern = TimeZoneInfo.FindSystemTimeZoneById("Eastern Standard Time");
        /// <summary>
        /// Yesterday in Eastern time, within the provider's eight days; its ticks start at noon.
        /// </summary>
        internal static readonly DateTime TickDay = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, Eastern).Date.AddDays(-1);
        internal static readonly long NoonMs = new DateTimeOffset(TimeZoneInfo.ConvertTimeToUtc(TickDay.AddHours(12), Eastern)).ToUnixTimeMilliseconds();

        static Host()
        {
            Globals.UserDataDir = Path.Combine(Path.GetTempPath(), "NTDepthMap.Tests", Guid.NewGuid().ToString("N"));
            Globals.GeneralOptions.TimeZoneInfo = Eastern;
            Write("instruments.txt", "ES 0.25", "NQ 0.25");
            // Quote at the trade (ask side), bid side with a one-tick spread, then between a two-tick spread.
            Write(Path.Combine("db", "tick", Contract + ".txt"), Tick(100, 6010.5, 2, 6010.25, 6010.5), Tick(600, 6010.25, 1, 6010.25, 6010.5), Tick(1200, 6010.5, 3, 6010.25, 6010.75));
        }

        static string Tick(long ms, double price, long volume, double bid, double ask)
        {
            return String.Join(";", DateTimeOffset.FromUnixTimeMilliseconds(NoonMs + ms).UtcDateTime.ToString("o"), price.ToString(CultureInfo.InvariantCulture),
                volume.ToString(CultureInfo.InvariantCulture), bid.ToString(CultureInfo.InvariantCulture), ask.ToString(CultureInfo.InvariantCulture));
        }

        internal static string Write(string relative, params string[] lines)
        {
            string path = Path.Combine(Globals.UserDataDir, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, lines);
            return path;
        }

        internal static string Replay(string folder, string day) { return Path.Combine(folder, Contract, day + ".nrd"); }

        /// <summary>
        /// Connects as the viewer does, trying again while the server is not listening yet or
        /// resets a connection that reached its previous pipe.
        /// </summary>
        internal static T Connect<T>(string pipe, PipeDirection direction, Func<NamedPipeClientStream, T> talk)
        {
            for (int attempt = 0; ; attempt++)
            {
                var client = new NamedPipeClientStream(".", pipe, direction);
                try
                {
                    client.Connect(2000);
                    return talk(client);
                }
                catch (Exception) when (attempt < 40)
                {
                    client.Dispose();
                    Thread.Sleep(250);
                }
            }
        }

        internal static void WaitUntil(Func<bool> condition)
        {
            for (int i = 0; i < 100 && !condition(); i++) Thread.Sleep(50);
            Assert.True(condition());
        }
    }
}
