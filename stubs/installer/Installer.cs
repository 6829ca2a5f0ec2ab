// Stands in for the Squad installer: it writes the arguments it was started with, joined by spaces,
// to Squad-installed.txt in the temp folder and exits 0.
using System.IO;

static class Installer
{
    static int Main(string[] args)
    {
        File.WriteAllText(Path.Combine(Path.GetTempPath(), "Squad-installed.txt"), string.Join(" ", args));
        return 0;
    }
}
