// Part of the example host program (a stand-in for Grasshopper): the starter definition it opens.
using System.Drawing;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Special;
using Rhino.Geometry;

namespace ExampleHost
{
    /// <summary>
    /// A small definition as a user opens it: an Inputs group (slider Width, toggle Flip, panel
    /// Label, geometry Site holding a box Brep and a quad mesh) and an Outputs group (Result wired
    /// from Site, Area wired from Width).
    /// </summary>
    public static class StarterDefinition
    {
        public static GH_Document Create()
        {
            var document = new GH_Document { DisplayName = "Starter" };

            var width = new GH_NumberSlider { NickName = "Width" };
            width.Slider.Minimum = 0;
            width.Slider.Maximum = 10;
            width.SetSliderValue(4);
            var flip = new GH_BooleanToggle { NickName = "Flip" };
            var label = new GH_Panel { NickName = "Label", UserText = "Starter" };
            var site = new Param_Geometry { NickName = "Site" };
            site.SetPersistentData(Brep.CreateFromBox(new BoundingBox(0, 0, 0, 4, 3, 2)), QuadMesh());

            var result = new Param_Geometry { NickName = "Result" };
            result.AddSource(site);
            var area = new Param_Number { NickName = "Area" };
            area.AddSource(width);

            Place(document, 40, width, flip, label, site);
            Place(document, 300, result, area);
            AddGroup(document, "Inputs", width, flip, label, site);
            AddGroup(document, "Outputs", result, area);
            return document;
        }

        private static Mesh QuadMesh()
        {
            var mesh = new Mesh();
            mesh.Vertices.Add(5, 0, 0);
            mesh.Vertices.Add(7, 0, 0);
            mesh.Vertices.Add(7, 2, 0);
            mesh.Vertices.Add(5, 2, 0);
            mesh.Faces.AddFace(0, 1, 2, 3);
            mesh.Normals.ComputeNormals();
            return mesh;
        }

        private static void Place(GH_Document document, float x, params IGH_DocumentObject[] objects)
        {
            for (int i = 0; i < objects.Length; i++)
            {
                objects[i].Attributes.Pivot = new PointF(x, 60 + 80 * i);
                document.AddObject(objects[i], false);
            }
        }

        private static void AddGroup(GH_Document document, string nickname, params IGH_DocumentObject[] members)
        {
            var group = new GH_Group { NickName = nickname };
            foreach (var member in members) group.AddObject(member.InstanceGuid);
            document.AddObject(group, false);
        }
    }
}
