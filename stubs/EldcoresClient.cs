// Stand-in for the Eldcores game client: prints the file name it runs as and its folder, then exits.
internal static class EldcoresClient
{
    private static void Main()
    {
        string path = System.Reflection.Assembly.GetEntryAssembly().Location;
        System.Console.WriteLine("Eldcores client " + System.IO.Path.GetFileName(path) + " started in " + System.IO.Path.GetDirectoryName(path));
    }
}
