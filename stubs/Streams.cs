// Stand-in for the Windows Runtime Bluetooth API's buffers (Windows.Storage.Streams and AsBuffer),
// not Windows code: a buffer is a byte array.
using System.Collections.Generic;
using Windows.Storage.Streams;

namespace Windows.Storage.Streams {
    /// <summary>
    /// Unlike Windows' IBuffer, no Length or Capacity members here.
    /// </summary>
    public interface IBuffer {
    }

    class ByteBuffer : IBuffer {
        internal readonly byte[] Bytes;

        internal ByteBuffer(byte[] bytes) {
            Bytes = bytes;
        }
    }

    // writes big-endian, as Windows does by default
    public class DataWriter {
        readonly List<byte> bytes = new List<byte>();

        public void WriteUInt16(ushort value) {
            bytes.Add((byte)(value >> 8));
            bytes.Add((byte)value);
        }

        public IBuffer DetachBuffer() {
            var buffer = new ByteBuffer(bytes.ToArray());
            bytes.Clear();
            return buffer;
        }
    }
}

namespace System.Runtime.InteropServices.WindowsRuntime {
    public static class WindowsRuntimeBufferExtensions {
        public static IBuffer AsBuffer(this byte[] source) {
            return new ByteBuffer(source);
        }
    }
}
