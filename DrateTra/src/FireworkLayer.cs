/*
 * Paints festive decorations with GDI+: Tinsel.Roof draws a cord with hanging swags and beads
 * along a top edge, and FireworkLayer simulates rockets, burst sparks and river reflections frame
 * by frame. The caller queues rockets with Launch and calls Step once per frame with the elapsed
 * seconds. Step sizes an Overlay to the host window, moves and draws everything into it, then
 * presents it. Explode turns each finished rocket into particles and one reflection. All three
 * lists shrink as lifetimes run out, and once they are empty and no hourly stage is active the
 * overlay hides.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace DrateTra {
  // App-drawn market canopy. Mirrors the warm brass and ivory atmosphere of the
  // chat window without loading any image or asset resource from disk.
  internal static class Tinsel {
    public static void Roof(Graphics g, int width, int top, float scale) {
      // Below 12 pixels there is no room for even one swag, so nothing is drawn.
      if (width < 12) return;

      // The caller's smoothing mode is restored at the end so antialiasing does not leak into
      // later drawing on the same Graphics.
      SmoothingMode oldSmoothing = g.SmoothingMode;
      g.SmoothingMode = SmoothingMode.AntiAlias;
      float y = top + 1.2f * scale;

      using (Pen cord = new Pen(Color.FromArgb(184, 203, 182, 124),
                                Math.Max(1f, 1.2f * scale))) {
        g.DrawLine(cord, 2f * scale, y, width - 2f * scale, y);
      }

      float spacing = 60f * scale;
      // Bays are about 60 pixels each; for example width 300 at scale 1 gives 5 bays of (300 - 4)
      // / 5 = 59.2 pixels, and any width yields at least one bay.
      int bays = Math.Max(1, (int)Math.Round(width / spacing));
      float bayWidth = (width - 4f * scale) / bays;
      float drop = 4.2f * scale;
      using (Pen brass = new Pen(Color.FromArgb(148, 217, 198, 141),
                                 Math.Max(0.8f, 0.9f * scale)))
      using (Brush bead = new SolidBrush(Color.FromArgb(204, 239, 226, 182)))
      using (Brush silver = new SolidBrush(Color.FromArgb(191, 211, 222, 239))) {
        for (int i = 0; i < bays; i++) {
          float x0 = 2f * scale + i * bayWidth;
          float x1 = x0 + bayWidth;
          float mid = (x0 + x1) / 2f;
          // Control points lie two thirds of the way toward the bay middle and two thirds of drop
          // below the cord. The cubic curve therefore sags to 0.5 * drop at its centre, just above
          // the bead drawn at 0.55 * drop.
          float c0 = x0 + 0.6666667f * (mid - x0);
          float cy = y + 0.6666667f * drop;
          float c1 = x1 + 0.6666667f * (mid - x1);
          g.DrawBezier(brass, x0, y, c0, cy, c1, cy, x1, y);

          // Even bays get a slightly larger bead with the bead brush, odd bays a smaller one with
          // the silver brush, so the colours alternate along the cord.
          float r = (i % 2 == 0 ? 1.2f : 1.1f) * scale;
          float cyg = y + drop * 0.55f;
          g.FillEllipse(i % 2 == 0 ? bead : silver,
                        mid - r, cyg - r, r * 2f, r * 2f);
        }
      }

      g.SmoothingMode = oldSmoothing;
    }
  }

  // 2D pyrotechnic displays.
  internal class FireworkLayer : IDisposable {
    private static readonly Color[][] MainPalettes = new Color[][] {
      new Color[] { Color.FromArgb(246, 221, 149), Color.FromArgb(255, 236, 192), Color.FromArgb(223, 184, 98) },
      new Color[] { Color.FromArgb(238, 243, 252), Color.FromArgb(212, 223, 242), Color.FromArgb(255, 255, 255) },
      new Color[] { Color.FromArgb(246, 221, 149), Color.FromArgb(238, 243, 252), Color.FromArgb(255, 233, 181) }
    };
    private static readonly Color[][] RarePalettes = new Color[][] {
      new Color[] { Color.FromArgb(164, 214, 245), Color.FromArgb(226, 242, 255), Color.FromArgb(238, 243, 252) },
      new Color[] { Color.FromArgb(242, 188, 168), Color.FromArgb(255, 228, 216), Color.FromArgb(246, 221, 149) },
      new Color[] { Color.FromArgb(168, 224, 204), Color.FromArgb(223, 247, 238), Color.FromArgb(238, 243, 252) }
    };

    private class Rocket {
      public float X, Y, Vx, Vy, TargetY;
      public Color Color;
      public Color[] Palette;
      public bool Big;
      public readonly List<PointF> Trail = new List<PointF>(7);
    }

    private class Particle {
      public float X, Y, Vx, Vy;
      public float Drag, Life, MaxLife, Size;
      public float BlinkPhase, BlinkRate;
      public Color Color;
      public readonly List<PointF> Trail = new List<PointF>(5);
    }

    private class Reflection {
      public float X;
      public float Life, MaxLife, Spread, Boost, Seed;
      public Color Color, Accent;
    }

    private readonly Form host;
    /// <summary>
    /// When positive, caps the width used for launching and drawing; zero or less keeps the full
    /// window width.
    /// </summary>
    private readonly int widest;
    private readonly bool narrowZone;
    private readonly float scale;
    private readonly Random random;
    private readonly List<Rocket> rockets = new List<Rocket>();
    private readonly List<Particle> particles = new List<Particle>();
    private readonly List<Reflection> reflections = new List<Reflection>();
    private Overlay overlay;
    /// <summary>
    /// Frames left before the covered test runs again, so the occlusion check is not made on every
    /// frame.
    /// </summary>
    private int look;
    private bool covered;
    /// <summary>
    /// True after a frame has been presented, so an empty sky hides the overlay once rather than on
    /// every call.
    /// </summary>
    private bool drawn;
    /// <summary>
    /// Counts salvo launches so successive big rockets rotate through three lanes.
    /// </summary>
    private int salvoSide;

    public FireworkLayer(Form host, int widest, bool narrowZone, float scale, Random random) {
      this.host = host;
      this.widest = widest;
      this.narrowZone = narrowZone;
      this.scale = scale;
      this.random = random;
    }

    public int ActiveRockets { get { return rockets.Count; } }
    public bool HasWork {
      get { return rockets.Count > 0 || particles.Count > 0 || reflections.Count > 0; }
    }

    private float Rand(float min, float max) {
      return min + (float)random.NextDouble() * (max - min);
    }

    private Color[] PickPalette() {
      // About 78% of bursts use the main palettes and the rest the rare ones.
      Color[][] pool = random.NextDouble() < 0.78 ? MainPalettes : RarePalettes;
      return pool[random.Next(pool.Length)];
    }

    private Rectangle HostBounds() {
      // An empty rectangle makes Launch refuse to fire and Step hide the overlay.
      if (!host.IsHandleCreated || !host.Visible) return Rectangle.Empty;
      Rectangle bounds = Win.Bounds(host.Handle);
      if (widest > 0) bounds.Width = Math.Min(bounds.Width, widest);
      return bounds;
    }

    public void Launch(bool big, bool narrowPanel) {
      Rectangle bounds = HostBounds();
      int w = bounds.Width, h = bounds.Height;
      // Below these bounds there is no room for a rising burst.
      if (w < (int)(36f * scale) || h < (int)(160f * scale)) return;

      bool narrow = narrowZone || narrowPanel;
      // A narrow zone never gets the big salvo, so it keeps the ordinary body
      // rather than trying to produce a cramped three-column salvo.
      bool salvo = big && !narrowZone;
      float margin = (narrow ? 14f : salvo ? 28f : 34f) * scale;
      // If the margins would swallow the width, they shrink to 20% of it (at least 6 pixels). For
      // example w = 40 at scale 1 turns a 34-pixel margin into 8.
      if (margin * 2f >= w - 4f) margin = Math.Max(6f * scale, w * 0.2f);
      float x;
      if (salvo) {
        const int salvoCount = 3;
        // Deal the bursts into well-separated columns, eliminating random
        // clusters that make the salvo difficult to follow.
        float span = Math.Max(1f, w - margin * 2f);
        // Lanes 0, 1/3 and 2/3 plus an offset of 0.05 to 0.28 keep columns in the span fractions
        // 0.05–0.28, 0.38–0.61 and 0.72–0.95, so consecutive salvo rockets never overlap.
        float lane = (float)(salvoSide % salvoCount) / salvoCount;
        salvoSide++;
        x = margin + (lane + Rand(0.05f, 0.28f)) * span;
      } else {
        // The Math.Max keeps the upper bound above margin when the surface is barely wider than
        // two margins.
        x = Rand(margin, Math.Max(margin + 1f, w - margin));
      }

      // Narrow chat surfaces are portrait zones, not downscaled desktop
      // windows. Put the rocket and finale in the middle of that zone.
      float targetMin, targetMax, launchY;
      if (narrowZone) {
        targetMin = h * 0.50f;
        targetMax = h * 0.78f;
        launchY = h - 18f * scale;
      } else {
        // Keep the burst body clear of the roofline and the river reflection
        // lane beneath it.
        BachDangLayout lay = BachDang.Measure(w, h, narrowPanel, scale);
        float surfaceTop = lay.Valid ? lay.RiverRect.Top : h - 50f * scale;
        // Y grows downward, so targetMax is the lowest burst height. For h = 600 at scale 1 and no
        // salvo, targetMax = max(92, min(372, 414)) = 372 and targetMin = max(66, min(350, 216)) =
        // 216.
        targetMax = Math.Max(92f * scale,
                             Math.Min(h * (salvo ? 0.56f : 0.62f), h - 186f * scale));
        targetMin = Math.Max((salvo ? 58f : 66f) * scale,
                             Math.Min(targetMax - 22f * scale, h * (salvo ? 0.24f : 0.36f)));
        // Prevents an inverted Rand range when the window is too short for both limits.
        if (targetMin > targetMax) targetMin = targetMax;
        // The rocket starts at least 24 pixels below the lowest target, otherwise at the river
        // surface.
        launchY = Math.Max(targetMax + 24f * scale, surfaceTop - 2f * scale);
      }
      float targetY = Rand(targetMin, targetMax);
      Color[] palette = PickPalette();
      // The rocket spawns up to 12 pixels off its column, and Vx steers it back, reaching the
      // column after about 1 / 1.15 ≈ 0.87 s.
      float spawnX = x + Rand(-12f * scale, 12f * scale);
      rockets.Add(new Rocket {
        X = spawnX, Y = launchY,
        Vx = (x - spawnX) * 1.15f,
        Vy = salvo ? -Rand(325f, 410f) * scale
                   : -Rand(narrow ? 230f : 265f,
                           narrow ? 310f : 345f) * scale,
        TargetY = targetY, Color = palette[0], Palette = palette,
        Big = salvo
      });
    }

    private void Explode(float x, float y, Color[] palette,
                         bool big, bool narrowPanel) {
      // Bursts are dropped while the sky already holds many sparks; the check comes before adding,
      // so the total can exceed the cap by one burst.
      if (particles.Count > (big ? 520 : 140)) return;
      bool narrow = narrowZone || narrowPanel;
      int count = narrow ? random.Next(22, 32) :
                  big ? random.Next(52, 72) : random.Next(32, 48);
      // Random stretch and tilt make each burst a slightly rotated ellipse instead of a perfect
      // circle.
      float stretchX = Rand(0.86f, 1.16f);
      float stretchY = Rand(0.84f, 1.12f);
      float angle = Rand(-0.35f, 0.35f);
      float cosA = (float)Math.Cos(angle), sinA = (float)Math.Sin(angle);
      float drift = Rand(-10f, 10f) * scale;
      float force = (narrow ? Rand(38f, 56f) :
                     big ? Rand(76f, 118f) : Rand(54f, 88f)) * scale;
      float maxLife = 0f;

      for (int i = 0; i < count; i++) {
        // A slight random phase keeps mass bursts organic rather than
        // looking machine-spaced.
        double a = (double)i / count * Math.PI * 2.0 + Rand(-0.14f, 0.14f);
        // A quarter of the sparks are light and fly at roughly half force, filling the burst's
        // interior.
        float mass = random.NextDouble() < 0.25 ? Rand(0.35f, 0.68f) : Rand(0.75f, 1.12f);
        float magnitude = force * mass;
        float rawX = (float)Math.Cos(a) * magnitude * stretchX;
        float rawY = (float)Math.Sin(a) * magnitude * stretchY;
        // Rotates the stretched velocity by angle, adds the shared sideways drift, and subtracts a
        // small upward lift.
        float rotatedX = rawX * cosA - rawY * sinA + drift;
        float rotatedY = rawX * sinA + rawY * cosA - Rand(4f, 14f) * scale;
        float life = big ? Rand(1.25f, 2.1f) : Rand(1.05f, 1.85f);
        // The longest spark life sets the reflection lifetime, so the water glow lasts as long as
        // the burst.
        if (life > maxLife) maxLife = life;
        Particle particle = new Particle {
          X = x, Y = y,
          Vx = rotatedX,
          Vy = rotatedY,
          Drag = Rand(0.955f, 0.976f), Life = life, MaxLife = life,
          Size = (big ? Rand(1.1f, 2.05f) : Rand(0.9f, 1.65f)) * scale,
          Color = palette[random.Next(palette.Length)],
          BlinkPhase = Rand(0f, (float)(Math.PI * 2.0)),
          BlinkRate = Rand(14f, 28f)
        };
        particle.Trail.Add(new PointF(x, y));
        particles.Add(particle);
      }

      // Narrow zones have no river, so only wide surfaces get a reflection.
      if (!narrowZone && reflections.Count < (big ? 14 : 6)) {
        reflections.Add(new Reflection {
          X = x,
          Color = palette[0],
          Accent = palette.Length > 1 ? palette[1] : palette[0],
          Life = maxLife,
          MaxLife = maxLife,
          Spread = (big ? Rand(25f, 39f) : Rand(17f, 27f)) * scale,
          Boost = big ? 1.3f : 1f,
          Seed = Rand(0f, (float)(Math.PI * 2.0))
        });
      }
    }

    public void Step(bool shown, float dt, bool narrowPanel, HourlyShow hourly) {
      Rectangle bounds = shown ? HostBounds() : Rectangle.Empty;
      // A hidden call (shown false) or a window without a handle or size hides the overlay.
      if (bounds.Width <= 0 || bounds.Height <= 0) { Hide(); return; }
      bool stage = hourly != null && hourly.Active;
      // Keep drawing while the hourly stage is active, even with no fireworks
      // left; otherwise an empty sky hides the overlay.
      if (!HasWork && !stage) {
        if (drawn) { drawn = false; Hide(); }
        return;
      }
      // A newly needed overlay skips the covered test and draws at once; otherwise coverage is
      // rechecked every 21 frames.
      bool created = overlay == null || !overlay.Visible;
      if (created || --look < 0) {
        look = 20;
        covered = !created && SnowLayer.Covered(bounds);
      }
      // While covered, neither simulation nor drawing advances, so rockets and sparks resume where
      // they stopped.
      if (covered) return;
      if (overlay == null) overlay = new Overlay();
      bool fresh;
      Graphics g = overlay.Canvas(bounds.Size, out fresh);
      g.Clear(Color.Transparent);
      g.SmoothingMode = SmoothingMode.AntiAlias;
      // Narrow sidecar zones are detached pictorial columns, not a continuation
      // of the desktop surface with its roof allowance and river.
      BachDangLayout lay = narrowZone ? default(BachDangLayout)
          : BachDang.Measure(bounds.Width, bounds.Height, narrowPanel, scale);
      // Dimming is painted before the fireworks so the bursts stay bright above it.
      if (stage) hourly.DrawDim(g, bounds.Width, bounds.Height, narrowPanel, scale);
      StepFireworks(g, bounds.Width, bounds.Height, dt, narrowPanel, lay);

      // The stage sits above the fireworks.
      if (stage) hourly.DrawStage(g, bounds.Width, bounds.Height, lay, scale);

      // The overlay is positioned and shown only on the frame it becomes needed; later frames just
      // present at the current location.
      if (created) {
        overlay.Bounds = bounds;
        overlay.Show(host);
      }
      overlay.Present(bounds.Location);
      drawn = true;
    }

    private void StepFireworks(Graphics g, int w, int h, float dt,
                               bool narrowPanel, BachDangLayout lay) {
      if (!HasWork) return;

      // Gravity acceleration in pixels per second squared.
      float gravity = (narrowZone ? 46f : 58f) * scale;
      // Sparks and rockets are clipped to the area above the river so the water shows only the
      // reflections.
      bool reflect = !narrowZone && lay.Valid;
      GraphicsState unclipped = null;
      if (reflect) {
        unclipped = g.Save();
        g.SetClip(new RectangleF(0f, 0f, w,
                                 Math.Max(0f, lay.RiverRect.Top)));
      }

      // Iterates backward so RemoveAt does not skip the next rocket.
      for (int ri = rockets.Count - 1; ri >= 0; ri--) {
        Rocket rk = rockets[ri];
        // The trail records the position before the move and keeps the last six points.
        rk.Trail.Add(new PointF(rk.X, rk.Y));
        if (rk.Trail.Count > 6) rk.Trail.RemoveAt(0);
        rk.X += rk.Vx * dt;
        rk.Y += rk.Vy * dt;
        // Rockets fall 10% harder than sparks, slowing them as they climb.
        rk.Vy += gravity * 1.1f * dt;

        for (int i = 1; i < rk.Trail.Count; i++) {
          // Older segments are fainter and thinner. With six points the oldest segment gets alpha
          // 23 and the newest 117.
          float f = (float)i / rk.Trail.Count;
          int alpha = ClampByte(f * 0.55f * 255f);
          if (alpha <= 0) continue;
          using (Pen pen = new Pen(Color.FromArgb(alpha, rk.Color),
                                   (0.7f + f * 0.8f) * scale)) {
            pen.StartCap = pen.EndCap = LineCap.Round;
            g.DrawLine(pen, rk.Trail[i - 1], rk.Trail[i]);
          }
        }

        float headR = 1.35f * scale;
        using (Brush head = new SolidBrush(Color.FromArgb(217, 255, 247, 223))) {
          g.FillEllipse(head, rk.X - headR, rk.Y - headR,
                        headR * 2f, headR * 2f);
        }

        // A rocket bursts when it reaches its target height or has slowed to under 22 pixels per
        // second upward. The burst's particles are added to the list processed next, so they take
        // their first step this frame.
        if (rk.Y <= rk.TargetY || rk.Vy >= -22f * scale) {
          Explode(rk.X, rk.Y, rk.Palette, rk.Big, narrowPanel);
          rockets.RemoveAt(ri);
        }
      }

      for (int i = particles.Count - 1; i >= 0; i--) {
        Particle p = particles[i];
        p.Life -= dt;
        if (p.Life <= 0f) { particles.RemoveAt(i); continue; }

        p.Trail.Add(new PointF(p.X, p.Y));
        if (p.Trail.Count > 4) p.Trail.RemoveAt(0);
        // Drag is frame-rate compensated against a 60 fps baseline.
        float damping = (float)Math.Pow(p.Drag, dt * 60.0);
        p.Vx *= damping;
        p.Vy = p.Vy * damping + gravity * dt;
        p.X += p.Vx * dt;
        p.Y += p.Vy * dt;

        float ratio = p.Life / p.MaxLife;
        // In the last 45% of life the spark flickers: full brightness while the sine is above
        // -0.25, otherwise 18%.
        float blink = ratio < 0.45f
            ? (Math.Sin(p.BlinkPhase + (p.MaxLife - p.Life) * p.BlinkRate) > -0.25
                ? 1f : 0.18f)
            : 1f;
        float alpha01 = (float)Math.Pow(ratio, 1.15) * 0.86f * blink;
        int alpha = ClampByte(alpha01 * 255f);
        // Nearly invisible sparks still move and age but are not drawn.
        if (alpha <= 2) continue;

        if (p.Trail.Count > 1) {
          int trailAlpha = ClampByte(alpha01 * 0.42f * 255f);
          if (trailAlpha > 1) {
            // The polyline runs through up to four earlier positions and ends at the current one.
            PointF[] points = new PointF[p.Trail.Count + 1];
            for (int j = 0; j < p.Trail.Count; j++) points[j] = p.Trail[j];
            points[p.Trail.Count] = new PointF(p.X, p.Y);
            using (Pen pen = new Pen(Color.FromArgb(trailAlpha, p.Color),
                                     Math.Max(0.6f, p.Size * 0.65f))) {
              pen.StartCap = pen.EndCap = LineCap.Round;
              pen.LineJoin = LineJoin.Round;
              g.DrawLines(pen, points);
            }
          }
        }

        // The spark shrinks from full size to 45% as its life runs out.
        float size = p.Size * (0.45f + 0.55f * ratio);
        using (Brush spark = new SolidBrush(Color.FromArgb(alpha, p.Color))) {
          g.FillEllipse(spark, p.X - size, p.Y - size, size * 2f, size * 2f);
        }
      }

      if (unclipped != null) {
        g.Restore(unclipped);
        DrawRiverReflections(g, lay.RiverRect, dt);
      } else {
        // With no river to draw in, pending reflections are dropped, as for a river too small.
        reflections.Clear();
      }
    }

    // Reflections are drawn only inside the river rectangle.
    private void DrawRiverReflections(Graphics g, RectangleF river, float dt) {
      if (reflections.Count == 0) return;
      // A river too small to draw in discards all pending reflections.
      if (river.Height <= 4f || river.Width <= 20f) {
        reflections.Clear();
        return;
      }

      GraphicsState ordinary = g.Save();
      g.SetClip(river);
      for (int i = reflections.Count - 1; i >= 0; i--) {
        Reflection r = reflections[i];
        r.Life -= dt;
        if (r.Life <= 0f) { reflections.RemoveAt(i); continue; }

        float age = r.MaxLife - r.Life;
        float ratio = r.Life / r.MaxLife;
        // The glow fades in over 0.14 s, then fades with ratio^1.3. Boost can push strength above
        // 1, which ClampByte absorbs.
        float entrance = Math.Min(1f, age / 0.14f);
        float strength = entrance * (float)Math.Pow(ratio, 1.3) * r.Boost;

        // A hot glow under the aerial point, fading out to transparent.
        float hotW = r.Spread * 1.45f;
        float hotH = hotW * 0.42f;
        float hotTop = river.Top + river.Height * 0.42f;
        int hotAlpha = ClampByte(strength * 0.22f * 255f);
        if (hotAlpha > 1 && hotW >= 2f && hotH >= 2f) {
          using (GraphicsPath ellipse = new GraphicsPath()) {
            ellipse.AddEllipse(r.X - hotW, hotTop - hotH, hotW * 2f, hotH * 2f);
            using (PathGradientBrush hot =
                       new PathGradientBrush(ellipse)) {
              hot.CenterColor = Color.FromArgb(hotAlpha, r.Color);
              // A fully transparent rim makes the glow fade from the centre colour to nothing.
              hot.SurroundColors = new Color[] {
                Color.FromArgb(0, 23, 35, 59)
              };
              g.FillPath(hot, ellipse);
            }
          }
        }

        for (int line = 0; line < 8; line++) {
          float depth = line / 7f;
          float lineY = river.Top + 2.5f * scale +
                        depth * Math.Max(1f, river.Height - 5.5f * scale);
          // The taper peaks at mid depth: about 0.58 at the top line, 1.0 near the middle and 0.46
          // at the bottom.
          float taper = 0.34f + 0.66f *
                        (float)Math.Sin((0.12 + depth * 0.82) * Math.PI);
          float halfSpread = r.Spread * taper * (0.68f + 0.32f * ratio);
          // Each line drifts sideways and ripples over time.
          float flow = (float)Math.Sin(age * 4.4 + r.Seed + line * 1.45) *
                       (1.8f + depth * 3.2f) * scale;
          float ripple = 0.52f + 0.48f *
              (float)Math.Sin(age * 10.5 + r.Seed * 1.7 + line * 2.25);
          // Deeper lines are fainter, from 0.26 at the surface to 0.18 at the bottom.
          int alpha = ClampByte(strength * ripple * (0.26f - depth * 0.08f) * 255f);
          if (alpha > 1) {
            using (Pen pen = new Pen(Color.FromArgb(alpha, r.Color),
                                     (1f + depth * 0.75f) * scale)) {
              pen.StartCap = pen.EndCap = LineCap.Round;
              g.DrawLine(pen, r.X + flow - halfSpread, lineY,
                         r.X + flow + halfSpread, lineY);
            }
          }

          // A shorter accent stroke on every other line or on strong ripples.
          if (line % 2 == 0 || ripple > 0.78f) {
            int coolAlpha = ClampByte(strength * ripple * (0.32f - depth * 0.1f) * 255f);
            if (coolAlpha > 1) {
              float coolHalf = halfSpread * 0.42f;
              float coolOffset = flow * 0.7f +
                  (float)Math.Cos(age * 6.5 + line) * 1.4f * scale;
              using (Pen pen = new Pen(Color.FromArgb(coolAlpha, r.Accent),
                                       0.85f * scale)) {
                pen.StartCap = pen.EndCap = LineCap.Round;
                g.DrawLine(pen, r.X + coolOffset - coolHalf, lineY,
                           r.X + coolOffset + coolHalf, lineY);
              }
            }
          }
        }
      }
      g.Restore(ordinary);
    }

    private static int ClampByte(float v) {
      // Rounds and clamps to a colour channel, e.g. 300 becomes 255 and -3 becomes 0.
      return Math.Max(0, Math.Min(255, (int)Math.Round(v)));
    }

    /// <summary>
    /// Empties every list without hiding the overlay. The next Step finds no work and hides it if a
    /// frame is showing.
    /// </summary>
    public void ClearParticles() {
      rockets.Clear();
      particles.Clear();
      reflections.Clear();
    }

    /// <summary>
    /// Moves a visible overlay with the host window without redrawing it.
    /// </summary>
    public void Follow() {
      if (overlay != null && overlay.Visible && host.IsHandleCreated)
        overlay.MoveTo(Win.Bounds(host.Handle).Location);
    }

    public void Hide() {
      // Clearing drawn makes the next frame with work re-present the overlay.
      drawn = false;
      if (overlay != null && overlay.Visible) overlay.Hide();
    }

    public void Dispose() {
      // The overlay is set to null after disposal, so a later Step would build a new one.
      ClearParticles();
      if (overlay != null) { overlay.Dispose(); overlay = null; }
    }
  }
}
