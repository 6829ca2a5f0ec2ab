/*
 * Copies the installer from stubs/downloads into a fresh temp folder, picks a free loopback port,
 * starts stubs/server.py on it with python3, and returns from the constructor only once that port
 * accepts a connection. Root is the URL of the folder's windows/ directory. Change alters the
 * served copy, and Dispose stops the server and deletes the folder, so nothing can be fetched from
 * Root after it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

// stubs/server.py serving a copy of stubs/downloads on a free loopback port.
public sealed class DownloadServer : IDisposable
{
    // tests/bin/CONFIGURATION/FRAMEWORK/ below the repository.
    static readonly string Tests = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", ".."));
    /// <summary>
    /// For a base directory of repo/tests/bin/Debug/net472/, ProgramExe below becomes
    /// repo/src/bin/Debug/net472/Program.exe.
    /// </summary>
    internal static readonly string Repository = Path.GetDirectoryName(Tests);
    // Program.exe as src/ builds it, with no Chaos.NaCl.dll beside it, unlike the copy beside the tests.
    internal static readonly string ProgramExe = Path.Combine(Repository, "src",
        Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory).Substring(Tests.Length + 1), "Program.exe");

    /// <summary>
    /// A new GUID for each instance keeps two servers, such as the shared fixture and the one
    /// VerifyOnlyTests makes, from sharing a folder.
    /// </summary>
    readonly string folder = Path.Combine(Path.GetTempPath(), "Squad-downloads-" + Guid.NewGuid().ToString("N"));
    readonly string installer;
    readonly Process server;
    internal readonly string Root;

    public DownloadServer()
    {
        // This is the windows/1.0.0 layout of stubs/downloads, so the file is reachable below
        // Root. A copy is used so that Change never touches the repository's file.
        installer = Path.Combine(folder, "windows", "1.0.0", "Squad-Setup-x64.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(installer));
        File.Copy(Path.Combine(Repository, "stubs", "downloads", "windows", "1.0.0", "Squad-Setup-x64.exe"), installer);
        // Port 0 has the system choose an unused port. It is released before python3 binds it.
        TcpListener free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        int port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        server = Process.Start(new ProcessStartInfo("python3",
            string.Format("\"{0}\" \"{1}\" {2}", Path.Combine(Repository, "stubs", "server.py"), folder, port))
            { UseShellExecute = false, RedirectStandardError = true });
        // Reading stderr asynchronously keeps the redirected pipe drained while the server runs.
        server.BeginErrorReadLine();
        Root = "http://127.0.0.1:" + port + "/windows/";
        // This makes up to 101 attempts 100 ms apart, about ten seconds. After that the last
        // SocketException propagates out of the constructor.
        for (int tries = 0; ; tries++)
        {
            try { using (new TcpClient("127.0.0.1", port)) return; }
            catch (SocketException) { if (tries == 100) throw; Thread.Sleep(100); }
        }
    }

    // One byte past the prefix that Program bundles, so only the download changes.
    internal void Change()
    {
        using (FileStream file = File.Open(installer, FileMode.Open))
        {
            // The byte at offset 2000 is replaced by its complement, for example 0x00 becomes
            // 0xFF, so it always differs. A second call restores the file.
            file.Position = 2000;
            int value = file.ReadByte();
            file.Position = 2000;
            file.WriteByte((byte)~value);
        }
    }

    public void Dispose()
    {
        // Waiting for exit lets the server finish before its folder is deleted.
        server.Kill();
        server.WaitForExit();
        Directory.Delete(folder, true);
    }
}
