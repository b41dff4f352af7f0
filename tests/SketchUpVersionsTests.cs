using System.Collections.Generic;
using System.IO;
using Xunit;

public class SketchUpVersionsTests
{
    private static string Copy(string folder, string source)
    {
        string path = Path.Combine(folder, "SketchUp.exe");
        File.Copy(source, path);
        return path;
    }

    [Fact]
    public void DetectFindsAFolderGuess()
    {
        string programFiles = Files.Folder();
        // Detect with false finds the executable from the SketchUp/SketchUp 2024 folder layout
        // under the given program files root.
        string path = Copy(Directory.CreateDirectory(Path.Combine(programFiles, "SketchUp", "SketchUp 2024")).FullName, Files.SketchUp);
        Assert.Equal(new Dictionary<int, string> { { 2024, path } }, SketchUpVersions.Detect(programFiles, false));
    }

    [Fact]
    public void UninstallEntriesTakeTheYearFromTheNameOrElseFromTheFile()
    {
        string folder = Files.Folder();
        string path = Copy(folder, Files.SketchUp);
        var found = new SortedDictionary<int, string>();
        // The arguments are a name, a folder and an icon string; the bare name takes 2024 from the
        // file, while the 2023 in the name wins over the file's 24.
        SketchUpVersions.AddEntry(found, "SketchUp", folder, "");
        SketchUpVersions.AddEntry(found, "SketchUp 2023", folder, "");
        // With no folder, the path comes from the quoted icon string with its ,0 index.
        SketchUpVersions.AddEntry(found, "SketchUp Pro 2025", "", "\"" + path + "\",0");
        // Viewer entries add nothing, so 2026 is absent from the result.
        SketchUpVersions.AddEntry(found, "SketchUp Viewer 2026", folder, "");
        Assert.Equal(new Dictionary<int, string> { { 2023, path }, { 2024, path }, { 2025, path } }, found);
    }

    [Fact]
    public void OnlyASketchUpOutsideInstallShieldIsAccepted()
    {
        var found = new SortedDictionary<int, string>();
        // A copy under an InstallShield Installation Information folder is refused, and so is the
        // test assembly, whose version resource is not SketchUp's.
        Assert.False(SketchUpVersions.AddExecutable(found, Copy(Files.Folder("InstallShield Installation Information", "x"), Files.SketchUp)));
        Assert.False(SketchUpVersions.AddExecutable(found, Copy(Files.Folder(), typeof(SketchUpVersions).Assembly.Location)));
        Assert.Empty(found);
    }

    [Fact]
    public void AFoundYearKeepsItsPathUnlessReplaced()
    {
        string first = Copy(Files.Folder(), Files.SketchUp);
        string second = Copy(Files.Folder(), Files.SketchUp);
        var found = new SortedDictionary<int, string>();
        Assert.True(SketchUpVersions.AddExecutable(found, first));
        // A second path for a known year still returns true but keeps the first, unless the third
        // argument asks for replacement.
        Assert.True(SketchUpVersions.AddExecutable(found, second));
        Assert.Equal(first, found[2024]);
        Assert.True(SketchUpVersions.AddExecutable(found, second, true));
        Assert.Equal(second, found[2024]);
    }

    [Fact]
    public void PluginsRefusesAYearOutsideTheSupportedOnes()
    {
        // Plugins throws for 2021, below the 2022 to 2027 range that Program names.
        Assert.Throws<InvalidDataException>(delegate { SketchUpVersions.Plugins("r", 2021); });
    }
}
