using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace DriftGH;

/// <summary>
/// Force loads the native libgit2 DLL from well known paths within the current assembly location.
/// This is necessary because Grasshopper may not be able to resolve libgit2 itself.
/// </summary>
internal static class NativeLibraryLoader
{
    /// <summary>
    /// Set before any probing, so a failed search is never repeated on later calls.
    /// </summary>
    private static bool _attempted;

    [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint LoadLibrary(string lpFileName);

    /// <summary>
    /// Loads the first git2-*.dll that succeeds, searching the candidate folders in order. Exits
    /// silently if nothing loads.
    /// </summary>
    public static void EnsureLibGit2Loaded()
    {
        if (_attempted)
        {
            return;
        }

        _attempted = true;

        var asmDir = Path.GetDirectoryName(typeof(NativeLibraryLoader).Assembly.Location);
        // Assembly.Location can be empty, for example when the assembly is loaded from bytes; no
        // folder can be searched then.
        if (string.IsNullOrEmpty(asmDir))
        {
            return;
        }

        string[] candidateDirs =
        [
            Path.Combine(asmDir, "runtimes", "win-x64", "native"),
            Path.Combine(asmDir, "lib", "win32", "x64"),
            asmDir,
        ];

        foreach (var dir in candidateDirs)
        {
            if (!Directory.Exists(dir))
            {
                continue;
            }

            // Only the first match per folder is tried; if it fails to load, the next folder is
            // searched.
            var dll = Directory
                .GetFiles(dir, "git2-*.dll")
                .FirstOrDefault();

            if (dll != null && LoadLibrary(dll) != nint.Zero)
            {
                return;
            }
        }
    }
}
