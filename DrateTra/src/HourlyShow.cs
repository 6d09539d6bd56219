/*
 * Runs a clock-driven state machine that turns the wall clock into a timed overlay. Update, called
 * on every UI tick, moves between idle, a ten-second countdown and a 6.4-second celebration,
 * invokes the caller's salvo once per hour, and returns how long the caller may sleep. The Draw
 * methods only read the state Update leaves behind (mode, fades, current figure, clock text), so
 * Update must run before each paint. OnShown and OnHidden mark hours that must stay silent, and
 * celebratedHour keeps any hour from firing twice. Drawing lays a sky veil under glowing text
 * placed from BachDangLayout.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Globalization;

namespace DrateTra
{
    /// <summary>
    /// The hourly show: in the last ten seconds before each hour a countdown gauge
    /// runs over the stage, then on the hour the caller's salvo fires while the current
    /// time glows at the center. Nothing happens off the hour. Pure display: composited
    /// over the sand stage (BachDang) - no window of its own.
    ///
    /// An hour is celebrated at most once, and an hour that was already under way when
    /// the stage was shown (or whose show was interrupted) stays silent.
    /// </summary>
    internal class HourlyShow
    {
        /// <summary>
        /// Idle becomes Countdown in the last ten seconds of an hour. Countdown, or the first 0.9 s
        /// of an hour, becomes Celebrating. Reset always returns to Idle.
        /// </summary>
        private enum Mode { Idle, Countdown, Celebrating }
        private Mode mode = Mode.Idle;
        /// <summary>
        /// The full hour being counted down to or celebrated.
        /// </summary>
        private DateTime activeHour;
        /// <summary>
        /// Every start path compares against this before starting a celebration.
        /// </summary>
        private DateTime celebratedHour;
        private DateTime skippedHour;   // opened-late hour: its show never runs
        /// <summary>
        /// When the current mode began; the countdown veil and figure fade in from this instant.
        /// </summary>
        private DateTime modeStarted;
        private DateTime beatStarted;   // start of the current countdown figure's swell
        private int shownSec;           // last figure ticked (10..1)
        private string clockText = "";
        // No color fade: the whole show stays inside the bach dang's own colors
        // (deep-night / sand-ochre / star-blue), so it melts into the scene.
        private float dimFade;          // 0..1 sky veil behind the countdown
        private float stageAlpha;       // 0..1 opacity of the current figure + caption

        public bool Active { get { return mode != Mode.Idle; } }
        public bool Celebrating { get { return mode == Mode.Celebrating; } }

        /// <summary>
        /// A countdown or celebration cut off here marks its hour skipped, so showing the stage
        /// again cannot replay it. During a countdown activeHour is the coming hour, so that hour
        /// stays silent.
        /// </summary>
        public void OnHidden()
        {
            if (mode != Mode.Idle) skippedHour = activeHour; // showing ended involuntarily
            Reset();
        }

        public void OnShown()
        {
            DateTime now = DateTime.Now;
            // An hour whose first six seconds are already running when the stage appears is marked
            // skipped, so Update's start-of-hour check cannot open a show that has already begun.
            if (now.Minute == 0 && now.Second < 6) skippedHour = new DateTime(now.Year, now.Month, now.Day, now.Hour, 0, 0);
        }

        /// <summary>
        /// Clears the mode, fades and text so both Draw methods paint nothing. The hour markers are
        /// kept, so skipped and celebrated hours survive a reset.
        /// </summary>
        public void Reset()
        {
            mode = Mode.Idle;
            shownSec = 0;
            dimFade = 0f;
            stageAlpha = 0f;
            clockText = "";
        }

        /// <summary>
        /// Drive the show; call once per UI tick. onSalvo is invoked on the exact hour
        /// by whoever owns the fireworks. Returns how many milliseconds the UI may wait
        /// before the next tick - only the last ten seconds of each hour and the
        /// celebration itself need a fast timer.
        /// </summary>
        public int Update(Action onSalvo)
        {
            // The clock is read once, so every check in this tick sees the same instant. elapsed
            // is seconds into the hour, 0 to 3599.
            DateTime now = DateTime.Now;
            int elapsed = now.Minute * 60 + now.Second;
            int ms = now.Millisecond;

            if (mode == Mode.Celebrating)
            {
                double sinceHour = (now - activeHour).TotalSeconds;
                // The show ends 6.4 s past the hour. A reading more than one second before the
                // hour, after the clock moved back, also ends it.
                if (sinceHour >= 6.4 || sinceHour < -1) { Reset(); return WaitMsUntilNext(now); }
                DateTime showTime = now < activeHour ? activeHour : now; // hold 00:00:00 until the hour really arrives
                clockText = showTime.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
                if (sinceHour < 5.5)
                {
                    // Same rhythm as the countdown exit: hold the clock long enough to read. The
                    // veil keeps the full strength it started at.
                    dimFade = 1f;
                    // Example: 0.2 s past the hour the text is at 0.2 / 0.45 ≈ 0.44 opacity. A
                    // celebration that starts up to 3 s late shows the text at full opacity at
                    // once.
                    stageAlpha = (float)Math.Min(1.0, sinceHour / 0.45);
                }
                else
                {
                    // The last 0.9 s fades veil and text together: at 5.95 s the fade is 1 - 0.45
                    // / 0.9 = 0.5.
                    float fade = (float)Math.Max(0.0, 1.0 - (sinceHour - 5.5) / 0.9);
                    dimFade = fade;
                    stageAlpha = fade;
                }
                // A 40 ms wait gives about 25 frames per second.
                return 40;
            }

            // The countdown's hour has arrived. This catches a tick that lands past the hour
            // instead of inside the first-0.9-second window below.
            if (mode == Mode.Countdown && now >= activeHour)
            {
                // If we woke up within a few seconds of the hour, it still counts as THE hour.
                if ((now - activeHour).TotalSeconds < 3.0 && activeHour != skippedHour && activeHour != celebratedHour) { StartCelebration(activeHour, now, onSalvo); return 40; }
                Reset();
            }

            // Starts an hour that had no countdown running, for example when the timer wakes
            // exactly on the hour. Only the first 0.9 s of the hour qualifies.
            if (elapsed == 0 && ms < 900)
            {
                DateTime startedHour = new DateTime(now.Year, now.Month, now.Day, now.Hour, 0, 0);
                if (startedHour != celebratedHour && startedHour != skippedHour) { StartCelebration(startedHour, now, onSalvo); return 40; }
            }

            // The last ten seconds of the hour, 59:50 through 59:59.
            if (elapsed >= 3590)
            {
                DateTime currentHour = new DateTime(now.Year, now.Month, now.Day, now.Hour, 0, 0);
                DateTime next = currentHour.AddHours(1);
                // A next hour that is already skipped or celebrated gets no countdown, and the
                // mode falls through to the Reset below.
                if (next != skippedHour && next != celebratedHour)
                {
                    // figure = 3600 - elapsed: 59:50 gives 10, and 59:59 gives 1.
                    int figure = 3600 - elapsed;
                    // Countdown is entered only once, so modeStarted and the fades keep running
                    // across all ten figures.
                    if (mode != Mode.Countdown)
                    {
                        mode = Mode.Countdown;
                        modeStarted = now;
                        activeHour = next;
                        shownSec = 0;
                    }
                    // A new figure restarts its beat, which DrawCountdown uses to time the ring
                    // sweep and the swell.
                    if (figure != shownSec) { shownSec = figure; beatStarted = now; }
                    // Gentler and longer than a fade-through-black: the backdrop settles
                    // over ~0.45s and the figure lands over ~0.35s, so the scene
                    // stays readable behind the countdown right up to the end.
                    dimFade = (float)Math.Min(1.0, (now - modeStarted).TotalSeconds / 0.45);
                    stageAlpha = (float)Math.Min(1.0, (now - modeStarted).TotalSeconds / 0.35);
                    return 40;
                }
            }

            // A countdown left outside its window, for example because its hour was skipped, is
            // dropped here.
            if (mode == Mode.Countdown) Reset();
            return WaitMsUntilNext(now);
        }

        /// <summary>
        /// Marks the hour celebrated and sets all state before invoking the salvo.
        /// </summary>
        private void StartCelebration(DateTime hour, DateTime now, Action onSalvo)
        {
            celebratedHour = hour;
            activeHour = hour;
            mode = Mode.Celebrating;
            modeStarted = now;
            shownSec = 0;
            clockText = (now < hour ? hour : now).ToString("HH:mm:ss", CultureInfo.InvariantCulture);
            dimFade = 1f;
            // The veil starts at full strength. A stageAlpha of 0.01 still counts as hidden in
            // DrawStage, so the clock first appears once the next Update raises it.
            stageAlpha = 0.01f;
            if (onSalvo != null) onSalvo();
        }

        /// <summary>
        /// Idle sleep until 10 s before the next hour (at most 30 s at a time), so the
        /// UI thread isn't woken at full rate around the clock.
        /// </summary>
        private static int WaitMsUntilNext(DateTime now)
        {
            int elapsed = now.Minute * 60 + now.Second;
            int ms = now.Millisecond;
            // Aims at 59:50 of this hour, or at 59:50 of the next hour once that point has passed.
            // Example: at 12:59:49.500, elapsed is 3589, so the wait is 1000 - 500 = 500 ms, plus
            // a 15 ms margin = 515.
            int untilMs = elapsed < 3590
                ? (3590 - elapsed) * 1000 - ms
                : (3600 - elapsed + 3590) * 1000 - ms;
            // Clamped to 50..30000 ms. At 12:30:00 the raw 1,790,000 ms becomes 30000, so the
            // caller checks back at least every 30 s.
            return Math.Max(50, Math.Min(untilMs + 15, 30000));
        }

        /// <summary>
        /// Sky veil over the real scene: dark near the top, easing down to translucent
        /// before the sand rim.
        /// </summary>
        public void DrawDim(Graphics g, int w, int h, bool narrowPanel, float scale)
        {
            if (dimFade <= 0.01f) return;
            // Both the top and bottom insets grow on a narrow panel.
            float skyTop = (narrowPanel ? 76f : 56f) * scale;
            float skyBottom = h - (narrowPanel ? 60f : 36f) * scale;
            // Panels too short to leave a 20 px band get no veil.
            if (skyBottom - skyTop < 20f) return;
            RectangleF skyRect = new RectangleF(0f, skyTop, w, skyBottom - skyTop);
            bool celebrating = mode == Mode.Celebrating;
            // Deep-night tint rather than black, so the veil stays inside the
            // scene's own palette.
            using (LinearGradientBrush veil = new LinearGradientBrush(skyRect, Color.Transparent, Color.Transparent, 90f))
            {
                // At an angle of 90 the gradient runs top to bottom: transparent at the top edge,
                // darkest at 5%, then easing to faint at the bottom. The celebration veil is
                // lighter than the countdown's. Example: at full dimFade the countdown peaks at
                // Alpha(0.78) = 199.
                ColorBlend blend = new ColorBlend();
                blend.Positions = new float[] { 0f, 0.05f, celebrating ? 0.62f : 0.66f, 1f };
                blend.Colors = new Color[] {
                    Color.FromArgb(0, 12, 19, 34),
                    Color.FromArgb(Alpha((celebrating ? 0.66f : 0.78f) * dimFade), 12, 19, 34),
                    Color.FromArgb(Alpha((celebrating ? 0.56f : 0.75f) * dimFade), 12, 19, 34),
                    Color.FromArgb(Alpha((celebrating ? 0.14f : 0.26f) * dimFade), 12, 19, 34),
                };
                veil.InterpolationColors = blend;
                g.FillRectangle(veil, skyRect);
            }
        }

        /// <summary>
        /// The number or clock itself: a round countdown gauge + figure over the river
        /// stage during the run-up, then the current time once the fireworks open.
        /// Placement comes from BachDang's shared river geometry.
        /// </summary>
        public void DrawStage(Graphics g, int w, int h, BachDangLayout lay, float scale)
        {
            if (stageAlpha <= 0.01f) return;
            // Without a valid layout the text centres horizontally and rests above 55% of the
            // panel height.
            float cx = lay.Valid ? lay.CenterX : w / 2f;   // river center-line = icon/wordmark column
            float stageBottom = lay.Valid ? (lay.TitleTop - 10f * scale) : (h * 0.55f);
            // The caller's text hint is saved and restored, so anti-aliasing does not carry over
            // into later drawing on g.
            TextRenderingHint hint = g.TextRenderingHint;
            g.TextRenderingHint = TextRenderingHint.AntiAlias;
            if (mode == Mode.Countdown && shownSec >= 1)
            {
                DrawCountdown(g, w, cx, stageBottom, scale);
            }
            else if (mode == Mode.Celebrating && clockText.Length > 0)
            {
                DrawClock(g, w, cx, stageBottom, scale);
            }
            g.TextRenderingHint = hint;
        }

        private void DrawCountdown(Graphics g, int w, float cx, float stageBottom, float scale)
        {
            // The ring rectangle is 2 × diameter across, centred on (cx, cy). Example at scale 1
            // and width 300: (300 - 28) × 0.42 = 114.2, which is capped to 56.
            float diameter = Math.Min(56f * scale, Math.Max(24f * scale, (w - 28f * scale) * 0.42f));
            float cy = Math.Max(60f * scale + diameter, stageBottom - diameter); // gauge center rides just above the stage text line
            RectangleF ring = new RectangleF(cx - diameter, cy - diameter, diameter * 2f, diameter * 2f);

            double figureSeconds = (DateTime.Now - beatStarted).TotalSeconds;
            // progress reaches 1 at 0.98 s, just before the next figure's beat starts.
            float progress = (float)Math.Max(0.0, Math.Min(1.0, figureSeconds / 0.98)); // fraction of this second elapsed

            // Sand track with a sand-to-star-blue arc that shrinks as the second runs out.
            using (Pen ringTrack = new Pen(Color.FromArgb(Alpha(0.20f * stageAlpha), 229, 201, 122), Math.Max(1f, 1.3f * scale)))
            {
                g.DrawEllipse(ringTrack, ring);
            }
            // The arc starts as a full circle and shrinks. It begins at 12 o'clock (-90°), and
            // GDI+ sweeps clockwise.
            float sweep = 360f * (1f - progress);
            if (sweep > 1f)
            {
                using (LinearGradientBrush arcBrush = new LinearGradientBrush(ring, Color.FromArgb(Alpha(stageAlpha), 245, 227, 172), Color.FromArgb(Alpha(stageAlpha), 220, 230, 247), 45f))
                using (Pen arc = new Pen(arcBrush, Math.Max(1.4f, 2f * scale)))
                {
                    arc.StartCap = arc.EndCap = LineCap.Round;
                    g.DrawArc(arc, ring, -90f, sweep);
                }
            }

            // Smooth swell with held easing.
            float opacity, swell;
            // Four phases over each beat; opacity fades the figure and swell sizes it. From 0
            // to 0.16 the figure fades in and grows to 1.04, from 0.16 to 0.34 it holds, and from
            // 0.34 to 0.78 it dims to 0.92 while growing to 1.06. The rest fades it to zero while
            // it grows to 1.24. Example at progress 0.5: s = 0.364, opacity 0.971, size ×1.022.
            if (progress < 0.16f)
            {
                float s = progress / 0.16f;
                opacity = s;
                swell = 0.74f + 0.30f * s;
            }
            else if (progress < 0.34f)
            {
                float s = (progress - 0.16f) / 0.18f;
                opacity = 1f;
                swell = 1.04f - 0.04f * s;
            }
            else if (progress < 0.78f)
            {
                float s = (progress - 0.34f) / 0.44f;
                opacity = 1f - 0.08f * s;
                swell = 1f + 0.06f * s;
            }
            else
            {
                float s = (progress - 0.78f) / 0.22f;
                opacity = 0.92f * (1f - s);
                swell = 1.06f + 0.18f * s;
            }
            float effectiveAlpha = opacity * stageAlpha;
            // Nothing is drawn once the fade-out nearly reaches zero.
            if (effectiveAlpha <= 0.02f) return;

            // Figures 3, 2 and 1 take the brighter gold colors.
            bool golden = shownSec <= 3;
            float baseSize = Math.Min(60f * scale, diameter * 1.08f);   // never overflow the gauge
            // A 14 px floor keeps the figure legible at small scales.
            float size = Math.Max(14f, baseSize * swell);
            Color fg = golden ? Color.FromArgb(255, 243, 204) : Color.FromArgb(245, 227, 172); // gold-cream for the last three, sand before
            Color glow = golden ? Color.FromArgb(255, 236, 179) : Color.FromArgb(245, 226, 168);
            DrawGlowingCenterText(g, shownSec.ToString(CultureInfo.InvariantCulture), size, cx, cy, fg, glow, effectiveAlpha, scale);
        }

        private void DrawClock(Graphics g, int w, float cx, float stageBottom, float scale)
        {
            // Settling scale on the way in (capped so wide panels don't blow it up),
            // then the current time held against the stage.
            double settle = (DateTime.Now - activeHour).TotalSeconds;
            // A quarter sine eases the size from 0.84 to 1 over 0.55 s past the hour. A
            // celebration that starts later than that is drawn at full size.
            float settleScale = settle < 0.55 ? (0.84f + 0.16f * (float)Math.Sin(settle / 0.55 * (Math.PI / 2.0))) : 1f;
            // Example at scale 1 and width 300: (300 - 26) × 0.165 = 45.2, which is capped to 40
            // px.
            float baseSize = Math.Min(40f * scale, Math.Max(16f * scale, (w - 26f * scale) * 0.165f));
            float size = Math.Max(13f, baseSize * settleScale);
            float cy = stageBottom;

            // A thin gold foil underline under the clock.
            float underlineWidth = Math.Min(96f * scale, Math.Max(36f * scale, w - 36f * scale));
            // At width 300 and scale 1 the underline is min(96, 264) = 96 px wide. It is centred
            // on cx and straddles stageBottom, at least 1 px tall.
            RectangleF underline = new RectangleF(cx - underlineWidth / 2f, cy - 0.5f * scale, underlineWidth, Math.Max(1f, 1.2f * scale));
            using (LinearGradientBrush foil = new LinearGradientBrush(underline, Color.Transparent, Color.Transparent, 0f))
            {
                ColorBlend foilBlend = new ColorBlend();
                // The horizontal foil is transparent at both ends and at full strength between 35%
                // and 65%.
                foilBlend.Positions = new float[] { 0f, 0.35f, 0.65f, 1f };
                foilBlend.Colors = new Color[] {
                    Color.FromArgb(0, 229, 201, 122),
                    Color.FromArgb(Alpha(0.75f * stageAlpha), 245, 226, 168),
                    Color.FromArgb(Alpha(0.75f * stageAlpha), 220, 230, 247),
                    Color.FromArgb(0, 220, 230, 247),
                };
                foil.InterpolationColors = foilBlend;
                g.FillRectangle(foil, underline);
            }

            // The glyph centre sits 8 px (scaled) plus about half the font size above the
            // underline, but never nearer the top than 70 px (scaled) plus half the size.
            float textCy = Math.Max(70f * scale + size * 0.5f, cy - 8f * scale - size * 0.52f);   // keep the whole glyph in the sky
            DrawGlowingCenterText(g, clockText, size, cx, textCy,
                Color.FromArgb(247, 230, 178),    // gold-cream bach dang highlight
                Color.FromArgb(246, 221, 149), stageAlpha, scale);
        }

        /// <summary>Bold centered text over a dark drop shadow and a soft four-way glow.</summary>
        private static void DrawGlowingCenterText(Graphics g, string text, float fontPx, float cx, float cy, Color fg, Color glow, float alpha, float scale)
        {
            // The font and format are created and disposed on every call.
            using (Font font = new Font("Segoe UI", fontPx, FontStyle.Bold, GraphicsUnit.Pixel))
            using (StringFormat format = new StringFormat())
            {
                format.Alignment = StringAlignment.Center;
                format.LineAlignment = StringAlignment.Center;
                // Layers paint back to front: a shadow 2 px (scaled) below, four faint glow copies
                // offset 1.6 px (scaled), then the full-strength body on top.
                using (Brush shadow = new SolidBrush(Color.FromArgb(Alpha(0.68f * alpha), 7, 12, 24)))
                {
                    g.DrawString(text, font, shadow, cx, cy + 2f * scale, format);
                }
                using (Brush soft = new SolidBrush(Color.FromArgb(Alpha(0.24f * alpha), glow)))
                {
                    float o = 1.6f * scale;
                    g.DrawString(text, font, soft, cx - o, cy, format);
                    g.DrawString(text, font, soft, cx + o, cy, format);
                    g.DrawString(text, font, soft, cx, cy - o, format);
                    g.DrawString(text, font, soft, cx, cy + o, format);
                }
                using (Brush body = new SolidBrush(Color.FromArgb(Alpha(alpha), fg)))
                {
                    g.DrawString(text, font, body, cx, cy, format);
                }
            }
        }

        /// <summary>
        /// Maps a 0..1 opacity to a 0..255 alpha and clamps overshoot: 0.78 gives 199, and 1.2
        /// gives 255.
        /// </summary>
        private static int Alpha(float a) => Math.Max(0, Math.Min(255, (int)Math.Round(a * 255f)));
    }

    /// <summary>
    /// Pixel geometry of the bach dang drawing, as BachDang.Measure works it out: the stretch
    /// rects of the drawing, the river center-line column shared by icon, wordmark,
    /// countdown and clock, and where the wordmark's top edge falls. Valid is false when
    /// the area is too small for the drawing.
    /// </summary>
    internal struct BachDangLayout
    {
        public RectangleF SvgRect;
        public RectangleF RiverRect;
        public float SvgScale;
        public float TitleTop;         // panel y where the wordmark's top edge falls
        public float TitleHeight;
        public float CenterX;          // river center-line column = icon column = wordmark section center
        /// <summary>
        /// DrawStage falls back to panel proportions while this is false.
        /// </summary>
        public bool Valid;
    }
}
