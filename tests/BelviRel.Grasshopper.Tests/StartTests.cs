/*
 * Startup and UI tests. They check that loading the plug-in info starts the MCP bridge and loads
 * its icon. They also check that the Eto form window builds one labelled section per group and one
 * control per parameter type, and that double-clicking the form component opens at most one
 * window, whose Bake button bakes to the layer given on the component input. All Eto work runs
 * inside App.Invoke on TestHost's UI thread; the assertions then check the copied results outside
 * it.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using BelviRel.Grasshopper.Core.Model;
using BelviRel.Grasshopper.Core.Rendering;
using BelviRel.Grasshopper.Plugin;
using BelviRel.Grasshopper.Plugin.Components;
using BelviRel.Grasshopper.Plugin.Mcp;
using BelviRel.Grasshopper.Plugin.UI;
using Eto.Forms;
using Grasshopper;
using Grasshopper.Kernel;
using Rhino;
using Xunit;
using static BelviRel.Grasshopper.Tests.TestHost;

namespace BelviRel.Grasshopper.Tests
{
    public class StartTests
    {
        [Fact]
        public async Task PluginLoad_StartsTheBridgeAndLoadsTheEmbeddedIcon()
        {
            // Stops any bridge already running from earlier tests, so the next line must start it
            // itself.
            GrasshopperMcpBridge.Stop();

            // Creating the plug-in info is enough to start the bridge.
            var info = new BelviRelGrasshopperPluginInfo();

            Assert.True(GrasshopperMcpBridge.IsRunning);
            // The bridge listens on a port within 21049..21058.
            Assert.InRange(GrasshopperMcpBridge.Port, 21049, 21058);
            var health = await new HttpClient().GetStringAsync($"http://127.0.0.1:{GrasshopperMcpBridge.Port}/health");
            Assert.Contains("\"online\"", health);
            Assert.Equal(new Size(24, 24), info.Icon.Size);
            Assert.Equal("BelviRel for Grasshopper", info.Name);
        }

        [Fact]
        public void FormWindow_ShowsOneSectionPerGroupAndAControlPerType()
        {
            var model = new FormModel(new[]
            {
                new ParameterSchema("Width", "Inputs", ParameterType.Number, 4.0),
                new ParameterSchema("Count", "Inputs", ParameterType.Integer, null),
                new ParameterSchema("Label", "Inputs", ParameterType.Text, "a"),
                new ParameterSchema("Flip", "Inputs", ParameterType.Boolean, null),
                new ParameterSchema("Tint", "Inputs B", ParameterType.Color, "#FF0000"),
                new ParameterSchema("Site", "Inputs B", ParameterType.Geometry, null),
                new ParameterSchema("Data", "Inputs B", ParameterType.Unsupported, null),
            });

            List<Control> controls = null;
            App.Invoke(() =>
            {
                // Auto-bake is off, so changing a value does not trigger a bake into a document.
                var window = new SeldenexFormWindow(new GH_Document(), model, autoBake: false);
                window.Show();
                controls = window.Children.ToList();
                // The first stepper is Width's; setting it should write back into the model, as
                // the last assertion checks.
                controls.OfType<NumericStepper>().First().Value = 7;
                window.Close();
            });

            var labels = controls.OfType<Label>().Select(l => l.Text).ToList();
            Assert.Contains("Inputs", labels);
            Assert.Contains("Inputs B", labels);
            // Number uses 3 decimal places and Integer uses 0, both shown as steppers, in schema
            // order.
            Assert.Equal(new[] { 3, 0 }, controls.OfType<NumericStepper>().Select(s => s.DecimalPlaces));
            Assert.Single(controls.OfType<TextBox>());
            // One check box comes from Flip; the other does not come from the model.
            Assert.Equal(2, controls.OfType<CheckBox>().Count());
            Assert.Single(controls.OfType<ColorPicker>());
            // Geometry and unsupported parameters get a descriptive label instead of an input
            // control.
            Assert.Contains(labels, l => l.StartsWith("Site: (no geometry"));
            Assert.Contains(labels, l => l.StartsWith("Data: unsupported parameter type"));
            Assert.Equal(7.0, model.GetValues()["Width"]);
        }

        [Fact]
        public void FormComponent_DoubleClickOpensOneFormWindow()
        {
            var document = Open();
            var form = Place<BelviRelFormModifierComponent>(document);
            // Input 1 is false, and the window's Auto-bake box then shows unchecked; input 2 names
            // the bake layer.
            SetInput(form, 1, false);
            SetInput(form, 2, "Custom::Layer");
            document.NewSolution(false);
            var canvas = Instances.ActiveCanvas;
            // A point 10 units past the component's pivot falls inside the component, so it hits
            // it.
            var inside = new PointF(form.Attributes.Pivot.X + 10, form.Attributes.Pivot.Y + 10);

            canvas.MouseDoubleClick(inside);
            // The second double-click must not open a second window.
            canvas.MouseDoubleClick(inside);

            List<SeldenexFormWindow> windows = null;
            List<string> labels = null;
            bool? autoBake = null;
            App.Invoke(() =>
            {
                windows = App.Windows.OfType<SeldenexFormWindow>().ToList();
                labels = windows.SelectMany(w => w.Children.OfType<Label>()).Select(l => l.Text).ToList();
                autoBake = windows[0].Children.OfType<CheckBox>().Single(c => c.Text.StartsWith("Auto-bake")).Checked;
                // Clicking Bake sends the current result to the layer named on input 2.
                windows[0].Children.OfType<Button>().Single(b => b.Text == "Bake to Rhino").PerformClick();
                windows.ForEach(w => w.Close());
            });

            Assert.Single(windows);
            Assert.False(autoBake);
            // The nested layer was created and resolves to index 1.
            Assert.Equal(1, RhinoDoc.ActiveDoc.Layers.FindByFullPath("Custom::Layer", -1));
            // Two objects were baked, both on the custom layer.
            Assert.Equal(new[] { 1, 1 }, RhinoDoc.ActiveDoc.Objects.Select(o => o.Attributes.LayerIndex));
            Assert.Contains("Inputs", labels);
            Assert.Contains("Width", labels);
        }
    }
}
