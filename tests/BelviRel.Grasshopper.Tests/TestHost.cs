/*
 * Test fixture that stands in for the Rhino/Grasshopper host. Its static constructor runs an Eto
 * Gtk application loop on a background thread as the UI thread and registers the Grasshopper
 * kernel and plug-in assemblies with the component server. Open gives each test a new Rhino
 * document and a new starter definition on the active canvas; Find, Place, SetInput and Output are
 * short helpers for reaching document objects and their data.
 */
using System.Drawing;
using System.Linq;
using System.Threading;
using BelviRel.Grasshopper.Plugin;
using Eto.Forms;
using ExampleHost;
using Grasshopper;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Rhino;

namespace BelviRel.Grasshopper.Tests
{
    /// <summary>
    /// Does the host's part for a test: starts an Eto (Gtk) application whose loop runs on its own
    /// thread as the host's UI thread, loads the plug-in once and opens the starter definition.
    /// </summary>
    internal static class TestHost
    {
        /// <summary>
        /// The running Eto application, used by tests to run code on its loop thread.
        /// </summary>
        public static readonly Application App;

        static TestHost()
        {
            Application app = null;
            var ready = new ManualResetEventSlim();
            // Application must be created and run on the same thread, so the loop gets a dedicated
            // thread.
            new Thread(() =>
            {
                app = new Application(Eto.Platforms.Gtk);
                app.Initialized += (s, e) => ready.Set();
                app.Run();
            }) { IsBackground = true }.Start();
            // Waits for Initialized so that App is ready before any test uses it.
            ready.Wait();
            App = app;
            Instances.ComponentServer.LoadAssembly(typeof(GH_Document).Assembly);
            // Registering both assemblies lets components be created by name, as the bridge's
            // component/add route does.
            Instances.ComponentServer.LoadAssembly(typeof(BelviRelGrasshopperPluginInfo).Assembly);
        }

        public static GH_Document Open()
        {
            // A new RhinoDoc per test, so baked objects and layers from earlier tests do not
            // affect counts.
            RhinoDoc.ActiveDoc = new RhinoDoc();
            var document = StarterDefinition.Create();
            Instances.ActiveCanvas = new GH_Canvas { Document = document };
            // Runs a full solution, so outputs such as Area hold data before the test starts.
            document.NewSolution(true);
            return document;
        }

        /// <summary>
        /// Single throws if no object or more than one object has the nickname, so a test fails
        /// fast on an ambiguous name.
        /// </summary>
        public static T Find<T>(GH_Document document, string nickname) where T : IGH_DocumentObject =>
            document.Objects.OfType<T>().Single(o => o.NickName == nickname);

        /// <summary>
        /// The default pivot (600, 60) is used unless the caller passes coordinates.
        /// </summary>
        public static T Place<T>(GH_Document document, float x = 600, float y = 60) where T : IGH_DocumentObject, new()
        {
            var obj = new T();
            obj.Attributes.Pivot = new PointF(x, y);
            // Adds the object without running a solution; tests call NewSolution when they need
            // computed outputs.
            document.AddObject(obj, false);
            return obj;
        }

        /// <summary>
        /// Sets persistent data, which stays until replaced; a wire into the input takes precedence
        /// over it.
        /// </summary>
        public static void SetInput(IGH_Component component, int index, params object[] values) =>
            ((GH_Param)component.Params.Input[index]).SetPersistentData(values);

        /// <summary>
        /// Returns the first value across all branches, or null when the output is empty.
        /// </summary>
        public static object Output(IGH_Component component, int index) =>
            component.Params.Output[index].VolatileData.AllData(true).Select(g => g.Value).FirstOrDefault();
    }
}
