// Stand-in for the Grasshopper host's document files, plug-in info, canvas, undo history and the
// Rhino application it runs in. It holds only what the project's files call, written from those
// callers.
using System.Drawing;
using GH_IO.Serialization;
using Grasshopper.Kernel;

namespace Grasshopper.Kernel
{
    /// <summary>
    /// Reads and writes a whole document as one archive file: a Definition chunk whose
    /// DefinitionObjects chunk holds each object, with its type id, as an indexed Object chunk.
    /// </summary>
    public sealed class GH_DocumentIO
    {
        public GH_DocumentIO()
        {
        }

        public GH_DocumentIO(GH_Document document) => Document = document;

        public GH_Document? Document { get; private set; }

        public bool Open(string path)
        {
            var archive = new GH_Archive();
            var objects = archive.Deserialize_Xml(File.ReadAllText(path))
                ? archive.GetRootNode.FindChunk("Definition")?.FindChunk("DefinitionObjects")
                : null;
            if (objects is null) return false;

            var document = new GH_Document();
            for (var i = 0; objects.FindChunk("Object", i) is { } chunk; i++)
            {
                var obj = Instances.ComponentServer.EmitObjectProxy(chunk.GetGuid("GUID"))?.CreateInstance()
                    ?? throw new InvalidOperationException($"No object type registered for {chunk.GetGuid("GUID")}.");
                obj.CreateAttributes();
                obj.Read(chunk);
                document.AddObject(obj, false);
            }
            // Sources are relinked once every object is in, so a wire to a later object resolves too.
            foreach (var param in document.Objects.SelectMany(GH_Document.ParamsOf)) param.RelinkProxySources(document);
            Document = document;
            return true;
        }

        public bool SaveQuiet(string path)
        {
            if (Document is null) return false;
            var archive = new GH_Archive();
            var objects = archive.CreateTopLevelNode("Definition").CreateChunk("DefinitionObjects");
            objects.SetInt32("ObjectCount", Document.ObjectCount);
            for (var i = 0; i < Document.ObjectCount; i++)
            {
                var chunk = objects.CreateChunk("Object", i);
                chunk.SetGuid("GUID", Document.Objects[i].ComponentGuid);
                Document.Objects[i].Write(chunk);
            }
            File.WriteAllText(path, archive.Serialize_Xml());
            return true;
        }
    }

    /// <summary>What a plug-in tells the host about itself.</summary>
    public abstract class GH_AssemblyInfo
    {
        public virtual string Name => "";

        public virtual Bitmap? Icon => null;

        public virtual string Description => "";

        public virtual Guid Id => Guid.Empty;

        public virtual string AuthorName => "";

        public virtual string AuthorContact => "";

        public virtual string AssemblyVersion => "";
    }
}

namespace Grasshopper.GUI.Canvas
{
    /// <summary>The editor's canvas; the host sets the document it shows.</summary>
    public class GH_Canvas
    {
        public GH_Document? Document { get; set; }
    }
}

namespace Grasshopper
{
    public static partial class Instances
    {
        /// <summary>The canvas of the open editor, set by the host; null while no editor is open.</summary>
        public static GUI.Canvas.GH_Canvas? ActiveCanvas { get; set; }
    }
}

namespace Grasshopper.Kernel.Undo
{
    public interface IGH_UndoAction
    {
    }

    public abstract class GH_UndoAction : IGH_UndoAction
    {
    }

    /// <summary>One undo step: what the user did, as one or more actions.</summary>
    public sealed class GH_UndoRecord
    {
        public GH_UndoRecord(string name, params IGH_UndoAction[] actions)
        {
            Name = name;
            Actions = actions.ToList();
        }

        public Guid Guid { get; } = Guid.NewGuid();

        public string Name { get; }

        public IList<IGH_UndoAction> Actions { get; }
    }

    /// <summary>A document's undo and redo stacks.</summary>
    public sealed class GH_UndoServer
    {
        private readonly List<GH_UndoRecord> _undo = new();
        private readonly List<GH_UndoRecord> _redo = new();

        public int UndoCount => _undo.Count;

        public int RedoCount => _redo.Count;

        public List<Guid> UndoGuids => _undo.Select(r => r.Guid).ToList();

        public List<Guid> RedoGuids => _redo.Select(r => r.Guid).ToList();

        /// <summary>Records a user's edit as a new undo step; a new step clears the redo stack.</summary>
        public Guid PushUndoRecord(string name, IGH_UndoAction action)
        {
            var record = new GH_UndoRecord(name, action);
            _undo.Add(record);
            _redo.Clear();
            return record.Guid;
        }

        public bool RemoveRecord(Guid id) => _undo.RemoveAll(r => r.Guid == id) + _redo.RemoveAll(r => r.Guid == id) > 0;

        private GH_UndoRecord? FindRecord(Guid id) => _undo.Concat(_redo).FirstOrDefault(r => r.Guid == id);
    }
}

namespace Grasshopper.Kernel.Undo.Actions
{
    /// <summary>An action on one object, kept by the object's id.</summary>
    public abstract class GH_ObjectUndoAction : GH_UndoAction
    {
        private readonly Guid m_object_id;

        protected GH_ObjectUndoAction(IGH_DocumentObject obj) => m_object_id = obj.InstanceGuid;
    }

    public sealed class GH_AddObjectAction : GH_ObjectUndoAction
    {
        public GH_AddObjectAction(IGH_DocumentObject obj) : base(obj)
        {
        }
    }

    public sealed class GH_RemoveObjectAction : GH_ObjectUndoAction
    {
        public GH_RemoveObjectAction(IGH_DocumentObject obj) : base(obj)
        {
        }
    }

    public sealed class GH_GenericObjectAction : GH_ObjectUndoAction
    {
        public GH_GenericObjectAction(IGH_DocumentObject obj) : base(obj)
        {
        }
    }

    /// <summary>A change to a param's wires, with the wires it had before.</summary>
    public sealed class GH_WireAction : GH_UndoAction
    {
        private readonly Guid m_param;
        private readonly GH_WireTopologyDiagram m_diagram = new();

        public GH_WireAction(IGH_Param param)
        {
            m_param = param.InstanceGuid;
            m_diagram.AddRange(param.Sources.Select(s => new GH_WireTopology(s.InstanceGuid, param.InstanceGuid)));
        }
    }

    public sealed class GH_WireTopologyDiagram : List<GH_WireTopology>
    {
    }

    public sealed class GH_WireTopology
    {
        public GH_WireTopology(Guid sourceParameterId, Guid targetParameterId)
        {
            SourceParameterID = sourceParameterId;
            TargetParameterID = targetParameterId;
        }

        public Guid SourceParameterID { get; }

        public Guid TargetParameterID { get; }
    }
}

namespace Rhino
{
    /// <summary>The Rhino application the editor runs in. No main window exists here.</summary>
    public static class RhinoApp
    {
        public static IntPtr MainWindowHandle() => IntPtr.Zero;
    }
}
