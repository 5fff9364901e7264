// Stand-in for the Windows Runtime (stubs/): Windows.Foundation (async operations, typed events,
// deferrals), ApiInformation, IBuffer/DataReader, CryptographicBuffer and the .NET extension
// methods (AsTask, await, AsBuffer) that src calls. Only the members src uses.
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

    // A Windows Runtime async operation; here it wraps a Task<TResult>.
    public interface IAsyncOperation<TResult>
    {
    }

    internal sealed class AsyncOperation<TResult> : IAsyncOperation<TResult>
    {
        internal readonly Task<TResult> Task;
        internal AsyncOperation(Task<TResult> task) { Task = task; }
        internal static IAsyncOperation<TResult> From(TResult value) => new AsyncOperation<TResult>(System.Threading.Tasks.Task.FromResult(value));
    }

    public sealed class Deferral
    {
        private readonly Action completed;
        internal Deferral(Action completed) { this.completed = completed; }
        public void Complete() => completed();
    }
}

namespace Windows.Foundation.Metadata
{
    /// <summary>
    /// Only types compiled into this stub's assembly count as present, unlike Windows, which looks
    /// the name up in the system's metadata.
    /// </summary>
    public static class ApiInformation
    {
        // True when the named type exists in this stand-in.
        public static bool IsTypePresent(string typeName)
            => typeName != null && typeof(ApiInformation).Assembly.GetType(typeName, false) != null;
    }
}

namespace Windows.Storage.Streams
{
    public interface IBuffer
    {
        uint Length { get; }
    }

    internal sealed class ByteBuffer : IBuffer
    {
        internal readonly byte[] Bytes;
        internal ByteBuffer(byte[] bytes) { Bytes = bytes; }
        public uint Length => (uint)Bytes.Length;
        internal static byte[] Of(IBuffer buffer) => buffer == null ? null : ((ByteBuffer)buffer).Bytes;
    }

    public sealed class DataReader
    {
        private readonly byte[] bytes;
        private int position;
        private DataReader(byte[] bytes) { this.bytes = bytes; }

        public static DataReader FromBuffer(IBuffer buffer)
        {
            if (buffer == null) throw new ArgumentNullException(nameof(buffer));
            return new DataReader(ByteBuffer.Of(buffer));
        }

        public byte ReadByte()
        {
            Need(1);
            return bytes[position++];
        }

        public void ReadBytes(byte[] value)
        {
            Need(value.Length);
            Array.Copy(bytes, position, value, 0, value.Length);
            position += value.Length;
        }

        private void Need(int count)
        {
            if (bytes.Length - position < count)
                throw new InvalidOperationException("DataReader: not enough data in the buffer");
        }
    }
}

namespace Windows.Security.Cryptography
{
    public static class CryptographicBuffer
    {
        public static void CopyToByteArray(IBuffer buffer, out byte[] value)
        {
            byte[] bytes = ByteBuffer.Of(buffer);
            value = bytes == null ? null : (byte[])bytes.Clone();
        }
    }
}

namespace System
{
    public static class WindowsRuntimeSystemExtensions
    {
        /// <summary>
        /// Only operations built by this stub convert; any other IAsyncOperation throws
        /// InvalidCastException here, unlike the .NET extension.
        /// </summary>
        public static Task<TResult> AsTask<TResult>(this IAsyncOperation<TResult> source)
            => ((AsyncOperation<TResult>)source).Task;

        public static TaskAwaiter<TResult> GetAwaiter<TResult>(this IAsyncOperation<TResult> source)
            => source.AsTask().GetAwaiter();
    }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    public static class WindowsRuntimeBufferExtensions
    {
        public static IBuffer AsBuffer(this byte[] source)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            // The array is cloned, so later writes to it do not reach the buffer, unlike the .NET
            // extension, which wraps the array itself.
            return new ByteBuffer((byte[])source.Clone());
        }
    }
}
