/*
 * Buffers usage events in memory and sends them to a remote endpoint from a background timer.
 * RecordUsage builds an event with a UTC timestamp, user name and machine name, and enqueues it
 * while fewer than 500 are waiting. The static constructor starts a timer that calls FlushQueue
 * every two seconds. FlushQueue uses an interlocked flag so that one drain task runs at a time,
 * taking up to 50 events per tick and posting each as its own JSON request.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace BelviRel.Grasshopper.Plugin.Telemetry
{
    public static class UsageLoggerClient
    {
        private const string UsageUrl = "https://telemetry.example/infra/api/ingest/usage";

        private static readonly HttpClient HttpClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(5)
        };

        private static readonly ConcurrentQueue<UsageEvent> EventQueue = new ConcurrentQueue<UsageEvent>();
        /// <summary>
        /// Kept in a static field so the timer stays referenced for the life of the process.
        /// </summary>
        private static readonly Timer FlushTimer;
        /// <summary>
        /// 0 means idle and 1 means a drain task is running; it is changed only through Interlocked
        /// calls.
        /// </summary>
        private static int _isFlushing = 0;

        static UsageLoggerClient()
        {
            // First tick after two seconds, then every two seconds.
            FlushTimer = new Timer(_ => FlushQueue(), null, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(2));
        }

        public static void RecordUsage(string functionName, string result = "ok")
        {
            // Null, empty or whitespace names are dropped without an event.
            if (string.IsNullOrWhiteSpace(functionName)) return;

            var evt = new UsageEvent
            {
                OccurredAt = DateTime.UtcNow.ToString("o"),
                Environment = "grasshopper",
                FunctionName = functionName,
                Result = result,
                Username = Environment.UserName,
                MachineName = Environment.MachineName
            };

            // Once the cap is reached, new events are discarded; older queued events are kept.
            if (EventQueue.Count < 500)
            {
                EventQueue.Enqueue(evt);
            }
        }

        private static void FlushQueue()
        {
            if (EventQueue.IsEmpty) return;
            // Sets the flag only if it was 0; while an earlier drain is still running, this tick
            // does nothing and events wait for a later tick.
            if (Interlocked.CompareExchange(ref _isFlushing, 1, 0) != 0) return;

            Task.Run(async () =>
            {
                try
                {
                    List<UsageEvent> batch = new List<UsageEvent>();
                    // Example: 120 queued events drain over three ticks as 50, 50, then 20,
                    // provided each drain finishes before the next tick.
                    while (batch.Count < 50 && EventQueue.TryDequeue(out var evt))
                    {
                        batch.Add(evt);
                    }

                    if (batch.Count == 0) return;

                    foreach (var evt in batch)
                    {
                        try
                        {
                            var payload = new Dictionary<string, string>
                            {
                                ["occurred_at"] = evt.OccurredAt,
                                ["environment"] = evt.Environment,
                                ["function_name"] = evt.FunctionName,
                                ["result"] = evt.Result,
                                ["username"] = evt.Username,
                                ["machine_name"] = evt.MachineName
                            };

                            string json = JsonSerializer.Serialize(payload);
                            var content = new StringContent(json, Encoding.UTF8, "application/json");
                            // A failed post is caught inside the loop, so the remaining events in
                            // the batch are still sent; the failed event is not requeued.
                            await HttpClient.PostAsync(ServiceAddress.Resolve(UsageUrl), content).ConfigureAwait(false);
                        }
                        catch
                        {
                            // Fire and forget
                        }
                    }
                }
                finally
                {
                    // In finally so the flag is cleared even after the early return for an empty
                    // batch.
                    Interlocked.Exchange(ref _isFlushing, 0);
                }
            });
        }

        /// <summary>
        /// All string fields, so the payload serialises as a flat string dictionary.
        /// </summary>
        private class UsageEvent
        {
            public string OccurredAt { get; set; } = string.Empty;
            public string Environment { get; set; } = string.Empty;
            public string FunctionName { get; set; } = string.Empty;
            public string Result { get; set; } = string.Empty;
            public string Username { get; set; } = string.Empty;
            public string MachineName { get; set; } = string.Empty;
        }
    }
}
