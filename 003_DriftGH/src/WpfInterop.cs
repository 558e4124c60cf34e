using System.Windows;
using System.Windows.Interop;
using Rhino;

namespace DriftGH;

internal static class WpfInterop
{
    /// <summary>Owns the dialog by the Rhino main window, so it centres over Rhino and stays in front of it.</summary>
    public static void SetRhinoAsOwner(Window window) => new WindowInteropHelper(window).Owner = RhinoApp.MainWindowHandle();
}
