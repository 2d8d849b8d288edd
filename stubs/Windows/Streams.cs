// Stands in for Windows' storage streams (Windows.Storage.Streams), each over a .NET Stream.
using Windows.Foundation;

namespace Windows.Storage.Streams
{
    public interface IInputStream : IDisposable
    {
        Stream Stream { get; }
    }

    public interface IOutputStream : IDisposable
    {
        Stream Stream { get; }

        AsyncOperation<bool> FlushAsync();
    }

    /// <summary>
    /// Not a Windows type: a Windows stream over a .NET stream, which it closes only when it owns it.
    /// </summary>
    public sealed class StreamAdapter(Stream stream, bool ownsStream) : IInputStream, IOutputStream
    {
        public Stream Stream { get; } = stream;

        public AsyncOperation<bool> FlushAsync() => new(FlushAsync(Stream));

        private static async Task<bool> FlushAsync(Stream stream)
        {
            await stream.FlushAsync();
            return true;
        }

        public void Dispose()
        {
            if (ownsStream) Stream.Dispose();
        }
    }

    public sealed class InMemoryRandomAccessStream : IDisposable
    {
        internal MemoryStream Memory { get; } = new();

        public IOutputStream GetOutputStreamAt(ulong position)
        {
            Memory.Position = (long)position;
            return new StreamAdapter(Memory, false);
        }

        public void Seek(ulong position) => Memory.Position = (long)position;

        public void Dispose() => Memory.Dispose();
    }

    public static class RandomAccessStream
    {
        public static AsyncOperation<ulong> CopyAsync(IInputStream source, IOutputStream destination) =>
            new(CopyAsync(source.Stream, destination.Stream));

        private static async Task<ulong> CopyAsync(Stream source, Stream destination)
        {
            var start = destination.Position;
            await source.CopyToAsync(destination);
            return (ulong)(destination.Position - start);
        }
    }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    using global::Windows.Storage.Streams;

    public static class WindowsRuntimeStreamExtensions
    {
        public static Stream AsStreamForRead(this InMemoryRandomAccessStream stream) => stream.Memory;
    }
}
