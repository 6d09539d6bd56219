/*
 * Reads Zalo PC's window from its picture. ZaloList is one reading of the chat list: the rows it
 * could see whole, each with where it starts and a print of its avatar and name, and whether it
 * shows a red unread count. The row a reading stands for, the one a notice keeps, is its topmost
 * unread row; Locate finds that row again in a later reading, wherever the list has scrolled or
 * sorted it. ZaloReading is what the left bar of the same picture gives: the account's own avatar
 * and the red badge over the messages button, cut out as pictures. Sizes are those of Zalo at 96
 * dpi, multiplied by the window's scale.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;

namespace DrateTra
{
    internal sealed class ZaloList
    {
        // Zalo's left bar, and the chat list beside it: avatar column, row height, where the
        // name starts and the column at the right that holds the time and the unread count.
        private const int Bar = 64, ListRight = 408, AvatarLeft = 80, Avatar = 48;
        private const int RowHeight = 72, NameLeft = 140, TimeColumn = 64;

        private sealed class Row
        {
            public int Top;          // in the picture's pixels
            public int[] Print;
            public bool Unread;
        }

        private readonly List<Row> rows = new List<Row>();
        private readonly float scale;

        private ZaloList(float scale)
        {
            this.scale = scale;
        }

        /// <summary>Reads the chat list of Zalo's window; null when the window gives no picture.</summary>
        public static ZaloList Capture(IntPtr window)
        {
            using (Bitmap shot = Popups.Capture(window))
                return shot == null ? null : Read(shot, Popups.Scale(window));
        }

        /// <summary>
        /// Finds the rows in a picture of Zalo's window. A row is found by its avatar: a run of
        /// lines, about an avatar high, where much of the avatar column differs from the row's own
        /// background at the list's left edge. Rows cut off at the top or the bottom are left out.
        /// </summary>
        internal static ZaloList Read(Bitmap shot, float scale)
        {
            ZaloList list = new ZaloList(scale);
            int w = shot.Width, h = shot.Height;
            int left = S(AvatarLeft, scale), size = S(Avatar, scale), edge = S(Bar + 4, scale);
            if (left + size > w) return list;
            int[] px = Popups.Pixels(shot);
            int run = 0;
            for (int y = 0; y <= h; y++)
            {
                bool avatar = false;
                if (y < h)
                {
                    int background = Popups.Grey(px[y * w + edge]), differ = 0;
                    for (int x = left; x < left + size; x++)
                        if (Math.Abs(Popups.Grey(px[y * w + x]) - background) > 24) differ++;
                    avatar = differ * 5 >= size * 2;
                }
                if (avatar) { run++; continue; }
                // A run from the picture's first line or up to its last may be a cut avatar.
                if (run >= size * 3 / 4 && run <= size * 5 / 4 && y - run > 0 && y < h)
                    list.Add(px, w, h, (y - run + y) / 2);
                run = 0;
            }
            return list;
        }

        private void Add(int[] px, int w, int h, int middle)
        {
            int size = S(Avatar, scale), edge = S(Bar + 4, scale);
            int right = Math.Min(w, S(ListRight, scale)), time = right - S(TimeColumn, scale);
            Row row = new Row { Top = middle - S(RowHeight, scale) / 2 };

            // The inner part of the avatar, which its round edge and the row's colour never touch,
            // as 4 x 4 cells of colour; then the name line as 24 x 2 cells of ink against the row.
            int inner = size * 3 / 5;
            Rectangle face = new Rectangle(S(AvatarLeft, scale) + (size - inner) / 2, middle - inner / 2, inner, inner);
            Rectangle name = Rectangle.FromLTRB(Math.Min(S(NameLeft, scale), time - 1), Math.Max(0, middle - S(22, scale)),
                Math.Max(time, S(NameLeft, scale) + 1), middle - S(2, scale));
            List<int> print = new List<int>();
            for (int cell = 0; cell < 16; cell++)
            {
                Rectangle c = Popups.Cell(face, cell % 4, cell / 4, 4, 4);
                long r = 0, g = 0, b = 0;
                for (int y = c.Top; y < c.Bottom; y++)
                    for (int x = c.Left; x < c.Right; x++)
                    {
                        int p = px[y * w + x];
                        r += (p >> 16) & 255; g += (p >> 8) & 255; b += p & 255;
                    }
                int n = c.Width * c.Height;
                print.Add((int)(r / n) >> 5); print.Add((int)(g / n) >> 5); print.Add((int)(b / n) >> 5);
            }
            for (int cell = 0; cell < 48; cell++)
            {
                Rectangle c = Popups.Cell(name, cell % 24, cell / 24, 24, 2);
                int ink = 0;
                for (int y = c.Top; y < c.Bottom; y++)
                {
                    int background = Popups.Grey(px[y * w + edge]);
                    for (int x = c.Left; x < c.Right && x < w; x++)
                        if (Math.Abs(Popups.Grey(px[y * w + x]) - background) > 64) ink++;
                }
                print.Add(ink * 32 / (c.Width * c.Height));
            }
            row.Print = print.ToArray();

            // The unread count is a red spot in the time column, under the time.
            int red = 0;
            for (int y = middle; y < Math.Min(h, middle + S(24, scale)); y++)
                for (int x = Math.Max(0, time); x < right; x++)
                    if (Popups.IsRed(px[y * w + x])) red++;
            row.Unread = red >= 20 * scale * scale;
            rows.Add(row);
        }

        /// <summary>
        /// Where the row an earlier reading stands for (its topmost unread row) now starts: the top
        /// of the row in this window, at 96 dpi, or -1 when no row here has its avatar and name.
        /// </summary>
        public int Locate(ZaloList earlier)
        {
            Row wanted = earlier == null ? null : earlier.rows.Find(r => r.Unread);
            if (wanted == null) return -1;
            Row best = null;
            int bestOff = int.MaxValue;
            foreach (Row r in rows)
            {
                int off = 0;
                for (int i = 0; i < wanted.Print.Length; i++)
                    off += Math.Abs(wanted.Print[i] - r.Print[i]);
                if (off < bestOff) { best = r; bestOff = off; }
            }
            // Allows an eighth of a step a value for smoothing; another chat differs far more.
            if (best == null || bestOff * 8 > wanted.Print.Length) return -1;
            return (int)Math.Round(best.Top / scale);
        }

        private static int S(int v, float scale)
        {
            return (int)Math.Round(v * scale);
        }
    }

    /// <summary>The avatar and the unread badge a picture of Zalo's window shows in its left bar.</summary>
    internal sealed class ZaloReading
    {
        public Bitmap Badge, Avatar;

        // The left bar's width, and how far down its avatar may start.
        private const int Bar = 64, AvatarZone = 120;

        /// <summary>
        /// The avatar is the first run down the bar's middle that differs from the bar's colour and
        /// is at least half as tall as the bar is wide; the badge is the first red spot below it.
        /// Either is null when the bar does not show it.
        /// </summary>
        internal static ZaloReading Read(Bitmap shot, float scale)
        {
            ZaloReading reading = new ZaloReading();
            int bar = Math.Min(shot.Width, (int)Math.Round(Bar * scale));
            int w = shot.Width, h = shot.Height, middle = bar / 2;
            if (bar < 4) return reading;
            int[] px = Popups.Pixels(shot);
            int run = 0, below = 0;
            for (int y = 0; y < Math.Min(h, (int)Math.Round(AvatarZone * scale)); y++)
            {
                if (Math.Abs(Popups.Grey(px[y * w + middle]) - Popups.Grey(px[y * w + 1])) > 24) { run++; continue; }
                if (run >= bar / 2)
                {
                    reading.Avatar = Cut(shot, new Rectangle(middle - run / 2, y - run, run, run));
                    below = y;
                    break;
                }
                run = 0;
            }

            int top = -1, bottom = -1, left = bar, right = -1;
            for (int y = below; y < h; y++)
            {
                bool any = false;
                for (int x = 0; x < bar; x++)
                    if (Popups.IsRed(px[y * w + x]))
                    {
                        any = true;
                        left = Math.Min(left, x); right = Math.Max(right, x);
                    }
                if (any) { if (top < 0) top = y; bottom = y; }
                else if (top >= 0) break;
            }
            if (top >= 0)
                reading.Badge = Cut(shot, Rectangle.FromLTRB(left - 1, top - 1, right + 2, bottom + 2));
            return reading;
        }

        private static Bitmap Cut(Bitmap shot, Rectangle area)
        {
            area.Intersect(new Rectangle(0, 0, shot.Width, shot.Height));
            return shot.Clone(area, PixelFormat.Format32bppArgb);
        }
    }
}
