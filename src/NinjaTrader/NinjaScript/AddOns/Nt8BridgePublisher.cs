/*
 * Streams raw event records from one producer thread to a single local subscriber over an outbound
 * named pipe. Publish puts records into a fixed ring buffer, but only while a subscriber is
 * connected. A background worker creates the pipe server, waits for a client, sends an instrument
 * header and then drains the ring in batches through a buffered stream. Start must be called
 * before Publish has any effect, and Stop ends the worker and empties the ring. After a disconnect
 * or pipe failure the worker resets the ring and listens again after a short pause.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using NinjaTrader.Cbi;
using NinjaTrader.Core;
using NinjaTrader.Data;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using BrasaZo.History;

namespace NinjaTrader.NinjaScript.AddOns
{
    internal sealed class Nt8BridgePublisher : IDisposable
    {
        /// <summary>
        /// Occupancy is computed as (head - tail) &amp; QueueMask, so a completely full ring would
        /// read as empty; capping use below QueueCapacity keeps the two states distinct.
        /// </summary>
        const int MaxQueuedEvents = 250000;
        const int QueueCapacity = 262144; // Power of two for a lock-free single-producer/single-consumer ring.
        const int QueueMask = QueueCapacity - 1;
        const int MaxBatchEvents = 1024;
        /// <summary>
        /// When a partial batch is waiting, the worker sleeps this long so more events can collect
        /// before one write.
        /// </summary>
        const int MaxBatchLatencyMs = 2;
        const int PipeBufferBytes = 64 * 1024;
        const int DiagnosticsIntervalMs = 10000;
        const int DiagnosticsIntervalLimit = 6;

        readonly string pipeName;
        readonly RawEventRecord[] queue = new RawEventRecord[QueueCapacity];
        readonly AutoResetEvent signal = new AutoResetEvent(false);
        readonly object sync = new object();
        Thread worker;
        /// <summary>
        /// The pipe the worker is waiting on or serving, guarded by sync so Stop can close it and
        /// end a blocked wait.
        /// </summary>
        NamedPipeServerStream active;
        /// <summary>
        /// Publish reads these flags without the lock, so they are volatile.
        /// </summary>
        volatile bool running, connected;
        /// <summary>
        /// Both indices always stay in [0, QueueCapacity); peakQueued only grows, through
        /// compare-exchange.
        /// </summary>
        int readIndex, writeIndex, peakQueued;
        long droppedEvents;
        /// <summary>
        /// A producerThreadId of 0 means no producer has been seen; multipleProducerThreads becomes
        /// 1 once a second thread calls Publish. Both only feed the diagnostics log.
        /// </summary>
        int producerThreadId;
        int multipleProducerThreads;
        string instrument = String.Empty;
        /// <summary>
        /// Fallback tick size, also used when Start receives a non-positive tick.
        /// </summary>
        double tickSize = 0.25;

        internal Nt8BridgePublisher(string pipeName = null)
        {
            this.pipeName = pipeName ?? "NTDepthMap.RawEventBridge.v1";
        }

        /// <summary>
        /// Raised on the worker thread for every new subscriber, after the instrument header has
        /// been flushed.
        /// </summary>
        internal event Action SubscriberConnected;

        internal int QueueDepth
        {
            get
            {
                // Wrapped difference, e.g. writeIndex 5 and readIndex 262140 give (5 - 262140) &
                // 262143 = 9 queued records.
                int head = Volatile.Read(ref writeIndex);
                int tail = Volatile.Read(ref readIndex);
                return (head - tail) & QueueMask;
            }
        }

        internal int PeakQueueDepth { get { return Math.Max(0, Volatile.Read(ref peakQueued)); } }
        internal long DroppedEvents { get { return Interlocked.Read(ref droppedEvents); } }

        /// <summary>
        /// The instrument and tick are only sent when a subscriber connects, so calling Start again
        /// while running affects only the next connection's header. That second call also empties
        /// the ring and wakes the worker instead of starting another thread.
        /// </summary>
        internal void Start(string instrumentName, double tick)
        {
            lock (sync)
            {
                instrument = instrumentName ?? String.Empty;
                tickSize = tick > 0 ? tick : 0.25;
                ClearQueue();
                if (running)
                {
                    signal.Set();
                    return;
                }
                running = true;
                worker = new Thread(WorkerLoop);
                worker.IsBackground = true;
                worker.Name = "NTDepthMap Bridge Publisher";
                worker.Start();
            }
        }

        internal void Publish(RawEventRecord record)
        {
            // Records published with no subscriber are discarded without touching droppedEvents,
            // which counts only overflow.
            if (!running || !connected) return;
            RecordProducerThread();
            int head = writeIndex;
            int used = (head - Volatile.Read(ref readIndex)) & QueueMask;
            if (used >= MaxQueuedEvents) { Interlocked.Increment(ref droppedEvents); return; }
            queue[head] = record;
            Volatile.Write(ref writeIndex, (head + 1) & QueueMask);
            RecordPeakQueueDepth(used + 1);
            // The worker is signalled only on the empty-to-non-empty transition; otherwise it is
            // already draining or wakes on its 50 ms timeout.
            if (used == 0) signal.Set();
        }

        internal void Stop()
        {
            // The worker is taken out under the lock so a concurrent Start sees running false and
            // creates a fresh thread.
            Thread stopping = null;
            lock (sync)
            {
                if (!running) return;
                running = false;
                connected = false;
                stopping = worker;
                worker = null;
                if (active != null) active.Dispose();
            }
            signal.Set();
            if (stopping != null)
            {
                try
                {
                    // The thread gets 500 ms to exit on its own before it is interrupted.
                    if (!stopping.Join(500)) stopping.Interrupt();
                }
                catch { }
            }
            ClearQueue();
        }

        void WorkerLoop()
        {
            var frame = new byte[70656];
            var throughput = Stopwatch.StartNew();
            long totalEvents = 0, batches = 0, lastLoggedEvents = 0;
            int diagnosticsLogged = 0;
            while (running)
            {
                try
                {
                    using (var server = new NamedPipeServerStream(
                        pipeName,
                        PipeDirection.Out,
                        1,
                        PipeTransmissionMode.Byte,
                        PipeOptions.Asynchronous))
                    {
                        // Publishing the pipe under the lock Stop uses means either Stop closes
                        // it, which ends the wait, or the worker sees running false and leaves.
                        lock (sync) { if (!running) break; active = server; }
                        server.WaitForConnection();
                        // running is checked again after the blocking wait, so a stop during the
                        // wait does not mark a subscriber as connected.
                        if (!running) break;
                        connected = true;
                        using (var stream = new BufferedStream(server, PipeBufferBytes))
                        using (var writer = new BinaryWriter(stream, Encoding.UTF8, true))
                        {
                            string streamInstrument;
                            double streamTick;
                            // Instrument and tick are copied together under the lock so a
                            // concurrent Start cannot mix old and new values.
                            lock (sync) { streamInstrument = instrument; streamTick = tickSize; }
                            Nt8BridgeProtocol.WriteInstrument(writer, streamInstrument, streamTick);
                            writer.Flush();
                            var connectedHandler = SubscriberConnected;
                            if (connectedHandler != null) connectedHandler();
                            while (running && server.IsConnected)
                            {
                                int availableBeforeBatch = QueueDepth;
                                // A full batch is sent at once; a smaller backlog waits
                                // MaxBatchLatencyMs to grow first.
                                if (availableBeforeBatch > 0 && availableBeforeBatch < MaxBatchEvents)
                                    Thread.Sleep(MaxBatchLatencyMs);
                                int batchCount = 0, offset = 0;
                                RawEventRecord record;
                                // Up to MaxBatchEvents records are encoded into one frame, then
                                // sent with a single write and flush.
                                while (batchCount < MaxBatchEvents && TryDequeue(out record))
                                {
                                    offset = Nt8BridgeProtocol.WriteRawEvent(frame, offset, record);
                                    batchCount++;
                                }
                                if (batchCount > 0)
                                {
                                    stream.Write(frame, 0, offset);
                                    stream.Flush();
                                    totalEvents += batchCount;
                                    batches++;
                                }
                                // Logs at most six times, each after about ten seconds; e.g. 50000
                                // events over 10.0 s report 5000.0 events per second.
                                if (diagnosticsLogged < DiagnosticsIntervalLimit && throughput.ElapsedMilliseconds >= DiagnosticsIntervalMs)
                                {
                                    long eventsInWindow = totalEvents - lastLoggedEvents;
                                    lastLoggedEvents = totalEvents;
                                    double seconds = Math.Max(0.001, throughput.Elapsed.TotalSeconds);
                                    Nt8BridgeDiscoveryLog.WriteLine(
                                        "Bridge throughput eventsPerSecond=" + (eventsInWindow / seconds).ToString("F1", CultureInfo.InvariantCulture)
                                        + " totalEvents=" + totalEvents.ToString(CultureInfo.InvariantCulture)
                                        + " batches=" + batches.ToString(CultureInfo.InvariantCulture)
                                        + " queue=" + QueueDepth.ToString(CultureInfo.InvariantCulture)
                                        + " peakQueue=" + PeakQueueDepth.ToString(CultureInfo.InvariantCulture)
                                        + " dropped=" + DroppedEvents.ToString(CultureInfo.InvariantCulture)
                                        + " producerThread=" + Volatile.Read(ref producerThreadId).ToString(CultureInfo.InvariantCulture)
                                        + " multipleProducers=" + (Volatile.Read(ref multipleProducerThreads) != 0).ToString().ToLowerInvariant());
                                    diagnosticsLogged++;
                                    throughput.Restart();
                                }
                                // It sleeps only when the last batch was not full and nothing is
                                // queued. The 50 ms timeout also lets the loop notice a dropped
                                // client through IsConnected.
                                if (batchCount != MaxBatchEvents && QueueDepth <= 0) signal.WaitOne(50);
                            }
                        }
                    }
                }
                catch (ThreadInterruptedException) { break; }
                catch
                {
                    // Reconnect after subscriber restart or pipe failure.
                    if (running) Thread.Sleep(250);
                }
                finally
                {
                    // Clearing connected makes Publish discard events again, and resetting the
                    // ring means the next subscriber starts with no stale events.
                    connected = false;
                    ClearQueue();
                }
            }
        }

        /// <summary>
        /// Empties the ring by moving readIndex up to writeIndex; writeIndex stays the producer's
        /// alone. The compare-exchange retries if the worker dequeued meanwhile.
        /// </summary>
        void ClearQueue()
        {
            int tail;
            do tail = Volatile.Read(ref readIndex);
            while (Interlocked.CompareExchange(ref readIndex, Volatile.Read(ref writeIndex), tail) != tail);
        }

        /// <summary>
        /// Consumer side: the slot is read before readIndex advances, so the producer cannot
        /// overwrite it while it is being read. The advance is a compare-exchange, so a ClearQueue
        /// in between is not undone and the record read before it is not returned.
        /// </summary>
        bool TryDequeue(out RawEventRecord record)
        {
            int tail = Volatile.Read(ref readIndex);
            if (tail == Volatile.Read(ref writeIndex)) { record = default(RawEventRecord); return false; }
            record = queue[tail];
            return Interlocked.CompareExchange(ref readIndex, (tail + 1) & QueueMask, tail) == tail;
        }

        void RecordPeakQueueDepth(int value)
        {
            // Retries with the value another thread stored until the peak is at least value.
            int snapshot = Volatile.Read(ref peakQueued);
            while (value > snapshot)
            {
                int observed = Interlocked.CompareExchange(ref peakQueued, value, snapshot);
                if (observed == snapshot) return;
                snapshot = observed;
            }
        }

        void RecordProducerThread()
        {
            int current = Thread.CurrentThread.ManagedThreadId;
            int existing = Volatile.Read(ref producerThreadId);
            if (existing == 0)
            {
                // The first caller claims the id; any later call from a different thread sets the
                // flag.
                int observed = Interlocked.CompareExchange(ref producerThreadId, current, 0);
                if (observed == 0 || observed == current) return;
                existing = observed;
            }
            if (existing != current) Volatile.Write(ref multipleProducerThreads, 1);
        }

        public void Dispose()
        {
            Stop();
            signal.Dispose();
        }
    }
}
