// Stand-in for Rhino (a CAD system that does not run here): only what the plug-in calls, so that
// its code runs. Rhino.Geometry and Rhino.DocObjects come from the real Rhino3dm package.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino
{
    public static class RhinoApp
    {
        public static Version Version { get; } = new Version(8, 0);

        public static void WriteLine(string message) => Console.WriteLine(message);

        /// <summary>
        /// Runs the delegate on the Eto UI thread when an Eto application runs, else at once. It
        /// returns after the delegate has run, and the delegate's exception reaches the caller.
        /// Eto caches its platform per thread on first use, so the host starts its application
        /// before any other thread calls this.
        /// </summary>
        public static void InvokeOnUiThread(Delegate method, params object[] args)
        {
            ExceptionDispatchInfo error = null;
            Action run = () =>
            {
                try { method.DynamicInvoke(args); }
                catch (TargetInvocationException ex) { error = ExceptionDispatchInfo.Capture(ex.InnerException); }
            };
            var app = Eto.Forms.Application.Instance;
            if (app == null || app.IsUIThread) run();
            else app.Invoke(run);
            error?.Throw();
        }
    }

    public class RhinoDoc
    {
        public static RhinoDoc ActiveDoc { get; set; }

        public LayerTable Layers { get; } = new LayerTable();
        public ObjectTable Objects { get; } = new ObjectTable();
        public ViewTable Views { get; } = new ViewTable();
    }

    /// <summary>
    /// Layers nest through their parent's id; a full path joins the names from the top with "::",
    /// so a name that holds "::" is not valid and is not added (-1). An added layer gets an id.
    /// </summary>
    public class LayerTable : List<Layer>
    {
        public int FindByFullPath(string layerPath, int notFoundReturnValue)
        {
            int index = FindIndex(l => string.Equals(FullPath(l), layerPath, StringComparison.OrdinalIgnoreCase));
            return index >= 0 ? index : notFoundReturnValue;
        }

        public new int Add(Layer layer)
        {
            if (string.IsNullOrEmpty(layer.Name) || layer.Name.Contains("::")) return -1;
            if (layer.Id == Guid.Empty) layer.Id = Guid.NewGuid();
            base.Add(layer);
            return Count - 1;
        }

        private string FullPath(Layer layer)
        {
            var parent = Find(l => l.Id == layer.ParentLayerId && layer.ParentLayerId != Guid.Empty);
            return parent == null ? layer.Name : FullPath(parent) + "::" + layer.Name;
        }
    }

    /// <summary>A baked object: its id, geometry and attributes.</summary>
    public class BakedObject
    {
        public Guid Id { get; } = Guid.NewGuid();
        public GeometryBase Geometry { get; set; }
        public ObjectAttributes Attributes { get; set; }
    }

    public class ObjectTable : List<BakedObject>
    {
        public Guid Add(GeometryBase geometry, ObjectAttributes attributes)
        {
            var baked = new BakedObject { Geometry = geometry, Attributes = attributes };
            base.Add(baked);
            return baked.Id;
        }
    }

    /// <summary>The stand-in has no viewports, so there is nothing to redraw.</summary>
    public class ViewTable
    {
        public void Redraw() { }
    }
}

namespace Rhino.Geometry
{
    /// <summary>
    /// Rhino3dm has no Mesh.CreateFromBrep: every Brep face is meshed as a grid over its surface domain.
    /// </summary>
    public static class MeshBrepExtensions
    {
        private const int Divisions = 4;

        extension(Mesh)
        {
            public static Mesh[] CreateFromBrep(Brep brep, MeshingParameters meshingParameters)
            {
                var meshes = new List<Mesh>();
                foreach (var face in brep.Faces)
                {
                    var mesh = new Mesh();
                    Interval u = face.Domain(0), v = face.Domain(1);
                    for (int i = 0; i <= Divisions; i++)
                        for (int j = 0; j <= Divisions; j++)
                            mesh.Vertices.Add(face.PointAt(u.ParameterAt(i / (double)Divisions), v.ParameterAt(j / (double)Divisions)));
                    for (int i = 0; i < Divisions; i++)
                        for (int j = 0; j < Divisions; j++)
                        {
                            int a = i * (Divisions + 1) + j, b = a + Divisions + 1;
                            if (face.OrientationIsReversed) mesh.Faces.AddFace(a, a + 1, b + 1, b);
                            else mesh.Faces.AddFace(a, b, b + 1, a + 1);
                        }
                    mesh.Normals.ComputeNormals();
                    meshes.Add(mesh);
                }
                return meshes.ToArray();
            }
        }
    }
}
