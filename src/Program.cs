/*
 * Runs the installer or, with --uninstall, the remover, and turns the outcome into exit code 0 or
 * 1. An install finds SketchUp versions and asks through a dialog whether to add the desktop
 * bridge. It then deletes the files listed in protected-migration.json from each found year's
 * plugins folder. Last, it sets up the chat engine and configures the bridge with the engine path
 * that setup returns. EngineSetup records that path as data/codex_path.txt, which the uninstall
 * branch reads back for Remove.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

internal static class Program
{
    /// <summary>
    /// The SketchUp plugin id, which Configure and Remove map to the SketchUp marketplace.
    /// </summary>
    private const string Plugin = "flora-sketchup-bridge";

    /// <summary>
    /// Installs by default, or removes the desktop bridge with --uninstall. --testing keeps caches
    /// and chat homes under the program's folder and reads no registry and no processes.
    /// </summary>
    private static int Main(string[] args)
    {
        bool testing = args.Contains("--testing");
        // Bundled files and the data folder are found relative to the running assembly, not the
        // working directory.
        string root = Path.GetDirectoryName(typeof(Program).Assembly.Location);
        string data = Path.Combine(root, "data");
        Action<int, string> report = delegate(int percent, string message) { Console.WriteLine(percent + "% " + message); };
        try
        {
            if (args.Contains("--uninstall"))
            {
                string recorded = Path.Combine(data, "codex_path.txt");
                // With no recorded engine an empty path is passed; a non-empty note from Remove
                // starts with a newline, so it lands on its own line.
                Console.WriteLine("Flora uninstalled." + FloraDesktopBridge.Remove(root, Plugin, testing, File.Exists(recorded) ? File.ReadAllText(recorded) : ""));
                return 0;
            }
            SortedDictionary<int, string> found = SketchUpVersions.Detect(Environment.GetEnvironmentVariable("ProgramFiles"), !testing);
            if (found.Count == 0)
            {
                Console.Error.WriteLine("No supported SketchUp version (2022 to 2027) was found.");
                return 1;
            }
            foreach (KeyValuePair<int, string> version in found)
            {
                report(5, "Found SketchUp " + version.Key + " at " + version.Value);
            }
            // Null means the dialog was cancelled; otherwise the value is the state of the bridge
            // checkbox.
            bool? choice = FloraDesktopBridge.Choose(null, "Flora");
            if (choice == null)
            {
                Console.Error.WriteLine("Installation cancelled.");
                return 1;
            }
            foreach (int year in found.Keys)
            {
                ProtectedPayload.Clean(SketchUpVersions.Plugins(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), year), Path.Combine(root, "protected-migration.json"));
            }
            string codex = EngineSetup.Ensure(root, root, "python3", data, testing, report);
            Console.WriteLine(FloraDesktopBridge.Configure(root, Plugin, "SketchUp", choice.Value, testing, codex, report));
            return 0;
        }
        catch (Exception e) when (e is InvalidOperationException || e is InvalidDataException || e is IOException)
        {
            // Only these three exception types become a message and exit code 1; any other
            // exception leaves Main unhandled.
            Console.Error.WriteLine(e.Message);
            return 1;
        }
    }
}
