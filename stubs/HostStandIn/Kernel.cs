// Stand-in for Grasshopper's kernel (the host program, which does not run here): the document,
// its objects, parameters and components, and the solve that hands data along wires. Written from
// the plug-in's calls alone; only what its jobs need.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using Grasshopper.Kernel.Attributes;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.DocObjects;

namespace Grasshopper.Kernel
{
    /// <summary>
    /// This stub lacks tree access, which Grasshopper's GH_ParamAccess offers beside item and list.
    /// </summary>
    public enum GH_ParamAccess { item, list }

    /// <summary>
    /// This stub has no Remark level, which Grasshopper's GH_RuntimeMessageLevel also includes.
    /// </summary>
    public enum GH_RuntimeMessageLevel { Blank, Warning, Error }

    /// <summary>
    /// Only primary exists in this stub; Grasshopper's GH_Exposure also has secondary, tertiary and
    /// further panel levels, plus hidden.
    /// </summary>
    public enum GH_Exposure { primary }

    /// <summary>Describes a plug-in assembly; the host creates one of each subclass when it loads the assembly.</summary>
    public abstract class GH_AssemblyInfo
    {
        public virtual string Name => null;
        public virtual Bitmap Icon => null;
        public virtual string Description => null;
        public virtual Guid Id => Guid.Empty;
        public virtual string AuthorName => null;
        public virtual string AuthorContact => null;
    }

    public interface IGH_DocumentObject
    {
        Guid InstanceGuid { get; }
        string Name { get; set; }
        string NickName { get; set; }
        string Description { get; set; }
        string Category { get; }
        string SubCategory { get; }
        IGH_Attributes Attributes { get; set; }
        void CreateAttributes();
        GH_Document OnPingDocument();
    }

    public interface IGH_ActiveObject : IGH_DocumentObject
    {
        bool Locked { get; set; }
        GH_RuntimeMessageLevel RuntimeMessageLevel { get; }
        IList<string> RuntimeMessages(GH_RuntimeMessageLevel level);
        void ExpireSolution(bool recompute);
    }

    public interface IGH_PreviewObject
    {
        bool Hidden { get; set; }
    }

    public interface IGH_Param : IGH_ActiveObject
    {
        string TypeName { get; }
        bool Optional { get; set; }
        int SourceCount { get; }
        IList<IGH_Param> Sources { get; }
        IList<IGH_Param> Recipients { get; }
        IGH_Structure VolatileData { get; }
        void AddSource(IGH_Param source);
        void RemoveSource(IGH_Param source);
        void RemoveAllSources();
    }

    public interface IGH_Component : IGH_ActiveObject
    {
        GH_ComponentParamServer Params { get; }
    }

    public interface IGH_BakeAwareObject
    {
        bool IsBakeCapable { get; }
        void BakeGeometry(RhinoDoc doc, ObjectAttributes att, List<Guid> obj_ids);
    }

    public interface IGH_BakeAwareData
    {
        bool BakeGeometry(RhinoDoc doc, ObjectAttributes att, out Guid obj_guid);
    }

    public interface IGH_DataAccess
    {
        bool GetData<T>(int index, ref T destination);
        bool GetDataList<T>(int index, List<T> list);
        bool SetData(int index, object data);
    }

    public abstract class GH_DocumentObject : IGH_DocumentObject
    {
        protected IGH_Attributes m_attributes;
        internal GH_Document Document;
        /// <summary>The component that owns this parameter; null for a top-level object.</summary>
        internal GH_DocumentObject Parent;

        protected GH_DocumentObject(string name, string nickname, string description, string category, string subCategory)
        {
            Name = name;
            NickName = nickname;
            Description = description;
            Category = category;
            SubCategory = subCategory;
        }

        public Guid InstanceGuid { get; } = Guid.NewGuid();
        public string Name { get; set; }
        public string NickName { get; set; }
        public string Description { get; set; }
        public string Category { get; }
        public string SubCategory { get; }

        public IGH_Attributes Attributes
        {
            get
            {
                if (m_attributes == null) CreateAttributes();
                return m_attributes;
            }
            set => m_attributes = value;
        }

        internal GH_DocumentObject TopLevel => Parent ?? this;

        public abstract void CreateAttributes();

        public GH_Document OnPingDocument() => Parent != null ? Parent.OnPingDocument() : Document;
    }

    /// <summary>
    /// An object that takes part in solving: it is expired, then solved sources-first.
    /// </summary>
    public abstract class GH_ActiveObject : GH_DocumentObject, IGH_ActiveObject
    {
        private readonly List<KeyValuePair<GH_RuntimeMessageLevel, string>> _messages = new List<KeyValuePair<GH_RuntimeMessageLevel, string>>();
        internal bool Expired = true;

        protected GH_ActiveObject(string name, string nickname, string description, string category, string subCategory)
            : base(name, nickname, description, category, subCategory)
        {
        }

        public bool Locked { get; set; }

        public GH_RuntimeMessageLevel RuntimeMessageLevel =>
            _messages.Count == 0 ? GH_RuntimeMessageLevel.Blank : _messages.Max(m => m.Key);

        public IList<string> RuntimeMessages(GH_RuntimeMessageLevel level) =>
            _messages.Where(m => m.Key == level).Select(m => m.Value).ToList();

        public void AddRuntimeMessage(GH_RuntimeMessageLevel level, string text) =>
            _messages.Add(new KeyValuePair<GH_RuntimeMessageLevel, string>(level, text));

        /// <summary>Expires the top-level object and all downstream; with true, then solves.</summary>
        public void ExpireSolution(bool recompute)
        {
            ((GH_ActiveObject)TopLevel).Expire();
            if (recompute) OnPingDocument()?.NewSolution(false);
        }

        internal void Expire()
        {
            if (Expired) return;
            Expired = true;
            foreach (var downstream in Downstream()) downstream.Expire();
        }

        internal void Solve()
        {
            if (!Expired) return;
            Expired = false;
            _messages.Clear();
            if (Locked) return;
            foreach (var upstream in Upstream()) upstream.Solve();
            ComputeData();
        }

        internal abstract IEnumerable<GH_ActiveObject> Upstream();
        internal abstract IEnumerable<GH_ActiveObject> Downstream();
        internal abstract void ComputeData();
    }

    /// <summary>
    /// A parameter. Without sources it holds its own data (see LocalData); with sources, theirs.
    /// </summary>
    public abstract class GH_Param : GH_ActiveObject, IGH_Param
    {
        private readonly List<IGH_Param> _sources = new List<IGH_Param>();
        private readonly List<IGH_Param> _recipients = new List<IGH_Param>();
        private readonly GH_Structure _data = new GH_Structure();
        private object[] _persistentData = new object[0];

        /// <summary>
        /// In this stub every parameter gets category Params, subcategory Primitive and its own
        /// name as description, whereas Grasshopper's parameter types each set their own.
        /// </summary>
        protected GH_Param(string name, string nickname, string typeName)
            : base(name, nickname, name, "Params", "Primitive")
        {
            TypeName = typeName;
        }

        public string TypeName { get; }
        public GH_ParamAccess Access { get; set; }
        public bool Optional { get; set; }
        public int SourceCount => _sources.Count;
        public IList<IGH_Param> Sources => _sources.AsReadOnly();
        public IList<IGH_Param> Recipients => _recipients.AsReadOnly();
        public IGH_Structure VolatileData => _data;

        public void AddSource(IGH_Param source)
        {
            _sources.Add(source);
            ((GH_Param)source)._recipients.Add(this);
            ExpireSolution(false);
        }

        public void RemoveSource(IGH_Param source)
        {
            _sources.Remove(source);
            ((GH_Param)source)._recipients.Remove(this);
            ExpireSolution(false);
        }

        public void RemoveAllSources()
        {
            foreach (var source in _sources.ToList()) RemoveSource(source);
        }

        /// <summary>Internalised data, or a component input's default, used while the parameter has no sources.</summary>
        public void SetPersistentData(params object[] values)
        {
            _persistentData = values;
            ExpireSolution(false);
        }

        internal void SetDefault(object value) => _persistentData = new[] { value };

        protected virtual IEnumerable<object> LocalData => _persistentData;

        public override void CreateAttributes() => m_attributes = new GH_Attributes<IGH_Param>(this);

        internal void ClearData() => _data.Clear();

        internal void AddData(object value) => _data.Append(GH_Goo.From(value));

        internal void CollectData()
        {
            ClearData();
            var items = _sources.Count == 0 ? LocalData : _sources.SelectMany(s => s.VolatileData.AllData(true));
            foreach (var item in items.Where(i => i != null)) AddData(item);
        }

        internal override IEnumerable<GH_ActiveObject> Upstream() =>
            _sources.Select(s => (GH_ActiveObject)((GH_DocumentObject)s).TopLevel);

        internal override IEnumerable<GH_ActiveObject> Downstream() =>
            _recipients.Select(r => (GH_ActiveObject)((GH_DocumentObject)r).TopLevel);

        internal override void ComputeData() => CollectData();
    }

    public class GH_ComponentParamServer
    {
        public List<IGH_Param> Input { get; } = new List<IGH_Param>();
        public List<IGH_Param> Output { get; } = new List<IGH_Param>();
    }

    public abstract class GH_Component : GH_ActiveObject, IGH_Component, IGH_PreviewObject
    {
        protected GH_Component(string name, string nickname, string description, string category, string subCategory)
            : base(name, nickname, description, category, subCategory)
        {
            RegisterInputParams(new GH_InputParamManager(this));
            RegisterOutputParams(new GH_OutputParamManager(this));
        }

        public GH_ComponentParamServer Params { get; } = new GH_ComponentParamServer();
        public bool Hidden { get; set; }
        public abstract Guid ComponentGuid { get; }
        public virtual GH_Exposure Exposure => GH_Exposure.primary;
        protected virtual Bitmap Icon => null;

        protected abstract void RegisterInputParams(GH_InputParamManager pManager);
        protected abstract void RegisterOutputParams(GH_OutputParamManager pManager);
        protected abstract void SolveInstance(IGH_DataAccess DA);

        public override void CreateAttributes() => m_attributes = new GH_ComponentAttributes(this);

        internal int AddParam(List<IGH_Param> list, GH_Param param, string name, string nickname, string description, GH_ParamAccess access)
        {
            param.Name = name;
            param.NickName = nickname;
            param.Description = description;
            param.Access = access;
            param.Parent = this;
            list.Add(param);
            return list.Count - 1;
        }

        internal override IEnumerable<GH_ActiveObject> Upstream() => Params.Input.SelectMany(p => ((GH_Param)p).Upstream());

        internal override IEnumerable<GH_ActiveObject> Downstream() => Params.Output.SelectMany(p => ((GH_Param)p).Downstream());

        internal override void ComputeData()
        {
            foreach (GH_Param input in Params.Input) input.CollectData();
            foreach (GH_Param output in Params.Output) output.ClearData();
            try
            {
                SolveInstance(new GH_DataAccess(this));
            }
            catch (Exception ex)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.Message);
            }
        }
    }

    public class GH_InputParamManager
    {
        private readonly GH_Component _owner;

        internal GH_InputParamManager(GH_Component owner) { _owner = owner; }

        public IGH_Param this[int index] => _owner.Params.Input[index];

        public int AddBooleanParameter(string name, string nickname, string description, GH_ParamAccess access, bool @default) =>
            Add(new Param_Boolean(), name, nickname, description, access, @default);

        public int AddTextParameter(string name, string nickname, string description, GH_ParamAccess access, string @default) =>
            Add(new Param_String(), name, nickname, description, access, @default);

        public int AddColourParameter(string name, string nickname, string description, GH_ParamAccess access, Color @default) =>
            Add(new Param_Colour(), name, nickname, description, access, @default);

        public int AddGeometryParameter(string name, string nickname, string description, GH_ParamAccess access) =>
            _owner.AddParam(_owner.Params.Input, new Param_Geometry(), name, nickname, description, access);

        public int AddGenericParameter(string name, string nickname, string description, GH_ParamAccess access) =>
            _owner.AddParam(_owner.Params.Input, new Param_GenericObject(), name, nickname, description, access);

        private int Add(GH_Param param, string name, string nickname, string description, GH_ParamAccess access, object @default)
        {
            param.SetDefault(@default);
            return _owner.AddParam(_owner.Params.Input, param, name, nickname, description, access);
        }
    }

    public class GH_OutputParamManager
    {
        private readonly GH_Component _owner;

        internal GH_OutputParamManager(GH_Component owner) { _owner = owner; }

        public int AddTextParameter(string name, string nickname, string description, GH_ParamAccess access) =>
            _owner.AddParam(_owner.Params.Output, new Param_String(), name, nickname, description, access);

        public int AddBooleanParameter(string name, string nickname, string description, GH_ParamAccess access) =>
            _owner.AddParam(_owner.Params.Output, new Param_Boolean(), name, nickname, description, access);

        public int AddGenericParameter(string name, string nickname, string description, GH_ParamAccess access) =>
            _owner.AddParam(_owner.Params.Output, new Param_GenericObject(), name, nickname, description, access);
    }

    /// <summary>
    /// A component's inputs and outputs during one solve. GetData leaves the destination alone
    /// when the input has no data that converts to the asked type.
    /// </summary>
    internal sealed class GH_DataAccess : IGH_DataAccess
    {
        private readonly GH_Component _component;

        public GH_DataAccess(GH_Component component) { _component = component; }

        /// <summary>
        /// This stub always reads the first item of the input and SolveInstance runs once per
        /// solve. Grasshopper instead calls SolveInstance once per item for item-access inputs, so
        /// an input holding several items yields only one result here.
        /// </summary>
        public bool GetData<T>(int index, ref T destination)
        {
            foreach (var goo in _component.Params.Input[index].VolatileData.AllData(true))
            {
                if (!TryCast(goo, out T value)) return false;
                destination = value;
                return true;
            }
            return false;
        }

        public bool GetDataList<T>(int index, List<T> list)
        {
            var items = _component.Params.Input[index].VolatileData.AllData(true).ToList();
            foreach (var goo in items)
            {
                if (TryCast(goo, out T value)) list.Add(value);
            }
            return items.Count > 0;
        }

        public bool SetData(int index, object data)
        {
            if (data == null) return false;
            ((GH_Param)_component.Params.Output[index]).AddData(data);
            return true;
        }

        private static bool TryCast<T>(IGH_Goo goo, out T value)
        {
            if (goo is T same) { value = same; return true; }
            if (goo.Value is T raw) { value = raw; return true; }
            try
            {
                value = (T)Convert.ChangeType(goo.Value, typeof(T), CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception ex) when (ex is InvalidCastException || ex is FormatException || ex is OverflowException)
            {
                value = default;
                return false;
            }
        }
    }

    public class GH_Document
    {
        private readonly List<IGH_DocumentObject> _objects = new List<IGH_DocumentObject>();
        private bool _solving;

        /// <summary>Raised after each solve (the example host redraws its canvas).</summary>
        public event EventHandler SolutionEnd;

        public IList<IGH_DocumentObject> Objects => _objects.AsReadOnly();
        public int ObjectCount => _objects.Count;
        public string DisplayName { get; set; } = "unnamed";
        public string FilePath { get; set; }

        public bool AddObject(IGH_DocumentObject obj, bool update)
        {
            ((GH_DocumentObject)obj).Document = this;
            _objects.Add(obj);
            return true;
        }

        /// <summary>Removes the object and the wires to and from it.</summary>
        public bool RemoveObject(IGH_DocumentObject obj, bool update)
        {
            if (!_objects.Remove(obj)) return false;
            var parameters = obj is IGH_Component component
                ? component.Params.Input.Concat(component.Params.Output)
                : obj is IGH_Param own ? new[] { own } : Enumerable.Empty<IGH_Param>();
            foreach (var param in parameters.ToList())
            {
                param.RemoveAllSources();
                foreach (var recipient in param.Recipients.ToList()) recipient.RemoveSource(param);
            }
            return true;
        }

        /// <summary>Finds a top-level object by id.</summary>
        public IGH_DocumentObject FindObject(Guid id, bool topLevelOnly) =>
            _objects.FirstOrDefault(o => o.InstanceGuid == id);

        /// <summary>
        /// Solves every expired object, sources first; with true every object is expired first.
        /// A call made while a solve runs starts none.
        /// </summary>
        public void NewSolution(bool expireAllObjects)
        {
            if (_solving) return;
            _solving = true;
            try
            {
                var active = _objects.OfType<GH_ActiveObject>().ToList();
                if (expireAllObjects) active.ForEach(a => a.Expired = true);
                active.ForEach(a => a.Solve());
            }
            finally
            {
                _solving = false;
            }
            SolutionEnd?.Invoke(this, EventArgs.Empty);
        }
    }

    public class GH_DocumentServer
    {
        private readonly List<GH_Document> _documents = new List<GH_Document>();

        public int DocumentCount => _documents.Count;

        public GH_Document get_Document(int index) => _documents[index];

        public void AddDocument(GH_Document document) => _documents.Add(document);
    }
}
