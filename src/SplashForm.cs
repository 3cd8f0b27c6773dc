/*
 * Shows a borderless, top-most splash window with a status line that cycles through fixed messages
 * and an owner-drawn marquee bar. The form is built on one thread but runs on another, so
 * CloseSplash accepts calls from any thread. If the window handle does not exist yet, it sets a
 * flag that the Shown handler reads. Otherwise it posts Close to the splash thread.
 * FuturisticProgressBar paints a rounded track and either a percentage fill or a gradient segment
 * that a timer slides across.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace LandeTro
{
    internal sealed class SplashForm : Form
    {
        /// <summary>
        /// volatile because CloseSplash writes the flag from the main thread and Shown reads it on
        /// the splash thread.
        /// </summary>
        private volatile bool closeRequested;
        private readonly Color splashBg = Color.FromArgb(12, 16, 25);
        private Timer animation;
        private Label stage;
        private int stageIndex;
        private readonly string[] stages = new[]
        {
            "Préparation de l’interface…",
            "Lecture des informations du PC…",
            "Finalisation du tableau de bord…"
        };

        public SplashForm()
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(470, 250);
            BackColor = splashBg;
            ForeColor = Color.FromArgb(235, 242, 250);
            ShowInTaskbar = false;
            TopMost = true;
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            Panel root = new Panel();
            root.Dock = DockStyle.Fill;
            root.BackColor = Color.FromArgb(13, 34, 48);
            root.Padding = new Padding(28);
            Controls.Add(root);

            Label title = new Label();
            title.Text = "RÉPAR’BOOST";
            title.Font = new Font("Segoe UI", 25, FontStyle.Bold);
            title.ForeColor = Color.FromArgb(62, 218, 242);
            title.Location = new Point(27, 28);
            title.Size = new Size(390, 46);
            root.Controls.Add(title);

            Label subtitle = new Label();
            subtitle.Text = "CENTRE DE MAINTENANCE GAMER";
            subtitle.Font = new Font("Segoe UI", 10, FontStyle.Bold);
            subtitle.ForeColor = Color.FromArgb(151, 190, 201);
            subtitle.Location = new Point(30, 81);
            subtitle.Size = new Size(390, 24);
            root.Controls.Add(subtitle);

            stage = new Label();
            stage.Text = stages[0];
            stage.Font = new Font("Segoe UI", 10);
            stage.ForeColor = Color.FromArgb(235, 242, 250);
            stage.Location = new Point(30, 127);
            stage.Size = new Size(390, 25);
            root.Controls.Add(stage);

            FuturisticProgressBar progress = new FuturisticProgressBar(
                Color.FromArgb(21, 43, 58),
                Color.FromArgb(53, 92, 116),
                Color.FromArgb(105, 202, 224),
                Color.FromArgb(119, 224, 198));
            progress.MarqueeAnimationSpeed = 28;
            progress.Location = new Point(30, 165);
            progress.Size = new Size(382, 10);
            root.Controls.Add(progress);

            animation = new Timer();
            animation.Interval = 1150;
            animation.Tick += delegate
            {
                // The modulo wraps the index, so with three stages index 2 goes back to 0.
                stageIndex = (stageIndex + 1) % stages.Length;
                stage.Text = stages[stageIndex];
            };
            // Timers tick on the thread that starts them, so they start on Load, on the splash's
            // own UI thread, and not here: Program builds this form on the main thread.
            Load += delegate
            {
                progress.Style = ProgressBarStyle.Marquee;
                animation.Start();
            };

            Shown += delegate
            {
                // This handles a close request that arrived before the handle existed, when
                // BeginInvoke could not be used.
                if (closeRequested) Close();
            };
            FormClosed += delegate
            {
                animation.Stop();
                animation.Dispose();
            };
        }

        public void CloseSplash()
        {
            if (IsDisposed) return;
            if (!IsHandleCreated)
            {
                closeRequested = true;
                return;
            }
            // BeginInvoke queues Close on the splash thread without waiting. If posting throws,
            // the flag keeps the request so Shown can still act on it.
            try { BeginInvoke((MethodInvoker)delegate { if (!IsDisposed) Close(); }); }
            catch { closeRequested = true; }
        }
    }

    internal sealed class FuturisticProgressBar : Control
    {
        private readonly Color trackColor;
        private readonly Color borderColor;
        private readonly Color accentColor;
        private readonly Color secondaryColor;
        private int value;
        private int offset;
        private readonly Timer animationTimer = new Timer();
        private ProgressBarStyle style = ProgressBarStyle.Blocks;
        private int animationSpeed = 25;

        public FuturisticProgressBar(Color track, Color border, Color accent, Color secondary)
        {
            trackColor = track;
            borderColor = border;
            accentColor = accent;
            secondaryColor = secondary;
            // UserPaint with double buffering lets OnPaint draw everything without flicker.
            // SupportsTransparentBackColor must be set before BackColor is set to Transparent,
            // because WinForms otherwise rejects that value.
            SetStyle(
                ControlStyles.AllPaintingInWmPaint |
                ControlStyles.OptimizedDoubleBuffer |
                ControlStyles.ResizeRedraw |
                ControlStyles.SupportsTransparentBackColor |
                ControlStyles.UserPaint,
                true);
            BackColor = Color.Transparent;
            Height = 12;
            animationTimer.Tick += delegate
            {
                // The step is Width/12, at least 4. For Width 382 the step is 31, and the offset
                // resets after passing 382+127=509, once the segment has slid past the right edge.
                offset += Math.Max(4, Width / 12);
                if (offset > Width + Width / 3) offset = 0;
                Invalidate();
            };
        }

        public ProgressBarStyle Style
        {
            get { return style; }
            set
            {
                style = value;
                // The timer runs only in Marquee style, so Blocks mode repaints only when Value or
                // Style changes.
                animationTimer.Enabled = style == ProgressBarStyle.Marquee;
                Invalidate();
            }
        }

        public int MarqueeAnimationSpeed
        {
            get { return animationSpeed; }
            set
            {
                animationSpeed = Math.Max(1, value);
                // Interval is 1000/speed, never under 25 ms. Speed 28 gives 35 ms; speed 50 gives
                // 20, which is raised to 25.
                animationTimer.Interval = Math.Max(25, 1000 / animationSpeed);
            }
        }

        public int Value
        {
            get { return value; }
            set
            {
                // The value is clamped to 0–100, so OnPaint can treat it directly as a percentage.
                this.value = Math.Max(0, Math.Min(100, value));
                Invalidate();
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // Below 4 px the inset rectangle would have no usable area.
            if (Width < 4 || Height < 4) return;
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // The rectangle is inset by 1 and shrunk by 3 so the 1-px border pen stays inside the
            // control.
            Rectangle bounds = new Rectangle(1, 1, Width - 3, Height - 3);
            using (GraphicsPath trackPath = MakePath(bounds, Math.Max(2, bounds.Height)))
            using (SolidBrush track = new SolidBrush(trackColor))
            using (Pen border = new Pen(borderColor, 1f))
            {
                e.Graphics.FillPath(track, trackPath);
                e.Graphics.DrawPath(border, trackPath);
                // In Marquee style the segment is a quarter of the track, at least 24 px; a 379-px
                // track gives 94. For Blocks at value 50 the width is round(377×0.5)=188, because
                // Math.Round rounds 188.5 to even.
                int filled = style == ProgressBarStyle.Marquee ? Math.Max(24, bounds.Width / 4) : (int)Math.Round((bounds.Width - 2) * value / 100d);
                // Starting at offset − filled puts the marquee segment fully left of the track
                // when offset is 0, so it slides in from the edge.
                int left = style == ProgressBarStyle.Marquee ? bounds.Left + offset - filled : bounds.Left + 1;
                // Only the percentage fill is clamped; the marquee segment may overhang, and the
                // clip trims it.
                if (style != ProgressBarStyle.Marquee) filled = Math.Max(0, Math.Min(bounds.Width - 2, filled));
                if (filled > 0)
                {
                    GraphicsState clipState = e.Graphics.Save();
                    // Clipping to the rounded path trims the fill to the track's curved ends.
                    // Save/Restore then brings back the caller's clip.
                    e.Graphics.SetClip(trackPath);
                    Rectangle fillRect = new Rectangle(left, bounds.Top + 1, filled, Math.Max(1, bounds.Height - 2));
                    using (LinearGradientBrush brush = new LinearGradientBrush(fillRect, accentColor, secondaryColor, LinearGradientMode.Horizontal))
                    {
                        e.Graphics.FillRectangle(brush, fillRect);
                    }
                    e.Graphics.Restore(clipState);
                }
            }
        }

        internal static GraphicsPath MakePath(Rectangle r, int diameter)
        {
            GraphicsPath path = new GraphicsPath();
            // The diameter is clamped between 2 and the shorter side so the four arcs fit. For a
            // track 7 px high, a diameter of 7 gives fully semicircular ends.
            diameter = Math.Max(2, Math.Min(diameter, Math.Min(r.Width, r.Height)));
            // The arcs are added clockwise from the top-left corner, and CloseFigure joins the
            // last arc back to the first with straight edges.
            path.AddArc(r.Left, r.Top, diameter, diameter, 180, 90);
            path.AddArc(r.Right - diameter, r.Top, diameter, diameter, 270, 90);
            path.AddArc(r.Right - diameter, r.Bottom - diameter, diameter, diameter, 0, 90);
            path.AddArc(r.Left, r.Bottom - diameter, diameter, diameter, 90, 90);
            path.CloseFigure();
            return path;
        }

        protected override void Dispose(bool disposing)
        {
            // The timer is disposed together with the control so it stops ticking after the form
            // closes.
            if (disposing) animationTimer.Dispose();
            base.Dispose(disposing);
        }
    }
}
