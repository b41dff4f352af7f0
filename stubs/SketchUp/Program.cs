// A plain stand-in for SketchUp, the host program: the installer reads only this file's version
// resource (product "SketchUp Pro", version 24), so it does nothing else.
internal static class Program
{
    private static void Main()
    {
    }
}
