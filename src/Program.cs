/*
 * Runs a setup window, or with --verify-only runs a headless check that fetches the installer.
 * Release reads a manifest embedded in the assembly, checks its Ed25519 signature against an
 * embedded key and validates its fields. Download then writes an embedded prefix of the installer
 * to a new file, fetches the remaining bytes with an HTTP range request and compares the SHA-256
 * of everything written with the manifest's hash. CheckDownload runs that path into a temporary
 * file and deletes it afterwards. PrintPanel and DownloadMeter are custom-drawn controls whose
 * Phase fields are set from outside to animate them.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;

internal static class Program
{
    [DllImport("user32.dll")]
    static extern bool SetProcessDPIAware();

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    static extern int SetCurrentProcessExplicitAppUserModelID(string appId);

    /// <summary>
    /// Reads the whole named manifest resource into a byte array. It is used for the signed
    /// manifest, the key, the embedded Chaos.NaCl assembly and the image.
    /// </summary>
    internal static byte[] Resource(string name)
    {
        using (var stream = typeof(Program).Assembly.GetManifestResourceStream(name))
        using (var output = new MemoryStream())
        {
            stream.CopyTo(output);
            return output.ToArray();
        }
    }

    [STAThread]
    static int Main(string[] args)
    {
        // Chaos.NaCl is loaded from an embedded copy when the runtime can't find it, and any other
        // name returns null. The handler must be attached before Release.Bundled first uses
        // Ed25519.
        AppDomain.CurrentDomain.AssemblyResolve += delegate(object sender, ResolveEventArgs e) {
            return new AssemblyName(e.Name).Name == "Chaos.NaCl" ? Assembly.Load(Resource("Chaos.NaCl.dll")) : null;
        };
        // Adds TLS 1.2 to the enabled protocols without removing any that are already set.
        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        // Exit code 0 means the download verified; any exception, such as a bad signature or hash,
        // becomes 1.
        if (args.Length == 1 && args[0] == "--verify-only")
        {
            try { return Release.CheckDownload().GetAwaiter().GetResult(); }
            catch { return 1; }
        }
        SetCurrentProcessExplicitAppUserModelID("example.desktop.setup");
        SetProcessDPIAware();
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        using (SetupWindow window = new SetupWindow()) Application.Run(window);
        return 0;
    }
}

internal sealed class Release
{
    /// <summary>
    /// Outer JSON of release.json, holding base64url manifest bytes and their signature. The
    /// signature therefore covers the exact bytes that are later parsed as a Release.
    /// </summary>
    sealed class Envelope
    {
        public string manifest { get; set; }
        public string signature { get; set; }
    }

    /// <summary>
    /// The version is appended directly to this base, so an override must end with a slash.
    /// </summary>
    static readonly string Root = Environment.GetEnvironmentVariable("SQUAD_DOWNLOAD_ROOT") ?? "https://downloads.setup-host.example/windows/";

    public string product { get; set; }
    public string version { get; set; }
    public string sha256 { get; set; }
    public long bytes { get; set; }

    /// <summary>
    /// Converts base64url to standard base64 and restores the padding. For example, a 6-character
    /// input pads to (6+3)/4*4 = 8 characters with two '='.
    /// </summary>
    static byte[] Decode(string value)
    {
        string s = value.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(s.PadRight((s.Length + 3) / 4 * 4, '='));
    }

    internal static HttpClient Client()
    {
        // With redirects off, a 3xx reply reaches Download and fails EnsureSuccessStatusCode
        // instead of being followed.
        HttpClient client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        client.Timeout = TimeSpan.FromMinutes(2);
        return client;
    }

    internal static Release Bundled()
    {
        // MaxJsonLength limits the input size for both the envelope and the manifest.
        JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = 8192 };
        var envelope = serializer.Deserialize<Envelope>(Encoding.UTF8.GetString(Program.Resource("release.json")));
        byte[] manifest = Decode(envelope.manifest);
        // The signature is checked over the decoded bytes before they are parsed, so no field is
        // read from an unverified manifest.
        if (!Chaos.NaCl.Ed25519.Verify(Decode(envelope.signature), manifest, Program.Resource("release.key")))
            throw new InvalidDataException();
        Release release = serializer.Deserialize<Release>(Encoding.UTF8.GetString(manifest));
        // The version must be three dot-separated numbers of up to five digits without leading
        // zeros. This also limits the URL segment built from it to digits and dots. The hash must
        // be 64 lowercase hex digits, to match the lowercase string Download computes.
        if (release.product != "squad-windows-x64" || release.bytes < 1 || release.bytes > 1073741824L ||
            !Regex.IsMatch(release.version, @"\A(0|[1-9][0-9]{0,4})(\.(0|[1-9][0-9]{0,4})){2}\z") ||
            !Regex.IsMatch(release.sha256, @"\A[a-f0-9]{64}\z")) throw new InvalidDataException();
        return release;
    }

    /// <summary>
    /// Holds the leading bytes of the installer, shipped inside this assembly; Download resumes the
    /// network fetch after them.
    /// </summary>
    internal static Stream Prefix()
    {
        return typeof(Release).Assembly.GetManifestResourceStream("installer.prefix");
    }

    internal async Task Download(HttpClient client, Stream prefix, string path, IProgress<long> progress, CancellationToken token)
    {
        // The prefix length becomes the range offset. For example, a 1000-byte prefix of a
        // 5000-byte file requests bytes=1000-4999 and expects 4000 bytes.
        long completed = prefix.Length;
        // At least one byte must come from the network, and the prefix cannot be empty.
        if (completed <= 0 || completed >= bytes) throw new InvalidDataException();
        // CreateNew throws if the path exists. Every write goes through the CryptoStream, so the
        // hash covers the prefix and the body in file order.
        using (var file = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 131072, true))
        using (var sha = SHA256.Create())
        using (var hasher = new CryptoStream(file, sha, CryptoStreamMode.Write))
        using (var request = new HttpRequestMessage(HttpMethod.Get, Root + version + "/Squad-Setup-x64.exe"))
        {
            await prefix.CopyToAsync(hasher, 131072, token).ConfigureAwait(false);
            request.Headers.Range = new RangeHeaderValue(completed, bytes - 1);
            using (HttpResponseMessage response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                ContentRangeHeaderValue range = response.Content.Headers.ContentRange;
                // Only a 206 whose Content-Range exactly matches the requested span and total size
                // is accepted. A 200 carrying the whole file would otherwise be appended after the
                // prefix.
                if (response.StatusCode != HttpStatusCode.PartialContent || range == null ||
                    range.Unit != "bytes" || range.From != completed || range.To != bytes - 1 || range.Length != bytes)
                    throw new InvalidDataException();
                long remaining = bytes - completed;
                long? contentLength = response.Content.Headers.ContentLength;
                // Content-Length is optional, but when it is sent it must equal the bytes still
                // missing.
                if (contentLength.HasValue && contentLength.Value != remaining) throw new InvalidDataException();
                using (var responseStream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using (var cancel = CancellationTokenSource.CreateLinkedTokenSource(token))
                using (cancel.Token.Register(responseStream.Dispose))
                {
                    byte[] buffer = new byte[131072];
                    Stopwatch sinceReport = Stopwatch.StartNew();
                    long received = 0;
                    while (true)
                    {
                        // Each read gets a fresh 45-second deadline, so a stalled connection fails
                        // while a slow but steady one continues.
                        cancel.CancelAfter(TimeSpan.FromSeconds(45));
                        int count = await responseStream.ReadAsync(buffer, 0, buffer.Length, cancel.Token).ConfigureAwait(false);
                        if (count == 0) break;
                        received += count;
                        // Stops on an over-long body before writing past the declared size.
                        if (received > remaining) throw new InvalidDataException();
                        await hasher.WriteAsync(buffer, 0, count, cancel.Token).ConfigureAwait(false);
                        // Progress counts network bytes only, not the prefix. It is reported about
                        // every 100 ms and once on the final byte.
                        if (progress != null && (sinceReport.ElapsedMilliseconds >= 100 || received == remaining))
                        {
                            progress.Report(received);
                            sinceReport.Restart();
                        }
                    }
                    // If cancellation disposed the stream and the read then returned 0, this
                    // reports cancellation rather than a short download.
                    cancel.Token.ThrowIfCancellationRequested();
                    if (received != remaining) throw new InvalidDataException();
                }
            }
            // Completes the hash; sha.Hash is not available before this call.
            hasher.FlushFinalBlock();
            string actual = BitConverter.ToString(sha.Hash).Replace("-", "").ToLowerInvariant();
            if (actual != sha256) throw new InvalidDataException();
        }
    }

    internal static string TempFile()
    {
        // A random name makes a collision with CreateNew in Download unlikely.
        return Path.Combine(Path.GetTempPath(), "Squad-" + Guid.NewGuid().ToString("N") + ".exe");
    }

    /// <summary>
    /// Returns 0 only after a full verified download; failures propagate as exceptions.
    /// </summary>
    internal static async Task<int> CheckDownload()
    {
        string temporary = TempFile();
        try
        {
            using (HttpClient client = Client())
            {
                Release release = Bundled();
                using (Stream prefix = Prefix())
                    await release.Download(client, prefix, temporary, null, CancellationToken.None).ConfigureAwait(false);
            }
            return 0;
        }
        finally { File.Delete(temporary); }
    }
}

internal sealed class PrintPanel : Control
{
    readonly Bitmap mark;
    /// <summary>
    /// An angle in radians that is read only during painting, so the owner must invalidate the
    /// control after changing it.
    /// </summary>
    internal double Phase;

    internal PrintPanel()
    {
        DoubleBuffered = true;
        // The copy lets the stream close, since an image from Image.FromStream needs its stream
        // kept open.
        using (var stream = new MemoryStream(Program.Resource("mark.png")))
        using (var image = Image.FromStream(stream))
            mark = new Bitmap(image);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.Clear(Color.FromArgb(29, 29, 35));
        // All coordinates below are in a fixed 218 by 278 design space stretched to the control's
        // size.
        g.ScaleTransform(Width / 218f, Height / 278f);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using (var accent = new SolidBrush(Color.FromArgb(204, 69, 43)))
            g.FillPolygon(accent, new[] { new Point(0, 30), new Point(218, 0), new Point(218, 248), new Point(0, 278) });
        using (var path = new GraphicsPath())
        using (var rib = new Pen(Color.FromArgb(179, 58, 37), 1))
        {
            path.AddPolygon(new[] { new Point(0, 206), new Point(218, 70), new Point(218, 110), new Point(0, 247) });
            // The clip confines the diagonal ribs to the band; the x range extends past both edges
            // so the slanted lines cover it fully.
            g.SetClip(path);
            for (int x = -180; x < 385; x += 6) g.DrawLine(rib, x, 278, x + 162, 0);
            g.ResetClip();
        }

        g.TranslateTransform(109, 139);
        // With the origin at the centre, the mark rocks between -4.5 and -1.5 degrees as Phase
        // changes.
        g.RotateTransform((float)(-3 + 1.5 * Math.Sin(Phase)));
        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
        // The width is fixed at 183 units with the height kept in proportion. For example, a 400
        // by 200 image draws 183 by 91.5, centred on the origin.
        float markHeight = 183f * mark.Height / mark.Width;
        g.DrawImage(mark, -91.5f, -markHeight / 2, 183, markHeight);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) mark.Dispose();
        base.Dispose(disposing);
    }
}

internal sealed class DownloadMeter : Control
{
    /// <summary>
    /// Progress in thousandths, used only when Known is true; otherwise Phase moves an
    /// indeterminate block.
    /// </summary>
    internal int Permille;
    internal bool Known;
    internal double Phase;

    internal DownloadMeter()
    {
        DoubleBuffered = true;
        AccessibleRole = AccessibleRole.ProgressBar;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        // High-contrast mode switches to system colours.
        e.Graphics.Clear(SystemInformation.HighContrast ? SystemColors.ControlDark : Color.FromArgb(65, 65, 73));
        using (var brush = new SolidBrush(SystemInformation.HighContrast ? SystemColors.Highlight : Color.FromArgb(255, 118, 83)))
        {
            // Permille 250 fills a quarter of the width. The indeterminate block is 35% wide and
            // its left edge moves between 0 and 0.65 of the width, so it stays inside.
            if (Known) e.Graphics.FillRectangle(brush, 0, 0, Width * Permille / 1000f, Height);
            else e.Graphics.FillRectangle(brush, (float)((0.5 - 0.5 * Math.Cos(Phase)) * Width * 0.65), 0, Width * 0.35f, Height);
        }
    }
}
