// Stand-in for the Windows Runtime's Windows.Storage.Streams and the .NET bridges to it (host stand-in, not the
// real API): IRandomAccessStream/IInputStream over a System.IO.Stream, IBuffer over a byte array, and the
// extensions AsStreamForRead (System.IO), AsBuffer and AsStream (System.Runtime.InteropServices.WindowsRuntime).
using System;
using System.IO;
using Windows.Storage.Streams;

namespace Windows.Storage.Streams
{
    /// <summary>A block of bytes (made by AsBuffer, read back by AsStream).</summary>
    public interface IBuffer
    {
    }

    /// <summary>A stream to read from.</summary>
    public interface IInputStream
    {
    }

    /// <summary>A seekable stream, as StorageFile.OpenAsync gives it.</summary>
    public interface IRandomAccessStream : IDisposable
    {
        /// <summary>The stream for reading from position on; it shares this stream.</summary>
        IInputStream GetInputStreamAt(ulong position);
    }

    internal sealed class ByteBuffer : IBuffer
    {
        internal ByteBuffer(byte[] data)
        {
            Data = data;
        }

        internal byte[] Data { get; private set; }
    }

    internal sealed class FileRandomAccessStream : IRandomAccessStream, IInputStream
    {
        internal FileRandomAccessStream(Stream stream)
        {
            Stream = stream;
        }

        internal Stream Stream { get; private set; }

        public IInputStream GetInputStreamAt(ulong position)
        {
            Stream.Position = (long)position;
            return this;
        }

        public void Dispose()
        {
            Stream.Dispose();
        }
    }
}

namespace System.IO
{
    public static class WindowsRuntimeStreamExtensions
    {
        /// <summary>The .NET stream under the input stream (disposed with the stream it came from).</summary>
        public static Stream AsStreamForRead(this IInputStream windowsRuntimeStream)
        {
            return ((FileRandomAccessStream)windowsRuntimeStream).Stream;
        }
    }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    public static class WindowsRuntimeBufferExtensions
    {
        /// <summary>A buffer over the array (not copied).</summary>
        public static IBuffer AsBuffer(this byte[] source)
        {
            if (source == null)
            {
                throw new ArgumentNullException(nameof(source));
            }
            return new ByteBuffer(source);
        }

        /// <summary>A read-only stream over the buffer's bytes.</summary>
        public static Stream AsStream(this IBuffer source)
        {
            return new MemoryStream(((ByteBuffer)source).Data, false);
        }
    }
}
