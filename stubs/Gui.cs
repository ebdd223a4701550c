/*
 * Stand-in for NinjaTrader 8 (the host, which cannot be had here): the platform's window, menu and
 * NinjaScript base types. The host creates and loads these; nothing here opens a window.
 */
using System.Windows;
using System.Windows.Controls;
using NinjaTrader.Gui.Tools;

namespace NinjaTrader.Gui.Tools
{
    public class NTWindow : Window
    {
        public string Caption { get { return Title; } set { Title = value; } }
    }

    public class NTMenuItem : MenuItem
    {
    }
}

namespace NinjaTrader.Gui
{
    public class ControlCenter : NTWindow
    {
        public object FindFirst(string name)
        {
            return LogicalTreeHelper.FindLogicalNode(this, name);
        }
    }
}

namespace NinjaTrader.Gui.Chart
{
    public class Chart : NTWindow
    {
    }
}

namespace NinjaTrader.Gui.NinjaScript
{
    /// <summary>
    /// The host calls these for every platform window it opens and closes.
    /// </summary>
    public abstract class AddOnBase
    {
        protected virtual void OnWindowCreated(Window window) { }
        protected virtual void OnWindowDestroyed(Window window) { }
    }
}

namespace NinjaTrader.NinjaScript
{
    public abstract class StrategyRenderBase { }
    public abstract class MarketAnalyzerColumnBase { }
    public abstract class IndicatorRenderBase { }
}
