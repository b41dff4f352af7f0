using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

/// <summary>
/// Temporary folders and links for the tests.
/// </summary>
internal static class Files
{
    /// <summary>
    /// The SketchUp stand-in, copied beside the tests by the build.
    /// </summary>
    internal static readonly string SketchUp = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SketchUp.exe");

    /// <summary>
    /// The chat engine's CLI from the project's node_modules.
    /// </summary>
    internal static string Cli => Directory.GetFiles(Path.Combine(Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../..")), "node_modules", "@openai"), "codex", SearchOption.AllDirectories).First(delegate(string path) { return path.Contains("vendor"); });

    internal static string Folder(params string[] parts)
    {
        string folder = Path.Combine(Path.GetTempPath(), "setup-tests", Path.GetRandomFileName(), Path.Combine(parts));
        Directory.CreateDirectory(folder);
        return folder;
    }

    internal static void Link(string target, string link)
    {
        using (Process ln = Process.Start(new ProcessStartInfo("ln", "-s \"" + target + "\" \"" + link + "\"") { UseShellExecute = false }))
        {
            ln.WaitForExit();
        }
    }
}
