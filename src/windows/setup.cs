/*
 * Runs a borderless setup window that, once shown, downloads a release to a temporary file, runs
 * it as a silent installer and then closes itself. Start drives the whole sequence and updates the
 * heading, detail text and meter as it goes. The running token source marks a run in progress, so
 * a Start call from the retry button or Shown is ignored while a run is under way. Closing the
 * window during the download cancels the token and leaves the actual close to Start's cleanup,
 * while a close during the install step is refused until the installer exits.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

internal sealed class SetupWindow : Form
{
    /// <summary>
    /// Fixed at construction from the UI culture; T uses it to pick the Russian or the English text
    /// for every visible string.
    /// </summary>
    private readonly bool ru;
    private readonly Label heading;
    private readonly Label detail;
    private readonly DownloadMeter bar;
    private readonly PrintPanel logo;
    private readonly Button retry;
    private readonly Button dismiss;
    private readonly System.Windows.Forms.Timer motion;
    private readonly Stopwatch clock;
    /// <summary>
    /// Non-null only while Start is running; FormClosing and the progress callback both test it to
    /// tell whether a run is active.
    /// </summary>
    private CancellationTokenSource running;
    /// <summary>
    /// True from the end of the download until the installer exits; closing is refused during this
    /// span and the error text changes.
    /// </summary>
    private bool installing;
    /// <summary>
    /// Set when the user closes during the download, so the catch block skips the error screen and
    /// the finally block closes the form.
    /// </summary>
    private bool closing;

    [DllImport("user32.dll")]
    private static extern bool ReleaseCapture();

    [DllImport("user32.dll")]
    private static extern IntPtr SendMessage(IntPtr hwnd, int message, IntPtr wparam, IntPtr lparam);

    private string T(string russian, string english)
    {
        return ru ? russian : english;
    }

    internal SetupWindow()
    {
        ru = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "ru";
        heading = new Label();
        detail = new Label();
        bar = new DownloadMeter();
        logo = new PrintPanel();
        retry = new Button();
        dismiss = new Button();
        motion = new System.Windows.Forms.Timer { Interval = 40 };
        clock = Stopwatch.StartNew();

        SuspendLayout();
        Text = "Squad";
        ShowInTaskbar = true;
        // The icon is cloned so that it no longer depends on the stream, which is disposed right
        // away; Dispose frees the clone.
        using (MemoryStream icon = new MemoryStream(Program.Resource("squad.ico")))
        using (Icon original = new Icon(icon)) Icon = (Icon)original.Clone();
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.None;
        MaximizeBox = MinimizeBox = false;
        AutoScaleMode = AutoScaleMode.Dpi;
        AutoScaleDimensions = new SizeF(96F, 96F);
        ClientSize = new Size(560, 278);
        BackColor = SystemInformation.HighContrast ? SystemColors.Window : Color.FromArgb(24, 25, 30);
        ForeColor = SystemInformation.HighContrast ? SystemColors.WindowText : Color.FromArgb(255, 246, 234);

        logo.SetBounds(0, 0, 218, 278);
        heading.SetBounds(244, 51, 290, 67);
        heading.Font = new Font("Segoe UI", 16F, FontStyle.Bold);
        heading.TextAlign = ContentAlignment.BottomLeft;
        detail.SetBounds(246, 160, 287, 50);
        detail.Font = new Font("Segoe UI", 10F);
        detail.ForeColor = SystemInformation.HighContrast ? ForeColor : Color.FromArgb(196, 194, 199);
        bar.SetBounds(246, 143, 283, 6);
        bar.AccessibleName = T("Ход установки", "Installation progress");
        retry.SetBounds(246, 214, 124, 32);
        retry.Text = T("Повторить", "Try again");
        retry.Visible = false;
        retry.BackColor = Color.FromArgb(255, 118, 83);
        retry.ForeColor = Color.FromArgb(24, 25, 30);
        retry.FlatStyle = FlatStyle.Flat;
        retry.FlatAppearance.BorderSize = 0;
        dismiss.SetBounds(521, 8, 31, 31);
        dismiss.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        dismiss.Text = "×";
        dismiss.Font = new Font("Segoe UI", 13F);
        dismiss.FlatStyle = FlatStyle.Flat;
        dismiss.BackColor = BackColor;
        dismiss.ForeColor = detail.ForeColor;
        dismiss.FlatAppearance.BorderSize = 0;
        dismiss.FlatAppearance.MouseOverBackColor =
            SystemInformation.HighContrast ? SystemColors.Highlight : Color.FromArgb(49, 50, 59);
        dismiss.AccessibleName = T("Закрыть", "Close");
        dismiss.Click += delegate { Close(); };
        Controls.AddRange(new Control[] { logo, heading, detail, bar, retry, dismiss });

        // Left presses on the form, the logo, the heading and the detail label all go to
        // DragWindow.
        foreach (Control drag in new Control[] { this, logo, heading, detail })
            drag.MouseDown += DragWindow;

        retry.Click += async delegate { await Start(); };
        Shown += async delegate { await Start(); };
        // While a run is active, every close is cancelled. During the download, the token is also
        // cancelled and closing is set; once Start's finally block sets running to null and calls
        // Close, this handler lets the close through.
        FormClosing += delegate(object sender, FormClosingEventArgs e) {
            if (running == null) return;
            e.Cancel = true;
            if (!installing) { closing = true; running.Cancel(); }
        };
        // Runs every 40 ms. The logo always advances, but the bar advances only while it is in its
        // indeterminate mode.
        motion.Tick += delegate {
            logo.Phase = clock.Elapsed.TotalSeconds * 1.5;
            logo.Invalidate();
            if (!bar.Known) { bar.Phase = clock.Elapsed.TotalSeconds * 2.4; bar.Invalidate(); }
        };
        // The timer never starts when menu animation is off or high contrast is on, so both panels
        // then stay still.
        if (SystemInformation.IsMenuAnimationEnabled && !SystemInformation.HighContrast) motion.Start();
        ResumeLayout(true);
    }

    private void DragWindow(object sender, MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Left) return;
        ReleaseCapture();
        // The mouse capture is released first, and then the press is passed on to the window
        // through a message to its own handle.
        SendMessage(Handle, 0xA1, new IntPtr(2), IntPtr.Zero);
    }

    private void SetMeter(bool known, int value)
    {
        bar.Known = known;
        // Permille runs from 0 to 1000; the progress callback scales the received bytes into this
        // range.
        bar.Permille = value;
        bar.Invalidate();
    }

    private async Task Start()
    {
        // Guards against a second run starting while one is under way.
        if (running != null) return;
        running = new CancellationTokenSource();
        CancellationToken token = running.Token;
        string file = Release.TempFile();
        bool installed = false;
        try
        {
            dismiss.Visible = true;
            retry.Visible = false;
            detail.Text = "";
            SetMeter(false, 0);
            heading.Text = T("Проверяем выпуск Squad", "Checking the Squad release");
            using (System.Net.Http.HttpClient http = Release.Client())
            using (Stream prefix = Release.Prefix())
            {
                Release release = Release.Bundled();
                // Only the part past the prefix stream is counted. For example, 80 MB in total
                // with a 30 MB prefix leaves 50.0 MB to show.
                long downloadBytes = release.bytes - prefix.Length;
                heading.Text = T("Загружаем приложение", "Downloading Squad");
                SetMeter(true, 0);
                detail.Text = string.Format(T(
                    "Осталось скачать {0:0.0} МБ",
                    "{0:0.0} MB to download"), downloadBytes / 1e6);
                // The Progress object is built on the UI thread, so its reports arrive there. Late
                // reports are dropped after cancellation or once installing begins. With
                // 50,000,000 bytes to fetch and 12,500,000 received, the meter reads 250 and the
                // text reads "25%", then 12.5 / 50.0 MB.
                Progress<long> progress = new Progress<long>(delegate(long received) {
                    if (installing || running == null || token.IsCancellationRequested) return;
                    SetMeter(true, (int)((received * 1000L) / downloadBytes));
                    detail.Text = string.Format(T(
                        "{0:0}%   ·   {1:0.0} / {2:0.0} МБ",
                        "{0:0}%   ·   {1:0.0} / {2:0.0} MB"),
                        100.0 * received / downloadBytes, received / 1e6, downloadBytes / 1e6);
                });
                await release.Download(http, prefix, file, progress, token);
            }
            // Covers a cancellation that lands just as the download finishes, so the installer is
            // not started after the user asked to close.
            token.ThrowIfCancellationRequested();
            // The close button is hidden because closes are refused from this point on.
            installing = true;
            dismiss.Visible = false;
            SetMeter(false, 0);
            heading.Text = T("Устанавливаем Squad", "Installing Squad");
            detail.Text = T("Файл проверен. Идёт распаковка приложения.", "Download verified. Unpacking the app.");
            ProcessStartInfo start = new ProcessStartInfo(file, "/S --force-run");
            start.UseShellExecute = false;
            using (Process process = Process.Start(start))
            {
                // The wait runs on the thread pool so the window keeps painting while the
                // installer runs; a nonzero exit code leads to the "close Squad" message.
                await Task.Run(process.WaitForExit);
                if (process.ExitCode != 0) throw new IOException();
            }
            installed = true;
        }
        catch (Exception e)
        {
            if (!closing)
            {
                heading.Text = T("Установку не удалось завершить", "Setup could not finish");
                // An InvalidDataException gets the verification text. Any other failure gets the
                // "close Squad" text if it happened during the install step, or the connection
                // text if it happened earlier.
                detail.Text = e is InvalidDataException
                    ? T("Файл не прошёл проверку целостности.", "The download failed verification.")
                    : installing
                        ? T("Закройте Squad и повторите установку.", "Close Squad and try again.")
                        : T("Проверьте соединение и попробуйте ещё раз.", "Check your connection and try again.");
                SetMeter(true, 0);
                retry.Visible = true;
                dismiss.Visible = true;
            }
        }
        finally
        {
            // The temporary file is removed on every path; an IOException here is ignored so
            // cleanup can go on.
            try { File.Delete(file); } catch (IOException) { }
            installing = false;
            running.Dispose();
            running = null;
            // This Close passes FormClosing because running is now null. After a failure, the
            // window stays open so the user can try again.
            if (installed || closing) Close();
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            motion.Dispose();
            // Frees the cloned icon set in the constructor, along with the animation timer.
            if (Icon != null) Icon.Dispose();
        }
        base.Dispose(disposing);
    }
}
