/*
 * Builds a small WPF tool window that finds the instruments shown on open chart windows, lists
 * them in an editable combo box, and starts or stops `InstrumentEventRouter` for the chosen name.
 * Discovery runs on load, whenever the drop-down opens while detached, once more on a five-second
 * timer if nothing was found, and after each stop. The nested `ChartFeedDiscovery` takes the
 * windows from `Nt8ChartFeedRegistry.Snapshot`, walks each one's object graph by reflection and
 * through the visual and logical trees on that window's own dispatcher, and turns instrument
 * objects and titles into cleaned names. The window keeps the last discovered set in `chartFeeds`
 * so it rebuilds the list only when that set changes, and `UpdateStatus` locks the controls while
 * the router reports it is attached.
 */
#region Using declarations
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO.MemoryMappedFiles;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using NinjaTrader.Cbi;
using NinjaTrader.Gui;
using NinjaTrader.Gui.NinjaScript;
using NinjaTrader.Gui.Tools;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.Indicators;
#endregion

// This namespace holds AddOns in this folder and is required. Do not change it.
namespace NinjaTrader.NinjaScript.AddOns
{
	public sealed class NTDepthMapWindow : NTWindow
	{
		/// <summary>
		/// Because the tick handler counts a retry before comparing, a limit of 1 means the timer
		/// always stops on its first tick: one extra scan five seconds after arming.
		/// </summary>
		private const int AutomaticDiscoveryRetryLimit = 1;
		private static readonly SolidColorBrush ShellBackground = new SolidColorBrush(Color.FromRgb(238, 238, 238));
		private static readonly SolidColorBrush ShellText = new SolidColorBrush(Color.FromRgb(25, 25, 25));
		private static readonly SolidColorBrush MutedText = new SolidColorBrush(Color.FromRgb(95, 95, 95));
		private static readonly SolidColorBrush ComboBackground = new SolidColorBrush(Color.FromRgb(255, 255, 255));
		private static readonly SolidColorBrush ComboText = new SolidColorBrush(Color.FromRgb(0, 0, 0));
		private static readonly SolidColorBrush ComboBorder = new SolidColorBrush(Color.FromRgb(120, 120, 120));

		private readonly ComboBox instrumentBox;
		private readonly Button startButton;
		private readonly Button stopButton;
		private readonly TextBlock chartFeedStatus;
		private readonly DispatcherTimer chartFeedTimer;
		/// <summary>
		/// Single router for the window's lifetime; every start, stop, status check and the final
		/// dispose go through this instance.
		/// </summary>
		private readonly InstrumentEventRouter feed = new InstrumentEventRouter(null);
		/// <summary>
		/// Last discovered instrument set, compared case-insensitively, so "abc" and "ABC" count as
		/// one entry and the combo is rebuilt only when this set changes.
		/// </summary>
		private readonly HashSet<string> chartFeeds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		private int automaticDiscoveryRetries;
		/// <summary>
		/// Set by the first call to `Shutdown` so the work done there runs once even though both
		/// `Closing` and `Closed` call it.
		/// </summary>
		private bool shutdown;

		public NTDepthMapWindow()
		{
			Caption = "NTDepthMap Bridge";
			Width = 500;
			Height = 285;
			MinWidth = 455;
			MinHeight = 250;
			Background = ShellBackground;
			Foreground = ShellText;

			Grid root = new Grid { Margin = new Thickness(14) };
			root.Background = ShellBackground;
			root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
			root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
			root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
			root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
			root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

			TextBlock title = new TextBlock();
			title.Text = "NTDepthMap data bridge only";
			title.FontSize = 17;
			title.FontWeight = FontWeights.SemiBold;
			title.Foreground = ShellText;
			title.Margin = new Thickness(0, 0, 0, 10);
			Grid.SetRow(title, 0);
			root.Children.Add(title);

			StackPanel feedRow = new StackPanel();
			feedRow.Orientation = Orientation.Horizontal;
			feedRow.Margin = new Thickness(0, 0, 0, 8);

			TextBlock label = new TextBlock();
			label.Text = "Chart feed";
			label.Foreground = ShellText;
			label.VerticalAlignment = VerticalAlignment.Center;
			label.Margin = new Thickness(0, 0, 8, 0);
			feedRow.Children.Add(label);

			instrumentBox = new ComboBox();
			instrumentBox.Width = 190;
			instrumentBox.Height = 26;
			instrumentBox.IsEditable = true;
			instrumentBox.IsTextSearchEnabled = true;
			// The combo starts with "MNQ" typed in and listed, the same default that `StartBridge`
			// and an empty discovery fall back to.
			instrumentBox.Text = "MNQ";
			instrumentBox.Foreground = ComboText;
			instrumentBox.Background = ComboBackground;
			instrumentBox.BorderBrush = ComboBorder;
			// Item style and resource overrides together force dark text on a white background in
			// both the drop-down items and the template's brushes.
			instrumentBox.ItemContainerStyle = CreateReadableComboBoxItemStyle();
			instrumentBox.Margin = new Thickness(0, 0, 10, 0);
			ApplyReadableComboResources(instrumentBox);
			instrumentBox.Items.Add("MNQ");
			instrumentBox.Loaded += InstrumentBoxLoaded;
			instrumentBox.DropDownOpened += InstrumentBoxDropDownOpened;
			instrumentBox.SelectionChanged += InstrumentBoxSelectionChanged;
			feedRow.Children.Add(instrumentBox);

			startButton = new Button();
			startButton.Content = "Start Bridge";
			startButton.Height = 26;
			startButton.MinWidth = 95;
			startButton.Margin = new Thickness(0, 0, 6, 0);
			startButton.Click += StartClick;
			feedRow.Children.Add(startButton);

			stopButton = new Button();
			stopButton.Content = "Stop";
			stopButton.Height = 26;
			stopButton.MinWidth = 70;
			stopButton.IsEnabled = false;
			stopButton.Click += StopClick;
			feedRow.Children.Add(stopButton);

			Grid.SetRow(feedRow, 1);
			root.Children.Add(feedRow);

			chartFeedStatus = new TextBlock();
			chartFeedStatus.Foreground = MutedText;
			chartFeedStatus.TextWrapping = TextWrapping.Wrap;
			chartFeedStatus.Margin = new Thickness(0, 0, 0, 10);
			chartFeedStatus.Text = "Open a chart to populate this list from active NT8 chart instruments. You can still type an instrument manually.";
			Grid.SetRow(chartFeedStatus, 2);
			root.Children.Add(chartFeedStatus);

			TextBlock note = new TextBlock();
			note.Foreground = MutedText;
			note.TextWrapping = TextWrapping.Wrap;
			// Row 3 is left empty; the star-sized row 4 takes the remaining height for this note.
			note.Text = "This lightweight AddOn subscribes to the selected NT8 chart feed and publishes normalized RawEventRecord messages over the local named pipe. It does not render charts, build tiles, or write archive files.";
			Grid.SetRow(note, 4);
			root.Children.Add(note);

			chartFeedTimer = new DispatcherTimer();
			chartFeedTimer.Interval = TimeSpan.FromSeconds(5);
			// The timer is created stopped; only `ArmAutomaticDiscoveryRetryIfNeeded` starts it.
			chartFeedTimer.Tick += ChartFeedTimerTick;

			Content = root;
			Loaded += WindowLoaded;
			Closing += OnClosing;
			Closed += WindowClosed;
		}

		private void WindowLoaded(object sender, RoutedEventArgs e)
		{
			// Resets the discovery log before the first scan so each opening of the window begins
			// a fresh log.
			Nt8BridgeDiscoveryLog.Reset();
			Nt8BridgeDiscoveryLog.WriteLine("Bridge window loaded. Open charts should be listed below if NT8 exposes them to the AddOn.");
			RefreshChartFeedInputs("WindowLoaded");
			ArmAutomaticDiscoveryRetryIfNeeded();
			UpdateStatus();
			// Runs last because the editable text box exists only once the template has been
			// applied to the loaded combo.
			ApplyReadableEditableTextBox();
		}

		private void WindowClosed(object sender, EventArgs e)
		{
			Shutdown("closed");
		}

		private void InstrumentBoxLoaded(object sender, RoutedEventArgs e)
		{
			ApplyReadableEditableTextBox();
		}

		private void InstrumentBoxDropDownOpened(object sender, EventArgs e)
		{
			ApplyReadableEditableTextBox();
			// Rescans only while detached; when attached the combo is disabled and its list must
			// not change under the running bridge.
			if (!feed.IsAttached)
			{
				RefreshChartFeedInputs("DropDownOpened");
			}
		}

		private void InstrumentBoxSelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			ApplyReadableEditableTextBox();
		}

		private void StartClick(object sender, RoutedEventArgs e)
		{
			StartBridge();
		}

		private void StopClick(object sender, RoutedEventArgs e)
		{
			StopBridge("manual");
		}

		private void ChartFeedTimerTick(object sender, EventArgs e)
		{
			// A bridge started between ticks makes the retry pointless, so the timer stops without
			// scanning.
			if (feed.IsAttached)
			{
				chartFeedTimer.Stop();
				return;
			}
			automaticDiscoveryRetries++;
			RefreshChartFeedInputs("Timer");
			// Stops either when at least one chart feed is known or once the retry budget is used
			// up; with the limit of 1 this happens on the first tick.
			if (chartFeeds.Count > 0 || automaticDiscoveryRetries >= AutomaticDiscoveryRetryLimit)
			{
				chartFeedTimer.Stop();
			}
		}

		private void StartBridge()
		{
			// Name resolution order: selected list item, then typed text, then a fresh discovery
			// scan, and finally the literal "MNQ".
			string name = SelectedInstrumentText();
			if (string.IsNullOrWhiteSpace(name))
			{
				RefreshChartFeedInputs("StartBridge-empty");
				name = SelectedInstrumentText();
			}
			if (string.IsNullOrWhiteSpace(name))
			{
				name = "MNQ";
			}
			// On failure the timer is left as it was, so a pending discovery retry can still fill
			// the list; on success it is stopped because the list is frozen while attached.
			if (!feed.Start(name))
			{
				MessageBox.Show("Unable to attach to instrument: " + name, "NTDepthMap Bridge", MessageBoxButton.OK, MessageBoxImage.Warning);
			}
			else
			{
				chartFeedTimer.Stop();
			}
			UpdateStatus();
		}

		private string SelectedInstrumentText()
		{
			// A chosen list item wins over the text; when nothing is selected, for example after
			// the user types a name, the trimmed editable text is used, with null treated as
			// empty.
			string selected = instrumentBox.SelectedItem as string;
			if (!string.IsNullOrWhiteSpace(selected))
			{
				return selected.Trim();
			}
			return (instrumentBox.Text ?? string.Empty).Trim();
		}

		private void StopBridge(string reason)
		{
			// Stops the router first so that `IsAttached` is false during the refresh below,
			// letting the list and status text update again.
			feed.Stop();
			RefreshChartFeedInputs("StopBridge:" + reason);
			ArmAutomaticDiscoveryRetryIfNeeded();
			UpdateStatus();
		}

		private void ArmAutomaticDiscoveryRetryIfNeeded()
		{
			// Always restarts the retry cycle from zero, then arms the timer only when detached
			// and no feed was found.
			chartFeedTimer.Stop();
			automaticDiscoveryRetries = 0;
			if (!feed.IsAttached && chartFeeds.Count == 0)
			{
				chartFeedTimer.Start();
			}
		}

		private void OnClosing(object sender, CancelEventArgs e)
		{
			Shutdown("closing");
		}

		private void Shutdown(string reason)
		{
			if (shutdown)
			{
				return;
			}
			shutdown = true;
			// Stops the timer and removes every handler attached in the constructor before
			// disposing the router, so no tick or click can reach the disposed feed.
			if (chartFeedTimer != null)
			{
				chartFeedTimer.Stop();
				chartFeedTimer.Tick -= ChartFeedTimerTick;
			}
			instrumentBox.Loaded -= InstrumentBoxLoaded;
			instrumentBox.DropDownOpened -= InstrumentBoxDropDownOpened;
			instrumentBox.SelectionChanged -= InstrumentBoxSelectionChanged;
			startButton.Click -= StartClick;
			stopButton.Click -= StopClick;
			feed.Dispose();
		}

		private void UpdateStatus()
		{
			bool attached = feed.IsAttached;
			startButton.IsEnabled = !attached;
			stopButton.IsEnabled = attached;
			// While attached the combo, Start button and discovery status are locked; the status
			// text is replaced here only in that state, and otherwise keeps whatever
			// `UpdateChartFeedStatus` last wrote.
			instrumentBox.IsEnabled = !attached;
			if (attached)
			{
				chartFeedStatus.Text = "Bridge is publishing: " + feed.InstrumentName;
			}
			ApplyReadableEditableTextBox();
		}

		private void RefreshChartFeedInputs()
		{
			RefreshChartFeedInputs("unspecified");
		}

		private void RefreshChartFeedInputs(string reason)
		{
			// The log decides from the reason whether this scan writes per-object detail; the
			// summary lines below are always written.
			bool detailed = Nt8BridgeDiscoveryLog.ShouldWriteDetailedScan(reason);
			Nt8BridgeDiscoveryLog.WriteLine("RefreshChartFeedInputs reason=" + reason + " detailed=" + detailed.ToString(CultureInfo.InvariantCulture));
			List<string> discovered = ChartFeedDiscovery.DiscoverOpenChartInstrumentNames(reason, detailed);
			Nt8BridgeDiscoveryLog.WriteLine("Discovered instruments: " + (discovered.Count == 0 ? "<none>" : string.Join(", ", discovered.ToArray())));
			// The set counts as changed when the sizes differ or any discovered name is missing
			// from `chartFeeds`; equal sizes with all names present leave the list and the user's
			// selection untouched.
			bool changed = discovered.Count != chartFeeds.Count;
			if (!changed)
			{
				for (int i = 0; i < discovered.Count; i++)
				{
					if (!chartFeeds.Contains(discovered[i]))
					{
						changed = true;
						break;
					}
				}
			}
			if (!changed)
			{
				UpdateChartFeedStatus(discovered.Count);
				ApplyReadableEditableTextBox();
				return;
			}

			// Captured before the list is cleared, because clearing `Items` also clears the
			// selection this reads.
			string previous = SelectedInstrumentText();
			chartFeeds.Clear();
			instrumentBox.Items.Clear();
			for (int i = 0; i < discovered.Count; i++)
			{
				string item = discovered[i];
				// Blank names are skipped and repeats that differ only in case are added once, so
				// combo items and `chartFeeds` stay in step.
				if (!string.IsNullOrWhiteSpace(item) && !chartFeeds.Contains(item))
				{
					chartFeeds.Add(item);
					instrumentBox.Items.Add(item);
				}
			}
			// With nothing discovered the list holds only "MNQ", and any name the user had typed
			// is put back as the text.
			if (instrumentBox.Items.Count == 0)
			{
				instrumentBox.Items.Add("MNQ");
				instrumentBox.Text = string.IsNullOrWhiteSpace(previous) ? "MNQ" : previous;
			}
			else
			{
				// Restoring the selection: a previous name matching a discovered item is
				// reselected; an empty or default "MNQ" previous selects the first item, so ["ABC
				// Z9"] with "MNQ" selects "ABC Z9"; any other typed name such as "XYZ" stays as
				// text.
				int selectedIndex = -1;
				if (!string.IsNullOrWhiteSpace(previous))
				{
					for (int i = 0; i < instrumentBox.Items.Count; i++)
					{
						if (string.Equals(instrumentBox.Items[i] as string, previous, StringComparison.OrdinalIgnoreCase))
						{
							selectedIndex = i;
							break;
						}
					}
				}
				if (selectedIndex >= 0)
				{
					instrumentBox.SelectedIndex = selectedIndex;
				}
				else if (string.IsNullOrWhiteSpace(previous) || string.Equals(previous, "MNQ", StringComparison.OrdinalIgnoreCase))
				{
					instrumentBox.SelectedIndex = 0;
				}
				else
				{
					instrumentBox.Text = previous;
				}
			}
			UpdateChartFeedStatus(discovered.Count);
			ApplyReadableEditableTextBox();
		}

		private void UpdateChartFeedStatus(int count)
		{
			// While attached the status line shows the publishing instrument set by `UpdateStatus`
			// and must not be overwritten by discovery counts.
			if (feed.IsAttached)
			{
				return;
			}
			if (count <= 0)
			{
				chartFeedStatus.Text = "No open chart instruments detected yet. Open an NT8 chart, or type an instrument manually. Debug log: Desktop\\NTDepthMap_Bridge_Discovery_Debug.txt";
			}
			else if (count == 1)
			{
				chartFeedStatus.Text = "Detected 1 open chart feed. Open the list to refresh it after chart changes. Debug log: Desktop\\NTDepthMap_Bridge_Discovery_Debug.txt";
			}
			else
			{
				chartFeedStatus.Text = "Detected " + count.ToString(CultureInfo.InvariantCulture) + " open chart feeds. Open the list to refresh it after chart changes. Debug log: Desktop\\NTDepthMap_Bridge_Discovery_Debug.txt";
			}
		}

		private void ApplyReadableEditableTextBox()
		{
			if (instrumentBox == null)
			{
				return;
			}
			try
			{
				// Before load the template has not been applied, so its parts cannot be found yet;
				// the later Loaded handlers call this again.
				if (!instrumentBox.IsLoaded)
				{
					return;
				}
				instrumentBox.ApplyTemplate();
				// "PART_EditableTextBox" is the named text box inside the standard WPF ComboBox
				// template; a custom template without it makes this a no-op.
				TextBox editable = instrumentBox.Template.FindName("PART_EditableTextBox", instrumentBox) as TextBox;
				if (editable == null)
				{
					return;
				}
				editable.Foreground = ComboText;
				editable.Background = ComboBackground;
				editable.BorderBrush = Brushes.Transparent;
				editable.CaretBrush = ComboText;
				editable.SelectionBrush = new SolidColorBrush(Color.FromRgb(51, 153, 255));
				editable.SelectionTextBrush = Brushes.White;
			}
			catch
			{
			}
		}

		private static void ApplyReadableComboResources(ComboBox box)
		{
			SolidColorBrush selection = new SolidColorBrush(Color.FromRgb(51, 153, 255));
			// Overriding the system brush keys in the combo's own resources makes template parts
			// that look up these keys resolve to the fixed colours instead of the theme's.
			box.Resources[SystemColors.WindowBrushKey] = ComboBackground;
			box.Resources[SystemColors.ControlBrushKey] = ComboBackground;
			box.Resources[SystemColors.ControlTextBrushKey] = ComboText;
			box.Resources[SystemColors.WindowTextBrushKey] = ComboText;
			box.Resources[SystemColors.HighlightBrushKey] = selection;
			box.Resources[SystemColors.HighlightTextBrushKey] = Brushes.White;
			box.Resources[SystemColors.InactiveSelectionHighlightBrushKey] = selection;
			box.Resources[SystemColors.InactiveSelectionHighlightTextBrushKey] = Brushes.White;
		}

		private static Style CreateReadableComboBoxItemStyle()
		{
			Style style = new Style(typeof(ComboBoxItem));
			style.Setters.Add(new Setter(Control.ForegroundProperty, ComboText));
			style.Setters.Add(new Setter(Control.BackgroundProperty, ComboBackground));
			style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(6, 3, 6, 3)));
			return style;
		}

		private static class ChartFeedDiscovery
		{
			/// <summary>
			/// Compares by identity and uses the runtime identity hash, so objects that override
			/// `Equals` or `GetHashCode` cannot collide or be skipped in the visited set, and
			/// cycles in the graph are cut.
			/// </summary>
			private sealed class ReferenceComparer : IEqualityComparer<object>
			{
				internal static readonly ReferenceComparer Instance = new ReferenceComparer();

				public new bool Equals(object x, object y)
				{
					return Object.ReferenceEquals(x, y);
				}

				public int GetHashCode(object obj)
				{
					return RuntimeHelpers.GetHashCode(obj);
				}
			}

			/// <summary>
			/// Depth limit for the recursive graph walk; objects deeper than 12 steps from a window
			/// are ignored.
			/// </summary>
			private const int MaxDepth = 12;
			/// <summary>
			/// Cap on items taken from any one collection or logical child list, so a bar series
			/// with thousands of entries cannot stall the scan.
			/// </summary>
			private const int MaxEnumerableItems = 128;
			private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
			/// <summary>
			/// Property names read by reflection on each visited object; any of them that exists on
			/// a type, public or not, is followed as a child.
			/// </summary>
			private static readonly string[] ProbeProperties = new string[]
			{
				"Instrument", "Instruments", "SelectedInstrument", "MasterInstrument",
				"ActiveChartControl", "ChartControl", "ChartControls", "ChartBars", "ChartBarsArray", "Bars", "BarsArray", "BarsSeries", "PrimaryBars", "BarsRequest",
				"DataSeries", "Series", "Input", "ChartTab", "SelectedChartTab", "ChartTabs", "Tabs", "TabControl", "SelectedItem",
				"SelectedContent", "Items", "Content", "DataContext", "Title", "Header"
			};
			/// <summary>
			/// Properties read from an instrument-like object, together with its `ToString`, to
			/// form the name candidates that `BestInstrumentName` scores.
			/// </summary>
			private static readonly string[] InstrumentNameProperties = new string[]
			{
				"FullName", "DisplayName", "InstrumentName", "Name"
			};

			internal static List<string> DiscoverOpenChartInstrumentNames(string reason, bool detailed)
			{
				// Case-insensitive collector shared by every window scanned in this call, so the
				// same instrument found in several windows is kept once.
				HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
				if (detailed)
				{
					Nt8BridgeDiscoveryLog.WriteLine("--- Begin discovery scan: " + reason + " ---");
				}
				try
				{
					List<Window> windows = Nt8ChartFeedRegistry.Snapshot();
					if (detailed)
					{
						Nt8BridgeDiscoveryLog.WriteLine("Tracked NT8 windows: " + windows.Count.ToString(CultureInfo.InvariantCulture));
					}
					if (detailed)
					{
						Nt8BridgeDiscoveryLog.WriteLine("Discovery now marshals each NT8 window scan onto that window's owning Dispatcher.");
					}
					for (int i = 0; i < windows.Count; i++)
					{
						Window window = windows[i];
						string label = "tracked[" + i.ToString(CultureInfo.InvariantCulture) + "]";
						// Each window gets its own visited set further down, so an object reached
						// from two windows is scanned from both.
						DiscoverFromWindow(window, label, names, detailed);
					}
				}
				catch (Exception ex)
				{
					// A failure taking the snapshot is logged and the names gathered so far are
					// still returned.
					Nt8BridgeDiscoveryLog.WriteLine("Discovery outer exception: " + ex.GetType().FullName + ": " + ex.Message);
				}
				// Drops plain roots already covered by a contract with expiry, then sorts
				// case-insensitively for a stable list order.
				List<string> result = RemoveRootOnlyDuplicates(names);
				result.Sort(StringComparer.OrdinalIgnoreCase);
				if (detailed)
				{
					Nt8BridgeDiscoveryLog.WriteLine("--- End discovery scan. Raw candidates=" + names.Count.ToString(CultureInfo.InvariantCulture) + " final=" + result.Count.ToString(CultureInfo.InvariantCulture) + " ---");
				}
				return result;
			}

			private static void DiscoverFromWindow(Window window, string label, HashSet<string> names, bool detailed)
			{
				if (window == null)
				{
					if (detailed)
					{
						Nt8BridgeDiscoveryLog.WriteLine(label + " window=<null>");
					}
					return;
				}
				Dispatcher dispatcher = null;
				try
				{
					dispatcher = window.Dispatcher;
				}
				catch (Exception ex)
				{
					Nt8BridgeDiscoveryLog.WriteLine(label + " dispatcher read exception: " + ex.GetType().FullName + ": " + ex.Message);
				}
				// Windows on this thread, or whose dispatcher could not be read, are scanned
				// directly; others are run through their own dispatcher, since WPF objects may
				// only be touched on their owning thread.
				if (dispatcher == null || dispatcher.CheckAccess())
				{
					DiscoverFromWindowOnOwnerThread(window, label, names, detailed);
					return;
				}
				try
				{
					// `Invoke` is synchronous at the highest priority, so the calling thread waits
					// and the shared `names` set is only written by one thread at a time.
					dispatcher.Invoke(delegate
					{
						DiscoverFromWindowOnOwnerThread(window, label, names, detailed);
					}, DispatcherPriority.Send);
				}
				catch (Exception ex)
				{
					Nt8BridgeDiscoveryLog.WriteLine(label + " dispatcher invoke exception: " + ex.GetType().FullName + ": " + ex.Message);
				}
			}

			private static void DiscoverFromWindowOnOwnerThread(Window window, string label, HashSet<string> names, bool detailed)
			{
				try
				{
					if (detailed)
					{
						LogWindow(label, window);
					}
				}
				catch (Exception ex)
				{
					Nt8BridgeDiscoveryLog.WriteLine(label + " log exception: " + ex.GetType().FullName + ": " + ex.Message);
				}
				// Any error deciding whether the window is a chart treats it as not a chart, so
				// that window is skipped rather than aborting the whole scan.
				bool chartLike = false;
				try
				{
					chartLike = ShouldScanWindow(window);
				}
				catch (Exception ex)
				{
					Nt8BridgeDiscoveryLog.WriteLine(label + " ShouldScanWindow exception: " + ex.GetType().FullName + ": " + ex.Message);
					chartLike = false;
				}
				if (!chartLike)
				{
					if (detailed)
					{
						Nt8BridgeDiscoveryLog.WriteLine(label + " skip non-chart window");
					}
					return;
				}
				try
				{
					if (detailed)
					{
						Nt8BridgeDiscoveryLog.WriteLine(label + " scanning chart window on dispatcher=" + Nt8BridgeDiscoveryLog.SafeText(window.Dispatcher));
					}
					// Fresh reference-identity visited set for this window's walk.
					HashSet<object> visited = new HashSet<object>(ReferenceComparer.Instance);
					ScanChartWindow(window, names, visited, detailed);
				}
				catch (Exception ex)
				{
					Nt8BridgeDiscoveryLog.WriteLine(label + " scan exception: " + ex.GetType().FullName + ": " + ex.Message);
				}
			}

			private static void ScanChartWindow(Window window, HashSet<string> names, HashSet<object> visited, bool detailed)
			{
				if (window == null)
				{
					return;
				}
				// The window title is tried as text first; for example "Chart - ABC Z9" yields
				// "ABC Z9" through the expiry path, while "Chart - ABC" yields nothing because the
				// spaces fail the root test.
				AddInstrumentTextCandidate(SafeWindowTitle(window), names, detailed);
				object content = null;
				try { content = window.Content; }
				catch { }
				// The window is visited first and its content second; content already reached
				// through the window's trees is skipped by the visited set.
				VisitObject(window, names, visited, 0, detailed);
				if (content != null)
				{
					VisitObject(content, names, visited, 0, detailed);
				}
			}

			private static bool ShouldScanWindow(Window window)
			{
				if (window == null)
				{
					return false;
				}
				string typeText = Nt8BridgeDiscoveryLog.SafeType(window);
				string titleText = SafeWindowTitle(window);
				string contentText = "";
				try { contentText = Nt8BridgeDiscoveryLog.SafeType(window.Content); } catch { }
				// A window qualifies when its type name, title or content type contains "Chart" in
				// any case; the full namespace check is a narrower form of the same test.
				return IsChartTypeOrTitle(typeText) || IsChartTypeOrTitle(titleText) || IsChartTypeOrTitle(contentText);
			}

			private static bool IsChartTypeOrTitle(string text)
			{
				if (string.IsNullOrWhiteSpace(text))
				{
					return false;
				}
				return text.IndexOf("NinjaTrader.Gui.Chart", StringComparison.OrdinalIgnoreCase) >= 0 || text.IndexOf("Chart", StringComparison.OrdinalIgnoreCase) >= 0;
			}

			private static string SafeWindowTitle(Window window)
			{
				if (window == null)
				{
					return string.Empty;
				}
				try { return window.Title ?? string.Empty; }
				catch { return string.Empty; }
			}

			private static void LogWindow(string prefix, Window window)
			{
				if (window == null)
				{
					Nt8BridgeDiscoveryLog.WriteLine(prefix + " window=<null>");
					return;
				}
				string title = string.Empty;
				// Reading the title and the content type is guarded separately so the log line is
				// still written, with a placeholder, when either read fails.
				try { title = window.Title ?? string.Empty; } catch { title = "<title failed>"; }
				string contentType = "<null>";
				try { contentType = Nt8BridgeDiscoveryLog.SafeType(window.Content); } catch { }
				Nt8BridgeDiscoveryLog.WriteLine(prefix + " type=" + Nt8BridgeDiscoveryLog.SafeType(window) + " title=\"" + title + "\" contentType=" + contentType + " loaded=" + window.IsLoaded.ToString(CultureInfo.InvariantCulture));
			}

			private static void VisitObject(object value, HashSet<string> names, HashSet<object> visited, int depth, bool detailed)
			{
				// Recursion stops past `MaxDepth`; callers pass depth + 1 for every step into a
				// child.
				if (value == null || depth > MaxDepth)
				{
					return;
				}
				// Strings are too common in WPF graphs and can exhaust the
				// discovery scan before NT8 reaches chart/bar objects.
				if (value is string)
				{
					return;
				}
				// Marking before the children are visited stops cycles such as a child whose
				// `DataContext` or `Content` points back at an ancestor.
				if (visited.Contains(value))
				{
					return;
				}
				visited.Add(value);

				AddInstrumentObject(value, names, detailed);
				bool chartLike = LooksLikeChartObject(value);
				if (detailed && chartLike)
				{
					Nt8BridgeDiscoveryLog.WriteLine("Chart-like object depth=" + depth.ToString(CultureInfo.InvariantCulture) + " type=" + Nt8BridgeDiscoveryLog.SafeType(value));
				}

				for (int i = 0; i < ProbeProperties.Length; i++)
				{
					object child = ReadProperty(value, ProbeProperties[i]);
					if (child == null)
					{
						continue;
					}
					// Instrument properties are also offered directly as instruments so their
					// names are collected even when the child object itself was already visited.
					if (string.Equals(ProbeProperties[i], "Instrument", StringComparison.OrdinalIgnoreCase)
						|| string.Equals(ProbeProperties[i], "SelectedInstrument", StringComparison.OrdinalIgnoreCase)
						|| string.Equals(ProbeProperties[i], "MasterInstrument", StringComparison.OrdinalIgnoreCase))
					{
						AddInstrumentObject(child, names, detailed);
					}
					VisitChild(child, names, visited, depth + 1, chartLike, detailed);
				}

				DependencyObject dependencyObject = value as DependencyObject;
				if (dependencyObject != null)
				{
					VisitVisualChildren(dependencyObject, names, visited, depth + 1, detailed);
					VisitLogicalChildren(dependencyObject, names, visited, depth + 1, detailed);
				}
				// Only chart-like objects are enumerated themselves, capped at
				// `MaxEnumerableItems`, so arbitrary collections elsewhere in the graph are not
				// walked.
				if (chartLike)
				{
					VisitEnumerable(value, names, visited, depth + 1, detailed);
				}
			}

			private static void VisitChild(object value, HashSet<string> names, HashSet<object> visited, int depth, bool parentChartLike, bool detailed)
			{
				if (value == null || depth > MaxDepth)
				{
					return;
				}
				// Strings are used as name text only when their parent is chart-like, so titles or
				// headers of unrelated controls are not turned into instruments.
				string text = value as string;
				if (text != null)
				{
					if (parentChartLike)
					{
						AddInstrumentTextCandidate(text, names, detailed);
					}
					return;
				}
				// Collections are expanded only under a chart-like parent, and without a depth
				// increase since `VisitEnumerable` passes this depth to each item.
				if (parentChartLike && value is IEnumerable)
				{
					VisitEnumerable(value, names, visited, depth, detailed);
					return;
				}

				// Objects that are neither chart, bars nor instrument types, nor WPF dependency
				// objects, are not walked at all; this keeps the reflection walk inside UI and
				// chart structures.
				if (parentChartLike || LooksLikeChartObject(value) || LooksLikeBarsObject(value) || LooksLikeInstrumentObject(value))
				{
					VisitObject(value, names, visited, depth, detailed);
				}
				else if (value is DependencyObject)
				{
					VisitObject(value, names, visited, depth, detailed);
				}
			}

			private static void VisitVisualChildren(DependencyObject parent, HashSet<string> names, HashSet<object> visited, int depth, bool detailed)
			{
				if (depth > MaxDepth)
				{
					return;
				}
				int count = 0;
				try
				{
					// Children that throw while being read are skipped; an error counting them
					// ends the visual walk for this parent.
					count = VisualTreeHelper.GetChildrenCount(parent);
				}
				catch
				{
					return;
				}
				for (int i = 0; i < count; i++)
				{
					DependencyObject child = null;
					try
					{
						child = VisualTreeHelper.GetChild(parent, i);
					}
					catch
					{
						child = null;
					}
					if (child != null)
					{
						VisitObject(child, names, visited, depth, detailed);
					}
				}
			}

			private static void VisitLogicalChildren(DependencyObject parent, HashSet<string> names, HashSet<object> visited, int depth, bool detailed)
			{
				if (depth > MaxDepth)
				{
					return;
				}
				IEnumerable children = null;
				try
				{
					children = LogicalTreeHelper.GetChildren(parent);
				}
				catch
				{
					children = null;
				}
				if (children == null)
				{
					return;
				}
				int count = 0;
				foreach (object child in children)
				{
					// Stops after 128 logical children of one parent, matching the enumerable cap.
					if (++count > MaxEnumerableItems)
					{
						return;
					}
					VisitObject(child, names, visited, depth, detailed);
				}
			}

			private static void VisitEnumerable(object value, HashSet<string> names, HashSet<object> visited, int depth, bool detailed)
			{
				if (value == null || depth > MaxDepth || value is string)
				{
					return;
				}
				IEnumerable enumerable = value as IEnumerable;
				if (enumerable == null)
				{
					return;
				}
				int count = 0;
				try
				{
					// Stops after 128 items; an exception from the enumerator abandons the rest of
					// the collection but keeps anything already added.
					foreach (object child in enumerable)
					{
						if (++count > MaxEnumerableItems)
						{
							break;
						}
						VisitObject(child, names, visited, depth, detailed);
					}
				}
				catch
				{
				}
			}

			private static void AddInstrumentObject(object value, HashSet<string> names, bool detailed)
			{
				if (value == null)
				{
					return;
				}
				string text = value as string;
				if (text != null)
				{
					AddInstrumentTextCandidate(text, names, detailed);
					return;
				}
				// Anything that is not an instrument-like type contributes no names here, though
				// its properties may still be followed by the caller.
				if (!LooksLikeInstrumentObject(value))
				{
					return;
				}
				List<string> candidates = new List<string>();
				for (int i = 0; i < InstrumentNameProperties.Length; i++)
				{
					string candidate = ReadProperty(value, InstrumentNameProperties[i]) as string;
					if (!string.IsNullOrWhiteSpace(candidate))
					{
						candidates.Add(candidate.Trim());
					}
				}
				try
				{
					// `ToString` is added as one more candidate; a type name with dots and no
					// spaces is later rejected by `IsUsableInstrumentName`.
					string toString = value.ToString();
					if (!string.IsNullOrWhiteSpace(toString))
					{
						candidates.Add(toString.Trim());
					}
				}
				catch
				{
				}
				AddInstrumentName(BestInstrumentName(candidates), names, detailed, "instrument-object:" + Nt8BridgeDiscoveryLog.SafeType(value) + " candidates=" + string.Join(" | ", candidates.ToArray()));
			}

			/// <summary>
			/// Scoring: an expiry adds 100, a space 10, a dash 8, plus the length capped at 20; the
			/// first highest score wins. For example "ABC Z9" scores 100+10+6 = 116, beating "ABC"
			/// at 3. No usable candidate returns null.
			/// </summary>
			private static string BestInstrumentName(List<string> candidates)
			{
				string best = null;
				int bestScore = -1;
				for (int i = 0; i < candidates.Count; i++)
				{
					string cleaned = CleanInstrumentName(candidates[i]);
					if (!IsUsableInstrumentName(cleaned))
					{
						continue;
					}
					int score = 0;
					if (HasContractExpiry(cleaned))
					{
						score += 100;
					}
					if (cleaned.IndexOf(' ') >= 0)
					{
						score += 10;
					}
					if (cleaned.IndexOf('-') >= 0)
					{
						score += 8;
					}
					score += Math.Min(cleaned.Length, 20);
					if (score > bestScore)
					{
						bestScore = score;
						best = cleaned;
					}
				}
				return best;
			}

			/// <summary>
			/// Text with an expiry is reduced to its contract part; text without one is accepted
			/// only when it looks like a bare root symbol.
			/// </summary>
			private static void AddInstrumentTextCandidate(string text, HashSet<string> names, bool detailed)
			{
				string cleaned = CleanInstrumentName(text);
				if (string.IsNullOrWhiteSpace(cleaned))
				{
					return;
				}
				if (HasContractExpiry(cleaned))
				{
					AddInstrumentName(ExtractContractName(cleaned), names, detailed, "text-expiry:" + cleaned);
				}
				else if (IsLikelyRootInstrument(cleaned))
				{
					AddInstrumentName(cleaned, names, detailed, "text-root:" + cleaned);
				}
			}

			private static string ExtractContractName(string text)
			{
				string cleaned = CleanInstrumentName(text);
				// Tries three forms in order: numeric expiry after a space, with a separating
				// space turned into '-'; a month abbreviation, upper-cased and joined to the year;
				// then a single month-code letter plus digits. "Chart - ABC Z9" matches only the
				// last and becomes "ABC Z9".
				Match spaceExpiry = Regex.Match(cleaned, @"\b([A-Z0-9]{1,8})\s+(\d{1,2}[-/ ]\d{2,4})\b", RegexOptions.IgnoreCase);
				if (spaceExpiry.Success)
				{
					return CleanInstrumentName(spaceExpiry.Groups[1].Value + " " + spaceExpiry.Groups[2].Value.Replace(' ', '-'));
				}
				Match monthExpiry = Regex.Match(cleaned, @"\b([A-Z0-9]{1,8})\s+(JAN|FEB|MAR|APR|MAY|JUN|JUL|AUG|SEP|SEPT|OCT|NOV|DEC)\s*(\d{2,4})\b", RegexOptions.IgnoreCase);
				if (monthExpiry.Success)
				{
					return CleanInstrumentName(monthExpiry.Groups[1].Value + " " + monthExpiry.Groups[2].Value.ToUpperInvariant() + monthExpiry.Groups[3].Value);
				}
				Match codedExpiry = Regex.Match(cleaned, @"\b([A-Z0-9]{1,8})\s*([FGHJKMNQUVXZ])\s*(\d{1,4})\b", RegexOptions.IgnoreCase);
				if (codedExpiry.Success)
				{
					return CleanInstrumentName(codedExpiry.Groups[1].Value + " " + codedExpiry.Groups[2].Value.ToUpperInvariant() + codedExpiry.Groups[3].Value);
				}
				// No form matched, so the cleaned text is returned whole.
				return cleaned;
			}

			/// <summary>
			/// Splits names into those with and without an expiry, drops each plain name that is
			/// the root of some contract, then appends the contracts. For {"ABC", "ABC Z9"} the
			/// result is ["ABC Z9"]; a root with no contract stays.
			/// </summary>
			private static List<string> RemoveRootOnlyDuplicates(HashSet<string> names)
			{
				List<string> expiryNames = new List<string>();
				List<string> plainNames = new List<string>();
				foreach (string name in names)
				{
					if (HasContractExpiry(name))
					{
						expiryNames.Add(name);
					}
					else
					{
						plainNames.Add(name);
					}
				}
				// Iterates backwards so `RemoveAt` does not shift the entries still to be checked.
				for (int i = plainNames.Count - 1; i >= 0; i--)
				{
					string plain = plainNames[i];
					for (int j = 0; j < expiryNames.Count; j++)
					{
						if (SameRoot(plain, expiryNames[j]))
						{
							plainNames.RemoveAt(i);
							break;
						}
					}
				}
				plainNames.AddRange(expiryNames);
				return plainNames;
			}

			private static bool SameRoot(string root, string contract)
			{
				root = CleanInstrumentName(root).ToUpperInvariant();
				contract = CleanInstrumentName(contract).ToUpperInvariant();
				// The root must be followed by a space, so "AB" is not treated as the root of "ABC
				// Z9".
				return !string.IsNullOrWhiteSpace(root) && contract.StartsWith(root + " ", StringComparison.OrdinalIgnoreCase);
			}

			private static bool IsLikelyRootInstrument(string text)
			{
				// Accepts at most 12 characters, all letters, digits, '-' or '_'; any space or
				// other punctuation rejects the text.
				if (string.IsNullOrWhiteSpace(text) || text.Length > 12)
				{
					return false;
				}
				for (int i = 0; i < text.Length; i++)
				{
					char c = text[i];
					if (!char.IsLetterOrDigit(c) && c != '-' && c != '_')
					{
						return false;
					}
				}
				return true;
			}

			private static void AddInstrumentName(string text, HashSet<string> names, bool detailed, string source)
			{
				string cleaned = CleanInstrumentName(text);
				if (!IsUsableInstrumentName(cleaned))
				{
					if (detailed && !string.IsNullOrWhiteSpace(text))
					{
						Nt8BridgeDiscoveryLog.WriteLine("Rejected candidate from " + source + ": " + text);
					}
					return;
				}
				// Names are stored cleaned; a repeat in any case only logs "Duplicate".
				bool added = names.Add(cleaned);
				if (detailed)
				{
					Nt8BridgeDiscoveryLog.WriteLine((added ? "Accepted" : "Duplicate") + " candidate from " + source + ": " + cleaned);
				}
			}

			private static string CleanInstrumentName(string text)
			{
				text = (text ?? string.Empty).Trim();
				// Repeated replacement collapses any run of spaces to one, for example four spaces
				// become two and then one.
				while (text.IndexOf("  ", StringComparison.Ordinal) >= 0)
				{
					text = text.Replace("  ", " ");
				}
				return text;
			}

			private static bool IsUsableInstrumentName(string text)
			{
				if (string.IsNullOrWhiteSpace(text))
				{
					return false;
				}
				if (text.Length > 64)
				{
					return false;
				}
				// Dotted text without a space, such as a .NET type name returned by `ToString`, is
				// rejected, while a dotted name that contains a space is kept.
				if (text.IndexOf('.') >= 0 && text.IndexOf(' ') < 0)
				{
					return false;
				}
				bool hasLetterOrDigit = false;
				for (int i = 0; i < text.Length; i++)
				{
					char c = text[i];
					if (char.IsLetterOrDigit(c))
					{
						hasLetterOrDigit = true;
					}
					if (char.IsControl(c))
					{
						return false;
					}
				}
				return hasLetterOrDigit;
			}

			private static bool HasContractExpiry(string text)
			{
				if (string.IsNullOrWhiteSpace(text))
				{
					return false;
				}
				string upper = text.ToUpperInvariant();
				// Expiry patterns checked on the upper-cased text, in the same order as
				// `ExtractContractName`: numeric with '-' or '/', month abbreviation, then
				// month-code letter with digits.
				if (Regex.IsMatch(upper, @"\b[A-Z0-9]{1,8}\s+\d{1,2}[-/]\d{2,4}\b"))
				{
					return true;
				}
				if (Regex.IsMatch(upper, @"\b[A-Z0-9]{1,8}\s+(JAN|FEB|MAR|APR|MAY|JUN|JUL|AUG|SEP|SEPT|OCT|NOV|DEC)\s*\d{2,4}\b"))
				{
					return true;
				}
				if (Regex.IsMatch(upper, @"\b[A-Z0-9]{1,8}\s*[FGHJKMNQUVXZ]\s*\d{1,4}\b"))
				{
					return true;
				}
				return false;
			}

			private static bool LooksLikeChartObject(object value)
			{
				if (value == null)
				{
					return false;
				}
				string typeName = value.GetType().FullName ?? string.Empty;
				return typeName.IndexOf("NinjaTrader.Gui.Chart", StringComparison.OrdinalIgnoreCase) >= 0
					|| typeName.IndexOf("ChartControl", StringComparison.OrdinalIgnoreCase) >= 0
					|| typeName.IndexOf("ChartBars", StringComparison.OrdinalIgnoreCase) >= 0
					|| typeName.IndexOf("ChartTab", StringComparison.OrdinalIgnoreCase) >= 0
					|| typeName.IndexOf("ChartWindow", StringComparison.OrdinalIgnoreCase) >= 0
					|| value.GetType().Name.Equals("Chart", StringComparison.OrdinalIgnoreCase);
			}

			private static bool LooksLikeBarsObject(object value)
			{
				if (value == null)
				{
					return false;
				}
				// Matching "Bars" anywhere in the full type name decides this test, so any type
				// whose name contains "Bars" counts.
				string typeName = value.GetType().FullName ?? string.Empty;
				return typeName.IndexOf("ChartBars", StringComparison.OrdinalIgnoreCase) >= 0
					|| typeName.IndexOf("Bars", StringComparison.OrdinalIgnoreCase) >= 0
					|| typeName.IndexOf("BarsSeries", StringComparison.OrdinalIgnoreCase) >= 0;
			}

			private static bool LooksLikeInstrumentObject(object value)
			{
				if (value == null)
				{
					return false;
				}
				string typeName = value.GetType().FullName ?? string.Empty;
				// Types whose name contains "InstrumentSelector" are excluded before the name
				// tests.
				if (typeName.IndexOf("InstrumentSelector", StringComparison.OrdinalIgnoreCase) >= 0)
				{
					return false;
				}
				return typeName.IndexOf("NinjaTrader.Cbi.Instrument", StringComparison.OrdinalIgnoreCase) >= 0
					|| typeName.EndsWith(".Instrument", StringComparison.OrdinalIgnoreCase)
					|| value.GetType().Name.Equals("Instrument", StringComparison.OrdinalIgnoreCase);
			}

			private static bool IsMonthCode(char c)
			{
				return c == 'F' || c == 'G' || c == 'H' || c == 'J' || c == 'K' || c == 'M'
					|| c == 'N' || c == 'Q' || c == 'U' || c == 'V' || c == 'X' || c == 'Z';
			}

			private static object ReadProperty(object target, string name)
			{
				if (target == null || string.IsNullOrEmpty(name))
				{
					return null;
				}
				try
				{
					// Binds instance properties of any visibility; indexers are skipped, and an
					// ambiguous match or a throwing getter returns null, so every probe is allowed
					// to fail without stopping the scan.
					PropertyInfo property = target.GetType().GetProperty(name, Flags);
					if (property == null || property.GetIndexParameters().Length != 0)
					{
						return null;
					}
					return property.GetValue(target, null);
				}
				catch
				{
					return null;
				}
			}
		}
	}
}
