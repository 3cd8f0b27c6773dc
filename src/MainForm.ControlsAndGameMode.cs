/*
 * Defines the main form's custom controls and its game launch routine. FuturisticActionButton
 * paints its own rounded gradient background and label. Its colors come from its primary, pressed,
 * hover and enabled state, and it shrinks the font until the label fits. TopNavButton keeps hover
 * and selected flags and recomputes its colors and border whenever either flag changes.
 * TachometerGauge stores a reading through SetReading or SetUnavailable, repaints, and draws a
 * half-circle arc filled in proportion to value over scale maximum. LaunchGameInBoostMode starts
 * an executable, raises its priority, waits for it to exit off the UI thread, and always calls
 * RestoreGameWindows and clears gameModeRunning at the end.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace LandeTro
{
    internal sealed partial class MainForm : Form
    {
        private sealed partial class FuturisticActionButton : Button
        {
            protected override void OnPaint(PaintEventArgs e)
            {
                // Below 8 pixels the inset rectangle would shrink to almost nothing or go negative
                // (Width 6 gives a width of 1), so nothing is painted.
                if (Width < 8 || Height < 8) return;
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                // The shape is inset 2 pixels on the top and left and 3 on the right and bottom,
                // which leaves room for the 3-pixel glow pen; a 100x40 button gives (2,2,95,35).
                Rectangle rect = new Rectangle(2, 2, Width - 5, Height - 5);
                bool disabled = !Enabled;
                // A primary button ignores hover and only reacts to pressed; the other buttons use
                // the hover color or the surface color.
                Color fill = primary ? (pressed ? Color.FromArgb(15, 111, 129) : Color.FromArgb(26, 139, 157)) : (hovering ? Color.FromArgb(27, 73, 89) : surface);
                Color active = primary ? Color.FromArgb(15, 78, 101) : (hovering ? Color.FromArgb(18, 53, 68) : Color.FromArgb(12, 32, 46));
                // The disabled state overrides both gradient endpoints, whatever the primary and
                // hover flags say.
                if (disabled) { fill = Color.FromArgb(30, 43, 54); active = Color.FromArgb(23, 34, 45); }
                // The corner radius is capped at 15 and at half the height, so a 24-pixel-high
                // button gets radius 12 and a pill shape.
                using (GraphicsPath path = MainForm.RoundedPath(rect, Math.Min(15, Height / 2)))
                using (LinearGradientBrush brush = new LinearGradientBrush(rect, fill, active, LinearGradientMode.Vertical))
                using (Pen glow = new Pen(Color.FromArgb((hovering || primary) ? 48 : 22, primary ? primaryColor : accent), 3f))
                using (Pen edge = new Pen(Color.FromArgb(disabled ? 60 : ((hovering || primary) ? 175 : 95), primary ? primaryColor : border), 1f))
                {
                    // The fill goes first, then the wide faint glow, then the thin edge, so the
                    // crisp edge line sits on top of the glow.
                    e.Graphics.FillPath(brush, path);
                    e.Graphics.DrawPath(glow, path);
                    e.Graphics.DrawPath(edge, path);
                }
                Color label = disabled ? Color.FromArgb(100, textColor) : (primary ? Color.White : textColor);
                // TextRenderer mesure et coupe avec l’API Windows : texte centré, sans débordement.
                Rectangle textRect = Rectangle.Inflate(ClientRectangle, -10, -2);
                // textFont starts as the control's own Font, which must not be disposed here;
                // measuredFont only ever holds fonts created by this method.
                float fontSize = Font.Size;
                Font measuredFont = null;
                Font textFont = Font;
                // The proposed width of 2000 keeps the single-line measurement from being clamped,
                // so the true text width can be compared with textRect.
                Size measured = TextRenderer.MeasureText(e.Graphics, Text ?? string.Empty, textFont, new Size(2000, textRect.Height), TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
                // The font shrinks in 0.5-point steps until the text fits or reaches 7.5 points; a
                // 10-point font takes at most five steps, 9.5 down to 7.5.
                while (measured.Width > textRect.Width && fontSize > 7.5f)
                {
                    fontSize = Math.Max(7.5f, fontSize - 0.5f);
                    // Each replaced font is disposed before a smaller one is created, so only one
                    // temporary font is alive at a time.
                    if (measuredFont != null) measuredFont.Dispose();
                    measuredFont = new Font(Font.FontFamily, fontSize, Font.Style);
                    textFont = measuredFont;
                    measured = TextRenderer.MeasureText(e.Graphics, Text ?? string.Empty, textFont, new Size(2000, textRect.Height), TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
                }
                TextFormatFlags flags = TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding;
                // If the text is still too wide at the 7.5-point floor, it is cut with an ellipsis
                // instead of spilling out.
                if (measured.Width > textRect.Width) flags |= TextFormatFlags.EndEllipsis;
                TextRenderer.DrawText(e.Graphics, Text, textFont, textRect, label, flags);
                if (measuredFont != null) measuredFont.Dispose();
                // The focus outline is inset 3 more pixels inside the shape, with its radius
                // capped at 12 so it nests inside the outer corner.
                if (Focused)
                {
                    using (GraphicsPath outline = MainForm.RoundedPath(Rectangle.Inflate(rect, -3, -3), Math.Min(12, Height / 2)))
                    using (Pen marker = new Pen(Color.FromArgb(150, accent)))
                        e.Graphics.DrawPath(marker, outline);
                }
            }
        }

        // Boutons de navigation personnalisés.
        private sealed class TopNavButton : Button
        {
            private readonly Color normalColor;
            private readonly Color hoverColor;
            private readonly Color selectedColor;
            private readonly Color foreground;
            private readonly Color mutedColor;
            private readonly Color accentColor;
            private readonly Color edgeColor;
            /// <summary>
            /// hovering and selected together decide every color in ApplyState.
            /// </summary>
            private bool hovering;
            private bool selected;

            /// <summary>
            /// The setter returns early when the value is unchanged, so repeated assignments cause
            /// no restyle.
            /// </summary>
            public bool Active
            {
                get { return selected; }
                set
                {
                    if (selected == value) return;
                    selected = value;
                    ApplyState();
                }
            }

            public TopNavButton(Color normal, Color hover, Color text, Color mutedText, Color accent, Color border)
            {
                normalColor = normal;
                hoverColor = hover;
                selectedColor = Color.FromArgb(30, 58, 72);
                foreground = text;
                mutedColor = mutedText;
                accentColor = accent;
                edgeColor = border;
                FlatStyle = FlatStyle.Flat;
                UseVisualStyleBackColor = false;
                FlatAppearance.BorderSize = 0;
                // These FlatAppearance colors apply while the mouse is over or pressing the flat
                // button, on top of the BackColor that ApplyState sets.
                FlatAppearance.MouseOverBackColor = hoverColor;
                FlatAppearance.MouseDownBackColor = selectedColor;
                BackColor = normal;
                ForeColor = mutedText;
                Font = new Font("Segoe UI", 8.75f, FontStyle.Bold);
                TextAlign = ContentAlignment.MiddleCenter;
                Padding = new Padding(1);
                AutoEllipsis = false;
                UseMnemonic = false;
                Cursor = Cursors.Hand;
                // The rounded region depends on the size, so it is rebuilt on every resize.
                SizeChanged += delegate { MainForm.SetRoundedRegion(this, 14); };
                MouseEnter += delegate { hovering = true; ApplyState(); };
                MouseLeave += delegate { hovering = false; ApplyState(); };
                // Applying the state at the end gives the initial colors for both flags false, the
                // same normal and muted colors set just above.
                ApplyState();
            }

            private void ApplyState()
            {
                // Selected takes precedence over hover for the background and text. Either flag
                // turns on a 1-pixel accent border.
                BackColor = selected ? selectedColor : (hovering ? hoverColor : normalColor);
                ForeColor = selected ? accentColor : (hovering ? foreground : mutedColor);
                FlatAppearance.BorderSize = (selected || hovering) ? 1 : 0;
                FlatAppearance.BorderColor = (selected || hovering) ? accentColor : edgeColor;
            }
        }

        private sealed class TachometerGauge : Control
        {
            private readonly string title;
            private readonly Color accent;
            private readonly Color secondary;
            private readonly Color textColor;
            private readonly Color mutedColor;
            private double value;
            /// <summary>
            /// scaleMaximum starts at 100 and SetReading never lets it fall below 1, so the
            /// division in OnPaint never divides by zero.
            /// </summary>
            private double scaleMaximum = 100;
            private bool hasValue;
            private string readout = "—";
            private string detail = "Lance le diagnostic";

            public TachometerGauge(string caption, Color primary, Color secondaryColor, Color text, Color mutedText)
            {
                title = caption;
                accent = primary;
                secondary = secondaryColor;
                textColor = text;
                mutedColor = mutedText;
                BackColor = Color.FromArgb(21, 30, 43);
                ForeColor = textColor;
                Font = new Font("Segoe UI", 9f, FontStyle.Regular);
                // Double-buffered user painting and ResizeRedraw make the gauge repaint fully on
                // each resize without flicker.
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                SizeChanged += delegate { MainForm.SetRoundedRegion(this, 14); };
            }

            public void SetReading(double measured, double maximum, string formattedReadout, string note)
            {
                // A negative measurement is clamped to 0 and a maximum below 1 becomes 1. A value
                // above the maximum is kept and clamped only when painted, so 150 of 100 shows a
                // full arc.
                value = Math.Max(0, measured);
                scaleMaximum = Math.Max(1, maximum);
                hasValue = true;
                readout = formattedReadout;
                detail = note;
                Invalidate();
            }

            public void SetUnavailable(string note)
            {
                // The last value stays stored, but with hasValue false the progress arc is not
                // drawn and only "N/D" and the note appear.
                hasValue = false;
                readout = "N/D";
                detail = note;
                Invalidate();
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);
                // Below 40x50 pixels the layout would collapse, so only the base painting happens.
                if (Width < 40 || Height < 50) return;
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                e.Graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
                // s scales every size against a 190x160 design; a 380x240 gauge gives min(2, 1.5)
                // = 1.5.
                float s = Math.Min(Width / 190f, Height / 160f);
                float cx = Width / 2f;
                // The center sits at 76% of the height so the upper half-circle fits above it with
                // room for text below.
                float cy = Height * 0.76f;
                float radius = Math.Min(Width * 0.34f, Height * 0.62f);
                RectangleF arc = new RectangleF(cx - radius, cy - radius, radius * 2, radius * 2);
                using (GraphicsPath card = MainForm.RoundedPath(new Rectangle(0, 0, Width - 1, Height - 1), 14))
                using (SolidBrush fill = new SolidBrush(BackColor))
                using (Pen border = new Pen(Color.FromArgb(47, 65, 82), Math.Max(1, s)))
                {
                    e.Graphics.FillPath(fill, card);
                    e.Graphics.DrawPath(border, card);
                }
                using (Font titleFont = new Font("Segoe UI", Math.Max(8f, 9f * s), FontStyle.Bold))
                using (SolidBrush titleBrush = new SolidBrush(mutedColor))
                using (StringFormat centered = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                    e.Graphics.DrawString(title, titleFont, titleBrush, new RectangleF(4f, 5f, Width - 8, 22f * s), centered);
                // The arc is drawn 6*s inside the radius so the wide stroke stays inside the card.
                float tickRadius = radius - 6f * s;
                arc = new RectangleF(cx - tickRadius, cy - tickRadius, tickRadius * 2, tickRadius * 2);
                float trackWidth = Math.Max(4f, 7f * s);
                using (Pen track = new Pen(Color.FromArgb(48, 79, 92), trackWidth) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                    e.Graphics.DrawArc(track, arc, 180f, 180f);
                if (hasValue)
                {
                    // The fraction is clamped to [0,1]; a value of 45 on a scale of 90 gives 0.5,
                    // a 90-degree sweep ending at the top.
                    float fraction = (float)Math.Max(0, Math.Min(1, value / scaleMaximum));
                    float swept = 180f * fraction;
                    using (LinearGradientBrush brush = new LinearGradientBrush(arc, accent, secondary, 90f))
                    using (Pen progress = new Pen(brush, trackWidth) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                        if (swept > 0.5f) e.Graphics.DrawArc(progress, arc, 180f, swept);
                }
                // Long readouts get a smaller font. At width 190 and s = 1, a 9-character readout
                // gives (156 / 5.58) ≈ 28, capped at 20. The divisor never drops below 5, and the
                // size never goes below the 12-point floor used next.
                float valueSize = Math.Min(20f * s, (Width - 34f) / Math.Max(5, (readout ?? string.Empty).Length * 0.62f));
                using (Font valueFont = new Font("Segoe UI", Math.Max(12f, valueSize), FontStyle.Bold))
                using (SolidBrush valueBrush = new SolidBrush(textColor))
                using (StringFormat centered = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                    e.Graphics.DrawString(readout, valueFont, valueBrush, new RectangleF(12, cy - 35f * s, Width - 24, 32f * s), centered);
                using (Font detailFont = new Font("Segoe UI", Math.Max(7f, 8f * s), FontStyle.Regular))
                using (SolidBrush detailBrush = new SolidBrush(mutedColor))
                using (StringFormat centered = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter })
                    e.Graphics.DrawString(detail ?? string.Empty, detailFont, detailBrush, new RectangleF(8, Height - 26f * s, Width - 16, 20f * s), centered);
            }
        }

        private async Task LaunchGameInBoostMode(string executable)
        {
            // The flag is checked and set before the first await, so a second call made while a
            // game is running returns at once.
            if (gameModeRunning)
            {
                Log("Un jeu est déjà lancé en mode jeu.");
                return;
            }
            gameModeRunning = true;
            Process game = null;
            try
            {
                ProcessStartInfo gameInfo = new ProcessStartInfo();
                gameInfo.FileName = executable;
                gameInfo.WorkingDirectory = Path.GetDirectoryName(executable);
                gameInfo.UseShellExecute = true;
                game = Process.Start(gameInfo);
                // Process.Start with shell execute can return null when no new process is started;
                // the finally block still runs.
                if (game == null) { Log("Windows n’a pas démarré le jeu."); return; }
                // After the pause, a process that has already exited skips the priority and window
                // steps.
                await Task.Delay(700);
                if (game.HasExited) { Log("Jeu lancé ; son processus de démarrage s’est terminé rapidement."); return; }
                // A failure to change the priority is ignored so the launch continues.
                try { game.PriorityClass = ProcessPriorityClass.AboveNormal; } catch { }
                MinimizeOtherApplicationWindows(game.Id, Path.GetFileNameWithoutExtension(executable));
                Log("Mode jeu actif : fenêtres d’applications réduites pour " + Path.GetFileNameWithoutExtension(executable) + ".");
                // WaitForExit runs on the thread pool so the UI thread stays responsive; any
                // exception there is swallowed.
                await Task.Run(delegate { try { game.WaitForExit(); } catch { } });
                Log("Jeu terminé ; fenêtres précédemment réduites réaffichées.");
            }
            catch (Exception ex)
            {
                // Start failures are reported in a message box rather than only logged.
                MessageBox.Show(this, "Impossible de démarrer le jeu : " + ex.Message, "Booster de jeux", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                // The finally block runs on every path, including early returns, so
                // RestoreGameWindows is called and the flag is cleared even when no window was
                // minimized.
                RestoreGameWindows();
                gameModeRunning = false;
                if (game != null) game.Dispose();
            }
        }
    }
}
