// Stands in for Windows (the WinRT API) on non-Windows builds: Windows.Storage.Streams (buffers,
// random-access streams, DataReader) and byte[].AsBuffer(), kept in memory.

using Windows.Storage.Streams;

namespace Windows.Storage.Streams
{
    /// <summary>A block of bytes handed to a stream.</summary>
    public interface IBuffer
    {
        internal ArraySegment<byte> Bytes { get; }
    }

    /// <summary>A seekable stream of bytes.</summary>
    public interface IRandomAccessStream : IDisposable
    {
        ulong Size { get; }
        void Seek(ulong position);
        Task<uint> WriteAsync(IBuffer buffer);
        /// <summary>The bytes behind it, read and written by the other stand-ins.</summary>
        internal Stream Data { get; }
    }

    /// <summary>A random-access stream held in memory.</summary>
    public sealed class InMemoryRandomAccessStream : IRandomAccessStream
    {
        private readonly MemoryStream _data;

        public InMemoryRandomAccessStream() : this(new MemoryStream()) { }
        internal InMemoryRandomAccessStream(MemoryStream data) => _data = data;

        public ulong Size => (ulong)_data.Length;
        public void Seek(ulong position) => _data.Position = (long)position;
        public Task<uint> WriteAsync(IBuffer buffer) => StreamBytes.Write(_data, buffer);
        Stream IRandomAccessStream.Data => _data;
        public void Dispose() => _data.Dispose();
    }

    /// <summary>Reads bytes from a stream: LoadAsync fetches them, ReadBytes hands them out.</summary>
    public sealed class DataReader : IDisposable
    {
        private readonly IRandomAccessStream _stream;
        private readonly MemoryStream _loaded = new();

        public DataReader(IRandomAccessStream stream) => _stream = stream;

        /// <summary>Reads up to count more bytes from the stream's position; returns how many came.</summary>
        public async Task<uint> LoadAsync(uint count)
        {
            var chunk = new byte[count];
            int got = await _stream.Data.ReadAtLeastAsync(chunk, chunk.Length, throwOnEndOfStream: false);
            long keep = _loaded.Position;
            _loaded.Seek(0, SeekOrigin.End);
            _loaded.Write(chunk, 0, got);
            _loaded.Position = keep;
            return (uint)got;
        }

        /// <summary>Fills value with the next loaded bytes; throws if fewer were loaded.</summary>
        public void ReadBytes(byte[] value)
        {
            if (_loaded.Length - _loaded.Position < value.Length)
                throw new InvalidOperationException("The data reader holds fewer bytes than asked for; call LoadAsync first.");
            _loaded.ReadExactly(value);
        }

        public void Dispose() => _loaded.Dispose();
    }

    internal static class StreamBytes
    {
        /// <summary>Writes a buffer at the stream's position, leaving the position after it.</summary>
        internal static async Task<uint> Write(Stream to, IBuffer buffer)
        {
            await to.WriteAsync(buffer.Bytes);
            return (uint)buffer.Bytes.Count;
        }

        /// <summary>Every byte of the stream, whatever its position (decoders read from the start).</summary>
        internal static byte[] All(IRandomAccessStream stream)
        {
            var data = stream.Data;
            if (data is MemoryStream m) return m.ToArray();
            long keep = data.Position;
            data.Position = 0;
            var copy = new MemoryStream();
            data.CopyTo(copy);
            data.Position = keep;
            return copy.ToArray();
        }
    }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    public static class WindowsRuntimeBufferExtensions
    {
        /// <summary>Wraps the array (not a copy) as a buffer.</summary>
        public static IBuffer AsBuffer(this byte[] source) => new ArrayBuffer(source);

        private sealed class ArrayBuffer(byte[] bytes) : IBuffer
        {
            ArraySegment<byte> IBuffer.Bytes => bytes;
        }
    }
}
