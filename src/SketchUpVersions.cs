/*
 * Finds installed SketchUp editors for the supported years and maps each year to the full path of
 * a SketchUp.exe. Detect gathers candidates from program folders, uninstall entries, vendor
 * registry keys, App Paths and running processes. Candidates go to AddLocation when the year is
 * already known and to AddExecutable when the year must be read from the file's version resource.
 * Both keep the first valid path for a year unless it no longer exists or replace is set, so the
 * order of sources in Detect sets their priority. Plugins maps a year to its per-user Plugins
 * folder.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security;
using System.Text.RegularExpressions;
using Microsoft.Win32;

internal static class SketchUpVersions
{
    /// <summary>
    /// These are the years accepted throughout this class. AddExecutable and AddEntry also
    /// hard-code the ranges 22-27 and 2022-2027.
    /// </summary>
    internal static readonly int[] Supported = new int[] { 2022, 2023, 2024, 2025, 2026, 2027 };

    /// <summary>
    /// A path is a valid editor path when it resolves, names SketchUp.exe, exists, and has no
    /// folder named InstallShield Installation Information along the way. Malformed paths count as
    /// invalid instead of throwing.
    /// </summary>
    private static bool IsEditorPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }
        string full;
        try
        {
            full = Path.GetFullPath(path);
        }
        catch (ArgumentException)
        {
            return false;
        }
        catch (NotSupportedException)
        {
            return false;
        }
        catch (PathTooLongException)
        {
            return false;
        }
        string[] parts = full.Split(new char[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar });
        if (parts.Any(delegate(string part) { return part.Equals("InstallShield Installation Information", StringComparison.OrdinalIgnoreCase); }))
        {
            return false;
        }
        return Path.GetFileName(full).Equals("SketchUp.exe", StringComparison.OrdinalIgnoreCase) && File.Exists(full);
    }

    /// <summary>
    /// Returns true when the file is a supported SketchUp editor, even if an existing entry for its
    /// year is kept. Setting replace makes the new path win.
    /// </summary>
    internal static bool AddExecutable(IDictionary<int, string> found, string path, bool replace = false)
    {
        path = Environment.ExpandEnvironmentVariables((path ?? "").Trim().Trim('"'));
        if (!IsEditorPath(path))
        {
            return false;
        }
        try
        {
            FileVersionInfo version = FileVersionInfo.GetVersionInfo(path);
            // The product name must start with SketchUp followed by whitespace, Pro or the end of
            // the name. SketchUp Pro and SketchUp 2024 pass, and a name like SketchUpViewer does
            // not.
            if (!Regex.IsMatch(version.ProductName ?? "", "^SketchUp(?:\\s|$|Pro)", RegexOptions.IgnoreCase))
            {
                return false;
            }
            // Short major versions map to years; for example, ProductMajorPart 24 becomes 2024. A
            // major that already equals a supported year passes unchanged, and anything else is
            // rejected.
            int year = version.ProductMajorPart;
            if (year >= 22 && year <= 27)
            {
                year += 2000;
            }
            if (!Supported.Contains(year))
            {
                return false;
            }
            string existing;
            // An existing path is overwritten only when replace is set or the path no longer
            // passes IsEditorPath.
            if (replace || !found.TryGetValue(year, out existing) || !IsEditorPath(existing))
            {
                found[year] = Path.GetFullPath(path);
            }
            return true;
        }
        catch (ArgumentException)
        {
            return false;
        }
        catch (IOException)
        {
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
        catch (Win32Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Extracts the file path from a DisplayIcon value. "C:\S\SketchUp.exe",0 gives
    /// C:\S\SketchUp.exe, and an unquoted C:\S\SketchUp.exe,0 is cut at the last comma. An unclosed
    /// or empty quoted value gives an empty string.
    /// </summary>
    private static string IconPath(string icon)
    {
        string value = (icon ?? "").Trim();
        if (value.StartsWith("\""))
        {
            int closing = value.IndexOf('"', 1);
            return closing > 1 ? value.Substring(1, closing - 1) : "";
        }
        int comma = value.LastIndexOf(',');
        return comma >= 0 ? value.Substring(0, comma) : value;
    }

    /// <summary>
    /// Trusts the caller's year and does not read version info. The location may be the exe itself
    /// or its folder, to which SketchUp.exe is appended. Errors from bad path syntax are swallowed.
    /// </summary>
    internal static void AddLocation(IDictionary<int, string> found, int year, string location)
    {
        if (!Supported.Contains(year) || string.IsNullOrWhiteSpace(location))
        {
            return;
        }
        string candidate = Environment.ExpandEnvironmentVariables(location.Trim().Trim('"'));
        try
        {
            if (!Path.GetFileName(candidate).Equals("SketchUp.exe", StringComparison.OrdinalIgnoreCase))
            {
                candidate = Path.Combine(candidate, "SketchUp.exe");
            }
            if (IsEditorPath(candidate))
            {
                string existing;
                if (!found.TryGetValue(year, out existing) || !IsEditorPath(existing))
                {
                    found[year] = Path.GetFullPath(candidate);
                }
            }
        }
        catch (ArgumentException)
        {
        }
        catch (NotSupportedException)
        {
        }
        catch (PathTooLongException)
        {
        }
    }

    /// <summary>
    /// Builds roaming\SketchUp\SketchUp &lt;year&gt;\SketchUp\Plugins; for 2024 that is
    /// ...\SketchUp\SketchUp 2024\SketchUp\Plugins. An unsupported year throws.
    /// </summary>
    internal static string Plugins(string roaming, int year)
    {
        if (!Supported.Contains(year))
        {
            throw new InvalidDataException("Unsupported SketchUp version in installation record.");
        }
        return Path.Combine(roaming, "SketchUp", "SketchUp " + year, "SketchUp", "Plugins");
    }

    internal static void AddEntry(IDictionary<int, string> found, string name, string location, string icon)
    {
        // Names that include a year, such as SketchUp Pro 2024 or SketchUp 2023 (64-bit), take the
        // year from the name. Both the location and the icon path are then checked.
        Match exact = Regex.Match(name ?? "", "^SketchUp(?:\\s+(?:Pro|Studio|Make))?\\s*(202[2-7])(?:\\s|$|[.(])", RegexOptions.IgnoreCase);
        if (exact.Success)
        {
            int year = int.Parse(exact.Groups[1].Value);
            AddLocation(found, year, location);
            AddLocation(found, year, IconPath(icon));
            return;
        }
        // A bare SketchUp, SketchUp Pro, Studio or Make name carries no year, so the exe goes to
        // AddExecutable, which reads the year from the file. Any other name, including SketchUp
        // 2021, is ignored.
        if (!Regex.IsMatch(name ?? "", "^SketchUp(?:\\s+(?:Pro|Studio|Make))?\\s*$", RegexOptions.IgnoreCase))
        {
            return;
        }
        try
        {
            if (!string.IsNullOrWhiteSpace(location))
            {
                AddExecutable(found, Path.Combine(Environment.ExpandEnvironmentVariables(location.Trim().Trim('"')), "SketchUp.exe"));
            }
            AddExecutable(found, Environment.ExpandEnvironmentVariables(IconPath(icon)));
        }
        catch (ArgumentException)
        {
        }
        catch (NotSupportedException)
        {
        }
    }

    /// <summary>
    /// Returns years in ascending order. With registry false, only the given programFiles folder is
    /// probed. With true, the other program folders, the registry and running processes are also
    /// searched.
    /// </summary>
    internal static SortedDictionary<int, string> Detect(string programFiles, bool registry)
    {
        var found = new SortedDictionary<int, string>();
        var roots = new List<string> { programFiles };
        if (registry)
        {
            roots.AddRange(new string[] {
                Environment.GetEnvironmentVariable("ProgramW6432"),
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs")
            });
        }
        // Blank roots and roots that differ only in case are skipped. Each year is probed in three
        // folder layouts under each root.
        foreach (string root in roots.Where(delegate(string path) { return !string.IsNullOrWhiteSpace(path); }).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            foreach (int year in Supported)
            {
                foreach (string relative in new string[] {
                    Path.Combine("SketchUp", "SketchUp " + year),
                    "SketchUp " + year,
                    Path.Combine("SketchUp", "SketchUp Pro " + year)
                })
                {
                    AddLocation(found, year, Path.Combine(root, relative));
                }
            }
        }
        if (registry)
        {
            // All four hive and view combinations are read. An access or I/O error skips only that
            // combination, and the inner catch lets one unreadable uninstall subkey be skipped
            // without losing the rest.
            foreach (RegistryHive hiveKind in new RegistryHive[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
            {
                foreach (RegistryView view in new RegistryView[] { RegistryView.Registry64, RegistryView.Registry32 })
                {
                    try
                    {
                        using (RegistryKey hive = RegistryKey.OpenBaseKey(hiveKind, view))
                        {
                            using (RegistryKey uninstall = hive.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"))
                            {
                                if (uninstall != null)
                                {
                                    foreach (string keyName in uninstall.GetSubKeyNames())
                                    {
                                        try
                                        {
                                            using (RegistryKey key = uninstall.OpenSubKey(keyName))
                                            {
                                                if (key != null)
                                                {
                                                    string displayName = Convert.ToString(key.GetValue("DisplayName"));
                                                    string icon = Convert.ToString(key.GetValue("DisplayIcon"));
                                                    // AddEntry is called once for each install-location
                                                    // value, and the first valid path for a year is kept
                                                    // across these calls.
                                                    foreach (string valueName in new string[] { "InstallLocation", "InstallDir", "InstallPath" })
                                                    {
                                                        AddEntry(found, displayName, Convert.ToString(key.GetValue(valueName)), icon);
                                                    }
                                                }
                                            }
                                        }
                                        catch (SecurityException)
                                        {
                                        }
                                        catch (UnauthorizedAccessException)
                                        {
                                        }
                                        catch (IOException)
                                        {
                                        }
                                    }
                                }
                            }

                            foreach (int year in Supported)
                            {
                                using (RegistryKey key = hive.OpenSubKey(@"SOFTWARE\SketchUp\SketchUp " + year))
                                {
                                    if (key != null)
                                    {
                                        // The empty name reads the key's default value.
                                        foreach (string valueName in new string[] { "InstallLocation", "InstallDir", "InstallPath", "Path", "" })
                                        {
                                            AddLocation(found, year, Convert.ToString(key.GetValue(valueName)));
                                        }
                                    }
                                }
                            }
                            // App Paths holds the exe in its default value and its folder in Path.
                            // Neither carries a year, so both go through AddExecutable.
                            using (RegistryKey app = hive.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\SketchUp.exe"))
                            {
                                if (app != null)
                                {
                                    AddExecutable(found, Convert.ToString(app.GetValue("")));
                                    string pathValue = Convert.ToString(app.GetValue("Path"));
                                    if (!string.IsNullOrWhiteSpace(pathValue))
                                    {
                                        try
                                        {
                                            AddExecutable(found, Path.Combine(pathValue, "SketchUp.exe"));
                                        }
                                        catch (ArgumentException)
                                        {
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch (SecurityException)
                    {
                    }
                    catch (UnauthorizedAccessException)
                    {
                    }
                    catch (IOException)
                    {
                    }
                }
            }
        }
        if (registry)
        {
            // Running SketchUp processes are checked last. MainModule can throw when access is
            // denied or the process has exited, and that process is then skipped.
            foreach (Process process in Process.GetProcessesByName("SketchUp"))
            {
                using (process)
                {
                    try
                    {
                        AddExecutable(found, process.MainModule.FileName);
                    }
                    catch (Win32Exception)
                    {
                    }
                    catch (InvalidOperationException)
                    {
                    }
                }
            }
        }
        return found;
    }
}
