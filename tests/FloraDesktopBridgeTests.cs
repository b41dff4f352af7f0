/*
 * Drives FloraDesktopBridge.Configure and Remove in testing mode against the real chat CLI and a
 * scratch program folder. Each test builds a root that holds the bundled plugin files. It then
 * checks the returned note, the status saved in desktop-bridge.json and the plugins that the CLI
 * lists as enabled. Remove is checked with no record and with a record that names another product.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using Xunit;

public class FloraDesktopBridgeTests
{
    private const string Plugin = "flora-sketchup-bridge";

    /// <summary>
    /// A program folder holding the bundled plugin files.
    /// </summary>
    private static string Root()
    {
        string root = Files.Folder();
        string plugin = Path.Combine(root, "marketplace", "plugins", Plugin);
        Directory.CreateDirectory(plugin);
        // Without these two files Configure throws InvalidDataException, so every root that is
        // meant to succeed copies them from the test output.
        foreach (string file in new string[] { "plugin.json", ".mcp.json" })
        {
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "marketplace", "plugins", Plugin, file), Path.Combine(plugin, file));
        }
        return root;
    }

    private static string Status(string root)
    {
        return Convert.ToString(new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(root, "desktop-bridge.json")))["status"]);
    }

    /// <summary>
    /// The plugins that the CLI itself lists as installed and enabled, in the chat home of testing
    /// mode.
    /// </summary>
    private static string Enabled(string root)
    {
        ProcessStartInfo startInfo = new ProcessStartInfo(Files.Cli, "plugin list --json") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        // Points the CLI at the chat home that Configure uses in testing mode, under the root, so
        // the listing sees only this test's plugins.
        startInfo.EnvironmentVariables["CODEX_HOME"] = Path.Combine(root, "test-desktop-chat-home");
        using (Process cli = Process.Start(startInfo))
        {
            var listed = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(cli.StandardOutput.ReadToEnd());
            // Keeps plugins that are both installed and enabled and joins their ids with spaces;
            // none gives an empty string.
            return string.Join(" ", ((IEnumerable)listed["installed"]).Cast<Dictionary<string, object>>().Where(delegate(Dictionary<string, object> item) { return (bool)item["installed"] && (bool)item["enabled"]; }).Select(delegate(Dictionary<string, object> item) { return item["pluginId"]; }));
        }
    }

    [Fact]
    public void ASelectedBridgeIsRegisteredAndRemoveUnregistersIt()
    {
        string root = Root();
        // Arguments: root, plugin id, host name, whether the bridge was chosen, testing mode, CLI
        // path and a progress callback.
        Assert.StartsWith("Desktop bridge installed locally.", FloraDesktopBridge.Configure(root, Plugin, "SketchUp", true, true, Files.Cli, delegate { }));
        Assert.Equal("registered", Status(root));
        // The plugin is registered under a local marketplace named flora-sketch-cat-local.
        Assert.Equal(Plugin + "@flora-sketch-cat-local", Enabled(root));
        Assert.Equal("\nThe optional desktop bridge was removed. Restart your desktop app.", FloraDesktopBridge.Remove(root, Plugin, true, Files.Cli));
        Assert.Equal("", Enabled(root));
    }

    [Fact]
    public void ABridgeNotSelectedWritesNothing()
    {
        string root = Root();
        Assert.Equal("Desktop bridge not selected. Existing desktop connections were kept.", FloraDesktopBridge.Configure(root, Plugin, "SketchUp", false, true, Files.Cli, delegate { }));
        // Declining leaves only the copied marketplace folder, with no status file and no chat
        // home.
        Assert.Equal(new string[] { Path.Combine(root, "marketplace") }, Directory.GetFileSystemEntries(root));
    }

    [Theory]
    [InlineData("", "Flora installed. Desktop bridge is bundled but not connected")]
    [InlineData("/bin/false", "Flora installed. Desktop bridge needs a retry.")]
    public void WithoutAWorkingCliTheBridgeStaysPending(string cli, string note)
    {
        string root = Root();
        // An empty CLI path and a failing one both leave the status pending, but they give
        // different notes.
        Assert.StartsWith(note, FloraDesktopBridge.Configure(root, Plugin, "SketchUp", true, true, cli, delegate { }));
        Assert.Equal("pending", Status(root));
    }

    [Fact]
    public void MissingPluginFilesThrow()
    {
        Assert.Throws<InvalidDataException>(delegate { FloraDesktopBridge.Configure(Files.Folder(), Plugin, "SketchUp", true, true, Files.Cli, delegate { }); });
    }

    [Fact]
    public void RemoveCallsNothingWithoutARecordOfItsOwn()
    {
        string root = Files.Folder();
        // Without desktop-bridge.json, Remove returns an empty note even when the CLI it is given
        // fails.
        Assert.Equal("", FloraDesktopBridge.Remove(root, Plugin, true, "/bin/false"));
        // A record naming another product and marketplace makes Remove report a mismatch instead
        // of unregistering.
        File.WriteAllText(Path.Combine(root, "desktop-bridge.json"), "{\"product\": \"flora-rhino-bridge\", \"marketplace\": \"flora-cad-cat-local\"}");
        Assert.Equal("\nDesktop bridge ownership did not match; remove the old entry in the desktop app.", FloraDesktopBridge.Remove(root, Plugin, true, "/bin/false"));
    }
}
