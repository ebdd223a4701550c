/*
 * Attaches the bridge to one instrument. Start subscribes to the instrument's Level 1 market data
 * and Level 2 market depth, turns each of their events into a RawEventRecord for one
 * Nt8BridgePublisher, and starts the replay depth export and VWAP history servers for the same
 * instrument; Stop undoes all of it. A new subscriber first gets the current book: every row of the
 * depth subscription's ask and bid books, then the last bid and ask. The publisher's ring takes one
 * producer, so that snapshot is published on the instrument's thread, which delivers market data.
 */
using System;
using System.Collections.Generic;
using NinjaTrader.Cbi;
using NinjaTrader.Core;
using NinjaTrader.Data;

namespace NinjaTrader.NinjaScript.AddOns
{
    internal sealed class InstrumentEventRouter : IDisposable
    {
        readonly Nt8BridgePublisher publisher;
        Instrument instrument;
        MarketData marketData;
        MarketDepth<MarketDepthRow> marketDepth;
        Nt8ReplayDepthExportServer replayServer;
        Nt8VwapHistoryServer vwapServer;
        /// <summary>
        /// The latest bid and ask for the snapshot; Kind 0 means none was seen yet.
        /// </summary>
        RawEventRecord lastBid, lastAsk;
        double tickSize;
        long sequence;

        internal InstrumentEventRouter(string pipeName)
        {
            publisher = new Nt8BridgePublisher(pipeName);
            publisher.SubscriberConnected += OnSubscriberConnected;
        }

        internal bool IsAttached { get { return instrument != null; } }

        internal string InstrumentName { get { Instrument current = instrument; return current == null ? String.Empty : current.FullName; } }

        /// <summary>
        /// An unknown name returns false and leaves the router detached.
        /// </summary>
        internal bool Start(string name)
        {
            Stop();
            Instrument selected = Instrument.GetInstrument(name);
            if (selected == null) return false;
            lastBid = lastAsk = default(RawEventRecord);
            tickSize = selected.MasterInstrument.TickSize;
            publisher.Start(selected.FullName, tickSize);
            marketData = new MarketData(selected);
            marketData.Update += OnMarketData;
            marketDepth = new MarketDepth<MarketDepthRow>(selected);
            marketDepth.Update += OnMarketDepth;
            replayServer = new Nt8ReplayDepthExportServer(selected);
            vwapServer = new Nt8VwapHistoryServer(selected);
            instrument = selected;
            return true;
        }

        internal void Stop()
        {
            if (instrument == null) return;
            marketData.Update -= OnMarketData;
            marketDepth.Update -= OnMarketDepth;
            marketData.Dispose();
            marketDepth.Dispose();
            publisher.Stop();
            replayServer.Dispose();
            vwapServer.Dispose();
            instrument = null;
        }

        void OnMarketData(object sender, MarketDataEventArgs e)
        {
            if (e.MarketDataType > MarketDataType.Last) return;
            RawEventRecord record = Record(1, e.MarketDataType, 0, 0, e.Price, e.Volume, e.Time, null);
            if (e.MarketDataType == MarketDataType.Bid) lastBid = record;
            if (e.MarketDataType == MarketDataType.Ask) lastAsk = record;
            publisher.Publish(record);
        }

        void OnMarketDepth(object sender, MarketDepthEventArgs e)
        {
            publisher.Publish(Record(2, e.MarketDataType, (byte)e.Operation, e.Position, e.Price, e.Volume, e.Time, e.MarketMaker));
        }

        /// <summary>
        /// Raised on the publisher's worker thread; the snapshot is queued on the instrument's thread.
        /// </summary>
        void OnSubscriberConnected()
        {
            Instrument current = instrument;
            if (current != null) current.Dispatcher.InvokeAsync(PublishSnapshot);
        }

        void PublishSnapshot()
        {
            // marketDepth is set before instrument in Start and never cleared.
            if (instrument == null) return;
            PublishBook(marketDepth.Asks, MarketDataType.Ask);
            PublishBook(marketDepth.Bids, MarketDataType.Bid);
            foreach (RawEventRecord last in new[] { lastBid, lastAsk })
            {
                if (last.Kind == 0) continue;
                RawEventRecord record = last;
                record.Flags = 1;
                record.Sequence = ++sequence;
                publisher.Publish(record);
            }
        }

        void PublishBook(List<MarketDepthRow> book, MarketDataType side)
        {
            for (int i = 0; i < book.Count; i++)
            {
                RawEventRecord record = Record(2, side, (byte)Operation.Add, i, book[i].Price, book[i].Volume, book[i].Time, book[i].MarketMaker);
                record.Flags = 1;
                publisher.Publish(record);
            }
        }

        /// <summary>
        /// Event times come in the platform's time zone and are sent as UTC.
        /// </summary>
        RawEventRecord Record(byte kind, MarketDataType side, byte operation, int position, double price, long volume, DateTime time, string marketMaker)
        {
            return new RawEventRecord
            {
                Kind = kind, Side = (byte)side, Operation = operation, Position = position, Price = price,
                PriceTicks = (long)Math.Round(price / tickSize, MidpointRounding.AwayFromZero), Volume = volume,
                TimeUtcTicks = TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(time, DateTimeKind.Unspecified), Globals.GeneralOptions.TimeZoneInfo).Ticks,
                Sequence = ++sequence, MarketMaker = marketMaker
            };
        }

        public void Dispose()
        {
            Stop();
            publisher.Dispose();
        }
    }
}
