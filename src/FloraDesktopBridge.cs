/*
 * Handles the optional desktop-chat bridge. A dialog asks whether to add it. Configure registers
 * the bundled plugin with an external command-line tool and records the outcome in
 * desktop-bridge.json. Remove later uses that record to unregister it. Configure and Remove derive
 * the marketplace name from the plugin id in the same way, and Remove acts only when the record's
 * product and marketplace match. Execute runs each tool command with a 45-second limit and returns
 * its stdout, which Configure parses as JSON. Failures during registration or removal become
 * user-facing notes rather than exceptions.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal static class FloraDesktopBridge
{
    /// <summary>
    /// Returns null when the dialog is cancelled or closed. When Install is pressed it returns the
    /// checkbox state, which starts unchecked.
    /// </summary>
    internal static bool? Choose(IWin32Window owner, string product)
    {
        using (Form form = new Form())
        {
            form.Text = product + " - installation options";
            form.ClientSize = new Size(540, 325);
            form.FormBorderStyle = FormBorderStyle.FixedDialog;
            form.StartPosition = FormStartPosition.CenterParent;
            form.MaximizeBox = false;
            form.MinimizeBox = false;
            form.Font = new Font("Segoe UI", 10);
            Label title = new Label { Text = "Choose how you want to use Flora", Location = new Point(22, 18), Size = new Size(495, 28) };
            Label includedLabel = new Label { Text = "Included: Flora chat inside your design application.", Location = new Point(22, 53), Size = new Size(495, 30) };
            CheckBox include = new CheckBox { Name = "DesktopBridgeOption", Text = "Add Flora Bridge to desktop chat (optional)", Location = new Point(22, 92), Size = new Size(495, 36), Checked = false };
            Label notice = new Label { Text = "Use with a desktop ChatGPT/Codex app supporting local plugins.\nIf missing, install that desktop app separately later.\nThis sets up the bridge; it does not install the ChatGPT app.\nDesktop chats can inspect/edit your open model or drawing.\nBrowser/mobile ChatGPT is not connected.\nUnticked: existing desktop connections stay unchanged.", Location = new Point(42, 136), Size = new Size(475, 126) };
            Button install = new Button { Text = "Install", DialogResult = DialogResult.OK, Location = new Point(405, 278), Size = new Size(110, 32) };
            Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(285, 278), Size = new Size(110, 32) };
            form.Controls.AddRange(new Control[] { title, includedLabel, include, notice, install, cancel });
            // Enter and Escape trigger Install and Cancel, which close the dialog through their
            // DialogResult values.
            form.AcceptButton = install;
            form.CancelButton = cancel;
            return form.ShowDialog(owner) == DialogResult.OK ? include.Checked : (bool?)null;
        }
    }

    internal static string Configure(string root, string plugin, string display, bool selected, bool testing, string cli, Action<int, string> report)
    {
        // When the bridge is not selected, nothing is written or run, so any earlier registration
        // and record stay as they were.
        if (!selected)
        {
            return "Desktop bridge not selected. Existing desktop connections were kept.";
        }
        string pluginRoot = Path.Combine(root, "marketplace", "plugins", plugin);
        // Both manifests must be present in the bundled plugin folder before anything is
        // registered.
        if (!File.Exists(Path.Combine(pluginRoot, "plugin.json")) || !File.Exists(Path.Combine(pluginRoot, ".mcp.json")))
        {
            throw new InvalidDataException("The bundled Flora desktop bridge is incomplete. Rerun setup.");
        }
        // Any plugin id other than flora-sketchup-bridge gets the CAD marketplace name. Remove
        // uses the same mapping to check ownership.
        string marketplace = plugin == "flora-sketchup-bridge" ? "flora-sketch-cat-local" : "flora-cad-cat-local";
        JavaScriptSerializer serializer = new JavaScriptSerializer();
        string marketRoot = Path.Combine(root, ".agents", "plugins");
        Directory.CreateDirectory(marketRoot);
        var source = new Dictionary<string, object> { { "source", "local" }, { "path", "./marketplace/plugins/" + plugin } };
        var entry = new Dictionary<string, object> { { "name", plugin }, { "source", source }, { "policy", new Dictionary<string, object> { { "installation", "AVAILABLE" }, { "authentication", "ON_INSTALL" } } }, { "category", "Productivity" } };
        // The marketplace file under root/.agents/plugins lists one plugin whose path is relative
        // to root. It is written before the tool is told to add root as a marketplace.
        File.WriteAllText(Path.Combine(marketRoot, "marketplace.json"), serializer.Serialize(new Dictionary<string, object> { { "name", marketplace }, { "interface", new Dictionary<string, object> { { "displayName", display + " desktop bridge" } } }, { "plugins", new object[] { entry } } }), new UTF8Encoding(false));
        string status = "pending";
        string note;
        // Without an existing tool path, the marketplace file is still written and the record
        // below keeps status pending.
        if (string.IsNullOrWhiteSpace(cli) || !File.Exists(cli))
        {
            note = "Flora installed. Desktop bridge is bundled but not connected: no compatible local engine was found. Use the Desktop bridge shortcut after installing a supported desktop app.";
        }
        else
        {
            report(88, "Adding the optional Flora desktop bridge...");
            try
            {
                // Order matters: the marketplace at root must be registered before
                // plugin@marketplace can be added, and the list call then confirms the result.
                Execute(cli, "plugin marketplace add " + Quote(root) + " --json", root, testing);
                Execute(cli, "plugin add " + Quote(plugin + "@" + marketplace) + " --json", root, testing);
                var listed = serializer.Deserialize<Dictionary<string, object>>(Execute(cli, "plugin list --marketplace " + Quote(marketplace) + " --json", root, testing));
                bool active = false;
                if (listed.ContainsKey("installed"))
                {
                    // Success needs an entry in installed whose pluginId equals plugin@marketplace
                    // and whose installed and enabled values are both true. Entries that are not
                    // objects are skipped.
                    foreach (object listedEntry in (IEnumerable)listed["installed"])
                    {
                        var item = listedEntry as Dictionary<string, object>;
                        if (item != null && item.ContainsKey("pluginId") && Convert.ToString(item["pluginId"]) == plugin + "@" + marketplace && item.ContainsKey("installed") && Convert.ToBoolean(item["installed"]) && item.ContainsKey("enabled") && Convert.ToBoolean(item["enabled"]))
                        {
                            active = true;
                        }
                    }
                }
                if (!active)
                {
                    throw new InvalidDataException("Desktop plugin installation was not confirmed.");
                }
                status = "registered";
                note = "Desktop bridge installed locally. If a supported ChatGPT/Codex desktop app is missing, install it separately before using this bridge. Otherwise restart that app and start a new chat. Keep your design application and Flora bridge open. Complete any permission/enabling step requested by the desktop app. Browser/mobile ChatGPT is not connected. Flora's built-in chat does not require the desktop app.";
            }
            catch (Exception)
            {
                // Any failure, such as a timeout, a rejected command, unparsable output or the
                // missing confirmation, leaves status pending and gives a retry note instead of
                // failing setup.
                note = "Flora installed. Desktop bridge needs a retry. Use the Desktop bridge shortcut after updating your supported desktop app. The chat inside your design application is ready.";
            }
        }
        // The record is written on every selected path, with status pending or registered. Remove
        // reads product and marketplace from it.
        File.WriteAllText(Path.Combine(root, "desktop-bridge.json"), serializer.Serialize(new { version = 1, product = plugin, selected = true, status = status, marketplace = marketplace, testing = testing, note = note }), new UTF8Encoding(false));
        report(92, note);
        return note;
    }

    /// <summary>
    /// Returns an empty string when no record exists, and every other message starts with a
    /// newline. Unregistration is attempted only when the record matches this plugin and the tool
    /// exists.
    /// </summary>
    internal static string Remove(string root, string plugin, bool testing, string cli)
    {
        string ownerPath = Path.Combine(root, "desktop-bridge.json");
        if (!File.Exists(ownerPath))
        {
            return "";
        }
        var owner = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(ownerPath));
        string marketplace = plugin == "flora-sketchup-bridge" ? "flora-sketch-cat-local" : "flora-cad-cat-local";
        // A record written for the other product leaves its registration alone and asks the user
        // to remove the entry by hand.
        if (Convert.ToString(owner["product"]) != plugin || Convert.ToString(owner["marketplace"]) != marketplace)
        {
            return "\nDesktop bridge ownership did not match; remove the old entry in the desktop app.";
        }
        if (string.IsNullOrWhiteSpace(cli) || !File.Exists(cli))
        {
            return "\nRemove the old Flora bridge entry in your desktop app.";
        }
        try
        {
            // The plugin is removed before its marketplace, the reverse of the order used in
            // Configure. A failure in either step goes to the catch.
            Execute(cli, "plugin remove " + Quote(plugin + "@" + marketplace) + " --json", root, testing);
            Execute(cli, "plugin marketplace remove " + Quote(marketplace) + " --json", root, testing);
            return "\nThe optional desktop bridge was removed. Restart your desktop app.";
        }
        catch (Exception)
        {
            return "\nIf Flora still appears in the desktop app, remove its old bridge entry there.";
        }
    }

    /// <summary>
    /// Runs one tool command in root and returns its stdout. Throws IOException on a timeout or a
    /// non-zero exit.
    /// </summary>
    private static string Execute(string cli, string arguments, string root, bool testing)
    {
        ProcessStartInfo startInfo = new ProcessStartInfo(cli, arguments);
        startInfo.WorkingDirectory = root;
        startInfo.UseShellExecute = false;
        startInfo.CreateNoWindow = true;
        startInfo.RedirectStandardOutput = true;
        startInfo.RedirectStandardError = true;
        startInfo.StandardOutputEncoding = Encoding.UTF8;
        startInfo.StandardErrorEncoding = Encoding.UTF8;
        // In testing the tool is given CODEX_HOME pointing to a folder under root, which is
        // created if needed.
        if (testing)
        {
            string chatHome = Path.Combine(root, "test-desktop-chat-home");
            Directory.CreateDirectory(chatHome);
            startInfo.EnvironmentVariables["CODEX_HOME"] = chatHome;
        }
        using (Process process = Process.Start(startInfo))
        {
            // Both pipes are read asynchronously before waiting, so a full buffer cannot block the
            // child.
            var standardOutput = process.StandardOutput.ReadToEndAsync();
            var standardError = process.StandardError.ReadToEndAsync();
            // The limit is 45000 ms. After Kill the method throws without reading the pipes.
            if (!process.WaitForExit(45000))
            {
                process.Kill();
                throw new IOException("Desktop bridge setup timed out.");
            }
            Task.WaitAll(standardOutput, standardError);
            if (process.ExitCode != 0)
            {
                throw new IOException("Desktop bridge registration was not accepted.");
            }
            return standardOutput.Result;
        }
    }

    /// <summary>
    /// Uses the same quoting rule as EngineSetup.Quote: backslashes are doubled only before a quote
    /// or the closing quote.
    /// </summary>
    private static string Quote(string value)
    {
        StringBuilder quoted = new StringBuilder("\"");
        int slashes = 0;
        foreach (char character in value)
        {
            if (character == '\\')
            {
                slashes++;
            }
            else
            {
                quoted.Append('\\', character == '"' ? slashes * 2 + 1 : slashes);
                quoted.Append(character);
                slashes = 0;
            }
        }
        quoted.Append('\\', slashes * 2);
        return quoted.Append('"').ToString();
    }
}
