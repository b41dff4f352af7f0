/*
 * Deletes the files listed in a JSON manifest of relative paths from a plugin folder. It refuses
 * any entry that resolves outside the folder, has an extension other than .py, .cs, .ps1, .exe or
 * .rsp, or passes through a reparse point. A refused entry throws and stops the loop, and files
 * deleted earlier stay deleted. A missing folder or manifest does nothing.
 */
using System;
using System.IO;
using System.Web.Script.Serialization;

internal static class ProtectedPayload
{
    internal static void Clean(string plugin, string manifest)
    {
        if (!Directory.Exists(plugin) || !File.Exists(manifest))
        {
            return;
        }

        // The trailing separator stops a sibling such as C:\pluginX from passing the prefix check
        // for C:\plugin. An entry such as ../x.py resolves outside the folder and throws.
        string pluginFull = Path.GetFullPath(plugin).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        string[] owned = new JavaScriptSerializer().Deserialize<string[]>(File.ReadAllText(manifest));
        foreach (string relativePath in owned)
        {
            string candidate = Path.GetFullPath(Path.Combine(pluginFull, relativePath.Replace('/', Path.DirectorySeparatorChar)));
            if (!candidate.StartsWith(pluginFull, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("Invalid protected component migration path.");
            }
            string extension = Path.GetExtension(candidate).ToLowerInvariant();
            if (extension != ".py" && extension != ".cs" && extension != ".ps1" && extension != ".exe" && extension != ".rsp")
            {
                throw new InvalidDataException("Unexpected protected migration file type.");
            }
            if (File.Exists(candidate))
            {
                // Walks from the file up to and including the plugin folder. For C:\p\a\b.py it
                // checks b.py, C:\p\a and C:\p, then stops at C:\ because that path is shorter.
                for (string current = candidate; current.Length >= pluginFull.TrimEnd(Path.DirectorySeparatorChar).Length; current = Path.GetDirectoryName(current))
                {
                    FileAttributes attributes = File.GetAttributes(current);
                    if ((attributes & FileAttributes.ReparsePoint) != 0)
                    {
                        throw new InvalidDataException("A Flora component path is redirected. No external file was removed.");
                    }
                    if (String.IsNullOrEmpty(Path.GetDirectoryName(current)))
                    {
                        break;
                    }
                }
                File.Delete(candidate);
            }
        }
    }
}
