// Stand-in for Grasshopper's data types (the host program, which does not run here): goo that
// wraps values and geometry, and the data tree a parameter holds, kept as one branch {0}.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Grasshopper.Kernel.Types
{
    public interface IGH_Goo
    {
        object Value { get; }
    }

    public interface IGH_GeometricGoo : IGH_Goo
    {
    }

    public abstract class GH_Goo<T> : IGH_Goo
    {
        protected GH_Goo(T value) { Value = value; }

        public T Value { get; set; }
        object IGH_Goo.Value => Value;

        public override string ToString() => Value?.ToString() ?? "null";
    }

    /// <summary>Wraps geometry; baking adds it to the Rhino document with the given attributes.</summary>
    public abstract class GH_GeometricGoo<T> : GH_Goo<T>, IGH_GeometricGoo, IGH_BakeAwareData where T : GeometryBase
    {
        protected GH_GeometricGoo(T value) : base(value) { }

        public bool BakeGeometry(RhinoDoc doc, ObjectAttributes att, out Guid obj_guid)
        {
            obj_guid = doc.Objects.Add(Value, att);
            return true;
        }
    }

    public class GH_Mesh : GH_GeometricGoo<Mesh> { public GH_Mesh(Mesh value) : base(value) { } }

    public class GH_Brep : GH_GeometricGoo<Brep> { public GH_Brep(Brep value) : base(value) { } }

    public class GH_Surface : GH_GeometricGoo<Brep> { public GH_Surface(Brep value) : base(value) { } }

    public class GH_ObjectWrapper : GH_Goo<object> { public GH_ObjectWrapper(object value) : base(value) { } }

    internal static class GH_Goo
    {
        public static IGH_Goo From(object value) => value switch
        {
            IGH_Goo goo => goo,
            Mesh mesh => new GH_Mesh(mesh),
            Brep brep => new GH_Brep(brep),
            Surface surface => new GH_Surface(Brep.CreateFromSurface(surface)),
            _ => new GH_ObjectWrapper(value)
        };
    }
}

namespace Grasshopper.Kernel.Data
{
    public sealed class GH_Path : IEquatable<GH_Path>
    {
        private readonly int[] _indices;

        public GH_Path(params int[] indices) { _indices = indices; }

        public bool Equals(GH_Path other) => other != null && _indices.SequenceEqual(other._indices);
        public override bool Equals(object obj) => Equals(obj as GH_Path);
        public override int GetHashCode() => _indices.Aggregate(17, (h, i) => h * 31 + i);
        public override string ToString() => "{" + string.Join(";", _indices) + "}";
    }

    public interface IGH_Structure
    {
        int DataCount { get; }
        int PathCount { get; }
        IList<GH_Path> Paths { get; }
        IList get_Branch(GH_Path path);
        IEnumerable<IGH_Goo> AllData(bool skipNulls);
    }

    /// <summary>A parameter's data; all of it sits in the one branch {0}.</summary>
    public class GH_Structure : IGH_Structure
    {
        private static readonly GH_Path Root = new GH_Path(0);
        private readonly List<IGH_Goo> _items = new List<IGH_Goo>();

        public int DataCount => _items.Count;
        public int PathCount => _items.Count == 0 ? 0 : 1;
        public IList<GH_Path> Paths => _items.Count == 0 ? new GH_Path[0] : new[] { Root };

        public IList get_Branch(GH_Path path) => Root.Equals(path) ? _items : null;

        /// <summary>
        /// skipNulls is ignored in this stub, unlike Grasshopper, where true leaves null items out
        /// of the result.
        /// </summary>
        public IEnumerable<IGH_Goo> AllData(bool skipNulls) => _items.ToList();

        public void Append(IGH_Goo item) => _items.Add(item);

        public void Clear() => _items.Clear();
    }
}
