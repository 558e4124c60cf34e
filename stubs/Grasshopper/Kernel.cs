// Stand-in for the Grasshopper host's kernel: documents, document objects, params, components and
// their attributes. It holds only what the project's files call, written from those callers, and
// does the host's work that the project relies on (objects, wires and their archives).
using System.Collections.ObjectModel;
using System.Drawing;
using GH_IO;
using GH_IO.Serialization;

namespace Grasshopper.Kernel
{
    public interface IGH_InstanceDescription
    {
        Guid InstanceGuid { get; }

        string Name { get; }

        string NickName { get; set; }
    }

    public interface IGH_DocumentObject : IGH_InstanceDescription, GH_ISerializable
    {
        /// <summary>The id of the object's type, the same for every instance.</summary>
        Guid ComponentGuid { get; }

        IGH_Attributes Attributes { get; }

        void CreateAttributes();

        void NewInstanceGuid();

        void NewInstanceGuid(Guid id);

        void ExpireSolution(bool recompute);
    }

    public interface IGH_ActiveObject : IGH_DocumentObject
    {
        bool Locked { get; set; }
    }

    public interface IGH_Param : IGH_ActiveObject
    {
        IList<IGH_Param> Sources { get; }

        int SourceCount { get; }

        IList<IGH_Param> Recipients { get; }

        void AddSource(IGH_Param source);

        void RemoveSource(IGH_Param source);

        void RemoveAllSources();

        /// <summary>Swaps each placeholder source for the document's param with its id.</summary>
        bool RelinkProxySources(GH_Document document);
    }

    public interface IGH_Component : IGH_ActiveObject
    {
        GH_ComponentParamServer Params { get; }
    }

    public interface IGH_Attributes
    {
        IGH_DocumentObject DocObject { get; }

        /// <summary>The attributes of the top-level object; a component's params report their component.</summary>
        IGH_Attributes GetTopLevel { get; }

        PointF Pivot { get; set; }

        RectangleF Bounds { get; set; }

        bool Selected { get; set; }

        void ExpireLayout();
    }

    public sealed class GH_ComponentParamServer
    {
        public List<IGH_Param> Input { get; } = new();

        public List<IGH_Param> Output { get; } = new();
    }

    /// <summary>
    /// Canvas attributes. A top-level object writes its Pivot (or, for an object sized by its
    /// bounds, its Bounds) and Selected into an Attributes chunk; a component's params are laid
    /// out by their component and write none.
    /// </summary>
    public class GH_Attributes : IGH_Attributes
    {
        private readonly IGH_Attributes? _parent;
        private readonly bool _writesBounds;
        private SizeF _size = new(50, 20);

        public GH_Attributes(IGH_DocumentObject owner, IGH_Attributes? parent = null, bool writesBounds = false)
        {
            DocObject = owner;
            _parent = parent;
            _writesBounds = writesBounds;
        }

        public IGH_DocumentObject DocObject { get; }

        public IGH_Attributes GetTopLevel => _parent?.GetTopLevel ?? this;

        public PointF Pivot { get; set; }

        public RectangleF Bounds
        {
            get => new(Pivot, _size);
            set
            {
                Pivot = value.Location;
                _size = value.Size;
            }
        }

        public bool Selected { get; set; }

        /// <summary>The stand-in draws nothing, so there is no layout to recompute.</summary>
        public void ExpireLayout()
        {
        }

        internal void Write(GH_IWriter owner)
        {
            if (_parent is not null) return;
            var chunk = owner.CreateChunk("Attributes");
            if (_writesBounds) chunk.SetDrawingRectangleF("Bounds", Bounds);
            else chunk.SetDrawingPointF("Pivot", Pivot);
            chunk.SetBoolean("Selected", Selected);
        }

        internal void Read(GH_IReader owner)
        {
            var chunk = owner.FindChunk("Attributes");
            if (chunk is null) return;
            if (chunk.ItemExists("Bounds")) Bounds = chunk.GetDrawingRectangleF("Bounds");
            if (chunk.ItemExists("Pivot")) Pivot = chunk.GetDrawingPointF("Pivot");
            Selected = chunk.ItemExists("Selected") && chunk.GetBoolean("Selected");
        }
    }

    public abstract class GH_DocumentObject : IGH_DocumentObject
    {
        protected GH_DocumentObject(string name, string nickName)
        {
            Name = name;
            NickName = nickName;
        }

        public Guid InstanceGuid { get; private set; } = Guid.NewGuid();

        public string Name { get; }

        public string NickName { get; set; }

        public abstract Guid ComponentGuid { get; }

        public IGH_Attributes Attributes { get; set; } = null!;

        public virtual void CreateAttributes() => Attributes = new GH_Attributes(this);

        public void NewInstanceGuid() => InstanceGuid = Guid.NewGuid();

        public void NewInstanceGuid(Guid id) => InstanceGuid = id;

        /// <summary>The stand-in runs no solution, so there is nothing to recompute.</summary>
        public void ExpireSolution(bool recompute)
        {
        }

        public virtual bool Write(GH_IWriter writer)
        {
            writer.SetGuid("InstanceGuid", InstanceGuid);
            writer.SetString("Name", Name);
            writer.SetString("NickName", NickName);
            (Attributes as GH_Attributes)?.Write(writer);
            return true;
        }

        public virtual bool Read(GH_IReader reader)
        {
            InstanceGuid = reader.GetGuid("InstanceGuid");
            if (reader.ItemExists("NickName")) NickName = reader.GetString("NickName");
            (Attributes as GH_Attributes)?.Read(reader);
            return true;
        }
    }

    /// <summary>An object that takes part in the solution and can be locked; the lock is saved only when set.</summary>
    public abstract class GH_ActiveObject : GH_DocumentObject, IGH_ActiveObject
    {
        protected GH_ActiveObject(string name, string nickName) : base(name, nickName)
        {
        }

        public bool Locked { get; set; }

        public override bool Write(GH_IWriter writer)
        {
            base.Write(writer);
            if (Locked) writer.SetBoolean("Locked", true);
            return true;
        }

        public override bool Read(GH_IReader reader)
        {
            base.Read(reader);
            Locked = reader.ItemExists("Locked") && reader.GetBoolean("Locked");
            return true;
        }
    }

    /// <summary>
    /// A param and its wires. Sources are saved by id; a param read back holds a placeholder named
    /// "Unresolved Proxy" for each, until <see cref="RelinkProxySources"/> finds the real param.
    /// </summary>
    public abstract class GH_Param : GH_ActiveObject, IGH_Param
    {
        private readonly List<IGH_Param> _sources = new();
        private readonly List<IGH_Param> _recipients = new();

        protected GH_Param(string name, string nickName) : base(name, nickName)
        {
        }

        public IList<IGH_Param> Sources => new ReadOnlyCollection<IGH_Param>(_sources);

        public int SourceCount => _sources.Count;

        public IList<IGH_Param> Recipients => new ReadOnlyCollection<IGH_Param>(_recipients);

        public void AddSource(IGH_Param source)
        {
            _sources.Add(source);
            (source as GH_Param)?._recipients.Add(this);
        }

        public void RemoveSource(IGH_Param source)
        {
            if (_sources.Remove(source)) (source as GH_Param)?._recipients.Remove(this);
        }

        public void RemoveAllSources()
        {
            foreach (var source in _sources.ToList()) RemoveSource(source);
        }

        public bool RelinkProxySources(GH_Document document)
        {
            var relinked = false;
            for (var i = 0; i < _sources.Count; i++)
            {
                if (_sources[i] is not GH_UnresolvedProxy proxy
                    || document.FindObject(proxy.InstanceGuid, false) is not GH_Param real) continue;
                proxy._recipients.Remove(this);
                _sources[i] = real;
                real._recipients.Add(this);
                relinked = true;
            }
            return relinked;
        }

        public override bool Write(GH_IWriter writer)
        {
            base.Write(writer);
            writer.SetInt32("SourceCount", _sources.Count);
            for (var i = 0; i < _sources.Count; i++) writer.SetGuid("Source", i, _sources[i].InstanceGuid);
            return true;
        }

        public override bool Read(GH_IReader reader)
        {
            base.Read(reader);
            RemoveAllSources();
            for (var i = 0; reader.ItemExists("Source", i); i++)
                AddSource(new GH_UnresolvedProxy(reader.GetGuid("Source", i)));
            return true;
        }
    }

    /// <summary>The placeholder a param read from an archive holds for a source it has not found yet.</summary>
    internal sealed class GH_UnresolvedProxy : GH_Param
    {
        public GH_UnresolvedProxy(Guid sourceId) : base("Unresolved Proxy", "Unresolved Proxy") => NewInstanceGuid(sourceId);

        public override Guid ComponentGuid => Guid.Empty;
    }

    /// <summary>A component: its params are saved as nested chunks with their own ids.</summary>
    public abstract class GH_Component : GH_ActiveObject, IGH_Component
    {
        protected GH_Component(string name, string nickName) : base(name, nickName)
        {
        }

        public GH_ComponentParamServer Params { get; } = new();

        public override void CreateAttributes()
        {
            base.CreateAttributes();
            foreach (var p in Params.Input.Concat(Params.Output).OfType<GH_DocumentObject>())
                p.Attributes = new GH_Attributes(p, Attributes);
        }

        public override bool Write(GH_IWriter writer)
        {
            base.Write(writer);
            for (var i = 0; i < Params.Input.Count; i++) Params.Input[i].Write(writer.CreateChunk("param_input", i));
            for (var i = 0; i < Params.Output.Count; i++) Params.Output[i].Write(writer.CreateChunk("param_output", i));
            return true;
        }

        public override bool Read(GH_IReader reader)
        {
            base.Read(reader);
            for (var i = 0; i < Params.Input.Count; i++) ReadParam(reader.FindChunk("param_input", i), Params.Input[i]);
            for (var i = 0; i < Params.Output.Count; i++) ReadParam(reader.FindChunk("param_output", i), Params.Output[i]);
            return true;
        }

        private static void ReadParam(GH_IReader? chunk, IGH_Param param)
        {
            if (chunk is not null) param.Read(chunk);
        }
    }

    /// <summary>A document: its top-level objects, in order, and its undo history.</summary>
    public class GH_Document
    {
        private readonly List<IGH_DocumentObject> _objects = new();

        public Undo.GH_UndoServer UndoServer { get; } = new();

        public IList<IGH_DocumentObject> Objects => new ReadOnlyCollection<IGH_DocumentObject>(_objects);

        public int ObjectCount => _objects.Count;

        public bool AddObject(IGH_DocumentObject obj, bool update) => AddObject(obj, update, _objects.Count);

        public bool AddObject(IGH_DocumentObject obj, bool update, int index)
        {
            if (_objects.Contains(obj)) return false;
            _objects.Insert(Math.Clamp(index, 0, _objects.Count), obj);
            return true;
        }

        /// <summary>
        /// Finds an object by id. A component's params are found only when the search is not
        /// top-level-only.
        /// </summary>
        public IGH_DocumentObject? FindObject(Guid id, bool topLevelOnly)
        {
            foreach (var obj in _objects)
            {
                if (obj.InstanceGuid == id) return obj;
                if (topLevelOnly || obj is not IGH_Component component) continue;
                var param = component.Params.Input.Concat(component.Params.Output).FirstOrDefault(p => p.InstanceGuid == id);
                if (param is not null) return param;
            }
            return null;
        }

        /// <summary>Removes a top-level object and every wire into or out of its params.</summary>
        public bool RemoveObject(IGH_DocumentObject obj, bool update)
        {
            if (!_objects.Remove(obj)) return false;
            foreach (var param in ParamsOf(obj))
            {
                param.RemoveAllSources();
                foreach (var recipient in param.Recipients.ToList()) recipient.RemoveSource(param);
            }
            return true;
        }

        internal static IEnumerable<IGH_Param> ParamsOf(IGH_DocumentObject obj) => obj switch
        {
            IGH_Param param => new[] { param },
            IGH_Component component => component.Params.Input.Concat(component.Params.Output),
            _ => Enumerable.Empty<IGH_Param>(),
        };

        /// <summary>Moves the other document's objects into this one, as they are.</summary>
        public void MergeDocument(GH_Document other)
        {
            _objects.AddRange(other._objects);
            other._objects.Clear();
        }
    }
}
