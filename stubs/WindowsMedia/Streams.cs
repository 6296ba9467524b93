// Stands in for Windows.Storage.Streams (a thumbnail reference opened for reading) and
// System.IO.WindowsRuntimeStreamExtensions.AsStreamForRead: here a thumbnail is a file on disk.
using System;
using System.IO;
using Windows.Foundation;

namespace Windows.Storage.Streams
{
    public interface IRandomAccessStream : IDisposable { ulong Size { get; } }
    public interface IRandomAccessStreamWithContentType : IRandomAccessStream { }
    public interface IRandomAccessStreamReference { IAsyncOperation<IRandomAccessStreamWithContentType> OpenReadAsync(); }

    internal sealed class FileStreamReference : IRandomAccessStreamReference
    {
        private readonly string _path;
        internal FileStreamReference(string path) { _path = path; }
        public IAsyncOperation<IRandomAccessStreamWithContentType> OpenReadAsync() =>
            new AsyncOp<IRandomAccessStreamWithContentType>(() => new FileRandomAccessStream(File.OpenRead(_path)));
    }

    internal sealed class FileRandomAccessStream : IRandomAccessStreamWithContentType
    {
        internal readonly Stream Inner;
        internal FileRandomAccessStream(Stream inner) { Inner = inner; }
        public ulong Size => (ulong)Inner.Length;
        public void Dispose() => Inner.Dispose();
    }
}

namespace System.IO
{
    public static class WindowsRuntimeStreamExtensions
    {
        /// <summary>
        /// Unlike the real extension, which wraps any IRandomAccessStream in an adapter, this
        /// returns the file stream itself and throws InvalidCastException for other streams.
        /// </summary>
        public static Stream AsStreamForRead(this global::Windows.Storage.Streams.IRandomAccessStream stream) =>
            ((global::Windows.Storage.Streams.FileRandomAccessStream)stream).Inner;
    }
}
