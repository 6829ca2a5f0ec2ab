/*
 * Every test here shares one DownloadServer fixture, and the constructor points
 * SQUAD_DOWNLOAD_ROOT at it. The window test runs two SetupWindows in turn on one STA thread. The
 * first must run the installer, which records its arguments. Then the served file is changed, and
 * the second must show the failure screen, whose labels are gathered by a timer. The range test
 * feeds Release.Download canned responses through Answer to check which replies it accepts.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

// Release reads SQUAD_DOWNLOAD_ROOT once per process, so every test here shares one server.
public class SetupTests : IClassFixture<DownloadServer>
{
    readonly DownloadServer server;

    public SetupTests(DownloadServer server)
    {
        this.server = server;
        Environment.SetEnvironmentVariable("SQUAD_DOWNLOAD_ROOT", server.Root);
    }

    [Fact]
    public void WindowInstallsThenShowsWhyItCouldNot()
    {
        string installed = Path.Combine(Path.GetTempPath(), "Squad-installed.txt");
        // Deleting first means a file left over from an earlier run can't satisfy the assertion.
        File.Delete(installed);
        string shown = null;
        Exception failure = null;
        // Mono serves Windows Forms on one UI thread a process: both windows run on this one.
        Thread ui = new Thread(delegate() {
            try
            {
                // English UI text makes the "Try again" and label texts matched below predictable.
                Thread.CurrentThread.CurrentUICulture = new CultureInfo("en-US");
                using (SetupWindow window = new SetupWindow()) Application.Run(window);
                // This throws if the installer never ran, and the catch records that as the
                // failure.
                shown = File.ReadAllText(installed);
                // The change happens after the first window closes, so only the second download no
                // longer matches.
                server.Change();
                using (SetupWindow window = new SetupWindow())
                using (System.Windows.Forms.Timer poll = new System.Windows.Forms.Timer { Interval = 100 })
                {
                    poll.Tick += delegate {
                        // Each tick returns early until the "Try again" button is visible. Then it
                        // appends the labels joined by "|" and closes the window, which ends
                        // Application.Run.
                        if (!window.Controls.OfType<Button>().Any(button => button.Text == "Try again" && button.Visible)) return;
                        shown += "|" + string.Join("|", window.Controls.OfType<Label>().Select(label => label.Text));
                        window.Close();
                    };
                    poll.Start();
                    Application.Run(window);
                }
            }
            catch (Exception e) { failure = e; }
        });
        // A background thread can't keep the test process alive if the join below times out.
        ui.IsBackground = true;
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
        Assert.True(ui.Join(TimeSpan.FromMinutes(2)));
        Assert.Null(failure);
        // The expected text is the installer's arguments followed by the failure window's two
        // labels.
        Assert.Equal("/S --force-run|Setup could not finish|The download failed verification.", shown);
    }

    /// <summary>
    /// Every request gets the same prepared response, whatever was asked.
    /// </summary>
    sealed class Answer : HttpMessageHandler
    {
        readonly HttpResponseMessage response;
        internal Answer(HttpResponseMessage response) { this.response = response; }
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            return Task.FromResult(response);
        }
    }

    // The SHA-256 of 3072 zero bytes: a 1024-byte prefix and the 2048 bytes of a right answer.
    static readonly string Zeros = BitConverter.ToString(SHA256.Create().ComputeHash(new byte[3072])).Replace("-", "").ToLowerInvariant();

    /// <summary>
    /// The release expects 3072 bytes hashing to Zeros, and the prefix stream supplies 1024 zero
    /// bytes. The response body has length zero bytes with the given status and Content-Range. The
    /// temp file is removed even when Download throws.
    /// </summary>
    static async Task Download(HttpStatusCode status, int length, ContentRangeHeaderValue range)
    {
        HttpResponseMessage response = new HttpResponseMessage(status) { Content = new ByteArrayContent(new byte[length]) };
        response.Content.Headers.ContentRange = range;
        Release release = new Release { version = "1.0.0", bytes = 3072, sha256 = Zeros };
        string file = Release.TempFile();
        try
        {
            using (HttpClient client = new HttpClient(new Answer(response)))
                await release.Download(client, new MemoryStream(new byte[1024]), file, null, CancellationToken.None);
        }
        finally { File.Delete(file); }
    }

    [Fact]
    public async Task DownloadTakesOnlyTheRangeItAskedFor()
    {
        // 1024 prefix bytes plus 2048 body bytes for range 1024-3071 give 3072 zeros, so the hash
        // matches and nothing throws.
        await Download(HttpStatusCode.PartialContent, 2048, new ContentRangeHeaderValue(1024, 3071, 3072));
        // The cases are a 404, a 200 carrying otherwise correct bytes, a range starting at 0, and
        // a body one byte too long at 2049. Each must be rejected with the named exception.
        await Assert.ThrowsAsync<HttpRequestException>(() => Download(HttpStatusCode.NotFound, 0, null));
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            Download(HttpStatusCode.OK, 2048, new ContentRangeHeaderValue(1024, 3071, 3072)));
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            Download(HttpStatusCode.PartialContent, 2048, new ContentRangeHeaderValue(0, 3071, 3072)));
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            Download(HttpStatusCode.PartialContent, 2049, new ContentRangeHeaderValue(1024, 3071, 3072)));
    }
}
