/*
 * Checks EngineSetup.Ensure in testing mode. It picks a chat engine cached under the root and
 * records its path in data/codex_path.txt. It passes over a recorded engine that fails its probe,
 * and it throws when the payload lacks its script.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

public class EngineSetupTests
{
    /// <summary>
    /// The test output folder serves as the payload; putting an empty folder in its place makes
    /// Ensure throw.
    /// </summary>
    private static readonly string Payload = AppDomain.CurrentDomain.BaseDirectory;

    private static string Cached(string root)
    {
        string engine = Path.Combine(Directory.CreateDirectory(Path.Combine(root, "test-chat-engine-cache")).FullName, "codex.exe");
        Files.Link(Files.Cli, engine);
        return engine;
    }

    [Fact]
    public void EnsureSelectsTheCachedEngineAndRecordsIt()
    {
        string root = Files.Folder();
        string engine = Cached(root);
        var reports = new List<int>();
        Assert.Equal(engine, EngineSetup.Ensure(root, Payload, "python3", Path.Combine(root, "data"), true, delegate(int percent, string message) { reports.Add(percent); }));
        Assert.Equal(engine, File.ReadAllText(Path.Combine(root, "data", "codex_path.txt")));
        // Ensure reports progress exactly twice, at 38 and then 42 percent.
        Assert.Equal(new List<int> { 38, 42 }, reports);
    }

    [Fact]
    public void APayloadWithoutTheScriptThrows()
    {
        Assert.Throws<InvalidOperationException>(delegate { EngineSetup.Ensure(Files.Folder(), Files.Folder(), "python3", Files.Folder(), true, delegate { }); });
    }

    [Fact]
    public void ARecordedEngineThatFailsTheProbeIsPassedOver()
    {
        string root = Files.Folder();
        string engine = Cached(root);
        string broken = Path.Combine(Files.Folder(), "codex.exe");
        // A link named codex.exe to /bin/false exits with failure, so the recorded path fails the
        // probe and the cached engine is returned instead.
        Files.Link("/bin/false", broken);
        string data = Directory.CreateDirectory(Path.Combine(root, "data")).FullName;
        File.WriteAllText(Path.Combine(data, "codex_path.txt"), broken);
        Assert.Equal(engine, EngineSetup.Ensure(root, Payload, "python3", data, true, delegate { }));
    }
}
