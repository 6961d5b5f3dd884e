/*
 * End-to-end tests of the HTTP bridge that exposes the open Grasshopper document on loopback. Each
 * test opens a fresh starter definition through TestHost and then calls bridge routes with
 * synchronous HTTP requests. It checks the results in the JSON responses and in the document
 * objects themselves. The groups of routes are reading, setting inputs, editing, wiring, solving
 * and baking, plus request rules such as Origin checks and error replies. One test also checks
 * that a read made while the UI thread is halfway through a change sees the document without the
 * half-done change.
 */
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using BelviRel.Grasshopper.Plugin.Components;
using BelviRel.Grasshopper.Plugin.Mcp;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Special;
using Rhino;
using Rhino.Geometry;
using Xunit;
using static BelviRel.Grasshopper.Tests.TestHost;

namespace BelviRel.Grasshopper.Tests
{
    public class McpBridgeTests
    {
        /// <summary>
        /// One client is shared by every request; the bridge port is read per request, because the
        /// bridge chooses it when it starts.
        /// </summary>
        private static readonly HttpClient Client = new HttpClient();

        private static HttpResponseMessage Send(HttpMethod method, string path, string body = null, string origin = null)
        {
            var request = new HttpRequestMessage(method, $"http://127.0.0.1:{GrasshopperMcpBridge.Port}{path}");
            if (body != null) request.Content = new StringContent(body, Encoding.UTF8, "application/json");
            if (origin != null) request.Headers.Add("Origin", origin);
            // Blocks on the async send so the tests can stay synchronous; bridge work that runs on
            // the host UI thread runs on TestHost's own loop thread, so this wait does not
            // deadlock.
            return Client.SendAsync(request).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Parses the body as JSON whatever the status code, so error replies can be inspected too.
        /// </summary>
        private static JsonElement Json(HttpResponseMessage response) =>
            JsonDocument.Parse(response.Content.ReadAsStringAsync().GetAwaiter().GetResult()).RootElement;

        private static JsonElement Get(string path) => Json(Send(HttpMethod.Get, path));

        private static JsonElement Post(string path, string body = "{}") => Json(Send(HttpMethod.Post, path, body));

        [Fact]
        public void Read_DescribesTheActiveDocument()
        {
            var document = Open();
            // The form component is placed on top of the starter definition, so it is counted in
            // the health object count below.
            Place<BelviRelFormModifierComponent>(document);
            document.NewSolution(false);

            var health = Get("/health");
            var canvas = Get("/canvas");
            var components = Get("/components");
            // Reads the data on the Summary output of the component named SeldenexForm.
            var wire = Post("/inspect/wire", "{\"component\":\"SeldenexForm\",\"param\":\"Summary\"}");

            Assert.Equal("Starter", health.GetProperty("documentName").GetString());
            Assert.Equal(9, health.GetProperty("objectCount").GetInt32());
            // /summary must return the same JSON as /canvas.
            Assert.Equal(canvas.ToString(), Get("/summary").ToString());
            Assert.Equal("Width", canvas.GetProperty("sliders")[0].GetProperty("name").GetString());
            Assert.Equal(4, canvas.GetProperty("sliders")[0].GetProperty("value").GetDouble());
            Assert.Equal("Flip", canvas.GetProperty("toggles")[0].GetProperty("name").GetString());
            Assert.Equal("BelviRel Form", components.GetProperty("components")[0].GetProperty("name").GetString());
            Assert.Equal(3, components.GetProperty("components")[0].GetProperty("inputs").GetArrayLength());
            Assert.Equal(0, Get("/diagnostics").GetProperty("errorCount").GetInt32());
            Assert.Equal("{0}", wire.GetProperty("branches")[0].GetProperty("path").GetString());
            // The single {0} branch holds a text that starts with the input count.
            Assert.StartsWith("Inputs: 3,", wire.GetProperty("branches")[0].GetProperty("values")[0].GetString());

            var changeDone = new ManualResetEventSlim();
            var changing = new ManualResetEventSlim();
            // Adds a component on the UI thread and keeps that thread blocked until the read below
            // has been started.
            App.AsyncInvoke(() =>
            {
                var passing = Place<SeldenexAnythingButtonComponent>(document);
                changing.Set();
                // While this waits, the document holds the extra component, which is removed only
                // after the release.
                changeDone.Wait();
                document.RemoveObject(passing, false);
            });
            changing.Wait();
            var read = Task.Run(() => Get("/components"));
            // Gives the bridge up to 500 ms to answer; the result is read only after the change is
            // released, so the assertion holds only if the read did not see the component present
            // during the change.
            read.Wait(500);
            changeDone.Set();
            // Only the form component is counted, not the temporary AnythingButton.
            Assert.Equal(1, read.Result.GetProperty("count").GetInt32());
        }

        [Fact]
        public void SetInputs_ChangesSlidersAndTogglesAndRecomputes()
        {
            var document = Open();
            var width = Find<GH_NumberSlider>(document, "Width");

            // The lowercase name still finds the slider "Width", so slider lookup by name ignores
            // case.
            Assert.True(Post("/slider", "{\"name\":\"width\",\"value\":6}").GetProperty("success").GetBoolean());
            // The reply arrives after the solution has run, because Area already shows the new
            // value 6.
            Assert.Equal(6.0, Find<Param_Number>(document, "Area").VolatileData.AllData(true).Single().Value);
            // Sets the range and the precision in one call; 15.55 with 1 decimal becomes 15.6, as
            // the assertions below check.
            Post("/slider/configure", $"{{\"id\":\"{width.InstanceGuid}\",\"min\":0,\"max\":20,\"value\":15.55,\"decimals\":1}}");
            Assert.True(Post("/toggle", "{\"name\":\"Flip\",\"value\":true}").GetProperty("success").GetBoolean());
            // An unknown slider name gives success false and no HTTP error.
            Assert.False(Post("/slider", "{\"name\":\"Nope\",\"value\":1}").GetProperty("success").GetBoolean());

            Assert.Equal(20m, width.Slider.Maximum);
            Assert.Equal(15.6m, width.CurrentValue);
            Assert.Equal(15.6, Find<Param_Number>(document, "Area").VolatileData.AllData(true).Single().Value);
            Assert.True(Find<GH_BooleanToggle>(document, "Flip").Value);
        }

        [Fact]
        public void Edit_AddsLocksNotesGroupsArrangesAndDeletes()
        {
            var document = Open();

            // Components are found by their display name and placed at the given canvas
            // coordinates; the reply carries the new instance GUID.
            string id = Post("/component/add", "{\"name\":\"BelviRel AnythingButton\",\"x\":10,\"y\":20}").GetProperty("guid").GetString();
            // "slider" adds a second number slider next to the starter's Width.
            Assert.True(Post("/component/add", "{\"name\":\"slider\"}").GetProperty("success").GetBoolean());
            // An unknown name gives success false.
            Assert.False(Post("/component/add", "{\"name\":\"No Such Thing\"}").GetProperty("success").GetBoolean());
            var button = document.Objects.OfType<SeldenexAnythingButtonComponent>().Single();
            Assert.Equal(id, button.InstanceGuid.ToString());
            Assert.Equal(2, document.Objects.OfType<GH_NumberSlider>().Count());

            // One call can set both the locked and the hidden flag.
            Post("/component/toggle-state", $"{{\"id\":\"{id}\",\"locked\":true,\"hidden\":true}}");
            Assert.True(button.Locked && button.Hidden);

            // A note is stored as a GH_Panel whose user text is the given text.
            string note = Post("/note/add", "{\"text\":\"hello\"}").GetProperty("guid").GetString();
            Assert.Equal("hello", document.Objects.OfType<GH_Panel>().Single(p => p.InstanceGuid.ToString() == note).UserText);

            Assert.True(Post("/group/create", $"{{\"title\":\"Tools\",\"components\":[\"{id}\"]}}").GetProperty("success").GetBoolean());
            Assert.Equal(button.InstanceGuid, Find<GH_Group>(document, "Tools").ObjectIDs.Single());

            var upstream = Place<SeldenexARVRPublishComponent>(document);
            // Wires the upstream component into the button so that the automatic layout sees two
            // connected objects.
            button.Params.Input[2].AddSource(upstream.Params.Output[3]);
            // Two objects are rearranged: the upstream component moves to x 100 and the one it
            // feeds to x 360.
            Assert.Equal(2, Post("/layout/auto").GetProperty("rearranged").GetInt32());
            Assert.Equal(100f, upstream.Attributes.Pivot.X);
            Assert.Equal(360f, button.Attributes.Pivot.X);

            Assert.True(Post("/component/delete", $"{{\"id\":\"{id}\"}}").GetProperty("success").GetBoolean());
            Assert.Empty(document.Objects.OfType<SeldenexAnythingButtonComponent>());
        }

        [Fact]
        public void Wiring_ConnectsSmartWiresAndDisconnectsWithARecompute()
        {
            var document = Open();
            var button = Place<SeldenexAnythingButtonComponent>(document);
            var arvr = Place<SeldenexARVRPublishComponent>(document, 900);
            document.NewSolution(false);

            // Wire ends are found by nickname and parameter name; after the call the ARVR geometry
            // input already holds two items, so the wiring also ran a solution.
            Assert.True(Post("/wire/smart", "{\"from\":\"Result\",\"to\":\"ARVR\",\"toParam\":\"G\"}").GetProperty("success").GetBoolean());
            Assert.Equal(2, arvr.Params.Input[0].VolatileData.DataCount);
            // With explicit GUIDs, output 0 of the button is wired to input 1 of ARVR.
            Post("/wire", $"{{\"fromId\":\"{button.InstanceGuid}\",\"fromParam\":0,\"toId\":\"{arvr.InstanceGuid}\",\"toParam\":1}}");
            Assert.Same(button.Params.Output[0], arvr.Params.Input[1].Sources.Single());

            // Removes only the Result to G wire; the wire added by GUID stays.
            Post("/wire/disconnect", "{\"to\":\"ARVR\",\"toParam\":\"G\",\"from\":\"Result\"}");
            Assert.Equal(0, arvr.Params.Input[0].SourceCount);
            // The input's data is cleared as well, so disconnecting also triggers a recompute.
            Assert.Equal(0, arvr.Params.Input[0].VolatileData.DataCount);
        }

        [Fact]
        public void Run_SolvesBakesAndClicksTheButton()
        {
            var document = Open();
            var button = Place<SeldenexAnythingButtonComponent>(document);
            // Feeds the starter's Result geometry into the button's third input, which gives the
            // bake one object to add.
            button.Params.Input[2].AddSource(Find<Param_Geometry>(document, "Result"));

            Assert.True(Post("/solve").GetProperty("success").GetBoolean());
            // The bake names a nested layer path; the single baked object is a Brep on that layer.
            var bake = Post("/bake", "{\"name\":\"AnythingBtn\",\"layer\":\"BelviRel::Baked\"}");
            Assert.True(Post("/anything-button/click").GetProperty("success").GetBoolean());

            Assert.Equal(1, bake.GetProperty("bakedCount").GetInt32());
            var baked = RhinoDoc.ActiveDoc.Objects.Single();
            Assert.IsType<Brep>(baked.Geometry);
            Assert.Equal(1, baked.Attributes.LayerIndex);
            // The nested layer now exists and its full path resolves to index 1, the same index
            // stored in the baked object's attributes.
            Assert.Equal(1, RhinoDoc.ActiveDoc.Layers.FindByFullPath("BelviRel::Baked", -1));
            // After the click, the button's first output holds true.
            Assert.Equal(true, Output(button, 0));
        }

        [Fact]
        public void RequestRules_OriginOptionsUnknownPathsAndBadBodies()
        {
            Open();

            // Requests with an Origin from outside localhost are refused with 403.
            Assert.Equal(HttpStatusCode.Forbidden, Send(HttpMethod.Get, "/health", origin: "http://evil.example").StatusCode);
            var local = Send(HttpMethod.Get, "/health", origin: "http://localhost:3000");
            // A localhost Origin is echoed back in the CORS header.
            Assert.Equal("http://localhost:3000", local.Headers.GetValues("Access-Control-Allow-Origin").Single());
            // A preflight OPTIONS request is answered with 200 even on a POST-only route.
            Assert.Equal(HttpStatusCode.OK, Send(HttpMethod.Options, "/slider").StatusCode);
            Assert.Contains("not found", Get("/nope").GetProperty("error").GetString());
            // A GET on a route that only accepts POST gets the same not-found error as an unknown
            // path.
            Assert.Contains("not found", Get("/slider").GetProperty("error").GetString());
            var bad = Send(HttpMethod.Post, "/slider", "{bad");
            // A body that is not valid JSON gives 500 with an error property, not a dropped
            // connection.
            Assert.Equal(HttpStatusCode.InternalServerError, bad.StatusCode);
            Assert.True(Json(bad).TryGetProperty("error", out _));
        }
    }
}
