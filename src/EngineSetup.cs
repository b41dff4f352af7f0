/*
 * Runs the bundled Python engine setup script as a child process, passes its JSON progress lines
 * on through report, and, once it exits successfully, reads the selection file it wrote to find
 * the verified codex.exe. That path is written to codex_path.txt in the data folder and returned.
 * Quote builds each argument of the script's command line.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

internal static class EngineSetup
{
    /// <summary>
    /// Quotes one argument by the Windows command-line rules: backslashes are counted and doubled
    /// only when they come before a quote or the closing quote. For example, a\"b becomes "a\\\"b"
    /// and C:\dir\ becomes "C:\dir\\", so the child reads back the original text.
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
                if (character == '"')
                {
                    quoted.Append('\\', slashes * 2 + 1);
                }
                else
                {
                    quoted.Append('\\', slashes);
                }
                quoted.Append(character);
                slashes = 0;
            }
        }
        quoted.Append('\\', slashes * 2);
        return quoted.Append('"').ToString();
    }

    internal static string Ensure(string root, string payload, string python, string data, bool testing, Action<int, string> report)
    {
        // In testing the download cache stays inside root; otherwise it is shared under the user's
        // local application data.
        string cache = testing ? Path.Combine(root, "test-chat-engine-cache") : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Flora", "ChatEngine");
        string result = Path.Combine(root, "chat-engine-selection.json");
        string script = Path.Combine(payload, "plugin", "bridge", "engine_setup.py");
        if (!File.Exists(script))
        {
            throw new InvalidOperationException("Flora engine setup files are incomplete. Download the current Flora installer again.");
        }
        // Deleting an earlier selection file means a run that exits without writing one fails at
        // the read below instead of reusing stale output.
        if (File.Exists(result))
        {
            File.Delete(result);
        }
        ProcessStartInfo startInfo = new ProcessStartInfo(python, Quote(script) + " --cache " + Quote(cache) + " --hint " + Quote(data) + " --probe-home " + Quote(Path.Combine(root, "engine-probe")) + " --result " + Quote(result) + (testing ? " --isolated-test" : ""));
        startInfo.UseShellExecute = false;
        startInfo.CreateNoWindow = true;
        startInfo.RedirectStandardOutput = true;
        startInfo.RedirectStandardError = true;
        startInfo.WorkingDirectory = root;
        startInfo.StandardOutputEncoding = Encoding.UTF8;
        startInfo.StandardErrorEncoding = Encoding.UTF8;
        startInfo.EnvironmentVariables["PYTHONUTF8"] = "1";
        using (Process process = new Process { StartInfo = startInfo })
        {
            // Each non-empty stdout line is parsed as a JSON object and its message field is
            // forwarded to report. Lines that are not JSON make the serializer throw
            // ArgumentException and are ignored.
            process.OutputDataReceived += delegate(object sender, DataReceivedEventArgs e)
            {
                if (string.IsNullOrEmpty(e.Data))
                {
                    return;
                }
                try
                {
                    JavaScriptSerializer parser = new JavaScriptSerializer();
                    var reportData = parser.Deserialize<Dictionary<string, object>>(e.Data);
                    if (reportData.ContainsKey("message"))
                    {
                        report(38, Convert.ToString(reportData["message"]));
                    }
                }
                catch (ArgumentException)
                {
                }
            };
            process.Start();
            process.BeginOutputReadLine();
            // Standard error is drained asynchronously alongside the output events, so neither
            // pipe can fill up and stall the script.
            Task<string> errorTask = process.StandardError.ReadToEndAsync();
            // Waits up to 900000 ms (15 minutes). On timeout the process is killed and setup
            // fails.
            if (!process.WaitForExit(900000))
            {
                process.Kill();
                process.WaitForExit();
                throw new InvalidOperationException("Chat engine setup timed out. Check internet access and rerun Flora setup.");
            }
            // The untimed wait lets the asynchronous output handler deliver the last lines before
            // the exit code is checked.
            process.WaitForExit();
            if (process.ExitCode != 0)
            {
                throw new InvalidOperationException(errorTask.Result.Length > 0 ? errorTask.Result : "The chat engine could not be prepared. Check internet access and rerun Flora setup.");
            }
        }
        JavaScriptSerializer serializer = new JavaScriptSerializer();
        var selection = serializer.Deserialize<Dictionary<string, object>>(File.ReadAllText(result));
        string codex = Convert.ToString(selection["path"]);
        // The selection is accepted only if the path exists and its file name is codex.exe,
        // whatever else the script reported.
        if (!File.Exists(codex) || !Path.GetFileName(codex).Equals("codex.exe", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("The verified chat engine is missing. Rerun Flora setup.");
        }
        Directory.CreateDirectory(data);
        File.WriteAllText(Path.Combine(data, "codex_path.txt"), codex, new UTF8Encoding(false));
        report(42, "Chat engine ready. Your browser sign-in will be requested inside Flora.");
        return codex;
    }
}
