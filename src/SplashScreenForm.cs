/*
 * Shows a borderless, topmost splash window whose border, accent strip, spinner and progress bar
 * are drawn by Paint handlers, all driven by one 33 ms WinForms timer. Each tick turns the
 * spinner, steps the dot animation in the loading header, slides the shimmer and eases
 * displayedProgress toward targetProgress, then repaints the two custom panels. Callers report
 * progress through UpdateProgress, which may run on another thread and re-enters itself on the UI
 * thread. FinishAndClose snaps the bar to 100%, pauses briefly, stops the timer, closes and
 * disposes the form.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace FennoRio.TcpTweaker;

/// <summary>
/// Animated GDI+ splash screen. Runs on the UI thread directly before the main
/// workspace, using anti-aliased Graphics drawing.
/// </summary>
public sealed class SplashScreenForm : Form
{
    private readonly Label statusLabel;
    private readonly Label loadingHeaderLabel;
    private readonly Label percentLabel;
    private readonly Panel spinnerPanel;
    private readonly Panel progressPanel;
    private readonly System.Windows.Forms.Timer animTimer;

    /// <summary>
    /// Start angle of the spinner arc in degrees, kept in [0, 360) by the timer.
    /// </summary>
    private float spinnerAngle;
    /// <summary>
    /// Counts timer ticks; every 9 ticks (about 300 ms at 33 ms) dotPhase moves on through 0 to 3.
    /// </summary>
    private int dotTick;
    private int dotPhase;
    /// <summary>
    /// targetProgress is what UpdateProgress sets, and displayedProgress chases it each tick so the
    /// bar eases instead of jumping. Both start at 10 to match the initial "10%" label.
    /// </summary>
    private float targetProgress = 10f;
    private float displayedProgress = 10f;
    /// <summary>
    /// X position of the shimmer highlight; -60 places it off the left edge, and the Paint check
    /// skips drawing at exactly that value.
    /// </summary>
    private int shimmerOffset = -60;

    public SplashScreenForm()
    {
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        Size = new Size(640, 360);
        ShowInTaskbar = false;
        TopMost = true;
        DoubleBuffered = true;
        AppIconHelper.ApplyToForm(this);

        var mainPanel = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = Theme.Navy,
            Padding = new Padding(28, 22, 28, 22)
        };

        // Width and Height here are the form's; mainPanel fills the borderless form, so they match
        // the panel's area.
        mainPanel.Paint += (s, e) =>
        {
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using var borderPen = new Pen(Color.FromArgb(51, 65, 85), 1f);
            e.Graphics.DrawRectangle(borderPen, 0, 0, Width - 1, Height - 1);
            // The 4-pixel strip across the top runs from orange at the left edge to turquoise at
            // the right.
            using var accentBrush = new LinearGradientBrush(new Point(0, 0), new Point(Width, 0), Theme.Orange, Theme.Turquoise);
            e.Graphics.FillRectangle(accentBrush, 0, 0, Width, 4);
        };

        var fontTitle = Theme.ResolveModernFont("Segoe UI Variable Display", 13f, FontStyle.Bold, "Segoe UI");
        
        var appTitle = new Label
        {
            Text = "⚡ FennoRio.com",
            Font = fontTitle,
            ForeColor = Theme.Turquoise,
            AutoSize = true,
            Location = new Point(28, 22)
        };

        var mainTitle = new Label
        {
            Text = "⚡ Windows Connection Performance Suite",
            Font = Theme.HeaderTitleFont,
            ForeColor = Color.White,
            AutoSize = false,
            Size = new Size(580, 40),
            Location = new Point(28, 50),
            UseMnemonic = false,
            TextAlign = ContentAlignment.MiddleLeft
        };

        var headerSubtitle = new Label
        {
            Text = "Native high-performance TCP/IP, network stack & latency optimizer",
            Font = Theme.HeaderSubtitleFont,
            ForeColor = Theme.SubtitleText,
            AutoSize = false,
            Size = new Size(580, 26),
            Location = new Point(30, 92),
            UseMnemonic = false,
            TextAlign = ContentAlignment.MiddleLeft
        };

        // ToString(3) gives major.minor.build; the literal is used only when the assembly reports
        // no version.
        var versionBadge = new Label
        {
            Text = $"Version {typeof(SplashScreenForm).Assembly.GetName().Version?.ToString(3) ?? "3.2.0"} • x64 Native",
            Font = Theme.SmallFont,
            ForeColor = Color.FromArgb(148, 163, 184),
            BackColor = Color.FromArgb(30, 41, 59),
            Padding = new Padding(8, 3, 8, 3),
            AutoSize = true,
            Location = new Point(30, 122)
        };

        var loadingHeaderPanel = new Panel
        {
            Location = new Point(28, 168),
            Size = new Size(584, 32),
            BackColor = Color.Transparent
        };

        // Placed inside loadingHeaderPanel, so its location is relative to that panel;
        // loadingHeaderLabel starts at x=32, just right of it.
        spinnerPanel = new Panel
        {
            Location = new Point(0, 3),
            Size = new Size(24, 24),
            BackColor = Color.Transparent
        };

        spinnerPanel.Paint += (s, e) =>
        {
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // A 20-pixel circle inset by 2 inside the 24-pixel panel leaves room for the 2.5-pixel
            // pen and the end dot.
            int size = 20;
            var rect = new Rectangle(2, 2, size, size);

            using var trackPen = new Pen(Color.FromArgb(30, 41, 59), 2.5f);
            e.Graphics.DrawEllipse(trackPen, rect);

            using var activePen = new Pen(Theme.Turquoise, 2.5f)
            {
                StartCap = LineCap.Round,
                EndCap = LineCap.Round
            };
            // Draws a 110-degree arc starting at spinnerAngle, measured clockwise as GDI+ does
            // with y pointing down.
            e.Graphics.DrawArc(activePen, rect, spinnerAngle, 110f);

            // Puts the dot on the arc's leading end, radius 10 about the centre (12,12). Example:
            // spinnerAngle 0 gives 110°, cos ≈ -0.342, sin ≈ 0.940, so the dot is at about (8.6,
            // 21.4).
            float rad = (spinnerAngle + 110f) * (float)Math.PI / 180f;
            float cx = rect.X + size / 2f + (size / 2f) * (float)Math.Cos(rad);
            float cy = rect.Y + size / 2f + (size / 2f) * (float)Math.Sin(rad);
            using var dotBrush = new SolidBrush(Theme.Orange);
            e.Graphics.FillEllipse(dotBrush, cx - 2f, cy - 2f, 4f, 4f);
        };

        loadingHeaderLabel = new Label
        {
            Text = "Loading... please wait",
            Font = Theme.ResolveModernFont("Segoe UI Variable Display", 12f, FontStyle.Bold, "Segoe UI"),
            ForeColor = Color.White,
            AutoSize = true,
            Location = new Point(32, 3)
        };

        loadingHeaderPanel.Controls.Add(spinnerPanel);
        loadingHeaderPanel.Controls.Add(loadingHeaderLabel);

        statusLabel = new Label
        {
            Text = "Initializing network subsystems...",
            Font = Theme.BodyFont,
            ForeColor = Color.FromArgb(203, 213, 225),
            AutoSize = false,
            Size = new Size(490, 24),
            Location = new Point(28, 208),
            AutoEllipsis = true
        };

        percentLabel = new Label
        {
            Text = "10%",
            Font = Theme.SmallBoldFont,
            ForeColor = Theme.Turquoise,
            AutoSize = false,
            Size = new Size(84, 24),
            Location = new Point(528, 208),
            TextAlign = ContentAlignment.MiddleRight
        };

        progressPanel = new Panel
        {
            Location = new Point(28, 238),
            Size = new Size(584, 14),
            BackColor = Color.FromArgb(15, 23, 42)
        };

        progressPanel.Paint += (s, e) =>
        {
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            int w = progressPanel.Width;
            int h = progressPanel.Height;

            using var framePen = new Pen(Color.FromArgb(51, 65, 85), 1f);
            e.Graphics.DrawRectangle(framePen, 0, 0, w - 1, h - 1);

            // Fill width is the clamped percentage of the inner width (w-2). Example: w=584 gives
            // 582, and 10% gives 58.2, rounded to 58 px.
            float pct = Math.Clamp(displayedProgress, 0f, 100f);
            int fillW = (int)Math.Round((w - 2) * (pct / 100f));
            if (fillW > 0)
            {
                var fillRect = new Rectangle(1, 1, fillW, h - 2);
                using var fillBrush = new LinearGradientBrush(fillRect, Theme.Cobalt, Theme.Turquoise, LinearGradientMode.Horizontal);
                e.Graphics.FillRectangle(fillBrush, fillRect);

                // The shimmer is drawn only while its offset lies strictly between -60 and
                // fillW+40.
                if (shimmerOffset > -60 && shimmerOffset < fillW + 40)
                {
                    int shimW = 50;
                    var shimRect = new Rectangle(shimmerOffset, 1, shimW, h - 2);
                    using var shimPath = new GraphicsPath();
                    shimPath.AddRectangle(shimRect);
                    // A path gradient over the rectangle is brightest at its centre and fades to
                    // transparent at the edges, giving a soft band.
                    using var shimBrush = new PathGradientBrush(shimPath)
                    {
                        CenterColor = Color.FromArgb(100, 255, 255, 255),
                        SurroundColors = [Color.FromArgb(0, 255, 255, 255)]
                    };
                    // Clipping to fillRect keeps the band off the unfilled track; the previous
                    // clip is restored afterwards.
                    var oldClip = e.Graphics.Clip;
                    e.Graphics.SetClip(fillRect);
                    e.Graphics.FillRectangle(shimBrush, shimRect);
                    e.Graphics.Clip = oldClip;
                }
            }
        };

        var footer = new Label
        {
            Text = "© 2026 FennoRio.com • Precision TCP/IP Engine • Fully Native x64",
            Font = Theme.SmallFont,
            ForeColor = Theme.Muted,
            AutoSize = true,
            Location = new Point(28, 296)
        };

        mainPanel.Controls.AddRange(
        [
            appTitle,
            mainTitle,
            headerSubtitle,
            versionBadge,
            loadingHeaderPanel,
            statusLabel,
            percentLabel,
            progressPanel,
            footer
        ]);

        Controls.Add(mainPanel);

        // A 33 ms interval gives roughly 30 frames per second.
        animTimer = new System.Windows.Forms.Timer { Interval = 33 };
        animTimer.Tick += (s, e) =>
        {
            // A tick can still arrive while the form is being torn down, so it does nothing then.
            if (IsDisposed || Disposing)
            {
                return;
            }
            // At 8 degrees per tick, one full turn takes 45 ticks, about 1.5 s.
            spinnerAngle = (spinnerAngle + 8f) % 360f;

            dotTick++;
            if (dotTick >= 9)
            {
                dotTick = 0;
                dotPhase = (dotPhase + 1) % 4;
                UpdateLoadingText();
            }

            shimmerOffset += 7;
            // With width 584 the offset resets once it passes 664. Stepping 7 px from -60, that
            // takes 104 ticks, about 3.4 s per sweep.
            if (shimmerOffset > progressPanel.Width + 80)
            {
                shimmerOffset = -60;
            }

            // Each tick closes 22% of the remaining gap, and once within 0.4 it snaps to the
            // target exactly. Example: 10 toward 50 gives 18.8 on the first tick, shown as "19%".
            if (Math.Abs(displayedProgress - targetProgress) > 0.4f)
            {
                displayedProgress += (targetProgress - displayedProgress) * 0.22f;
                percentLabel.Text = $"{(int)Math.Round(displayedProgress)}%";
            }
            else if (displayedProgress != targetProgress)
            {
                displayedProgress = targetProgress;
                percentLabel.Text = $"{(int)Math.Round(displayedProgress)}%";
            }

            spinnerPanel.Invalidate();
            progressPanel.Invalidate();
        };
        animTimer.Start();
    }

    private void UpdateLoadingText()
    {
        // Phase 3 shows four dots; every other value falls to the same branch.
        string dots = dotPhase switch
        {
            0 => ".  ",
            1 => ".. ",
            2 => "...",
            _ => "...."
        };
        loadingHeaderLabel.Text = "Loading" + dots + " please wait";
    }

    public void UpdateProgress(int percentage, string status)
    {
        if (IsDisposed || Disposing)
        {
            return;
        }

        // From a worker thread, Invoke runs this method synchronously on the UI thread, and that
        // nested call does the update.
        if (InvokeRequired)
        {
            try
            {
                Invoke(() => UpdateProgress(percentage, status));
            }
            catch (ObjectDisposedException)
            {
                // The form was disposed between the IsDisposed check and Invoke.
            }
            return;
        }

        // An out-of-range percentage leaves the target unchanged, but the status text is still
        // replaced.
        if (percentage >= 0 && percentage <= 100)
        {
            targetProgress = percentage;
        }
        statusLabel.Text = status;
        // Processes queued messages, including paints and timer ticks, before returning to the
        // caller.
        Application.DoEvents();
    }

    public void FinishAndClose()
    {
        if (IsDisposed || Disposing)
        {
            return;
        }

        if (InvokeRequired)
        {
            try
            {
                Invoke(FinishAndClose);
            }
            catch (ObjectDisposedException)
            {
                // The form was disposed between the IsDisposed check and Invoke.
            }
            return;
        }

        // Setting both values equal means the next tick does no easing, so the bar shows full at
        // once.
        targetProgress = 100f;
        displayedProgress = 100f;
        statusLabel.Text = "Ready! Launching main workspace...";
        percentLabel.Text = "100%";
        loadingHeaderLabel.Text = "Loaded! Opening suite...";
        progressPanel.Invalidate();
        Application.DoEvents();
        // Blocks the UI thread for 200 ms so the finished state stays visible before the timer
        // stops.
        System.Threading.Thread.Sleep(200);
        animTimer.Stop();
        Close();
        // Dispose runs the override below, which stops and releases the timer.
        this.Dispose();
    }

    /// <summary>
    /// The timer is stopped and released only when disposing is true.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            animTimer.Stop();
            animTimer.Dispose();
        }
        base.Dispose(disposing);
    }
}
