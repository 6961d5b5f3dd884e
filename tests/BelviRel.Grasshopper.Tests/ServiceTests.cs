/*
 * Tests the plug-in's outbound clients for usage events, error reports and AR/VR publishing
 * against a local HttpListener. The listener starts once when the class is first used, saves each
 * request's path and body in a shared queue, and sets BELVIREL_SERVICE_URL so the clients post to
 * it. Because the queue is shared and never emptied, each test puts a GUID in its data and then
 * polls for matching entries.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using BelviRel.Grasshopper.Plugin.Components;
using BelviRel.Grasshopper.Plugin.Telemetry;
using Grasshopper.Kernel.Parameters;
using Xunit;
using static BelviRel.Grasshopper.Tests.TestHost;

namespace BelviRel.Grasshopper.Tests
{
    /// <summary>The plug-in's clients, pointed by BELVIREL_SERVICE_URL at a listener on loopback.</summary>
    public class ServiceTests
    {
        private const string Server = "http://127.0.0.1:21090";
        /// <summary>
        /// The field initializer starts the listener and sets the environment variable before any
        /// test in this class runs.
        /// </summary>
        private static readonly ConcurrentQueue<(string Path, byte[] Body)> Received = Listen();

        private static ConcurrentQueue<(string, byte[])> Listen()
        {
            var received = new ConcurrentQueue<(string, byte[])>();
            var listener = new HttpListener();
            listener.Prefixes.Add(Server + "/");
            listener.Start();
            // Serves one request at a time forever; it is a background thread, so it does not keep
            // the test process alive.
            new Thread(() =>
            {
                while (true)
                {
                    var context = listener.GetContext();
                    var body = new MemoryStream();
                    context.Request.InputStream.CopyTo(body);
                    received.Enqueue((context.Request.Url.AbsolutePath, body.ToArray()));
                    // Closing the response without setting a status sends an empty 200 reply.
                    context.Response.Close();
                }
            }) { IsBackground = true }.Start();
            Environment.SetEnvironmentVariable("BELVIREL_SERVICE_URL", Server);
            return received;
        }

        private static (string Path, string Text)[] WaitFor(string path, string text, int count = 1)
        {
            // Polls up to 100 times with 100 ms between tries, about 10 seconds, because the
            // clients send in the background.
            for (int i = 0; i < 100; i++)
            {
                // Decodes each saved body as UTF-8 and keeps entries whose path matches exactly
                // and whose text contains the marker.
                var matches = Received.Select(r => (r.Path, Text: Encoding.UTF8.GetString(r.Body))).Where(r => r.Path == path && r.Text.Contains(text)).ToArray();
                if (matches.Length >= count) return matches;
                Thread.Sleep(100);
            }
            // On timeout it returns an empty array, so Assert.Single or a count check fails
            // without an exception from here.
            return new (string, string)[0];
        }

        [Fact]
        public void RecordUsage_EventArrivesAsJson()
        {
            // The GUID makes the event name unique in the shared queue.
            string name = "Test.Usage." + Guid.NewGuid();

            UsageLoggerClient.RecordUsage(name, "ok");

            var events = WaitFor("/infra/api/ingest/usage", name);
            Assert.Contains($"\"function_name\":\"{name}\"", Assert.Single(events).Text);
        }

        [Fact]
        public void SendError_ReportArrivesAsJsonAndTheSameOneIsThrottled()
        {
            string message = "Test failure " + Guid.NewGuid();

            // Two identical reports from the same function and one from another function, all
            // silent.
            ErrorDumpClient.SendError(new InvalidOperationException(message), "Test.Func", true);
            ErrorDumpClient.SendError(new InvalidOperationException(message), "Test.Func", true);
            ErrorDumpClient.SendError(new InvalidOperationException(message), "Test.Other", true);

            // Only two reports arrive: the repeat from Test.Func is throttled.
            Assert.Equal(2, WaitFor("/error-dump/api/ingest", message, 2).Length);
            // Allows time for a throttled duplicate that arrives late before the count is checked
            // again.
            Thread.Sleep(500);
            var reports = WaitFor("/error-dump/api/ingest", message);
            Assert.Single(reports, r => r.Text.Contains("\"func_name\":\"Test.Func\""));
            Assert.Contains("\"is_silent\":true", reports[0].Text);
        }

        [Fact]
        public void ArvrPublish_PostsTheGlbToTheRoom()
        {
            var document = Open();
            var arvr = Place<SeldenexARVRPublishComponent>(document);
            arvr.Params.Input[0].AddSource(Find<Param_Geometry>(document, "Result"));
            // Input 1 is set to true and input 2 to the room name "Upload-Room"; the room appears
            // lowercased in both URLs below.
            SetInput(arvr, 1, true);
            SetInput(arvr, 2, "Upload-Room");

            document.NewSolution(false);

            // Output 1 is the room's viewer URL on the configured service.
            Assert.Equal(Server + "/view/upload-room", Output(arvr, 1));
            // The upload body is posted to the room path and contains the text "glTF".
            Assert.Single(WaitFor("/api/room/upload-room", "glTF"));
        }
    }
}
