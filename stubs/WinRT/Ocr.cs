/*
 * Stand-in for the WinRT OCR path of ZaloName.cs: the types and members it names from
 * Windows.Media.Ocr, Windows.Graphics.Imaging and Windows.Storage.Streams. No OCR recognizer
 * language is installed on this host, so no OcrEngine can be made and ZaloName.ReadCrop returns
 * null before it makes a stream, a writer or a decoder. Those are here only to compile: each
 * member that would work on them throws NotSupportedException.
 */
using System;
using System.Collections.Generic;
using Windows.Foundation;
using Windows.Globalization;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;

namespace Windows.Media.Ocr
{
    public sealed class OcrEngine
    {
        private OcrEngine() { }

        public static IReadOnlyList<Language> AvailableRecognizerLanguages { get; } = new Language[0];

        public Language RecognizerLanguage { get; }

        public static bool IsLanguageSupported(Language language) { return false; }

        public static OcrEngine TryCreateFromLanguage(Language language) { return null; }

        public static OcrEngine TryCreateFromUserProfileLanguages() { return null; }

        public IAsyncOperation<OcrResult> RecognizeAsync(SoftwareBitmap bitmap) { throw new NotSupportedException(); }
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
        public static IAsyncOperation<BitmapDecoder> CreateAsync(InMemoryRandomAccessStream stream) { throw new NotSupportedException(); }

        public IAsyncOperation<SoftwareBitmap> GetSoftwareBitmapAsync() { throw new NotSupportedException(); }
    }

    public sealed class SoftwareBitmap : IDisposable
    {
        public void Dispose() { }
    }
}

namespace Windows.Storage.Streams
{
    public interface IOutputStream { }

    public sealed class InMemoryRandomAccessStream : IDisposable
    {
        public IOutputStream GetOutputStreamAt(ulong position) { throw new NotSupportedException(); }

        public void Seek(ulong position) { throw new NotSupportedException(); }

        public IAsyncOperation<bool> FlushAsync() { throw new NotSupportedException(); }

        public void Dispose() { }
    }

    public sealed class DataWriter : IDisposable
    {
        public DataWriter(IOutputStream output) { throw new NotSupportedException(); }

        public void WriteBytes(byte[] value) { throw new NotSupportedException(); }

        public IAsyncOperation<uint> StoreAsync() { throw new NotSupportedException(); }

        public void Dispose() { }
    }
}
