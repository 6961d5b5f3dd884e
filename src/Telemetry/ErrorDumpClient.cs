/*
 * Reports exceptions to a remote ingest endpoint without blocking or throwing into the caller.
 * SendError first checks a per-process throttle keyed on function name plus exception message. It
 * then records the send time and hands payload building and the HTTP POST to a thread-pool task.
 * The static HttpClient and throttle dictionary are shared by every call for the life of the
 * process, and any failure inside the background task is swallowed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace BelviRel.Grasshopper.Plugin.Telemetry
{
    /// <summary>
    /// Fire-and-forget client for reporting exceptions to the BelviRel ErrorDump platform.
    /// Catches all exceptions internally so it cannot break the host GH plugin.
    /// </summary>
    public static class ErrorDumpClient
    {
        private const string IngestUrl = "https://error-dump.example/error-dump/api/ingest";

        /// <summary>
        /// One shared client with a 5-second timeout, so a slow endpoint limits how long each
        /// background task can stay pending.
        /// </summary>
        private static readonly HttpClient HttpClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(5)
        };

        /// <summary>
        /// Maps each throttle key to the UTC time of the last report sent for it.
        /// </summary>
        private static readonly ConcurrentDictionary<string, DateTime> ThrottleCache =
            new ConcurrentDictionary<string, DateTime>();

        private static readonly TimeSpan ThrottleWindow = TimeSpan.FromMinutes(2);

        /// <summary>
        /// Enqueues an exception report for async background delivery.
        /// Internally guarded by a 2-minute throttle per funcName + exception message.
        /// </summary>
        public static void SendError(
            Exception ex,
            string funcName,
            bool isSilent = false,
            Dictionary<string, object> extraContext = null)
        {
            // A null exception produces no report and no throttle entry.
            if (ex == null) return;

            // Example: funcName "Solve" with message "Index out of range" gives the key
            // "Solve:Index out of range"; a null funcName interpolates as empty, giving ":Index
            // out of range".
            string throttleKey = $"{funcName}:{ex.Message}";
            DateTime now = DateTime.UtcNow;

            if (ThrottleCache.TryGetValue(throttleKey, out DateTime lastSent))
            {
                // Example: last sent at 10:00:00 UTC, a repeat at 10:01:30 is 90 s old, below the
                // 120 s window, so it is dropped; a repeat at exactly 10:02:00 equals the window
                // and is sent.
                if ((now - lastSent) < ThrottleWindow)
                {
                    return; // Throttled
                }
            }

            // Stamped before the background task runs, so the window starts even if the later POST
            // fails.
            ThrottleCache[throttleKey] = now;

            // Not awaited; SendError returns at once and the caller never sees whether delivery
            // succeeded.
            Task.Run(async () =>
            {
                try
                {
                    var context = new Dictionary<string, object>
                    {
                        ["environment"] = "grasshopper",
                        ["plugin_version"] = "0.3.0",
                        ["computer_name"] = Environment.MachineName,
                        ["os_version"] = Environment.OSVersion.ToString(),
                        ["dotnet_version"] = Environment.Version.ToString()
                    };

                    try
                    {
                        // Guarded on its own so a failure reading the Rhino version still lets the
                        // report go out, tagged "unknown".
                        context["rhino_version"] = Rhino.RhinoApp.Version.ToString();
                    }
                    catch
                    {
                        context["rhino_version"] = "unknown";
                    }

                    if (extraContext != null)
                    {
                        foreach (var kvp in extraContext)
                        {
                            // Caller entries are applied after the built-in keys, so a caller key
                            // such as "environment" overwrites the default value.
                            context[kvp.Key] = kvp.Value;
                        }
                    }

                    var payload = new Dictionary<string, object>
                    {
                        ["source_app"] = "belvirel-grasshopper",
                        ["error_message"] = ex.Message ?? "Unknown exception",
                        ["stack_trace"] = ex.ToString(),
                        ["func_name"] = funcName ?? "unknown",
                        ["user_name"] = Environment.UserName,
                        ["machine_name"] = Environment.MachineName,
                        ["is_silent"] = isSilent,
                        ["context"] = context
                    };

                    string jsonContent = JsonSerializer.Serialize(payload);
                    var httpContent = new StringContent(jsonContent, Encoding.UTF8, "application/json");
                    // The response status is not inspected; only a thrown exception reaches the
                    // empty catch below.
                    await HttpClient.PostAsync(ServiceAddress.Resolve(IngestUrl), httpContent).ConfigureAwait(false);
                }
                catch
                {
                    // Silent fire-and-forget: never break host app flow
                }
            });
        }
    }
}
