/*
 * Stand-in for the WinRT types of Windows.Foundation and Windows.Globalization that WinToasts.cs
 * and ZaloName.cs use (no package served here holds them), called members only. Every operation
 * here runs at once, so it is handed back finished: Completed with its result, or Error with the
 * exception GetResults throws.
 */
using System;

namespace Windows.Foundation
{
    public enum AsyncStatus { Started = 0, Completed = 1, Canceled = 2, Error = 3 }

    public interface IAsyncOperation<TResult>
    {
        AsyncStatus Status { get; }
        TResult GetResults();
    }

    internal static class Operation
    {
        public static IAsyncOperation<T> Done<T>(T result) { return new Finished<T>(result, null); }

        public static IAsyncOperation<T> Failed<T>(Exception error) { return new Finished<T>(default(T), error); }

        private sealed class Finished<T> : IAsyncOperation<T>
        {
            private readonly T result;
            private readonly Exception error;

            public Finished(T result, Exception error) { this.result = result; this.error = error; }

            public AsyncStatus Status { get { return error == null ? AsyncStatus.Completed : AsyncStatus.Error; } }

            public T GetResults()
            {
                if (error != null) throw error;
                return result;
            }
        }
    }
}

namespace Windows.Globalization
{
    public sealed class Language
    {
        public Language(string languageTag) { LanguageTag = languageTag; }

        public string LanguageTag { get; }
    }
}
