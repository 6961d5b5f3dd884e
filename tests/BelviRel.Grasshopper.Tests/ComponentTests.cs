using System;
using System.Drawing;
using System.Linq;
using BelviRel.Grasshopper.Core.Convention;
using BelviRel.Grasshopper.Core.Rendering;
using BelviRel.Grasshopper.Plugin.Components;
using BelviRel.Grasshopper.Plugin.Execution;
using BelviRel.Grasshopper.Plugin.Reflection;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Special;
using Rhino;
using Xunit;
using static BelviRel.Grasshopper.Tests.TestHost;

namespace BelviRel.Grasshopper.Tests
{
    public class ComponentTests
    {
        [Fact]
        public void FormComponent_SummaryCountsTheGroupedParameters()
        {
            var document = Open();
            var form = Place<BelviRelFormModifierComponent>(document);

            document.NewSolution(false);

            // Three grouped inputs and one output are counted, with Site as the geometry input and
            // Result as the geometry output.
            Assert.Equal("Inputs: 3, Outputs: 1, GeomIn: Site, GeomOut: Result", Output(form, 0));
        }

        [Fact]
        public void Executor_WritesFormValuesSolvesOnceAndBakesOutputsOntoTheLayer()
        {
            var document = Open();
            var model = new FormModel(GHModifiersNamingConvention.ToSchemaList(GhDocumentParameterWalker.Walk(document)));
            // ToDictionary throws if two fields share a name, so the walked document must give
            // each field a unique name.
            var fields = model.Sections.SelectMany(s => s.Fields).ToDictionary(f => f.Name);
            fields["Width"].SetValue(7.5);
            fields["Flip"].SetValue(true);
            fields["Label"].SetValue("Changed");

            var result = GhDefinitionExecutor.Execute(document, model, true, "BelviRel::Test");
            // The second run checks repeat behaviour: the layer path is reused rather than added
            // again, while each run bakes its outputs anew.
            GhDefinitionExecutor.Execute(document, model, true, "BelviRel::Test");

            Assert.Equal(3, result.UpdatedParametersCount);
            Assert.Equal(7.5m, Find<GH_NumberSlider>(document, "Width").CurrentValue);
            Assert.True(Find<GH_BooleanToggle>(document, "Flip").Value);
            Assert.Equal("Changed", Find<GH_Panel>(document, "Label").UserText);
            // Area holding 7.5 shows that the definition was solved after the slider took its new
            // value.
            Assert.Equal(7.5, Find<Param_Number>(document, "Area").VolatileData.AllData(true).Single().Value);
            Assert.Equal(2, result.BakedObjectCount);
            var rhino = RhinoDoc.ActiveDoc;
            // There are exactly two layers after two runs: BelviRel, then Test as its child, which
            // the full path finds at index 1.
            Assert.Equal(new[] { "BelviRel", "Test" }, rhino.Layers.Select(l => l.Name));
            Assert.Equal(1, rhino.Layers.FindByFullPath("BelviRel::Test", -1));
            // Two baked objects per run over two runs gives four objects, and all of them sit on
            // the Test layer.
            Assert.Equal(4, rhino.Objects.Count);
            Assert.All(rhino.Objects, o => Assert.Equal(1, o.Attributes.LayerIndex));
        }

        [Fact]
        public void ArvrPublish_GivesRoomUrlStatusAndQrOrWaitsForGeometry()
        {
            var document = Open();
            var named = Place<SeldenexARVRPublishComponent>(document);
            var generated = Place<SeldenexARVRPublishComponent>(document, 600, 300);
            var empty = Place<SeldenexARVRPublishComponent>(document, 600, 500);
            var result = Find<Param_Geometry>(document, "Result");
            named.Params.Input[0].AddSource(result);
            generated.Params.Input[0].AddSource(result);
            // The named component gets a padded, mixed-case name, which the assertions expect to
            // become the room id my-room. The generated component gets no name and so receives an
            // et- id with six hex digits. The empty component has no geometry source.
            SetInput(named, 1, true);
            SetInput(named, 2, "  My-Room ");
            SetInput(generated, 1, true);
            SetInput(empty, 1, true);

            document.NewSolution(false);

            Assert.IsType<Bitmap>(Output(named, 0));
            Assert.EndsWith("/view/my-room", (string)Output(named, 1));
            Assert.Equal("my-room", Output(named, 2));
            Assert.StartsWith("Published ", (string)Output(named, 3));
            Assert.Matches("^et-[0-9a-f]{6}$", (string)Output(generated, 2));
            Assert.Equal("Waiting for geometry", Output(empty, 3));
        }

        [Fact]
        public void AnythingButton_TriggerPulsesOnceAndOnlyClicksOnTheButtonFire()
        {
            var document = Open();
            var button = Place<SeldenexAnythingButtonComponent>(document, 600, 60);
            SetInput(button, 2, "payload");
            SetInput(button, 3, true);

            document.NewSolution(false);
            // With input 3 true, the trigger output is true for this solution only, and the next
            // expiring solution resets it to false.
            Assert.Equal(true, Output(button, 0));
            Assert.StartsWith("Executed 'Solve' at ", (string)Output(button, 1));
            Assert.Equal("payload", Output(button, 2));
            document.NewSolution(true);
            Assert.Equal(false, Output(button, 0));

            SetInput(button, 3, false);
            document.NewSolution(false);
            Assert.Equal(false, Output(button, 0));

            var canvas = Instances.ActiveCanvas;
            // A press near the component's top misses the button, while a press ten units above
            // its bottom edge lands on it and sets the trigger.
            canvas.MouseDown(new PointF(680, 70));
            Assert.Equal(false, Output(button, 0));
            canvas.MouseDown(new PointF(680, button.Attributes.Bounds.Bottom - 10));
            Assert.Equal(true, Output(button, 0));

            using (var picture = new Bitmap(1000, 600))
            {
                using (var graphics = Graphics.FromImage(picture)) canvas.Paint(graphics);
                var bounds = button.Attributes.Bounds;
                // The point twelve pixels in from the left and fourteen up from the bottom lies
                // inside the painted button, whose fill is expected to be RGB 30, 41, 59.
                Assert.Equal(Color.FromArgb(30, 41, 59).ToArgb(), picture.GetPixel((int)bounds.X + 12, (int)bounds.Bottom - 14).ToArgb());
            }
        }
    }
}
