/*
 * Builds real Grasshopper objects and puts them on a document with attributes created, so tests
 * can set pivots and bounds. Wires are added directly to each target param.
 */
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;

namespace Collab.Tests.DriftGrasshopper;

/// <summary>Builds canvases the way a user does: objects from the host's component server, wired by hand.</summary>
internal static class Canvas
{
    /// <summary>
    /// Attributes are created before the object is added, because pivot and bounds live on them.
    /// </summary>
    public static T Add<T>(GH_Document doc, T obj) where T : IGH_DocumentObject
    {
        obj.CreateAttributes();
        doc.AddObject(obj, false);
        return obj;
    }

    /// <summary>
    /// Looks up the component by display name in the host's component server. First throws if no
    /// proxy has that name.
    /// </summary>
    public static IGH_Component Addition(GH_Document doc) => Add(doc, (IGH_Component)Instances.ComponentServer.ObjectProxies
        .First(p => p.Desc.Name == "Addition").CreateInstance());

    public static GH_NumberSlider Slider(GH_Document doc, decimal value = 0.25m) =>
        Add(doc, new GH_NumberSlider { CurrentValue = value });

    /// <summary>
    /// Sources are added in argument order, so argument order becomes source index order.
    /// </summary>
    public static GH_Panel Panel(GH_Document doc, params IGH_Param[] sources)
    {
        var panel = Add(doc, new GH_Panel());
        foreach (var source in sources) panel.AddSource(source);
        return panel;
    }
}
