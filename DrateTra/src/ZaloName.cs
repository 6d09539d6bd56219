/*
 * Finds the name of the contact in the open chat. Read tries three sources in order: a test-mode
 * environment override, then the window title, then OCR on a strip cut from a screenshot. ReadCrop
 * enlarges that strip and runs the recognizer. Every candidate text goes through Extract, which
 * requires the app-name prefix and a separator, and then through Clean, which tidies the name and
 * can strip accents. The recognizer is built once, lazily and under a lock, and its language
 * decides whether OCR results keep their diacritics.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Windows.Foundation;
using Windows.Graphics.Imaging;
using Windows.Globalization;
using Windows.Media.Ocr;
using Windows.Storage.Streams;

namespace DrateTra
{
    // Lay ten nguoi dang chat trong Zalo: uu tien tieu de cua so, neu khong co thi doc pixel bang OCR.
    internal static class ZaloName
    {
        static OcrEngine engine;
        /// <summary>
        /// engineChecked is set before creation is attempted, so a failure leaves engine null for
        /// the rest of the process. engineIsVi tells ReadCrop to keep accents only when the
        /// recognizer is Vietnamese.
        /// </summary>
        static bool engineChecked, engineIsVi;
        static readonly Regex Pattern = new Regex(@"^(?:Zalo|ZaIo|Za1o)\s*[-\u2013\u2014:]+\s*(?<n>.+)$", RegexOptions.IgnoreCase);
        static readonly object gate = new object();

        /// <summary>
        /// Blocks the calling thread by polling every 15 ms for at most 200 rounds, about 3
        /// seconds. A timeout, error or cancellation yields default(T), which callers treat as
        /// failure (null for reference results).
        /// </summary>
        static T Wait<T>(IAsyncOperation<T> op)
        {
            for (int i = 0; i < 200 && op.Status == AsyncStatus.Started; i++) System.Threading.Thread.Sleep(15);
            return op.Status == AsyncStatus.Completed ? op.GetResults() : default(T);
        }

        static OcrEngine Engine()
        {
            lock (gate)
            {
                if (engineChecked) return engine;
                engineChecked = true;
                try
                {
                    // The fallback order is Vietnamese if installed, then the user's profile
                    // languages, then the first installed recognizer.
                    Language lang = new Language("vi");
                    if (OcrEngine.IsLanguageSupported(lang)) engine = OcrEngine.TryCreateFromLanguage(lang);
                    if (engine == null) engine = OcrEngine.TryCreateFromUserProfileLanguages();
                    if (engine == null && OcrEngine.AvailableRecognizerLanguages.Count > 0)
                        engine = OcrEngine.TryCreateFromLanguage(OcrEngine.AvailableRecognizerLanguages[0]);
                    if (engine != null)
                        engineIsVi = engine.RecognizerLanguage.LanguageTag.StartsWith("vi", StringComparison.OrdinalIgnoreCase);
                }
                catch (Exception) { engine = null; }
                return engine;
            }
        }

        public static string Read(IntPtr window, Bitmap shot, int left, int top, float s)
        {
            // Only in test mode does the environment value replace the lookup, and it is cleaned
            // with accents kept.
            string test = Paths.Test ? Environment.GetEnvironmentVariable("DRATETRA_ZALO_NAME") : null;
            if (!string.IsNullOrEmpty(test)) return Clean(test, true);

            // Title text is taken as typed, so diacritics are kept.
            string web = Extract(WebReader.Title(window), true);
            if (web != null) return web;
            if (shot == null) return null;
            // The strip starts at (left, top) and is 380 by 38 units times s, clamped to the
            // screenshot edge. With s = 1.5 it is 570 by 57, but if the shot is 500 wide and left
            // is 100, the width becomes 400.
            int width = Math.Min(shot.Width - left, (int)Math.Round(380f * s));
            int height = Math.Min(shot.Height - top, (int)Math.Round(38f * s));
            // Strips smaller than 80 by 14 pixels give no name.
            if (width < 80 || height < 14) return null;
            return ReadCrop(shot, new Rectangle(left, top, width, height));
        }

        internal static string ReadCrop(Bitmap shot, Rectangle crop)
        {
            try
            {
                OcrEngine ocr = Engine();
                if (ocr == null) return null;
                // Phong to crop gap 3 lan cho OCR de doc.
                using (Bitmap big = new Bitmap(crop.Width * 3, crop.Height * 3, PixelFormat.Format32bppArgb))
                using (Graphics g = Graphics.FromImage(big))
                using (MemoryStream memory = new MemoryStream())
                {
                    // Bicubic interpolation smooths the enlarged glyphs. The PNG round trip is how
                    // the GDI+ bitmap reaches the WinRT decoder.
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    g.DrawImage(shot, new Rectangle(0, 0, big.Width, big.Height), crop, GraphicsUnit.Pixel);
                    big.Save(memory, ImageFormat.Png);
                    using (InMemoryRandomAccessStream ras = new InMemoryRandomAccessStream())
                    using (DataWriter writer = new DataWriter(ras.GetOutputStreamAt(0)))
                    {
                        // Each WinRT step is awaited through Wait before the next one starts. The
                        // stream is rewound to 0 so the decoder reads from the start of the PNG.
                        writer.WriteBytes(memory.ToArray()); Wait(writer.StoreAsync()); Wait(ras.FlushAsync()); ras.Seek(0);
                        BitmapDecoder decoder = Wait(BitmapDecoder.CreateAsync(ras));
                        if (decoder == null) return null;
                        using (SoftwareBitmap bitmap = Wait(decoder.GetSoftwareBitmapAsync()))
                        {
                            if (bitmap == null) return null;
                            OcrResult result = Wait(ocr.RecognizeAsync(bitmap));
                            if (result == null) return null;
                            // Thu tung dong truoc, roi den toan bo van ban.
                            foreach (OcrLine line in result.Lines) { string label = Extract(line.Text, engineIsVi); if (label != null) return label; }
                            // The full text is used only when no single line matched. Any
                            // exception anywhere in the pipeline returns null through the catch.
                            return Extract(result.Text, engineIsVi);
                        }
                    }
                }
            }
            catch (Exception) { return null; }
        }

        internal static string Extract(string raw, bool keepDiacritics)
        {
            if (string.IsNullOrEmpty(raw)) return null;
            // Input is trimmed because the pattern is anchored at both ends. Null or empty input,
            // or text without the prefix, gives null.
            Match match = Pattern.Match(raw.Trim());
            return match.Success ? Clean(match.Groups["n"].Value, keepDiacritics) : null;
        }

        internal static string Clean(string name, bool keepDiacritics)
        {
            // Collapses whitespace runs to one space. The next step strips a trailing run of
            // spaces, dashes, ✕, ×, box, bar or underscore characters.
            string text = Regex.Replace((name ?? "").Trim(), @"[\s\r\n\t]+", " ");
            text = Regex.Replace(text, @"[\s—–✕×□|_]+$", "").Trim();
            if (!keepDiacritics)
            {
                // These letters have no decomposed form, so they are mapped by hand before the
                // accent-stripping pass.
                text = text.Replace("æ", "e").Replace("Æ", "E").Replace("ø", "o").Replace("Ø", "O")
                           .Replace("ð", "d").Replace("Ð", "D").Replace("đ", "d").Replace("Đ", "D")
                           .Replace("ß", "ss");
                StringBuilder sb = new StringBuilder(text.Length);
                // FormD splits accented letters into a base letter plus combining marks; the marks
                // are dropped and FormC recomposes the rest, so "Trần Văn" becomes "Tran Van".
                foreach (char c in text.Normalize(NormalizationForm.FormD))
                    if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark) sb.Append(c);
                text = sb.ToString().Normalize(NormalizationForm.FormC);
            }
            // Names are capped at 60 characters, and results shorter than 2 characters count as no
            // name.
            if (text.Length > 60) text = text.Substring(0, 60).Trim();
            return text.Length < 2 ? null : text;
        }
    }
}
