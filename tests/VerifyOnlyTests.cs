using System.Diagnostics;
using Xunit;

public class VerifyOnlyTests
{
    /// <summary>
    /// Runs the src build of Program under mono with --verify-only against root and returns its
    /// exit code.
    /// </summary>
    static int VerifyOnly(string root)
    {
        ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + DownloadServer.ProgramExe + "\" --verify-only") { UseShellExecute = false };
        start.EnvironmentVariables["SQUAD_DOWNLOAD_ROOT"] = root;
        using (Process program = Process.Start(start))
        {
            program.WaitForExit();
            return program.ExitCode;
        }
    }

    [Fact]
    public void ExitsZeroOnlyWhenTheReleaseDownloadsAndVerifies()
    {
        DownloadServer server = new DownloadServer();
        try
        {
            Assert.Equal(0, VerifyOnly(server.Root));
            // After Change the served file no longer matches, so exit 1 is expected.
            server.Change();
            Assert.Equal(1, VerifyOnly(server.Root));
        }
        finally { server.Dispose(); }
        // The server is gone now, so a failed download must also give 1.
        Assert.Equal(1, VerifyOnly(server.Root));
    }
}
