// The example host program (a stand-in for Grasshopper inside Rhino): starts an Eto application,
// creates the active Rhino document and one Grasshopper document, loads the plug-in as Grasshopper
// does, opens the starter definition and shows the canvas until its window is closed.
using System;
using System.IO;
using System.Reflection;
using Eto.Forms;
using Grasshopper;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Rhino;

namespace ExampleHost
{
    public static class Program
    {
        [STAThread]
        public static void Main()
        {
            var app = new Application(Eto.Platforms.Gtk);
            RhinoDoc.ActiveDoc = new RhinoDoc();
            var document = StarterDefinition.Create();
            Instances.DocumentServer.AddDocument(document);
            Instances.ActiveCanvas = new GH_Canvas { Document = document };

            Instances.ComponentServer.LoadAssembly(typeof(GH_Document).Assembly);
            Instances.ComponentServer.LoadAssembly(Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BelviRel.Grasshopper.Plugin.dll")));

            document.NewSolution(true);
            app.Run(new CanvasWindow(Instances.ActiveCanvas));
        }
    }
}
