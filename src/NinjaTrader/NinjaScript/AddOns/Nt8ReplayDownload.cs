/*
 * Downloads one day of market replay data through NT8 without losing the day's existing replay
 * file. Acquire moves that file aside as a backup, has NT8 download the day and waits for it; Commit
 * keeps the new file and drops the backup, and Dispose without Commit removes what was downloaded
 * and puts the backup back.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using NinjaTrader.Cbi;
using NinjaTrader.Core;
using NinjaTrader.Data;

namespace NinjaTrader.NinjaScript.AddOns
{
    internal sealed class Nt8ReplayDownload : IDisposable
    {
        readonly string file, backup;
        bool committed;

        Nt8ReplayDownload(string file)
        {
            this.file = file;
            backup = file + ".backup";
        }

        /// <summary>
        /// NT8 keeps a day of replay data at db\replay\&lt;instrument&gt;\&lt;yyyyMMdd&gt;.nrd in the
        /// user data folder.
        /// </summary>
        internal static string ReplayFile(Instrument instrument, DateTime day)
        {
            return Path.Combine(Globals.UserDataDir, "db", "replay", instrument.FullName, day.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + ".nrd");
        }

        /// <summary>
        /// A failed or cancelled download is undone before the exception leaves.
        /// </summary>
        internal static Nt8ReplayDownload Acquire(Instrument instrument, DateTime day, CancellationToken token, Action<string> progress)
        {
            var download = new Nt8ReplayDownload(ReplayFile(instrument, day));
            try
            {
                if (File.Exists(download.file)) File.Move(download.file, download.backup);
                Task pending = MarketReplay.Download(instrument, day, percent =>
                    progress("Downloading market replay data… " + percent.ToString(CultureInfo.InvariantCulture) + "%"));
                Task.WaitAny(new[] { pending }, token);
                pending.GetAwaiter().GetResult();
                return download;
            }
            catch
            {
                download.Dispose();
                throw;
            }
        }

        internal void Commit()
        {
            committed = true;
            File.Delete(backup);
        }

        public void Dispose()
        {
            if (committed) return;
            if (File.Exists(file)) File.Delete(file);
            if (File.Exists(backup)) File.Move(backup, file);
        }
    }
}
