/*
 * Stand-in for the WinRT OCR path of ZaloName.cs: Windows.Media.Ocr, Windows.Graphics.Imaging and
 * Windows.Storage.Streams, called members only. No OCR recognizer language is installed on this
 * host, so no OcrEngine can be made and ZaloName.ReadCrop returns null. The in-memory stream, the
 * writer and the PNG decoder do their work through System.IO and System.Drawing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using Windows.Foundation;
using Windows.Globalization;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;

namespace Windows.Media.Ocr
{
    public sealed class OcrEngine
    {
        private OcrEngine(Language language) { RecognizerLanguage = language; }

        public static IReadOnlyList<Language> AvailableRecognizerLanguages { get; } = new Language[0];

        public Language RecognizerLanguage { get; }

        public static bool IsLanguageSupported(Language language)
        {
            return AvailableRecognizerLanguages.Any(one => string.Equals(one.LanguageTag, language.LanguageTag, StringComparison.OrdinalIgnoreCase));
        }

        public static OcrEngine TryCreateFromLanguage(Language language)
        {
            return IsLanguageSupported(language) ? new OcrEngine(language) : null;
        }

        public static OcrEngine TryCreateFromUserProfileLanguages()
        {
            return TryCreateFromLanguage(new Language(CultureInfo.CurrentUICulture.Name));
        }

        // Only reachable with an installed recognizer, and this host has none.
        public IAsyncOperation<OcrResult> RecognizeAsync(SoftwareBitmap bitmap)
        {
            return Operation.Failed<OcrResult>(new NotSupportedException("No OCR recognizer for " + RecognizerLanguage.LanguageTag));
        }
    }

    public sealed class OcrResult
    {
        public IReadOnlyList<OcrLine> Lines { get; }
        public string Text { get; }
    }

    public sealed class OcrLine
    {
        public string Text { get; }
    }
}

namespace Windows.Graphics.Imaging
{
    public sealed class BitmapDecoder
    {
        private readonly byte[] data;

        private BitmapDecoder(byte[] data) { this.data = data; }

        // Takes the stream's bytes from its position on.
        public static IAsyncOperation<BitmapDecoder> CreateAsync(IRandomAccessStream stream)
        {
            return Operation.Run(() =>
            {
                var rest = new MemoryStream();
                ((InMemoryRandomAccessStream)stream).Data.CopyTo(rest);
                return new BitmapDecoder(rest.ToArray());
            });
        }

        public IAsyncOperation<SoftwareBitmap> GetSoftwareBitmapAsync()
        {
            return Operation.Run(() =>
            {
                using (var image = Image.FromStream(new MemoryStream(data)))
                    return new SoftwareBitmap(new Bitmap(image));
            });
        }
    }

    public sealed class SoftwareBitmap : IDisposable
    {
        internal readonly Bitmap Picture;

        internal SoftwareBitmap(Bitmap picture) { Picture = picture; }

        public void Dispose() { Picture.Dispose(); }
    }
}

namespace Windows.Storage.Streams
{
    public interface IOutputStream { }

    public interface IRandomAccessStream : IDisposable
    {
        IOutputStream GetOutputStreamAt(ulong position);
        void Seek(ulong position);
        IAsyncOperation<bool> FlushAsync();
    }

    public sealed class InMemoryRandomAccessStream : IRandomAccessStream
    {
        internal readonly MemoryStream Data = new MemoryStream();

        public IOutputStream GetOutputStreamAt(ulong position) { return new OutputAt(Data, (long)position); }

        public void Seek(ulong position) { Data.Position = (long)position; }

        // Bytes are in Data as soon as they are stored.
        public IAsyncOperation<bool> FlushAsync() { return Operation.Done(true); }

        public void Dispose() { Data.Dispose(); }
    }

    /// <summary>
    /// Writes into a stream from a fixed start, keeping its own place apart from the stream's.
    /// </summary>
    internal sealed class OutputAt : IOutputStream
    {
        private readonly MemoryStream data;
        private long position;

        public OutputAt(MemoryStream data, long position) { this.data = data; this.position = position; }

        public void Write(byte[] bytes)
        {
            data.Position = position;
            data.Write(bytes, 0, bytes.Length);
            position += bytes.Length;
        }
    }

    public sealed class DataWriter : IDisposable
    {
        private readonly OutputAt output;
        private readonly MemoryStream pending = new MemoryStream();

        public DataWriter(IOutputStream output) { this.output = (OutputAt)output; }

        public void WriteBytes(byte[] value) { pending.Write(value, 0, value.Length); }

        // Moves what was written since the last store into the output stream.
        public IAsyncOperation<uint> StoreAsync()
        {
            return Operation.Run(() =>
            {
                var bytes = pending.ToArray();
                output.Write(bytes);
                pending.SetLength(0);
                return (uint)bytes.Length;
            });
        }

        public void Dispose() { pending.Dispose(); }
    }
}
