/*
 * Holds a fixed table of named colour palettes and a single current palette that all painting
 * reads from. Load picks the active theme: an administrator file naming a known theme wins, and
 * otherwise the member's saved choice is used, but only if it was saved by the same version.
 * ApplyAdmin and ClearAdmin manage that administrator file. A seen file and an in-process counter
 * record the highest sequence number applied, so each override takes effect once. Use installs the
 * theme and its menu renderer. Block and Border then draw shapes in Current's colours, and flat
 * themes skip the shadows, edges and highlights.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.IO;

namespace DrateTra {
    /* One named set of colours. The whole program paints from these rather than
       from fixed colours, so switching theme re-colours everything consistently. */
    class Theme {
        /// <summary>
        /// Id is the key that Find matches, Save writes and the administrator file names, so it
        /// must be unique across All. Name is only a display label.
        /// </summary>
        public string Id, Name;
        /* true  → every block is a flat rounded rect with no shadow, edge or
                   highlight, and outlines are drawn as a rainbow border.
           false → the themes with their own radius, shadow and highlight. */
        public bool Flat;
        /* Special-occasion themes. */
        public bool Noel;
        public bool NewYear;
        /* Corner radius of the big blocks, in design px, and the brightness of
           the top highlight on a block (0 = off, 255 = full white glare). */
        public int Radius;
        /// <summary>
        /// Shine becomes the alpha of a white pen in Block, so it must stay within 0 to 255 or
        /// Color.FromArgb throws. Radius is multiplied by the paint scale and rounded, and both are
        /// ignored for flat themes.
        /// </summary>
        public int Shine;
        /* The stroke colour of a picked block. Empty means “no colour of its
           own”, and picked blocks keep the ordinary edge. */
        public Color Pick;

        /// <summary>
        /// The flat theme leaves Frame and Shade unset, which is harmless because the only readers
        /// are the non-flat paths of Block and Border and the menu colours that Use builds only for
        /// non-flat themes.
        /// </summary>
        public Color Back, Line, Hover, Selected, Text, TextOn, Icon, IconOff, Strong, Ring, Edge, Handle, Lift, Link, Frame, Shade;
        /* The list cards. */
        public Color Card, CardNew, CardMark, CardText, CardSeen, CardBody, CardTime;
        public Color Muted, Soft;
        public Color Good, Warn, Bad;
        /* Hover/expanded bubble — in the theme's own colours. */
        public Color TipBack, TipEdge, TipText;
        /* The light chrome: paper surfaces, their inks and the drop-down menus. */
        public Color Paper, Ink, Sub, Faint, Accent, ButtonEdge, Tint;

        /// <summary>
        /// The highest administrator sequence number applied in this process. It starts at 0, and
        /// ApplyAdmin raises it before writing files, so a repeated sequence is refused for the
        /// rest of the run even if the seen file could not be written.
        /// </summary>
        static long adminSeenMemory;

        /// <summary>
        /// Builds a fully opaque colour, so only Shade needs an explicit alpha in the tables below.
        /// </summary>
        static Color C(int r, int g, int b) { return Color.FromArgb(r, g, b); }

        /// <summary>
        /// The palettes are shared static instances with public, writable fields, so changing a
        /// field on one of them changes it for every screen that paints from that theme.
        /// </summary>
        public static readonly Theme NamMoi = new Theme {
            Id = "namoi", Name = "Năm mới", NewYear = true, Radius = 10, Shine = 120,
            Back = C(23, 35, 59), Line = C(41, 58, 92), Hover = C(34, 50, 82),
            Selected = C(245, 242, 234), Text = C(238, 242, 248), TextOn = C(22, 34, 56),
            Icon = C(195, 207, 226), IconOff = C(110, 127, 158), Strong = C(255, 255, 255),
            Ring = C(214, 198, 152), Edge = C(83, 104, 143), Handle = C(35, 51, 84),
            Lift = C(49, 70, 112), Link = C(229, 201, 122), Frame = C(181, 161, 110),
            Shade = Color.FromArgb(72, 6, 10, 22), Card = C(246, 245, 240), CardNew = C(237, 241, 249),
            CardMark = C(181, 141, 53), CardText = C(27, 36, 54), CardSeen = C(93, 103, 122),
            CardBody = C(61, 72, 92), CardTime = C(121, 132, 153), Muted = C(154, 169, 196),
            Soft = C(226, 232, 244), Good = C(142, 226, 178), Warn = C(242, 208, 118), Bad = C(246, 148, 148),
            TipBack = C(248, 241, 220), TipEdge = C(181, 141, 53), TipText = C(78, 56, 14),
            Paper = C(246, 245, 240), Ink = C(22, 34, 56), Sub = C(84, 98, 126), Faint = C(138, 148, 168),
            Accent = C(44, 72, 124), ButtonEdge = C(198, 206, 220), Tint = C(227, 234, 246)
        };
        public static readonly Theme Xmas = new Theme {
            Id = "noel", Name = "Noel", Noel = true, Radius = 10, Shine = 120,
            Back = C(158, 30, 38), Line = C(190, 72, 76), Hover = C(176, 48, 54),
            Selected = C(255, 250, 244), Text = C(255, 244, 238), TextOn = C(168, 26, 36),
            Icon = C(255, 224, 218), IconOff = C(200, 114, 116), Strong = C(255, 255, 255),
            Ring = C(246, 196, 190), Edge = C(222, 132, 130), Handle = C(178, 52, 58),
            Lift = C(196, 70, 74), Link = C(255, 224, 138), Frame = C(255, 232, 226),
            Shade = Color.FromArgb(55, 66, 0, 6), Card = C(255, 250, 245), CardNew = C(255, 231, 227),
            CardMark = C(196, 30, 44), CardText = C(64, 20, 22), CardSeen = C(118, 82, 80),
            CardBody = C(86, 48, 48), CardTime = C(146, 106, 102), Muted = C(244, 196, 190),
            Soft = C(255, 236, 232), Good = C(176, 242, 196), Warn = C(255, 218, 128), Bad = C(255, 214, 110),
            TipBack = C(255, 246, 222), TipEdge = C(224, 172, 70), TipText = C(110, 66, 6),
            Paper = C(255, 250, 246), Ink = C(70, 20, 24), Sub = C(130, 74, 74), Faint = C(176, 140, 138),
            Accent = C(196, 34, 48), ButtonEdge = C(238, 196, 192), Tint = C(252, 220, 218)
        };
        public static readonly Theme XmasBlue = new Theme {
            Id = "noel2", Name = "Noel xanh", Noel = true, Radius = 10, Shine = 120,
            Back = C(28, 64, 128), Line = C(72, 110, 176), Hover = C(48, 88, 152),
            Selected = C(240, 246, 255), Text = C(255, 250, 244), TextOn = C(20, 40, 88),
            Icon = C(218, 230, 255), IconOff = C(116, 142, 184), Strong = C(255, 255, 255),
            Ring = C(190, 210, 246), Edge = C(130, 162, 222), Handle = C(58, 92, 158),
            Lift = C(74, 108, 174), Link = C(255, 224, 138), Frame = C(226, 236, 255),
            Shade = Color.FromArgb(55, 6, 12, 26), Card = C(245, 250, 255), CardNew = C(227, 236, 255),
            CardMark = C(44, 80, 166), CardText = C(22, 20, 64), CardSeen = C(80, 82, 118),
            CardBody = C(48, 56, 98), CardTime = C(102, 106, 146), Muted = C(190, 196, 244),
            Soft = C(232, 236, 255), Good = C(176, 242, 196), Warn = C(255, 218, 128), Bad = C(255, 214, 110),
            TipBack = C(222, 236, 255), TipEdge = C(70, 124, 204), TipText = C(6, 32, 76),
            Paper = C(246, 250, 255), Ink = C(24, 20, 70), Sub = C(74, 84, 130), Faint = C(138, 140, 176),
            Accent = C(48, 90, 180), ButtonEdge = C(192, 204, 238), Tint = C(218, 228, 252)
        };
        /// <summary>
        /// The only palette that sets Pick, so it is the only one where Block draws a distinct
        /// stroke for picked blocks. Every other theme keeps the ordinary edge.
        /// </summary>
        public static readonly Theme Clay = new Theme {
            Id = "giay", Name = "Giấy nổi", Radius = 6, Shine = 255, Pick = C(196, 116, 76),
            Back = C(234, 228, 218), Line = C(208, 197, 182), Hover = C(242, 238, 231),
            Selected = C(252, 249, 244), Text = C(52, 44, 38), TextOn = C(150, 80, 48),
            Icon = C(112, 96, 82), IconOff = C(184, 173, 160), Strong = C(184, 111, 75),
            Ring = C(152, 132, 114), Edge = C(190, 176, 160), Handle = C(220, 212, 200),
            Lift = C(252, 249, 244), Link = C(158, 82, 48), Frame = C(188, 118, 82),
            Shade = Color.FromArgb(34, 90, 58, 36), Card = C(244, 240, 233), CardNew = C(250, 232, 219),
            CardMark = C(186, 104, 66), CardText = C(42, 37, 33), CardSeen = C(104, 94, 85),
            CardBody = C(70, 62, 55), CardTime = C(128, 115, 102), Muted = C(128, 115, 102),
            Soft = C(70, 62, 55), Good = C(34, 124, 64), Warn = C(148, 86, 6), Bad = C(184, 40, 30),
            TipBack = C(252, 238, 208), TipEdge = C(204, 142, 52), TipText = C(104, 66, 8),
            Paper = C(240, 236, 228), Ink = C(42, 37, 33), Sub = C(104, 94, 84), Faint = C(156, 145, 132),
            Accent = C(176, 98, 60), ButtonEdge = C(202, 186, 168), Tint = C(240, 220, 204)
        };
        public static readonly Theme Pastel = new Theme {
            Id = "pastel", Name = "Pastel", Radius = 13, Shine = 190,
            Back = C(202, 222, 214), Line = C(166, 196, 186), Hover = C(216, 232, 225),
            Selected = C(253, 244, 230), Text = C(36, 66, 56), TextOn = C(36, 66, 56),
            Icon = C(56, 96, 84), IconOff = C(144, 174, 164), Strong = C(226, 112, 82),
            Ring = C(80, 124, 110), Edge = C(146, 182, 170), Handle = C(218, 234, 227),
            Lift = C(253, 244, 230), Link = C(176, 74, 46), Frame = C(238, 174, 150),
            Shade = Color.FromArgb(30, 54, 84, 70), Card = C(253, 245, 232), CardNew = C(250, 211, 194),
            CardMark = C(226, 112, 82), CardText = C(58, 40, 32), CardSeen = C(112, 92, 80),
            CardBody = C(88, 66, 54), CardTime = C(134, 112, 98), Muted = C(70, 106, 94),
            Soft = C(40, 66, 58), Good = C(24, 110, 58), Warn = C(142, 78, 4), Bad = C(180, 36, 30),
            TipBack = C(253, 238, 200), TipEdge = C(222, 156, 50), TipText = C(104, 64, 6),
            Paper = C(252, 244, 231), Ink = C(64, 42, 30), Sub = C(128, 90, 66), Faint = C(172, 150, 134),
            Accent = C(214, 100, 70), ButtonEdge = C(230, 204, 184), Tint = C(250, 218, 202)
        };
        public static readonly Theme Night = new Theme {
            Id = "dem", Name = "Xanh đêm", Radius = 10, Shine = 40,
            Back = C(40, 54, 80), Line = C(68, 86, 116), Hover = C(52, 68, 98),
            Selected = C(188, 206, 218), Text = C(222, 232, 242), TextOn = C(22, 38, 60),
            Icon = C(188, 202, 218), IconOff = C(100, 116, 144), Strong = C(160, 214, 222),
            Ring = C(140, 160, 188), Edge = C(94, 114, 148), Handle = C(54, 70, 102),
            Lift = C(66, 88, 124), Link = C(142, 206, 222), Frame = C(116, 150, 178),
            Shade = Color.FromArgb(70, 6, 12, 26), Card = C(54, 72, 102), CardNew = C(60, 96, 126),
            CardMark = C(96, 204, 208), CardText = C(255, 255, 255), CardSeen = C(188, 200, 218),
            CardBody = C(214, 224, 238), CardTime = C(164, 180, 204), Muted = C(156, 172, 198),
            Soft = C(222, 232, 246), Good = C(104, 220, 156), Warn = C(255, 202, 112), Bad = C(255, 132, 132),
            TipBack = C(66, 56, 36), TipEdge = C(214, 164, 72), TipText = C(255, 222, 156),
            Paper = C(192, 206, 217), Ink = C(18, 32, 52), Sub = C(46, 64, 90), Faint = C(84, 100, 124),
            Accent = C(34, 98, 118), ButtonEdge = C(140, 162, 182), Tint = C(158, 188, 204)
        };
        /// <summary>
        /// The only flat palette. Block and Border never read its Radius, Shine, Frame, Shade or
        /// Pick, which is why they can stay at their defaults.
        /// </summary>
        public static readonly Theme Basic = new Theme {
            Id = "coban", Name = "Đèn Neon Đêm", Flat = true,
            Back = C(30, 35, 48), Line = C(56, 66, 92), Hover = C(41, 48, 66),
            Selected = C(56, 66, 92), Text = Color.White, TextOn = Color.White,
            Icon = Color.Silver, IconOff = C(90, 98, 115), Strong = Color.White,
            Ring = C(140, 150, 175), Edge = C(90, 102, 132), Handle = C(46, 54, 76),
            Lift = C(72, 84, 116), Link = C(120, 180, 255),
            Card = C(40, 46, 62), CardNew = C(52, 66, 100), CardMark = C(0, 150, 255),
            CardText = Color.White, CardSeen = C(180, 188, 205), CardBody = C(200, 208, 228),
            CardTime = C(150, 160, 185), Muted = C(140, 150, 175), Soft = C(222, 230, 248),
            Good = C(90, 220, 130), Warn = C(255, 196, 90), Bad = C(255, 110, 110),
            TipBack = C(62, 48, 18), TipEdge = C(226, 166, 52), TipText = C(255, 218, 140),
            Paper = Color.White, Ink = C(17, 36, 71), Sub = C(94, 108, 132), Faint = C(158, 166, 182),
            Accent = C(0, 104, 255), ButtonEdge = C(196, 204, 218), Tint = Color.White
        };

        /// <summary>
        /// Find scans this array in order and returns the first match, so a duplicate Id would hide
        /// the later theme.
        /// </summary>
        public static readonly Theme[] All = new Theme[] { NamMoi, Xmas, XmasBlue, Clay, Pastel, Night, Basic };
        /// <summary>
        /// The fallback Load uses when neither the administrator file nor the member's file yields
        /// a known, current-version theme.
        /// </summary>
        public static readonly Theme Default = Xmas;
        /// <summary>
        /// Assigning Current directly installs no menu renderer; only Use does that, so Load or Use
        /// must run before menus are shown.
        /// </summary>
        public static Theme Current = Default;

        /// <summary>
        /// Returns null for a null or empty id and for any id not in All. The match is exact and
        /// case-sensitive, so callers trim file lines first.
        /// </summary>
        public static Theme Find(string id) {
            if (string.IsNullOrEmpty(id)) return null;
            return Array.Find(All, t => t.Id == id);
        }

        /// <summary>
        /// A missing file, an empty path, or an IO or access failure all give an empty array, so
        /// every caller only needs to check Length.
        /// </summary>
        static string[] ReadLines(string file) {
            try {
                if (!string.IsNullOrEmpty(file) && File.Exists(file)) return File.ReadAllLines(file);
            } catch (IOException) { } catch (UnauthorizedAccessException) { }
            return new string[0];
        }

        /* An administrator's theme wins over the member's; the member's own
           choice only counts when it was saved by this version. */
        public static void Load(string file, string version, string adminFile = null) {
            // The administrator file's first line is a theme id. For a file containing "noel2"
            // then "7", XmasBlue is applied and the member's file is never read. An unknown or
            // blank id falls through to the member's own choice.
            if (!string.IsNullOrEmpty(adminFile)) {
                string[] admin = ReadLines(adminFile);
                Theme forced = admin.Length > 0 ? Find(admin[0].Trim()) : null;
                if (forced != null) {
                    Use(forced);
                    return;
                }
            }
            string[] lines = ReadLines(file);
            // The member file holds the id on line one and the version on line two. A file reading
            // "pastel" then "1.2", loaded under version "1.3", gives a null id, so Default is
            // used. A one-line file does the same.
            string id = lines.Length > 1 && lines[1].Trim() == version ? lines[0].Trim() : null;
            Use(Find(id) ?? Default);
        }

        /* The newest administrator sequence number already applied. */
        public static long AdminSeen(string adminFile, string seenFile) {
            // The result is the largest of three values: the in-process counter, the first line of
            // the seen file and the second line of the administrator file. Lines that are missing
            // or unparsable are ignored.
            long seen = adminSeenMemory;
            long n;
            string[] s = ReadLines(seenFile);
            if (s.Length > 0 && long.TryParse(s[0].Trim(), out n) && n > seen) seen = n;
            string[] admin = ReadLines(adminFile);
            // The administrator file's own sequence counts as applied, so an override still on
            // disk cannot be reapplied even if the seen file was lost. With the counter at 0, a
            // seen file of "5" and an administrator file of "dem" then "8", the result is 8.
            if (admin.Length > 1 && long.TryParse(admin[1].Trim(), out n) && n > seen) seen = n;
            return seen;
        }

        public static bool ApplyAdmin(string adminFile, string seenFile, long seq, string id) {
            // Only a strictly newer sequence proceeds. An equal or older one returns false and
            // touches no file.
            if (seq <= AdminSeen(adminFile, seenFile)) return false;
            adminSeenMemory = seq;
            try {
                Directory.CreateDirectory(Path.GetDirectoryName(seenFile));
                File.WriteAllText(seenFile, seq.ToString());
                // An empty id withdraws the override by deleting the administrator file, so the
                // next Load falls back to the member's choice. Otherwise the id and sequence are
                // written in the two-line form that Load and AdminSeen read. The id is not checked
                // against All, and Use is not called, so the new theme shows only on the next
                // Load.
                if (string.IsNullOrEmpty(id)) {
                    if (File.Exists(adminFile)) File.Delete(adminFile);
                } else {
                    File.WriteAllText(adminFile, id + "\r\n" + seq);
                }
            } catch (IOException) { } catch (UnauthorizedAccessException) { }
            // Reports true even when the file writes failed, because the in-process counter was
            // already raised.
            return true;
        }

        public static void ClearAdmin(string adminFile, string seenFile) {
            // The seen value is read before the administrator file is deleted. This keeps that
            // file's sequence: with an administrator file of "dem" then "8" and a seen file of
            // "5", the seen file becomes 8, so a later ApplyAdmin with 8 is refused instead of
            // reapplying the override.
            long seen = AdminSeen(adminFile, seenFile);
            try {
                if (seen > 0) {
                    Directory.CreateDirectory(Path.GetDirectoryName(seenFile));
                    File.WriteAllText(seenFile, seen.ToString());
                }
                if (File.Exists(adminFile)) File.Delete(adminFile);
            } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }

        /// <summary>
        /// Writes Current's id and the version in the two-line form Load checks. A theme chosen by
        /// the member must therefore go through Use before Save, or the previous theme is stored.
        /// </summary>
        public static void Save(string file, string version) {
            try {
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllText(file, Current.Id + "\r\n" + version);
            } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }

        /// <summary>
        /// A null theme would throw here, and Load always passes a theme because of its fallback to
        /// Default. For a flat theme, setting RenderMode replaces any themed renderer with a
        /// default professional one. Otherwise a new renderer is built over this theme's menu
        /// colours with square edges.
        /// </summary>
        public static void Use(Theme theme) {
            Current = theme;
            if (theme.Flat) {
                ToolStripManager.RenderMode = ToolStripManagerRenderMode.Professional;
                return;
            }
            ToolStripManager.Renderer = new ToolStripProfessionalRenderer(new MenuColors(theme)) { RoundedEdges = false };
        }

        /* The one place a block is painted. picked marks one that earns the
           Pick stroke. */
        public static void Block(Graphics g, Rectangle r, Color face, int flatRadius, float scale, bool picked = false)
        {
            // Every choice in the paint comes from this one reference to the active theme.
            Theme t = Current;
            // A non-flat theme scales its own radius: Radius 10 at scale 1.5 gives 15. A flat
            // theme uses the caller's flatRadius as given.
            int radius = t.Flat ? flatRadius : (int)Math.Round(t.Radius * scale);
            if (!t.Flat)
            {
                /* Stacked shadows. */
                int step = Math.Max(1, (int)Math.Round(scale));
                // Two copies of the shape, moved down by step and then by 2×step, are filled with
                // the translucent Shade before the face, so only their lower part shows. Step is
                // never below 1: scale 1.25 gives offsets of 1 and 2, and scale 2 gives 2 and 4.
                Rectangle shadow = r;
                using (Brush shade = new SolidBrush(t.Shade))
                    for (int i = 1; i <= 2; i++) { shadow.Y += step;
                        using (GraphicsPath path = Images.RoundRect(shadow, radius)) g.FillPath(shade, path); }
            }
            // The face is filled first. For non-flat themes the edge is then stroked and, after
            // this path is released, a white line is drawn 1.5×scale below the top. That line is
            // inset at each end by the radius, capped at half the shorter side, so a 100×20 block
            // with radius 15 gets an inset of 10.
            using (GraphicsPath path = Images.RoundRect(r, radius))
            {
                using (Brush fill = new SolidBrush(face)) g.FillPath(fill, path);
                // The return exits the whole method, so flat blocks get neither the edge nor the
                // highlight.
                if (t.Flat) return;
                // A picked block is stroked only when the theme defines Pick. That stroke is
                // 1.6×scale wide, while the ordinary edge is Edge at alpha 120 and always 1 pixel
                // wide.
                bool hot = picked && !t.Pick.IsEmpty;
                using (Pen edge = new Pen(hot ? t.Pick : Color.FromArgb(120, t.Edge),
                    hot ? 1.6f * scale : 1f)) g.DrawPath(edge, path);
            }
            /* the top highlight. */
            using (Pen glare = new Pen(Color.FromArgb(t.Shine, 255, 255, 255)))
                g.DrawLine(glare, r.X + Math.Min(radius, Math.Min(r.Width, r.Height) / 2),
                    r.Y + 1.5f * scale, r.Right - Math.Min(radius, Math.Min(r.Width, r.Height) / 2), r.Y + 1.5f * scale);
        }

        /* The one outline every main panel and button paints with. A
           theme draws it in its own colour; a flat theme draws a rainbow
           border instead. width is in device pixels. */
        public static void Border(Graphics g, RectangleF r, float width, float leftRadius, float rightRadius)
        {
            // Flat themes hand the whole outline to the rainbow drawer, and other themes stroke
            // the left and right radii path in Frame.
            if (Current.Flat)
            {
                Images.DrawRainbowBorder(g, r, width, leftRadius, rightRadius);
                return;
            }
            using (GraphicsPath path = Images.FramePath(r, leftRadius, rightRadius))
            using (Pen pen = new Pen(Current.Frame, width)) g.DrawPath(pen, path);
        }

        /* Drop-down menus in the theme's paper colours. */
        class MenuColors : ProfessionalColorTable {
            /// <summary>
            /// Holds the theme it was built for, and Use builds a new table on each switch, so the
            /// menu colours match the theme that was active at that call.
            /// </summary>
            readonly Theme t;
            public MenuColors(Theme t) { this.t = t; }
            /// <summary>
            /// The drop-down background and all three image-margin stops are Paper, so the icon
            /// margin blends into the menu.
            /// </summary>
            public override Color ToolStripDropDownBackground { get { return t.Paper; } }
            public override Color ImageMarginGradientBegin { get { return t.Paper; } }
            public override Color ImageMarginGradientMiddle { get { return t.Paper; } }
            public override Color ImageMarginGradientEnd { get { return t.Paper; } }
            public override Color MenuBorder { get { return t.Frame; } }
            public override Color MenuItemBorder { get { return t.Accent; } }
            /// <summary>
            /// Hover, selected, pressed and checked states, gradients included, all collapse to the
            /// single Tint colour.
            /// </summary>
            public override Color MenuItemSelected { get { return t.Tint; } }
            public override Color MenuItemSelectedGradientBegin { get { return t.Tint; } }
            public override Color MenuItemSelectedGradientEnd { get { return t.Tint; } }
            public override Color MenuItemPressedGradientBegin { get { return t.Tint; } }
            public override Color MenuItemPressedGradientMiddle { get { return t.Tint; } }
            public override Color MenuItemPressedGradientEnd { get { return t.Tint; } }
            public override Color CheckBackground { get { return t.Tint; } }
            public override Color CheckSelectedBackground { get { return t.Tint; } }
            public override Color CheckPressedBackground { get { return t.Tint; } }
            /// <summary>
            /// The separator's dark line uses ButtonEdge and its light line matches the Paper
            /// background, so only one line shows.
            /// </summary>
            public override Color SeparatorDark { get { return t.ButtonEdge; } }
            public override Color SeparatorLight { get { return t.Paper; } }
        }
    }
}
