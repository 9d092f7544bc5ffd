/*
 * Keeps a background WebSocket connection to one endpoint and feeds each short text message to a
 * notice gate. It reconnects with growing, jittered delays and answers with a periodic "ping". A
 * one-second timer separately asks the gate whether a check is due and, if so, runs the caller's
 * callback. Start, Tick and Dispose share the lifetime lock, so once Dispose has returned no new
 * callback runs and the timer stops. Start runs at most once, Dispose ends both the timer and the
 * reconnect loop, and Completion exposes that loop's task.
 */
using System;
using System.Net.Http;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Rocks.ArrayFamilyByPath
{
    internal sealed class ZalnetraUpdateNotificationClient : IDisposable
    {
        private readonly Uri endpoint;
        private readonly Action check;
        /// <summary>
        /// Lock object for stopped, timer and completion, also held while the callback runs.
        /// </summary>
        private readonly object lifetime = new object();
        private readonly ZalnetraUpdateNoticeGate gate = new ZalnetraUpdateNoticeGate();
        /// <summary>
        /// Cancelled only by Dispose. It ends the reconnect loop and every per-connection task
        /// linked to it.
        /// </summary>
        private readonly CancellationTokenSource stop = new CancellationTokenSource();
        private readonly Random jitter = new Random();
        private Timer timer;
        private bool stopped;
        private Task completion;

        internal Task Completion { get { return completion; } }

        /// <summary>
        /// Both arguments are required. The exception names neither parameter.
        /// </summary>
        internal ZalnetraUpdateNotificationClient(Uri endpoint, Action check)
        {
            if (endpoint == null || check == null) throw new ArgumentNullException();
            this.endpoint = endpoint;
            this.check = check;
        }

        /// <summary>
        /// Does nothing if already started or disposed, so the timer and receive loop exist at most
        /// once. The timer first fires after 1 s and then every second.
        /// </summary>
        public void Start()
        {
            lock (lifetime)
            {
                if (completion != null || stopped) return;
                timer = new Timer(Tick, null, 1000, 1000);
                completion = Task.Run(Run);
            }
        }

        /// <summary>
        /// Runs on a timer thread. The callback runs inside the lock so Dispose waits for a running
        /// check, and its exceptions are swallowed so one failure does not stop later ticks.
        /// </summary>
        private void Tick(object state)
        {
            lock (lifetime)
            {
                if (stopped || !gate.TakeCheck(DateTime.UtcNow)) return;
                try { check(); }
                catch { }
            }
        }

        /// <summary>
        /// Reconnect loop. After each connection ends or fails it waits delay plus 0 to 2 s of
        /// jitter, then doubles delay up to 60, giving 2, 4, 8, 16, 32, 60, 60 seconds.
        /// </summary>
        private async Task Run()
        {
            int delay = 2;
            try
            {
                while (!stop.IsCancellationRequested)
                {
                    // Stays at MaxValue when the connection never opens, so the elapsed time below
                    // is negative and the backoff is not reset.
                    DateTime openedAt = DateTime.MaxValue;
                    try
                    {
                        using (var socket = new System.Net.WebSockets.ClientWebSocket())
                        using (var attempt = CancellationTokenSource.CreateLinkedTokenSource(stop.Token))
                        {
                            socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(30);
                            using (var connectTimeout = CancellationTokenSource.CreateLinkedTokenSource(attempt.Token))
                            {
                                // A connect that hangs is abandoned after 20 s and counts as a
                                // failed attempt.
                                connectTimeout.CancelAfter(TimeSpan.FromSeconds(20));
                                await socket.ConnectAsync(endpoint, connectTimeout.Token).ConfigureAwait(false);
                            }
                            openedAt = DateTime.UtcNow;
                            gate.Reconnected();
                            Task receiving = Receive(socket, attempt.Token);
                            Task heartbeat = Heartbeat(socket, attempt.Token);
                            // When either the receiver or the heartbeat ends, the other is
                            // cancelled and the socket is aborted. Their errors are awaited and
                            // dropped, and the outer loop reconnects.
                            await Task.WhenAny(receiving, heartbeat).ConfigureAwait(false);
                            attempt.Cancel();
                            socket.Abort();
                            try { await Task.WhenAll(receiving, heartbeat).ConfigureAwait(false); }
                            catch { }
                        }
                    }
                    catch { }
                    if (stop.IsCancellationRequested) break;
                    // A connection that stayed open for at least a minute resets the backoff to 2
                    // s.
                    if (DateTime.UtcNow - openedAt >= TimeSpan.FromMinutes(1)) delay = 2;
                    // Disposing cancels this wait, and the resulting OperationCanceledException
                    // ends the loop through the outer catch.
                    await Task.Delay(TimeSpan.FromSeconds(delay + jitter.NextDouble() * 2), stop.Token).ConfigureAwait(false);
                    delay = Math.Min(60, delay * 2);
                }
            }
            catch (OperationCanceledException) { }
        }

        /// <summary>
        /// Reads whole text messages of up to 128 bytes into one buffer. The connection ends on a
        /// longer message, a binary or close frame, invalid UTF-8 (the decoder throws), 90 s
        /// without a complete message, or when the gate returns false.
        /// </summary>
        private async Task Receive(System.Net.WebSockets.ClientWebSocket socket, CancellationToken token)
        {
            byte[] bytes = new byte[128];
            var utf8 = new UTF8Encoding(false, true);
            while (!token.IsCancellationRequested)
            {
                int length = 0;
                using (var idle = CancellationTokenSource.CreateLinkedTokenSource(token))
                {
                    idle.CancelAfter(TimeSpan.FromSeconds(90));
                    while (true)
                    {
                        // Only reached when the buffer is full and the message has not ended, so a
                        // message of exactly 128 bytes is still accepted.
                        if (length == bytes.Length) return;
                        var result = await socket.ReceiveAsync(new ArraySegment<byte>(bytes, length, bytes.Length - length), idle.Token).ConfigureAwait(false);
                        if (result.MessageType != System.Net.WebSockets.WebSocketMessageType.Text) return;
                        length += result.Count;
                        if (result.EndOfMessage) break;
                    }
                }
                if (!gate.Receive(utf8.GetString(bytes, 0, length))) return;
            }
        }

        /// <summary>
        /// Sends the text "ping" every 30 s. A send that takes more than 10 s, or any send error,
        /// ends this task and so the connection.
        /// </summary>
        private static async Task Heartbeat(System.Net.WebSockets.ClientWebSocket socket, CancellationToken token)
        {
            byte[] ping = Encoding.ASCII.GetBytes("ping");
            while (!token.IsCancellationRequested)
            {
                await Task.Delay(TimeSpan.FromSeconds(30), token).ConfigureAwait(false);
                using (var sendTimeout = CancellationTokenSource.CreateLinkedTokenSource(token))
                {
                    sendTimeout.CancelAfter(TimeSpan.FromSeconds(10));
                    await socket.SendAsync(new ArraySegment<byte>(ping), System.Net.WebSockets.WebSocketMessageType.Text, true, sendTimeout.Token).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Safe to call more than once. It stops the timer and signals the loop but does not wait
        /// for Completion.
        /// </summary>
        public void Dispose()
        {
            lock (lifetime)
            {
                if (stopped) return;
                stopped = true;
                stop.Cancel();
                if (timer != null) timer.Dispose();
            }
        }
    }
}
