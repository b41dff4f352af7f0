/*
 * Checks ProtectedPayload.Clean, which deletes the plugin files listed in a JSON manifest from a
 * SketchUp plugins folder. Each manifest sits in a folder of its own, apart from the plugins
 * folder.
 */
using System.IO;
using Xunit;

public class ProtectedPayloadTests
{
    private static string Manifest(string json)
    {
        string manifest = Path.Combine(Files.Folder(), "protected-migration.json");
        File.WriteAllText(manifest, json);
        return manifest;
    }

    [Fact]
    public void ListedFilesAreDeletedAndOthersStay()
    {
        string plugins = Files.Folder("Plugins");
        Directory.CreateDirectory(Path.Combine(plugins, "flora"));
        File.WriteAllText(Path.Combine(plugins, "flora", "old.py"), "");
        File.WriteAllText(Path.Combine(plugins, "keep.py"), "");
        // Entries are paths relative to the plugins folder; an entry with no file behind it, like
        // gone.rsp, is passed over without error.
        ProtectedPayload.Clean(plugins, Manifest("[\"flora/old.py\", \"gone.rsp\"]"));
        Assert.False(File.Exists(Path.Combine(plugins, "flora", "old.py")));
        Assert.True(File.Exists(Path.Combine(plugins, "keep.py")));
    }

    [Fact]
    public void AMissingManifestOrFolderDoesNothing()
    {
        string plugins = Files.Folder("Plugins");
        File.WriteAllText(Path.Combine(plugins, "old.py"), "");
        ProtectedPayload.Clean(plugins, Path.Combine(plugins, "none.json"));
        // A missing manifest or a missing plugins folder makes Clean return without deleting
        // anything.
        ProtectedPayload.Clean(Path.Combine(plugins, "none"), Manifest("[\"old.py\"]"));
        Assert.True(File.Exists(Path.Combine(plugins, "old.py")));
    }

    /// <summary>
    /// A path climbing out with .. and a .txt entry both throw, while .py and .rsp entries pass in
    /// the first test.
    /// </summary>
    [Theory]
    [InlineData("[\"../outside.py\"]")]
    [InlineData("[\"notes.txt\"]")]
    public void AnEntryOutsideTheFolderOrOfAnotherTypeThrows(string json)
    {
        Assert.Throws<InvalidDataException>(delegate { ProtectedPayload.Clean(Files.Folder("Plugins"), Manifest(json)); });
    }

    [Fact]
    public void AFileReachedThroughALinkThrowsAndStays()
    {
        string outside = Files.Folder();
        File.WriteAllText(Path.Combine(outside, "old.py"), "");
        string plugins = Files.Folder("Plugins");
        // The linked folder points outside, so its file must survive even though its path looks
        // inside the plugins folder.
        Files.Link(outside, Path.Combine(plugins, "linked"));
        Assert.Throws<InvalidDataException>(delegate { ProtectedPayload.Clean(plugins, Manifest("[\"linked/old.py\"]")); });
        Assert.True(File.Exists(Path.Combine(outside, "old.py")));
    }
}
