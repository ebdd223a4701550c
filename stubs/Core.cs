/*
 * Stand-in for NinjaTrader 8 (the host, which cannot be had here): the platform's globals and the
 * host thread that instrument work is queued on.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace NinjaTrader.Core
{
    public static class Globals
    {
        /// <summary>
        /// The platform's user data folder; the program that hosts the add-on points it elsewhere.
        /// </summary>
        public static string UserDataDir { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "NinjaTrader 8");

        public static GeneralOptions GeneralOptions { get; } = new GeneralOptions();
    }

    public sealed class GeneralOptions
    {
        /// <summary>
        /// The zone the platform shows and hands out times in.
        /// </summary>
        public TimeZoneInfo TimeZoneInfo { get; set; } = TimeZoneInfo.Local;
    }

    /// <summary>
    /// Runs queued actions one at a time, in the order they were queued, on one host thread.
    /// </summary>
    public sealed class HostDispatcher
    {
        internal static readonly HostDispatcher Instruments = new HostDispatcher();
        readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();

        HostDispatcher()
        {
            new Thread(() => { foreach (Action action in queue.GetConsumingEnumerable()) action(); }) { IsBackground = true, Name = "NinjaTrader instrument thread" }.Start();
        }

        public Task InvokeAsync(Action action)
        {
            var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            queue.Add(() =>
            {
                try { action(); done.SetResult(true); }
                catch (Exception exception) { done.SetException(exception); }
            });
            return done.Task;
        }
    }
}
