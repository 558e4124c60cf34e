// Stand-in for the Grasshopper host's global state and its component server: the registry of
// object types that the host builds new objects from.
using Grasshopper.Kernel;
using Grasshopper.Kernel.Components;
using Grasshopper.Kernel.Special;

namespace Grasshopper
{
    public static partial class Instances
    {
        public static GH_ComponentServer ComponentServer { get; } = new();
    }
}

namespace Grasshopper.Kernel
{
    public interface IGH_ObjectProxy
    {
        IGH_InstanceDescription Desc { get; }

        Guid Guid { get; }

        bool Obsolete { get; }

        Type Type { get; }

        IGH_DocumentObject CreateInstance();
    }

    /// <summary>A registered object type, described by a sample instance of it.</summary>
    internal sealed class GH_ObjectProxy : IGH_ObjectProxy
    {
        public GH_ObjectProxy(Type type)
        {
            Type = type;
            Desc = CreateInstance();
            Guid = ((IGH_DocumentObject)Desc).ComponentGuid;
        }

        public IGH_InstanceDescription Desc { get; }

        public Guid Guid { get; }

        public bool Obsolete => false;

        public Type Type { get; }

        public IGH_DocumentObject CreateInstance() => (IGH_DocumentObject)Activator.CreateInstance(Type)!;
    }

    public sealed class GH_ComponentServer
    {
        private readonly List<IGH_ObjectProxy> _proxies = new[]
        {
            typeof(GH_NumberSlider), typeof(GH_BooleanToggle), typeof(GH_Panel), typeof(GH_Group),
            typeof(GH_Scribble), typeof(GH_Cluster), typeof(GH_AdditionComponent),
        }.Select(t => (IGH_ObjectProxy)new GH_ObjectProxy(t)).ToList();

        public IEnumerable<IGH_ObjectProxy> ObjectProxies => _proxies;

        /// <summary>The proxy of the type with that id, or null when no loaded type has it.</summary>
        public IGH_ObjectProxy? EmitObjectProxy(Guid id) => _proxies.FirstOrDefault(p => p.Guid == id);
    }
}
