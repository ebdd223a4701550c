/*
 * Adds a Control Center menu entry that opens one shared bridge window, keeps weak references to
 * every platform window, and writes a discovery debug log to a text file. The platform calls
 * OnWindowCreated for each window, which registers it with Nt8ChartFeedRegistry and, for the
 * Control Center, inserts a menu item whose click runs ShowWindow. ShowWindow moves onto the UI
 * dispatcher and either creates the single static window or brings the existing one forward, and
 * the window's Closed event clears it again. OnWindowDestroyed unregisters windows and detaches
 * the menu item. Nt8BridgeDiscoveryLog starts a session with Reset and then appends timestamped
 * lines under one lock.
 */
#region Using declarations
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using NinjaTrader.Gui;
using NinjaTrader.Gui.NinjaScript;
using NinjaTrader.Gui.Tools;
#endregion

namespace NinjaTrader.NinjaScript.Strategies
{
    /// <summary>
    /// Empty classes that derive from the platform's strategy, market analyzer column and indicator
    /// bases and add no members.
    /// </summary>
    public class Strategy : StrategyRenderBase
    {
    }

}

namespace NinjaTrader.NinjaScript.MarketAnalyzerColumns
{
    public class MarketAnalyzerColumn : MarketAnalyzerColumnBase
    {
    }
}

namespace NinjaTrader.NinjaScript.Indicators
{
    public class Indicator : IndicatorRenderBase
    {
    }
}

namespace NinjaTrader.NinjaScript.AddOns
{
    public sealed class NTDepthMapAddOn : AddOnBase
    {
        #region Discovery
        /// <summary>
        /// Static, so every add-on instance shares at most one bridge window; null means none is
        /// open.
        /// </summary>
        private static NTDepthMapWindow window;
        /// <summary>
        /// The menu the entry was inserted into, kept so OnWindowDestroyed removes the entry from
        /// that same menu.
        /// </summary>
        private NTMenuItem host;
        /// <summary>
        /// Non-null once the entry exists, which stops a second Control Center callback from adding
        /// a duplicate.
        /// </summary>
        private NTMenuItem item;

        public static void ShowWindow()
        {
            DispatcherInvoke(() =>
            {
                if (window == null)
                {
                    window = new NTDepthMapWindow();
                    // Subscribed before Show so that closing the window always returns the static
                    // field to null and a later call builds a new one.
                    window.Closed += OnClosed;
                    window.Show();
                }
                else
                {
                    // Restores a minimized window before Activate so that it comes back into view.
                    if (window.WindowState == WindowState.Minimized)
                        window.WindowState = WindowState.Normal;
                    window.Activate();
                }
            });
        }

        private static void OnClosed(object sender, EventArgs e)
        {
            // Only the close of the currently stored window clears the field.
            if (sender == window)
            {
                window.Closed -= OnClosed;
                window = null;
            }
        }

        private static void DispatcherInvoke(Action action)
        {
            if (action == null)
                return;

            // Runs inline when no WPF application or dispatcher exists or when already on the UI
            // thread; otherwise it is queued with BeginInvoke, so ShowWindow can return before the
            // window exists.
            if (Application.Current == null || Application.Current.Dispatcher == null)
                action();
            else if (Application.Current.Dispatcher.CheckAccess())
                action();
            else
                Application.Current.Dispatcher.BeginInvoke(action);
        }

        protected override void OnWindowCreated(Window w)
        {
            base.OnWindowCreated(w);
            // Every window is registered, not only the Control Center.
            Nt8ChartFeedRegistry.TrackWindow(w);
            var cc = w as ControlCenter;
            if (cc == null)
                return;

            // Keeps a menu found earlier, else tries the "New" menu, then falls back to the tools
            // menu; with neither found, no entry is added.
            host = host ?? cc.FindFirst("ControlCenterMenuItemNew") as NTMenuItem;
            if (host == null)
                host = cc.FindFirst("toolsMenuItem") as NTMenuItem;
            if (host != null && item == null)
            {
                item = new NTMenuItem
                {
                    Header = "NT Depth Map Bridge",
                    Style = Application.Current.TryFindResource("MainMenuItem") as Style
                };
                item.Click += OpenClick;
                host.Items.Add(item);
            }
        }

        private void OpenClick(object sender, RoutedEventArgs e) { ShowWindow(); }

        protected override void OnWindowDestroyed(Window w)
        {
            Nt8ChartFeedRegistry.UntrackWindow(w);
            // Acts only when the Control Center closes and the entry is still in its menu;
            // clearing both fields lets a later Control Center receive a fresh entry.
            if (w is ControlCenter && host != null && item != null && host.Items.Contains(item))
            {
                item.Click -= OpenClick;
                host.Items.Remove(item);
                item = null;
                host = null;
            }
            base.OnWindowDestroyed(w);
        }
        #endregion

    }

    /// <summary>
    /// Holds weak references so registration does not keep closed windows alive; every access to
    /// the list happens under Sync.
    /// </summary>
    internal static class Nt8ChartFeedRegistry
    {
        private static readonly object Sync = new object();
        private static readonly List<WeakReference> Windows = new List<WeakReference>();

        internal static void TrackWindow(Window window)
        {
            if (window == null)
                return;

            lock (Sync)
            {
                // Drops collected entries, then compares by reference so a window is registered
                // once.
                PruneLocked();
                for (int i = 0; i < Windows.Count; i++)
                {
                    if (Windows[i].Target == window)
                        return;
                }

                Windows.Add(new WeakReference(window));
            }
        }

        internal static void UntrackWindow(Window window)
        {
            if (window == null)
                return;

            lock (Sync)
            {
                // Walks backward so RemoveAt does not shift unvisited entries, removing both the
                // given window and any collected ones in one pass.
                for (int i = Windows.Count - 1; i >= 0; i--)
                {
                    object target = Windows[i].Target;
                    if (target == null || target == window)
                        Windows.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Returns strong references to the live windows, newest first because the walk runs
        /// backward, and prunes collected entries on the way.
        /// </summary>
        internal static List<Window> Snapshot()
        {
            List<Window> snapshot = new List<Window>();
            lock (Sync)
            {
                for (int i = Windows.Count - 1; i >= 0; i--)
                {
                    Window window = Windows[i].Target as Window;
                    if (window == null)
                        Windows.RemoveAt(i);
                    else
                        snapshot.Add(window);
                }
            }
            return snapshot;
        }

        private static void PruneLocked()
        {
            for (int i = Windows.Count - 1; i >= 0; i--)
            {
                if (Windows[i].Target == null)
                    Windows.RemoveAt(i);
            }
        }
    }


    internal static class Nt8BridgeDiscoveryLog
    {
        private static readonly object Sync = new object();
        /// <summary>
        /// Stays false until the first Reset; timerDetails counts detailed scans allowed for the
        /// "Timer" reason in the current session.
        /// </summary>
        private static bool reset;
        private static int timerDetails;

        /// <summary>
        /// Recomputed on each access: the desktop folder, then the personal documents folder, then
        /// the user profile, with the fixed file name appended.
        /// </summary>
        internal static string PathName
        {
            get
            {
                string folder = string.Empty;
                try
                {
                    folder = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                }
                catch
                {
                    folder = string.Empty;
                }

                if (string.IsNullOrWhiteSpace(folder))
                {
                    try
                    {
                        folder = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                    }
                    catch
                    {
                        folder = string.Empty;
                    }
                }

                if (string.IsNullOrWhiteSpace(folder))
                    folder = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

                return Path.Combine(folder, "NTDepthMap_Bridge_Discovery_Debug.txt");
            }
        }

        /// <summary>
        /// Truncates the file to a fresh banner and restarts the timer-scan budget; file errors are
        /// swallowed so logging never throws.
        /// </summary>
        internal static void Reset()
        {
            lock (Sync)
            {
                reset = true;
                timerDetails = 0;
                try
                {
                    string banner =
                        "[" + DateTime.Now.ToString("HH:mm:ss.fff") + "] " +
                        "============================================================" + Environment.NewLine +
                        "[" + DateTime.Now.ToString("HH:mm:ss.fff") + "] " +
                        "NTDepthMap Bridge chart-feed discovery debug session" + Environment.NewLine +
                        "[" + DateTime.Now.ToString("HH:mm:ss.fff") + "] " +
                        "Started: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + Environment.NewLine +
                        "[" + DateTime.Now.ToString("HH:mm:ss.fff") + "] " +
                        "Log file: " + PathName + Environment.NewLine +
                        "[" + DateTime.Now.ToString("HH:mm:ss.fff") + "] " +
                        "============================================================" + Environment.NewLine;
                    File.WriteAllText(PathName, banner);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Any reason other than "Timer" (case-insensitive) always returns true; "Timer" returns
        /// true for the first three calls after a Reset, so a fourth returns false.
        /// </summary>
        internal static bool ShouldWriteDetailedScan(string reason)
        {
            if (!string.Equals(reason, "Timer", StringComparison.OrdinalIgnoreCase))
                return true;

            lock (Sync)
            {
                if (timerDetails < 3)
                {
                    timerDetails++;
                    return true;
                }
            }

            return false;
        }

        internal static void WriteLine(string text)
        {
            // When no session has started, this call starts one through Reset before writing the
            // text; lock is reentrant on the same thread, so Reset taking Sync again does not
            // deadlock.
            lock (Sync)
            {
                if (!reset)
                {
                    Reset();
                }

                WriteLineLocked(text);
            }
        }

        /// <summary>
        /// Caller must hold Sync; a null text writes an empty timestamped line and append failures
        /// are ignored.
        /// </summary>
        private static void WriteLineLocked(string text)
        {
            try
            {
                File.AppendAllText(PathName,
                    "[" + DateTime.Now.ToString("HH:mm:ss.fff") + "] " +
                    (text ?? string.Empty) + Environment.NewLine);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Never throws: null becomes "&lt;null&gt;" and an exception from ToString becomes a fixed
        /// marker.
        /// </summary>
        internal static string SafeText(object value)
        {
            if (value == null)
                return "<null>";

            try
            {
                return value.ToString();
            }
            catch
            {
                return "<ToString failed>";
            }
        }

        internal static string SafeType(object value)
        {
            if (value == null)
                return "<null>";

            try
            {
                Type type = value.GetType();
                // Falls back to the short name when FullName is blank.
                return string.IsNullOrWhiteSpace(type.FullName) ? type.Name : type.FullName;
            }
            catch
            {
                return "<type failed>";
            }
        }
    }
}
