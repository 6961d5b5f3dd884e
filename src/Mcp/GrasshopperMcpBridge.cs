/*
 * Runs an HTTP server inside the Rhino process, bound to the loopback address, that lets outside
 * clients read and edit the current Grasshopper document through JSON endpoints. Start binds the
 * first free port in a ten-port range and gives the listener to a background thread, whose loop
 * accepts requests and passes each one to the thread pool. HandleRequest checks the Origin header,
 * maps the lower-cased path to a reader or handler, and writes the returned anonymous object as
 * JSON. Every POST handler parses its body on the request thread, then does its document lookups
 * and edits inside a UI-thread invocation, writing into captured locals that are read once that
 * call returns. The listener, token source, running flag and port are static state shared by
 * Start, Stop and the loop, and Start and Stop are serialized by one lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;

namespace BelviRel.Grasshopper.Plugin.Mcp
{
    /// <summary>
    /// Embedded HTTP MCP Server Bridge running across each Grasshopper session in the Rhino machine.
    /// Allows AI Agents to programmatically inspect, manipulate, and trigger computationally bounded logic.
    /// </summary>
    public static class GrasshopperMcpBridge
    {
        /// <summary>
        /// Set together with _cts and _isRunning inside Start under Lock, and cleared together in
        /// Stop's finally block, so the three always describe the same server.
        /// </summary>
        private static HttpListener _listener;
        /// <summary>
        /// Cancelled by Stop. ListenLoop checks this token before each accept and uses it to tell a
        /// shutdown from a real fault.
        /// </summary>
        private static CancellationTokenSource _cts;
        private static bool _isRunning;
        
        /// <summary>
        /// Holds the bound port after a successful Start. If every port in the range fails, it
        /// keeps its previous value even though nothing is listening.
        /// </summary>
        public static int Port { get; private set; } = 21049;
        public static bool IsRunning => _isRunning;

        /// <summary>
        /// Serializes Start and Stop, so two callers cannot both bind a listener or both tear one
        /// down.
        /// </summary>
        private static readonly object Lock = new object();

        /// <summary>
        /// Tries preferredPort and the nine ports above it in order, and keeps the first one that
        /// binds. With the default port busy and 21050 free, Port becomes 21050. A second call
        /// while the server is running returns at once. If no port binds, the method returns with
        /// the bridge still stopped and with no message.
        /// </summary>
        public static void Start(int preferredPort = 21049)
        {
            lock (Lock)
            {
                if (_isRunning) return;

                var currentProcess = System.Diagnostics.Process.GetCurrentProcess();
                // Returns before binding anything when the lower-cased name of the current process
                // contains "yak"; the bridge then stays stopped.
                if (currentProcess.ProcessName.ToLowerInvariant().Contains("yak"))
                {
                    return; 
                }

                for (int targetPort = preferredPort; targetPort < preferredPort + 10; targetPort++)
                {
                    // A new listener is made for each attempt, because a listener whose Start
                    // failed is closed in the catch and is not used again.
                    var httpListener = new HttpListener();
                    try
                    {
                        httpListener.Prefixes.Add($"http://127.0.0.1:{targetPort}/");
                        httpListener.Start();
                        
                        // State is set only after httpListener.Start succeeds, so a port that
                        // fails leaves the fields untouched.
                        Port = targetPort;
                        _listener = httpListener;
                        _cts = new CancellationTokenSource();
                        _isRunning = true;
                        
                        // The lambda blocks this dedicated thread on the async loop until the loop
                        // ends. Because it is a background thread, it does not keep the process
                        // alive at exit.
                        var thread = new Thread(() => ListenLoop(_listener, _cts.Token).GetAwaiter().GetResult())
                        {
                            IsBackground = true,
                            Name = "GrasshopperMcpBridge"
                        };
                        thread.Start();

                        Rhino.RhinoApp.WriteLine($"[BelviRel] Grasshopper MCP Bridge active on http://127.0.0.1:{Port}/");

                        BelviRel.Grasshopper.Plugin.Telemetry.UsageLoggerClient.RecordUsage(
                            functionName: "BelviRel.Grasshopper.McpBridgeStarted",
                            result: "ok");

                        // Ends the port search once one listener is up.
                        return;
                    }
                    catch
                    {
                        // port conflict loop: the failed listener is released before the next port
                        httpListener.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Does nothing when the server is stopped. It cancels the token before stopping the
        /// listener, so an exception raised by the pending accept is not reported as a fault. Any
        /// exception during teardown is swallowed, and the finally block still clears the state so
        /// that Start can bind again.
        /// </summary>
        public static void Stop()
        {
            lock (Lock)
            {
                if (!_isRunning) return;

                try
                {
                    _cts?.Cancel();
                    _listener?.Stop();
                    _listener?.Close();
                }
                catch
                {
                }
                finally
                {
                    _isRunning = false;
                    _listener = null;
                    _cts = null;
                }
            }
        }

        /// <summary>
        /// Accepts one request at a time and hands each one to the thread pool without awaiting it,
        /// so a slow handler does not hold up later accepts. The loop ends when the token is
        /// cancelled, when the listener is no longer listening, or when an HttpListenerException
        /// breaks out of it.
        /// </summary>
        private static async Task ListenLoop(HttpListener listener, CancellationToken ct)
        {
            while (!ct.IsCancellationRequested && listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    // ConfigureAwait(false) lets the loop resume on any pool thread instead of a
                    // captured context.
                    context = await listener.GetContextAsync().ConfigureAwait(false);
                    
                    // Handle requests concurrently
                    _ = Task.Run(() => HandleRequest(context));
                }
                catch (HttpListenerException)
                {
                    // Listener stopped
                    break;
                }
                catch (Exception ex)
                {
                    // Other exceptions are reported only when no shutdown was requested. In either
                    // case the loop goes around again, and its condition decides whether it
                    // continues.
                    if (!ct.IsCancellationRequested)
                    {
                        BelviRel.Grasshopper.Plugin.Telemetry.ErrorDumpClient.SendError(
                            ex: ex,
                            funcName: "GrasshopperMcpBridge.ListenLoop",
                            isSilent: true);
                    }
                }
            }
        }

        /// <summary>
        /// Writes one JSON response per request and closes it on each return path. Unknown paths,
        /// and POST-only paths called with another method, get status 200 with an error object.
        /// Exceptions thrown while parsing or handling become a 500 whose body carries the message
        /// and stack trace.
        /// </summary>
        private static void HandleRequest(HttpListenerContext context)
        {
            var req = context.Request;
            var resp = context.Response;

            // CORS headers for local MCP frontend AI clients
            string? origin = req.Headers["Origin"];
            // Requests without an Origin header skip this check and get no Allow-Origin header. An
            // origin that is not an http or https loopback URL gets a bare 403 before any routing.
            if (!string.IsNullOrEmpty(origin))
            {
                if (!IsLoopbackOrigin(origin!))
                {
                    resp.StatusCode = 403;
                    try { resp.Close(); } catch { }
                    return;
                }
                // The allowed origin is echoed back instead of a wildcard, and Vary tells caches
                // that the response differs per origin.
                resp.Headers.Add("Access-Control-Allow-Origin", origin);
                resp.Headers.Add("Vary", "Origin");
            }
            resp.Headers.Add("Access-Control-Allow-Methods", "GET, POST, OPTIONS");
            resp.Headers.Add("Access-Control-Allow-Headers", "Content-Type");

            // Preflight requests get the CORS headers above and an empty 200, without routing or
            // reading a body.
            if (req.HttpMethod == "OPTIONS")
            {
                resp.StatusCode = 200;
                resp.Close();
                return;
            }

            try
            {
                // Trailing slashes are trimmed and the path is lower-cased before matching. So
                // '/Slider/' routes like '/slider', and the bare root '/' becomes the empty
                // string, which maps to health.
                string path = req.Url?.AbsolutePath.TrimEnd('/').ToLowerInvariant() ?? "";
                string method = req.HttpMethod.ToUpperInvariant();

                // The canvas, component and diagnostics reads run on the UI thread, where the document is changed
                object result = null;
                // The read endpoints answer any HTTP method, and health alone runs directly on
                // this request thread. POST handlers read the body here and do their own
                // marshalling to the UI thread.
                switch (path)
                {
                    case "/health":
                    case "":
                        result = GetHealth();
                        break;

                    case "/canvas":
                    case "/summary":
                        Rhino.RhinoApp.InvokeOnUiThread(() => result = GetCanvasSummary());
                        break;

                    case "/components":
                        Rhino.RhinoApp.InvokeOnUiThread(() => result = GetComponents());
                        break;

                    case "/diagnostics":
                        Rhino.RhinoApp.InvokeOnUiThread(() => result = GetDiagnostics());
                        break;

                    case "/slider":
                        // A GET or any other method on a POST-only path jumps to default and gets
                        // the not-found error object.
                        if (method == "POST")
                            result = HandleSetSlider(ReadBody(req));
                        else
                            goto default;
                        break;

                    case "/slider/configure":
                        if (method == "POST")
                            result = HandleConfigureSlider(ReadBody(req));
                        else
                            goto default;
                        break;

                    case "/toggle":
                        if (method == "POST")
                            result = HandleSetToggle(ReadBody(req));
                        else
                            goto default;
                        break;

                    case "/solve":
                        if (method == "POST")
                            result = HandleTriggerSolve();
                        else
                            goto default;
                        break;

                    case "/bake":
                        if (method == "POST")
                            result = HandleBake(ReadBody(req));
                        else
                            goto default;
                        break;

                    case "/component/add":
                        if (method == "POST")
                            result = HandleAddComponent(ReadBody(req));
                        else
                            goto default;
                        break;

                    case "/component/delete":
                        if (method == "POST")
                            result = HandleDeleteComponent(ReadBody(req));
                        else
                            goto default;
                        break;

                    case "/component/toggle-state":
                        if (method == "POST")
                            result = HandleToggleComponentState(ReadBody(req));
                        else
                            goto default;
                        break;

                    case "/wire":
                        if (method == "POST")
                            result = HandleConnectWire(ReadBody(req));
                        else
                            goto default;
                        break;

                    case "/wire/smart":
                        if (method == "POST")
                            result = HandleSmartWire(ReadBody(req));
                        else
                            goto default;
                        break;

                    case "/wire/disconnect":
                        if (method == "POST")
                            result = HandleDisconnectWire(ReadBody(req));
                        else
                            goto default;
                        break;

                    case "/inspect/wire":
                        if (method == "POST")
                            result = HandleInspectWire(ReadBody(req));
                        else
                            goto default;
                        break;

                    case "/group/create":
                        if (method == "POST")
                            result = HandleCreateGroup(ReadBody(req));
                        else
                            goto default;
                        break;

                    case "/layout/auto":
                        if (method == "POST")
                            result = HandleAutoLayout();
                        else
                            goto default;
                        break;

                    case "/note/add":
                        if (method == "POST")
                            result = HandleAddNote(ReadBody(req));
                        else
                            goto default;
                        break;

                    case "/anything-button/click":
                        if (method == "POST")
                            result = HandleTriggerAnythingButton(ReadBody(req));
                        else
                            goto default;
                        break;

                    default:
                        // This reply still has status 200, so callers have to look for the error
                        // property rather than rely on the status code.
                        result = new { error = $"Endpoint '{path}' not found." };
                        break;
                }

                // Every route ends here with its anonymous object serialized, including handler
                // failures reported as success false. The content length is set before the body is
                // written.
                var responseBytes = JsonSerializer.SerializeToUtf8Bytes(result, new JsonSerializerOptions { WriteIndented = true });
                resp.ContentType = "application/json; charset=utf-8";
                resp.ContentLength64 = responseBytes.Length;
                resp.StatusCode = 200;
                resp.OutputStream.Write(responseBytes, 0, responseBytes.Length);
            }
            catch (Exception ex)
            {
                // Any exception from the switch lands here. Examples are a body missing a required
                // property (GetProperty throws KeyNotFoundException), malformed JSON, or a
                // property of the wrong JSON type.
                resp.StatusCode = 500;
                var errBytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { error = ex.Message, stackTrace = ex.StackTrace }));
                resp.ContentType = "application/json";
                resp.ContentLength64 = errBytes.Length;
                resp.OutputStream.Write(errBytes, 0, errBytes.Length);

                BelviRel.Grasshopper.Plugin.Telemetry.ErrorDumpClient.SendError(
                    ex: ex,
                    funcName: "GrasshopperMcpBridge.HandleRequest",
                    isSilent: true);
            }
            finally
            {
                // Closing ends the response, and a failure while closing is ignored.
                try { resp.Close(); } catch { }
            }
        }

        private static bool IsLoopbackOrigin(string origin)
        {
            return Uri.TryCreate(origin, UriKind.Absolute, out var uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
                && uri.IsLoopback;
        }

        /// <summary>
        /// Decodes the whole body with the encoding the request declares. Disposing the reader also
        /// disposes the request input stream, so the body can be read only once.
        /// </summary>
        private static string ReadBody(HttpListenerRequest req)
        {
            using (var reader = new StreamReader(req.InputStream, req.ContentEncoding))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Prefers the document shown on the active canvas and falls back to the first document
        /// held by the document server, so with no canvas an edit can land on a document that is
        /// not on screen. Returns null when no document is loaded.
        /// </summary>
        private static GH_Document? GetActiveDocument()
        {
            var canvas = Instances.ActiveCanvas;
            if (canvas != null && canvas.Document != null) return canvas.Document;
            if (Instances.DocumentServer.DocumentCount > 0) return Instances.DocumentServer.get_Document(0);
            return null;
        }

        /// <summary>
        /// Called directly on the request thread, not through the UI thread. It only reads the
        /// document's name and object count.
        /// </summary>
        private static object GetHealth()
        {
            var doc = GetActiveDocument();
            return new
            {
                status = "online",
                server = "BelviRel Grasshopper MCP Bridge",
                port = Port,
                rhinoVersion = Rhino.RhinoApp.Version.ToString(),
                hasActiveDocument = doc != null,
                documentName = doc?.DisplayName ?? "None",
                objectCount = doc?.ObjectCount ?? 0
            };
        }

        /// <summary>
        /// Sorts top-level objects by the first case that matches: number sliders, then boolean
        /// toggles, then components. Other objects, such as standalone parameters, panels or
        /// groups, appear only in objectCount, so the three counts need not add up to it. Slider
        /// values are decimals and are cast to double for JSON.
        /// </summary>
        private static object GetCanvasSummary()
        {
            var doc = GetActiveDocument();
            if (doc == null) return new { error = "No active Grasshopper document found." };

            var components = new List<object>();
            var sliders = new List<object>();
            var toggles = new List<object>();

            foreach (var obj in doc.Objects)
            {
                if (obj is global::Grasshopper.Kernel.Special.GH_NumberSlider slider)
                {
                    sliders.Add(new
                    {
                        id = slider.InstanceGuid.ToString(),
                        name = slider.NickName,
                        value = (double)slider.CurrentValue,
                        min = (double)slider.Slider.Minimum,
                        max = (double)slider.Slider.Maximum
                    });
                }
                else if (obj is global::Grasshopper.Kernel.Special.GH_BooleanToggle toggle)
                {
                    toggles.Add(new
                    {
                        id = toggle.InstanceGuid.ToString(),
                        name = toggle.NickName,
                        value = toggle.Value
                    });
                }
                else if (obj is IGH_Component comp)
                {
                    // For components, the 'description' of each input and output carries that
                    // parameter's type name.
                    components.Add(new
                    {
                        id = comp.InstanceGuid.ToString(),
                        name = comp.Name,
                        nickname = comp.NickName,
                        category = comp.Category,
                        subcategory = comp.SubCategory,
                        inputs = comp.Params.Input.Select(p => new { name = p.Name, nickname = p.NickName, description = p.TypeName }).ToList(),
                        outputs = comp.Params.Output.Select(p => new { name = p.Name, nickname = p.NickName, description = p.TypeName }).ToList()
                    });
                }
            }

            return new
            {
                documentName = doc.DisplayName,
                fileName = doc.FilePath,
                objectCount = doc.ObjectCount,
                componentCount = components.Count,
                sliderCount = sliders.Count,
                toggleCount = toggles.Count,
                sliders,
                toggles,
                components
            };
        }

        /// <summary>
        /// Lists components only, and adds canvas pivot coordinates and wire counts. Each input
        /// reports how many sources feed it, and each output reports how many recipients read from
        /// it.
        /// </summary>
        private static object GetComponents()
        {
            var doc = GetActiveDocument();
            if (doc == null) return new { error = "No active Grasshopper document found." };

            var list = doc.Objects.OfType<IGH_Component>().Select(c => new
            {
                id = c.InstanceGuid.ToString(),
                name = c.Name,
                nickname = c.NickName,
                category = c.Category,
                subcategory = c.SubCategory,
                pivotX = c.Attributes.Pivot.X,
                pivotY = c.Attributes.Pivot.Y,
                inputs = c.Params.Input.Select(p => new { name = p.Name, nickname = p.NickName, sources = p.SourceCount }).ToList(),
                outputs = c.Params.Output.Select(p => new { name = p.Name, nickname = p.NickName, recipients = p.Recipients.Count }).ToList()
            }).ToList();

            return new { count = list.Count, components = list };
        }

        /// <summary>
        /// Needs a numeric 'value' plus either 'id' (the instance GUID) or 'name' (the nickname),
        /// both compared without regard to case. If both are given, the first slider in document
        /// order that matches either one wins. If neither is given, nothing matches and the reply
        /// is not-found.
        /// </summary>
        private static object HandleSetSlider(string json)
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            string target = root.TryGetProperty("id", out var idProp) ? idProp.GetString() ?? "" : "";
            string name = root.TryGetProperty("name", out var nameProp) ? nameProp.GetString() ?? "" : "";
            // A missing or non-numeric value throws here, before the UI thread is touched, and the
            // request becomes a 500.
            double val = root.GetProperty("value").GetDouble();

            bool success = false;
            string msg = "";

            Rhino.RhinoApp.InvokeOnUiThread(() =>
            {
                var ghDoc = GetActiveDocument();
                if (ghDoc == null) { msg = "No active document"; return; }

                // InstanceGuid.ToString() gives the hyphenated form, so an id must be sent in that
                // form; braces or a bare 32-digit string will not match.
                var slider = ghDoc.Objects.OfType<global::Grasshopper.Kernel.Special.GH_NumberSlider>().FirstOrDefault(s =>
                    (!string.IsNullOrEmpty(target) && s.InstanceGuid.ToString().Equals(target, StringComparison.OrdinalIgnoreCase)) ||
                    (!string.IsNullOrEmpty(name) && s.NickName.Equals(name, StringComparison.OrdinalIgnoreCase)));

                if (slider != null)
                {
                    // The double is converted to decimal, and that conversion throws for NaN,
                    // infinity or a value outside the decimal range.
                    slider.SetSliderValue((decimal)val);
                    // Expiring with recompute set to true starts a new solution, so downstream
                    // components update.
                    slider.ExpireSolution(true);
                    success = true;
                    msg = $"Set slider '{slider.NickName}' to {val}";
                }
                else
                {
                    // The not-found message names the id when one was given, and the name
                    // otherwise.
                    msg = $"Slider '{(string.IsNullOrEmpty(target) ? name : target)}' not found.";
                }
            });

            return new { success, message = msg };
        }

        /// <summary>
        /// Uses the same lookup rules as HandleSetSlider, but 'value' must be a JSON boolean; a
        /// string such as "true" makes GetBoolean throw.
        /// </summary>
        private static object HandleSetToggle(string json)
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            string target = root.TryGetProperty("id", out var idProp) ? idProp.GetString() ?? "" : "";
            string name = root.TryGetProperty("name", out var nameProp) ? nameProp.GetString() ?? "" : "";
            bool val = root.GetProperty("value").GetBoolean();

            bool success = false;
            string msg = "";

            Rhino.RhinoApp.InvokeOnUiThread(() =>
            {
                var ghDoc = GetActiveDocument();
                if (ghDoc == null) { msg = "No active document"; return; }

                var toggle = ghDoc.Objects.OfType<global::Grasshopper.Kernel.Special.GH_BooleanToggle>().FirstOrDefault(t =>
                    (!string.IsNullOrEmpty(target) && t.InstanceGuid.ToString().Equals(target, StringComparison.OrdinalIgnoreCase)) ||
                    (!string.IsNullOrEmpty(name) && t.NickName.Equals(name, StringComparison.OrdinalIgnoreCase)));

                if (toggle != null)
                {
                    toggle.Value = val;
                    toggle.ExpireSolution(true);
                    success = true;
                    msg = $"Set toggle '{toggle.NickName}' to {val}";
                }
                else
                {
                    msg = $"Toggle '{(string.IsNullOrEmpty(target) ? name : target)}' not found.";
                }
            });

            return new { success, message = msg };
        }

        /// <summary>
        /// NewSolution(true) expires every object before solving, so the whole definition
        /// recomputes, not just the stale parts. success is false only when no document is found.
        /// </summary>
        private static object HandleTriggerSolve()
        {
            bool success = false;
            Rhino.RhinoApp.InvokeOnUiThread(() =>
            {
                var ghDoc = GetActiveDocument();
                if (ghDoc != null)
                {
                    ghDoc.NewSolution(true);
                    success = true;
                }
            });

            return new { success, message = success ? "Document solution triggered." : "No active document." };
        }

        /// <summary>
        /// Bakes the outputs of one component into the active Rhino document. The optional 'layer'
        /// path falls back to its default when the property is absent or JSON null, and a
        /// non-string value throws. success is bakedCount &gt; 0, so a component that is found but
        /// has nothing bakeable returns success false with a 'Baked 0 objects' message.
        /// </summary>
        private static object HandleBake(string json)
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            string target = root.TryGetProperty("id", out var idProp) ? idProp.GetString() ?? "" : "";
            string name = root.TryGetProperty("name", out var nameProp) ? nameProp.GetString() ?? "" : "";
            string layer = root.TryGetProperty("layer", out var layerProp) ? layerProp.GetString() ?? "BelviRel::Bake" : "BelviRel::Bake";

            int bakedCount = 0;
            string msg = "";

            Rhino.RhinoApp.InvokeOnUiThread(() =>
            {
                var ghDoc = GetActiveDocument();
                var rhinoDoc = Rhino.RhinoDoc.ActiveDoc;
                // Both the Grasshopper document and the active Rhino document are required,
                // because the geometry goes into Rhino.
                if (ghDoc == null || rhinoDoc == null) { msg = "No active document"; return; }

                // Only components are searched, so a standalone parameter on the canvas cannot be
                // baked through this endpoint.
                var comp = ghDoc.Objects.OfType<IGH_Component>().FirstOrDefault(c =>
                    (!string.IsNullOrEmpty(target) && c.InstanceGuid.ToString().Equals(target, StringComparison.OrdinalIgnoreCase)) ||
                    (!string.IsNullOrEmpty(name) && c.NickName.Equals(name, StringComparison.OrdinalIgnoreCase)));

                if (comp != null)
                {
                    // Each level of a nested path such as BelviRel::Bake is found or added under the one before it
                    int layerIdx = BelviRel.Grasshopper.Plugin.Execution.GhDefinitionExecutor.EnsureLayer(rhinoDoc, layer, null);

                    // One attribute set is shared by every baked object, so all of them land on
                    // the same layer.
                    var atts = new Rhino.DocObjects.ObjectAttributes { LayerIndex = layerIdx };
                    foreach (var param in comp.Params.Output)
                    {
                        // Parameters that are bake-aware bake themselves directly
                        if (param is IGH_BakeAwareObject bakeAware && bakeAware.IsBakeCapable)
                        {
                            // The output parameter appends the GUIDs of the Rhino objects it
                            // creates, and their count is added to the total.
                            var guids = new List<Guid>();
                            bakeAware.BakeGeometry(rhinoDoc, atts, guids);
                            bakedCount += guids.Count;
                        }
                        else if (param.VolatileData != null)
                        {
                            // Fallback: bake each bake-aware item of the volatile data
                            foreach (var goo in param.VolatileData.AllData(true))
                            {
                                // Items that are not bake-aware, or whose BakeGeometry returns
                                // false, are skipped and not counted. AllData(true) leaves out
                                // null entries.
                                if (goo is IGH_BakeAwareData bakeObj && bakeObj.BakeGeometry(rhinoDoc, atts, out _))
                                {
                                    bakedCount++;
                                }
                            }
                        }
                    }
                    msg = $"Baked {bakedCount} objects from '{comp.NickName}' to layer '{layer}'.";
                }
                else
                {
                    msg = $"Component '{(string.IsNullOrEmpty(target) ? name : target)}' not found.";
                }
            });

            return new { success = bakedCount > 0, bakedCount, message = msg };
        }

        // ========================================================================
        // High-Order Graph Manipulation & Intelligent Wiring Handlers
        // ========================================================================

        private static object HandleAddComponent(string json)
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // 'name' is required and may be a full name or a nickname from the component library.
            // x and y default to 100.
            string name = root.GetProperty("name").GetString() ?? "";
            // x and y are read as doubles and narrowed to float canvas coordinates.
            float x = root.TryGetProperty("x", out var xProp) ? (float)xProp.GetDouble() : 100;
            float y = root.TryGetProperty("y", out var yProp) ? (float)yProp.GetDouble() : 100;

            string newId = "";
            bool success = false;
            string msg = "";

            Rhino.RhinoApp.InvokeOnUiThread(() =>
            {
                var ghDoc = GetActiveDocument();
                if (ghDoc == null) { msg = "No active document"; return; }

                // The first proxy in the component server's order whose name or nickname matches
                // wins, so a nickname shared by several library entries picks whichever entry is
                // listed first.
                var proxy = Instances.ComponentServer.ObjectProxies.FirstOrDefault(p => 
                    p.Desc.Name.Equals(name, StringComparison.OrdinalIgnoreCase) || 
                    p.Desc.NickName.Equals(name, StringComparison.OrdinalIgnoreCase));

                if (proxy != null)
                {
                    var instance = proxy.CreateInstance();
                    // If the proxy yields no instance, nothing is added and the reply has success
                    // false with an empty message.
                    if (instance != null)
                    {
                        // Attributes must exist before a pivot can be set on them.
                        instance.CreateAttributes();
                        instance.Attributes.Pivot = new System.Drawing.PointF(x, y);
                        ghDoc.AddObject(instance, false);
                        ghDoc.NewSolution(false);
                        
                        newId = instance.InstanceGuid.ToString();
                        success = true;
                        msg = $"Added '{name}' at ({x}, {y})";
                    }
                }
                else
                {
                    msg = $"Component '{name}' not found in Grasshopper library.";
                }
            });

            // The GUID of the new instance is returned, so later calls can address it by id.
            return new { success, guid = newId, message = msg };
        }

        private static object HandleDeleteComponent(string json)
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // 'id' is required and must parse as a GUID; any other string makes the Guid
            // constructor throw.
            string id = root.GetProperty("id").GetString() ?? "";

            bool success = false;
            string msg = "";

            Rhino.RhinoApp.InvokeOnUiThread(() =>
            {
                var ghDoc = GetActiveDocument();
                if (ghDoc == null) { msg = "No active document"; return; }

                // Searches top-level objects by GUID, so any document object can be removed this
                // way, not only components.
                var obj = ghDoc.FindObject(new Guid(id), true);
                if (obj != null)
                {
                    ghDoc.RemoveObject(obj, false);
                    ghDoc.NewSolution(false);
                    success = true;
                    msg = $"Deleted object '{id}'";
                }
                else
                {
                    msg = $"Object '{id}' not found.";
                }
            });

            return new { success, message = msg };
        }

        /// <summary>
        /// Wires by position: 'fromParam' indexes the source component's outputs and 'toParam'
        /// indexes the target's inputs, both defaulting to 0. Both ends must be components and both
        /// indices must be in range, or nothing changes. AddSource adds the wire beside any
        /// existing ones instead of replacing them.
        /// </summary>
        private static object HandleConnectWire(string json)
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            string fromId = root.GetProperty("fromId").GetString() ?? "";
            // Here 'fromParam' is an integer index, and GetInt32 throws on a string. In the
            // smart-wire endpoint the same key is a string.
            int fromParam = root.TryGetProperty("fromParam", out var fp) ? fp.GetInt32() : 0;
            string toId = root.GetProperty("toId").GetString() ?? "";
            int toParam = root.TryGetProperty("toParam", out var tp) ? tp.GetInt32() : 0;

            bool success = false;
            string msg = "";

            Rhino.RhinoApp.InvokeOnUiThread(() =>
            {
                var ghDoc = GetActiveDocument();
                if (ghDoc == null) { msg = "No active document"; return; }

                var compFrom = ghDoc.FindObject(new Guid(fromId), true) as IGH_Component;
                var compTo = ghDoc.FindObject(new Guid(toId), true) as IGH_Component;

                // Example: for a source with a single output, fromParam 1 fails the bound check (1
                // < 1 is false) and the reply reports no match.
                if (compFrom != null && compTo != null && fromParam >= 0 && fromParam < compFrom.Params.Output.Count && toParam >= 0 && toParam < compTo.Params.Input.Count)
                {
                    var outputParam = compFrom.Params.Output[fromParam];
                    var inputParam = compTo.Params.Input[toParam];
                    inputParam.AddSource(outputParam);
                    ghDoc.NewSolution(false);
                    success = true;
                    msg = $"Connected '{compFrom.NickName}[{fromParam}]' -> '{compTo.NickName}[{toParam}]'";
                }
                else
                {
                    msg = "Could not find matching components or parameter indices.";
                }
            });

            return new { success, message = msg };
        }

        /// <summary>
        /// Finds a SeldenexAnythingButtonComponent by id, or by nickname given as 'label'. When
        /// neither is given, the third clause matches every button, so the first one in document
        /// order is triggered.
        /// </summary>
        private static object HandleTriggerAnythingButton(string json)
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            string target = root.TryGetProperty("id", out var idProp) ? idProp.GetString() ?? "" : "";
            string label = root.TryGetProperty("label", out var labelProp) ? labelProp.GetString() ?? "" : "";

            bool success = false;
            string msg = "";

            Rhino.RhinoApp.InvokeOnUiThread(() =>
            {
                var ghDoc = GetActiveDocument();
                if (ghDoc == null) { msg = "No active document"; return; }

                var btn = ghDoc.Objects.OfType<BelviRel.Grasshopper.Plugin.Components.SeldenexAnythingButtonComponent>().FirstOrDefault(b =>
                    (!string.IsNullOrEmpty(target) && b.InstanceGuid.ToString().Equals(target, StringComparison.OrdinalIgnoreCase)) ||
                    (!string.IsNullOrEmpty(label) && b.NickName.Equals(label, StringComparison.OrdinalIgnoreCase)) ||
                    (string.IsNullOrEmpty(target) && string.IsNullOrEmpty(label)));

                if (btn != null)
                {
                    // ExecuteAction runs on the UI thread. success reports only that a button was
                    // found and called.
                    btn.ExecuteAction();
                    success = true;
                    msg = $"Triggered AnythingButton '{btn.NickName}'.";
                }
                else
                {
                    msg = "No matching AnythingButton found on canvas.";
                }
            });

            return new { success, message = msg };
        }

        /// <summary>
        /// Collects every active object whose message level is not Blank, so objects that carry
        /// only remarks are listed too. errorCount is therefore the number of flagged objects, not
        /// the number of messages. The input parameters of components are checked the same way;
        /// output parameters are not.
        /// </summary>
        private static object GetDiagnostics()
        {
            var doc = GetActiveDocument();
            if (doc == null) return new { error = "No active Grasshopper document found." };

            var diags = new List<object>();
            foreach (var obj in doc.Objects)
            {
                if (obj is IGH_ActiveObject activeObj && activeObj.RuntimeMessageLevel != GH_RuntimeMessageLevel.Blank)
                {
                    var errors = activeObj.RuntimeMessages(GH_RuntimeMessageLevel.Error);
                    var warnings = activeObj.RuntimeMessages(GH_RuntimeMessageLevel.Warning);
                    
                    var params_diag = new List<object>();
                    if (activeObj is IGH_Component comp)
                    {
                        foreach (var p in comp.Params.Input)
                        {
                            if (p.RuntimeMessageLevel != GH_RuntimeMessageLevel.Blank)
                            {
                                params_diag.Add(new
                                {
                                    parameter = p.NickName,
                                    level = p.RuntimeMessageLevel.ToString(),
                                    errors = p.RuntimeMessages(GH_RuntimeMessageLevel.Error),
                                    warnings = p.RuntimeMessages(GH_RuntimeMessageLevel.Warning)
                                });
                            }
                        }
                    }

                    diags.Add(new
                    {
                        id = activeObj.InstanceGuid.ToString(),
                        name = activeObj.NickName,
                        type = activeObj.GetType().Name,
                        level = activeObj.RuntimeMessageLevel.ToString(),
                        errors,
                        warnings,
                        inputDiagnostics = params_diag
                    });
                }
            }

            return new { errorCount = diags.Count, documentName = doc.DisplayName, diagnostics = diags };
        }

        /// <summary>
        /// Every setting has a default: min 0, max 100, value equal to min, 2 decimals and the
        /// float type. So a body holding only a name and 'max': 10 resets that slider to a 0..10
        /// float range with value 0 and two decimals. Type, decimals, minimum and maximum are all
        /// set before the value, so the value is applied against the new range.
        /// </summary>
        private static object HandleConfigureSlider(string json)
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            string target = root.TryGetProperty("id", out var idProp) ? idProp.GetString() ?? "" : "";
            string name = root.TryGetProperty("name", out var nameProp) ? nameProp.GetString() ?? "" : "";
            double min = root.TryGetProperty("min", out var minProp) ? minProp.GetDouble() : 0.0;
            double max = root.TryGetProperty("max", out var maxProp) ? maxProp.GetDouble() : 100.0;
            double val = root.TryGetProperty("value", out var valProp) ? valProp.GetDouble() : min;
            int decimals = root.TryGetProperty("decimals", out var decProp) ? decProp.GetInt32() : 2;
            bool isInt = root.TryGetProperty("integer", out var intProp) && intProp.GetBoolean();

            bool success = false;
            string msg = "";

            Rhino.RhinoApp.InvokeOnUiThread(() =>
            {
                var ghDoc = GetActiveDocument();
                if (ghDoc == null) { msg = "No active document"; return; }

                var slider = ghDoc.Objects.OfType<global::Grasshopper.Kernel.Special.GH_NumberSlider>().FirstOrDefault(s =>
                    (!string.IsNullOrEmpty(target) && s.InstanceGuid.ToString().Equals(target, StringComparison.OrdinalIgnoreCase)) ||
                    (!string.IsNullOrEmpty(name) && s.NickName.Equals(name, StringComparison.OrdinalIgnoreCase)));

                if (slider != null)
                {
                    slider.Slider.Type = isInt ? global::Grasshopper.GUI.Base.GH_SliderAccuracy.Integer : global::Grasshopper.GUI.Base.GH_SliderAccuracy.Float;
                    slider.Slider.DecimalPlaces = decimals;
                    slider.Slider.Minimum = (decimal)min;
                    slider.Slider.Maximum = (decimal)max;
                    slider.SetSliderValue((decimal)val);
                    slider.ExpireSolution(true);
                    success = true;
                    msg = $"Configured slider '{slider.NickName}': range [{min}..{max}], value={val}, int={isInt}.";
                }
                else
                {
                    msg = $"Slider '{(string.IsNullOrEmpty(target) ? name : target)}' not found.";
                }
            });

            return new { success, message = msg };
        }

        private static object HandleToggleComponentState(string json)
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            string target = root.TryGetProperty("id", out var idProp) ? idProp.GetString() ?? "" : "";
            string name = root.TryGetProperty("name", out var nameProp) ? nameProp.GetString() ?? "" : "";
            // When 'locked' or 'hidden' is absent, that state is left unchanged; when present, it
            // must be a JSON boolean.
            bool? locked = root.TryGetProperty("locked", out var lockProp) ? lockProp.GetBoolean() : null;
            bool? hidden = root.TryGetProperty("hidden", out var hideProp) ? hideProp.GetBoolean() : null;

            bool success = false;
            string msg = "";

            Rhino.RhinoApp.InvokeOnUiThread(() =>
            {
                var ghDoc = GetActiveDocument();
                if (ghDoc == null) { msg = "No active document"; return; }

                // Searches all active objects, so standalone parameters can be locked or hidden as
                // well as components.
                var obj = ghDoc.Objects.OfType<IGH_ActiveObject>().FirstOrDefault(o =>
                    (!string.IsNullOrEmpty(target) && o.InstanceGuid.ToString().Equals(target, StringComparison.OrdinalIgnoreCase)) ||
                    (!string.IsNullOrEmpty(name) && o.NickName.Equals(name, StringComparison.OrdinalIgnoreCase)));

                if (obj != null)
                {
                    if (locked.HasValue) obj.Locked = locked.Value;
                    // Hiding applies only to objects that have a preview; for any other object the
                    // flag is ignored without an error.
                    if (hidden.HasValue && obj is IGH_PreviewObject p) p.Hidden = hidden.Value;
                    // Expires with recompute even when neither flag was sent. The message reports
                    // only the resulting lock state.
                    obj.ExpireSolution(true);
                    success = true;
                    msg = $"Updated state on '{obj.NickName}' (locked={obj.Locked})";
                }
                else
                {
                    msg = "Component not found.";
                }
            });

            return new { success, message = msg };
        }

        /// <summary>
        /// Wires by name instead of by index. 'from' and 'to' match a component's nickname, name or
        /// GUID, and the first hit in document order wins. The optional 'fromParam' and 'toParam'
        /// are resolved through FindParam. With 'replace' true, the target input's existing sources
        /// are removed first; otherwise the new wire is added beside them.
        /// </summary>
        private static object HandleSmartWire(string json)
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            string from = root.GetProperty("from").GetString() ?? "";
            // Here 'fromParam' and 'toParam' are strings. A number-valued JSON property makes
            // GetString throw, so indices must be sent as text such as '1'.
            string fromParamName = root.TryGetProperty("fromParam", out var fp) ? fp.GetString() ?? "" : "";
            string to = root.GetProperty("to").GetString() ?? "";
            string toParamName = root.TryGetProperty("toParam", out var tp) ? tp.GetString() ?? "" : "";
            bool replace = root.TryGetProperty("replace", out var rep) && rep.GetBoolean();

            bool success = false;
            string msg = "";

            Rhino.RhinoApp.InvokeOnUiThread(() =>
            {
                var ghDoc = GetActiveDocument();
                if (ghDoc == null) { msg = "No active document"; return; }

                var srcComp = ghDoc.Objects.OfType<IGH_Component>().FirstOrDefault(c =>
                    c.NickName.Equals(from, StringComparison.OrdinalIgnoreCase) || 
                    c.Name.Equals(from, StringComparison.OrdinalIgnoreCase) || 
                    c.InstanceGuid.ToString().Equals(from, StringComparison.OrdinalIgnoreCase));

                var tgtComp = ghDoc.Objects.OfType<IGH_Component>().FirstOrDefault(c =>
                    c.NickName.Equals(to, StringComparison.OrdinalIgnoreCase) || 
                    c.Name.Equals(to, StringComparison.OrdinalIgnoreCase) || 
                    c.InstanceGuid.ToString().Equals(to, StringComparison.OrdinalIgnoreCase));

                // When no component matches 'from', a top-level standalone parameter such as a
                // slider is tried by nickname or GUID and wired into the target input. Every
                // failure on this branch, including a missing target or input, is reported as
                // source not found.
                if (srcComp == null)
                {
                    var srcParam = ghDoc.Objects.OfType<IGH_Param>().FirstOrDefault(p =>
                        p.NickName.Equals(from, StringComparison.OrdinalIgnoreCase) || p.InstanceGuid.ToString().Equals(from, StringComparison.OrdinalIgnoreCase));
                    if (srcParam != null && tgtComp != null)
                    {
                        var inParam = FindParam(tgtComp.Params.Input, toParamName);
                        if (inParam != null)
                        {
                            if (replace) inParam.RemoveAllSources();
                            inParam.AddSource(srcParam);
                            ghDoc.NewSolution(false);
                            success = true;
                            msg = $"Wired '{srcParam.NickName}' -> '{tgtComp.NickName}.{inParam.NickName}'";
                        }
                    }
                    if (!success) msg = $"Source '{from}' not found.";
                    // Returns here, so the component-to-component path below never runs for a
                    // parameter source.
                    return;
                }

                // Reached only when the source is a component, so a missing target is reported by
                // name.
                if (tgtComp == null) { msg = $"Target '{to}' not found."; return; }

                var outParam = FindParam(srcComp.Params.Output, fromParamName);
                var inputParam = FindParam(tgtComp.Params.Input, toParamName);

                if (outParam != null && inputParam != null)
                {
                    if (replace) inputParam.RemoveAllSources();
                    inputParam.AddSource(outParam);
                    ghDoc.NewSolution(false);
                    success = true;
                    msg = $"Wired '{srcComp.NickName}.{outParam.NickName}' -> '{tgtComp.NickName}.{inputParam.NickName}'";
                }
                else
                {
                    msg = $"Could not match parameters: '{fromParamName}' on '{srcComp.NickName}' or '{toParamName}' on '{tgtComp.NickName}'.";
                }
            });

            return new { success, message = msg };
        }

        /// <summary>
        /// Resolves a parameter from a query in a fixed order. An empty query gives the first
        /// parameter, or null for an empty list. An integer in range picks by index. After that
        /// come an exact nickname, an exact name, and finally the first nickname containing the
        /// query, all ignoring case. For inputs named A and B, '1' gives B, 'a' gives A, and '7' is
        /// out of range, so it falls through to the name steps.
        /// </summary>
        private static IGH_Param? FindParam(IEnumerable<IGH_Param> list, string query)
        {
            // Copied to a list so that it can be indexed and scanned several times.
            var arr = list.ToList();
            if (string.IsNullOrEmpty(query)) return arr.FirstOrDefault();
            if (int.TryParse(query, out int idx) && idx >= 0 && idx < arr.Count) return arr[idx];
            return arr.FirstOrDefault(p => p.NickName.Equals(query, StringComparison.OrdinalIgnoreCase)) ??
                   arr.FirstOrDefault(p => p.Name.Equals(query, StringComparison.OrdinalIgnoreCase)) ??
                   arr.FirstOrDefault(p => p.NickName.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// 'to' names the target component by nickname or GUID, not by its full name, and 'toParam'
        /// picks the input through FindParam. An empty or absent 'from' clears every source of that
        /// input; otherwise the first source whose nickname or GUID matches is removed. A source's
        /// nickname is that of the wired parameter, not of its owning component.
        /// </summary>
        private static object HandleDisconnectWire(string json)
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            string target = root.GetProperty("to").GetString() ?? "";
            string paramName = root.TryGetProperty("toParam", out var tp) ? tp.GetString() ?? "" : "";
            string from = root.TryGetProperty("from", out var fr) ? fr.GetString() ?? "" : "";

            bool success = false;
            string msg = "";

            Rhino.RhinoApp.InvokeOnUiThread(() =>
            {
                var ghDoc = GetActiveDocument();
                if (ghDoc == null) { msg = "No active document"; return; }

                var comp = ghDoc.Objects.OfType<IGH_Component>().FirstOrDefault(c =>
                    c.NickName.Equals(target, StringComparison.OrdinalIgnoreCase) ||
                    c.InstanceGuid.ToString().Equals(target, StringComparison.OrdinalIgnoreCase));

                if (comp != null)
                {
                    var inParam = FindParam(comp.Params.Input, paramName);
                    // If the input cannot be resolved, the reply has success false and an empty
                    // message.
                    if (inParam != null)
                    {
                        if (string.IsNullOrEmpty(from))
                        {
                            inParam.RemoveAllSources();
                            msg = $"Cleared all inputs on '{comp.NickName}.{inParam.NickName}'.";
                        }
                        else
                        {
                            var src = inParam.Sources.FirstOrDefault(s => s.NickName.Equals(from, StringComparison.OrdinalIgnoreCase) || s.InstanceGuid.ToString().Equals(from, StringComparison.OrdinalIgnoreCase));
                            // success and the message are set whether or not a matching source was
                            // found and removed.
                            if (src != null) inParam.RemoveSource(src);
                            msg = $"Disconnected '{from}' from '{comp.NickName}.{inParam.NickName}'.";
                        }
                        ghDoc.NewSolution(false);
                        success = true;
                    }
                }
                else
                {
                    msg = $"Component '{target}' not found.";
                }
            });

            return new { success, message = msg };
        }

        /// <summary>
        /// Previews the data held by one parameter. 'isOutput' defaults to true when absent, so
        /// outputs are searched unless it is sent as false.
        /// </summary>
        private static object HandleInspectWire(string json)
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            string compQuery = root.GetProperty("component").GetString() ?? "";
            string paramQuery = root.TryGetProperty("param", out var pp) ? pp.GetString() ?? "" : "";
            bool isOutput = !root.TryGetProperty("isOutput", out var io) || io.GetBoolean();

            object? result = null;
            string msg = "";

            Rhino.RhinoApp.InvokeOnUiThread(() =>
            {
                var ghDoc = GetActiveDocument();
                if (ghDoc == null) { msg = "No active document"; return; }

                var comp = ghDoc.Objects.OfType<IGH_Component>().FirstOrDefault(c =>
                    c.NickName.Equals(compQuery, StringComparison.OrdinalIgnoreCase) ||
                    c.InstanceGuid.ToString().Equals(compQuery, StringComparison.OrdinalIgnoreCase));

                if (comp != null)
                {
                    var p = FindParam(isOutput ? comp.Params.Output : comp.Params.Input, paramQuery);
                    if (p != null)
                    {
                        var data = p.VolatileData;
                        List<object> branches = new List<object>();
                        if (data != null)
                        {
                            // Each branch reports its full item count but at most its first five
                            // values, as strings. A branch of 12 items gives itemCount 12 and five
                            // values, and null items show as 'null'.
                            foreach (var path in data.Paths)
                            {
                                var list = data.get_Branch(path);
                                var values = new List<string>();
                                for (int i = 0; i < Math.Min(5, list.Count); i++)
                                {
                                    values.Add(list[i]?.ToString() ?? "null");
                                }
                                branches.Add(new
                                {
                                    path = path.ToString(),
                                    itemCount = list.Count,
                                    values
                                });
                            }
                        }
                        result = new
                        {
                            component = comp.NickName,
                            parameter = p.NickName,
                            type = p.TypeName,
                            itemCount = data?.DataCount ?? 0,
                            branchCount = data?.PathCount ?? 0,
                            branches
                        };
                    }
                    else msg = $"Parameter '{paramQuery}' not found on '{comp.NickName}'.";
                }
                else msg = $"Component '{compQuery}' not found.";
            });

            // When nothing was found, the error object carries the message set on the UI thread.
            return result ?? new { error = msg };
        }

        /// <summary>
        /// 'title' is required. 'components' lists nicknames or GUIDs. When it is absent or empty,
        /// every top-level object is put in the group, existing groups included.
        /// </summary>
        private static object HandleCreateGroup(string json)
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            string title = root.GetProperty("title").GetString() ?? "New Group";
            string colorHex = root.TryGetProperty("color", out var c) ? c.GetString() ?? "#38bdf8" : "#38bdf8";
            var targetNames = new List<string>();
            if (root.TryGetProperty("components", out var array))
            {
                // Each array item must be a JSON string or null, and null entries become empty
                // strings.
                foreach (var item in array.EnumerateArray()) targetNames.Add(item.GetString() ?? "");
            }

            bool success = false;
            string msg = "";

            Rhino.RhinoApp.InvokeOnUiThread(() =>
            {
                var ghDoc = GetActiveDocument();
                if (ghDoc == null) { msg = "No active document"; return; }

                var group = new global::Grasshopper.Kernel.Special.GH_Group { NickName = title };
                try
                {
                    // If the color string cannot be parsed, the exception is swallowed here and
                    // the group keeps its default colour.
                    var color = System.Drawing.ColorTranslator.FromHtml(colorHex);
                    // Alpha is fixed at 120 out of 255, so the group fill is translucent whatever
                    // alpha the hex string carried.
                    group.Colour = System.Drawing.Color.FromArgb(120, color.R, color.G, color.B);
                }
                catch { }

                int claimed = 0;
                foreach (var obj in ghDoc.Objects)
                {
                    // Each object is added at most once, even when several names in the list match
                    // it.
                    if (targetNames.Count == 0 || targetNames.Any(t => 
                        obj.NickName.Equals(t, StringComparison.OrdinalIgnoreCase) || 
                        obj.InstanceGuid.ToString().Equals(t, StringComparison.OrdinalIgnoreCase)))
                    {
                        group.AddObject(obj.InstanceGuid);
                        claimed++;
                    }
                }

                // With no matches, the group is dropped and never added to the document.
                if (claimed > 0)
                {
                    group.ExpireCaches();
                    ghDoc.AddObject(group, false);
                    ghDoc.NewSolution(false);
                    success = true;
                    msg = $"Created group '{title}' enclosing {claimed} objects.";
                }
                else msg = "No matching components found to group.";
            });

            return new { success, message = msg };
        }

        /// <summary>
        /// Places components in columns by their longest chain of component sources. A component
        /// with no component feeding it goes in column 0, and every other one goes one column to
        /// the right of its deepest source. Only components move. Sliders, panels and other
        /// standalone parameters keep their places and never count as sources, because they are
        /// never given a column.
        /// </summary>
        private static object HandleAutoLayout()
        {
            int rearranged = 0;
            Rhino.RhinoApp.InvokeOnUiThread(() =>
            {
                var ghDoc = GetActiveDocument();
                if (ghDoc == null) return;

                // Only components take part. If there are none, the method returns before any
                // solution is started.
                var comps = ghDoc.Objects.OfType<IGH_Component>().ToList();
                if (comps.Count == 0) return;

                // Maps each component's GUID to its column, and is updated in place on each pass.
                var layers = new Dictionary<Guid, int>();
                // One pass per component, so a column is right even when a source comes later in document order
                for (int pass = 0; pass < comps.Count; pass++)
                foreach (var comp in comps)
                {
                    // Sources that have no column yet are ignored in this pass. Example, with
                    // document order C, B, A and wires A→B→C: pass 0 puts all three at 0, pass 1
                    // sets B and C to 1, and pass 2 sets C to 2, ending with A at 0, B at 1 and C
                    // at 2.
                    int maxPrev = -1;
                    foreach (var inputParam in comp.Params.Input)
                    {
                        foreach (var src in inputParam.Sources)
                        {
                            // A source is an output parameter. Its top-level object is the
                            // component that owns it, or the parameter itself when it stands
                            // alone.
                            var topLevel = src.Attributes?.GetTopLevel?.DocObject;
                            if (topLevel != null && layers.TryGetValue(topLevel.InstanceGuid, out int pLayer))
                            {
                                maxPrev = Math.Max(maxPrev, pLayer);
                            }
                        }
                    }
                    layers[comp.InstanceGuid] = maxPrev + 1;
                }

                // Columns are visited in increasing index order.
                var grouped = layers.GroupBy(kv => kv.Value).OrderBy(g => g.Key);
                float startX = 100f;
                float spacingX = 260f;
                float spacingY = 110f;

                foreach (var layerGroup in grouped)
                {
                    // Column k sits at x = 100 + 260·k, so column 2 is at 620. Within a column, y
                    // starts at 100 and steps by 110.
                    float x = startX + (layerGroup.Key * spacingX);
                    float curY = 100f;
                    foreach (var kv in layerGroup)
                    {
                        var obj = ghDoc.FindObject(kv.Key, true);
                        if (obj != null)
                        {
                            obj.Attributes.Pivot = new System.Drawing.PointF(x, curY);
                            curY += spacingY;
                            rearranged++;
                        }
                    }
                }
                ghDoc.NewSolution(false);
            });

            // With no document or no components the count stays 0 and success is false, but the
            // message still reads 'Auto-arranged 0 components.'
            return new { success = rearranged > 0, rearranged, message = $"Auto-arranged {rearranged} components." };
        }

        /// <summary>
        /// 'text' is required. Position defaults to (100, 100) and size to 200 by 120. The note is
        /// a panel whose user text is set directly.
        /// </summary>
        private static object HandleAddNote(string json)
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            string text = root.GetProperty("text").GetString() ?? "";
            float x = root.TryGetProperty("x", out var xp) ? (float)xp.GetDouble() : 100;
            float y = root.TryGetProperty("y", out var yp) ? (float)yp.GetDouble() : 100;
            float w = root.TryGetProperty("width", out var wp) ? (float)wp.GetDouble() : 200;
            float h = root.TryGetProperty("height", out var hp) ? (float)hp.GetDouble() : 120;

            string newId = "";
            bool success = false;

            Rhino.RhinoApp.InvokeOnUiThread(() =>
            {
                var ghDoc = GetActiveDocument();
                if (ghDoc == null) return;

                var notePanel = new global::Grasshopper.Kernel.Special.GH_Panel();
                notePanel.CreateAttributes();
                notePanel.SetUserText(text);
                notePanel.Attributes.Pivot = new System.Drawing.PointF(x, y);
                // Bounds are set explicitly after the pivot, so the panel gets the requested width
                // and height with its corner at that point.
                notePanel.Attributes.Bounds = new System.Drawing.RectangleF(x, y, w, h);
                // No new solution is started after the note is added.
                ghDoc.AddObject(notePanel, false);
                
                newId = notePanel.InstanceGuid.ToString();
                success = true;
            });

            // The message is built from the requested position, so it reads the same when no
            // document was found; success and guid show the real outcome.
            return new { success, guid = newId, message = $"Added note panel at ({x}, {y})." };
        }
    }
}
